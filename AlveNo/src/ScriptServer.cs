/*
 * Serves spreadsheet commands arriving on two already connected sockets, a control one and an exec
 * one, and carries them out through a DataBank. spawnServer starts an asynchronous receive on each
 * socket, and socketReadCallback collects the bytes for that socket. PARSER then cuts out every
 * complete command, and the callback fills in the default worksheet name and dispatches through a
 * table indexed by command type. Each processor calls the DataBank and has RESPONSER marshal a
 * reply into execWriteBuffer. sendResponse then writes the reply to the exec socket, whichever
 * socket the command came from. Commands whose type selects jsonCmdProcessor are dispatched a
 * second time, by the cmd_name entry of their content.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Microsoft.Office.Tools.Ribbon;

namespace AlveNo
{
    /// <summary>
    /// All command handling runs inside the receive callbacks started by spawnServer; the class
    /// starts no threads of its own.
    /// </summary>
    class ScriptServer
    {
        /// <summary>
        /// Stores the sockets, DataBank and starting sheet name without starting any I/O;
        /// spawnServer must be called afterwards. The defaultWorksheet value is taken as given,
        /// while later changes through changeDefaultSheetnameProcessor are checked against the
        /// workbook.
        /// </summary>
        public ScriptServer(Socket ctrlSocket, Socket execSocket, DataBank db, String defaultWorksheet)
        {
            this.ctrlSocket = ctrlSocket;
            this.execSocket = execSocket;
            this.db = db;
            // socketReadCallback indexes the processor array below by the numeric value of
            // cmd.type, so position is meaningful: slot 0 is the empty unrecognizedProcessor and
            // the last slot hands off to the JSON table. Inserting or reordering entries would
            // route command types to the wrong handler. The JSON table is matched against the
            // exact, case-sensitive cmd_name string.
            this.defaultWorksheetName = defaultWorksheet;

            //build map of processing functions
            this.cmdProcessors = new CmdProcessor[] {
                unrecognizedProcessor,
                readCellProcessor,
                writeCellProcessor,
                readCellFormulaProcessor,
                writeCellFormulaProcessor,
                readNamedRangeProcessor,
                writeNamedRangeProcessor,
                changeDefaultSheetnameProcessor,
                getWorksheetListProcessor,
                getBackgroundColorProcessor,
                setBackgroundColorProcessor,
                getFontColorProcessor,
                setFontColorProcessor,
                getFontSizeProcessor,
                setFontSizeProcessor,
                getFontStyleProcessor,
                setFontStyleProcessor,
                getCellFormatProcessor,
                runExcelMacroProcessor,
                getActiveCellProcessor,
                setActiveCellProcessor,
                getActiveWorksheetProcessor,
                setActiveWorksheetProcessor,
                jsonCmdProcessor
            };

            //build map of json command processors
            this.jsonCmdProcessors = new Dictionary<String, CmdProcessor> {
                {"add_new_sheet", addSheetProcessor},
                {"remove_sheet", removeSheetProcessor},
                {"rename_sheet", renameSheetProcessor},
                {"clear_sheet", clearSheetProcessor},
                {"set_named_range", setNamedRangeProcessor},
                {"clear_row", clearRowProcessor},
                {"clear_column", clearColumnProcessor},
                {"auto_fit_range", autoFitProcessor},
                {"get_version", getVersionProcessor},
                {"merge_cells", mergeCellsProcessor},
                {"get_cell_align", getCellAlignmentProcessor},
                {"set_cell_align", setCellAlignmentProcessor},
                {"insert_row", insertRowProcessor},
                {"insert_col", insertColProcessor},
                {"update_pivot_tables", updatePivotTablesProcessor},
                {"refresh_pivot_tables", refreshPivotTablesProcessor},
                {"remove_rows_batched", removeRowsBatchedProcessor},
                {"remove_cols_batched", removeColsBatchedProcessor}
            };
        }

        private CmdProcessor[] cmdProcessors;
        /// <summary>
        /// Every processor marshals its reply into this array, and sendResponse sends the returned
        /// length from index 0. Because the array is passed by ref, RESPONSER may replace it with
        /// another array.
        /// </summary>
        private byte[] execWriteBuffer = new byte[WRITEBUFFERSIZE];
        // Commands from the control and exec connections share execWriteBuffer, one at a time.
        private readonly Object execWriteLock = new Object();
        /// <summary>
        /// Bounds the unparsed bytes held per socket, including any partial command carried over
        /// between reads.
        /// </summary>
        private const int READBUFFERSIZE = 65536;
        private const int WRITEBUFFERSIZE = 65536;

        /// <summary>
        /// Second-level dispatch for commands routed to jsonCmdProcessor, keyed by the cmd_name
        /// value in cmd.content.
        /// </summary>
        private Dictionary<String, CmdProcessor> jsonCmdProcessors;
        /// <summary>
        /// Substituted into any command whose worksheet name is null or empty; it can change at
        /// runtime through changeDefaultSheetnameProcessor.
        /// </summary>
        private String defaultWorksheetName;

        /// <summary>
        /// Only read from; replies to commands received here are sent on execSocket.
        /// </summary>
        private Socket ctrlSocket;
        private Socket execSocket;
        private DataBank db;

        
        /// <summary>
        /// Per-socket receive state, passed as the async state object so each callback knows which
        /// socket and buffer it serves. Between callbacks, readBuffer holds bytesReceived bytes of
        /// not-yet-parsed data starting at index 0.
        /// </summary>
        private class AsyncReadState
        {
            public Socket s;
            public Byte[] readBuffer = new Byte[READBUFFERSIZE];
            public Int32 bytesReceived;
        }

        /// <summary>
        /// Shared signature of all processors; each reads the fields it needs from cmd and writes
        /// its own reply.
        /// </summary>
        private delegate void CmdProcessor(CMD cmd);

        /// <summary>
        /// Starts one receive per socket and returns at once. Each callback re-arms its own socket,
        /// so the two sockets are read independently from then on.
        /// </summary>
        public void spawnServer()
        {
            AsyncReadState ctrlRead = new AsyncReadState();
            ctrlRead.s = ctrlSocket;
            ctrlSocket.BeginReceive(ctrlRead.readBuffer, 0, READBUFFERSIZE, SocketFlags.None, new AsyncCallback(socketReadCallback), ctrlRead);

            AsyncReadState execRead = new AsyncReadState();
            execRead.s = execSocket;
            execSocket.BeginReceive(execRead.readBuffer, 0, READBUFFERSIZE, SocketFlags.None, new AsyncCallback(socketReadCallback), execRead);
        }

        private void socketReadCallback(IAsyncResult ar)
        {
            // Without a state object or socket there is nothing to re-arm, so reading on that
            // socket simply stops.
            AsyncReadState s = (AsyncReadState)ar.AsyncState;
            if (s == null) return;
            Socket work = s.s;
            if (work == null) return;
            Int32 read = 0;
            try
            {
                // EndReceive returns 0 once the peer has closed. An exception ends reading on this
                // socket, because no new receive is started after the return.
                read = work.EndReceive(ar);             
            }
            catch
            {
                return;
            }
            // The new bytes were received directly after those kept from earlier reads, so adding
            // the count keeps the front-of-buffer invariant.
            s.bytesReceived += read;

            //parse any complete commands that are available
            int posn = 0;
            while (posn < READBUFFERSIZE && PARSER.ContainsEntireCmd(s.readBuffer, posn, s.bytesReceived))
            {
                CMD cmd = new CMD();
                // ParseCmd returns the position just past the command it consumed. This lets
                // several commands that arrived in one read all be handled before the next
                // receive. After the worksheet substitution below, the processor runs while
                // holding execWriteLock, which covers both marshalling and sending.
                posn = PARSER.ParseCmd(s.readBuffer, posn, s.bytesReceived, cmd);
                
                //if user does not designate a worksheetname -> decide this by default WS
                if (cmd.worksheetName == null || cmd.worksheetName.Equals(""))
                {
                    // An empty or missing sheet name means "use the current default", so later
                    // processors never see an empty name from the wire.
                    cmd.worksheetName = defaultWorksheetName;                                                                            
                }

                //dispatch to correct processor
                lock (execWriteLock)
                    cmdProcessors[(int)cmd.type](cmd);
                
            }

            //move rest of buffer to front
            if (posn < s.bytesReceived)
            {
                // Example: with 100 bytes buffered and posn at 70 after parsing, the 30 leftover
                // bytes move to indexes 0 to 29. bytesReceived becomes 30, and the next receive
                // starts at offset 30 with room for 65506 bytes.
                Array.Copy(s.readBuffer, posn, s.readBuffer, 0, s.bytesReceived - posn); 
            }

            //adjust new idx for reading
            s.bytesReceived -= posn;

            //loop the waiting-for-data for another read
            if (read > 0)
            {
                // Re-armed only when data arrived; a zero-byte read means the peer closed, and a
                // failure to start the new receive also ends reading on this socket.
                try
                {
                    // Receives after the partial command kept at the front of the buffer.
                    s.s.BeginReceive(s.readBuffer, s.bytesReceived, READBUFFERSIZE - s.bytesReceived, SocketFlags.None, new AsyncCallback(socketReadCallback), s);
                }
                catch (Exception e)
                {
                    return;
                }
            }

        }

        /// <summary>
        /// Slot 0 of the table; it sends no reply.
        /// </summary>
        private void unrecognizedProcessor(CMD cmd) {}

        /// <summary>
        /// Positional commands like this one reply with plain ok or general-error frames. Handlers
        /// reached through jsonCmdProcessor use the JSON frames instead.
        /// </summary>
        private void writeCellProcessor(CMD cmd)
        {
            Boolean success = db.writeCell(cmd.y, cmd.x, cmd.payload, cmd.worksheetName);
            Int32 length = 0;
            if (!success) length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "Failed to write to the cell");
            else length = RESPONSER.MarshallOk(ref execWriteBuffer);
            sendResponse(length);
        }

        /// <summary>
        /// payload is overwritten through the out parameter. On failure only the error frame is
        /// sent and payload is not used.
        /// </summary>
        private void readCellProcessor(CMD cmd)
        {
            String payload = "";
            Boolean success = db.readCell(out payload, cmd.y, cmd.x, cmd.worksheetName);
            Int32 length = 0;
            if (!success) length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "Failed to read the cell");
            else length = RESPONSER.MarshallStrval(ref execWriteBuffer, payload);
            sendResponse(length);
        }

        /// <summary>
        /// Same flow as writeCellProcessor, but the payload is handed to db as a formula rather
        /// than a value.
        /// </summary>
        private void writeCellFormulaProcessor(CMD cmd)
        {
            Boolean success = db.writeCellFormula(cmd.y, cmd.x, cmd.payload, cmd.worksheetName);
            Int32 length = 0;

            if (!success) length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "Failed to write formula to cell");
            else length = RESPONSER.MarshallOk(ref execWriteBuffer);
            sendResponse(length);
        }

        /// <summary>
        /// Returns the formula text through MarshallStrval, using the same string frame as a plain
        /// cell read.
        /// </summary>
        private void readCellFormulaProcessor(CMD cmd)
        {
            String payload = "";

            Boolean success = db.readCellFormula(out payload, cmd.y, cmd.x, cmd.worksheetName);
            Int32 length = 0;
            if (!success) length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "Failed to read the cell");
            else length = RESPONSER.MarshallStrval(ref execWriteBuffer, payload);
            sendResponse(length);
        }

        /// <summary>
        /// Here cmd.payload carries the range name, and the result comes back as an Int32 matrix
        /// that MarshallNamedRange serialises.
        /// </summary>
        private void readNamedRangeProcessor(CMD cmd)
        {
            Int32[,] payload = null;

            Boolean success = db.readNamedRange(out payload, cmd.worksheetName, cmd.payload);
            Int32 length = 0;
            if (!success) length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "Failed to read the range");
            else length = RESPONSER.MarshallNamedRange(ref execWriteBuffer, payload);
            sendResponse(length);
        }

        private void writeNamedRangeProcessor(CMD cmd)
        {
        }

        /// <summary>
        /// The new default is accepted only when db reports that the sheet exists. Because an empty
        /// name was already replaced by the current default, sending an empty name re-selects the
        /// current default and replies ok if that sheet exists.
        /// </summary>
        private void changeDefaultSheetnameProcessor(CMD cmd)
        {
            Int32 length = 0;
            if (db.containsWorksheet(cmd.worksheetName))
            {
                defaultWorksheetName = cmd.worksheetName;
                length = RESPONSER.MarshallOk(ref execWriteBuffer);
            }
            else
            {
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "Sheet name not found");
            }
            sendResponse(length);
        }

        /// <summary>
        /// Has no failure branch: whatever array db returns is marshalled as it is.
        /// </summary>
        private void getWorksheetListProcessor(CMD cmd)
        {
            Int32 length = 0;
            String[] worksheets = db.getWorksheetList();
            length = RESPONSER.MarshallWorksheetList(ref execWriteBuffer, worksheets);
            sendResponse(length);
        }

        /// <summary>
        /// The colour travels as a single Int32 in both directions, so the value read here can be
        /// sent back unchanged to setBackgroundColorProcessor.
        /// </summary>
        private void getBackgroundColorProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;

            Int32 color = 0;
            success = db.getBackgroundColor(cmd.y, cmd.x, cmd.worksheetName, out color); //get fill color
    
            if (success)
                length = RESPONSER.MarshallColor(ref execWriteBuffer, color);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "Failed to get the color");
            
            sendResponse(length);
        }

        private void setBackgroundColorProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;
            Int32 colorValue = 0;

            // A payload that is not a whole decimal Int32, such as "0xFF" or "12.5", fails here,
            // and db is never called.
            success = Int32.TryParse(cmd.payload, out colorValue);
            if (success)  success = db.setBackgroundColor(cmd.y, cmd.x, cmd.worksheetName, colorValue);

            if (success)
                length = RESPONSER.MarshallOk(ref execWriteBuffer);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to set the background color");

            sendResponse(length);
        }

        /// <summary>
        /// Mirrors getBackgroundColorProcessor, but reads the font colour instead of the fill.
        /// </summary>
        private void getFontColorProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;

            Int32 color = 0;
            success = db.getFontColor(cmd.y, cmd.x, cmd.worksheetName, out color);

            if (success)
                length = RESPONSER.MarshallColor(ref execWriteBuffer, color);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to get font color");

            sendResponse(length);


        }

        /// <summary>
        /// Uses the same decimal Int32 parsing rule as setBackgroundColorProcessor, and db is
        /// skipped when the payload does not parse.
        /// </summary>
        private void setFontColorProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;
            Int32 colorValue = 0;

            success = Int32.TryParse(cmd.payload, out colorValue);
            if (success) success = db.setFontColor(cmd.y, cmd.x, cmd.worksheetName, colorValue);

            if (success)
                length = RESPONSER.MarshallOk(ref execWriteBuffer);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to set font color");

            sendResponse(length);


        }

        /// <summary>
        /// The size is read as a Double and sent with MarshallSize, so fractional sizes can be
        /// reported.
        /// </summary>
        private void getFontSizeProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;

            Double size = 0;
            success = db.getFontSize(cmd.y, cmd.x, cmd.worksheetName, out size);

            if (success)
                length = RESPONSER.MarshallSize(ref execWriteBuffer, size);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to get font size");

            sendResponse(length);

        }

        private void setFontSizeProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;
            Int32 size = 0;

            // Only whole numbers parse: "12" is applied, while "12.5" is rejected with an error
            // even though getFontSizeProcessor can report such a size.
            success = Int32.TryParse(cmd.payload, out size);
            if (success) success = db.setFontSize(cmd.y, cmd.x, cmd.worksheetName, size);

            if (success)
                length = RESPONSER.MarshallOk(ref execWriteBuffer);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to set font size");

            sendResponse(length);
        }


        /// <summary>
        /// All style flags come back packed in one Int32, and MarshallFontStyle turns that value
        /// into the reply.
        /// </summary>
        private void getFontStyleProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;

            Int32 styleVals = 0;
            success = db.getFontStyle(cmd.y, cmd.x, cmd.worksheetName, out styleVals);

            if (success)
                length = RESPONSER.MarshallFontStyle(ref execWriteBuffer, styleVals);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to get font style");

            sendResponse(length);


        }

        /// <summary>
        /// Only a second number equal to exactly 1 switches the styles on; 0, 2 or -1 all switch
        /// them off. The first number is passed through unchanged as the style value.
        /// </summary>
        private void setFontStyleProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;

            //cmd.numbers[0] represents font style numeric value
            //cmd.numbers[1] turns those styles on (1) or off
            success = db.setFontStyle(cmd.y, cmd.x, cmd.worksheetName, cmd.numbers[0], (cmd.numbers[1] == 1));

            if (success)
                length = RESPONSER.MarshallOk(ref execWriteBuffer);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to set font style");

            sendResponse(length);

        }


        /// <summary>
        /// The format comes back as a string from db and is sent in its own cell-format frame.
        /// </summary>
        private void getCellFormatProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = false;

            String format = "";
            success = db.getCellFormat(cmd.y, cmd.x, cmd.worksheetName, out format);

            if (success)
                length = RESPONSER.MarshallCellFormat(ref execWriteBuffer, format);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to get cell formatting");

            sendResponse(length);
        }

        /// <summary>
        /// Passes the worksheet name and the payload to runMacro and reports only success or
        /// failure; nothing the macro produces is returned to the client.
        /// </summary>
        private void runExcelMacroProcessor(CMD cmd)
        {
            Boolean success = false;

            success = db.runMacro(cmd.worksheetName, cmd.payload);

            Int32 length = 0;
            if (success)
                length = RESPONSER.MarshallOk(ref execWriteBuffer);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to execute the macro");

            sendResponse(length);
        }

        /// <summary>
        /// The sheet comes from cmd.worksheetName, which may be the default. y and x are filled
        /// through out parameters and marshalled in that order.
        /// </summary>
        private void getActiveCellProcessor(CMD cmd)
        {
            Int32 x;
            Int32 y;
            
            Boolean success = db.getActiveCell(cmd.worksheetName, out y, out x);

            Int32 length = 0;

            if (success)
                length = RESPONSER.MarshallActiveCell(ref execWriteBuffer, y, x);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to get active cell");
            
            sendResponse(length);
        }

        private void setActiveCellProcessor(CMD cmd)
        {
            Boolean success;

            success = db.setActiveCell(cmd.worksheetName, cmd.y, cmd.x);

            Int32 length = 0;
            if (success)
                length = RESPONSER.MarshallOk(ref execWriteBuffer);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to set active cell");

            sendResponse(length);
        }

        /// <summary>
        /// Ignores the command's sheet name; the reply names whichever sheet db reports as active.
        /// </summary>
        private void getActiveWorksheetProcessor(CMD cmd)
        {
            String sheetname = "";

            Boolean success = db.getActiveWorksheet(out sheetname);

            Int32 length = 0;
            if (success)
                length = RESPONSER.MarshallStrval(ref execWriteBuffer, sheetname);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to get active worksheet");

            sendResponse(length);
        }

        /// <summary>
        /// The sheet name is taken from cmd.payload, not cmd.worksheetName, so the default-sheet
        /// substitution has no effect on this command.
        /// </summary>
        private void setActiveWorksheetProcessor(CMD cmd)
        {
            Boolean success = false;
            success = db.setUserActiveWorksheet(cmd.payload);

            Int32 length = 0;
            if (success)
                length = RESPONSER.MarshallOk(ref execWriteBuffer);
            else
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "failed to set active worksheet");

            sendResponse(length);

        }

        /// <summary>
        /// Requires a cmd_name key in cmd.content whose value is registered in jsonCmdProcessors.
        /// If either is missing, the client gets a general error frame rather than a JSON one.
        /// </summary>
        private void jsonCmdProcessor(CMD cmd)
        {
            Int32 length = 0;
            if (cmd.content.ContainsKey("cmd_name") && jsonCmdProcessors.ContainsKey(cmd.content["cmd_name"]))
            {
                jsonCmdProcessors[cmd.content["cmd_name"]](cmd);
            }
            else
            {
                length = RESPONSER.MarshallGeneralError(ref execWriteBuffer, "incorrect command format");
            }

            sendResponse(length);
        }

        /// <summary>
        /// JSON handlers take the sheet from content["sheet_name"], not cmd.worksheetName, so the
        /// default sheet does not apply to them.
        /// </summary>
        private void addSheetProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            success = db.addNewSheet(cmd.content["sheet_name"]);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to add new sheet");
            sendResponse(length);
        }

        private void removeSheetProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            success = db.removeSheet(cmd.content["sheet_name"]);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to remove sheet");
            sendResponse(length);
        }

        /// <summary>
        /// Both names come from content, and db decides whether the rename succeeds.
        /// </summary>
        private void renameSheetProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            success = db.renameSheet(cmd.content["old_name"], cmd.content["new_name"]);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to rename sheet");
            sendResponse(length);
        }

        private void clearSheetProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            success = db.clearSheet(cmd.content["sheet_name"]);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to clear sheet");
            sendResponse(length);
        }

        /// <summary>
        /// Expects n_points plus keys y_0, x_0, y_1, x_1 and so on, along with sheet_name and
        /// range_name. Each point is stored as a row of pts, with y in column 0 and x in column 1.
        /// </summary>
        private void setNamedRangeProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            Int32 n_points = 0;
            success = Int32.TryParse(cmd.content["n_points"], out n_points);
            // The upper bound is half the number of content entries, since each point needs two
            // keys. Example: cmd_name, sheet_name, range_name, n_points, y_0, x_0, y_1 and x_1
            // make 8 entries, so at most 4 points. A value of 2 passes, and so does 0, which sends
            // an empty 0-by-2 array.
            if (success && (n_points < 0 || n_points > cmd.content.Count / 2)) success = false;
            Int32[,] pts = null;
            if (success)
            {
                pts = new Int32[n_points, 2];
                // Stops at the first coordinate that fails to parse, and success stays false.
                for (Int32 i = 0; i < n_points && success != false; i += 1)
                {
                    success = Int32.TryParse(cmd.content["y_" + i.ToString()], out pts[i, 0]);
                    if (success) success = Int32.TryParse(cmd.content["x_" + i.ToString()], out pts[i, 1]);
                }
            }
            // db is called only when every coordinate parsed.
            if(success)
                success = db.writeNamedRange(cmd.content["sheet_name"], cmd.content["range_name"], pts);
            
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to set named range");

            sendResponse(length);
            
        }

        /// <summary>
        /// The shift flag is set by the mere presence of a shift_content key, whatever its value.
        /// The error wording follows the same flag, so the client can tell which kind of request
        /// failed.
        /// </summary>
        private void clearRowProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            Int32 row_number = 0;
            success = Int32.TryParse(cmd.content["row_number"], out row_number);
            if (success)
            {
                success = db.clearRow(cmd.content["sheet_name"], row_number, cmd.content.ContainsKey("shift_content"));
            }

            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else if (cmd.content.ContainsKey("shift_content")) length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to delete row");
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to clear row");

            sendResponse(length);
        }

        /// <summary>
        /// Column counterpart of clearRowProcessor, with the same presence-based shift flag and
        /// error wording.
        /// </summary>
        private void clearColumnProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            Int32 col_number = 0;
            success = Int32.TryParse(cmd.content["col_number"], out col_number);
            if (success)
            {
                success = db.clearColumn(cmd.content["sheet_name"], col_number, cmd.content.ContainsKey("shift_content"));
            }

            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else if (cmd.content.ContainsKey("shift_content")) length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to delete column");
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to clear column");

            sendResponse(length);
        }

        /// <summary>
        /// Calls clearRow on the same index start, end - start + 1 times, with the shift flag set.
        /// The index is never advanced, so each call acts on whatever row has moved into position
        /// start.
        /// </summary>
        private void removeRowsBatchedProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            Int32 start = 0;
            Int32 end = 0;

            success = Int32.TryParse(cmd.content["row_start"], out start);
            if (success) success = Int32.TryParse(cmd.content["row_end"], out end);

            // Example: row_start 3 and row_end 5 give three calls on row 3. If row_end is below
            // row_start, the loop runs zero times and the reply is ok. The loop stops at the first
            // failed call.
            for (int i = 0; i <= end-start && success != false; i += 1)
            {
                success = db.clearRow(cmd.content["sheet_name"], start, true);
            }

            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to remove multiple rows");

            sendResponse(length);
        }

        /// <summary>
        /// Column counterpart of removeRowsBatchedProcessor: it calls clearColumn on col_start
        /// repeatedly, with shifting on.
        /// </summary>
        private void removeColsBatchedProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success;
            Int32 start = 0;
            Int32 end = 0;

            success = Int32.TryParse(cmd.content["col_start"], out start);
            if (success) success = Int32.TryParse(cmd.content["col_end"], out end);

            for (int i = 0; i <= end - start && success != false; i += 1)
            {
                success = db.clearColumn(cmd.content["sheet_name"], start, true);
            }

            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to remove multiple columns");

            sendResponse(length);
        }

        /// <summary>
        /// The range is given by name in range_name and resolved on the sheet named in sheet_name.
        /// </summary>
        private void autoFitProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = db.autoFitRange(cmd.content["sheet_name"], cmd.content["range_name"]);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to autofit range");
            sendResponse(length); 
        }

        /// <summary>
        /// The TryParse results are not checked, so a y or x that does not parse reaches db as 0.
        /// </summary>
        private void getCellAlignmentProcessor(CMD cmd)
        {
            Int32 length = 0;
            String align = "";
            Int32 row, col;
            Int32.TryParse(cmd.content["y"], out row);
            Int32.TryParse(cmd.content["x"], out col);

            Boolean success = db.getCellAlignment(cmd.content["sheet_name"], row, col, out align);
            // On success the reply is a JSON object with a single align entry.
            if (success) length = RESPONSER.MarshallJSONResponse(ref execWriteBuffer, new Dictionary<String, String>
            { {"align", align} });
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to get cell alignment");
            
            sendResponse(length);

        }

        /// <summary>
        /// Uses the same unchecked parsing as getCellAlignmentProcessor; the align string is passed
        /// to db unchanged.
        /// </summary>
        private void setCellAlignmentProcessor(CMD cmd)
        {
            Int32 length = 0;
            Int32 row, col;
            Int32.TryParse(cmd.content["y"], out row);
            Int32.TryParse(cmd.content["x"], out col);

            Boolean success = db.setCellAlignment(cmd.content["sheet_name"], row, col, cmd.content["align"]);

            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to set cell alignment");

            sendResponse(length);
        }

        /// <summary>
        /// Like autoFitProcessor, this names the range in range_name on the sheet given by
        /// sheet_name.
        /// </summary>
        private void mergeCellsProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = db.mergeCells(cmd.content["sheet_name"], cmd.content["range_name"]);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to merge cells");
            sendResponse(length);
        }

        /// <summary>
        /// An unparsable row_number reaches db as 0, because the TryParse result is not checked.
        /// </summary>
        private void insertRowProcessor(CMD cmd)
        {
            Int32 length = 0;
            Int32 row_number = 0;
            Int32.TryParse(cmd.content["row_number"], out row_number);
            Boolean success = db.insertRow(cmd.content["sheet_name"], row_number);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to insert row");
            sendResponse(length);
        }

        /// <summary>
        /// An unparsable col_number reaches db as 0, for the same reason.
        /// </summary>
        private void insertColProcessor(CMD cmd)
        {
            Int32 length = 0;
            Int32 col_number = 0;
            Int32.TryParse(cmd.content["col_number"], out col_number);
            Boolean success = db.insertColumn(cmd.content["sheet_name"], col_number);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to insert column");
            sendResponse(length);
        }

        /// <summary>
        /// Acts on every pivot table of the sheet named in sheet_name through updateAllPivotTables.
        /// </summary>
        private void updatePivotTablesProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = db.updateAllPivotTables(cmd.content["sheet_name"]);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to update pivot tables");
            sendResponse(length);
        }

        /// <summary>
        /// Same shape as updatePivotTablesProcessor, but calls refreshAllPivotTables.
        /// </summary>
        private void refreshPivotTablesProcessor(CMD cmd)
        {
            Int32 length = 0;
            Boolean success = db.refreshAllPivotTables(cmd.content["sheet_name"]);
            if (success) length = RESPONSER.MarshallJSONOk(ref execWriteBuffer);
            else length = RESPONSER.MarshallJSONError(ref execWriteBuffer, "failed to refresh pivot tables");
            sendResponse(length);
        }

        /// <summary>
        /// Needs no sheet or other content fields; it replies with a JSON object holding a version
        /// entry taken from Stats.
        /// </summary>
        private void getVersionProcessor(CMD cmd)
        {
            Int32 length = 0;
            String version_number = Stats.GetVersionNumber();
            length = RESPONSER.MarshallJSONResponse(ref execWriteBuffer, new Dictionary<String, String>
            { { "version", version_number} });
            sendResponse(length);
        }

        /// <summary>
        /// Sends len bytes from offset 0 of execWriteBuffer on execSocket. Callers run inside the
        /// dispatch lock taken in socketReadCallback. Send errors are dropped, so processing
        /// continues with the next command.
        /// </summary>
        private void sendResponse(Int32 len)
        {
            try
            {
                execSocket.Send(execWriteBuffer, len, SocketFlags.None);
            }
            catch (Exception e)
            { return; }
        }

    }
}
