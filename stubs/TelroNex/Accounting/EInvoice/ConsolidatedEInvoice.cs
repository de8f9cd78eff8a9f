// Stand-in for the accounting product's consolidated e-invoice handlers
// (TelroNex.Accounting.EInvoice.ConsolidatedEInvoice.ConsolidatedEInvoiceController): one handler
// per sales document table, listing the period's documents that were not submitted as e-invoices
// of their own (EInvoiceSubmission) and so go into the consolidated e-invoice.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelroNex.Data;

namespace TelroNex.Accounting.EInvoice.ConsolidatedEInvoice
{
    public class ConsolidatedEInvoiceController
    {
        public IEnumerable<ConsolidatedEInvoiceHandler> GetConsolidatedEInvoiceHandler()
        {
            return new[] { new ConsolidatedEInvoiceHandler("IV", "Invoice"), new ConsolidatedEInvoiceHandler("CS", "Cash Sale") };
        }
    }

    public class ConsolidatedEInvoiceHandler
    {
        private readonly string docType;
        private readonly string name;

        internal ConsolidatedEInvoiceHandler(string docType, string name)
        {
            this.docType = docType;
            this.name = name;
        }

        public string GetDocType()
        {
            return docType;
        }

        public string GetName()
        {
            return name;
        }

        /// <summary>
        /// The valid documents dated in the range; none in a book without the document table.
        /// </summary>
        public IEnumerable<ConsolidatedEInvoiceDocument> GetConsolidatedEInvoiceList(DBSetting dbSetting, DateTime fromDate, DateTime toDate)
        {
            StandInStore store = dbSetting.Store;
            if (Convert.ToInt64(store.Scalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", docType)) == 0) return new ConsolidatedEInvoiceDocument[0];
            DataTable documents = store.Query("SELECT * FROM [" + docType + "] d WHERE d.DocDate >= ? AND d.DocDate < ? AND IFNULL(d.Cancelled, 'F') <> 'T' AND NOT EXISTS "
                + "(SELECT 1 FROM EInvoiceSubmission s WHERE s.DocType = ? AND s.DocKey = d.DocKey) ORDER BY d.DocDate, d.DocNo", new object[] { fromDate.Date, toDate.Date.AddDays(1), docType });
            return documents.Rows.Cast<DataRow>().Select(row => new ConsolidatedEInvoiceDocument(row)).ToList();
        }
    }

    public class ConsolidatedEInvoiceDocument
    {
        internal ConsolidatedEInvoiceDocument(DataRow row)
        {
            DocKey = Convert.ToInt64(row["DocKey"]);
            DocNo = Convert.ToString(row["DocNo"]);
            DocDate = Convert.ToDateTime(row["DocDate"]);
            DebtorCode = Convert.ToString(row["DebtorCode"]);
            if (row.Table.Columns.Contains("NetTotal") && !row.IsNull("NetTotal")) NetTotal = Convert.ToDecimal(row["NetTotal"]);
        }

        public long DocKey { get; private set; }
        public string DocNo { get; private set; }
        public DateTime DocDate { get; private set; }
        public string DebtorCode { get; private set; }
        public decimal NetTotal { get; private set; }
    }
}
