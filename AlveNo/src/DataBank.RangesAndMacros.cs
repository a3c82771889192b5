/*
 * Wraps add-in calls into the open Excel workbook: styling cells, reading number formats and
 * formulas, writing formulas, reading and creating named ranges, moving the active cell and sheet,
 * running macros and merging cells. Every Excel call sits in a retry loop where a COMException
 * goes to HandleCOMException, whose true result ends the loop, while any other exception ends it
 * at once with failure. Worksheets come from getCachedWorksheet, and cell values read through
 * _readCachedCell come from cellCache, keyed by sheet name, row and column, until they expire.
 * Formula reads and writes first call waitTillQueueEmpty, so they wait until excelQueue is empty
 * before touching Excel, and a formula write drops that cell's cache entry. callsLock serializes
 * some public calls, while cacheLock guards the cache and the queue.
 */
namespace AlveNo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using Excel = Microsoft.Office.Interop.Excel;
    using System.Threading;
    using System.Runtime.InteropServices;

    /**
     * The databank class acts as a performance-enhancing 
     * layer that sits between all the code and Excel.
     * 
     * Performance is enhanced via a caching layer that caches most recently used cells
     * to speed up repetitive read calls.
     * 
     * Careful attention is also paid to preserving thread-safety
     * among other design issues.
     * 
     */


    partial class DataBank
    {
        /// <summary>
        /// Given the font style values (ABI- for each integer value), 
        /// sets the style to be on or off for the given style.
        /// </summary>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <param name="worksheetName"></param>
        /// <param name="styleFlag"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool setFontStyle(int y, int x, string worksheetName, int styleFlag, bool value)
        {
            // Stays false unless the whole try block completes; a styleFlag of 0 changes no
            // property and still returns true.
            bool success = false;
            bool done = false;
            // callsLock keeps this multi-step font update from interleaving with other calls that
            // take the same lock.
            lock (callsLock)
            {
                // Loops until the update succeeds or HandleCOMException returns true; a false
                // result from it means the same update is tried again.
                while (!done)
                {
                    try
                    {
                        Excel.Worksheet ws = getCachedWorksheet(worksheetName);
                        // Each set bit below applies value to one font property and leaves the
                        // others alone; for example styleFlag 5 (1 + 4) sets bold and underline
                        // together, and bits above 32 are ignored.
                        Excel.Font font = ws.Cells[y, x].Font;

                        // bold
                        if ((styleFlag & (int)FONTSTYLES.Bold) > 0)
                            font.Bold = value;

                        // italic
                        if ((styleFlag & (int)FONTSTYLES.Italic) > 0)
                            font.Italic = value;

                        // underline
                        if ((styleFlag & (int)FONTSTYLES.Underline) > 0)
                            font.Underline = value;

                        // strikethrough
                        if ((styleFlag & (int)FONTSTYLES.Strikethrough) > 0)
                            font.Strikethrough = value;

                        // subscript
                        if ((styleFlag & (int)FONTSTYLES.Subscript) > 0)
                            font.Subscript = value;

                        // superscript
                        if ((styleFlag & (int)FONTSTYLES.Superscript) > 0)
                            font.Superscript = value;

                        success = true;
                        done = true;
                    }
                    catch (COMException exc)
                    {
                        // A COM error ends the loop only when HandleCOMException returns true, and
                        // success then stays false.
                        done = HandleCOMException(exc);
                    }
                    catch (Exception e)
                    {
                        // Any non-COM failure stops retrying at once.
                        success = false;
                        done = true;
                    }
                }

            }
            return success;
        }

        /// <summary>
        ///  Writes the format name for the target cell into the stylename
        ///  variable.  Is true if successful.
        /// </summary>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <param name="worksheetName"></param>
        /// <param name="stylename"></param>
        /// <returns></returns>
        public bool getCellFormat(int y, int x, string worksheetName, out string stylename)
        {
            bool success = false;
            // Callers get an empty string, not null, when the read fails.
            stylename = "";
            bool done = false;
            lock (callsLock)
            {
                while (!done)
                {
                    try
                    {
                        Excel.Worksheet ws = getCachedWorksheet(worksheetName);
                        // The cell's own NumberFormat, which is its style's unless the cell has one
                        // of its own.
                        stylename = ws.Cells[y, x].NumberFormat;
                        success = true;
                        done = true;
                    }
                    catch (COMException exc)
                    {
                        done = HandleCOMException(exc);
                    }
                    catch (Exception e)
                    {
                        success = false;
                        done = true;
                    }
                }
            }
            return success;
        }


        /// <summary>
        /// Gets the name of the active worksheet.
        /// </summary>
        /// <returns></returns>
        private string getActiveWorksheet()
        {
            bool done = false;
            string worksheetName = "";
            Excel.Worksheet ws = null;
            // Takes no lock itself; runMacro calls it while holding callsLock.
            while (!done) {
                try 
                {
                    // Reads the active sheet of localWb, the workbook held by this class, rather
                    // than the application-level active sheet used by the public overload.
                    ws = localWb.ActiveSheet;
                    done = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    done = true;
                }
            }
            // ws stays null if the loop ended on an error, and an empty string is returned; the
            // name is read after the loop, so a COM error on this line is not retried.
            if (ws != null)
                worksheetName = ws.Name;
            return worksheetName;
        }

        /// <summary>
        /// Sets the given worksheet as the active worksheet.
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <returns></returns>
        private bool setActiveWorksheet(string worksheetName)
        {
            // Takes no lock itself; runMacro calls it while holding callsLock.
            bool done = false;
            bool ok = false;
            Excel.Worksheet ws = null;
            while (!done)            
            {
                try
                {
                    ws = getCachedWorksheet(worksheetName);
                    // Missing.Value leaves Select's optional argument at its default.
                    ws.Select(System.Reflection.Missing.Value);
                    ok = true;
                    done = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    done = true;
                }
            }
            
            // False when the sheet could not be fetched or selected.
            return ok;
        }
        
        /// <summary>
        ///  Runs the macro on the given worksheet.  If the active worksheet
        ///  is not the given worksheet, first change
        ///  the active worksheet to be that worksheet.
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <param name="macroName"></param>
        /// <returns></returns>
        public bool runMacro(string worksheetName, string macroName)
        {
            // Starts true so that a run with no sheet switch goes straight to the macro.
            bool success = true;
            bool done;
            lock (callsLock)
            {
                // The sheet active before the call is remembered so it can be selected again
                // afterwards.
                string activeWorksheet = getActiveWorksheet();
                // An empty worksheetName means the macro runs on whatever sheet is active, with no
                // switch.
                if ((activeWorksheet != worksheetName) && (worksheetName != ""))
                    success = setActiveWorksheet(worksheetName);
                if (success)
                {
                    done = false;
                    while (!done)
                    {
                        try
                        {
                            // Application.Run takes the macro name plus thirty optional arguments;
                            // each is passed as Missing.Value so the macro gets none.
                            Globals.EvreRelMain.Application.Run(macroName,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value,
                                System.Reflection.Missing.Value, System.Reflection.Missing.Value
                            );
                            done = true;
                        }
                        catch (COMException exc)
                        {
                            // This one COM error code ends the attempt with failure; any other COM
                            // error goes to HandleCOMException, and the macro is run again only
                            // while Excel is busy.
                            if ((uint)exc.ErrorCode == EXCEL_NO_SUCH_MACRO)
                            {
                                done = true;
                                success = false;

                            }
                            else
                            {
                                done = HandleCOMException(exc);
                                success = !done;
                            }
                        }
                        catch (Exception e)
                        {
                            // A non-COM failure is shown to the user in a message box before the
                            // call fails.
                            MessageBox.Show("exception: " + e.ToString());
                            done = true;
                            success = false;
                        }
                    }
                }
                // Switches back under the same condition as the switch above; a failed restore
                // fails the call too.
                if ((activeWorksheet != worksheetName) && (worksheetName != ""))
                    success &= setActiveWorksheet(activeWorksheet);
            }
            return success;
        }
      
        // Wait till updates to Excel are done
        private void waitTillQueueEmpty()
        {
            // The count is read under cacheLock but the one-millisecond sleep happens outside it,
            // so other threads can take the lock and empty excelQueue between checks.
            int queue_size = 0;
            bool done = false;
            while (!done)
            {
                lock (cacheLock)
                {
                    queue_size = excelQueue.Count;
                    if (queue_size == 0)
                        done = true;
                }
                if (done)
                    return;
                else
                    System.Threading.Thread.Sleep(1);
            }
        }
        
        /// <summary>
        /// Reads the formula thru a cached layer.
        /// </summary>
        /// <param name="formula"></param>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <param name="worksheetName"></param>
        /// <returns></returns>
        private bool _readFormulaThruCache(out string formula, int y, int x, string worksheetName)
        {
            // Waiting first lets queued updates reach Excel, so the formula read does not miss a
            // change still held in excelQueue.
            waitTillQueueEmpty();
            formula = "";
            bool success = false;
            bool done = false;
            while (!done)
            {
                try
                {
                    Excel.Worksheet ws = getCachedWorksheet(worksheetName);
                    // Formula comes back as an object and is turned into text with ToString; a
                    // null result throws here and lands in the general catch, returning false.
                    formula = ws.Cells[y, x].Formula.ToString();
                    success = true;
                    done = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    success = false;
                    done = true;
                }
            }
            return success;
        }

        /// <summary>
        /// Writes the formula to the target cell thru the cache layer
        /// </summary>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <param name="worksheetName"></param>
        /// <param name="formula"></param>
        /// <returns></returns>
        private bool _writeFormulaThruCache(int y, int x, string worksheetName, string formula)
        {
            // Waits for queued updates so this write is not overtaken by an older queued change to
            // the same cell.
            waitTillQueueEmpty();
            bool success = false;
            bool done = false;
            while (!done)
            {
                try
                {
                    Excel.Worksheet ws = getCachedWorksheet(worksheetName);
                    ws.Cells[y, x].Formula = formula;

                    // Dropping the cached entry for this sheet, row and column makes the next
                    // _readCachedCell call fetch the new result from Excel instead of the old
                    // value.
                    var key = new Tuple<string, int, int>(worksheetName, y, x);
                    lock (cacheLock)
                    {
                        if (cellCache.ContainsKey(key))
                            cellCache.Remove(key);
                    }

                    success = true;
                    done = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    success = false;
                    done = true;
                }
            }
            return success;
        }


        /// <summary>
        /// Given the name of a named range, output an array of its coordinates.
        /// </summary>
        /// <param name="range"></param>
        /// <param name="worksheetName"></param>
        /// <param name="rangeName"></param>
        /// <returns>True if successful.</returns>
        public bool readNamedRange(out int[,] range, string worksheetName, string rangeName)
        {
            bool success = false;
            // cacheLock, not callsLock, guards this read, so it serializes with cache and queue
            // work.
            lock (cacheLock)
            {
                Excel.Worksheet ws = null;
                range = null;
                bool done = false;
                while (!done)
                {
                    try
                    {
                        ws = getCachedWorksheet(worksheetName);
                        Excel.Range r = ws.get_Range(rangeName, System.Reflection.Missing.Value);
                        // One row per cell, with the row number in column 0 and the column number
                        // in column 1; a named range covering B2:C3 yields four rows.
                        range = new int[r.Cells.Count, 2];
                        int i = 0;
                        foreach (Excel.Range cr in r.Cells)
                        {
                            range[i, 0] = cr.Row;
                            range[i, 1] = cr.Column;
                            i++;
                        }
                        done = true;
                        success = true;
                    }
                    catch (COMException exc)
                    {
                        done = HandleCOMException(exc);
                    }
                    catch (Exception e)
                    {
                        // A non-COM failure returns an empty array; if a COM error ends the loop,
                        // range keeps whatever was last assigned, which may be null.
                        range = new int[0, 0];
                        success = false;
                        done = true;
                    }
                }
            }
            return success;
        }
        
        /// <summary>
        /// Given 3, returns C. given 32 returns AF
        /// </summary>
        /// <param name="columnNumber"></param>
        /// <returns></returns>
        private string getExcelColumnName(int columnNumber)
        {
            // Bijective base 26: subtracting 1 before the modulo maps 1 to A and 26 to Z with no
            // zero digit. Tracing 32: modulo 31 % 26 = 5 gives F and dividend becomes (32 - 5) /
            // 26 = 1; then modulo 0 gives A and dividend becomes 0, giving AF.
            int dividend = columnNumber;
            string columnName = "";
            int modulo;
            // Zero or negative input skips the loop and returns an empty string.
            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                // 65 is the character code of A; each new letter is put in front, so the name is
                // built from the rightmost letter.
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName; 
        }

        /// <summary>
        ///  Given a list of (y,x) coordinates, creates a range with those 
        ///  coordinates, names it with the given name, on the given sheet.
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <param name="rangeName"></param>
        /// <param name="coords"></param>
        /// <returns></returns>
        public bool writeNamedRange(string worksheetName, string rangeName, int[,] coords)
        {
            bool success = false;
            // Built outside the lock as a comma-separated A1 list, where each row of coords is
            // (row, column); coords {{3,2},{5,1}} become B3,A5, and empty coords give an empty
            // string.
            string coordString = "";
            int i; 
            for (i = 0; i < coords.GetLength(0); i++){
                coordString += this.getExcelColumnName(coords[i, 1]) + coords[i,0];
                if (i + 1 < coords.GetLength(0))
                    coordString += ",";
            }
            // Uses cacheLock like readNamedRange, so creating and reading named ranges do not
            // overlap.
            lock (cacheLock)
            {
                Excel.Worksheet ws = null;
                bool done = false;
                while (!done)
                {
                    try
                    {
                        ws = getCachedWorksheet(worksheetName);
                        Excel.Range r = ws.get_Range(coordString);
                        int rangeCount = r.Count; // Counts needs to be set to see if error excepts
                        r.Name = rangeName;
                        done = true;
                        success = true;
                    }
                    catch (COMException exc)
                    {
                        // When HandleCOMException returns false the loop tries the same address
                        // again; true ends it with failure.
                        if (HandleCOMException(exc))
                        {
                            done = true;
                            success = false;
                        }
                    }
                    catch (Exception e)
                    {
                        // Non-COM failures end the loop with success still false.
                        done = true;
                    }
                }
            }
            return success;
        }

        /// <summary>
        ///  Gets the y,x of the current cell (the one being edited).
        ///  return true if successful.
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool getActiveCell(string worksheetName, out int y, out int x)
        {
            bool success = false;
            // Both outputs are 0 when the active cell cannot be read.
            y = x = 0;
            bool done = false;
            Excel.Range range;
            while (!done) {
                try
                {
                    // Reads the application's active cell rather than looking up a cell through
                    // getCachedWorksheet.
                    range = Globals.EvreRelMain.Application.ActiveCell;
                    y = range.Row;
                    x = range.Column;
                    done = true;
                    success = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    done = true;
                }
            }
            return success;
        }
        
        /// <summary>
        ///  Sets the current cell that the user is on to the given y, x coordinates.
        ///  Returns true if successful.
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public bool setActiveCell(string worksheetName, int y, int x)
        {
            // Takes no lock, unlike setFontStyle and getCellFormat.
            bool success = false;
            bool done = false;
            while (!done) {
                try
                {
                    Excel.Worksheet ws = getCachedWorksheet(worksheetName);
                    Excel.Range r = ws.Cells[y, x];
                    // Activate moves the selection to this cell on the sheet returned by
                    // getCachedWorksheet.
                    r.Activate();
                    done = true;
                    success = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    done = true;
                    success = false;
                }
            }
            return success;
        }


        /// <summary>
        /// Gets the current worksheet being viewed by the user.
        /// Returns true if successful.
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <returns></returns>
        public bool getActiveWorksheet(out string worksheetName)
        {
            bool success = false;
            bool done = false;
            worksheetName = "";
            while (!done) 
            {
                try
                {
                    // Uses the application's active sheet, which can differ from the localWb
                    // active sheet read by the private overload.
                    Excel.Worksheet ws = Globals.EvreRelMain.Application.ActiveSheet;
                    worksheetName = ws.Name;
                    done = true;
                    success = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    done = true;
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Sets the current worksheet being viewed by the user.
        /// Returns true if successful.
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <returns></returns>
        public bool setUserActiveWorksheet(string worksheetName)
        {
            bool success = false;
            bool done = false;
            while (!done) {
                try
                {
                    Excel.Worksheet ws = getCachedWorksheet(worksheetName);
                    // Activate brings the sheet into view for the user, whereas the private
                    // setActiveWorksheet uses Select.
                    ws.Activate();
                    success = true;
                    done = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    done = true;
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Merges the given range
        /// </summary>
        /// <param name="worksheetName"></param>
        /// <param name="rangeName"></param>
        /// <returns></returns>
        public bool mergeCells(string worksheetName, string rangeName)
        {
            bool success = false;
            bool done = false;
            while (!done)
            {
                try
                {
                    Excel.Worksheet ws = getCachedWorksheet(worksheetName);
                    // rangeName is any address or name get_Range accepts, such as A1:C1;
                    // Missing.Value leaves Merge's optional argument at its default.
                    ws.get_Range(rangeName, System.Reflection.Missing.Value).Merge(System.Reflection.Missing.Value); 
                    done = true;
                    success = true;
                }
                catch (COMException exc)
                {
                    done = HandleCOMException(exc);
                }
                catch (Exception e)
                {
                    done = true;
                    success = false;
                }
            }
            return success;
        }


        /// <summary>
        /// Retrieves a cell value in a worksheet using a cache.
        /// Returns true on success.
        /// </summary>
        /// <param name="output"></param>
        /// <param name="y"></param>
        /// <param name="x"></param>
        /// <param name="worksheetName"></param>
        /// <returns></returns>
        private bool _readCachedCell(out string output, int y, int x, string worksheetName)
        {
            // Success is false only for a null worksheetName; every path after that check returns
            // true.
            bool success = true;
            output = "";
            if (worksheetName == null)
                return false;
            DateTime now = DateTime.Now;
            // Same key shape as in _writeFormulaThruCache; each cached value pairs a tick
            // timestamp in Item1 with the cell text in Item2.
            var key = new Tuple<string, int, int>(worksheetName, y, x);
            bool found = false;
            lock (cacheLock)
            {
                // see if key is in cache
                if (cellCache.ContainsKey(key))
                {
                    var val = cellCache[key];
                    // if found but expired, skip.  If found but not expired, we're done.
                    if (((now.Ticks - val.Item1) <= MAX_CACHE_TTL) || inExcelUpdateQueue(key))
                    {
                        output = val.Item2;
                        found = true;
                    }
                    else
                        cellCache.Remove(key);
                }
            }
            // If it's not in the cache, wait till all updates are done then
            // send a call to Excel for it.  Has to wait till done since getting value from cache
            // might be out of date.
            if (!found && hasFormula(key))
            {
                // Only cells for which hasFormula returns true wait here; other uncached cells are
                // read at once.
                waitTillQueueEmpty();
            }
            if (!found)
            {
                lock (cacheLock)
                {
                    // _readExcelBlock receives now.Ticks, the same time used for the expiry check
                    // above, and runs under cacheLock like the cache lookup.
                    _readExcelBlock(y, x, worksheetName, now.Ticks, out output);
                    success = true;
                }
            }
            return success;
        }


    }
}
