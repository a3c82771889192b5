/*
 * Bridges the spreadsheet host to a separate Python process over local TCP, exchanging JSON
 * objects of string pairs framed by a four-byte little-endian length. The constructor starts two
 * listener threads: one accepts connections from the native add-in, and the other accepts three
 * connections from the Python server in a fixed order (heartbeat, calls, reload) and gives each
 * its own loop. Requests are dispatched by their "action" value to handlers, and every request
 * gets exactly one reply. The handlers drive the host through Application.Run, message boxes and
 * full recalculation. Static helpers load the native add-in and start or kill the Python process,
 * which is held in one static field.
 */
namespace AlveNo
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    public class XllConnector
    {
        /// <summary>
        /// The native add-in connects on XLL_PORT and the Python server on UDF_SERVER_PORT; both
        /// listeners bind to the first address that localhost resolves to.
        /// </summary>
        const int XLL_PORT = 7030;
        const int UDF_SERVER_PORT = 7024;

        /// <summary>
        /// Both tables map an incoming "action" value to a handler that takes the parsed request
        /// and returns the reply. udfPythonCallbacks serves the call channel and starts empty, so
        /// its requests get the error reply until entries are added. udfReloadCallbacks is filled
        /// in the constructor.
        /// </summary>
        Dictionary<String, Func<Dictionary<String,String>, Dictionary<String,String>>> udfPythonCallbacks;
        Dictionary<String, Func<Dictionary<String,String>, Dictionary<String,String>>> udfReloadCallbacks;

        /// <summary>
        /// The Global sockets are listeners; the others are accepted connections that stay null
        /// until the peer connects, which registerFileThread polls for on udfSock.
        /// </summary>
        Socket xllGlobalSocket = null;
        Socket xllSocket = null;

        Socket udfGlobalSocket = null;
        Socket udfSock = null;
        Socket udfReloadSock = null;
        Socket udfHeartbeat = null;

        /// <summary>
        /// Static, so one Python server process is tracked for all instances; StartUDFServer
        /// overwrites it and StopUDFServer kills whatever it holds.
        /// </summary>
        static System.Diagnostics.Process pythonServerProcess;

        public XllConnector() {
            udfPythonCallbacks = new Dictionary<String,Func<Dictionary<String,String>,Dictionary<String,String>>>();
            udfReloadCallbacks = new Dictionary<String, Func<Dictionary<String, String>, Dictionary<String, String>>>();
            udfReloadCallbacks["register"] = registerPythonFn;
            udfReloadCallbacks["show_error_window"] = showErrorWindow;
            udfReloadCallbacks["hide_error_window"] = hideErrorWindow;
            udfReloadCallbacks["recalculate"] = forceRecalculation;
            udfReloadCallbacks["unload"] = unloadFunction;

            // Both listeners block in Accept, so each runs on its own thread and the constructor
            // returns at once.
            Thread xllListenThread = new Thread(new ThreadStart(listenForXllConnection));
            xllListenThread.Start();

            Thread listenThread = new Thread(new ThreadStart(listenForUdfServerConnection));
            listenThread.Start();
        }

        ~XllConnector() {
            cleanUp();
        }

        public void cleanUp() {

            // The Python server is killed before the sockets are closed.
            StopUDFServer();

            debugLog("in ~xllconnector");

            // Closing a socket makes any Accept or Receive blocked on it in a listener thread
            // throw, and the empty catch blocks there end those loops.
            if (xllGlobalSocket != null) {
                xllGlobalSocket.Close();
            }

            if (xllSocket != null) {
                xllSocket.Close();
            }

            if (udfGlobalSocket != null) {
                udfGlobalSocket.Close();
            }

            if (udfSock != null) {
                udfSock.Close();
            }

            if (udfReloadSock != null) {
                udfReloadSock.Close();
            }

            if (udfHeartbeat != null) {
                udfHeartbeat.Close();
            }

            debugLog("done with ~");
        }

        void listenForUdfServerConnection() {

            IPHostEntry host = Dns.Resolve("localhost");
            IPAddress ipAddress = host.AddressList[0];
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, UDF_SERVER_PORT);

            udfGlobalSocket = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);

            try {
                udfGlobalSocket.Bind(localEndPoint);
                udfGlobalSocket.Listen(5);


                // Roles are assigned purely by accept order, so the Python server must open its
                // heartbeat, call and reload connections in exactly this order. The heartbeat
                // thread starts before the other two accepts, so beats are answered while they
                // wait.
                udfHeartbeat = udfGlobalSocket.Accept();
                 Thread hbthread = new Thread(new ThreadStart(udfHeartbeatFunction));
                 hbthread.Start();


                udfSock = udfGlobalSocket.Accept();
                udfReloadSock = udfGlobalSocket.Accept();

                Thread reloadThread = new Thread(new ThreadStart(listenForUdfReload));
                reloadThread.Start();

                // Serves one request at a time: read a framed message, dispatch it, and send one
                // reply. A missing or unknown action still gets a reply, so the peer is never left
                // waiting. A closed socket, or a null message from a short header, throws and ends
                // the loop through the catch below.
                while (true) {
                    Dictionary<String, String> ret = receiveMsg(udfSock);

                    Dictionary<String, String> response = null;
                    if (ret.ContainsKey("action") && udfPythonCallbacks.ContainsKey(ret["action"])) {
                        response = udfPythonCallbacks[ret["action"]](ret);
                    } else {
                        response = new Dictionary<string, string>();
                        response["result"] = "error: wrong function";
                    }
                    sendMsg(udfSock, response);
                }

            } catch (Exception e) {
            }

        }

        /// <summary>
        /// Answers every message on the heartbeat connection with beat=ok and ignores its contents,
        /// until a receive or send fails.
        /// </summary>
        void udfHeartbeatFunction() {
            int cntr = 0;
            try {
                while (true) {
                    Dictionary<String, String> cmd = receiveMsg(udfHeartbeat);
                    Dictionary<String, String> resp = new Dictionary<string, string>();
                    resp.Add("beat", "ok");
                    sendMsg(udfHeartbeat, resp);
                    cntr += 1;
                }
            } catch (Exception e) { }
        }

        /// <summary>
        /// Follows the same request-reply loop as the call channel, but dispatches through
        /// udfReloadCallbacks on its own connection and thread.
        /// </summary>
        void listenForUdfReload() {
            try {

                while (true) {
                    Dictionary<String, String> ret = receiveMsg(udfReloadSock);

                    Dictionary<String, String> response = null;
                    if (ret.ContainsKey("action") && udfReloadCallbacks.ContainsKey(ret["action"])) {
                        response = udfReloadCallbacks[ret["action"]](ret);
                    } else {
                        response = new Dictionary<string, string>();
                        response["result"] = "error: wrong function";
                    }
                    sendMsg(udfReloadSock, response);
                }

            } catch (Exception e) { }
        }

        void listenForXllConnection() {

            IPHostEntry host = Dns.Resolve("localhost");
            IPAddress ipAddress = host.AddressList[0];
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, XLL_PORT);

            xllGlobalSocket = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);

            // Start listening for connections.
            try {
                xllGlobalSocket.Bind(localEndPoint);
                xllGlobalSocket.Listen(5);


                // Each accepted connection replaces xllSocket, closing the one before; nothing is
                // read from it here.
                while (true) {
                    Socket accepted = xllGlobalSocket.Accept();
                    if (this.xllSocket != null) this.xllSocket.Close();
                    this.xllSocket = accepted;
                }

            } catch (Exception e) {
           }

      

        }

        /// <summary>
        /// Sends the request to the add-in's ironreg macro as JSON and returns the macro's result
        /// text as status. Status is "error" when the result is null or a non-COM exception
        /// occurred.
        /// </summary>
        Dictionary<String, String> registerPythonFn(Dictionary<String, String> args) {
            Dictionary<String, String> resp = new Dictionary<string, string>();

            Object retValue = null;
            Boolean done = false;
            while (!done) {
                try {
                    retValue =  Globals.EvreRelMain.Application.Run("ironreg", JsonConvert.SerializeObject(args));
                    done = true;
                } catch (System.Runtime.InteropServices.COMException e) {
                    System.Threading.Thread.Sleep(10);
                } catch (Exception e) {
                    done = true;
                }
            }

			if (retValue != null) {
				resp["status"] = retValue.ToString();
			} else {
				resp["status"] = "error";
			}
            return resp;
        }

        /// <summary>
        /// Forwards the request to the iron macro; the reply is always status ok, even when Run
        /// throws.
        /// </summary>
        Dictionary<String, String> unloadFunction(Dictionary<String, String> args) {
            Dictionary<String, String> resp = new Dictionary<string, string>();

            try {
                Globals.EvreRelMain.Application.Run("iron", JsonConvert.SerializeObject(args));
            } catch (Exception e) {
            }
            resp["status"] = "ok";
            return resp;
        }

        Dictionary<String, String> showErrorWindow(Dictionary<String, String> args) {
            Dictionary<String, String> resp = new Dictionary<string, string>();

            resp["status"] = "ok";

            // Requires an "error" key, because a missing key makes the indexer throw and that ends
            // the reload loop. MessageBox.Show blocks this thread until it is dismissed, so the
            // reply is sent only after that.
            string errtext = args["error"];
            System.Windows.Forms.MessageBox.Show("Error in python code: " + errtext);

            return resp;
        }

        Dictionary<String, String> hideErrorWindow(Dictionary<String, String> args) {
            Dictionary<String, String> resp = new Dictionary<string, string>();

            // Only acknowledges; the box from showErrorWindow is modal and is already closed by
            // the time its own reply went out.
            resp["status"] = "ok";
            return resp;
        }


        // recalc value in all cells
        Dictionary<String, String> forceRecalculation(Dictionary<String, String> args) {
            Dictionary<String, String> resp = new Dictionary<string, string>();

            try {
                recalculateEverythingUsingForce();
            }
            catch (Exception e) {
                // A failure is shown to the user, but the reply is still ok.
                System.Windows.Forms.MessageBox.Show("Failed to force recalc: " + e.ToString());
            }

            resp["status"] = "ok";
            return resp;
        }

        Dictionary<String, String> receiveMsg(Socket sock) {
            Dictionary<String, String> retMsg = null;
            Byte[] bytes = new Byte[4];
            // Returns null when this first Receive yields anything other than four bytes,
            // including 0 when the peer has closed; callers then throw on the null.
            int recv = sock.Receive(bytes);
            if (recv == 4) {
                debugLog("bytes received = " + recv.ToString());
                // parse msg
                int len = (bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24));
                // Bytes are read low byte first: 2C 01 00 00 gives 0x12C = 300. A set top bit
                // makes the value negative, and that is rejected.
                if (len < 0) { throw new System.Exception(); }

                // read the body as it arrives, so the buffer only grows with data actually received
                System.IO.MemoryStream received = new System.IO.MemoryStream();
                // Chunks never exceed 8192 bytes, so a 20000-byte body is read as 8192, 8192 and
                // 3616. Each Receive may return less, and the loop absorbs that.
                Byte[] chunk = new Byte[Math.Min(len, 8192)];
                while (received.Length < len) {
                    int toRead = (int)Math.Min(chunk.Length, len - received.Length);
                    recv = sock.Receive(chunk, 0, toRead, SocketFlags.None);
                    // Zero means the peer closed mid-message.
                    if (recv <= 0) { throw new System.Exception(); }
                    received.Write(chunk, 0, recv);
                }
                Byte[] recvData = received.ToArray();
                if (recvData.Length != len) { throw new System.Exception(); }

                var data = System.Text.Encoding.UTF8.GetString(recvData, 0, recvData.Length);
                debugLog("received " + data);

                retMsg = JsonConvert.DeserializeObject<Dictionary<String, String>>(data);
            }

            return retMsg;
        }

        void sendMsg(Socket sock, Dictionary<String, String> msg) {
            // convert msg to byte []

            Byte[] msgBytes = marshallJson(msg);

            // A short send count is treated as an error by throwing. One frame goes out at a time,
            // since a file registration and a call reply can share a socket.
            int sent;
            lock (sock) sent = sock.Send(msgBytes);
            if (sent != msgBytes.Length) { throw new System.Exception(); }
            debugLog("sent " + sent.ToString());
        }

        byte[] marshallJson(Dictionary<String, String> obj) {
            string jsonStr = JsonConvert.SerializeObject(obj);

            var body = System.Text.Encoding.UTF8.GetBytes(jsonStr);
            int length = body.Length;

            // The frame layout matches receiveMsg: four length bytes, low byte first, then the
            // UTF-8 body. The length counts bytes, not characters, so "é" adds two.
            byte[] frame = new byte[length + 4];
            frame[0] = (byte)(length & 0xFF);
            frame[1] = (byte)((length >> 8) & 0xFF);
            frame[2] = (byte)((length >> 16) & 0xFF);
            frame[3] = (byte)((length >> 24) & 0xFF);

            for (int ii = 0; ii < length; ++ii) {
                frame[ii + 4] = body[ii];
            }


            return frame;
        }

        /// <summary>
        /// Returns at once; the work happens on a new thread that waits for the Python connection
        /// and is handed its own path.
        /// </summary>
        public void registerFile(String pathname) {
            Thread t1 = new Thread(new ParameterizedThreadStart(registerFileThread));
            t1.Start(pathname);
        }

        public void registerFileThread(Object pathname) {

            // Polls every 100 ms with no timeout until the Python server's call connection is
            // accepted.
            while (udfSock == null) { System.Threading.Thread.Sleep(100); }

            // send a register file command to python
            var r = new Dictionary<String, String>();
            r.Add("action", "load_file");
            r.Add("path", (String)pathname);
            // Only sends; no reply is read on this thread.
            sendMsg(udfSock, r);


            // A fixed pause lets the Python side load the file and register its functions over the
            // reload channel before the recalculation runs.
            System.Threading.Thread.Sleep(300);
            try {
                recalculateEverythingUsingForce();
            } catch (Exception e) {
                System.Windows.Forms.MessageBox.Show("Reload: failed full recalc: " + e.ToString());
            }
        }

        // re-assign the formula in all formula cells and then call a full rebuild.
        public void recalculateEverythingUsingForce() {

            try {
                // Walks Application.Worksheets and writes each formula back as its own text, so
                // the host enters it again and cells using newly registered functions are
                // evaluated anew.
                foreach (Microsoft.Office.Interop.Excel.Worksheet worksheet in Globals.EvreRelMain.Application.Worksheets) {
                    Microsoft.Office.Interop.Excel.Range r = null;
                    Microsoft.Office.Interop.Excel.Range allusedcells = null;
                    try {
                        r = worksheet.Cells;
                        allusedcells = r.SpecialCells(Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeFormulas);
                    } catch (Exception e) { }

                    if (allusedcells != null) {
                        foreach (Microsoft.Office.Interop.Excel.Range cell in allusedcells) {
                            String newformula = cell.Formula.ToString();

                            cell.Formula = newformula;
                        }
                    }

                }

                // Rebuilds the dependency tree and recalculates every formula, after all sheets
                // have been re-entered.
                Globals.EvreRelMain.Application.CalculateFullRebuild();
            }
            catch (Exception e) {
                System.Windows.Forms.MessageBox.Show("failed to recalc (2) " + e.ToString());
            }
         }

        /// <summary>
        /// Unloads in the add-in first, then asks the Python server to drop its functions. udfSock
        /// must already be connected, because sendMsg on a null socket throws.
        /// </summary>
        public void deregisterAll() {
            var r = new Dictionary<String, String>();
            r.Add("action", "unload_all");
            Globals.EvreRelMain.Application.Run("iron", JsonConvert.SerializeObject(r));

            var r2 = new Dictionary<String, String>();
            r2.Add("action", "unload_all");
            sendMsg(udfSock, r2);
        }

        void debugLog(String debugStr) {
        }

        public static void LoadXLLAsync() {
            Thread t1 = new Thread(new ThreadStart(LoadXLL));
            t1.Start();
        }

        public static bool LoadXllOnce() {

            String xllName = "AlveNoXll_2010_x86.xll";
            float excelver = 14;
            // Version is parsed as a float in any culture: "12.0" gives 12, which is below 14 and
            // picks the _2007_ name. When parsing fails, the _2010_ name stays.
            bool isDouble = float.TryParse(Globals.EvreRelMain.Application.Version, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out excelver);
            if (isDouble && excelver < 14) {
                xllName = "AlveNoXll_2007_x86.xll";
            }

            bool done = false;
            try {
                Microsoft.Office.Interop.Excel.AddIns addIns =
                Globals.EvreRelMain.Application.AddIns;
                Microsoft.Office.Interop.Excel.AddIn xllAddIn = null;

                // see if addin already exists
                try {
                    // The AddIns collection is indexed from 1.
                    for (int i = 1; i <= addIns.Count; i++) {
                        if (addIns[i].Name == xllName) {
                            xllAddIn = addIns[i];
                            break;
                        }

                    }
                } catch (Exception e) { }
  
                if (xllAddIn == null) {
                    // need to create it
                    try {
                        // Adds from Settings.ISXLLPATH when no add-in with the chosen name is
                        // listed. A failed Add leaves xllAddIn null, so setting Installed throws
                        // and the RegisterXLL route is tried.
                        xllAddIn = Globals.EvreRelMain.Application.AddIns.Add(Settings.ISXLLPATH);
                    } catch (Exception e) { }
                }

                try {
                    xllAddIn.Installed = true;
                    done = true;
                } catch (Exception e) { }

                bool doneRegister = false;
                if (!done) {
                    // see if we can register it using the method
                    doneRegister = Globals.EvreRelMain.Application.RegisterXLL(Settings.ISXLLPATH);
                    if (doneRegister) {
                        done = true;
                    }
                }


            }
            catch (Exception e) { }
            return done;
        }

        public static void LoadXLL() {
            bool done = false;

            // Retries every 50 ms with no limit until one attempt loads the add-in; LoadXLLAsync
            // runs this on its own thread, so its caller is not blocked.
            while (!done) {
                done = LoadXllOnce();
                if (!done) {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        public static void StartUDFServer() {
            pythonServerProcess = new System.Diagnostics.Process();
            // The script path is wrapped in quotes, so a path with spaces reaches the interpreter
            // as one argument.
            pythonServerProcess.StartInfo = new System.Diagnostics.ProcessStartInfo(Settings.ISPYTHONEXECW, "\"" + Settings.ISUDFSERVERPATH + "\"");
            try {
                // Start returns false when no new process was started. Either failure is reported
                // in a message box, and pythonServerProcess keeps the unstarted object.
                bool res = pythonServerProcess.Start();
                if (!res) {
                    System.Windows.Forms.MessageBox.Show("Failed to start the script");
                }
            } catch (Exception e) {
                System.Windows.Forms.MessageBox.Show("Failed to start the script: " + Settings.ISUDFSERVERPATH + " ex: " + e.ToString());
            }
        }

        public static void StopUDFServer() {
            try {
                // Kill throws on a null field before StartUDFServer has run, on a process that
                // never started, or on one that has already exited; all of these are swallowed.
                pythonServerProcess.Kill();
            } catch (Exception e) { }
        }

    }
}
