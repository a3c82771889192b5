/*
 * Keeps a dictionary cache of cell strings, keyed by sheet name, row and column, in step with the
 * workbook. Reads fill the cache ten-by-ten blocks at a time, and a background loop drains a queue
 * of pending cell keys by writing them back in rectangles. The loop takes cacheLock to cut a block
 * from the head of the queue, releases it for the slow interop write, then retakes it to dequeue
 * the written keys and requeue any whose cached value changed meanwhile. Interop calls sit in
 * loops that retry on COMException after passing it to HandleCOMException, and worksheet objects
 * are kept by name. A very hidden helper sheet can also be found or created.
 */
using System;
using System.Linq;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;

namespace AlveNo
{
    internal partial class DataBank
    {
        /// <summary>
        /// 
        /// Reads in a block of 10x10 cells to the cache, then returns the value of the cell at
        /// (x,y). There is some randomization in the 10x10 block chosen, to ensure spatial
        /// locality.
        /// 
        /// </summary>
        private void _readExcelBlock(int y, int x, string worksheetName, long nowTimestamp, 
            out string output)
        {
            // Stays empty if a non-COM exception ends the attempt.
            output = "";

            // Eviction runs before the read, so the cache can hold up to one more block of 100
            // entries beyond MAX_CACHE_SIZE until the next call.
            if (cellCache.Count > MAX_CACHE_SIZE)
            {
                _cacheGarbageCollect();
            }

            bool success = false;
            // Retries on COMException while HandleCOMException returns false; any other exception
            // ends the loop with whatever output already holds.
            while (!success)
            {
                try
                {
                    Excel.Worksheet worksheet = getCachedWorksheet(worksheetName);

                    // The block starts five cells up and left of the target, clamped to row and
                    // column 1. For y=3, x=12 it spans rows 1 to 10 and columns 7 to 16, and the
                    // target sits at offset (2,5). For y and x of at least 1 the target always
                    // falls inside the block.
                    int top_left_y = y - 5; if (top_left_y < 1) { top_left_y = 1; }
                    int top_left_x = x - 5; if (top_left_x < 1) { top_left_x = 1; }
                    int bottom_right_y = top_left_y + CACHE_BLOCK_ROWS - 1;
                    int bottom_right_x = top_left_x + CACHE_BLOCK_COLS - 1;

                    Excel.Range top_left_cell = worksheet.Cells[top_left_y, top_left_x];
                    Excel.Range bottom_right_cell = worksheet.Cells[bottom_right_y, bottom_right_x];
                    // The Value of a multi-cell range is a 1-based object[,], hence the +1
                    // indexing below.
                    object[,] contents = 
                        worksheet.get_Range(top_left_cell, bottom_right_cell).Value as object[,];
                    
                    bool shouldCache = false;
                    // HasFormula is true when all cells hold formulas, false when none do and
                    // DBNull when only some do. The block is cached only when none do, so formula
                    // results are never cached.
                    if (!DBNull.Value.Equals(worksheet.get_Range(top_left_cell, bottom_right_cell).HasFormula) &&
                        worksheet.get_Range(top_left_cell, bottom_right_cell).HasFormula == false)
                    {
                        shouldCache = true;
                    }

                    string value;

                    for (int yOffset = 0; yOffset < CACHE_BLOCK_ROWS; yOffset++)
                    {
                        for (int xOffset = 0; xOffset < CACHE_BLOCK_COLS; xOffset++)
                        {
                            // Empty cells come back as null and are stored as empty strings.
                            if (contents[yOffset+1, xOffset+1] == null) {
                                value = "";
                            } else {
                                value = contents[yOffset+1, xOffset+1].ToString();
                            }
                            
                            // Each cached value carries nowTimestamp; the target value is returned
                            // whether or not the block is cached. A cell still queued keeps its
                            // pending value, which the sheet does not hold yet.
                            var blockKey = new Tuple<string, int, int>(worksheetName, top_left_y+yOffset, top_left_x+xOffset);
                            if (shouldCache && !inExcelUpdateQueue(blockKey)) {
                                cellCache[blockKey] = new Tuple<long, string>(nowTimestamp, value);
                            }

                            if (top_left_y + yOffset == y && top_left_x + xOffset == x) {
                                output = value;
                            }
                        }
                    }
                    
                    success = true;

                } 
                catch (System.Runtime.InteropServices.COMException e) { success = HandleCOMException(e); }
                catch (Exception) { success = true; }
            }
        }

        /// <summary>
        /// Limits the size of the cache by evicting old cache entries
        /// </summary>
        private void _cacheGarbageCollect()
        {
            
            // Keeps only entries whose keys are still waiting in excelQueue, because their values
            // must survive until written. Every other entry is dropped regardless of its
            // timestamp. Values are copied out first because Clear discards them.
            Tuple<long, string>[] values = new Tuple<long, string>[excelQueue.Count];

            int k = 0;
            foreach(Tuple<string, int, int> key in excelQueue)
            {
                values[k] = cellCache[key];
                k++;
            }
            
            cellCache.Clear();

            k = 0;
            // A key queued twice is restored twice with the same value.
            foreach (Tuple<string, int, int> key in excelQueue)
            {
                cellCache[key] = values[k];
                k++;
            }

        }


        /// <summary>
        /// 
        /// Takes in the cacheLock and dequeues a bunch of writes from the excelQueue, and
        /// prepares the relevant data for dispatch to Excel.        
        /// 
        /// </summary>
        private void _readBlockFromQueue(out int firstK, out int y1, out int x1, out int y2, out int x2
         , out string[,] writeValues)
        {
            firstK = 0;
            // These are sentinels: real rows and columns lie between 0 and 100000000, so the first
            // queued cell sets the box to itself.
            y1 = x1 = 100000000;
            y2 = x2 = 0;
            writeValues = null;

            // Takes a run from the head of the queue. It stops at CACHE_MAX_WRITES entries, at the
            // end of the queue, at the first entry for a different sheet, or at the first cell
            // that would grow the bounding box past CACHE_MAX_AREA. The queue must be non-empty,
            // or the array sizes below go negative.
            while (firstK < CACHE_MAX_WRITES && firstK < excelQueue.Count && 
                   (firstK == 0 || (excelQueue.ElementAt(firstK).Item1 == excelQueue.ElementAt(firstK - 1).Item1)))
            {

                Tuple<string, int, int> triple = excelQueue.ElementAt(firstK);

                // Compute the new values of y1,x1,y2,x2
                int new_y1 = Math.Min(y1, triple.Item2);
                int new_x1 = Math.Min(x1, triple.Item3);
                int new_y2 = Math.Max(y2, triple.Item2);
                int new_x2 = Math.Max(x2, triple.Item3);

                // For cells (2,3) then (4,1) the box grows to rows 2–4 and columns 1–3, giving an
                // area of 9. A cell that would push the area past the limit is left for the next
                // batch.
                if ((new_y2 - new_y1 + 1) * (new_x2 - new_x1 + 1) > CACHE_MAX_AREA)
                {
                    break;
                }

                // firstK counts accepted entries, which are exactly the first firstK queue items
                // that _removeFromQueueOnSuccess later dequeues.
                firstK++;

                y1 = new_y1;
                x1 = new_x1;
                y2 = new_y2;
                x2 = new_x2;
            }

            // Initialize writeValues to nulls
            writeValues = new string[y2 - y1 + 1, x2 - x1 + 1];
            // A null entry marks a cell inside the box with no pending write, so
            // _writeBlockToExcel keeps that cell's current contents.
            for (int y = 0; y < y2 - y1 + 1; y++)
            {
                for (int x = 0; x < x2 - x1 + 1; x++)
                {
                    writeValues[y, x] = null;
                }
            }

            // Now go through and read into the 2d array that we're going to serialize
            for (int k = 0; k < firstK; k++) {
                Tuple<string, int, int> triple = excelQueue.ElementAt(k);
                // Each pending cell takes its current cached value, so a cell queued twice is
                // written once with the latest value.
                writeValues[triple.Item2 - y1, triple.Item3 - x1] = cellCache[triple].Item2;
            }

        }


        /// <summary>
        /// 
        /// Given a serialized 2d array of values and a range to write to, this method writes
        /// the values to the excel worksheet
        /// 
        /// </summary>
        private void _writeBlockToExcel(Excel.Worksheet ws, int firstK, int y1, int x1, int y2, int x2, string[,] writeValues)
        {
            bool success = false;
            // Retries a COMException while HandleCOMException returns false; when it returns true
            // the block is given up and dequeued like a written one. Other exceptions propagate to
            // the caller.
            while (!success)
            {
                try
                {
                    // Serialize!
                    Excel.Range tl_cell = ws.Cells[y1, x1];
                    Excel.Range br_cell = ws.Cells[y2, x2];

                    // We have to retrieve the values from Excel first in case there are any
                    // inaccessible cells
                    object[,] oldValues = ws.get_Range(tl_cell, br_cell).Value as object[,];
                    
                    // dest starts from the sheet's current values, so cells in the rectangle that
                    // have no pending write are rewritten unchanged. For a one-cell rectangle,
                    // Value is a single object rather than an array, so oldValues is null and only
                    // the new value is written.
                    object[,] dest = new object[y2 - y1 + 1, x2 - x1 + 1];
                    for (int y = 0; y < y2 - y1 + 1; y++)
                    {
                        for (int x = 0; x < x2 - x1 + 1; x++)
                        {
                            if (oldValues != null && oldValues[y + 1, x + 1] != null)
                            {
                                dest[y, x] = oldValues[y + 1, x + 1]; // Reindex from 1 to 0
                            }

                            if (writeValues[y, x] != null)
                            {
                                // Try to parse chars into doubles where possible
                                double parsedValue = 0.0;
                                // Numeric strings are written as doubles, parsed with the current
                                // culture, so Excel stores numbers rather than text.
                                if (Double.TryParse(writeValues[y, x], out parsedValue))
                                {
                                    dest[y, x] = parsedValue;
                                }
                                else
                                {
                                    dest[y, x] = writeValues[y, x];
                                }
                            }

                        }
                    }

                    // The whole rectangle is set in one interop call.
                    ws.get_Range(tl_cell, br_cell).Value = dest;
                    success = true;
                }
                catch (System.Runtime.InteropServices.COMException e) { success = HandleCOMException(e); }
            }
        }

        /// <summary>
        /// 
        /// Removes elements from the queue and removes them from the cache
        /// 
        /// </summary>
        private void _removeFromQueueOnSuccess(int firstK, int y1, int x1, int y2, int x2
            , string[,] writeValue)
        {
            // Dequeues the firstK head entries that _readBlockFromQueue took for this batch.
            for (int remover = 0; remover < firstK; remover++)
            {
                Tuple<string, int, int> first = excelQueue.First();
                excelQueue.Dequeue();
                // Cache values can change while the write runs outside the lock. If the cached
                // string now differs from what was written, the key goes to the tail of the queue
                // to be written again. For example, writing "5" while the cache now holds "6"
                // requeues the key.
                if (cellCache[first].Item2 != writeValue[first.Item2 - y1, first.Item3 - x1])
                {
                    excelQueue.Enqueue(first);
                }
            }
        }

        /// <summary>
        /// 
        /// Background process that monitors the queue and dispatches writes to Excel.      
        /// 
        /// </summary>
        private void _excelQueueProcessor()
        {
            // Runs forever and checks the queue every 20 ms once it has been drained.
            while (true)
            {
                int totalWrites = 0;
                lock (cacheLock)
                {
                    // All reads of the queue happen under cacheLock.
                    totalWrites = excelQueue.Count;
                }

                // Excel likes it when we output one block at a time...
                while (totalWrites > 0)
                {

                    Excel.Worksheet ws = null;
                    int firstK = 0;
                    int y1, x1, y2, x2;
                    string[,] writeValues = null;

                    // First, read stuff in from cache
                    lock (cacheLock)
                    {
                        // A batch covers only one sheet, so the sheet of the head entry is the
                        // target.
                        ws = getCachedWorksheet(excelQueue.First().Item1);
                        _readBlockFromQueue(out firstK, out y1, out x1, out y2, out x2
                            , out writeValues);
                    }

                    // Now, serialize to Excel
                    _writeBlockToExcel(ws, firstK, y1, x1, y2, x2, writeValues);
                    

                    // Finally, remove from the queue
                    lock (cacheLock)
                    {
                        // Uses writeValues to detect cells whose cached value changed during the
                        // write.
                        _removeFromQueueOnSuccess(firstK, y1, x1, y2, x2
                            , writeValues);
                        // Refreshing the count keeps the loop draining until the queue is empty,
                        // including requeued keys.
                        totalWrites = excelQueue.Count;
                    }


                }
                
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// 
        /// Gets the worksheet object corresponding to a worksheet name. Uses a cache to accelerate
        /// repeated queries
        /// 
        /// </summary>
        private Excel.Worksheet getCachedWorksheet(string worksheetName)
        {
            Excel.Worksheet worksheet = null;
            // Worksheet objects stay in sheetCache by name, so repeated lookups skip interop.
            if (sheetCache.ContainsKey(worksheetName))
            {
                worksheet = sheetCache[worksheetName];
            }
            else
            {
                bool success = false;
                // Retries a COMException while HandleCOMException returns false; any other
                // exception leaves worksheet null and nothing cached.
                while (!success)
                {
                    try
                    {
                        // An empty name selects the second sheet in the workbook; Worksheets
                        // indexes start at 1.
                        if (worksheetName == null || worksheetName == "")
                        {
                            worksheet = sheetCache[worksheetName] = (Excel.Worksheet)localWb.Worksheets.get_Item(2);
                        }
                        else
                        {
                            worksheet = sheetCache[worksheetName] = localWb.Worksheets[worksheetName];
                        }
                        success = true;
                    }
                    catch (System.Runtime.InteropServices.COMException e) { success = HandleCOMException(e); }
                    catch (Exception) { success = true; }
                }
            }
            return worksheet;
        }

        
        /// <summary>
        /// Looks for a specific hidden worksheet. If create=true, then this method will construct the 
        /// hidden worksheet if it does not already exist.
        /// </summary>
        private void findHiddenSheet(bool create = false)
        {
            // Reuses an existing sheet named hiddenSheetName if the workbook has one.
            foreach (Excel.Worksheet ws in localWb.Worksheets)
            {
                if (ws.Name == hiddenSheetName)
                {
                    hiddenSheet = ws;
                    break;
                }
            }

            // Without create, nothing is added and hiddenSheet stays null.
            if (hiddenSheet == null)
            {
                bool success = false;
                while (!success)
                {
                    try
                    {
                        if (create)
                        {
                            // The new sheet is inserted before the first sheet.
                            hiddenSheet = localWb.Worksheets.Add(localWb.Worksheets[1]);
                        }
                        success = true;
                    }
                    catch (System.Runtime.InteropServices.COMException e) { HandleCOMException(e); }
                }

                // Naming and hiding run in a separate retry loop, so a failed rename does not add
                // a second sheet. Both loops retry on any COMException until they succeed.
                success = false;
                while (!success)
                {
                    try
                    {
                        if (create)
                        {
                            hiddenSheet.Name = hiddenSheetName;
                            hiddenSheet.Cells[1, 1].Value = 1;
                            // A very hidden sheet cannot be shown from Excel's Unhide dialog, only
                            // through code.
                            hiddenSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
                        }
                        success = true;
                    }
                    catch (System.Runtime.InteropServices.COMException e) { HandleCOMException(e); }
                }

            }
        }
    }
}
