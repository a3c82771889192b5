/*
 * Stand-in for Excel as the add-in's host: creates the stand-in Excel with one workbook, creates
 * and starts the add-in as the VSTO runtime does, activates the workbook, then takes typed
 * commands (type "help"). The XLL's commands ironreg and iron are in the macro table once the
 * XLL is added. Commands run on the window thread, as Office raises ribbon events. "save" also
 * writes the workbook to Book1.xlsx.txt in the current folder (a line per sheet, then a line per
 * cell: row, column, formula, tab-separated), and the next start opens it from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AlveNo;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Application = Microsoft.Office.Interop.Excel.Application;

static class Program
{
    static Application excel;
    static EvreRelMain addIn;
    static RibbonBase ribbon;

    [STAThread]
    static void Main()
    {
        excel = new Application();
        Workbook book = Open("Book1.xlsx");
        excel.ActiveWorkbook = book;
        excel.Macros["ironreg"] = args => { Console.WriteLine("XLL ironreg " + string.Join(" ", args)); return "ok"; };
        excel.Macros["iron"] = args => { Console.WriteLine("XLL iron " + string.Join(" ", args)); return "ok"; };

        addIn = new EvreRelMain(new Microsoft.Office.Tools.Excel.ApplicationFactory(), excel);
        ribbon = addIn.CreateRibbonObjects()[0];
        addIn.OnStartup();
        ribbon.RaiseLoad();
        book.Activate();
        Console.WriteLine("script server on port " + addIn.getServerPort());
        ShowRibbon();

        var ui = new Control();
        ui.CreateControl();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string command = line.Trim();
                ui.Invoke((MethodInvoker)delegate { Run(command); });
            }
            ui.Invoke((MethodInvoker)delegate { Run("quit"); });
        }) { IsBackground = true }.Start();
        // The update check changes the settings button some time after start-up; show it when it does.
        var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (s, e) => ShowRibbon(true);
        timer.Start();
        System.Windows.Forms.Application.Run();
    }

    static void Run(string line)
    {
        string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        try
        {
            switch (words[0])
            {
                case "ribbon":
                    break;
                case "click":
                    string name = line.Substring(6).Trim();
                    ribbon.Controls().OfType<RibbonButton>().First(b => b.Name == name || b.Label == name).PerformClick();
                    break;
                case "pick":
                    ribbon.Controls().OfType<RibbonDropDown>().First().Pick(line.Substring(5).Trim());
                    break;
                case "cell":
                    Range cell = Cell(words[1]);
                    Console.WriteLine(words[1] + " = " + (cell.Value ?? "(empty)") + (cell.HasFormula == true ? "   formula " + cell.Formula : ""));
                    return;
                case "type":
                    Cell(words[1]).Formula = words.Length > 2 ? words[2] : "";
                    break;
                case "sheets":
                    foreach (Worksheet ws in excel.ActiveWorkbook.Worksheets)
                    {
                        Console.WriteLine(ws.Name + (ws.Visible == XlSheetVisibility.xlSheetVisible ? "" : " (" + ws.Visible + ")"));
                        if (ws.Visible == XlSheetVisibility.xlSheetVeryHidden)
                            foreach (Range c in ws.Cells)
                                Console.WriteLine("  " + c.Worksheet.Name + "!R" + c.Row + "C" + c.Column + " = " + c.Value);
                    }
                    return;
                case "save":
                    if (!excel.Save(excel.ActiveWorkbook))
                        Console.WriteLine("save cancelled");
                    else
                        Console.WriteLine("saved to " + SaveToFile(excel.ActiveWorkbook));
                    break;
                case "quit":
                    addIn.OnShutdown();
                    Environment.Exit(0);
                    break;
                default:
                    Console.WriteLine("commands: ribbon | click BUTTON | pick SCRIPT | cell [SHEET!]A1 | type [SHEET!]A1 VALUE | sheets | save | quit");
                    return;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
        }
        ShowRibbon();
    }

    /// <summary>The first line names the active sheet; "sheet NAME VISIBILITY" starts each sheet.</summary>
    static string SaveToFile(Workbook book)
    {
        var lines = new List<string> { book.ActiveSheet.Name };
        foreach (Worksheet ws in book.Worksheets)
        {
            lines.Add("sheet\t" + ws.Name + "\t" + (int)ws.Visible);
            foreach (Range c in ws.Cells)
                lines.Add(c.Row + "\t" + c.Column + "\t" + c.Formula);
        }
        string file = Path.GetFullPath(book.Name + ".txt");
        File.WriteAllLines(file, lines);
        return file;
    }

    static Workbook Open(string name)
    {
        string file = Path.GetFullPath(name + ".txt");
        if (!File.Exists(file))
            return excel.AddWorkbook(name);
        Workbook book = excel.AddWorkbook(name, 0);
        string[] lines = File.ReadAllLines(file);
        Worksheet ws = null;
        foreach (string[] fields in lines.Skip(1).Select(l => l.Split(new[] { '\t' }, 3)))
        {
            if (fields[0] == "sheet")
            {
                // In real Excel, Add with an After argument of null inserts the new sheet before
                // the active sheet rather than after a given one.
                ws = book.Worksheets.Add(After: ws);
                ws.Name = fields[1];
                ws.Visible = (XlSheetVisibility)int.Parse(fields[2]);
            }
            else
                ws.Cells[int.Parse(fields[0]), int.Parse(fields[1])].Formula = fields[2];
        }
        book.Worksheets[lines[0]].Activate();
        Console.WriteLine("opened " + file);
        return book;
    }

    static Range Cell(string address)
    {
        Worksheet ws = excel.ActiveWorkbook.ActiveSheet;
        int bang = address.IndexOf('!');
        if (bang > 0)
        {
            ws = excel.ActiveWorkbook.Worksheets[address.Substring(0, bang)];
            address = address.Substring(bang + 1);
        }
        return ws.get_Range(address);
    }

    static string shown;

    static void ShowRibbon(bool onlyIfChanged = false)
    {
        var text = new System.Text.StringBuilder("[ribbon]");
        foreach (RibbonControl c in ribbon.Controls())
        {
            if (c is RibbonDropDown)
            {
                var d = (RibbonDropDown)c;
                text.Append(" " + d.Label + ": <" + (d.SelectedItem == null ? "" : d.SelectedItem.Label) + "> of [" + string.Join(", ", d.Items.Select(i => i.Label)) + "]");
            }
            else if (c is RibbonButton)
            {
                var b = (RibbonButton)c;
                text.Append(" | " + b.Label + (string.IsNullOrEmpty(b.SuperTip) ? "" : " (" + b.SuperTip + ")"));
            }
        }
        if (!onlyIfChanged || text.ToString() != shown)
            Console.WriteLine(text);
        shown = text.ToString();
    }
}
