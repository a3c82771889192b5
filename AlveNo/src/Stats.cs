/*
 * Counts feature use and reports it, with the add-in's build string, to an update server in an
 * endless background loop. It then shows on the ribbon settings button whether the server has a
 * newer build or could not be reached. Counters and the user id are loaded from and saved to the
 * current user's registry. statsRead makes SaveStats wait until ReadStats has run once, so stored
 * counts are not overwritten by the zero defaults. SendUpdates drives everything: it reads stats,
 * pings with up to five tries, compares versions through isNewVersion, saves stats, and redraws
 * the button through changeButton only when STATUS changed.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Text;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using System.Net;

namespace AlveNo
{
    static class Stats
    {
        /// <summary>
        /// Cached by GetVersionNumber; an empty string means the embedded resource has not been
        /// read yet.
        /// </summary>
        static string versionNumber = "";

        /// <summary>
        /// Milliseconds, for Thread.Sleep, so 10 * MINUTE is the 600000 ms wait after a failed
        /// ping.
        /// </summary>
        private static int MINUTE = 60000;
        private static int HOUR = 60 * MINUTE;
        private static int DAY = 24 * HOUR;

        private static String UPDATEURL = "http://status.updates.example/updates?";

        public enum PINGSTATUS
        {
            OK, NEW_VERSION, CONNECTION_PROBLEM
        };

        /// <summary>
        /// Written by SendUpdates on its background loop. It starts as OK, so the button is redrawn
        /// only once a ping produces a different status.
        /// </summary>
        public static PINGSTATUS STATUS = PINGSTATUS.OK;
        private static String serverVersion = "";

        /// <summary>
        /// Loaded by SendUpdates before its loop starts, so a changeButton call made earlier would
        /// assign null images.
        /// </summary>
        public static System.Drawing.Bitmap buttonOk = null;
        public static System.Drawing.Bitmap buttonExcl = null;
        public static System.Drawing.Bitmap buttonArrow = null;
        /// <summary>
        /// The ribbon's thread, set at start-up: the button is changed there, not on the ping
        /// thread.
        /// </summary>
        public static SynchronizationContext ribbonThread;

        // Variables to be obtained from registry
        static string userid = "";
        static int checkForUpdates = 1;
        /// <summary>
        /// Usage counters, each sent as its own query parameter and written back to the registry as
        /// a DWORD by SaveStats.
        /// </summary>
        public static int hitsEditor = 0;
        public static int hitsShell = 0;
        public static int hitsImport = 0;
        public static int hitsRemove = 0;
        public static int hitsRun = 0;
        public static int hitsStop = 0;
        public static int hitsDocs = 0;
        public static int hitsLive = 0;
        /// <summary>
        /// Set to 1 when a registry read or write throws; while it is 1, SendUpdates calls
        /// ReadStats again at the start of every cycle, and a full read sets it back to 0.
        /// </summary>
        private static int errors = 0;
        /// <summary>
        /// Becomes 1 on the first ReadStats, and SaveStats does nothing until then.
        /// </summary>
        private static int statsRead = 0;

        /// <summary>
        /// Reads the version once from an embedded resource and caches it; later calls return the
        /// cached string.
        /// </summary>
        public static string GetVersionNumber()
        {
            if (versionNumber.Length > 0)
            {
                return versionNumber;
            }

            Stream fs = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("EvreRel.Resources.last_build_date.xml");
            byte[] arr = new byte[100];
            fs.Read(arr, 0, (int) fs.Length);
            // Only the first 12 bytes are decoded, which matches the 12-character minimum
            // isNewVersion requires of both strings.
            versionNumber = Encoding.UTF8.GetString(arr, 0, 12);
            return versionNumber;
        }

        /// <summary>
        /// Never returns, so it has to run on its own thread; each cycle pings the server, saves
        /// the counters and then waits 5 seconds.
        /// </summary>
        public static void SendUpdates()
        {
            buttonOk = global::EvreRel.Properties.Resources.settings;
            buttonExcl = global::EvreRel.Properties.Resources.settings_exclamation;
            buttonArrow = global::EvreRel.Properties.Resources.settings_arrow;

            while (true)
            {
                // Only read stats the first time, otherwise this is corrupting the counting
                if (statsRead == 0 || errors == 1)
                {
                    ReadStats();                
                }
            
                // First, try to notify the server
                bool success = false;

                // tries is reset to 0 after a success and then incremented to 1, so it reaches 5
                // only after five failures in a row.
                int tries = 0;

                WebRequest request = null;
                WebResponse response = null;
                

                PINGSTATUS oldStatus = STATUS;

                while (!success && tries < 5)
                {

                    try
                    {
                        // The counters are sent as running totals kept in the registry, not as
                        // changes since the last ping.
                        string url = UPDATEURL + "id=" + userid + "&version=" + versionNumber + "&she=" + hitsEditor + "&shs=" + hitsShell + "&shi=" + hitsImport + "&shr=" + hitsRemove + "&shu=" + hitsRun + "&sht=" + hitsStop + "&shd=" + hitsDocs + "&shl=" + hitsLive;

                        request = WebRequest.Create(url);
                        request.Method = "GET";
                        // Timeout in milliseconds for GetResponse.
                        request.Timeout = 8000;

                        // Credentials: system credentials of the user running the application
                        request.Credentials = CredentialCache.DefaultCredentials;

                        // Get the response
                        response = request.GetResponse();

                        Stream data = response.GetResponseStream();
                        StreamReader sr = new StreamReader(data);
                        // Only the first line of the body is taken as the server version; an empty
                        // body yields null, which isNewVersion treats as not newer.
                        serverVersion = sr.ReadLine();
                        response.Close();

                        success = true;
                        tries = 0;
                        if (isNewVersion(serverVersion, versionNumber))
                        {
                            STATUS = PINGSTATUS.NEW_VERSION;
                        }
                        else
                        {
                            STATUS = PINGSTATUS.OK;
                        }                        
                    }
                    catch (Exception e)
                    {
                        if (response != null)
                        {
                            response.Close();
                        }
                        // Try again in 10 minutes
                        System.Threading.Thread.Sleep(10 * MINUTE);
                    }

                    tries++;
                }

                // Reached only when all five attempts threw; with a 10-minute sleep after each,
                // including the fifth, that is about 50 minutes after the cycle began.
                if (tries >= 5)
                {
                    STATUS = PINGSTATUS.CONNECTION_PROBLEM;
                }

                // Runs after every ping whether it succeeded or not, so counters reach the
                // registry even while offline.
                SaveStats();

                // Comparing with the status saved before this cycle's tries keeps the ribbon
                // untouched when nothing changed.
                if (oldStatus != STATUS)
                {
                    ribbonThread.Post(status => changeButton((PINGSTATUS)status), STATUS);
                }

                // After a successful ping the next one follows 5 seconds later.
                System.Threading.Thread.Sleep(5000);
                
            }
            
        }

        /// <summary>
        /// Also fills versionNumber, so the URL built afterwards carries the version. A missing
        /// subkey, or a value that fails the int cast, lands in the catch and sets errors, and
        /// values read before the failure are kept.
        /// </summary>
        private static void ReadStats()
        {
            statsRead = 1;
            GetVersionNumber();

            // First read stats from the registry
            RegistryKey subkey = null;
            try
            {
                RegistryKey key = Registry.CurrentUser;
                subkey = key.OpenSubKey("SOFTWARE\\AlveNo\\", false);
                if (subkey == null)
                {
                    throw new Exception();
                }

                // GetValue returns the supplied default for an absent value, so a missing counter
                // starts at 0 and a missing id becomes "0".
                checkForUpdates = (int) subkey.GetValue("checkUpdates", 0);
                userid = (string)subkey.GetValue("id", "0");
                hitsEditor = (int) subkey.GetValue("she", 0);
                hitsShell = (int)subkey.GetValue("shs", 0);
                hitsImport = (int)subkey.GetValue("shi", 0);
                hitsRemove = (int)subkey.GetValue("shr", 0);
                hitsRun = (int)subkey.GetValue("shu", 0);
                hitsStop = (int)subkey.GetValue("sht", 0);
                hitsDocs = (int)subkey.GetValue("shd", 0);
                hitsLive = (int)subkey.GetValue("shl", 0);
                subkey.Close();
                // Read in full, so later cycles keep counting from these values.
                errors = 0;
            }
            catch (Exception e)
            {
                errors = 1;
                if (subkey != null) subkey.Close();
            }
        }

        /// <summary>
        /// Writes each counter as a DWORD under the subkey ReadStats uses, opened writable. If the
        /// subkey is absent, OpenSubKey returns null, the first SetValue throws, and errors is set
        /// so the next cycle re-reads.
        /// </summary>
        public static void SaveStats()
        {
            // Without this guard the zero defaults would replace stored counts before they were
            // ever loaded.
            if (statsRead == 0)
            {                
                return;
            }

            try
            {
                RegistryKey key = Registry.CurrentUser;
                RegistryKey subkey = key.OpenSubKey("SOFTWARE\\AlveNo\\", true);
                subkey.SetValue("she", hitsEditor, RegistryValueKind.DWord);
                subkey.SetValue("shs", hitsShell, RegistryValueKind.DWord);
                subkey.SetValue("shi", hitsImport, RegistryValueKind.DWord);
                subkey.SetValue("shr", hitsRemove, RegistryValueKind.DWord);
                subkey.SetValue("shu", hitsRun, RegistryValueKind.DWord);
                subkey.SetValue("sht", hitsStop, RegistryValueKind.DWord);
                subkey.SetValue("shd", hitsDocs, RegistryValueKind.DWord);
                subkey.SetValue("shl", hitsLive, RegistryValueKind.DWord);
                subkey.Close();
            }
            catch (Exception e)
            {
                errors = 1;
            }
            

        }


        /// <summary>
        /// Sends the same report as SendUpdates in a single attempt with a 5-second timeout. It
        /// returns the first response line, or an empty string when the request fails, and does not
        /// change STATUS or the button.
        /// </summary>
        public static string ReadServerVersion()
        {
            string serverVersion = "";

            WebRequest request = null;
            WebResponse response = null;

            // First, try to notify the server            
            try
            {
                string url = UPDATEURL + "id=" + userid + "&version=" + versionNumber + "&she=" + hitsEditor + "&shs=" + hitsShell + "&shi=" + hitsImport + "&shr=" + hitsRemove + "&shu=" + hitsRun + "&sht=" + hitsStop + "&shd=" + hitsDocs + "&shl=" + hitsLive;

                request = WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 5000;

                // Credentials: system credentials of the user running the application
                request.Credentials = CredentialCache.DefaultCredentials;

                // Get the response
                response = request.GetResponse();

                Stream data = response.GetResponseStream();
                StreamReader sr = new StreamReader(data);
                serverVersion = sr.ReadLine();
                response.Close();


            }
            catch (Exception e)
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return serverVersion;
        }

        /// <summary>
        /// Reads characters 0-3, 4-5 and 6-7 of each string as year, month and day, and returns
        /// true only if the new date is later. For example, "20150310..." against "20150228..." has
        /// equal years and month 3 &gt; 2, so the result is true; equal dates give false.
        /// </summary>
        private static bool isNewVersion(string newVersion, string oldVersion)
        {
            bool answer = false;
            // Null or strings shorter than 12 characters count as not newer, so an empty or failed
            // server reply never signals an update.
            if (newVersion == null || newVersion.Length < 12)
            {
                return false;
            }
            if (oldVersion == null || oldVersion.Length < 12)
            {
                return false;
            }
            int newYear = 0;
            int oldYear = 0;
            int newMonth = 0;
            int oldMonth = 0;
            int newDay = 0;
            int oldDay = 0;

            string newYearS = newVersion.Substring(0, 4);
            string oldYearS = oldVersion.Substring(0, 4);
            string newMonthS = newVersion.Substring(4, 2);
            string oldMonthS = oldVersion.Substring(4, 2);
            string newDayS = newVersion.Substring(6, 2);
            string oldDayS = oldVersion.Substring(6, 2);
            // A parse failure leaves that field and every later one at 0, and the comparison below
            // still runs on those zeros.
            try
            {
                newYear = Int32.Parse(newYearS);
                oldYear = Int32.Parse(oldYearS);
                newMonth = Int32.Parse(newMonthS);
                oldMonth = Int32.Parse(oldMonthS);
                newDay = Int32.Parse(newDayS);
                oldDay = Int32.Parse(oldDayS);

            }
            catch (Exception exc)
            {
            }
            // The three checks are not exclusive, but each can only set answer to true, so
            // together they compare by year, then month, then day.
            if (newYear > oldYear)
            {
                answer = true;
            }
            if (newYear == oldYear && newMonth > oldMonth)
            {
                answer = true;
            }
            if (newYear == oldYear && newMonth == oldMonth && newDay > oldDay)
            {
                answer = true;
            }

            return answer;

        }

          


        /// <summary>
        /// Sets the settings button image for the given status; OK clears ScreenTip and SuperTip
        /// while the other two set SuperTip. SendUpdates posts it to the ribbon's thread.
        /// </summary>
        public static void changeButton(PINGSTATUS s)
        {
            if (s == PINGSTATUS.OK)
            {
                Globals.Ribbons.Ribbon1.buttonSettings.Image = buttonOk;
                Globals.Ribbons.Ribbon1.buttonSettings.ScreenTip = "";
                Globals.Ribbons.Ribbon1.buttonSettings.SuperTip = "";
            }
            else if (s == PINGSTATUS.CONNECTION_PROBLEM)
            {
                Globals.Ribbons.Ribbon1.buttonSettings.Image = buttonExcl;
                Globals.Ribbons.Ribbon1.buttonSettings.SuperTip = "Couldn't check for new updates. Please check your internet connection";
            }
            else if (s == PINGSTATUS.NEW_VERSION)
            {
                Globals.Ribbons.Ribbon1.buttonSettings.Image = buttonArrow;
                Globals.Ribbons.Ribbon1.buttonSettings.SuperTip = "A new version of AlveNo is available. Click to update";
            }
        }



    }
}
