/*
 * Defines the command, response and font-style codes exchanged over the socket link, plus a
 * COM-visible interface.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;

// JSON Parsing
using Newtonsoft.Json;

namespace AlveNo
{
    //message and parameter types are useful for the socket communication
    public enum CMDTYPES { Unrecognized, ReadCell, WriteCell, ReadCellFormula, WriteCellFormula, ReadNamedRange, WriteNamedRange, ChangeDefaultSheetname, GetWorksheetList, GetBackgroundColor, SetBackgroundColor, GetFontColor, SetFontColor, GetFontSize, SetFontSize, GetFontStyle, SetFontStyle, GetCellFormat, RunExcelMacro, GetActiveCell, SetActiveCell, GetActiveWorksheet, SetActiveWorksheet, JSONCmd };
    public enum RESPONSETYPE { UNRECOGNIZED, OK, GENERALERROR, STRVAL, FLOATVAL, NAMEDRANGE, WORKSHEETLIST, COLOR, FONTSIZE, FONTSTYLE, CELLFORMAT, ACTIVECELL, JSONResponse };
    /// <summary>
    /// Powers of two, so styles combine as bit flags: Bold | Italic is 3.
    /// </summary>
    public enum FONTSTYLES { Bold = 1, Italic = 2, Underline = 4, Strikethrough = 8, Subscript = 16, Superscript = 32 };

    /// <summary>
    /// ComVisible(true) exposes this interface to COM clients.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IEvreRelExcelInterface
    {
        void DoShit(string name);
    }
}
