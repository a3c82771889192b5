/*
 * Reads the font of one cell from a cached worksheet and packs six style states into an integer
 * bit mask, returning whether the read finished. The read runs under callsLock, and COM exceptions
 * drive a retry loop.
 */
using Microsoft.Office.Interop.Excel;
using System;
namespace AlveNo
{
    internal partial class DataBank
    {
        /// <summary>
        /// Sets the style flag by reference to indicate the status of Bold, ItalIC, Underline, Strikethrough, Subscript, and Superscript;
        /// 1 shows Bold, 2 shows Italic, 4 shows underline, 8 shows strikethrough, 16 shows subscript, 32 shows superscript;
        /// </summary>
        /// <param name="y">Row Number</param>
        /// <param name="x">Column Number</param>
        /// <param name="worksheetName">Name of Worksheet</param>
        /// <param name="styleFlag">Style Flag to Set</param>
        public bool getFontStyle(int y, int x, string worksheetName, out int styleFlag)
        {
            bool res = false;
            // Starts at zero so bits can be OR-ed in; a bold italic cell gives 1 | 2 = 3.
            styleFlag = 0;
            lock (callsLock)
            {
                bool retryExpired = false;
                // Ends on success, on any non-COM exception with false, or when HandleCOMException
                // returns true.
                while (!retryExpired)
                {
                    try
                    {
                        Worksheet worksheet = getCachedWorksheet(worksheetName);
                        Font cell = worksheet.Cells[y, x].Font;
                        // DBNull means the style is mixed across the cell, and it sets the bit
                        // like true.
                        if (DBNull.Value.Equals(cell.Bold) || cell.Bold) { styleFlag |= (int)FONTSTYLES.Bold; }
                        if (DBNull.Value.Equals(cell.Italic) || cell.Italic) { styleFlag |= (int)FONTSTYLES.Italic; }
                        // Any underline kind other than none sets bit 4.
                        if (DBNull.Value.Equals(cell.Underline) || cell.Underline != (int)XlUnderlineStyle.xlUnderlineStyleNone) { styleFlag |= (int)FONTSTYLES.Underline; }
                        if (DBNull.Value.Equals(cell.Strikethrough) || cell.Strikethrough) { styleFlag |= (int)FONTSTYLES.Strikethrough; }
                        if (DBNull.Value.Equals(cell.Subscript) || cell.Subscript) { styleFlag |= (int)FONTSTYLES.Subscript; }
                        if (DBNull.Value.Equals(cell.Superscript) || cell.Superscript) { styleFlag |= (int)FONTSTYLES.Superscript; }
                        res = true;
                        retryExpired = true;
                    }
                    catch (System.Runtime.InteropServices.COMException ex) { retryExpired = HandleCOMException(ex); }
                    catch (Exception) { res = false; retryExpired = true; }
                }
            }
            return res;
        }
    }
}
