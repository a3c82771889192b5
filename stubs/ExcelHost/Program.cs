/*
 * Stand-in for Excel as the add-in's host: creates the stand-in Excel with one workbook, creates
 * and starts the add-in as the VSTO runtime does, activates the workbook, then takes typed
 * commands (type "help"). The XLL's commands ironreg and iron are in the macro table once the
 * XLL is added. Commands run on the window thread, as Office raises ribbon events.
 */
using System;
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
        Workbook book = excel.AddWorkbook("Book1.xlsx");
        excel.ActiveWorkbook = book;
        excel.Macros["ironreg"] = args => { Console.WriteLine("XLL ironreg " + args[0]); return "ok"; };
        excel.Macros["iron"] = args => { Console.WriteLine("XLL iron " + args[0]); return "ok"; };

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
        // The update check changes the settings button from its own thread; show it when it does.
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
                    Console.WriteLine(excel.Save(excel.ActiveWorkbook) ? "saved" : "save cancelled");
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
