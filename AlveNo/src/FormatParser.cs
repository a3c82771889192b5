/*
 * Decodes the binary command packets that Python scripts send, turning each into a CMD that
 * describes a cell, range, sheet or formatting request. Each packet starts with a little-endian
 * 32-bit length, followed by a 32-bit command id that indexes cmdParsers in CMDTYPES order. The
 * chosen parser reads that command's fields in sequence and returns the buffer index just past
 * them. Integers are four little-endian bytes, and strings are a 32-bit byte count followed by
 * UTF-8 text. ContainsEntireCmd confirms that a complete packet is buffered before ParseCmd is
 * called, and the caller resumes from the index ParseCmd returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveNo
{
    /// <summary>
    /// Filled by one parser per packet, and which fields are meaningful depends on type. Cell and
    /// formatting commands use x, y and worksheetName; SetFontStyle adds two numbers; JSON
    /// fills payload and content.
    /// </summary>
    class CMD
    {
        public CMDTYPES type;
        public int x;
        public int y;
        public string worksheetName;
        public string payload;
        public int[] numbers;
        public Dictionary<string, string> content;
    }

    class PARSER
    {
        /// <summary>
        /// Holds one entry per CMDTYPES value, 24 in all, in the same order. ReadCellFormula and
        /// WriteCellFormula reuse the cell parsers. Commands without fields map to parsers that
        /// consume nothing.
        /// </summary>
        private static Func<byte[], int, int, CMD, int>[] cmdParsers = new Func<byte[], int, int, CMD, int>[] { ParseUnrecognized,
                                                                                                                ParseReadCell, ParseWriteCell,                    //ReadCell, WriteCell
                                                                                                                ParseReadCell, ParseWriteCell,                    //ReadCellFormula, WriteCellFormula
                                                                                                                ParseReadNamedRange, ParseWriteNamedRange,        //ReadNamedRange, WriteNamedRange
                                                                                                                ParseChangeDefaultSheetname,                      //ChangeDefaultSheetname
                                                                                                                ParseGetWorksheetList,                            //GetWorksheetList
                                                                                                                ParseGetBackgroundColor, ParseSetBackgroundColor, //GetBackgroundColor, SetBackgroundColor
                                                                                                                ParseGetFontColor,       ParseSetFontColor,       //GetFontColor, SetFontColor
                                                                                                                ParseGetFontSize,        ParseSetFontSize,        //GetFontSize, SetFontSize
                                                                                                                ParseGetFontStyle,      ParseSetFontStyle,        //GetFontStyle, SetFontStyle
                                                                                                                ParseGetCellFormat,                               //GetCellFormat
                                                                                                                ParseRunExcelMacro,                               //RunExcelMacro
                                                                                                                ParseGetActiveCell, ParseSetActiveCell,           //GetActiveCell, SetActiveCell
                                                                                                                ParseGetActiveWorksheet, ParseSetActiveWorksheet, //GetActiveWorksheet, SetActiveWorksheet
                                                                                                                ParseJSONCmd
                                                                                            };

        /// <summary>
        /// Consumes no bytes and forces the type to Unrecognized.
        /// </summary>
        public static int ParseUnrecognized(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            ret.type = CMDTYPES.Unrecognized;
            return startIndex;
        }

        /// <summary>
        /// Reads the sheet name, then y, then x. The formatting parsers below read y and x before
        /// the sheet name, so senders must follow each command's own order.
        /// </summary>
        public static int ParseReadCell(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseString(buffer,startIndex,out ret.worksheetName);
            startIndex = parseInt32(buffer,startIndex,out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            return startIndex;
        }
        public static int ParseWriteCell(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseString(buffer, startIndex, out ret.worksheetName); 
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            // The value to write follows the coordinates as a string.
            startIndex = parseString(buffer, startIndex, out ret.payload);            
            return startIndex;
        }
        public static int ParseReadNamedRange(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseString(buffer, startIndex, out ret.worksheetName); 
            // The range name is carried in payload as a second string.
            startIndex = parseString(buffer, startIndex, out ret.payload);
            return startIndex;
        }
        public static int ParseWriteNamedRange(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            return startIndex;
        }
        public static int ParseChangeDefaultSheetname(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            return startIndex;
        }
        public static int ParseGetWorksheetList(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            return startIndex;
        }

        public static int ParseGetBackgroundColor(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            return startIndex;

        }
        public static int ParseSetBackgroundColor(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            // Same layout as the matching getter, with the new value appended as a string payload.
            // The font colour and font size setters below follow the same pattern.
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            startIndex = parseString(buffer, startIndex, out ret.payload);
            return startIndex;
        }

        public static int ParseGetFontColor(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            return startIndex;

        }
        public static int ParseSetFontColor(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            startIndex = parseString(buffer, startIndex, out ret.payload);
            return startIndex;
        }

        public static int ParseGetFontSize(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            return startIndex;

        }

        public static int ParseSetFontSize(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            startIndex = parseString(buffer, startIndex, out ret.payload);
            return startIndex;
        }

        public static int ParseGetFontStyle(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            return startIndex;

        }

        public static int ParseSetFontStyle(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            // The style command carries two integers after the sheet name, stored in numbers[0]
            // and numbers[1].
            ret.numbers = new int[2];
            startIndex = parseInt32(buffer, startIndex, out ret.numbers[0]);
            startIndex = parseInt32(buffer, startIndex, out ret.numbers[1]);
            return startIndex;
        }

        public static int ParseGetCellFormat(byte[] buffer, int startIndex, int cmdLen, CMD ret)
        {
            startIndex = parseInt32(buffer, startIndex, out ret.y);
            startIndex = parseInt32(buffer, startIndex, out ret.x);
            startIndex = parseString(buffer, startIndex, out ret.worksheetName);
            return startIndex;

        }


        public static int ParseRunExcelMacro(byte[] buffer, int startIndex, int cmdLen, CMD cmd)
        {
            // The payload string comes before the sheet name here, the reverse of the cell
            // commands.
            startIndex = parseString(buffer, startIndex, out cmd.payload);
            startIndex = parseString(buffer, startIndex, out cmd.worksheetName);
            return startIndex;
        }

        public static int ParseGetActiveCell(byte[] buffer, int startIndex, int cmdLen, CMD cmd)
        {
            return startIndex;
        }
        public static int ParseSetActiveCell(byte[] buffer, int startIndex, int cmdLen, CMD cmd)
        {
            // Reads only coordinates; no sheet name follows.
            startIndex = parseInt32(buffer, startIndex, out cmd.y);
            startIndex = parseInt32(buffer, startIndex, out cmd.x);
            return startIndex;
        }
        public static int ParseGetActiveWorksheet(byte[] buffer, int startIndex, int cmdLen, CMD cmd)
        {
            return startIndex;
        }
        public static int ParseSetActiveWorksheet(byte[] buffer, int startIndex, int cmdLen, CMD cmd)
        {
            startIndex = parseString(buffer, startIndex, out cmd.payload);
            return startIndex;
        }
        public static int ParseJSONCmd(byte[] buffer, int startIndex, int cmdLen, CMD cmd)
        {
            // The JSON arrives as one length-prefixed string and must be an object whose values
            // are all strings. A parse failure demotes the command to Unrecognized. By then the
            // index has already moved past the string, so the next packet still starts in the
            // right place.
            startIndex = parseString(buffer, startIndex, out cmd.payload);
            try
            {
                cmd.content = JsonConvert.DeserializeObject<Dictionary<string,string>>(cmd.payload);
            }
            catch(Exception e)
            {
                // We receieved an invalid json cmd
                cmd.type = CMDTYPES.Unrecognized;
            }
            
            return startIndex;
        }
        public static bool ContainsEntireCmd(byte[] buffer, int startIndex, int bufferLen)
        {
            // Check to see if we have a header with  a packet length
            if (startIndex + 3 >= bufferLen)
                return false;
            
            int packetLen;
            parseInt32(buffer, startIndex, out packetLen);
            // The length counts the bytes after the length field itself. With startIndex 0 and
            // packetLen 12, a 16-byte buffer passes (15 < 16), while a 15-byte buffer does not.
            if (startIndex + 3 + packetLen < bufferLen)
                return true;

            return false;

        }
        public static int ParseCmd(byte[] buffer, int startIndex, int bufferLen, CMD ret)
        {
            // Returns -1 without touching ret when the four length bytes aren't all present.
            if (startIndex + 3 >= bufferLen)
                return -1;

            int index = startIndex;
            int packetLen = 0;
            index = parseInt32(buffer, startIndex, out packetLen);

            int cmdIndex = 0;

            index = parseInt32(buffer, index, out cmdIndex);
            // The type is assigned before the range check, so an out-of-range id ends as
            // Unrecognized. This includes a negative id produced by a set high bit.
            ret.type = (CMDTYPES)cmdIndex;
            if (cmdIndex >= 0 && cmdIndex < cmdParsers.Length)
            {
                // cmdLen is the packet length minus the four id bytes.
                index = cmdParsers[cmdIndex].Invoke(buffer, index, packetLen - 4, ret);
            }
            else
            {
                ret.type = CMDTYPES.Unrecognized;
            }
            // The next packet starts where this one's length says it ends, whatever the parser
            // read of it; a parser that read past a too-short packet keeps its own index.
            return Math.Max(index, startIndex + 4 + packetLen);


        }

        private static int parseInt32(byte[] buffer, int startIndex, out int ret)
        {

            // Little-endian: bytes 01 02 00 00 give 0x0201, which is 513. A top byte of 0x80 or
            // more yields a negative value. Four bytes must be available from startIndex.
            ret = buffer[startIndex + 3] << 24;
            ret = ret | buffer[startIndex + 2] << 16;
            ret = ret | buffer[startIndex + 1] << 8;
            ret = ret | buffer[startIndex];
            return startIndex + 4;
        }

        private static int parseInt16(byte[] buffer, int startIndex, int ret)
        {
            return 0;
        }

        private static int parseString(byte[] buffer, int startIndex, out string ret)
        {

            int strLen = 0;
            startIndex = parseInt32(buffer, startIndex, out strLen);
            
            ret = "";
            // A non-positive length, or one longer than the bytes remaining, yields an empty
            // string and consumes only the four prefix bytes. With a prefix of 5 followed by five
            // bytes, the text is decoded and the index advances by 9.
            if (strLen > 0 && startIndex <= buffer.Length && strLen <= buffer.Length - startIndex)
            {
                ret = Encoding.UTF8.GetString(buffer, startIndex, strLen);
                startIndex += strLen;
            }
            return startIndex;

        }

    }

}
