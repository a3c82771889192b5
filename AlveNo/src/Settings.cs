/*
 * Resolves at startup the file paths and Python version that the add-in uses to launch scripts,
 * the editor and the Excel add-in library, and stores them in shared static fields. initPaths
 * drives everything. It reads the install root and user id from the current user's registry key,
 * looks up a Python 2.7 install in the registry, and lets a saved custom interpreter folder
 * override it when both executables exist there. It then runs that interpreter to learn its
 * version. Every derived path is built from those results, so initPaths must run before anything
 * reads the fields. SaveCustomPath and getCustomPath write and read the custom-interpreter choice
 * under the same registry key.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Forms;
using System.IO;

namespace AlveNo
{
    public static class Settings
    {
        /// <summary>
        /// File system path to EvreRelRoot
        /// By default the installation folder
        /// </summary>
        public static string ISROOT = "";

        /// <summary>
        /// File system path to python.
        /// </summary>
        public static string ISPYTHON = "";
        public static string ISPYTHONEXEC = "";    // full path to the 'python.exe'
        public static string ISPYTHONEXECW = "";   // full path to the 'pythonw.exe
        /// <summary>
        /// Derived from ISROOT in initPaths and ending in a backslash, so file names can be
        /// appended directly. ISSCRIPTS also gets a subfolder named after PYTHONVERSION.
        /// </summary>
        public static string ISEXAMPLES = "";
        public static string ISSCRIPTS = "";
        /// <summary>
        /// Filled from the registry value "id" as a side effect of findEvreRelRoot.
        /// </summary>
        public static string ISUSERID = "";
        public static string ISXLLPATH = "";
        public static string ISUDFSERVERPATH = "";
        public static string ISEDITORPATH = "";
        /// <summary>
        /// Keeps the registry-found folder even when a valid custom folder replaces ISPYTHON.
        /// </summary>
        public static string DEFAULTPYTHON = "";
        /// <summary>
        /// Set true by initPaths only after a saved custom folder passes isValidPythonPath, or by
        /// SaveCustomPath. CUSTOMPATH then holds that folder, with a trailing backslash when set by
        /// initPaths and exactly as given when set by SaveCustomPath.
        /// </summary>
        public static bool USECUSTOM = false;
        public static string CUSTOMPATH = "C:\\";
        /// <summary>
        /// Two digits, major then minor, such as "27". The value stays "27" unless getPythonVersion
        /// reads one of its accepted values.
        /// </summary>
        public static string PYTHONVERSION = "27";
        /// <summary>
        /// True when the add-in runs in a 64-bit process (pointer size 8), which selects the x64
        /// XLL.
        /// </summary>
        public static bool is64bit = false;


        /// <summary>
        /// Sets a bunch of paths, such as ISPYTHON, ISSCRIPT, etc.
        /// </summary>
        public static void initPaths()
        {
            try
            {
                // Any exception from the registry reads lands in the catch below, for example when
                // the add-in's current-user key is absent. The catch returns before the executable
                // and derived paths are set, so they stay empty.
                ISROOT = findEvreRelRoot();
                ISPYTHON = findPython27Root();
                DEFAULTPYTHON = ISPYTHON;
                // check to see if theres a custom path to be used
                string customPath = getCustomPath();
                if (customPath != null)
                {
                    if (isValidPythonPath(customPath))
                    {
                        USECUSTOM = true;
                        // The saved value has no trailing separator, so one is added here to match
                        // how ISPYTHONEXEC is built below.
                        CUSTOMPATH = customPath + "\\";
                        ISPYTHON = CUSTOMPATH;
                    }
                }
            }
            catch
            {
                MessageBox.Show("Failed to initialize AlveNo");
                return;
            }
            // The file names are appended directly, so ISPYTHON must already end in a separator.
            ISPYTHONEXEC  = ISPYTHON + "python.exe";
            ISPYTHONEXECW = ISPYTHON + "pythonw.exe";
            // Set the python version #
            getPythonVersion();

            ISEXAMPLES = ISROOT + "examples\\";
            ISSCRIPTS = ISROOT + "AlveNoPython\\";
            ISSCRIPTS = ISSCRIPTS + PYTHONVERSION + "\\";

            // TryParse overwrites the default. "14.0" parses to 14 and selects a 2010 XLL, while
            // "12.0" parses to 12 and selects the 2007 one, in any culture. If parsing fails,
            // success is false and only bitness decides.
            float excelVersion = 14;
            bool success = float.TryParse(Globals.EvreRelMain.Application.Version, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out excelVersion);

            // IntPtr.Size reflects the bitness of the Excel process hosting the add-in, not of
            // Windows itself.
            if (IntPtr.Size == 4)
            {
                is64bit = false;
            }
            else
            {
                is64bit = true;
            }

            //for excel version less than 2010(14.0) use the 2007 xll
            if (success && excelVersion < 14)
            {
                ISXLLPATH = ISROOT + "xlls\\AlveNoXll_2007_x86.xll";
            }
            else if (is64bit)
            {
                ISXLLPATH = ISROOT + "xlls\\AlveNoXll_2010_x64.xll";
            }
            else
            {
                ISXLLPATH = ISROOT + "xlls\\AlveNoXll_2010_x86.xll";
            }
            ISUDFSERVERPATH = ISSCRIPTS + "\\iron_udf_server.pyc";

            // Quoted so that a root containing spaces stays one argument. Only the major digit
            // picks the editor folder, so "27" uses editor\2. The trailing space separates this
            // from the arguments the ribbon appends.
            ISEDITORPATH = "\"" + ISROOT + "\\editor\\" + (PYTHONVERSION[0]).ToString() + "\\idlelib\\idle.py\" ";
            

        }


        /// <summary>
        /// Runs python with --version to find the version in use
        /// </summary>
        private static void getPythonVersion()
        {
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo = new System.Diagnostics.ProcessStartInfo(Settings.ISPYTHONEXEC, " --version");
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            // Without an interpreter (no Python 2.7 registered and no custom folder) the default
            // version stays.
            try
            {
                proc.Start();
            }
            catch (Exception)
            {
                return;
            }
            // Reads only the first line of standard error, where Python 2 prints its version
            // banner. If nothing arrives there, output is null and the default version stays.
            string output = proc.StandardError.ReadLine();
            proc.Close();
            if (output == null)
                return;
            int len = output.Length;
            if (len < 10)
                return;
            // Takes the characters at positions 7 and 9: for "Python 2.7.3" these are '2' and '7',
            // giving "27". Any result outside the listed values leaves PYTHONVERSION unchanged.
            string verStr = output.Substring(7, 1) + output.Substring(9,1);
            if(verStr != "26" && verStr != "27" && verStr != "30" && verStr != "31" && verStr != "32" && verStr != "33")
                return;

            PYTHONVERSION = verStr;
        }

        /// <summary>
        /// Using queries through the registry to get the paths
        /// </summary>
        /// <returns>The extracted path of AlveNo</returns>
        public static string findEvreRelRoot()
        {
            string userAlveNoPath = "";
            // If the key is absent, OpenSubKey returns null and the next line throws. initPaths
            // catches that exception.
            RegistryKey userRoot = Registry.CurrentUser.OpenSubKey("Software\\AlveNo");
            userAlveNoPath = (String)userRoot.GetValue("AlveNoPath");
            ISUSERID = (String)userRoot.GetValue("id");
            userRoot.Close();

            return userAlveNoPath;
        }

        /// <summary>
        /// Using queries through the registry to get the paths
        /// </summary>
        /// <returns>The extracted path of python 27</returns>
        public static string findPython27Root()
        {
            RegistryKey root;
            string pythonPath = "";

            // Checks the machine key and then the user key for 2.7. Only if both are absent does
            // it check the Wow6432Node machine key and then the user key. The first key found
            // wins, and its default value is the install folder; with none found the result is
            // empty.
            try
            {
                root = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Python\\PythonCore\\2.7\\InstallPath");
                if (root != null)
                {
                    pythonPath = (String)root.GetValue("");
                }
                else // if were not running a admin try the CurrentUser root
                {
                    root = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Python\\PythonCore\\2.7\\InstallPath");
                    if (root != null)
                    {
                        pythonPath = (String)root.GetValue("");
                    }
                }

                //64-bit alternative
                // 64bit versions of python store installation root in Wow6432Node. 
                if (root == null)
                {
                    root = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\Python\\PythonCore\\2.7\\InstallPath");
                    if (root != null)
                    {
                        pythonPath = (String)root.GetValue("");
                    }
                    else // if were not running a admin try the CurrentUser root
                    {
                        root = Registry.CurrentUser.OpenSubKey("Software\\Wow6432Node\\Python\\PythonCore\\2.7\\InstallPath");
                        if (root != null)
                        {
                            pythonPath = (String)root.GetValue("");
                        }
                    }
                }
                if (root != null)
                    root.Close();

            }
            catch (Exception e)
            {
                pythonPath = "";
                MessageBox.Show("Failed to read path from the registry: " + e.ToString());
            }
            return pythonPath;
        }


        /// <summary>
        /// Writes both values to the current user's key and mirrors them in USECUSTOM and
        /// CUSTOMPATH. Returns false for a null path or any registry failure, including an absent
        /// key. ISPYTHON is not touched, so the interpreter in use changes only when initPaths next
        /// runs.
        /// </summary>
        public static bool SaveCustomPath(string path, bool useCustom)
        {
            if (path == null)
                return false;

            bool success = false;
            try
            {
                RegistryKey userRoot = Registry.CurrentUser.OpenSubKey("Software\\AlveNo", true);
                userRoot.SetValue("customPython", path, RegistryValueKind.String);
                // A bool stored as a DWord becomes 1 or 0, which is the value getCustomPath
                // compares against.
                userRoot.SetValue("useCustom", useCustom, RegistryValueKind.DWord);
                userRoot.Close();
                USECUSTOM = useCustom;
                CUSTOMPATH = path;
                success = true;
            }
            catch (Exception e)
            {
                success = false;
            }

            return success;
        }

        public static string getCustomPath()
        {
            string customPath = null;
            RegistryKey userRoot = null;
            try
            {
                userRoot = Registry.CurrentUser.OpenSubKey("Software\\AlveNo");
                // An absent useCustom value defaults to 0, so no path is returned. An absent key
                // throws inside the try and also yields null.
                int val = (int)userRoot.GetValue("useCustom", 0);
                if (val == 1)
                {
                    customPath = (String)userRoot.GetValue("customPython", null);
                }
                userRoot.Close();
            }
            catch (Exception e)
            {
                if(userRoot != null)
                    userRoot.Close();
            }

            return customPath;
        }

        public static bool isValidPythonPath(string path)
        {

            bool valid = false;
            // Expects a folder with no trailing separator. Both python.exe and pythonw.exe must
            // exist, since initPaths derives paths for both.
            string pythonExePath = path + "\\python.exe";
            string pythonwExePath = path + "\\pythonw.exe";
            if (File.Exists(pythonExePath) && 
                File.Exists(pythonwExePath))
            {
                valid = true;
            }

            return valid;
        }


    }
}
