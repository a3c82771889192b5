/*
 * Checks the add-in's start-up against an installed copy: the paths it reads into Settings, the
 * empty script list, the script server's first reply, the XLL add-in and the listeners on ports
 * 7024 and 7030, which shut-down must close. A second test removes the Python 2.7 registration and
 * starts under a German culture with Excel 12.0. It expects a start failure message, yet every
 * path still set, and restores the registration in finally.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using AlveNo;
using Xunit;

namespace Tests
{
    public class AddInTests
    {
        /// <summary>
        /// A port counts as listening when a TCP connection to localhost succeeds; a refusal raises
        /// SocketException.
        /// </summary>
        static bool Listening(int port)
        {
            try
            {
                using (var s = new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void StartUpReadsTheInstallAndServesScriptsUntilShutDown()
        {
            using (var addIn = new AddIn())
            {
                Assert.Equal(AddIn.Root + @"AlveNo\", Settings.ISROOT);
                Assert.Equal(AddIn.Python + "python.exe", Settings.ISPYTHONEXEC);
                Assert.Equal(AddIn.Root + @"AlveNo\xlls\AlveNoXll_2010_x64.xll", Settings.ISXLLPATH);
                Assert.Equal(new[] { "No scripts imported" }, addIn.ScriptList());
                Assert.Equal(new byte[4], addIn.Connect().Item3);
                Ui.WaitFor(() => addIn.Excel.AddIns.Count > 0 && addIn.Excel.AddIns[1].Installed);
                Ui.WaitFor(() => Listening(7024));
            }
            // Dispose calls OnShutdown, and the AddIn constructor waited for both listeners to
            // exist, so both ports must now be free.
            Assert.False(Listening(7024));
            Assert.False(Listening(7030));
        }

        [Fact]
        public void StartUpWithoutPythonInACommaCultureStillSetsEveryPath()
        {
            AddIn.Install();
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Python\PythonCore\2.7");
            try
            {
                AddIn addIn = null;
                var box = Ui.Answer("OK");
                Ui.Act(() =>
                {
                    // Set inside Ui.Act so that the add-in starts on that thread under a culture
                    // whose decimal separator is a comma.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    addIn = new AddIn(excelVersion: "12.0");
                });
                Assert.Contains("Failed to start the script", box.Result);
                addIn.Dispose();
                // With no Python 2.7 key the executable falls back to the bare name, and Excel
                // 12.0 selects the 2007 x86 XLL.
                Assert.Equal("python.exe", Settings.ISPYTHONEXEC);
                Assert.Equal(AddIn.Root + @"AlveNo\xlls\AlveNoXll_2007_x86.xll", Settings.ISXLLPATH);
            }
            finally
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Python\PythonCore\2.7\InstallPath").SetValue("", AddIn.Python);
            }
        }
    }
}
