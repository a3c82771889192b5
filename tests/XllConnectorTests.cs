/*
 * Tests XllConnector with the test acting as the UDF server. The add-in is built without its own
 * UDF server, and the test connects three sockets to port 7024 and exchanges length-prefixed JSON
 * messages over them. The ironreg and iron macros record what the connector asks of the XLL, and
 * FullRebuilds counts full recalculations. XllFileRegistrationTests checks that files registered
 * before any connection are each loaded once the sockets connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using AlveNo;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// XllConnector as EvreRelMain creates it, with the test playing the UDF server: heartbeat,
    /// call and reload connections to 7024, in that order.
    /// </summary>
    public class XllConnectorTests : IDisposable
    {
        readonly AddIn addIn = new AddIn(udfServer: false);
        readonly Socket heartbeat, call, reload;
        /// <summary>
        /// Each argument the iron macro receives, in call order.
        /// </summary>
        readonly List<string> ironCalls = new List<string>();

        public XllConnectorTests()
        {
            heartbeat = Connect();
            call = Connect();
            reload = Connect();
            addIn.Excel.Macros["ironreg"] = args => "registered " + args[0];
            addIn.Excel.Macros["iron"] = args => { lock (ironCalls) ironCalls.Add((string)args[0]); return null; };
        }

        public void Dispose()
        {
            heartbeat.Close();
            call.Close();
            reload.Close();
            addIn.Dispose();
        }

        internal static Socket Connect()
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Retries until the add-in's listener accepts. The ten-second receive timeout makes a
            // missing reply fail the test instead of hanging it.
            Ui.WaitFor(() => { try { s.Connect("127.0.0.1", 7024); return true; } catch (SocketException) { return false; } });
            s.ReceiveTimeout = 10000;
            return s;
        }

        static void Send(Socket s, params string[] pairs)
        {
            var message = new Dictionary<string, string>();
            // Arguments alternate key and value; a repeated key keeps its last value.
            for (int i = 0; i < pairs.Length; i += 2) message[pairs[i]] = pairs[i + 1];
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            // The body's length goes first as four bytes in BitConverter's machine byte order,
            // followed by the UTF-8 JSON.
            s.Send(BitConverter.GetBytes(body.Length));
            s.Send(body);
        }

        internal static Dictionary<string, string> Receive(Socket s)
        {
            byte[] length = new byte[4];
            Assert.Equal(4, s.Receive(length));
            byte[] body = new byte[BitConverter.ToInt32(length, 0)];
            // Socket.Receive may return fewer bytes than asked, so this loops until the whole
            // body, sized from the prefix, has arrived.
            for (int got = 0; got < body.Length; ) got += s.Receive(body, got, body.Length - got, SocketFlags.None);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(body));
        }

        [Fact]
        public void HeartbeatsAreAnswered()
        {
            Send(heartbeat, "beat", "ping");
            Assert.Equal("ok", Receive(heartbeat)["beat"]);
            Send(heartbeat, "beat", "ping");
            Assert.Equal("ok", Receive(heartbeat)["beat"]);
        }

        [Fact]
        public void ReloadActionsRunTheXllMacrosAndUnknownOnesGetTheErrorReply()
        {
            Send(reload, "action", "register", "name", "double");
            // register hands the whole message, as JSON, to the ironreg macro and sends the
            // macro's return value back as status.
            Assert.Equal("registered {\"action\":\"register\",\"name\":\"double\"}", Receive(reload)["status"]);
            Send(reload, "action", "unload", "name", "double");
            Assert.Equal("ok", Receive(reload)["status"]);
            Assert.Equal(new[] { "{\"action\":\"unload\",\"name\":\"double\"}" }, ironCalls);
            Send(reload, "action", "hide_error_window");
            Assert.Equal("ok", Receive(reload)["status"]);
            // An unknown action is answered under the result key, not status.
            Send(reload, "action", "fly");
            Assert.Equal("error: wrong function", Receive(reload)["result"]);

            // The answer task starts polling before the message is sent, so it is ready when the
            // box appears; Result waits for the box's text.
            var box = Ui.Answer("OK");
            Send(reload, "action", "show_error_window", "error", "NameError");
            Assert.Equal("ok", Receive(reload)["status"]);
            Assert.Contains("Error in python code: NameError", box.Result);
        }

        [Fact]
        public void RecalculationReentersEveryFormulaAndRebuilds()
        {
            Worksheet sheet = addIn.Book.Worksheets["Sheet2"];
            sheet.Cells[2, 2].Formula = "=double(21)";
            int rebuilds = addIn.Excel.FullRebuilds;
            Send(reload, "action", "recalculate");
            Assert.Equal("ok", Receive(reload)["status"]);
            // One recalculate gives exactly one full rebuild, and the formula is still in the cell
            // afterwards.
            Assert.Equal(rebuilds + 1, addIn.Excel.FullRebuilds);
            Assert.Equal("=double(21)", sheet.Cells[2, 2].Formula);
        }

        [Fact]
        public void FunctionsPyIsLoadedOnImportAndUnloadedOnRemoval()
        {
            string functions = AddIn.Root + "functions.py";
            File.WriteAllText(functions, "");
            int rebuilds = addIn.Excel.FullRebuilds;
            // Waits for the open-file dialog, types the path into it and presses Open. Ui.Act
            // clicks import on a thread of its own so the dialog doesn't block the test.
            var dialog = Ui.Answer("Open", functions);
            Ui.Act(() => addIn.Ribbon.importButton.PerformClick());
            Assert.NotNull(dialog.Result);
            // load_file arrives on the call socket with the chosen path, and a recalculation
            // follows.
            var loaded = Receive(call);
            Assert.Equal("load_file", loaded["action"]);
            Assert.Equal(functions, loaded["path"]);
            Ui.WaitFor(() => addIn.Excel.FullRebuilds > rebuilds, what: "the recalculation after load_file");

            addIn.Ribbon.dropDown1.Pick("functions.py");
            addIn.Ribbon.removeButton.PerformClick();
            // Removing the script sends unload_all on the call socket and runs the iron macro with
            // that message.
            Assert.Equal("unload_all", Receive(call)["action"]);
            Assert.Equal(new[] { "{\"action\":\"unload_all\"}" }, ironCalls);
        }
    }

    public class XllFileRegistrationTests
    {
        [Fact]
        public void FilesRegisteredBeforeTheServerConnectsAreEachLoaded()
        {
            using (var addIn = new AddIn(udfServer: false))
            {
                int rebuilds = addIn.Excel.FullRebuilds;
                addIn.Main.xllConn.registerFile("/tmp/first/functions.py");
                addIn.Main.xllConn.registerFile("/tmp/second/functions.py");
                Socket heartbeat = XllConnectorTests.Connect(), call = XllConnectorTests.Connect(), reload = XllConnectorTests.Connect();
                // The two load_file messages may arrive in either order, so the paths are sorted
                // before comparing; each message brings its own recalculation.
                var paths = new[] { XllConnectorTests.Receive(call)["path"], XllConnectorTests.Receive(call)["path"] };
                Assert.Equal(new[] { "/tmp/first/functions.py", "/tmp/second/functions.py" }, paths.OrderBy(p => p));
                Ui.WaitFor(() => addIn.Excel.FullRebuilds >= rebuilds + 2, what: "the recalculations after load_file");
                heartbeat.Close();
                call.Close();
                reload.Close();
            }
        }
    }
}
