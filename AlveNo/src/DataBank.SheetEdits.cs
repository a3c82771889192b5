/*
 * Applies structural edits to an Excel workbook (add, delete, rename or clear a worksheet, and
 * clear or delete a row or column) and keeps two in-memory stores consistent with each edit:
 * cellCache, which maps a (sheet name, row, column) key to a cached value, and excelQueue, which
 * holds pending cell keys of the same shape. Every public method takes callsLock first, so only
 * one structural edit runs at a time. The methods that change cells also wait for the queue to
 * drain and then take cacheLock before rewriting the queue and cache. Each Excel call sits in a
 * loop that repeats until HandleCOMException returns true, and any non-COM exception ends the loop
 * with a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
namespace AlveNo
{
    partial class DataBank
    {
        /// <summary>
        /// Reads the HasFormula property of the cell named by the (sheet, row, column) key,
        /// repeating the read while HandleCOMException returns false.
        /// </summary>
        private bool hasFormula(Tuple<string, int, int> cacheTarget)
        {
            bool result = false, finished = false;
            while (!finished)
            {
                try
                {
                    Excel.Worksheet worksheet = getCachedWorksheet(cacheTarget.Item1);
                    result = !DBNull.Value.Equals(worksheet.Cells[cacheTarget.Item2, cacheTarget.Item3].HasFormula) && worksheet.Cells[cacheTarget.Item2, cacheTarget.Item3].HasFormula == true;
                    finished = true;
                }
                catch (COMException e)
                {
                    finished = HandleCOMException(e);
                }
                catch (Exception)
                {
                    finished = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a sheet after the current last sheet and names it; returns false, without changing
        /// the workbook, when a sheet with that name already exists or the add fails.
        /// </summary>
        public bool addNewSheet(string sheetName)
        {
            bool result = false, finished = false;
            lock (callsLock)
            {
                Excel.Worksheet sheet = null;
                while (!finished)
                {
                    try
                    {
                        sheet = null;
                        if (containsWorksheet(sheetName))
                        {
                            finished = true;
                            result = false;
                        }
                        else
                        {
                            // Passing the last worksheet as the After argument and a count of 1
                            // appends exactly one sheet at the end of the tab order.
                            sheet = localWb.Worksheets.Add(System.Reflection.Missing.Value, localWb.Worksheets[localWb.Worksheets.Count], 1, System.Reflection.Missing.Value);
                            sheet.Name = sheetName;
                            finished = true;
                            result = true;
                        }
                    }
                    catch (COMException e)
                    {
                        // A sheet added but not named, for a name Excel refuses, is taken away again.
                        if (sheet != null) sheet.Delete();
                        finished = HandleCOMException(e);
                    }
                    catch (Exception)
                    {
                        finished = true;
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes the named sheet; returns true only when the lookup and the Delete call both
        /// succeed.
        /// </summary>
        public bool removeSheet(string sheetName)
        {
            bool result = false, finished = false;
            Excel.Worksheet sheet;
            lock (callsLock)
            {
                while (!finished)
                {
                    try
                    {
                        sheet = getCachedWorksheet(sheetName);
                        sheet.Delete();
                        // The whole sheet cache is emptied, not just this entry, so that no later
                        // lookup returns a reference to the deleted sheet.
                        sheetCache.Clear();
                        finished = true;
                        result = true;
                    }
                    catch (COMException e)
                    {
                        finished = HandleCOMException(e);
                    }
                    catch (Exception)
                    {
                        finished = true;
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Renames a sheet in place; cells in cellCache and excelQueue keep their old sheet name in
        /// their keys.
        /// </summary>
        public bool renameSheet(string oldName, string newName)
        {
            bool result = false, finished = false;
            Excel.Worksheet sheet;
            lock (callsLock)
            { 
                while (!finished)
                {
                    try
                    {
                        sheet = getCachedWorksheet(oldName);
                        sheet.Name = newName;
                        // Cached references are keyed by name, so the entry under the old name is
                        // stale and the new name has no entry until it is looked up again.
                        sheetCache.Clear();
                        finished = true;
                        result = true;
                    }
                    catch (COMException e)
                    {
                        finished = HandleCOMException(e);
                    }
                    catch (Exception)
                    {
                        finished = true;
                        result = false;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes every queued and cached cell of the sheet, then clears all of its cells in Excel
        /// while still holding cacheLock, so no write for this sheet can be queued in between.
        /// </summary>
        public bool clearSheet(string sheetName)
        {
            bool result = false, finished = false;
            Queue<Tuple<string, int, int>> tmpQueue;
            int i;
            KeyValuePair<Tuple<string, int, int>, Tuple<Int64, string>> curCachedCell;
            Excel.Worksheet sheet;
            lock (callsLock)
            {
                // The wait happens before cacheLock is taken, so it does not block anything that
                // needs the cache lock.
                waitTillQueueEmpty();
                lock (cacheLock)
                {
                    tmpQueue = new Queue<Tuple<string, int, int>>();
                    // The queue is rebuilt in its original order, with only the entries for this
                    // sheet left out.
                    for (i = 0; i < excelQueue.Count; i++)
                        if (excelQueue.ElementAt(i).Item1 != sheetName)
                            tmpQueue.Enqueue(excelQueue.ElementAt(i));
                    excelQueue = tmpQueue;
                    // Walking the index down from the end means a removal does not shift the
                    // positions still to be visited.
                    for (i = cellCache.Count - 1; i >= 0; i--)
                    {
                        curCachedCell = cellCache.ElementAt(i);
                        if (curCachedCell.Key.Item1 == sheetName)
                            cellCache.Remove(curCachedCell.Key);
                    }

                    while (!finished)
                    {
                        try
                        {
                            sheet = getCachedWorksheet(sheetName);
                            sheet.Cells.Clear();
                            finished = true;
                            result = true;
                        }
                        catch (COMException e)
                        {
                            finished = HandleCOMException(e);
                        }
                        catch (Exception)
                        {
                            finished = true;
                            result = false;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Clears a row, or deletes it when delete is true, in both the local stores and Excel; a
        /// delete also moves the cached cells below the row up by one, matching how Excel shifts
        /// rows.
        /// </summary>
        public bool clearRow(string sheetName, int rowNumber, bool delete = false)
        {
            bool result = false, finished = false;
            Queue<Tuple<string, int, int>> tmpQueue;
            int i;
            Dictionary<Tuple<string, int, int>, Tuple<Int64, string>> tmpDict;
            KeyValuePair<Tuple<string, int, int>, Tuple<Int64, string>> curCachedCell;
            Excel.Worksheet sheet;
            Excel.Range target;

            lock (callsLock)
            {
                waitTillQueueEmpty();
                lock (cacheLock)
                {
                    tmpQueue = new Queue<Tuple<string, int, int>>();
                    // Only queued entries whose sheet and row both match are dropped; entries on
                    // other rows keep their positions unchanged.
                    for (i = 0; i < excelQueue.Count; i++)
                        if (excelQueue.ElementAt(i).Item1 != sheetName || excelQueue.ElementAt(i).Item2 != rowNumber)
                            tmpQueue.Enqueue(excelQueue.ElementAt(i));
                    excelQueue = tmpQueue;
                    tmpDict = new Dictionary<Tuple<string, int, int>, Tuple<Int64, string>>();
                    // Example with rowNumber 3 and delete true on sheet S: (S,3,2) is removed,
                    // (S,5,2) moves to (S,4,2), and (S,2,2) stays as it is.
                    for (i = cellCache.Count - 1; i >= 0; i--)
                    {
                        curCachedCell = cellCache.ElementAt(i);
                        if (curCachedCell.Key.Item1 == sheetName && curCachedCell.Key.Item2 == rowNumber)
                        {
                            cellCache.Remove(curCachedCell.Key);
                        }
                        else if (delete && curCachedCell.Key.Item1 == sheetName && curCachedCell.Key.Item2 > rowNumber)
                        {
                            // Shifted entries are collected in tmpDict rather than written
                            // straight back, so a new key cannot overwrite an entry that has not
                            // been visited yet. In the example, (S,4,2) would otherwise collide
                            // with the old (S,4,2) before that cell had moved to (S,3,2).
                            tmpDict[new Tuple<string, int, int>(curCachedCell.Key.Item1, curCachedCell.Key.Item2 - 1, curCachedCell.Key.Item3)] = curCachedCell.Value;
                            cellCache.Remove(curCachedCell.Key);
                        }
                    }
                    // This runs only after every shifted key has left cellCache, so the moved
                    // entries land on free keys.
                    if (delete)
                        for (i = 0; i < tmpDict.Count; i++)
                            cellCache[tmpDict.ElementAt(i).Key] = tmpDict.ElementAt(i).Value;

                    lock (cacheLock)
                    {
                        while (!finished)
                        {
                            try
                            {
                                sheet = getCachedWorksheet(sheetName);
                                // Rows[rowNumber] is the whole worksheet row; Delete moves the
                                // cells below it up, while Clear leaves them where they are.
                                target = sheet.Rows[rowNumber];
                                if (delete)
                                    target.Delete();
                                else
                                    target.Clear();
                                finished = true;
                                result = true;
                            }
                            catch (COMException e)
                            {
                                finished = HandleCOMException(e);
                            }
                            catch (Exception)
                            {
                                finished = true;
                                result = false;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Does the same as clearRow, but for a column: a delete moves the cached cells to the
        /// right of the column one place to the left.
        /// </summary>
        public bool clearColumn(string sheetName, int colNumber, bool delete = false)
        {
            bool result = false, finished = false;
            Queue<Tuple<string, int, int>> tmpQueue;
            int i;
            Dictionary<Tuple<string, int, int>, Tuple<Int64, string>> tmpDict;
            KeyValuePair<Tuple<string, int, int>, Tuple<Int64, string>> curCachedCell;
            Excel.Worksheet sheet;
            Excel.Range target;
            lock (callsLock)
            {
                waitTillQueueEmpty();
                lock (cacheLock)
                {
                    tmpQueue = new Queue<Tuple<string, int, int>>();
                    // A queued entry is kept unless it is on this sheet and in this column.
                    for (i = 0; i < excelQueue.Count; i++)
                        if (excelQueue.ElementAt(i).Item1 != sheetName || excelQueue.ElementAt(i).Item3 != colNumber)
                            tmpQueue.Enqueue(excelQueue.ElementAt(i));
                    excelQueue = tmpQueue;
                    tmpDict = new Dictionary<Tuple<string, int, int>, Tuple<Int64, string>>();
                    for (i = cellCache.Count - 1; i >= 0; i--)
                    {
                        curCachedCell = cellCache.ElementAt(i);
                        if (curCachedCell.Key.Item1 == sheetName && curCachedCell.Key.Item3 == colNumber)
                        {
                            cellCache.Remove(curCachedCell.Key);
                        }
                        else if (delete && curCachedCell.Key.Item1 == sheetName && curCachedCell.Key.Item3 > colNumber)
                        {
                            // Example with colNumber 2 and delete true on sheet S: (S,7,4) becomes
                            // (S,7,3), while (S,7,2) was removed in the branch above.
                            tmpDict[new Tuple<string, int, int>(curCachedCell.Key.Item1, curCachedCell.Key.Item2, curCachedCell.Key.Item3 - 1)] = curCachedCell.Value;
                            cellCache.Remove(curCachedCell.Key);
                        }
                    }
                    if (delete)
                        for (i = 0; i < tmpDict.Count; i++)
                            cellCache[tmpDict.ElementAt(i).Key] = tmpDict.ElementAt(i).Value;

                    lock (cacheLock)
                    {
                        while (!finished)
                        {
                            try
                            {
                                sheet = getCachedWorksheet(sheetName);
                                // Columns[colNumber] is the whole worksheet column; Delete moves
                                // the columns to its right one place left, matching the shift just
                                // made in cellCache.
                                target = sheet.Columns[colNumber];
                                if (delete)
                                    target.Delete();
                                else
                                    target.Clear();
                                finished = true;
                                result = true;
                            }
                            catch (COMException e)
                            {
                                finished = HandleCOMException(e);
                            }
                            catch (Exception)
                            {
                                finished = true;
                                result = false;
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
