/*
 * Gives code outside the workbook read and write access to cell values, formulas, fill colour,
 * font colour and font size. Each public method takes a row y, a column x and a worksheet name,
 * and reports success as a bool instead of throwing. Every public method holds callsLock for its
 * whole body, so public calls never overlap. Values and formulas go through the cache helpers. The
 * formatting methods reach the worksheet directly, in a loop that repeats the access for as long
 * as HandleCOMException asks for another attempt. The constructor builds the dictionaries and the
 * queue, then starts a thread running _excelQueueProcessor alongside the callers.
 */
using System;
using System.Timers;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;


namespace AlveNo
{
    partial class DataBank
    {
        // relevant to caching
        const int MAX_CACHE_SIZE = 10 * 1000;
        /// <summary>
        /// The expression folds left to right: 5000 * 1000 = 5,000,000, then / 1000 = 5000, then *
        /// 1000 = 5,000,000. The limit is therefore 5,000,000 in whatever unit the cache timestamps
        /// use.
        /// </summary>
        const long MAX_CACHE_TTL = 5000 * 1000 / 1000 * 1000;
        const int CACHE_BLOCK_ROWS = 10;
        const int CACHE_BLOCK_COLS = 10;
        const int CACHE_MAX_WRITES = 100;
        const int CACHE_MAX_AREA = 1000;

        /// <summary>
        /// These HRESULTs are kept as uint because their high bit is set and would not fit a
        /// positive int. The first is the COM code for a server that rejected a call and asks for a
        /// retry later.
        /// </summary>
        const uint RPC_E_SERVERCALL_RETRYLATER = 0x8001010A;
        const uint VBA_E_IGNORE = 0x800AC472;
        const uint EXCEL_NO_SUCH_MACRO = 0x800A03EC;

      
        Excel.Workbook localWb;

        string hiddenSheetName = "_evrerel_data_";
        Excel.Worksheet hiddenSheet;

        /// <summary>
        /// Worksheet objects keyed by sheet name.
        /// </summary>
        Dictionary<string, Excel.Worksheet> sheetCache;

        /// <summary>
        /// cacheLock is separate from callsLock, which every public method holds for its whole
        /// body.
        /// </summary>
        readonly Object cacheLock = new Object();
        /// <summary>
        /// The key is a sheet name with two int coordinates, matching the queue's element type.
        /// Each entry pairs a long with a string.
        /// </summary>
        Dictionary<Tuple<string, int, int>, Tuple<long, string>> cellCache;
        readonly Object callsLock = new Object();
        Queue<Tuple<string, int, int>> excelQueue;

        long opTick;

        public DataBank(Excel.Workbook wb)
        {
            localWb = wb;
            sheetCache = new Dictionary<string, Excel.Worksheet>();

            cellCache = new Dictionary<Tuple<string, int, int>, Tuple<long, string>>();
            excelQueue = new Queue<Tuple<string, int, int>>();

            // This call runs before the worker thread starts, so whatever it sets up is in place
            // before any background work begins.
            findHiddenSheet(false);

            // The thread is not marked as background, so it keeps the process alive for as long as
            // _excelQueueProcessor runs.
            Thread excelQueueProcessor = new Thread(_excelQueueProcessor);
            excelQueueProcessor.Start();

        }

        public bool readCell(out string output, int y, int x, string worksheetName)
        {
            bool retVal = true;

            lock (callsLock)
            {
                // output is set inside the lock before the try, so it has a defined value when the
                // cached read throws. Any exception is turned into a false return.
                output = "";
                try
                {
                    retVal = _readCachedCell(out output, y, x, worksheetName);
                }
                catch (Exception)
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        public bool writeCell(int y, int x, string value, string worksheetName)
        {
            bool retVal = true;
            lock (callsLock)
            {
                try
                {
                    // The helper takes worksheetName before value, which is the reverse of this
                    // method's own parameter order.
                    _writeCellThruCache(y, x, worksheetName, value);
                }
                catch (Exception)
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        public bool readCellFormula(out string formula, int y, int x, string worksheetName)
        {
            bool retVal = true;

            lock (callsLock)
            {
                // This is the same pattern as readCell: formula starts empty, and any exception
                // from the cache helper means false.
                formula = "";
                try
                {
                    retVal = _readFormulaThruCache(out formula, y, x, worksheetName);
                }
                catch (Exception)
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        public bool writeCellFormula(int y, int x, string formula, string worksheetName)
        {
            bool retVal = true;

            lock (callsLock)
            {
                try
                {
                    _writeFormulaThruCache(y, x, worksheetName, formula);
                }
                catch (Exception)
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        public bool getBackgroundColor(int y, int x, string worksheetName, out int color)
        {
            bool retVal = false;
            color = 0;

            lock (callsLock)
            {
                bool done = false;
                // The loop repeats the whole attempt, including the worksheet lookup, until a step
                // sets done.
                while (!done)
                {
                    try
                    {
                        Excel.Worksheet ws = getCachedWorksheet(worksheetName);

                        Excel.Interior interior = ws.Cells[y, x].Interior;
                        object obj = interior.Color;
                        int tmpColor = 0;
                        // Color arrives as an object and is parsed from its text. If the text
                        // fails to parse, tmpColor is 0 and the method still reports success with
                        // colour 0.
                        int.TryParse(obj.ToString(), out tmpColor);

                        // The low and high bytes are swapped and the middle byte is kept, turning
                        // Excel's 0xBBGGRR order into 0xRRGGBB. For example, Excel red 255
                        // (0x0000FF) becomes 0xFF0000 = 16711680. Bits above the low 24 are
                        // dropped.
                        color = ((tmpColor >> 16) & 255) | ((tmpColor >> 8) & 255) << 8 | (tmpColor & 255) << 16;

                        retVal = true;
                        done = true;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        // If HandleCOMException returns false, the loop tries again. If it returns
                        // true, the loop ends with retVal still false.
                        done = HandleCOMException(e);
                    }
                    catch (Exception)
                    {
                        // Any non-COM failure ends the loop at once, with no retry.
                        done = true;
                        retVal = false;
                    }
                }
            }
            return retVal;
        }

        public bool setBackgroundColor(int y, int x, string worksheetName, int color)
        {
            bool retVal = false;
            lock (callsLock)
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        Excel.Worksheet ws = getCachedWorksheet(worksheetName);

                        // This is the reverse of the read conversion. A caller's 0x112233 (red
                        // 0x11) is written as 0x332211, the order Excel stores.
                        int r = ((color >> 16) & 255) | ((color >> 8) & 255) << 8 | (color & 255) << 16;

                        ws.Cells[y, x].Interior.Color = r;

                        done = true;

                        retVal = true;
                    }
                    catch (COMException e)
                    {
                        // A COM error here follows the same retry rule as in getBackgroundColor.
                        done = HandleCOMException(e);
                    }
                    catch (Exception)
                    {
                        retVal = false;
                        done = true;
                    }
                }
            }
            return retVal;
        }

        public bool getFontColor(int y, int x, string worksheetName, out int color)
        {
            bool retVal = false;
            color = 0;

            lock (callsLock)
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        Excel.Worksheet ws = getCachedWorksheet(worksheetName);

                        object obj = ws.Cells[y, x].Font.Color;
                        // tmpColor needs no initial value because TryParse always assigns it,
                        // using 0 on failure.
                        int tmpColor;
                        int.TryParse(obj.ToString(), out tmpColor);

                        // This is the same byte swap as for the fill colour, so both getters
                        // return 0xRRGGBB.
                        color = ((tmpColor >> 16) & 255) | ((tmpColor >> 8) & 255) << 8 | (tmpColor & 255) << 16;

                        done = true;

                        retVal = true;
                    }
                    catch (COMException e)
                    {
                        done = HandleCOMException(e);
                    }
                    catch (Exception)
                    {
                        retVal = false;
                        done = true;
                    }
                }
            }
            return retVal;
        }

        public bool setFontColor(int y, int x, string worksheetName, int color)
        {
            bool retVal = false;
            lock (callsLock)
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        Excel.Worksheet ws = getCachedWorksheet(worksheetName);

                        // The colour is converted from the caller's 0xRRGGBB into Excel's 0xBBGGRR
                        // before it is written.
                        int r = ((color >> 16) & 255) | ((color >> 8) & 255) << 8 | (color & 255) << 16;

                        ws.Cells[y, x].Font.Color = r;

                        done = true;

                        retVal = true;
                    }
                    catch (COMException e)
                    {
                        done = HandleCOMException(e);
                    }
                    catch (Exception)
                    {
                        retVal = false;
                        done = true;
                    }
                }

            }
            return retVal;
        }

        public bool getFontSize(int y, int x, string worksheetName, out double size)
        {
            bool retVal = false;
            size = 0;

            lock (callsLock)
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        Excel.Worksheet ws = getCachedWorksheet(worksheetName);

                        // When Excel returns DBNull instead of a number, the method reports
                        // success with size 0. Otherwise the property is read a second time to get
                        // the value.
                        if (DBNull.Value.Equals(ws.Cells[y, x].Font.Size))
                            size = 0;
                        else
                            size = ws.Cells[y, x].Font.Size;

                        done = true;

                        retVal = true;
                    }
                    catch (COMException e)
                    {
                        done = HandleCOMException(e);
                    }
                    catch (Exception)
                    {
                        retVal = false;
                        done = true;
                    }
                }
            }
            return retVal;
        }

        public bool setFontSize(int y, int x, string worksheetName, double size)
        {
            bool retVal = false;
            lock (callsLock)
            {
                bool done = false;
                while (!done)
                {
                    try
                    {
                        Excel.Worksheet ws = getCachedWorksheet(worksheetName);

                        // Any double is passed through unchecked. Excel either accepts it, giving
                        // true, or raises a COM error, which is handled by the retry rule.
                        ws.Cells[y, x].Font.Size = size;

                        done = true;
                        retVal = true;
                    }
                    catch (COMException e)
                    {
                        done = HandleCOMException(e);
                    }
                    catch (Exception) 
                    {
                        retVal = false;
                        done = true;
                    }
                }
            }

            return retVal;
        }
    }
}
