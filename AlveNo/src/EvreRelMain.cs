/*
 * The add-in class that Excel's VSTO runtime creates. Start-up reads the paths, starts the UDF
 * server and loads the XLL, opens the script server on a free loopback port and starts the update
 * pings; workbook activation loads the workbook's script list into the ribbon, and a save writes
 * it back. Shut-down kills the UDF server and closes its sockets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace AlveNo
{
    public sealed partial class EvreRelMain
    {
        public Excel.Workbook currentActiveWorkbook;
        public XllConnector xllConn;
        /// <summary>
        /// Editors opened from the ribbon; created by the ribbon's Load.
        /// </summary>
        public List<Process> editorProcesses;

        private int serverPort;
        private DataBankPool dbPool;

        private void EvreRelMain_Startup(object sender, EventArgs e)
        {
            Settings.initPaths();

            xllConn = new XllConnector();
            XllConnector.StartUDFServer();
            XllConnector.LoadXLLAsync();

            // Port 0 lets the system pick a free port; scripts are told it on their command line.
            Socket scriptServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            scriptServerSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            scriptServerSocket.Listen(10);
            serverPort = ((IPEndPoint)scriptServerSocket.LocalEndPoint).Port;
            dbPool = new DataBankPool();
            ConnectionManager connectionManager = new ConnectionManager(serverPort, scriptServerSocket, dbPool);
            new Thread(connectionManager.beginAcceptScripts) { IsBackground = true }.Start();

            Stats.ribbonThread = new WindowsFormsSynchronizationContext();
            new Thread(Stats.SendUpdates) { IsBackground = true }.Start();

            Application.WorkbookActivate += new Excel.AppEvents_WorkbookActivateEventHandler(Application_WorkbookActivate);
            Application.WorkbookBeforeSave += new Excel.AppEvents_WorkbookBeforeSaveEventHandler(Application_WorkbookBeforeSave);
            if (Application.ActiveWorkbook != null)
                Application_WorkbookActivate(Application.ActiveWorkbook);
        }

        private void EvreRelMain_Shutdown(object sender, EventArgs e)
        {
            // Kills the UDF server and closes the UDF and XLL sockets.
            xllConn.cleanUp();
        }

        private void Application_WorkbookActivate(Excel.Workbook wb)
        {
            currentActiveWorkbook = wb;
            // Reads the stored list only the first time this workbook is seen.
            ScriptManager.LoadScriptList(dbPool.getDB(wb), wb);
            updateScriptList();
        }

        private void Application_WorkbookBeforeSave(Excel.Workbook wb, bool SaveAsUI, ref bool Cancel)
        {
            saveScriptList();
        }

        public int getServerPort()
        {
            return serverPort;
        }

        public string getCurrentSheetName()
        {
            return currentActiveWorkbook.ActiveSheet.Name;
        }

        public string getCurrentWorkbookName()
        {
            return currentActiveWorkbook.Name;
        }

        /// <summary>
        /// Starts the interpreter with the scriptStarter and the same port, sheet and workbook
        /// arguments a script run gets, without a script, so the shell is connected to the
        /// workbook.
        /// </summary>
        public void startPythonShell()
        {
            Process proc = new Process();
            proc.StartInfo = new ProcessStartInfo(Settings.ISPYTHONEXEC, " -i \"" + Settings.ISSCRIPTS + "scriptStarter.pyc\" -p " + getServerPort().ToString() + " -s \"" + getCurrentSheetName() + "\" -w \"" + getCurrentWorkbookName() + "\"");
            proc.StartInfo.UseShellExecute = false;
            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start the Python shell\nPath: " + Settings.ISPYTHONEXEC + "\n" + ex.ToString());
            }
        }

        /// <summary>
        /// Writes the active workbook's script list to its hidden sheet, if it changed.
        /// </summary>
        public void saveScriptList()
        {
            ScriptManager.SaveScriptList(dbPool.getDB(currentActiveWorkbook), currentActiveWorkbook);
        }

        public void updateScriptList()
        {
            Globals.Ribbons.Ribbon1.updateScriptList(ScriptManager.GetScriptNames(currentActiveWorkbook));
        }
    }
}
