/*
 * Tests the add-in's script command server from end to end. Each test builds a fresh AddIn and a
 * Script built on it, sends binary or JSON commands, then checks both the replies and the workbook
 * the add-in holds. Cell writes pass through a queue and reach the sheet later. Reads through the
 * server already see a pending value, but direct sheet checks after a write must poll with
 * Ui.WaitFor. ScriptConnectionTests checks on its own that a connection is refused when no
 * workbook is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using AlveNo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A script's commands over loopback, through ConnectionManager and ScriptServer as the
    /// add-in joins them, against the stand-in workbook.
    /// </summary>
    public class ScriptServerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own AddIn
        /// and workbook.
        /// </summary>
        readonly AddIn addIn = new AddIn();
        readonly Script script;
        /// <summary>
        /// Looks the sheet up in the add-in's workbook at the time of the call, so sheets that
        /// commands add or rename are found too.
        /// </summary>
        Worksheet Sheet(string name) { return addIn.Book.Worksheets[name]; }

        public ScriptServerTests()
        {
            // Built from addIn, so the script is created after the add-in exists.
            script = new Script(addIn);
        }

        public void Dispose()
        {
            // The script goes first, while the add-in it was built on still exists.
            script.Dispose();
            addIn.Dispose();
        }

        [Fact]
        public void WrittenCellsAreReadBackAndReachTheSheetThroughTheQueue()
        {
            // Set on the sheet directly, not through the server, so the read below shows that the
            // server reads the workbook's current value.
            Sheet("Sheet1").Cells[1, 1].Value = "typed";
            Assert.Equal("typed", script.Text(CMDTYPES.ReadCell, "Sheet1", 1, 1));
            // The write is queued rather than applied at once, which is why the sheet checks below
            // wait.
            script.Ok(CMDTYPES.WriteCell, "Sheet1", 2, 2, "3");
            // An empty sheet name means the default sheet, which is Sheet1 until
            // ChangeDefaultSheetname changes it; the wait below finds "three" on Sheet1 at [2, 3].
            script.Ok(CMDTYPES.WriteCell, "", 2, 3, "three");
            Assert.Equal("3", script.Text(CMDTYPES.ReadCell, "Sheet1", 2, 2));
            Ui.WaitFor(() => Equals(Sheet("Sheet1").Cells[2, 3].Value, "three"));
            // Not waited for: this relies on the queue applying writes in order, and the later
            // write to [2, 3] has already landed. The text "3" is stored in the sheet as the
            // number 3.0.
            Assert.Equal(3.0, Sheet("Sheet1").Cells[2, 2].Value);

            // A cell read beside a write still queued leaves the written value pending.
            for (int row = 10; row < 200; row += 20)
            {
                script.Ok(CMDTYPES.WriteCell, "Sheet1", row, 1, "v" + row);
                // Column 2 of the row was never written, so its read returns an empty string
                // rather than null.
                Assert.Equal("", script.Text(CMDTYPES.ReadCell, "Sheet1", row, 2));
                // Read straight after its own write, the value comes back even if the sheet may
                // not have it yet; rows 10, 30, …, 190 give ten such pairs.
                Assert.Equal("v" + row, script.Text(CMDTYPES.ReadCell, "Sheet1", row, 1));
            }
            for (int row = 10; row < 200; row += 20)
            {
                int written = row;
                // Each of the ten rows is given 5 seconds instead of WaitFor's default 30.
                Ui.WaitFor(() => Equals(Sheet("Sheet1").Cells[written, 1].Value, "v" + written), 5);
            }

            // A write Excel refuses is given up, and commands that wait for the queue go on.
            Sheet("Sheet2").Protect();
            // Sheet2 was protected just above, so this write is refused when the queue applies it,
            // though the server still accepts the command.
            script.Ok(CMDTYPES.WriteCell, "Sheet2", 1, 1, "refused");
            // This formula read comes after the refused write. It returns an empty string, so the
            // failed write left nothing in the cell and didn't block later commands.
            Assert.Equal("", script.Text(CMDTYPES.ReadCellFormula, "Sheet2", 1, 1));
        }

        [Fact]
        public void RequestsAreReadByTheirLengthWhateverTheSegments()
        {
            Sheet("Sheet1").Cells[1, 1].Value = "typed";
            // The request is sent in two pieces split after its sixth byte, so the server has to
            // assemble one request across separate reads.
            byte[] read = Script.Packet((int)CMDTYPES.ReadCell, "Sheet1", 1, 1);
            script.Raw(read.Take(6).ToArray(), read.Skip(6).ToArray());
            Assert.Equal("typed", Script.String(script.Reply().Item2));

            // Command number 99 is not a known command. Sent in the same write as the read
            // request, it is passed over by its length, and the next reply is still the cell text.
            byte[] unknown = Script.Packet(99, 7, 7);
            script.Raw(unknown.Concat(read).ToArray());
            Assert.Equal("typed", Script.String(script.Reply().Item2));
        }

        [Fact]
        public void FormulasAreWrittenAndReadAsText()
        {
            // The formula goes in as text and comes back as the same text, not its computed value;
            // HasFormula shows the sheet took it as a formula.
            script.Ok(CMDTYPES.WriteCellFormula, "Sheet1", 3, 1, "=A1*2");
            Assert.Equal("=A1*2", script.Text(CMDTYPES.ReadCellFormula, "Sheet1", 3, 1));
            Assert.True(Sheet("Sheet1").Cells[3, 1].HasFormula);
        }

        [Fact]
        public void NamedRangesAreSetByJsonAndReadAsCells()
        {
            // Points are given as y_i and x_i pairs numbered from 0, with n_points as their count,
            // all as strings.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "set_named_range", "sheet_name", "Sheet1", "range_name", "inputs",
                "n_points", "2", "y_0", "3", "x_0", "2", "y_1", "5", "x_1", "1"));
            var reply = script.Send(CMDTYPES.ReadNamedRange, "Sheet1", "inputs");
            Assert.Equal(RESPONSETYPE.NAMEDRANGE, reply.Item1);
            // The binary reply is the count, then each point's y and x in the order set: 2, then 3
            // and 2, then 5 and 1.
            Assert.Equal(new[] { 2, 3, 2, 5, 1 }, new[] { reply.Item2.ReadInt32(), reply.Item2.ReadInt32(), reply.Item2.ReadInt32(), reply.Item2.ReadInt32(), reply.Item2.ReadInt32() });
            // A name that was never set gives a general-error reply rather than an empty range.
            Assert.Equal(RESPONSETYPE.GENERALERROR, script.Send(CMDTYPES.ReadNamedRange, "Sheet1", "missing").Item1);
            // An n_points of 9 with no point pairs given fails, and the failure text is in the
            // JSON reply's message field.
            Assert.Equal("failed to set named range", script.Json("cmd_name", "set_named_range", "sheet_name", "Sheet1", "range_name", "x", "n_points", "9")["message"]);
        }

        [Fact]
        public void TheSheetListLeavesOutTheHiddenSheetAndTheDefaultSheetCanChange()
        {
            // The script list is saved before and after a script is added, yet the reply below
            // still counts three sheets and names only Sheet1 to Sheet3.
            addIn.Main.saveScriptList();
            ScriptManager.AddScript(addIn.Book, "/tmp/listed.py");
            addIn.Main.saveScriptList();
            var reply = script.Send(CMDTYPES.GetWorksheetList);
            Assert.Equal(RESPONSETYPE.WORKSHEETLIST, reply.Item1);
            // The reply starts with the number of names, then holds that many strings in workbook
            // order.
            Assert.Equal(3, reply.Item2.ReadInt32());
            Assert.Equal(new[] { "Sheet1", "Sheet2", "Sheet3" }, new[] { Script.String(reply.Item2), Script.String(reply.Item2), Script.String(reply.Item2) });

            // From here on, an empty sheet name in a command means Sheet2, as the write below
            // shows.
            script.Ok(CMDTYPES.ChangeDefaultSheetname, "Sheet2");
            script.Ok(CMDTYPES.WriteCell, "", 1, 1, "default");
            Ui.WaitFor(() => Equals(Sheet("Sheet2").Cells[1, 1].Value, "default"));
            // An unknown sheet name isn't taken as the new default; the reply is this text
            // instead.
            Assert.Equal("Sheet name not found", script.Text(CMDTYPES.ChangeDefaultSheetname, "Nope"));
        }

        [Fact]
        public void FormattingIsSetAndReadInExcelsTerms()
        {
            // The color sent, 16711680 (0xFF0000), appears in Excel's Interior.Color as 255
            // (0x0000FF), so the outer color bytes trade places; GetBackgroundColor turns it back
            // into 16711680.
            script.Ok(CMDTYPES.SetBackgroundColor, 2, 2, "Sheet1", "16711680");
            Assert.Equal(255.0, (double)Sheet("Sheet1").Cells[2, 2].Interior.Color);
            Assert.Equal(16711680, script.Send(CMDTYPES.GetBackgroundColor, 2, 2, "Sheet1").Item2.ReadInt32());
            script.Ok(CMDTYPES.SetFontColor, 2, 2, "Sheet1", "255");
            Assert.Equal(255, script.Send(CMDTYPES.GetFontColor, 2, 2, "Sheet1").Item2.ReadInt32());
            script.Ok(CMDTYPES.SetFontSize, 2, 2, "Sheet1", "14");
            // The size is sent as text and read back as a double.
            Assert.Equal(14.0, script.Send(CMDTYPES.GetFontSize, 2, 2, "Sheet1").Item2.ReadDouble());
            // A style value of 5 with a second argument of 1 leaves the cell with a single
            // underline, and GetFontStyle reports 5 back.
            script.Ok(CMDTYPES.SetFontStyle, 2, 2, "Sheet1", 5, 1);
            Assert.Equal((int)XlUnderlineStyle.xlUnderlineStyleSingle, Sheet("Sheet1").Cells[2, 2].Font.Underline);
            Assert.Equal(5, script.Send(CMDTYPES.GetFontStyle, 2, 2, "Sheet1").Item2.ReadInt32());
            // A cell with no number format of its own reports Excel's "General".
            Assert.Equal("General", script.Text(CMDTYPES.GetCellFormat, 2, 2, "Sheet1"));
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "set_cell_align", "sheet_name", "Sheet1", "y", "2", "x", "2", "align", "center"));
            Assert.Equal("center", script.Json("cmd_name", "get_cell_align", "sheet_name", "Sheet1", "y", "2", "x", "2")["align"]);
            // Cell [3, 2] was never aligned, so it reports "general".
            Assert.Equal("general", script.Json("cmd_name", "get_cell_align", "sheet_name", "Sheet1", "y", "3", "x", "2")["align"]);
            // Formats the user gave a cell directly, not through its style.
            Sheet("Sheet1").Cells[4, 4].HorizontalAlignment = XlHAlign.xlHAlignRight;
            // An alignment set on the cell outside the server is read back in the same lowercase
            // words the server uses.
            Assert.Equal("right", script.Json("cmd_name", "get_cell_align", "sheet_name", "Sheet1", "y", "4", "x", "4")["align"]);
            Sheet("Sheet1").Cells[4, 4].NumberFormat = "0.00";
            Assert.Equal("0.00", script.Text(CMDTYPES.GetCellFormat, 4, 4, "Sheet1"));
            // A color that isn't a number makes the set fail with this text.
            Assert.Equal("failed to set the background color", script.Text(CMDTYPES.SetBackgroundColor, 2, 2, "Sheet1", "red"));
        }

        [Fact]
        public void TheActiveCellAndSheetAreSetAndRead()
        {
            // The two numbers come back from GetActiveCell in the order they were sent.
            script.Ok(CMDTYPES.SetActiveCell, 4, 3);
            var reply = script.Send(CMDTYPES.GetActiveCell);
            Assert.Equal(RESPONSETYPE.ACTIVECELL, reply.Item1);
            Assert.Equal(new[] { 4, 3 }, new[] { reply.Item2.ReadInt32(), reply.Item2.ReadInt32() });
            script.Ok(CMDTYPES.SetActiveWorksheet, "Sheet3");
            // The command changes Excel's own active sheet, and the reply then reports it by name.
            Assert.Equal("Sheet3", addIn.Excel.ActiveSheet.Name);
            Assert.Equal("Sheet3", script.Text(CMDTYPES.GetActiveWorksheet));
            Assert.Equal("failed to set active worksheet", script.Text(CMDTYPES.SetActiveWorksheet, "Nope"));
        }

        [Fact]
        public void MacrosRunOnTheirSheetAndAnUnknownOneFails()
        {
            // The macro writes to whichever sheet is active when it runs.
            addIn.Excel.Macros["WriteHello"] = args => addIn.Excel.ActiveSheet.Cells[1, 1].Value = "hello";
            script.Ok(CMDTYPES.RunExcelMacro, "WriteHello", "Sheet2");
            // The value lands on Sheet2, so the command activates the named sheet before running
            // the macro, and the next check shows Sheet1 is active again afterwards.
            Assert.Equal("hello", Sheet("Sheet2").Cells[1, 1].Value);
            Assert.Equal("Sheet1", addIn.Excel.ActiveSheet.Name);
            Assert.Equal("failed to execute the macro", script.Text(CMDTYPES.RunExcelMacro, "NoSuchMacro", "Sheet1"));
            // An unknown macro fails the same way whichever sheet is named, and Sheet1 stays
            // active.
            Assert.Equal("failed to execute the macro", script.Text(CMDTYPES.RunExcelMacro, "NoSuchMacro", "Sheet2"));
            Assert.Equal("Sheet1", addIn.Excel.ActiveSheet.Name);
            // A macro that throws a COMException is reported with the same text as an unknown one.
            addIn.Excel.Macros["Broken"] = args => { throw new System.Runtime.InteropServices.COMException("Subscript out of range", unchecked((int)0x800A0009)); };
            Assert.Equal("failed to execute the macro", script.Text(CMDTYPES.RunExcelMacro, "Broken", "Sheet1"));
        }

        [Fact]
        public void SheetsRowsAndColumnsChangeTheWorkbook()
        {
            // A duplicate name and a name with "/", which Excel doesn't allow in sheet names, both
            // fail, so the workbook ends with four sheets.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "add_new_sheet", "sheet_name", "Data"));
            Assert.Equal("failed to add new sheet", script.Json("cmd_name", "add_new_sheet", "sheet_name", "Data")["message"]);
            Assert.Equal("failed to add new sheet", script.Json("cmd_name", "add_new_sheet", "sheet_name", "Q1/Q2")["message"]);
            Assert.Equal(4, addIn.Book.Worksheets.Count);
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "rename_sheet", "old_name", "Data", "new_name", "Results"));
            Worksheet results = Sheet("Results");
            // Column 1 and row 1 both hold 1 to 6, so any shift shows up as a changed number; cell
            // [1, 1] is written twice with 1.
            for (int i = 1; i <= 6; i++) results.Cells[i, 1].Value = i;
            for (int i = 1; i <= 6; i++) results.Cells[1, i].Value = i;

            // Without shift_content the row is emptied in place.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "clear_row", "sheet_name", "Results", "row_number", "2"));
            Assert.Null(results.Cells[2, 1].Value);
            // With shift_content of 1 the rows below move up: row 3's value 3 is now in row 2,
            // followed by 4, 5 and 6.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "clear_row", "sheet_name", "Results", "row_number", "2", "shift_content", "1"));
            Assert.Equal(3.0, results.Cells[2, 1].Value);
            // row_end is inclusive: rows 2 and 3, holding 3 and 4, are removed, which leaves 5 in
            // row 2.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "remove_rows_batched", "sheet_name", "Results", "row_start", "2", "row_end", "3"));
            Assert.Equal(5.0, results.Cells[2, 1].Value);
            // Inserting at row 2 pushes the 5 down to row 3.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "insert_row", "sheet_name", "Results", "row_number", "2"));
            Assert.Equal(5.0, results.Cells[3, 1].Value);

            // The column commands repeat the row steps on row 1's numbers, with the same results.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "clear_column", "sheet_name", "Results", "col_number", "2"));
            Assert.Null(results.Cells[1, 2].Value);
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "clear_column", "sheet_name", "Results", "col_number", "2", "shift_content", "1"));
            Assert.Equal(3.0, results.Cells[1, 2].Value);
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "remove_cols_batched", "sheet_name", "Results", "col_start", "2", "col_end", "3"));
            Assert.Equal(5.0, results.Cells[1, 2].Value);
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "insert_col", "sheet_name", "Results", "col_number", "2"));
            Assert.Equal(5.0, results.Cells[1, 3].Value);

            // Clearing empties the cells but keeps the sheet; remove_sheet then brings the count
            // back to three.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "clear_sheet", "sheet_name", "Results"));
            Assert.Null(results.Cells[1, 1].Value);
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "remove_sheet", "sheet_name", "Results"));
            Assert.Equal(3, addIn.Book.Worksheets.Count);
        }

        [Fact]
        public void CellsMergeAndRangesAutoFit()
        {
            Sheet("Sheet1").Cells[1, 1].Value = "kept";
            Sheet("Sheet1").Cells[1, 2].Value = "dropped";
            // Merging A1:B1 keeps the upper-left value and empties B1.
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "merge_cells", "sheet_name", "Sheet1", "range_name", "A1:B1"));
            Assert.Equal("kept", Sheet("Sheet1").Cells[1, 1].Value);
            Assert.Null(Sheet("Sheet1").Cells[1, 2].Value);
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "auto_fit_range", "sheet_name", "Sheet1", "range_name", "A1:B1"));
            // Text that isn't a range address fails with this message.
            Assert.Equal("failed to merge cells", script.Json("cmd_name", "merge_cells", "sheet_name", "Sheet1", "range_name", "not a range")["message"]);
        }

        [Fact]
        public void PivotTablesAreUpdatedAndRefreshed()
        {
            // The table counts the update and refresh calls made on it, so each command is shown
            // to reach it exactly once.
            var table = new PivotTable();
            Sheet("Sheet1").Pivots.List.Add(table);
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "update_pivot_tables", "sheet_name", "Sheet1"));
            Assert.Equal(Script.JsonOk, script.Json("cmd_name", "refresh_pivot_tables", "sheet_name", "Sheet1"));
            Assert.Equal(new[] { 1, 1 }, new[] { table.Updates, table.Refreshes });
            // With SourceDeleted set, both commands fail, each with its own message.
            table.SourceDeleted = true;
            Assert.Equal("failed to update pivot tables", script.Json("cmd_name", "update_pivot_tables", "sheet_name", "Sheet1")["message"]);
            Assert.Equal("failed to refresh pivot tables", script.Json("cmd_name", "refresh_pivot_tables", "sheet_name", "Sheet1")["message"]);
        }

        [Fact]
        public void TheVersionIsTheBuildStringAndUnknownCommandsAreRefused()
        {
            // The version reply is the same string that Stats.GetVersionNumber gives.
            Assert.Equal(Stats.GetVersionNumber(), script.Json("cmd_name", "get_version")["version"]);
            // A JSON command with an unknown cmd_name, and one with no cmd_name at all, both get
            // this text.
            Assert.Equal("incorrect command format", script.Text(CMDTYPES.JSONCmd, "{\"cmd_name\":\"fly\"}"));
            Assert.Equal("incorrect command format", script.Text(CMDTYPES.JSONCmd, "{\"sheet_name\":\"Sheet1\"}"));
        }
    }

    public class ScriptConnectionTests
    {
        [Fact]
        public void AConnectionIsRefusedWhenNoWorkbookIsOpen()
        {
            using (var addIn = new AddIn())
            {
                // Both the add-in's own workbook field and Excel's active workbook are cleared,
                // then the third item of the connection result is compared with the four bytes
                // shown.
                addIn.Main.currentActiveWorkbook = null;
                addIn.Excel.ActiveWorkbook = null;
                Assert.Equal(new byte[] { 1, 1, 1, 1 }, addIn.Connect().Item3);
            }
        }
    }
}
