/*
 * The installer's state, shared by the forms and the installation thread: the install folder,
 * the automatic-update choice, the user id, the version being installed and the one it replaces,
 * and the log every step writes to.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace JalleRa
{
    public static class State
    {
        /// <summary>
        /// The install folder. It ends in a backslash because the add-in appends names straight to
        /// the AlveNoPath value written from it.
        /// </summary>
        public static string evreRelRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\AlveNo\";

        /// <summary>
        /// 1 when the add-in checks for updates, 0 when not; chosen on the intro window.
        /// </summary>
        public static int checkUpdates = 1;

        /// <summary>
        /// Set by createRegistryEntry (passed out to Int64.TryParse) and sent by sendUserId.
        /// </summary>
        public static Int64 USERID = 0;

        /// <summary>
        /// Registration address on the update host; the query follows the question mark.
        /// </summary>
        public static string REQURL = "http://status.updates.example/register?";

        public static bool is64BitWindows = false;

        public static string LOGFILE = Path.GetTempPath() + @"\AlveNoInstall.log";

        private static string previousVersion = "";
        private static string versionNumber = "";
        private static object logLock = new object();

        public static void initBits()
        {
            is64BitWindows = Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Appends one time-stamped line to the log file and echoes it to the console.
        /// </summary>
        public static void LOG(string msg)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg;
            lock (logLock)
            {
                Console.WriteLine(line);
                try
                {
                    File.AppendAllText(LOGFILE, line + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Remembers the version already installed for this user, read before the installation
        /// writes its own.
        /// </summary>
        public static void ComputePreviousVersion()
        {
            previousVersion = "";
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\AlveNo");
                if (key != null)
                {
                    previousVersion = (string)key.GetValue("version", "");
                    key.Close();
                }
            }
            catch (Exception e)
            {
                LOG("previous version: " + e.ToString());
            }
        }

        public static string GetPreviousVersion()
        {
            return previousVersion;
        }

        /// <summary>
        /// The build string, the first 12 characters of the embedded last_build_date.xml: the same
        /// file the add-in reads its version from.
        /// </summary>
        public static string GetVersionNumber()
        {
            if (versionNumber.Length > 0)
                return versionNumber;

            Stream fs = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalleRa.Resources.last_build_date.xml");
            byte[] arr = new byte[100];
            fs.Read(arr, 0, (int)fs.Length);
            fs.Close();
            versionNumber = Encoding.UTF8.GetString(arr, 0, 12);
            return versionNumber;
        }
    }
}
