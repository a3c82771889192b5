/*
 * Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): an in-memory Application,
 * Workbook, Worksheet and Range with only the members the add-in calls. VARIANT members are
 * dynamic, as the embedded interop types give them. Numbers are stored as double, empty cells are
 * null, a block's Value is a 1-based object[,], colours are BGR numbers. There is no calculation
 * engine: a formula is kept as its text. Unknown sheets, names and macros throw COMException, and
 * so do a sheet name Excel refuses, writing to a protected sheet and any use of a deleted one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlHAlign { xlHAlignCenter = -4108, xlHAlignCenterAcrossSelection = 7, xlHAlignDistributed = -4117, xlHAlignFill = 5, xlHAlignGeneral = 1, xlHAlignJustify = -4130, xlHAlignLeft = -4131, xlHAlignRight = -4152 }
    public enum XlUnderlineStyle { xlUnderlineStyleDouble = -4119, xlUnderlineStyleNone = -4142, xlUnderlineStyleSingle = 2 }
    public enum XlCellType { xlCellTypeConstants = 2, xlCellTypeFormulas = -4123, xlCellTypeBlanks = 4 }
    public enum XlInsertShiftDirection { xlShiftDown = -4121, xlShiftToRight = -4161 }

    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);

    static class Errors
    {
        public static COMException Fail(string what)
        {
            return new COMException(what, unchecked((int)0x800A03EC));
        }
    }

    public class Application
    {
        /// <summary>
        /// Fixed at "14.0" here, whatever machine runs the code; Excel reports its own installed
        /// version.
        /// </summary>
        public string Version = "14.0";
        public List<Workbook> Workbooks = new List<Workbook>();
        public Workbook ActiveWorkbook;
        public AddIns AddIns = new AddIns();
        /// <summary>The workbook's VBA and the XLL's commands: macros by name.</summary>
        public Dictionary<string, Func<object[], object>> Macros = new Dictionary<string, Func<object[], object>>();
        public int FullRebuilds;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;

        public Workbook AddWorkbook(string name, int sheets = 3)
        {
            var wb = new Workbook(this, name);
            for (int i = 1; i <= sheets; i++)
                wb.Worksheets.Add(After: wb.Worksheets.Count > 0 ? wb.Worksheets[wb.Worksheets.Count] : null).Name = "Sheet" + i;
            if (sheets > 0) wb.Worksheets[1].Activate();
            // ActiveWorkbook stays as it was, whereas in Excel a newly added workbook becomes the
            // active one.
            Workbooks.Add(wb);
            return wb;
        }

        public dynamic ActiveSheet { get { return ActiveWorkbook == null ? null : ActiveWorkbook.ActiveSheet; } }
        public Range ActiveCell { get { return ActiveWorkbook == null ? null : ActiveWorkbook.ActiveSheet.ActiveCell; } }
        public Sheets Worksheets { get { return ActiveWorkbook.Worksheets; } }

        public void RaiseWorkbookActivate(Workbook wb)
        {
            ActiveWorkbook = wb;
            if (WorkbookActivate != null) WorkbookActivate(wb);
        }

        /// <summary>Raises WorkbookBeforeSave; returns false when a handler cancelled the save.</summary>
        public bool Save(Workbook wb)
        {
            // Only the before-save event runs and nothing is written to disk, whereas Excel's save
            // writes the file.
            bool cancel = false;
            if (WorkbookBeforeSave != null) WorkbookBeforeSave(wb, false, ref cancel);
            return !cancel;
        }

        public dynamic Run(object Macro, params object[] args)
        {
            Func<object[], object> macro;
            if (!Macros.TryGetValue(Macro.ToString(), out macro))
                throw Errors.Fail("Cannot run the macro '" + Macro + "'.");
            return macro(args.Where(a => !(a is System.Reflection.Missing)).ToArray());
        }

        public bool RegisterXLL(string Filename)
        {
            // Only checks that the file exists; the XLL is not loaded and registers no functions,
            // as it would in Excel.
            return File.Exists(Filename);
        }

        public void CalculateFullRebuild()
        {
            // Only counts the calls; no formula is recalculated.
            FullRebuilds++;
        }
    }

    public class AddIn
    {
        public string Name;
        public bool Installed;
    }

    public class AddIns
    {
        readonly List<AddIn> list = new List<AddIn>();
        public int Count { get { lock (list) return list.Count; } }
        public AddIn this[object index] { get { lock (list) return list[Convert.ToInt32(index) - 1]; } }

        public AddIn Add(string Filename, object CopyFile = null)
        {
            if (!File.Exists(Filename))
                throw Errors.Fail("Cannot find " + Filename);
            var addIn = new AddIn { Name = Path.GetFileName(Filename) };
            lock (list) list.Add(addIn);
            return addIn;
        }
    }

    public class Workbook
    {
        public readonly Application Application;
        public string Name;
        public readonly Sheets Worksheets;
        internal readonly Dictionary<string, Range> Names = new Dictionary<string, Range>(StringComparer.OrdinalIgnoreCase);
        internal Worksheet active;
        /// <summary>The Normal style, which every cell has.</summary>
        internal readonly Style Normal = new Style();

        public Workbook(Application app, string name)
        {
            Application = app;
            Name = name;
            Worksheets = new Sheets(this);
        }

        public dynamic ActiveSheet { get { return active; } }

        public void Activate()
        {
            Application.RaiseWorkbookActivate(this);
        }
    }

    public class Sheets : IEnumerable
    {
        readonly Workbook wb;
        internal readonly List<Worksheet> list = new List<Worksheet>();

        internal Sheets(Workbook wb) { this.wb = wb; }

        public int Count { get { return list.Count; } }

        [System.Runtime.CompilerServices.IndexerName("Sheet")]
        public dynamic this[object index] { get { return get_Item(index); } }

        public dynamic get_Item(object index)
        {
            if (index is string)
            {
                var ws = list.FirstOrDefault(s => string.Equals(s.Name, (string)index, StringComparison.OrdinalIgnoreCase));
                if (ws == null) throw Errors.Fail("No sheet named " + index);
                return ws;
            }
            int i = Convert.ToInt32(index);
            if (i < 1 || i > list.Count) throw Errors.Fail("No sheet number " + i);
            return list[i - 1];
        }

        /// <summary>A new sheet before Before, after After, or else before the active sheet.</summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // Count and Type are ignored, so exactly one sheet is added; in Excel, Count adds that
            // many sheets.
            var ws = new Worksheet(wb);
            int at;
            if (Before is Worksheet) at = list.IndexOf((Worksheet)Before);
            else if (After is Worksheet) at = list.IndexOf((Worksheet)After) + 1;
            else at = wb.active == null ? list.Count : list.IndexOf(wb.active);
            list.Insert(at, ws);
            int n = 1;
            while (list.Any(s => s.Name == "Sheet" + n)) n++;
            ws.Name = "Sheet" + n;
            wb.active = ws;
            return ws;
        }

        public IEnumerator GetEnumerator() { return list.ToList().GetEnumerator(); }
    }

    public interface _Worksheet
    {
        string Name { get; set; }
        dynamic PivotTables(object Index = null);
        void Activate();
    }

    public class PivotTable
    {
        public int Updates, Refreshes;
        /// <summary>The table's source data is gone: Update and RefreshTable fail, as in Excel.</summary>
        public bool SourceDeleted;
        public void Update() { if (SourceDeleted) throw Errors.Fail("Reference isn't valid."); Updates++; }
        public bool RefreshTable() { if (SourceDeleted) throw Errors.Fail("Reference isn't valid."); Refreshes++; return true; }
    }

    public class PivotTables : IEnumerable
    {
        public readonly List<PivotTable> List = new List<PivotTable>();
        public IEnumerator GetEnumerator() { return List.GetEnumerator(); }
    }

    internal class Cell
    {
        public object Value;
        public string Formula;
        public readonly Font Font = new Font();
        public readonly Interior Interior = new Interior();
        /// <summary>The cell's own formats; null where the cell has its style's.</summary>
        public object NumberFormat, HorizontalAlignment;
        public double Width = 8.43;
    }

    public class Font
    {
        public dynamic Bold = false, Italic = false, Strikethrough = false, Subscript = false, Superscript = false;
        public dynamic Size = 11.0, Color = 0.0;
        object underline = (int)XlUnderlineStyle.xlUnderlineStyleNone;
        public dynamic Underline
        {
            get { return underline; }
            set { underline = value is bool ? (int)((bool)value ? XlUnderlineStyle.xlUnderlineStyleSingle : XlUnderlineStyle.xlUnderlineStyleNone) : Convert.ToInt32(value); }
        }
    }

    public class Interior
    {
        public dynamic Color = 16777215.0;
    }

    public class Style
    {
        public dynamic NumberFormat = "General";
        public XlHAlign HorizontalAlignment = XlHAlign.xlHAlignGeneral;
    }

    public class Worksheet : _Worksheet
    {
        public const int MaxRows = 1048576, MaxColumns = 16384;
        public readonly Workbook Parent;
        string name;
        bool deleted;
        internal bool protectedContents;
        XlSheetVisibility visible = XlSheetVisibility.xlSheetVisible;

        /// <summary>Excel refuses an empty name, one over 31 characters, one with : \ / ? * [ ] and another sheet's.</summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (string.IsNullOrEmpty(value) || value.Length > 31 || value.IndexOfAny(@":\/?*[]".ToCharArray()) >= 0
                    || Parent.Worksheets.list.Any(s => s != this && string.Equals(s.name, value, StringComparison.OrdinalIgnoreCase)))
                    throw Errors.Fail("You typed an invalid name for a sheet.");
                name = value;
            }
        }

        public void Protect() { protectedContents = true; }
        internal Worksheet(Workbook wb) { Parent = wb; }

        /// <summary>Hiding the active sheet activates the first visible one, as Excel does.</summary>
        public XlSheetVisibility Visible
        {
            get { return visible; }
            set
            {
                visible = value;
                // Hiding the last visible sheet is allowed here and leaves no active sheet; Excel
                // refuses to hide a workbook's last visible sheet.
                if (value != XlSheetVisibility.xlSheetVisible && Parent.active == this) Parent.active = FirstVisible();
            }
        }

        Worksheet FirstVisible() { return Parent.Worksheets.list.FirstOrDefault(s => s.visible == XlSheetVisibility.xlSheetVisible); }
        public readonly PivotTables Pivots = new PivotTables();
        internal Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
        internal int activeRow = 1, activeColumn = 1;

        internal static long Key(int row, int column) { return (long)row * 100000 + column; }

        internal Cell GetCell(int row, int column, bool create)
        {
            Cell c;
            if (!cells.TryGetValue(Key(row, column), out c) && create)
                cells[Key(row, column)] = c = new Cell();
            return c;
        }

        public Range Cells { get { if (deleted) throw Errors.Fail("Object required"); return new Range(this, 1, 1, MaxRows, MaxColumns); } }
        public RowsOrColumns Rows { get { return new RowsOrColumns(this, true); } }
        public RowsOrColumns Columns { get { return new RowsOrColumns(this, false); } }
        public RangeByAddress Range { get { return new RangeByAddress(this); } }
        public Range ActiveCell { get { return new Range(this, activeRow, activeColumn, activeRow, activeColumn); } }

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            if (deleted) throw Errors.Fail("Object required");
            Range first = Cell1 is Range ? (Range)Cell1 : Parse(Cell1.ToString());
            if (Cell2 == null || Cell2 is System.Reflection.Missing)
                return first;
            Range second = Cell2 is Range ? (Range)Cell2 : Parse(Cell2.ToString());
            return new Range(this, Math.Min(first.Row, second.Row), Math.Min(first.Column, second.Column),
                Math.Max(first.LastRow, second.LastRow), Math.Max(first.LastColumn, second.LastColumn));
        }

        /// <summary>A1, A1:C3, B3,A5, whole rows 2:3 or columns B:C, or a defined name.</summary>
        internal Range Parse(string address)
        {
            Range named;
            if (Parent.Names.TryGetValue(address, out named))
                return named;
            var areas = new List<int[]>();
            foreach (string part in address.Replace("$", "").Split(','))
            {
                Match m = Regex.Match(part.Trim().ToUpperInvariant(), @"^([A-Z]*)(\d*)(?::([A-Z]*)(\d*))?$");
                if (!m.Success || part.Trim() == "")
                    throw Errors.Fail("Bad range " + address);
                int r1 = m.Groups[2].Value == "" ? 1 : int.Parse(m.Groups[2].Value);
                int c1 = m.Groups[1].Value == "" ? 1 : ColumnNumber(m.Groups[1].Value);
                int r2 = r1, c2 = c1;
                if (m.Groups[3].Success)
                {
                    r2 = m.Groups[4].Value == "" ? MaxRows : int.Parse(m.Groups[4].Value);
                    c2 = m.Groups[3].Value == "" ? MaxColumns : ColumnNumber(m.Groups[3].Value);
                }
                bool cell = m.Groups[1].Value != "" && m.Groups[2].Value != "";
                if (r1 < 1 || c1 < 1 || (!cell && !m.Groups[3].Success) || (m.Groups[3].Success && (m.Groups[1].Value == "") != (m.Groups[3].Value == "")))
                    throw Errors.Fail("Bad range " + address);
                areas.Add(new[] { Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2) });
            }
            return new Range(this, areas);
        }

        internal static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        public void Delete()
        {
            // The last sheet can be deleted here, leaving an empty workbook; Excel refuses to
            // delete a workbook's last visible sheet.
            deleted = true;
            Parent.Worksheets.list.Remove(this);
            if (Parent.active == this) Parent.active = FirstVisible();
        }

        /// <summary>
        /// Replace is ignored and the sheet just becomes active; in Excel, Replace false adds the
        /// sheet to the current selection.
        /// </summary>
        public void Select(object Replace = null) { Parent.active = this; }
        public void Activate() { Parent.active = this; }
        public dynamic PivotTables(object Index = null) { return Pivots; }

        /// <summary>Moves the cells of rows (or columns) from at on by count; a negative count deletes.</summary>
        internal void Shift(bool rows, int at, int count)
        {
            var moved = new Dictionary<long, Cell>();
            foreach (var pair in cells)
            {
                int r = (int)(pair.Key / 100000), c = (int)(pair.Key % 100000);
                int pos = rows ? r : c;
                if (count < 0 && pos >= at && pos < at - count) continue;
                if (pos >= at) pos += count;
                moved[rows ? Key(pos, c) : Key(r, pos)] = pair.Value;
            }
            cells = moved;
        }
    }

    public class RangeByAddress
    {
        readonly Worksheet ws;
        internal RangeByAddress(Worksheet ws) { this.ws = ws; }
        public Range this[object Cell1, object Cell2 = null] { get { return ws.get_Range(Cell1, Cell2); } }
    }

    public class RowsOrColumns
    {
        readonly Worksheet ws;
        readonly bool rows;
        internal RowsOrColumns(Worksheet ws, bool rows) { this.ws = ws; this.rows = rows; }
        public dynamic this[object index]
        {
            get
            {
                int n = Convert.ToInt32(index);
                return rows ? new Range(ws, n, 1, n, Worksheet.MaxColumns) : new Range(ws, 1, n, Worksheet.MaxRows, n);
            }
        }
    }

    public class Range : IEnumerable
    {
        public readonly Worksheet Worksheet;
        readonly List<int[]> areas;

        internal Range(Worksheet ws, int r1, int c1, int r2, int c2) : this(ws, new List<int[]> { new[] { r1, c1, r2, c2 } }) { }
        internal Range(Worksheet ws, List<int[]> areas) { Worksheet = ws; this.areas = areas; }

        public int Row { get { return areas[0][0]; } }
        public int Column { get { return areas[0][1]; } }
        internal int LastRow { get { return areas[0][2]; } }
        internal int LastColumn { get { return areas[0][3]; } }
        bool IsCell { get { return areas.Count == 1 && Row == LastRow && Column == LastColumn; } }
        bool WholeRows { get { return Column == 1 && LastColumn == Worksheet.MaxColumns; } }
        bool WholeColumns { get { return Row == 1 && LastRow == Worksheet.MaxRows; } }

        public Range Cells { get { return this; } }
        public int Count { get { return areas.Sum(a => (a[2] - a[0] + 1) * (a[3] - a[1] + 1)); } }
        public Range EntireRow { get { return new Range(Worksheet, Row, 1, LastRow, Worksheet.MaxColumns); } }
        public Range EntireColumn { get { return new Range(Worksheet, 1, Column, Worksheet.MaxRows, LastColumn); } }
        /// <summary>
        /// Rows and Columns return the range itself, so their Count is the number of cells; in
        /// Excel they count rows and columns.
        /// </summary>
        public Range Rows { get { return this; } }
        public Range Columns { get { return this; } }

        /// <summary>Cells[row, column], relative to the range's top-left cell.</summary>
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int r = Row + Convert.ToInt32(RowIndex) - 1, c = Column + Convert.ToInt32(ColumnIndex) - 1;
                return new Range(Worksheet, r, c, r, c);
            }
        }

        /// <summary>The (row, column) of every cell, area by area, row by row; only stored cells for whole rows or columns.</summary>
        IEnumerable<int[]> Addresses()
        {
            foreach (var a in areas)
            {
                // An area of more than 100000 cells yields only its stored cells. So For Each over
                // a whole column or sheet skips empty cells, whereas Excel visits every cell.
                if ((long)(a[2] - a[0] + 1) * (a[3] - a[1] + 1) > 100000)
                {
                    foreach (long k in Worksheet.cells.Keys.OrderBy(k => k).ToList())
                    {
                        int r = (int)(k / 100000), c = (int)(k % 100000);
                        if (r >= a[0] && r <= a[2] && c >= a[1] && c <= a[3]) yield return new[] { r, c };
                    }
                    continue;
                }
                for (int r = a[0]; r <= a[2]; r++)
                    for (int c = a[1]; c <= a[3]; c++)
                        yield return new[] { r, c };
            }
        }

        IEnumerable<Cell> StoredCells()
        {
            return Addresses().Select(p => Worksheet.GetCell(p[0], p[1], false)).Where(c => c != null).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return Addresses().Select(p => new Range(Worksheet, p[0], p[1], p[0], p[1])).ToList().GetEnumerator();
        }

        static object Store(object value)
        {
            if (value is int || value is long || value is float || value is decimal || value is short)
                return Convert.ToDouble(value);
            double d;
            if (value is string && ((string)value).Length > 0 && !((string)value).StartsWith("=")
                && double.TryParse((string)value, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                return d;
            if (value is string && (string)value == "") return null;
            return value;
        }

        void SetOne(int r, int c, object value)
        {
            if (Worksheet.protectedContents) throw Errors.Fail("The cell is on a protected sheet.");
            Cell cell = Worksheet.GetCell(r, c, true);
            string text = value as string;
            if (text != null && text.StartsWith("="))
            {
                cell.Formula = text;
                cell.Value = null;
            }
            else
            {
                cell.Formula = null;
                cell.Value = Store(value);
            }
        }

        public dynamic Value
        {
            get
            {
                if (IsCell)
                {
                    Cell c = Worksheet.GetCell(Row, Column, false);
                    return c == null ? null : c.Value;
                }
                var block = (object[,])Array.CreateInstance(typeof(object), new[] { LastRow - Row + 1, LastColumn - Column + 1 }, new[] { 1, 1 });
                for (int r = Row; r <= LastRow; r++)
                    for (int c = Column; c <= LastColumn; c++)
                    {
                        Cell cell = Worksheet.GetCell(r, c, false);
                        block[r - Row + 1, c - Column + 1] = cell == null ? null : cell.Value;
                    }
                return block;
            }
            set
            {
                var block = value as object[,];
                foreach (var p in Addresses().ToList())
                {
                    object v = value;
                    if (block != null)
                    {
                        int i = p[0] - Row + block.GetLowerBound(0), j = p[1] - Column + block.GetLowerBound(1);
                        v = i <= block.GetUpperBound(0) && j <= block.GetUpperBound(1) ? block[i, j] : null;
                    }
                    SetOne(p[0], p[1], v);
                }
            }
        }

        public dynamic Formula
        {
            get
            {
                // Only the top-left cell is read, whereas Excel's Formula gives an array for a
                // block.
                Cell c = Worksheet.GetCell(Row, Column, false);
                if (c == null) return "";
                if (c.Formula != null) return c.Formula;
                return c.Value == null ? "" : Convert.ToString(c.Value, CultureInfo.InvariantCulture);
            }
            set { foreach (var p in Addresses().ToList()) SetOne(p[0], p[1], value); }
        }

        public dynamic HasFormula
        {
            get
            {
                var cells = Addresses().Select(p => Worksheet.GetCell(p[0], p[1], false)).ToList();
                int with = cells.Count(c => c != null && c.Formula != null);
                if (with == 0) return false;
                return with == cells.Count ? (object)true : DBNull.Value;
            }
        }

        Cell First { get { return Worksheet.GetCell(Row, Column, true); } }
        /// <summary>
        /// Font and Interior belong to the top-left cell alone, so a change made through them
        /// reaches no other cell. Excel applies such a change to every cell of the range.
        /// </summary>
        public Font Font { get { return First.Font; } }
        public Interior Interior { get { return First.Interior; } }
        public Style Style { get { return Worksheet.Parent.Normal; } }

        public dynamic NumberFormat
        {
            // Only the top-left cell is read, here and in HorizontalAlignment, whereas Excel gives
            // null when the cells' formats differ.
            get { Cell c = Worksheet.GetCell(Row, Column, false); return c != null && c.NumberFormat != null ? c.NumberFormat : Style.NumberFormat; }
            set { foreach (var p in Addresses().ToList()) Worksheet.GetCell(p[0], p[1], true).NumberFormat = value; }
        }

        /// <summary>An XlHAlign number, as Excel's VARIANT holds it.</summary>
        public dynamic HorizontalAlignment
        {
            get { Cell c = Worksheet.GetCell(Row, Column, false); return Convert.ToInt32(c != null && c.HorizontalAlignment != null ? c.HorizontalAlignment : Style.HorizontalAlignment); }
            set { foreach (var p in Addresses().ToList()) Worksheet.GetCell(p[0], p[1], true).HorizontalAlignment = Convert.ToInt32(value); }
        }

        /// <summary>A defined name for this range, as the Name box or Names.Add makes it.</summary>
        public dynamic Name
        {
            set { Worksheet.Parent.Names[value.ToString()] = this; }
        }

        public dynamic Merge(object Across = null)
        {
            // Across is ignored and no merged area is kept. Every cell except the top-left one is
            // removed along with its formats, and only the first value stays.
            object keep = Value is object[,] ? ((object[,])Value)[1, 1] : Value;
            foreach (var p in Addresses().Skip(1).ToList()) Worksheet.cells.Remove(Worksheet.Key(p[0], p[1]));
            Worksheet.GetCell(Row, Column, true).Value = keep;
            return null;
        }

        public dynamic Activate()
        {
            Worksheet.Parent.active = Worksheet;
            Worksheet.activeRow = Row;
            Worksheet.activeColumn = Column;
            return true;
        }

        public dynamic Clear()
        {
            foreach (var p in Addresses().ToList()) Worksheet.cells.Remove(Worksheet.Key(p[0], p[1]));
            return true;
        }

        public dynamic Delete(object Shift = null)
        {
            // A range that is not whole rows or columns is only cleared and Shift is ignored;
            // Excel moves the neighbouring cells up or left.
            if (WholeRows) Worksheet.Shift(true, Row, -(LastRow - Row + 1));
            else if (WholeColumns) Worksheet.Shift(false, Column, -(LastColumn - Column + 1));
            else Clear();
            return true;
        }

        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            // Inserting part of a row or column throws here, whereas Excel shifts those cells down
            // or right.
            if (WholeRows) Worksheet.Shift(true, Row, LastRow - Row + 1);
            else if (WholeColumns) Worksheet.Shift(false, Column, LastColumn - Column + 1);
            else throw Errors.Fail("Only whole rows or columns are inserted");
            return true;
        }

        /// <summary>Sets column widths and row heights to fit the text of the stored cells.</summary>
        public dynamic AutoFit()
        {
            foreach (Cell c in StoredCells())
                c.Width = Math.Max(8.43, Convert.ToString(c.Value ?? c.Formula).Length + 1);
            return true;
        }

        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            // Only cells with a formula or a non-empty value match, and Value is ignored. So
            // xlCellTypeBlanks returns filled cells here, not empty ones as in Excel.
            var found = Addresses().Where(p =>
            {
                Cell c = Worksheet.GetCell(p[0], p[1], false);
                return c != null && (Type == XlCellType.xlCellTypeFormulas ? c.Formula != null : c.Value != null);
            }).Select(p => new[] { p[0], p[1], p[0], p[1] }).ToList();
            if (found.Count == 0) throw Errors.Fail("No cells were found.");
            return new Range(Worksheet, found);
        }
    }
}
