/*
 * Runs a Python update server script on a free loopback port and collects each line it prints into
 * Queries. Once the script reports its port, WebRequest's default proxy is pointed at it. Tests
 * wait on Printed to see which requests reached the server, and Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    /// <summary>
    /// The update server stand-in, run as the programs' HTTP proxy, with the queries it printed.
    /// </summary>
    sealed class UpdateServer : IDisposable
    {
        readonly Process process;
        public readonly List<string> Queries = new List<string>();

        public UpdateServer(string newest)
        {
            // Listening on port 0 lets the system pick a free port, which is released before the
            // script binds it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var info = new ProcessStartInfo("python3", AddIn.Repo + "/stubs/UpdateServer/update_server.py " + newest + " " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            process = Process.Start(info);
            // Output lines arrive on another thread, so Queries is locked here and in Printed.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Queries) Queries.Add(e.Data); };
            process.BeginOutputReadLine();
            Ui.WaitFor(() => Printed("update server on port"));
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        public bool Printed(string text)
        {
            lock (Queries) return Queries.Exists(q => q.Contains(text));
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
