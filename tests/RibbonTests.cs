/*
 * Exercises the ribbon's handlers on a freshly started add-in: importing and removing scripts,
 * running and stopping them, the script list kept in a very hidden sheet, the Python shell, the
 * editor and the help buttons. Scripts are written into a temp folder for each test and imported
 * through the file dialog, which Ui.Answer fills in. Handlers that show a message box are clicked
 * inside Ui.Act so that the box can be answered and its text returned. Running scripts report back
 * by writing cells of Sheet1, which the tests poll with Ui.WaitFor.
 */
using System;
using System.IO;
using System.Linq;
using AlveNo;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The ribbon's script jobs, raised as the host raises them, with scripts run by the
    /// installed scriptStarter under the python.exe stand-in.
    /// </summary>
    public class RibbonTests : IDisposable
    {
        /// <summary>
        /// xUnit creates this class once per test, so each test starts its own add-in, shut down in
        /// Dispose.
        /// </summary>
        readonly AddIn addIn = new AddIn();
        /// <summary>
        /// The trailing slash lets file names be appended directly.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "alveno-scripts-" + Guid.NewGuid().ToString("N")) + "/";

        public RibbonTests()
        {
            // The other subfolder holds a second file with a name already used.
            Directory.CreateDirectory(folder + "other");
        }

        public void Dispose()
        {
            addIn.Dispose();
            Directory.Delete(folder, true);
        }

        string Write(string name, string text)
        {
            File.WriteAllText(folder + name, text);
            return folder + name;
        }

        void Import(string path)
        {
            // Answers the open-file dialog with the path; a null Result would mean no dialog was
            // shown.
            var dialog = Ui.Answer("Open", path);
            Ui.Act(() => addIn.Ribbon.importButton.PerformClick());
            Assert.NotNull(dialog.Result);
        }

        /// <summary>Clicks a button whose handler answers with a message box, and returns its text.</summary>
        string ClickAnsweringOk(Microsoft.Office.Tools.Ribbon.RibbonButton button)
        {
            var box = Ui.Answer("OK");
            Ui.Act(() => button.PerformClick());
            return box.Result;
        }

        [Fact]
        public void ImportedScriptsAreListedWithTheirOwnNamesAndRemoved()
        {
            Import(Write("a.py", ""));
            Import(Write("other/a.py", ""));
            // Two imports named a.py from different folders are told apart by a numbered suffix.
            Assert.Equal(new[] { "a.py", "a.py (1)" }, addIn.ScriptList());

            addIn.Ribbon.dropDown1.Pick("a.py");
            addIn.Ribbon.removeButton.PerformClick();
            Assert.Equal(new[] { "a.py (1)" }, addIn.ScriptList());
            // The picked item is gone, so SelectedItem falls back to the first item, and this
            // click removes a.py (1).
            addIn.Ribbon.removeButton.PerformClick();
            // An empty list shows this placeholder item.
            Assert.Equal(new[] { "No scripts imported" }, addIn.ScriptList());
        }

        [Fact]
        public void RunningAScriptChangesTheWorkbook()
        {
            // The script's command call is expected to write the text into row 1, column 1 of
            // Sheet1, and workbook holds the workbook's name.
            Import(Write("writer.py", "command(2, '', 1, 1, 'ran from ' + workbook)\n"));
            addIn.Ribbon.dropDown1.Pick("writer.py");
            addIn.Ribbon.buttonRunScript.PerformClick();
            Worksheet sheet = addIn.Book.Worksheets["Sheet1"];
            Ui.WaitFor(() => Equals(sheet.Cells[1, 1].Value, "ran from Book1.xlsx"));
        }

        [Fact]
        public void ARunningScriptIsNotStartedTwiceAndStopsOnce()
        {
            Import(Write("sleeper.py", "import time\ntime.sleep(60)\n"));
            addIn.Ribbon.dropDown1.Pick("sleeper.py");
            addIn.Ribbon.buttonRunScript.PerformClick();
            // A second run while the script still sleeps is refused with a message.
            Assert.Contains("already running", ClickAnsweringOk(addIn.Ribbon.buttonRunScript));

            addIn.Ribbon.buttonStopScript.PerformClick();
            // Gives the stopped process time to end before stop is tried again.
            System.Threading.Thread.Sleep(1000);
            Assert.Contains("not running", ClickAnsweringOk(addIn.Ribbon.buttonStopScript));
            addIn.Ribbon.removeButton.PerformClick();
            // With nothing left to pick, run asks for an import.
            Assert.Contains("import a script first", ClickAnsweringOk(addIn.Ribbon.buttonRunScript));
        }

        [Fact]
        public void AScriptThatFailedToStartCanBeStoppedAndStartedAgain()
        {
            Import(Write("again.py", "command(2, '', 2, 1, 'started again')\n"));
            addIn.Ribbon.dropDown1.Pick("again.py");
            string python = Settings.ISPYTHONEXEC;
            // Pointing at a missing interpreter makes the start fail, and finally restores it so
            // that later starts work.
            Settings.ISPYTHONEXEC = folder + "missing/python.exe";
            try
            {
                Assert.Contains("Failed to start the script", ClickAnsweringOk(addIn.Ribbon.buttonRunScript));
            }
            finally
            {
                Settings.ISPYTHONEXEC = python;
            }
            // A failed start leaves the script not running.
            Assert.Contains("not running", ClickAnsweringOk(addIn.Ribbon.buttonStopScript));
            // Here no box is expected: a null Result after 5 seconds means the run started
            // silently and then wrote row 2.
            var box = Ui.Answer("OK", seconds: 5);
            Ui.Act(() => addIn.Ribbon.buttonRunScript.PerformClick());
            Assert.Null(box.Result);
            Worksheet sheet = addIn.Book.Worksheets["Sheet1"];
            Ui.WaitFor(() => Equals(sheet.Cells[2, 1].Value, "started again"));
        }

        [Fact]
        public void ImportsAreListedWhenTheHiddenSheetRefusesTheList()
        {
            Import(Write("first.py", ""));
            Worksheet hidden = addIn.Book.Worksheets["_evrerel_data_"];
            // Once the sheet is protected, and later once it is deleted, the list shown must still
            // hold every import.
            hidden.Protect();
            Import(Write("second.py", ""));
            // Deleted, say by the workbook's own macros.
            hidden.Delete();
            Import(Write("third.py", ""));
            Assert.Equal(new[] { "first.py", "second.py", "third.py" }, addIn.ScriptList());
        }

        [Fact]
        public void TheScriptListIsSavedInTheHiddenSheetAndReadBackWhenTheWorkbookIsOpened()
        {
            Import(Write("kept.py", ""));
            addIn.Ribbon.dropDown1.Pick("kept.py");
            Import(Write("dropped.py", ""));
            addIn.Ribbon.dropDown1.Pick("dropped.py");
            addIn.Ribbon.removeButton.PerformClick();
            // Save is expected to report success.
            Assert.True(addIn.Excel.Save(addIn.Book));

            Worksheet hidden = addIn.Book.Worksheets["_evrerel_data_"];
            // The list sheet is very hidden, and saving leaves Sheet1 active rather than the list
            // sheet.
            Assert.Equal(XlSheetVisibility.xlSheetVeryHidden, hidden.Visible);
            Assert.Equal("Sheet1", addIn.Excel.ActiveSheet.Name);

            // The saved file opened again: the same cells in a new workbook.
            Workbook reopened = addIn.Excel.AddWorkbook("Book1.xlsx", 0);
            // Copies every sheet's name, cell values and visibility, each added after the last, or
            // first when the workbook is still empty.
            foreach (Worksheet ws in addIn.Book.Worksheets)
            {
                Worksheet copy = reopened.Worksheets.Add(After: reopened.Worksheets.Count > 0 ? reopened.Worksheets[reopened.Worksheets.Count] : null);
                copy.Name = ws.Name;
                foreach (Range c in ws.Cells) copy.Cells[c.Row, c.Column].Value = c.Value;
                copy.Visible = ws.Visible;
            }
            // Activating the copy reads the list back, with only the script left at save time.
            reopened.Activate();
            Assert.Equal(new[] { "kept.py" }, addIn.ScriptList());
            // The saved entry keeps the script's full path.
            Assert.Equal(folder + "kept.py", ScriptManager.GetScriptPath(reopened, "kept.py"));
        }
    
        [Fact]
        public void ThePythonShellIsConnectedToTheWorkbook()
        {
            // A site hook in the shell's interpreter uses its connection once the shell ends.
            Write("sitecustomize.py", "import atexit, __main__\n"
                + "atexit.register(lambda: hasattr(__main__, 'command') and __main__.command(2, '', 1, 1, __main__.sheet + ' ' + __main__.workbook))\n");
            // Lets the shell's interpreter import the sitecustomize written above; it is cleared
            // afterwards so that later Python runs are unaffected.
            Environment.SetEnvironmentVariable("PYTHONPATH", folder);
            try
            {
                addIn.Ribbon.buttonPythonShell.PerformClick();
                Worksheet sheet = addIn.Book.Worksheets["Sheet1"];
                Ui.WaitFor(() => Equals(sheet.Cells[1, 1].Value, "Sheet1 Book1.xlsx"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PYTHONPATH", null);
            }
        }

        [Fact]
        public void TheEditorOpensTheInstructionsInIdle()
        {
            addIn.Ribbon.buttonEditor.PerformClick();
            // Exactly one editor process must have been started.
            var editor = addIn.Main.editorProcesses.Single();
            // It is still running after 3 seconds, which shows IDLE opened rather than failing,
            // and it is killed so it does not outlive the test.
            Assert.False(editor.WaitForExit(3000));
            editor.Kill();
        }

        [Fact]
        public void TheHelpPagesAreOpenedOrTheFailureIsShown()
        {
            // Each click counts a hit whether or not the page opens; a box either never shows
            // within 5 seconds or carries the failure text.
            int docs = Stats.hitsDocs, live = Stats.hitsLive;
            var box = Ui.Answer("OK", seconds: 5);
            Ui.Act(() => addIn.Ribbon.buttonDocs.PerformClick());
            Assert.True(box.Result == null || box.Result.Contains("Failed to open documentation"));
            box = Ui.Answer("OK", seconds: 5);
            Ui.Act(() => addIn.Ribbon.liveHelp.PerformClick());
            Assert.True(box.Result == null || box.Result.Contains("Failed to open live help"));
            Assert.Equal(new[] { docs + 1, live + 1 }, new[] { Stats.hitsDocs, Stats.hitsLive });
        }
    }
}
