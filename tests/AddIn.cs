using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using AlveNo;
using JalleRa;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// The add-in started in the stand-in Excel as the Excel host starts it, after the installer
    /// has installed it once per test run (Python 2.7 registered at a folder holding the
    /// python.exe stand-ins).
    /// </summary>
    sealed class AddIn : IDisposable
    {
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "alveno-addin-" + Guid.NewGuid().ToString("N")) + "/";
        public static string Python { get { return Root + "python27/"; } }

        public readonly Application Excel = new Application();
        public readonly Workbook Book;
        public readonly EvreRelMain Main;
        public readonly EvreRelRibbon Ribbon;

        /// <summary>
        /// Installs again whenever another test has changed the install in the registry.
        /// </summary>
        public static void Install()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AlveNo");
            if (key != null && (string)key.GetValue("AlveNoPath") == Root + @"AlveNo\" && JalleRa.State.evreRelRoot == Root + @"AlveNo\") return;
            if (Directory.Exists(Python + "Lib")) Directory.Delete(Python + "Lib", true);
            Directory.CreateDirectory(Python);
            foreach (string exe in new[] { "python.exe", "pythonw.exe" })
                File.Copy(Repo + "/stubs/python/" + exe, Python + exe, true);
            Process.Start("chmod", "+x " + Python + "python.exe " + Python + "pythonw.exe").WaitForExit();
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Python\PythonCore\2.7\InstallPath").SetValue("", Python);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\AlveNo", false);
            State.evreRelRoot = Root + @"AlveNo\";
            new Progress().installation();
        }

        /// <summary>
        /// Without the UDF server, its program is taken away first, so that a test can play the
        /// server on its port.
        /// </summary>
        public AddIn(bool udfServer = true, string excelVersion = "14.0")
        {
            Excel.Version = excelVersion;
            Install();
            string server = Root + "AlveNo/AlveNoPython/27/iron_udf_server.pyc";
            if (!udfServer && File.Exists(server)) { File.Delete(server + ".away"); File.Move(server, server + ".away"); }
            if (udfServer && File.Exists(server + ".away")) { File.Delete(server); File.Move(server + ".away", server); }

            Book = Excel.AddWorkbook("Book1.xlsx");
            Excel.ActiveWorkbook = Book;
            Main = new EvreRelMain(new Microsoft.Office.Tools.Excel.ApplicationFactory(), Excel);
            Ribbon = (EvreRelRibbon)Main.CreateRibbonObjects()[0];
            Main.OnStartup();
            // Shut-down closes only the listeners already made; a test that stops the add-in at
            // once waits for them, so none is left holding the fixed ports.
            foreach (string listener in new[] { "udfGlobalSocket", "xllGlobalSocket" })
            {
                var field = typeof(XllConnector).GetField(listener, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Ui.WaitFor(() => field.GetValue(Main.xllConn) != null);
            }
            Ribbon.RaiseLoad();
            Book.Activate();
        }

        public void Dispose()
        {
            Main.OnShutdown();
            // Mono keeps a file dialog's window for its next showing; the test thread that showed
            // it is gone, and Application.Exit in a later test would try to close it.
            var dialog = typeof(EvreRelRibbon).GetField("openFileDialog1", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            ((IDisposable)dialog.GetValue(Ribbon)).Dispose();
        }

        public string[] ScriptList()
        {
            return Ribbon.dropDown1.Items.Select(i => i.Label).ToArray();
        }

        /// <summary>
        /// Opens a script's control and exec connections and returns them with the first reply.
        /// </summary>
        public Tuple<Socket, Socket, byte[]> Connect()
        {
            var control = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            control.Connect("127.0.0.1", Main.getServerPort());
            var exec = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            exec.Connect("127.0.0.1", Main.getServerPort());
            control.ReceiveTimeout = exec.ReceiveTimeout = 10000;
            var reply = new byte[4];
            control.Receive(reply);
            return Tuple.Create(control, exec, reply);
        }
    }
}
