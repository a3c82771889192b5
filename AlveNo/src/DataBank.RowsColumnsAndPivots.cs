/*
 * Carries out spreadsheet edits for outside callers against a worksheet that getCachedWorksheet
 * returns. Each public method holds callsLock, so only one runs at a time. Every edit runs in a
 * loop that repeats while HandleCOMException returns false for a COMException, and ends with false
 * on any other exception. The row insert, column insert and autofit first call waitTillQueueEmpty,
 * and the two inserts also clear the cell cache under cacheLock. Cell writes go through
 * _writeCellThruCache, which keeps the latest value per cell and queues the cell;
 * inExcelUpdateQueue tests whether a cell is still queued.
 */
namespace AlveNo
{
    using System;
    using Microsoft.Office.Tools.Excel;
    using System.Runtime.InteropServices;
    using Excel = Microsoft.Office.Interop.Excel;
    using Microsoft.Office.Tools.Ribbon;
    using System.Drawing.Imaging;
    using System.Windows.Forms;
    using System.Web;

    internal partial class DataBank
    {
        /// <summary>
        /// Inserts one blank row at rowNumber, which Excel counts from 1, and shifts that row and
        /// everything below it down. For rowNumber 3, a new blank row 3 appears and the old row 3
        /// becomes row 4. Returns false only if a non-COM exception ends the attempt.
        /// </summary>
        public bool insertRow(string sheetName, int rowNumber)
        {
            Boolean success = false;

            lock (callsLock)
            {
                waitTillQueueEmpty();

                // The cache is keyed by sheet, row and column, so entries made before the insert
                // would name cells that have since moved down one row.
                lock (cacheLock) { cellCache.Clear(); }

                Boolean retry = false;
                // The loop runs until retry becomes true. After a COMException, HandleCOMException
                // decides whether to repeat the whole step, fetching the worksheet again, or to
                // stop with success still false.
                while (retry == false)
                {
                    try
                    {
                        Excel.Worksheet worksheet = getCachedWorksheet(sheetName);
                        Excel.Range rangeToInsert = worksheet.Rows[rowNumber].EntireRow;
                        rangeToInsert.Insert(Excel.XlInsertShiftDirection.xlShiftDown);
                        retry = true;
                        success = true;
                    }
                    catch (COMException COMex)
                    {
                        retry = HandleCOMException(COMex);
                    }
                    catch (Exception Ex)
                    {
                        // Any other exception stops the loop at once and reports failure.
                        retry = true;
                        success = false;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Follows the same pattern as insertRow, but for a column. A colNumber of 2 inserts a new
        /// blank column B, and the old column B becomes C.
        /// </summary>
        public bool insertColumn(string sheetName, int colNumber)
        {
            Boolean success = false;

            lock (callsLock)
            {
                waitTillQueueEmpty();

                // Cleared for the same reason as in insertRow: cached column indexes at or to the
                // right of the insert would now be off by one.
                lock (cacheLock) { cellCache.Clear(); }

                Boolean retry = false;
                while (retry == false)
                {
                    try
                    {
                        Excel.Worksheet worksheet = getCachedWorksheet(sheetName);
                        Excel.Range rangeToInsert = worksheet.Columns[colNumber].EntireColumn;
                        rangeToInsert.Insert(Excel.XlInsertShiftDirection.xlShiftToRight);
                        retry = true;
                        success = true;
                    }
                    catch (COMException COMex)
                    {
                        retry = HandleCOMException(COMex);
                    }
                    catch (Exception Ex)
                    {
                        retry = true;
                        success = false;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Fits the widths of the range's columns first, then the heights of its rows, so the row
        /// heights are worked out against the final widths. rangeName is anything Range[] accepts,
        /// such as "A1:C10". The cache is not cleared here, because no cell moves.
        /// </summary>
        public bool autoFitRange(string sheetName, string rangeName)
        {
            Boolean success = false;

            lock (callsLock)
            {
                waitTillQueueEmpty();

                Boolean retry = false;
                while (retry == false)
                {
                    try
                    {
                        Excel.Worksheet worksheet = getCachedWorksheet(sheetName);
                        Excel.Range range = worksheet.Range[rangeName];
                        range.Columns.AutoFit();
                        range.Rows.AutoFit();
                        retry = true;
                        success = true;
                    }
                    catch (COMException COMex)
                    {
                        retry = HandleCOMException(COMex);
                    }
                    catch (Exception Ex)
                    {
                        success = false;
                        retry = true;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Reads the horizontal alignment of the cell at row y, column x, and maps it to a word. Any value the switch does not list leaves "none". Unlike the
        /// structural edits, this method does not call waitTillQueueEmpty first.
        /// </summary>
        public bool getCellAlignment(string sheetName, int y, int x, out string alignment)
        {
            bool success = false;
            alignment = "none";

            lock (callsLock)
            {
                Boolean retry = false;
                while (retry == false)
                {
                    try
                    {
                        alignment = "none";
                        Excel.Worksheet worksheet = getCachedWorksheet(sheetName);
                        // Cells takes the row first, then the column, so y is the row and x is the
                        // column.
                        Excel.XlHAlign horizontalAlignment = (Excel.XlHAlign)worksheet.Cells[y, x].HorizontalAlignment;
                        switch (horizontalAlignment)
                        {
                            case Excel.XlHAlign.xlHAlignCenter:
                                alignment = "center";
                                break;
                            case Excel.XlHAlign.xlHAlignCenterAcrossSelection:
                                alignment = "centerAcross";
                                break;
                            case Excel.XlHAlign.xlHAlignDistributed:
                                alignment = "distributed";
                                break;
                            case Excel.XlHAlign.xlHAlignFill:
                                alignment = "fill";
                                break;
                            case Excel.XlHAlign.xlHAlignGeneral:
                                alignment = "general";
                                break;
                            case Excel.XlHAlign.xlHAlignJustify:
                                alignment = "justify";
                                break;
                            case Excel.XlHAlign.xlHAlignLeft:
                                alignment = "left";
                                break;
                            case Excel.XlHAlign.xlHAlignRight:
                                alignment = "right";
                                break;
                        }
                        retry = true;
                        success = true;
                    }
                    catch (COMException COMex)
                    {
                        retry = HandleCOMException(COMex);
                    }
                    catch (Exception Ex)
                    {
                        success = false;
                        retry = true;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Accepts only "center", "justify", "left" and "right", compared case-sensitively. Any
        /// other word changes nothing but still returns true, and that includes words
        /// getCellAlignment can return, such as "fill" or "general".
        /// </summary>
        public bool setCellAlignment(string sheetName, int y, int x, string alignment)
        {
            bool success = false;
            lock (callsLock)
            {
                Boolean retry = false;
                while (retry == false)
                {
                    try
                    {
                        Excel.Worksheet worksheet = getCachedWorksheet(sheetName);
                        if (alignment == "center")
                        {
                            worksheet.Cells[y, x].HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                        }
                        else if (alignment == "justify")
                        {
                            worksheet.Cells[y, x].HorizontalAlignment = Excel.XlHAlign.xlHAlignJustify;
                        }
                        else if (alignment == "left")
                        {
                            worksheet.Cells[y, x].HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                        }
                        else if (alignment == "right")
                        {
                            worksheet.Cells[y, x].HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                        }

                        retry = true;
                        success = true;
                    }
                    catch (COMException COMex)
                    {
                        retry = HandleCOMException(COMex);
                    }
                    catch (Exception Ex)
                    {
                        success = false;
                        retry = true;
                    }
                }

            }
            return success;
        }

        /// <summary>
        /// Calls Update on every pivot table on the sheet. A sheet with no pivot tables returns
        /// true.
        /// </summary>
        public bool updateAllPivotTables(string sheetName)
        {
            bool success = false;
            lock (callsLock)
            {
                Boolean retry = false;
                while (retry == false)
                {
                    try
                    {
                        Excel._Worksheet worksheet = getCachedWorksheet(sheetName);
                        Excel.PivotTables tables = worksheet.PivotTables();
                        // Set before the loop, so an empty collection counts as success. Any
                        // exception from an Update turns it back to false.
                        success = true;
                        foreach (Excel.PivotTable table in tables)
                        {
                            table.Update();
                        }
                        retry = true;
                    }
                    catch (COMException COMex)
                    {
                        retry = HandleCOMException(COMex);
                        success = false;
                    }
                    catch (Exception Ex)
                    {
                        success = false;
                        retry = true;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Refreshes every pivot table and returns false if any RefreshTable call reports false,
        /// while still refreshing the rest. With three tables where the second fails, all three are
        /// refreshed and the result is false.
        /// </summary>
        public bool refreshAllPivotTables(string sheetName)
        {
            bool success = false;
            lock (callsLock)
            {
                Boolean retry = false;
                while (retry == false)
                {
                    try
                    {
                        Excel._Worksheet worksheet = getCachedWorksheet(sheetName);
                        Excel.PivotTables tables = worksheet.PivotTables();
                        // Reset on every pass of the loop. After a COMException retry, the tables
                        // are refreshed again from the first one, and only that pass's results
                        // count.
                        success = true;
                        foreach (Excel.PivotTable table in tables)
                        {
                            if (table.RefreshTable() == false)
                            {
                                success = false;
                            }
                        }
                        retry = true;
                    }
                    catch (COMException COMex)
                    {
                        retry = HandleCOMException(COMex);
                        success = false;
                    }
                    catch (Exception Ex)
                    {
                        success = false;
                        retry = true;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Records a write without touching Excel. The cache keeps only the newest value, with its
        /// local-clock ticks, for each (sheet, row, column), but the key is enqueued on every call.
        /// Two writes to ("Sheet1", 2, 3) leave one cache entry holding the second value and the
        /// key twice in the queue. Always returns true.
        /// </summary>
        private Boolean _writeCellThruCache(int y, int x, String worksheetName, String value)
        {
            lock (cacheLock)
            {
                Tuple<String, int, int> cell = new Tuple<String, int, int>(worksheetName, y, x);
                cellCache[cell] = new Tuple<Int64, String>(DateTime.Now.Ticks, value);
                excelQueue.Enqueue(cell);
            }
            return true;
        }

        // are we OK to write here? call lock before using
        private Boolean inExcelUpdateQueue(Tuple<String, int, int> targetCell)
        {
            // Queue.Contains scans every item and compares using Tuple's value equality, so a
            // newly built tuple with the same sheet, row and column still matches.
            return excelQueue.Contains(targetCell);
        }
    }
}
