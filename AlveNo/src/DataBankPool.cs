using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace AlveNo
{
    /// <summary>
    /// One DataBank per workbook, made on first use and shared by every script and by the script
    /// list of that workbook. A null workbook throws, which the connection manager answers with
    /// its failure reply.
    /// </summary>
    class DataBankPool
    {
        private Dictionary<Excel.Workbook, DataBank> pool = new Dictionary<Excel.Workbook, DataBank>();

        public DataBank getDB(Excel.Workbook wb)
        {
            lock (pool)
            {
                DataBank db;
                if (!pool.TryGetValue(wb, out db))
                {
                    db = new DataBank(wb);
                    pool[wb] = db;
                }
                return db;
            }
        }
    }
}
