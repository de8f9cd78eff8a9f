// Stand-in for what the accounting product's stock document commands share (stock adjustment,
// receive, issue, transfer, UOM conversion, take, write-off and update cost, the manufacturing
// documents, and item packages): a document is a header row in <table> with its lines in
// <table>DTL, made new, opened by its number, listed, voided, deleted and handed to its report.
using System;
using System.Data;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.Report;

namespace TelroNex.Stock
{
    public abstract class StockCommandBase
    {
        private protected StockCommandBase(UserSession userSession, DBSetting dbSetting, string masterTable)
        {
            Store = dbSetting.Store;
            UserId = userSession.LoginUserID;
            MasterTable = masterTable;
        }

        internal StandInStore Store { get; private set; }
        internal string UserId { get; private set; }
        internal string MasterTable { get; private set; }
        internal string DetailTable { get { return MasterTable + "DTL"; } }

        internal DataTable[] EmptyTables()
        {
            return new[] { Store.EmptyTable(MasterTable), Store.EmptyTable(DetailTable) };
        }

        /// <summary>
        /// The header row whose keyColumn holds key, with its lines in Seq order; null when there is
        /// none. Document numbers ignore case.
        /// </summary>
        internal DataTable[] StoredTables(string keyColumn, object key)
        {
            DataTable master = Store.Rows(MasterTable, keyColumn, key ?? "");
            if (master.Rows.Count == 0) return null;
            DataTable detail = Store.Query("SELECT * FROM [" + DetailTable + "] WHERE DocKey = ? ORDER BY Seq", new[] { master.Rows[0]["DocKey"] });
            detail.TableName = DetailTable;
            return new[] { master, detail };
        }

        /// <summary>
        /// The header table's rows with the columns named, comma-separated, in the order given;
        /// a name the table does not have is refused.
        /// </summary>
        internal DataTable Listing(string columns, string orderBy)
        {
            DataColumnCollection known = Store.EmptyTable(MasterTable).Columns;
            string[] names = (columns ?? "").Split(',').Select(name => name.Trim()).ToArray();
            foreach (string name in names)
                if (!known.Contains(name)) throw new ArgumentException(MasterTable + " has no column " + name + ".");
            return Store.Query("SELECT " + string.Join(", ", names.Select(name => "[" + name + "]")) + " FROM [" + MasterTable + "] ORDER BY " + orderBy, null);
        }
    }

    /// <summary>
    /// A stock document command; subclasses name the header table and the document number prefix.
    /// </summary>
    public abstract class StockDocumentCommand : StockCommandBase
    {
        private protected StockDocumentCommand(UserSession userSession, DBSetting dbSetting, string masterTable, string docNoPrefix) : base(userSession, dbSetting, masterTable)
        {
            DocNoPrefix = docNoPrefix;
        }

        internal string DocNoPrefix { get; private set; }
        public DataTable DataTableAllMaster { get; private set; }

        public StockDocument AddNew()
        {
            return Open(EmptyTables());
        }

        /// <summary>
        /// Null when no document has that number.
        /// </summary>
        public StockDocument View(string docNo)
        {
            DataTable[] tables = StoredTables("DocNo", docNo);
            return tables == null ? null : Open(tables);
        }

        public StockDocument Edit(string docNo)
        {
            return Find("DocNo", docNo);
        }

        /// <summary>
        /// The document with that key as its report prints it (see DocumentReport).
        /// </summary>
        public DataSet GetReportDataSource(long docKey)
        {
            return DocumentReport.Data(Store, MasterTable, new[] { docKey }, DetailTable);
        }

        /// <summary>
        /// Fills DataTableAllMaster with those columns of every document, newest first.
        /// </summary>
        public void InquireAllMaster(string columns)
        {
            DataTableAllMaster = Listing(columns, "DocDate DESC, DocNo DESC");
        }

        public void CancelDocument(string docNo)
        {
            Find("DocNo", docNo).Cancel();
        }

        public void CancelDocument(long docKey)
        {
            Find("DocKey", docKey).Cancel();
        }

        public void Delete(string docNo)
        {
            Find("DocNo", docNo).Delete();
        }

        public void Delete(long docKey)
        {
            Find("DocKey", docKey).Delete();
        }

        private StockDocument Find(string keyColumn, object key)
        {
            DataTable[] tables = StoredTables(keyColumn, key);
            if (tables == null) throw new InvalidOperationException(MasterTable + " document was not found: " + key);
            return Open(tables);
        }

        private protected virtual StockDocument Open(DataTable[] tables)
        {
            return new StockDocument(this, tables);
        }
    }
}
