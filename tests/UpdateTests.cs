/*
 * Tests the add-in's contact with the update server. This covers the settings button's image after
 * pings, the counter sent when a script is removed, the settings window's version check and Python
 * folder, and the installer's registration query. Each test starts an UpdateServer, which replaces
 * the process-wide default web proxy. Dispose restores the saved proxy and resets Stats' private
 * MINUTE field, which spaces the ping retries.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using AlveNo;
using JalleRa;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class UpdateTests : IDisposable
    {
        readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
        /// <summary>
        /// MINUTE is private to Stats, so it is reached by reflection; Dispose sets it back to
        /// 60000.
        /// </summary>
        static readonly FieldInfo minute = typeof(Stats).GetField("MINUTE", BindingFlags.NonPublic | BindingFlags.Static);

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = proxy;
            minute.SetValue(null, 60000);
        }

        [Fact]
        public void ThePingShowsNewerEqualAndUnreachableBuildsOnTheSettingsButton()
        {
            // Ping threads of add-ins that earlier tests started share Stats' status: with no
            // server to reach, their next ping fails and they wait ten minutes.
            Thread.Sleep(6000);
            // As in a new process: no registry error yet (another test's install removed the
            // key for a while), status OK, and retries a millisecond "minute" apart.
            typeof(Stats).GetField("errors", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            minute.SetValue(null, 1);
            Stats.STATUS = Stats.PINGSTATUS.OK;
            using (var server = new UpdateServer("209912310000"))
            using (var addIn = new AddIn())
            {
                var button = addIn.Ribbon.buttonSettings;
                Ui.WaitFor(() => button.Image != null && button.Image == Stats.buttonArrow, what: "new version");
                Assert.Equal("A new version of AlveNo is available. Click to update", button.SuperTip);

                // Clicking remove raises the remove counter by one. The server should then see the
                // new count in the shr field, next to the version, and the registry should hold
                // it.
                int removes = Stats.hitsRemove;
                addIn.Ribbon.removeButton.PerformClick();
                Ui.WaitFor(() => server.Printed("&shr=" + (removes + 1) + "&"), what: "counter query");
                Assert.True(server.Printed("&version=" + Stats.GetVersionNumber() + "&she="));
                Ui.WaitFor(() => Equals(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AlveNo\").GetValue("shr"), removes + 1), what: "counter saved");

                // This server takes over the proxy and reports the current version, which gives
                // the OK image. Once it is killed, the proxy still points at its closed port, so
                // the next ping fails and shows the exclamation image.
                using (new UpdateServer(Stats.GetVersionNumber()))
                    Ui.WaitFor(() => button.Image == Stats.buttonOk, what: "same version");
                Ui.WaitFor(() => button.Image == Stats.buttonExcl, what: "no server");
                Assert.StartsWith("Couldn't check for new updates", button.SuperTip);
            }
        }

        [Fact]
        public void TheSettingsWindowChecksTheVersionAndKeepsAValidPythonFolder()
        {
            string custom = AddIn.Root + "custom-python";
            Directory.CreateDirectory(custom);
            using (new UpdateServer("209912310000"))
            using (var addIn = new AddIn())
            {
                addIn.Ribbon.buttonSettings.PerformClick();
                var form = System.Windows.Forms.Application.OpenForms.OfType<SettingForm>().Single();
                Assert.Equal("Version: " + Stats.GetVersionNumber(), form.versionLabel.Text);
                form.checkButton.PerformClick();
                Assert.Equal("A new version is available: 209912310000", form.serverLabel.Text);

                // Before the two executables are copied, the folder is rejected and no custom path
                // is saved; after copying, the same save is kept.
                form.useCustomBox.Checked = true;
                form.pythonPathBox.Text = custom;
                form.saveButton.PerformClick();
                Assert.StartsWith("python.exe and pythonw.exe are not both in", form.pythonLabel.Text);
                Assert.Null(Settings.getCustomPath());

                File.Copy(AddIn.Python + "python.exe", custom + "/python.exe");
                File.Copy(AddIn.Python + "pythonw.exe", custom + "/pythonw.exe");
                form.saveButton.PerformClick();
                Assert.Equal(custom, Settings.getCustomPath());
                form.Dispose();
            }
            // A new add-in reads the saved folder and uses its python.exe.
            using (var addIn = new AddIn())
                Assert.Equal(custom + @"\python.exe", Settings.ISPYTHONEXEC);
            Settings.SaveCustomPath(custom, false);
        }

        [Fact]
        public void TheInstallerRegistersWithItsIdVersionAndThePreviousVersion()
        {
            AddIn.Install();
            Directory.Delete(AddIn.Python + "Lib", true);
            using (var server = new UpdateServer("209912310000"))
            {
                // The installation runs on a thread of its own and is joined before the server's
                // output is checked.
                var install = new Thread(new Progress().installation);
                install.Start();
                install.Join();
                string id = (string)Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AlveNo").GetValue("id");
                string version = State.GetVersionNumber();
                Assert.True(server.Printed("/register?id=" + id + "&win="));
                // AddIn.Install ran first, so the query reports the current version as both
                // version and prev.
                Assert.True(server.Printed("&version=" + version + "&prev=" + version));
            }
        }
    }
}
