/*
 * Tracks which Python scripts are attached to each open workbook and runs them as separate
 * processes. Each workbook maps to an array of MetaScript entries whose display names are unique
 * within that workbook, and a second dictionary flags which lists must be written back.
 * LoadScriptList fills the array from a DataBank when a workbook is first seen, AddScript and
 * RemoveScript replace it with a copied array, and SaveScriptList writes it back and clears the
 * flag. StartScript and StopScript keep one process per script path, and a script named
 * functions.py is also registered with or dropped from xllConn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Microsoft.Office.Interop.Excel;

namespace AlveNo
{
    /// <summary>
    /// name is the display name used for lookups; path is the file, which is also the key for
    /// running processes.
    /// </summary>
    class MetaScript
    {
        public String name;
        public String path;

        public MetaScript() { }
    }

    class ScriptManager
    {
        //Script meta-data - these dictionaries use open excel files as keys- unfortunately have to use Microsoft.Office.Interop.Excel.Workbook instead of Microsoft.Office.Tools.Excel.Workbook, since the latter doesn't exist for old add-in
        private static Dictionary<Microsoft.Office.Interop.Excel.Workbook, MetaScript[]> scriptData = new Dictionary<Microsoft.Office.Interop.Excel.Workbook, MetaScript[]>();
        /// <summary>
        /// SaveScriptList checks only whether a key is present. AddScript, RemoveScript and a
        /// successful LoadScriptList set it, and saving removes it.
        /// </summary>
        private static Dictionary<Microsoft.Office.Interop.Excel.Workbook, bool> modifiedDict = new Dictionary<Microsoft.Office.Interop.Excel.Workbook, bool>();

        //running python processes, keyed by script path
        private static Dictionary<String, Process> runningScripts = new Dictionary<String, Process>();

        /// <summary>
        /// Taken by the lookup, add and remove methods; loading, saving and the process methods run
        /// without it.
        /// </summary>
        private static Object managerLock = new Object();

        /// <summary>
        /// Returns null, not an empty array, for a workbook that has no entry.
        /// </summary>
        public static String[] GetScriptNames(Microsoft.Office.Interop.Excel.Workbook curWb)
        {
            String[] names = null;
            lock (managerLock)
            {
                if (scriptData.ContainsKey(curWb))
                {
                    MetaScript[] scriptDat = scriptData[curWb];
                    names = new String[scriptDat.Length];
                    for (int i = 0; i < scriptDat.Length; i++)
                        names[i] = scriptDat[i].name;
                }
            }
            return names;
        }
        /// <summary>
        /// Looks up by display name, so a name with a counter suffix must be passed with that
        /// suffix; returns null if the workbook or name is unknown.
        /// </summary>
        public static string GetScriptPath(Microsoft.Office.Interop.Excel.Workbook curWb, String scriptName)
        {
            String path = null;
            lock (managerLock)
            {
                if (scriptData.ContainsKey(curWb))
                {
                    MetaScript[] scriptDat = scriptData[curWb];
                    int index = FindNameInMeta(scriptDat, scriptName);
                    if (index > -1)
                        path = scriptDat[index].path;
                }
            }
            return path;
        }

        /// <summary>
        /// Adding a path already in the list changes nothing and returns false, but it still marks
        /// the workbook modified; a new script returns true.
        /// </summary>
        public static bool AddScript(Microsoft.Office.Interop.Excel.Workbook curWb, String path)
        {
            bool added = false;
            MetaScript[] scriptDat;
            lock (managerLock)
            {
                if (!scriptData.ContainsKey(curWb))
                    scriptData[curWb] = new MetaScript[0];

                modifiedDict[curWb] = true;

                scriptDat = scriptData[curWb];
                bool match = false;
                for (int i = 0; i < scriptDat.Length; i++)
                    if (scriptDat[i].path == path)
                    {
                        match = true;
                        break;
                    }

                if (!match)
                {
                    MetaScript[] newDat = new MetaScript[scriptDat.Length + 1];
                    String name = Path.GetFileName(path);
                    //if the name is already used by a script at a different path, append a counter
                    int counter = 0;
                    // Example: adding C:\b\a.py when a.py already exists from another folder
                    // yields "a.py (1)", and a third one gives "a.py (2)"; the suffix is always
                    // built on the bare file name.
                    while (FindNameInMeta(scriptDat, name) > -1)
                    {
                        counter++;
                        name = Path.GetFileName(path) + " (" + counter.ToString() + ")";
                    }
                    for (int i = 0; i < scriptDat.Length; i++)
                        newDat[i] = scriptDat[i];
                    newDat[newDat.Length - 1] = new MetaScript();
                    newDat[newDat.Length - 1].name = name;
                    newDat[newDat.Length - 1].path = path;
                    scriptData[curWb] = newDat;
                    added = true;

                    // Only an entry whose final name is exactly functions.py is registered, so a
                    // suffixed "functions.py (1)" is not.
                    if (name == "functions.py")
                    {
                        Globals.EvreRelMain.xllConn.registerFile(path);
                    }
                }
            }
            return added;
        }

        /// <summary>
        /// Marks the workbook modified even when the name is not found; the two loops copy the
        /// entries before and after the index, so order is kept.
        /// </summary>
        public static void RemoveScript(Microsoft.Office.Interop.Excel.Workbook curWb, String scriptName)
        {
            lock (managerLock)
            {
                if (scriptData.ContainsKey(curWb))
                {
                    MetaScript[] scriptDat = scriptData[curWb];
                    int index = FindNameInMeta(scriptDat, scriptName);
                    modifiedDict[curWb] = true;
                    if (index > -1)
                    {
                        MetaScript[] newDat = new MetaScript[scriptDat.Length - 1];
                        for (int i = 0; i < index; i++)
                            newDat[i] = scriptDat[i];
                        for (int i = index + 1; i < scriptDat.Length; i++)
                            newDat[i - 1] = scriptDat[i];
                        scriptData[curWb] = newDat;
                    }
                }
            }

            // Checked outside the lock and whether or not an entry was removed, so removing the
            // name functions.py from any workbook calls deregisterAll.
            if (scriptName == "functions.py")
            {
                Globals.EvreRelMain.xllConn.deregisterAll();
            }
        }

        //these two methods read and write the list of scripts through the DataBank - so that we can automatically reload scripts the next time an excel file is opened 
        public static void LoadScriptList(DataBank db, Microsoft.Office.Interop.Excel.Workbook curWb)
        {
            // A workbook that is already tracked is not reloaded, so changes made in this session
            // are not replaced by stored data.
            if (scriptData.ContainsKey(curWb))
                return;            
            int numScripts;
            string permData = db.readPermData("n_scripts_list");
            // A missing or non-numeric count gives an empty list with no modified flag, so nothing
            // is saved for that workbook until a script is added or removed.
            if ((permData != null) && (Int32.TryParse(permData, out numScripts)))
            {
                scriptData[curWb] = new MetaScript[numScripts];
                for (int i = 0; i < numScripts; i++)
                {
                    scriptData[curWb][i] = new MetaScript();
                    scriptData[curWb][i].name = db.readPermData("script_name_" + i.ToString());
                    scriptData[curWb][i].path = db.readPermData("script_path_" + i.ToString());
                    if (scriptData[curWb][i].name == "functions.py")
                    {
                        Globals.EvreRelMain.xllConn.registerFile(scriptData[curWb][i].path);
                    }
                }
                // Even with the value false, this entry makes the next SaveScriptList write the
                // list once.
                modifiedDict[curWb] = false;
                return;
            }
            scriptData[curWb] = new MetaScript[0];
        }

        public static void SaveScriptList(DataBank db, Microsoft.Office.Interop.Excel.Workbook curWb)
        {
            if (!scriptData.ContainsKey(curWb))
                return;
            if (!modifiedDict.ContainsKey(curWb))
                return;
            // Keys are script_name_i and script_path_i for i from 0 to count minus 1, the same
            // keys LoadScriptList reads.
            int numScripts = scriptData[curWb].Length;
            db.savePermData("n_scripts_list", numScripts.ToString());
            for (int i = 0; i < numScripts; i++)
            {
                db.savePermData("script_name_" + i.ToString(), scriptData[curWb][i].name);
                db.savePermData("script_path_" + i.ToString(), scriptData[curWb][i].path);
            }
            // Removing the flag means a second save with no changes in between writes nothing.
            modifiedDict.Remove(curWb);
        }

        /// <summary>
        /// A linear, case-sensitive match on display name that returns the first index, or -1 when
        /// the name is absent or the array is empty.
        /// </summary>
        public static int FindNameInMeta(MetaScript[] meta, String scriptName)
        {
            int index = -1;
            for (int i = 0; i < meta.Length; i++)
            {
                if (meta[i].name == scriptName)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Returns false without starting anything when a process for this path is still running.
        /// Otherwise the dictionary entry is replaced by a new Process before Start is tried, and
        /// removed again when Start fails.
        /// </summary>
        public static bool StartScript(String pathname)
        {
            if (runningScripts.ContainsKey(pathname))
            {
                Process proc = runningScripts[pathname];
                if (!proc.HasExited)
                    return false;
            }
            //not in the list, or is in the list, but is not running - attempt to start it
            Process newProc = runningScripts[pathname] = new Process();
            // Runs scriptStarter.pyc under the Python executable from Settings, passing the server
            // port, the current sheet and workbook names, and the script path. Each quoted value
            // goes through EscapeArgument, so quotes or trailing backslashes cannot end the
            // argument early.
            newProc.StartInfo = new ProcessStartInfo(Settings.ISPYTHONEXEC, " -i \"" + Settings.ISSCRIPTS + "scriptStarter.pyc\" -p " + Globals.EvreRelMain.getServerPort().ToString() + " -s \"" + EscapeArgument(Globals.EvreRelMain.getCurrentSheetName()) + "\" -w \"" + EscapeArgument(Globals.EvreRelMain.getCurrentWorkbookName()) + "\" -c \"" + EscapeArgument(pathname) + "\"");
            bool success = false;
            try
            {
                // Start failures, such as a missing executable, are caught and returned as false.
                success = newProc.Start();
            }
            catch (Exception ex)
            {
                success = false;
                runningScripts.Remove(pathname);
            }
            return success;
        }

        //escape a value for use inside a double-quoted command line argument
        private static String EscapeArgument(String value)
        {
            // Applies Windows command-line quoting rules; null passes through unchanged.
            if (value == null)
                return value;
            // Backslashes right before a quote are doubled and the quote is escaped: a"b becomes
            // a\"b, and a\"b becomes a\\\"b.
            String escaped = System.Text.RegularExpressions.Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes C:\dir\\.
            return System.Text.RegularExpressions.Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        /// <summary>
        /// Returns false for an unknown path or a process that has already exited, and true after
        /// killing a running one.
        /// </summary>
        public static bool StopScript(String pathname)
        {
            if (!runningScripts.ContainsKey(pathname))
                return false;
            Process proc = runningScripts[pathname];
            if (proc == null) //shouldn't get here ever
                return true;
            if (proc.HasExited)
                return false;
            proc.Kill();
            return true;
        }

    }
}
