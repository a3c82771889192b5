/*
 * Stand-in for the installer's payload programs vcredist_x86.exe, vcredist_x64.exe (the VC++
 * runtimes), dotNetFx35setup.exe (.NET 3.5) and setup.exe (the add-in's own setup): records its
 * own file name and arguments in setup-standin.log beside itself and exits 0. As setup.exe it
 * also registers the add-in for the current user's Excel, as that setup does when it installs
 * the add-in from AlveNoInstaller.msi beside it.
 */
using System;
using System.IO;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        string self = typeof(Program).Assembly.Location;
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Path.GetFileName(self) + " " + string.Join(" ", args);
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "setup-standin.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        if (Path.GetFileName(self) == "setup.exe")
        {
            RegistryKey addin = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Excel\Addins\AlveNo.AlveNo");
            addin.SetValue("Description", "AlveNo");
            addin.SetValue("FriendlyName", "AlveNo");
            addin.SetValue("Manifest", Path.Combine(Path.GetDirectoryName(self), "AlveNo.vsto") + "|vstolocal");
            addin.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            addin.Close();
        }
        return 0;
    }
}
