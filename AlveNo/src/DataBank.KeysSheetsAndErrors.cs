/*
 * Keeps a key/value store on a hidden worksheet, where cell A1 holds the entry count and each
 * entry sits from row 2 down, with its key in column A and its value in column B. removeKey finds
 * a key, shifts every later entry up one row to close the gap, then lowers the count.
 * containsWorksheet and getWorksheetList query the workbook held in localWb. Each Excel call runs
 * in a retry loop that asks HandleCOMException whether the error means Excel is busy; if so it
 * pauses briefly and tries again, and any other error gives the call up.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Reflection;
using System.Threading;

namespace AlveNo
{
    partial class DataBank
    {
        #region Main Functions

        //Removes keys from the keystores
        
        public void removeKey(string key)
        {

            // The hidden sheet must be located before any cell is read, since every step below
            // goes through hiddenSheet.
            this.findHiddenSheet(true);

            while (true)
            {
                try
                {
                    // An empty count cell means no entries.
                    int num_keys = Convert.ToInt32(hiddenSheet.get_Range("A1", Missing.Value).Value ?? 0);
                    //find the key in the hidden sheet
                    int row;
                    // Linear scan where row is the zero-based entry index, so entry row lives in
                    // sheet row 2 + row; if no key matches, row ends equal to num_keys and nothing
                    // is changed.
                    for (row = 0; row < num_keys && (hiddenSheet.get_Range("A" + (2 + row), Missing.Value).Value != key); row++) ;

                    //remove this row after copying everything else!

                    if (row != num_keys)
                    {
                        // Each later entry moves up one row. Example: with num_keys 3 and the key
                        // found at row 1 (sheet row 3), j takes only the value 2, copying A4 and
                        // B4 into A3 and B3.
                        for (int j = row + 1; j < num_keys; j++)
                        {

                            // Each row copy retries on its own, so a busy error repeats only this
                            // copy instead of restarting the search.
                            while (true)
                            {
                                try
                                {
                                    hiddenSheet.get_Range("A" + (2 + j - 1), Missing.Value).Value = hiddenSheet.get_Range("A" + (2 + j), Missing.Value).Value;
                                    hiddenSheet.get_Range("B" + (2 + j - 1), Missing.Value).Value = hiddenSheet.get_Range("B" + (2 + j), Missing.Value).Value;
                                    break;
                                }
                                catch (COMException cex)
                                {
                                    if (this.HandleCOMException(cex))
                                        return;
                                }
                            }
                        }
                        // The count is lowered only after all shifts finish, so it never drops an
                        // entry that has not yet moved up.
                        while (true)
                        {
                            try
                            {
                                hiddenSheet.get_Range("A1", Missing.Value).Value = num_keys - 1;
                                break;
                            }
                            catch (COMException cex)
                            {
                                if (this.HandleCOMException(cex))
                                    return;
                            }
                        }
                    }
                    break;
                }
                catch (COMException cex)
                {
                    if (this.HandleCOMException(cex))
                        return;
                }
            }
        }


        #endregion 

        public bool containsWorksheet(string sheetname)
        {
            bool ret = false;
            while (true)
            {
                try
                {

                    Worksheet workSheet = localWb.Worksheets[sheetname];

                    if (workSheet == null)
                    {
                        ret = false;
                    }
                    else
                    {
                        ret = true;                        
                    }
                    break;
                }
                catch (COMException cex)
                {
                    // Any exception other than a retryable busy error ends the loop with ret still
                    // false, so failures read as the sheet being absent.
                    if (HandleCOMException(cex))
                        break;

                }
                catch (Exception)
                {
                    break;
                }
            }

            return ret;

        }

        public String[] getWorksheetList()
        {

            int wsCount = 0;
            bool flag = false;
            String[] worksheetList = null;

            // Both passes restart after a retryable error, and wsCount is reset so the array is
            // sized from a fresh count.
            while (flag == false)
            {
                wsCount = 0;

                try
                {

                    foreach (Worksheet ws in localWb.Worksheets)
                    {
                        // Only very hidden sheets are left out; sheets that are merely hidden are
                        // still counted and listed.
                        if (ws.Visible != XlSheetVisibility.xlSheetVeryHidden)
                        {
                            wsCount++;
                        }
                    }

                    // Counting first lets the array be sized exactly; the second pass must use the
                    // same visibility test or iter would run past or fall short of wsCount.
                    worksheetList = new string[wsCount];
                    int iter = 0;
                    foreach (Worksheet ws in localWb.Worksheets)
                    {
                        if (ws.Visible != XlSheetVisibility.xlSheetVeryHidden)
                        {
                            worksheetList[iter] = ws.Name;
                            iter++;
                        }
                    }


                    flag = true;
                }
                catch (COMException cex)
                {
                    flag = HandleCOMException(cex);
                }
                catch (Exception)
                {
                    // A non-COM failure stops retrying, so the result may be null or a partly
                    // filled array.
                    flag = true;
                }
            }

            return worksheetList;

        }

        #region Error Processing




        public bool HandleCOMException(COMException cex)
        {

            bool ret = false;
            // ErrorCode is cast to uint to match the constants. Busy or ignored calls pause 1 ms
            // and return false, telling callers to retry; any other code returns true, meaning
            // stop.
            switch ((uint)cex.ErrorCode)
            {
                case RPC_E_SERVERCALL_RETRYLATER:
                    //Server is busy, try again SOON!
                    ret = false;
                    Thread.Sleep(1);
                    break;
                case VBA_E_IGNORE:
                    //Excel is ignoring calls, try again
                    ret = false;
                    Thread.Sleep(1);
                    break;
                default:
                    ret = true;
                    break;
            }
            return ret;
        }

        public bool isExcelDelay(COMException cex)
        {
            // Returns true only for the two codes HandleCOMException retries; unlike it, this does
            // not pause.
            if ((uint)cex.ErrorCode == RPC_E_SERVERCALL_RETRYLATER || (uint)cex.ErrorCode == VBA_E_IGNORE)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

    }

}
