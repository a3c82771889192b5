/*
 * Stand-in for the installer's payload programs vcredist_x86.exe, vcredist_x64.exe (the VC++
 * runtimes) and setup.exe (the add-in's own setup): records its own file name and arguments in
 * setup-standin.log beside itself and exits 0.
 */
using System;
using System.IO;

static class Program
{
    static int Main(string[] args)
    {
        string self = typeof(Program).Assembly.Location;
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Path.GetFileName(self) + " " + string.Join(" ", args);
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "setup-standin.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
