/*
 * Runs an Excel add-in installation on a worker thread behind a small progress window. It writes
 * per-user registry settings, unpacks embedded resources into the install root, runs bundled
 * installers from the temp folder, sends machine details to a URL, and copies the add-in settings
 * into every hive under HKEY_USERS. Loading the form starts installation, which calls the steps in
 * a fixed order and moves the bar in ninths, with setProgressBar and setDone marshalling UI
 * updates back through BeginInvoke. Shared values such as the install root, user id and update
 * flag live in static State members, and closing the window ends the message loop.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;


using System.Threading;

using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security;

namespace JalleRa
{
    public partial class Progress : Form
    {
        public Progress()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The steps run on a new thread so the window keeps painting while installers run. A new
        /// Thread is a foreground thread by default, so the process keeps running until
        /// installation returns, even after the window has closed.
        /// </summary>
        private void Progress_Load(object sender, EventArgs e)
        {
            new Thread(this.installation).Start();
            }

        public void beginInstallation()
        {

        }

        /// <summary>
        /// Callable from any thread. part counts finished steps, from 1 to 9.
        /// </summary>
        public void setProgressBar(int part)
        {
            //9 parts in total
            // Once the window is closed there is no handle to invoke on (Mono still reports
            // InvokeRequired then); the value is set directly inside the try below.
            if (this.InvokeRequired && this.IsHandleCreated)
            {
                // BeginInvoke queues the call on the UI thread and returns at once, so the worker
                // never waits on the window.
                this.BeginInvoke((MethodInvoker)delegate { setProgressBar(part); });
                return;
            }

            try
            {
                // Maximum is not set in the designer, so it keeps the default of 100. With part 4
                // the value is 4 * 100 / 9 = 44 after integer division, and part 9 gives exactly
                // 100. Any exception from setting the value is logged, and the installation goes
                // on.
                this.progressBar1.Value = part * this.progressBar1.Maximum / 9;
            }
            catch (Exception ex)
            {
                State.LOG(ex.ToString());
            }
        }

        /// <summary>
        /// Marks the end of the run by relabelling the Cancel button. It uses the same marshalling
        /// rule as setProgressBar.
        /// </summary>
        public void setDone()
        {
            if (this.InvokeRequired && this.IsHandleCreated)
            {
                this.BeginInvoke((MethodInvoker)delegate { setDone(); });
                return;
            }

            this.button1.Text = "Done!";
        }

        /// <summary>
        /// The order matters. createRegistryEntry sets State.USERID before sendUserId reports it.
        /// installPython runs before installQuantLib looks for the Python folder. installEvreRel
        /// runs before createRegistryForAll, which copies the Office add-in key that exists in HKCU
        /// after that step. Most steps catch and log their own exceptions, so a failed step usually
        /// does not stop the later ones.
        /// </summary>
        public void installation()
        {

            // Runs before every other step, since the later steps read State.
            State.initBits();

            State.LOG("Started");

            createRegistryEntry();

            setProgressBar(1);

            copyISFiles();

            setProgressBar(2);

            copyEditor();

            setProgressBar(3);


            installPython();

            setProgressBar(4);

            sendUserId();

            setProgressBar(5);

            installNet35ForXp();

            setProgressBar(6);

            installVCRedist();

            setProgressBar(7);

            installEvreRel();

            setProgressBar(8);


            createRegistryForAll();

            // No progress call comes between createRegistryForAll and this step, so bar step 9
            // covers both.
            installQuantLib();

            setProgressBar(9);

            setDone();

        }

        /// <summary>
        /// Writes the current user's AlveNo key: install path, update flag, version, load behaviour
        /// and a persistent id. It also sets the Excel add-in load behaviour if that key already
        /// exists. Every failure is caught and logged.
        /// </summary>
        private void createRegistryEntry()
        {
            State.ComputePreviousVersion();

            try
            {
                //create the keys
                RegistryKey hkcu = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\AlveNo");
                hkcu.SetValue("AlveNoPath", State.evreRelRoot);
                hkcu.SetValue("checkUpdates", State.checkUpdates, RegistryValueKind.DWord);
                hkcu.SetValue("version", State.GetVersionNumber(), RegistryValueKind.String);
                hkcu.SetValue("LoadBehavior", 3);//auto load on first run when prompted

                // An existing id is kept, so a reinstall reports the same user id as before.
                if (hkcu.GetValue("id") == null)
                {
                    Random r = new Random();
                    // Both Next() values are non-negative and below 2^31. Shifting the second one
                    // left by 32 bits puts it above the first, so the bits do not overlap and the
                    // sum stays positive. For example, 5 and 2 give 2 * 4294967296 + 5 =
                    // 8589934597.
                    State.USERID = r.Next() + (((Int64)r.Next()) << 32);

                    hkcu.SetValue("id", State.USERID.ToString());
                }
                else
                {
                    string sid = (string)hkcu.GetValue("id");
                    try
                    {
                        // If the stored string does not parse, TryParse sets USERID to 0.
                        Int64.TryParse(sid, out State.USERID);
                    }
                    catch (Exception)
                    {
                        State.USERID = 0;
                    }

                }
                hkcu.Close();

                // When the EvreRel add-in key is missing, OpenSubKey returns null, and SetValue
                // then throws. The catch handles that, and hkcu is null at that point, hence the
                // null check.
                try
                {
                    //set the loadbehavior for the current user
                    hkcu = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins\EvreRel", true);
                    hkcu.SetValue("LoadBehavior", 2);//load on next excel start
                    hkcu.Close();
                }
                catch (Exception)
                {
                    if (hkcu != null) hkcu.Close();
                }
            }
            catch (Exception ex)
            {
                State.LOG("registry keys: " + ex.ToString());
            }
        }

        /// <summary>
        /// Copies every value of source into target with its original kind. It then recurses only
        /// into subkeys that target does not already have. A subkey that already exists in target
        /// is skipped as a whole, not merged. At the end it closes both keys, so callers must not
        /// use them afterwards.
        /// </summary>
        private void copyRegRecursively(RegistryKey source, RegistryKey target)
        {
            if (source == null || target == null) return;

            try
            {
                string[] names = source.GetValueNames();
                foreach (string n in names)
                {
                    object val = source.GetValue(n);
                    RegistryValueKind kind = source.GetValueKind(n);
                    // Passing the value kind keeps DWORDs, expandable strings and other types as
                    // they were, instead of letting SetValue infer a kind.
                    target.SetValue(n, val, kind);
                }
                target.Flush();

                string[] subkeys = source.GetSubKeyNames();
                foreach (string subkey in subkeys)
                {
                    RegistryKey existing = target.OpenSubKey(subkey);
                    if (existing == null)
                    {
                        RegistryKey newsub = target.CreateSubKey(subkey);
                        newsub.Flush();
                        // The subkey opened from source here is closed by the recursive call
                        // itself.
                        copyRegRecursively(source.OpenSubKey(subkey), newsub);
                        newsub.Close();
                    }
                    else existing.Close();

                }
                target.Close();
                source.Close();
            }
            catch (Exception ex)
            {
                State.LOG("failed to rec copy: " + ex.ToString());
            }
        }

        /// <summary>
        /// Finds the Python 2.7 core key and copies it into targetUser. It looks in HKLM, then
        /// HKCU, then the Wow6432Node branch of HKLM, then that of HKCU. If none is found, nothing
        /// is written and the miss is logged.
        /// </summary>
        private void copyPythonDir(RegistryKey targetUser)
        {
            RegistryKey source = null;

            //read from local machine. copy python from admin mode or WOW
            try
            {
                source = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Python\PythonCore\2.7\");
                //if not found, search in current user
                if (source == null)
                    source = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Python\PythonCore\2.7\");

                if (source == null)
                {//64 bit glitch
                    source = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Python\PythonCore\2.7\");
                    if (source == null)
                        source = Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\Python\PythonCore\2.7\");
                }
            }
            catch (Exception e)
            {
                State.LOG("copyPythonDir: " + e.ToString());
            }

            if (source != null)
            {
                try
                {
                    // CreateSubKey opens the key if it already exists. So the copy overwrites
                    // values but only adds subkeys that are absent.
                    RegistryKey target = targetUser.CreateSubKey(@"Software\Python\PythonCore\2.7\");
                    target.Flush();

                    copyRegRecursively(source, target);
                }
                catch (Exception e)
                {
                    State.LOG("rec copy: " + e.ToString());
                }
            }
            else
            {
                State.LOG("failed to copyPythonDir; null");
            }
        }

        /// <summary>
        /// Spreads the add-in settings to every user. It reads the Office add-in entry and the
        /// AlveNo id and path from the current user, then writes them, plus State's update flag and
        /// version, into each hive under HKEY_USERS together with a copy of the Python registry
        /// data. Each user is handled in its own try, so one failing hive does not stop the rest.
        /// </summary>
        private void createRegistryForAll()
        {
            string oneDesc = "";
            string oneFrn = "";
            // The load behaviour is fixed at 3 and never read back from the registry.
            int oneLoadBehaviour = 3;
            string oneManifest = "";
            string oneId = "";
            string onePath = "";

            // read the values from the current user key.
            try
            {
                // If the key is missing, ext is null and the next line throws. The catch leaves
                // the empty defaults, and those empty strings are what gets written to every user.
                RegistryKey ext = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins\AlveNo.AlveNo", false);

                oneDesc = (string)ext.GetValue("Description");
                oneFrn = (string)ext.GetValue("FriendlyName");
                oneManifest = (string)ext.GetValue("Manifest");

                ext.Close();
            }
            catch (Exception e)
            {
                State.LOG("Failed to re-read office key: " + e.ToString());
            }

            try
            {
                RegistryKey id = Registry.CurrentUser.OpenSubKey(@"Software\AlveNo", false);

                //here we do not copy checkUpdates - it's maned by HKLM
                oneId = (string)id.GetValue("id");
                onePath = (string)id.GetValue("AlveNoPath");

                id.Close();
            }
            catch (Exception e)
            {
                State.LOG("Failed to re-read alveno key: " + e.ToString());
            }

            State.LOG("ismanifest = " + oneManifest);
            State.LOG("loadbehavior = " + oneLoadBehaviour.ToString());
            State.LOG("id = " + oneId);
            State.LOG("ispath " + onePath);


            try
            {
                //get the list of all users
                RegistryKey users = Registry.Users;
                // This enumerates every subkey of HKEY_USERS, and each one is treated as a user
                // hive.
                string[] userlist = users.GetSubKeyNames();

                RegistryKey dest;

                foreach (string userkey in userlist)
                {
                    try
                    {//copy the data
                        dest = users.CreateSubKey(userkey + @"\Software\Microsoft\Office\Excel\Addins\AlveNo.AlveNo");
                        dest.SetValue("Description", oneDesc, RegistryValueKind.String);
                        dest.SetValue("FriendlyName", oneFrn, RegistryValueKind.String);
                        dest.SetValue("Manifest", oneManifest, RegistryValueKind.String);
                        dest.SetValue("LoadBehavior", oneLoadBehaviour, RegistryValueKind.DWord);
                        dest.Close();
                        dest = users.CreateSubKey(userkey + @"\Software\AlveNo");
                        dest.SetValue("id", oneId, RegistryValueKind.String);
                        dest.SetValue("AlveNoPath", onePath, RegistryValueKind.String);
                        // The update flag and version come from State rather than from the values
                        // read back above.
                        dest.SetValue("checkUpdates", State.checkUpdates, RegistryValueKind.DWord);
                        dest.SetValue("version", State.GetVersionNumber(), RegistryValueKind.String);
                        dest.Close();

                        //copy python - WOW or something for each user. for admin - it will set the right values
                        using (RegistryKey hive = users.OpenSubKey(userkey, true))
                            copyPythonDir(hive);

                        State.LOG("copied for " + userkey);
                    }
                    catch (Exception e)
                    {
                        State.LOG("failed to duplicate key for " + userkey + ": " + e.ToString());
                    }

                }

                users.Close();
            }
            catch (Exception ex)
            {
                State.LOG("for all global: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes every embedded resource whose name contains prefix anywhere (a case-sensitive
        /// match) into dest. Only dest itself is created here, so any subfolder produced by the
        /// name rewriting must already exist.
        /// </summary>
        public void copyResDir(string prefix, string dest)
        {
            Directory.CreateDirectory(dest);

            string[] our_files = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string fn in our_files)
            {
                if (fn.Contains(prefix))
                {
                    int pos = fn.LastIndexOf(prefix);
                    // The +1 skips the dot that follows the last occurrence of prefix. For a name
                    // such as "X.AlveNoPython._27.util.py" with prefix "AlveNoPython", the rest is
                    // "_27.util.py".
                    pos = pos + prefix.Length + 1;
                    string fixed_fn = fn.Substring(pos);
                    fixed_fn = fixed_fn.Replace("_26.", @"26\");
                    fixed_fn = fixed_fn.Replace("_27.", @"27\");
                    fixed_fn = fixed_fn.Replace("_30.", @"30\");
                    fixed_fn = fixed_fn.Replace("_31.", @"31\");
                    fixed_fn = fixed_fn.Replace("_32.", @"32\");
                    fixed_fn = fixed_fn.Replace("_33.", @"33\");
                    fixed_fn = fixed_fn.Replace("_v2.", @"2\");
                    fixed_fn = fixed_fn.Replace("_v3.", @"3\");
                    fixed_fn = fixed_fn.Replace("idlelib.", "");

                    State.LOG("copying " + fn + " to " + dest + @"\" + fixed_fn);

                    // The whole resource is read into one buffer of its full length, then written
                    // out in a single call.
                    Stream strm = Assembly.GetExecutingAssembly().GetManifestResourceStream(fn);
                    // FileMode.Create overwrites a file of the same name that is already there.
                    FileStream ftowrite = new FileStream(dest + @"\" + fixed_fn, FileMode.Create);
                    byte[] data = new Byte[strm.Length];
                    strm.Read(data, 0, (int)strm.Length);
                    ftowrite.Write(data, 0, (int)strm.Length);
                    strm.Close();
                    ftowrite.Close();
                }
            }
        }

        /// <summary>
        /// Unpacks the AlveNoPython, examples and xlls resource groups under the install root.
        /// </summary>
        public void copyISFiles()
        {
            State.LOG("AlveNoPython");

            State.LOG("target = " + State.evreRelRoot);

            try
            {
                string dest = State.evreRelRoot + @"\AlveNoPython";
                //this wil ensure the root dir exists
                if (!Directory.Exists(dest + @"\26"))
                    Directory.CreateDirectory(dest + @"\26");
                if (!Directory.Exists(dest + @"\27"))
                    Directory.CreateDirectory(dest + @"\27");
                if (!Directory.Exists(dest + @"\30"))
                    Directory.CreateDirectory(dest + @"\30");
                if (!Directory.Exists(dest + @"\31"))
                    Directory.CreateDirectory(dest + @"\31");
                if (!Directory.Exists(dest + @"\32"))
                    Directory.CreateDirectory(dest + @"\32");
                if (!Directory.Exists(dest + @"\33"))
                    Directory.CreateDirectory(dest + @"\33");
                copyResDir("AlveNoPython", dest);

                // All three copies share one try, so an exception in an earlier copy skips the
                // ones after it.
                copyResDir("examples", State.evreRelRoot + @"\examples");

                copyResDir("xlls", State.evreRelRoot + @"\xlls");
                
            }
            catch (Exception e)
            {
                State.LOG("copyISFiles: " + e.ToString());
            }
        }

        /// <summary>
        /// Copies the "quant" resources into Python's site-packages\QuantLib. It searches the
        /// current user's keys as well, so a per-user Python installation counts too. If no path is
        /// found, the user is told and nothing is copied.
        /// </summary>
        public void installQuantLib()
        {
            //now let's addd quantlib!
            string pypath = getPythonPath(true);
            if (pypath == null || pypath == "")
            {
                MessageBox.Show("Failed to install QuantLib - Python Path not found");
                return;
            }

            string libpath = pypath + @"\Lib\site-packages\";

            //let us check we don't have other stuff living here
            string quantlibdir = libpath + "QuantLib";
            // An existing QuantLib folder is overwritten only if the user answers Yes.
            if (Directory.Exists(quantlibdir))
            {
                //so... let's ask the user?
                DialogResult res = MessageBox.Show("You already have an older version of Python QuantLib installed. Would you like me to overwrite it with AlveNo QuantLib?", "QuantLib", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (res == System.Windows.Forms.DialogResult.No)
                    return;
            }

            copyResDir("quant", quantlibdir);
        }

        /// <summary>
        /// Creates editor\2\idlelib and editor\3\idlelib under the install root and fills them from
        /// the "v2" and "v3" resource groups.
        /// </summary>
        public void copyEditor()
        {
            State.LOG("Editor");

            string dest = State.evreRelRoot + @"\editor\";

            if (!Directory.Exists(dest))
                Directory.CreateDirectory(dest);
            
            if (!Directory.Exists(dest + @"2\"))
                    Directory.CreateDirectory(dest + @"2\");
            if (!Directory.Exists(dest + @"\2\idlelib"))
                Directory.CreateDirectory(dest + @"\2\idlelib");

            if (!Directory.Exists(dest + @"3\"))
                Directory.CreateDirectory(dest + @"3\");
            if (!Directory.Exists(dest + @"3\idlelib"))
                Directory.CreateDirectory(dest + @"3\idlelib");

            // Each copy has its own try, so a failure with v2 still lets v3 be copied.
            try
            {
                copyResDir("v2", dest + @"2\idlelib\");
            }
            catch (Exception e)
            {
                State.LOG("copyEditor: " + e.ToString());
            }

            try
            {
                copyResDir("v3", dest + @"3\idlelib\");
            }
            catch (Exception e)
            {
                State.LOG("copyEditor: " + e.ToString());
            }

            return;
        }


        /// <summary>
        /// Returns the default value of the Python 2.7 InstallPath key, or "" if no key is found or
        /// an exception occurs. It tries HKLM first, then HKCU when readCu is true. Only if no key
        /// has been opened yet does it try Wow6432Node, in the same order.
        /// </summary>
        private string getPythonPath(bool readCu = false)
        {
            //We can run on XP without any anogoing. On 64 bit, python is there. also fallback to wow

            RegistryKey key;
            string pythonPath = "";
            //read from local machine. installed under admin
            try
            {
                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Python\PythonCore\2.7\InstallPath");
                if (key != null)
                {
                    State.LOG("in HKLM");
                    // GetValue("") reads the key's unnamed default value. If that value is absent,
                    // the result is null rather than "", which is why callers check for both.
                    pythonPath = (string)key.GetValue("");
                    State.LOG(pythonPath);
                }
                else if (readCu)
                {
                    //if not found, search in current user
                    key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Python\PythonCore\2.7\InstallPath");
                    if (key != null)
                    {
                        State.LOG("in HKLU");
                        pythonPath = (string)key.GetValue("");
                        State.LOG(pythonPath);
                    }
                    else
                        State.LOG("not found");
                }

                //wow if still not found
                if (key == null)
                {
                    // This is reached only when every earlier lookup left key null. A key found
                    // with an empty default value does not lead here.
                    key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Python\PythonCore\2.7\InstallPath");
                    if (key != null)
                    {
                        pythonPath = (string)key.GetValue("");
                        State.LOG("python in Wow LM");
                    }
                    else if (readCu)
                    {
                        //if not found, search in current user
                        key = Registry.CurrentUser.OpenSubKey(@"Software\Wow6432Node\Python\PythonCore\2.7\InstallPath");
                        if (key != null)
                        {
                            pythonPath = (string)key.GetValue("");
                            State.LOG("python in WOW CU");
                        }
                    }

                    if (key == null)
                        State.LOG("NO python");
                }
            }
            catch (Exception e)
            {
                pythonPath = "";
                State.LOG("getPythonPath: " + e.ToString());
            }

            return pythonPath;
        }
        /// <summary>
        /// Calls getPythonPath without readCu, so only a machine-wide Python counts. With a
        /// per-user installation alone, installPython still runs the installer.
        /// </summary>
        private bool hasPython27()
        {
            bool result = false;
            try
            {
                string pyPath = getPythonPath();

                if (pyPath == null || pyPath == "")
                    result = false;
                else result = true;
            }
            catch (Exception e)
            {
                State.LOG("hasPython: " + e.ToString());
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Unpacks a resource from JalleRa.Resources into the temp folder, overwriting any file of
        /// the same name. Returns "" on any failure, including a resource that does not exist.
        /// </summary>
        private string extractFile(string sname)
        {
            // Each call writes to the same temp file name, so repeated runs replace the earlier
            // copy.
            string dest = "";
            try
            {
                dest = System.IO.Path.GetTempPath() + "\\" + sname;
                State.LOG("unpacking " + sname + " to " + dest);
                Stream strm = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalleRa.Resources." + sname);
                FileStream ftowrite = new FileStream(dest, FileMode.Create);
                byte[] data = new Byte[strm.Length];
                strm.Read(data, 0, (int)strm.Length);
                ftowrite.Write(data, 0, (int)strm.Length);
                strm.Close();
                ftowrite.Close();
            }
            catch (Exception e)
            {
                dest = "";
                State.LOG("extractFile " + sname + " exception: " + e.ToString());
            }
            return dest;
        }
        /// <summary>
        /// Skips the work when a machine-wide Python 2.7 is found. Otherwise it unpacks the bundled
        /// MSI and runs msiexec to install it under the install root's python folder.
        /// </summary>
        public void installPython()
        {
            //python installation

            if (hasPython27())
            {
                State.LOG("Python already installed; path = " + this.getPythonPath());
                return;
            }

            string dest = State.evreRelRoot + @"\python\";
            State.LOG("installing python to " + dest);

            // If extraction fails, file is "" and msiexec is still started with an empty package
            // path.
            string file = extractFile("python-2.7.3.msi");

            //make sure we are admins. should be, but
            string args = "/i \"" + file + "\"  /qb! TARGETDIR=\"" + dest + "\" ALLUSERS=\"1\"";
            // The switches in args: /i installs the package, /qb! shows a basic progress UI
            // without a Cancel button, TARGETDIR sets the folder, and ALLUSERS="1" asks for a
            // per-machine installation.
            State.LOG("msiexec " + args);

            try
            {
                ProcessStartInfo info = new ProcessStartInfo("msiexec", args);
                Process p = new Process();
                p.StartInfo = info;
                p.Start();

                // Waiting here means installQuantLib, which runs later, can find the new Python
                // path.
                p.WaitForExit();
            }
            catch (Exception e)
            {
                State.LOG("Python installation exception: " + e.ToString());
            }
        }
        /// <summary>
        /// Runs the bundled x86 VC++ redistributable, and on 64-bit Windows the x64 one as well,
        /// waiting for each to finish.
        /// </summary>
        public void installVCRedist()
        {
            string vcfile = "";
            vcfile = extractFile("vcredist_x86.exe");

                try
                {
                    // If extraction failed, vcfile is "" and Start throws. That exception is
                    // logged like any other failure.
                    ProcessStartInfo info = new ProcessStartInfo(vcfile);
                    Process p = new Process();
                    p.StartInfo = info;
                    p.Start();

                    p.WaitForExit();
                }
                catch (Exception e)
                {
                    State.LOG("failed to install vcredist_x86 " + vcfile + ": " + e.ToString());
                }

            //win64 needs both
            if (State.is64BitWindows)
            {
                // On 64-bit Windows the x64 package runs in addition to the x86 one, not instead
                // of it.
                vcfile = extractFile("vcredist_x64.exe");
                try
                {
                    ProcessStartInfo info = new ProcessStartInfo(vcfile);
                    Process p = new Process();
                    p.StartInfo = info;
                    p.Start();

                    p.WaitForExit();
                }
                catch (Exception e)
                {
                    State.LOG("failed to install vcredist_x64" + vcfile + ": " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Reports the user id, Windows version, detected Office versions, update flag, and current
        /// and previous version in one GET request. A failure is only logged.
        /// </summary>
        public void sendUserId()
        {
            string oStrWin = "0";
            string oStrOffice = "";
            {
                //collect os version
                try
                {
                    OperatingSystem osi = Environment.OSVersion;
                    // The result is major.minor; for example, version 6.1.7601 gives "6.1". It
                    // stays "0" if reading the version throws.
                    oStrWin = osi.Version.Major.ToString() + "." + osi.Version.Minor.ToString();
                }
                catch (Exception)
                {

                }

                {//collect office versions
                    try
                    {
                        RegistryKey officeKey;
                        officeKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\9.0\", false);
                        if (officeKey != null)
                            oStrOffice += "2000_";
                        officeKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\10.0\", false);
                        if (officeKey != null)
                            oStrOffice += "XP_";
                        officeKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\11.0\", false);
                        if (officeKey != null)
                            oStrOffice += "2003_";
                        officeKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\12.0\", false);
                        if (officeKey != null)
                            oStrOffice += "2007_";
                        officeKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\14.0\", false);
                        if (officeKey != null)
                            oStrOffice += "2010_";
                    }
                    catch (Exception)
                    {

                    }

                    // Each Office key found adds its tag, so with 12.0 and 14.0 present the string
                    // is "2007_2010_". With none found it becomes "0".
                    if (oStrOffice == "") oStrOffice = "0";
                }
            }

            try
            {
                // The parameters are appended directly to State.REQURL, so that URL must already
                // end where a query string can start. USERID is the value set in
                // createRegistryEntry.
                var req = System.Net.WebRequest.Create(State.REQURL +
                    "id=" + State.USERID + "&" +
                    "win=" + oStrWin + "&office=" + oStrOffice + "&autoUpdate=" + State.checkUpdates
                    + "&version=" + State.GetVersionNumber()
                    + "&prev=" + State.GetPreviousVersion()
                    );

                // The timeout is in milliseconds, so the request gives up after 8 seconds. The
                // response body is never read; the response is closed at once.
                req.Timeout = 8000;
                req.Method = "GET";
                req.GetResponse().Close();
            }
            catch (Exception e)
            {
                State.LOG("failed to check for updates: " + e.ToString());
            }

        }

        /// <summary>
        /// Sets the trust prompting level under HKLM: Enabled for the local, intranet and trusted
        /// zones, AuthenticodeRequired for Internet and Disabled for untrusted sites. It needs write
        /// access to HKLM. Failure is logged and the installation continues.
        /// </summary>
        public void elevatePermissions()
        {
            // CreateSubKey opens the key if it exists, and the five values overwrite any earlier
            // settings. It is called at the start of installEvreRel, before the add-in setup runs.
            try
            {
                RegistryKey elevate = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MICROSOFT\.NETFramework\Security\TrustManager\PromptingLevel");
                elevate.SetValue("MyComputer", "Enabled");
                elevate.SetValue("LocalIntranet", "Enabled");
                elevate.SetValue("Internet", "AuthenticodeRequired");
                elevate.SetValue("TrustedSites", "Enabled");
                elevate.SetValue("UntrustedSites", "Disabled");
                elevate.Close();
            }
            catch (Exception e)
            {
                State.LOG("elevate: " + e.ToString());
            }

            State.LOG("elevate done");
        }
        /// <summary>
        /// Runs the bundled .NET 3.5 setup only on an NT version 5.x system where the Office 12.0
        /// key exists and the .NET 3.5 setup key does not. Every other combination leaves needNet
        /// false.
        /// </summary>
        public void installNet35ForXp()
        {
            //Net35, use if XP, there is office and .net 3.5 is not installed
            try
            {
                bool needNet = false;
                OperatingSystem osi = Environment.OSVersion;
                // Major version 5 covers every 5.x release, and all of them take this branch.
                if (osi.Platform == PlatformID.Win32NT &&
                    osi.Version.Major == 5)
                {
                    State.LOG("Windows XP");
                    //XP. have office
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Office\12.0\", false);
                    if (key != null)
                    {
                        key.Close();
                        // now if does not have 3.5
                        key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\NET Framework Setup\NDP\v3.5\", false);
                        if (key == null)
                        {
                            needNet = true;
                        }

                        if (key != null) key.Close();
                    }
                }

                if (needNet)
                {

                    // There is no check on the extracted path; an empty one makes Start throw,
                    // which lands in the catch below.
                    string netfile = extractFile("dotNetFx35setup.exe");

                    ProcessStartInfo info = new ProcessStartInfo(netfile);
                    Process p = new Process();
                    p.StartInfo = info;
                    p.Start();
                    p.WaitForExit();
                }
            }
            catch (Exception e)
            {
                State.LOG("install XP failed: " + e.ToString());
            }


        }

        /// <summary>
        /// Sets the trust prompting levels, then unpacks the add-in MSI and its setup.exe into the
        /// temp folder and runs setup.exe, waiting for it to finish.
        /// </summary>
        public void installEvreRel()
        {
            //make sure the perms are ok
            elevatePermissions();
            State.LOG("Installing AlveNo VSTO");
            try
            {
                // The MSI's path is not used directly. It is unpacked first so that it already
                // sits next to setup.exe in the temp folder when setup.exe starts.
                extractFile("AlveNoInstaller.msi");

                //ok go on
                string exec = extractFile("setup.exe");

                {//doit
                    ProcessStartInfo info = new ProcessStartInfo(exec);
                    Process p = new Process();
                    p.StartInfo = info;
                    p.Start();
                    p.WaitForExit();
                }

                State.LOG("done");

            }
            catch (Exception e)
            {
                State.LOG("installAlveNo: " + e.ToString());
            }
        }

        /// <summary>
        /// Closing the window by any means other than Application.Exit ends the whole application.
        /// The installation thread is not stopped by this.
        /// </summary>
        private void Progress_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Mono's Application.Exit raises FormClosing again without a re-entry guard.
            if (e.CloseReason != CloseReason.ApplicationExitCall)
                Application.Exit();
        }

        private void progressBar1_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// This one handler serves both the Cancel and Done! labels. It ends the message loop but
        /// sends no signal to the installation thread.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

    }
}
