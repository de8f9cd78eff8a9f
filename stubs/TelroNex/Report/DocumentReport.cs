// Stand-in for what the accounting product's document reports share: the invoicing listing
// reports (TelroNex.Invoicing.<Sales|Purchase>.<X>.<X>ListingReport) and the AR/AP and journal
// report commands (TelroNex.ARAP.<X>.<X>ReportCommand, TelroNex.GL.JournalEntry.JournalEntryReportCommand)
// hand out the data a document prints: its header rows as the table Master and its lines as
// Detail (then any further line tables, e.g. the payments of a cash sale, under their own names).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Report
{
    public abstract class DocumentReport
    {
        private readonly string[] lineTables;

        private protected DocumentReport(UserSession userSession, string masterTable, params string[] lineTables)
        {
            Store = userSession.DBSetting.Store;
            MasterTable = masterTable;
            this.lineTables = lineTables;
        }

        internal StandInStore Store { get; private set; }
        internal string MasterTable { get; private set; }

        private protected DataSet Data(IEnumerable<long> docKeys)
        {
            return Data(Store, MasterTable, docKeys, lineTables);
        }

        /// <summary>
        /// The documents with those keys in key order, their lines in line order.
        /// </summary>
        internal static DataSet Data(StandInStore store, string masterTable, IEnumerable<long> docKeys, params string[] lineTables)
        {
            string keys = string.Join(", ", docKeys.Select(key => key.ToString(CultureInfo.InvariantCulture)));
            var data = new DataSet();
            DataTable master = store.Query("SELECT * FROM [" + masterTable + "] WHERE DocKey IN (" + keys + ") ORDER BY DocKey", null);
            master.TableName = "Master";
            data.Tables.Add(master);
            for (int i = 0; i < lineTables.Length; i++)
            {
                DataTable lines = store.Query("SELECT * FROM [" + lineTables[i] + "] WHERE DocKey IN (" + keys + ") ORDER BY DocKey, Seq", null);
                lines.TableName = i == 0 ? "Detail" : lineTables[i];
                // A line's Amount is its SubTotal, so a reader of the line never falls back to the
                // document's total.
                if (lines.Columns.Contains("SubTotal") && !lines.Columns.Contains("Amount")) lines.Columns.Add("Amount", typeof(decimal), "SubTotal");
                data.Tables.Add(lines);
            }
            return data;
        }

        /// <summary>
        /// The key of the document with that number (ignoring case).
        /// </summary>
        private protected long DocKeyOf(string docNo)
        {
            object docKey = Store.Scalar("SELECT DocKey FROM [" + MasterTable + "] WHERE DocNo = ? ORDER BY DocKey DESC LIMIT 1", docNo ?? "");
            if (docKey == null) throw new ArgumentException(MasterTable + " document was not found: " + docNo);
            return Convert.ToInt64(docKey, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A sales or purchase document's listing report, which also prints one document under a layout
    /// of its report type.
    /// </summary>
    public abstract class InvoicingListingReport : DocumentReport
    {
        private readonly string reportType;

        private protected InvoicingListingReport(UserSession userSession, string reportType, string masterTable, params string[] lineTables) : base(userSession, masterTable, lineTables)
        {
            this.reportType = reportType;
        }

        public DataSet GetReportDataSource(long[] docKeys, ReportCriteria criteria)
        {
            return Data(docKeys);
        }

        public void ExportByReportName(string docNo, string outPath, ExportFormat format, string reportName)
        {
            ReportTool.Export(Store, Data(new[] { DocKeyOf(docNo) }), reportType, reportName, "", "", outPath);
        }
    }

    /// <summary>
    /// An AR/AP or journal document's report command: one document, or a listing of the documents
    /// whose keys are given comma-separated, for ReportTool to print.
    /// </summary>
    public abstract class DocumentReportCommand : DocumentReport
    {
        private protected DocumentReportCommand(UserSession userSession, string masterTable, params string[] lineTables) : base(userSession, masterTable, lineTables)
        {
        }

        public DataSet GetReportDataSource(long docKey)
        {
            return Data(new[] { docKey });
        }

        public DataSet GetDocumentListingReportDataSource(string docKeys, ReportCriteria criteria)
        {
            return Data((docKeys ?? "").Split(',').Where(key => key.Trim() != "").Select(key => long.Parse(key.Trim(), CultureInfo.InvariantCulture)));
        }
    }
}
