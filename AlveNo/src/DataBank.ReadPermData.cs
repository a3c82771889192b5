/*
 * Looks up a setting by key on the hidden worksheet, retrying the whole read while Excel is busy;
 * any other COM exception gives up with null.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace AlveNo
{
    partial class DataBank
    {
        public string readPermData(string key)
        {
            findHiddenSheet(false);
            if (hiddenSheet == null)
                return null;
            string data=null;
            bool read = false;
            while (!read)
            {
                try
                {
                    int count = 0;
                    // An empty count cell means zero entries, so null is returned.
                    if (hiddenSheet.Cells[1, 1].Value != null)
                    {
                        count = (int)hiddenSheet.Cells[1, 1].Value;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        // Entry i sits in row 2 + i: with count 3, rows 2 to 4 are checked.
                        if (hiddenSheet.Cells[2 + i, 1].Value == key)
                        {
                            // An empty value cell reads as null, and an empty string is returned.
                            data = Convert.ToString(hiddenSheet.Cells[2 + i, 2].Value);
                            break;
                        }
                    }
                    // Set only after a full scan without COM errors; data stays null when no key
                    // matched.
                    read = true;
                }
                catch(System.Runtime.InteropServices.COMException comEx)
                {
                    read = HandleCOMException(comEx);
                }
            }
            return data;
        }
    }
}
