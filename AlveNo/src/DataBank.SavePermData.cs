/*
 * Stores one pair in two phases, each repeated while Excel is busy: the first reads the count and
 * finds the key's row, the second writes it. Any other COMException gives the pair up.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
namespace AlveNo
{
  partial class DataBank
  {
    public void savePermData(string key, string value)
    {
      findHiddenSheet(true);
      int numRows = 0;
      int rowNumber = -1;
      bool success = false;
      while(!success)
      {
        try
        {
          if(hiddenSheet.Cells[1, 1].Value == null)
            numRows = 0;
          else
            numRows = (int)hiddenSheet.Cells[1, 1].Value;

          // Entries occupy rows 2 to numRows+1, so a count of 3 scans rows 2, 3 and 4.
          for (int i = 0; i < numRows; i++)
          {
            if (hiddenSheet.Cells[2 + i, 1].Value != null && hiddenSheet.Cells[2 + i, 1].Value.ToString() == key)
            {
              rowNumber = i + 2;
              break;
            }
          }
          success = true;
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
          if (HandleCOMException(ex))
            return;
        }
      }
      // Reset so the write loop runs; the row found above is reused on every retry.
      success = false;
      while(!success)
      {
        try
        {
          if (rowNumber == -1)
          {
            hiddenSheet.Cells[1, 1].Value = (numRows + 1).ToString();
            // With 3 entries, the new key goes to row 5, just below the last one.
            rowNumber = numRows + 2;
          }
          hiddenSheet.Cells[rowNumber, 1].Value = key;
          hiddenSheet.Cells[rowNumber, 2].Value = value;
          success = true;
        }
        catch (System.Runtime.InteropServices.COMException exx)
        {
          success = HandleCOMException(exx);
        }
      }
    }
  }
}
