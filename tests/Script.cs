using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using AlveNo;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A script's two connections to the script server, speaking the wire format of the README.
    /// </summary>
    sealed class Script : IDisposable
    {
        readonly Socket control, exec;

        public Script(AddIn addIn)
        {
            var connection = addIn.Connect();
            control = connection.Item1;
            exec = connection.Item2;
            Assert.Equal(new byte[4], connection.Item3);
        }

        public void Dispose()
        {
            exec.Close();
            control.Close();
        }

        /// <summary>Sends a command with int and string fields; returns the response type and a reader on its payload.</summary>
        public Tuple<RESPONSETYPE, BinaryReader> Send(CMDTYPES cmd, params object[] fields)
        {
            exec.Send(Packet((int)cmd, fields));
            return Reply();
        }

        /// <summary>A request's bytes: its length, the command id and the fields.</summary>
        public static byte[] Packet(int cmd, params object[] fields)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(cmd);
            foreach (object f in fields)
            {
                if (f is string)
                {
                    byte[] b = Encoding.UTF8.GetBytes((string)f);
                    w.Write(b.Length);
                    w.Write(b);
                }
                else w.Write((int)f);
            }
            w.Flush();
            return BitConverter.GetBytes((int)body.Length).Concat(body.ToArray()).ToArray();
        }

        /// <summary>Sends bytes as they are, each part in a segment of its own.</summary>
        public void Raw(params byte[][] parts)
        {
            foreach (byte[] part in parts)
            {
                exec.Send(part);
                System.Threading.Thread.Sleep(200);
            }
        }

        /// <summary>Reads one response: its type and a reader on its payload.</summary>
        public Tuple<RESPONSETYPE, BinaryReader> Reply()
        {
            byte[] payload = Receive(BitConverter.ToInt32(Receive(4), 0));
            var reader = new BinaryReader(new MemoryStream(payload));
            return Tuple.Create((RESPONSETYPE)reader.ReadInt32(), reader);
        }

        byte[] Receive(int count)
        {
            var data = new byte[count];
            for (int got = 0; got < count; )
            {
                int n = exec.Receive(data, got, count - got, SocketFlags.None);
                Assert.True(n > 0, "connection closed");
                got += n;
            }
            return data;
        }

        public static string String(BinaryReader r)
        {
            return Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        }

        /// <summary>Sends a command that answers OK.</summary>
        public void Ok(CMDTYPES cmd, params object[] fields)
        {
            var reply = Send(cmd, fields);
            Assert.Equal(RESPONSETYPE.OK, reply.Item1);
        }

        /// <summary>Sends a command that answers one string (STRVAL, GENERALERROR, CELLFORMAT) and returns it.</summary>
        public string Text(CMDTYPES cmd, params object[] fields)
        {
            return String(Send(cmd, fields).Item2);
        }

        /// <summary>Sends a JSON command from name and value pairs and returns the JSON object of the reply.</summary>
        public Dictionary<string, string> Json(params string[] pairs)
        {
            var content = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2) content[pairs[i]] = pairs[i + 1];
            var reply = Send(CMDTYPES.JSONCmd, JsonConvert.SerializeObject(content));
            Assert.Equal(RESPONSETYPE.JSONResponse, reply.Item1);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(String(reply.Item2));
        }

        public static readonly Dictionary<string, string> JsonOk = new Dictionary<string, string> { { "status", "ok" } };
    }
}
