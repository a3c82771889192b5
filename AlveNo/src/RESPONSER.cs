/*
 * Writes the script server's responses into the exec write buffer, in the same framing PARSER
 * reads requests: an int32 (little-endian) length of what follows, the int32 RESPONSETYPE, then
 * the payload. Strings are an int32 byte count followed by UTF-8 bytes. Each method returns the
 * number of bytes to send and grows the buffer when the response does not fit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace AlveNo
{
    static class RESPONSER
    {
        /// <summary>
        /// The body (type, then payload) is built in a MemoryStream first, so its size is known
        /// before the length prefix is written. The prefix counts the type and payload but not
        /// itself. MarshallOk gives a 4-byte body, a prefix of 4 and a return of 8.
        /// </summary>
        private static int Marshall(ref byte[] buf, RESPONSETYPE type, Action<BinaryWriter> payload)
        {
            MemoryStream body = new MemoryStream();
            // BinaryWriter writes integers and doubles little-endian.
            BinaryWriter writer = new BinaryWriter(body);
            writer.Write((Int32)type);
            if (payload != null)
                payload(writer);
            writer.Flush();

            int length = 4 + (int)body.Length;
            // A buffer that is long enough is reused, and only its first length bytes are written.
            // The caller must send exactly the returned count, because later bytes may hold an
            // earlier response. A null or shorter buffer is replaced, and the ref hands the new
            // one back.
            if (buf == null || buf.Length < length)
                buf = new byte[length];
            BitConverter.GetBytes((Int32)body.Length).CopyTo(buf, 0);
            body.ToArray().CopyTo(buf, 4);
            return length;
        }

        private static void WriteString(BinaryWriter writer, String s)
        {
            // A null string is sent as an empty one with count 0. The count is of UTF-8 bytes, not
            // characters: "é" has a count of 2.
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        public static int MarshallOk(ref byte[] buf)
        {
            return Marshall(ref buf, RESPONSETYPE.OK, null);
        }

        public static int MarshallGeneralError(ref byte[] buf, String message)
        {
            return Marshall(ref buf, RESPONSETYPE.GENERALERROR, w => WriteString(w, message));
        }

        public static int MarshallStrval(ref byte[] buf, String value)
        {
            return Marshall(ref buf, RESPONSETYPE.STRVAL, w => WriteString(w, value));
        }

        /// <summary>
        /// The number of cells, then each cell's row and column.
        /// </summary>
        public static int MarshallNamedRange(ref byte[] buf, Int32[,] cells)
        {
            // cells has one row per cell, with the sheet row in column 0 and the sheet column in
            // column 1. Two cells give a payload of 4 + 2 × 8 = 20 bytes, a body of 24 and a
            // return of 28.
            return Marshall(ref buf, RESPONSETYPE.NAMEDRANGE, w =>
            {
                w.Write(cells.GetLength(0));
                for (int i = 0; i < cells.GetLength(0); i++)
                {
                    w.Write(cells[i, 0]);
                    w.Write(cells[i, 1]);
                }
            });
        }

        public static int MarshallWorksheetList(ref byte[] buf, String[] worksheets)
        {
            return Marshall(ref buf, RESPONSETYPE.WORKSHEETLIST, w =>
            {
                w.Write(worksheets.Length);
                foreach (String name in worksheets)
                    WriteString(w, name);
            });
        }

        public static int MarshallColor(ref byte[] buf, Int32 color)
        {
            return Marshall(ref buf, RESPONSETYPE.COLOR, w => w.Write(color));
        }

        public static int MarshallSize(ref byte[] buf, Double size)
        {
            // The size goes out as an 8-byte double, unlike the int32 used for colour and style.
            return Marshall(ref buf, RESPONSETYPE.FONTSIZE, w => w.Write(size));
        }

        public static int MarshallFontStyle(ref byte[] buf, Int32 styleFlags)
        {
            return Marshall(ref buf, RESPONSETYPE.FONTSTYLE, w => w.Write(styleFlags));
        }

        public static int MarshallCellFormat(ref byte[] buf, String format)
        {
            return Marshall(ref buf, RESPONSETYPE.CELLFORMAT, w => WriteString(w, format));
        }

        public static int MarshallActiveCell(ref byte[] buf, Int32 y, Int32 x)
        {
            // y is written before x.
            return Marshall(ref buf, RESPONSETYPE.ACTIVECELL, w => { w.Write(y); w.Write(x); });
        }

        public static int MarshallJSONResponse(ref byte[] buf, Dictionary<String, String> content)
        {
            // The dictionary is serialized to one JSON object and sent as a single string.
            // MarshallJSONOk sends {"status":"ok"}, which is 15 bytes, for a body of 4 + 4 + 15 =
            // 23 and a return of 27.
            return Marshall(ref buf, RESPONSETYPE.JSONResponse, w => WriteString(w, JsonConvert.SerializeObject(content)));
        }

        public static int MarshallJSONOk(ref byte[] buf)
        {
            return MarshallJSONResponse(ref buf, new Dictionary<String, String> { { "status", "ok" } });
        }

        public static int MarshallJSONError(ref byte[] buf, String message)
        {
            return MarshallJSONResponse(ref buf, new Dictionary<String, String> { { "status", "error" }, { "message", message } });
        }
    }
}
