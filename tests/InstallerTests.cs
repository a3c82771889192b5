/*
 * Drives the installer end to end: from the intro window, from a message loop run as the program
 * runs it, and twice in a row. It also checks the progress scaling and the resource-folder
 * mapping. Each test instance gets a fresh temp root whose python27 folder is registered as the
 * machine's Python 2.7 install path, and the user's AlveNo key is cleared. Line counts of the
 * setup and install logs are taken before and compared after, because both files outlive a single
 * run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using JalleRa;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Installs into a fresh folder, with Python 2.7 registered machine-wide at a folder of its
    /// own, as the README's setup step does.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// A GUID per instance, since xUnit builds a new instance for every test.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "alveno-install-" + Guid.NewGuid().ToString("N"));
        readonly string python;

        public InstallerTests()
        {
            python = root + "/python27/";
            Directory.CreateDirectory(python);
            State.evreRelRoot = root + @"\AlveNo\";
            // Passing false makes the delete a no-op when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\AlveNo", false);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Python\PythonCore\2.7\InstallPath").SetValue("", python);
        }

        public void Dispose()
        {
            // Removes the install and the python27 folder together.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// setup.exe appends to this file beside itself, so this is where it writes when run from
        /// the temp folder.
        /// </summary>
        static readonly string setupLog = Path.Combine(Path.GetTempPath(), "setup-standin.log");

        /// <summary>
        /// A missing file counts as zero, so the before-counts work on a first run.
        /// </summary>
        static int LinesWith(string file, string text)
        {
            return File.Exists(file) ? File.ReadAllLines(file).Count(l => l.Contains(text)) : 0;
        }

        [Fact]
        public void InstallFromTheIntroWindowRunsEveryStepToDone()
        {
            int setupRuns = LinesWith(setupLog, "setup.exe");
            // The installer logs this line when it reads back the manifest value that setup.exe
            // writes, which is the temp folder's AlveNo.vsto followed by |vstolocal.
            string manifestReRead = "ismanifest = " + Path.Combine(Path.GetTempPath(), "AlveNo.vsto|vstolocal");
            int manifestsReRead = LinesWith(State.LOGFILE, manifestReRead);
            var intro = new IntroForm();
            intro.Show();
            // Unchecking this box is what the checkUpdates value of 0 below is checked against.
            Ui.Control<CheckBox>(intro).Checked = false;
            Ui.Control<Button>(intro, "Install").PerformClick();

            // Single also asserts that exactly one Progress window is open.
            Form progress = Application.OpenForms.OfType<Progress>().Single();
            Assert.False(intro.Visible);
            // The install goes on after the click, so the test polls until the button reads Done!.
            Ui.WaitFor(() => Ui.Control<Button>(progress).Text == "Done!");

            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AlveNo");
            Assert.Equal(root + @"\AlveNo\", key.GetValue("AlveNoPath"));
            Assert.Equal(0, key.GetValue("checkUpdates"));
            Assert.Equal(State.GetVersionNumber(), key.GetValue("version"));
            Assert.True(Int64.Parse((string)key.GetValue("id")) > 0);
            Assert.Equal(100, Ui.Control<ProgressBar>(progress).Value);
            Assert.True(File.Exists(root + "/AlveNo/examples/_instructions.py"));
            Assert.True(File.Exists(root + "/AlveNo/xlls/AlveNoXll_2010_x64.xll"));
            Assert.True(File.Exists(root + "/AlveNo/AlveNoPython/27/scriptStarter.pyc"));
            Assert.True(File.Exists(root + "/AlveNo/editor/2/idlelib/idle.py"));
            Assert.True(File.Exists(python + "Lib/site-packages/QuantLib/__init__.py"));
            // Exactly one setup.exe run and one manifest re-read belong to this install.
            Assert.Equal(setupRuns + 1, LinesWith(setupLog, "setup.exe"));
            Assert.Equal(manifestsReRead + 1, LinesWith(State.LOGFILE, manifestReRead));
            Assert.Contains("Python already installed; path = " + python, File.ReadAllText(State.LOGFILE));
            RegistryKey prompting = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MICROSOFT\.NETFramework\Security\TrustManager\PromptingLevel");
            Assert.Equal(new object[] { "Enabled", "AuthenticodeRequired", "Disabled" },
                new[] { prompting.GetValue("MyComputer"), prompting.GetValue("Internet"), prompting.GetValue("UntrustedSites") });
            // Disposed so that a later test's OpenForms lookup finds only its own Progress window.
            progress.Dispose();
            intro.Dispose();
        }

        [Fact]
        public void CancelEndsTheProgramWhileTheInstallationRunsToItsEnd()
        {
            // Cancelling the intro must end the loop without writing the AlveNo key.
            RunProgram(intro => Ui.Control<Button>(intro, "Cancel").PerformClick());
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AlveNo"));

            RunProgram(intro =>
            {
                Ui.Control<Button>(intro, "Install").PerformClick();
                Ui.Control<Button>(Application.OpenForms.OfType<Progress>().Single(), "Cancel").PerformClick();
            });
            // Cancel on the progress window ends the loop, yet the install still runs on until
            // QuantLib is copied.
            Ui.WaitFor(() => File.Exists(python + "Lib/site-packages/QuantLib/__init__.py"));
        }

        /// <summary>
        /// Runs the program's message loop on its own thread, as Program.Main does, does what the
        /// user does once the intro window shows, and returns when the loop has ended.
        /// </summary>
        static void RunProgram(Action<Form> user)
        {
            // Application.Run needs a thread of its own for the message loop, as Program.Main
            // gives it.
            var thread = new Thread(() =>
            {
                var intro = new IntroForm();
                // Shown fires once the window is on screen, so the user's clicks reach visible
                // controls.
                intro.Shown += (s, e) => user(intro);
                Application.Run(intro);
            });
            thread.Start();
            // Fails the test if the loop has not ended within 30 seconds.
            Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ASecondInstallKeepsTheIdAndAsksBeforeOverwritingQuantLib()
        {
            // The first install runs on the test thread and writes the id that the second must
            // keep.
            var progress = new Progress();
            progress.installation();
            string id = (string)Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AlveNo").GetValue("id");
            File.Delete(python + "Lib/site-packages/QuantLib/__init__.py");

            var answer = Ui.Answer("No");
            // The second install runs on another thread, so that Ui.Answer can answer its
            // overwrite prompt with No.
            var second = new Thread(progress.installation);
            second.Start();
            second.Join();

            Assert.Contains("overwrite", answer.Result);
            Assert.Equal(id, Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AlveNo").GetValue("id"));
            Assert.Equal(Int64.Parse(id), State.USERID);
            // The deleted file staying absent shows that answering No skipped the QuantLib copy.
            Assert.False(File.Exists(python + "Lib/site-packages/QuantLib/__init__.py"));
        }

        [Fact]
        public void ProgressIsScaledToNinthsOfTheBar()
        {
            var progress = new Progress();
            // The bar counts ninths: 4 gives 4 × 100 / 9 = 44.4, shown as 44, and 9 gives 100.
            progress.setProgressBar(4);
            Assert.Equal(44, Ui.Control<ProgressBar>(progress).Value);
            progress.setProgressBar(9);
            Assert.Equal(100, Ui.Control<ProgressBar>(progress).Value);
        }

        [Fact]
        public void ResourceNamesMapToFoldersUnderTheDestination()
        {
            var progress = new Progress();
            Directory.CreateDirectory(root + "/py/27");
            // AlveNoPython's files land in the destination's 27 folder, made beforehand here,
            // while v3's land directly in the destination.
            progress.copyResDir("AlveNoPython", root + @"\py");
            progress.copyResDir("v3", root + @"\editor\");
            Assert.True(File.Exists(root + "/py/27/iron_udf_server.pyc"));
            Assert.True(File.Exists(root + "/editor/idle.py"));
        }
    }
}
