// Stand-in for what the accounting product's GL documents share: journal entries
// (TelroNex.GL.JournalEntry) and cash book entries (TelroNex.GL.CashBook), each a header row with
// its lines, and their commands, which find a document by DocKey or DocNo, list, void and delete
// documents.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.Document;

namespace TelroNex.GL
{
    public abstract class GLDocument : StandInDocument
    {
        private readonly string userId;

        /// <summary>
        /// A new document starts valid, in the book's local currency at rate 1.
        /// </summary>
        private protected GLDocument(StandInStore store, string userId, string docNoPrefix, DataTable master, DataTable detail) : base(store, docNoPrefix, master, detail)
        {
            this.userId = userId;
            if (!IsNew) return;
            Set("Cancelled", false);
            Set("CurrencyCode", store.Scalar("SELECT LocalCurrencyCode FROM Profile LIMIT 1"));
            Set("CurrencyRate", 1m);
        }

        public DataTable DataTableMaster { get { return Row.Table; } }
        public DataTable DataTableDetail { get { return Detail; } }
        public int DetailCount { get { return Detail.Rows.Count; } }
        public string CurrencyCode { get { return Text("CurrencyCode"); } set { Set("CurrencyCode", value); } }
        public decimal CurrencyRate { get { return Number("CurrencyRate"); } set { Set("CurrencyRate", value); } }
        public string Note { get { return Text("Note"); } set { Set("Note", value); } }

        public void EndEdit()
        {
        }

        /// <summary>
        /// Refreshes the totals the header keeps from the lines.
        /// </summary>
        public abstract void RecalculateNetTotal();

        public abstract bool Validate();

        protected static decimal Sum(DataTable lines, string column)
        {
            return lines.Rows.Cast<DataRow>().Sum(line => line.IsNull(column) ? 0m : Convert.ToDecimal(line[column], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A new line whose amounts start at 0.
        /// </summary>
        private protected DataRow NewAmountLine(DataTable lines)
        {
            DataRow line = NewLineRow(lines);
            foreach (DataColumn column in lines.Columns)
                if (column.DataType == typeof(decimal)) line[column] = 0m;
            return line;
        }

        /// <summary>
        /// Refuses a document number that another document of the table has; the header keeps the
        /// refreshed totals and the saving user.
        /// </summary>
        public override void Save()
        {
            if (!string.IsNullOrWhiteSpace(DocNo) && Convert.ToInt64(Store.Scalar("SELECT COUNT(*) FROM [" + Row.Table.TableName + "] WHERE DocNo = ? AND DocKey <> ?", DocNo, IsNew ? 0 : DocKey)) > 0)
                throw new InvalidOperationException("Document number " + DocNo + " already exists.");
            RecalculateNetTotal();
            Set("LastModifiedUserID", userId);
            base.Save();
        }

        /// <summary>
        /// False when the document is void already.
        /// </summary>
        internal bool Cancel()
        {
            if (Cancelled) return false;
            Set("Cancelled", true);
            Set("LastModifiedUserID", userId);
            Store.Save(Row.Table);
            return true;
        }

        internal virtual void Delete()
        {
            Store.Execute("DELETE FROM [" + Detail.TableName + "] WHERE DocKey = ?", DocKey);
            Store.Execute("DELETE FROM [" + Row.Table.TableName + "] WHERE DocKey = ?", DocKey);
        }
    }

    public abstract class GLDocument<TLine> : GLDocument where TLine : GLLine
    {
        private protected GLDocument(StandInStore store, string userId, string docNoPrefix, DataTable master, DataTable detail) : base(store, userId, docNoPrefix, master, detail)
        {
        }

        public TLine AddDetail()
        {
            return Line(NewAmountLine(Detail));
        }

        public TLine EditDetail(int index)
        {
            return Line(Detail.Rows[index]);
        }

        public TLine GetDetailByDtlKey(long dtlKey)
        {
            DataRow line = DetailRow(dtlKey);
            return line == null ? null : Line(line);
        }

        private protected abstract TLine Line(DataRow row);
    }

    public abstract class GLLine : StandInRecord
    {
        protected GLLine(DataRow row) : base(row)
        {
        }

        public long DtlKey { get { return (long)Number("DtlKey"); } }

        public void EndEdit()
        {
        }
    }

    /// <summary>
    /// A line that posts to a GL account, of a journal entry or a cash book entry.
    /// </summary>
    public abstract class GLAccountLine : GLLine
    {
        protected GLAccountLine(DataRow row) : base(row)
        {
        }

        public string AccNo { get { return Text("AccNo"); } set { Set("AccNo", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public string ProjNo { get { return Text("ProjNo"); } set { Set("ProjNo", value); } }
        public string DeptNo { get { return Text("DeptNo"); } set { Set("DeptNo", value); } }
        public string TaxCode { get { return Text("TaxCode"); } set { Set("TaxCode", value); } }
    }

    public abstract class GLDocumentCommand<TDocument> where TDocument : GLDocument
    {
        private readonly string table;
        private readonly string documentName;

        private protected GLDocumentCommand(UserSession userSession, DBSetting dbSetting, string table, string documentName)
        {
            Store = dbSetting.Store;
            UserId = userSession.LoginUserID;
            this.table = table;
            this.documentName = documentName;
        }

        internal StandInStore Store { get; private set; }
        internal string UserId { get; private set; }
        public DataTable DataTableAllMaster { get; private set; }

        /// <summary>
        /// The document of a header row, stored or new.
        /// </summary>
        private protected abstract TDocument Document(DataTable master);

        private protected TDocument NewDocument()
        {
            DataTable master = Store.EmptyTable(table);
            master.Rows.Add(master.NewRow());
            return Document(master);
        }

        /// <summary>
        /// The stored rows of a line table for the document of the header row, by Seq; none for a
        /// new document.
        /// </summary>
        private protected DataTable Lines(string lineTable, DataTable master)
        {
            if (master.Rows[0].IsNull("DocKey")) return Store.EmptyTable(lineTable);
            DataTable lines = Store.Query("SELECT * FROM [" + lineTable + "] WHERE DocKey = ? ORDER BY Seq", new[] { master.Rows[0]["DocKey"] });
            lines.TableName = lineTable;
            return lines;
        }

        private TDocument Find(string column, object key)
        {
            DataTable master = Store.Rows(table, column, key);
            return master.Rows.Count == 0 ? null : Document(master);
        }

        public TDocument View(long docKey)
        {
            return Find("DocKey", docKey);
        }

        public TDocument View(string docNo)
        {
            return Find("DocNo", docNo ?? "");
        }

        /// <summary>
        /// Null for a void document, which cannot be edited.
        /// </summary>
        public TDocument Edit(long docKey)
        {
            return Editable(View(docKey));
        }

        public TDocument Edit(string docNo)
        {
            return Editable(View(docNo));
        }

        private static TDocument Editable(TDocument document)
        {
            return document == null || document.Cancelled ? null : document;
        }

        /// <summary>
        /// False when the document is void already.
        /// </summary>
        public bool CancelDocument(long docKey)
        {
            return Existing(View(docKey), docKey).Cancel();
        }

        public bool CancelDocument(string docNo)
        {
            return Existing(View(docNo), docNo).Cancel();
        }

        public void Delete(long docKey)
        {
            Existing(View(docKey), docKey).Delete();
        }

        public void Delete(string docNo)
        {
            Existing(View(docNo), docNo).Delete();
        }

        private TDocument Existing(TDocument document, object key)
        {
            if (document == null) throw new InvalidOperationException(documentName + " was not found: " + key);
            return document;
        }

        /// <summary>
        /// The named header columns (all when blank) of the documents with the status, or of every
        /// document when it is null, by date and number; an unknown column name is refused.
        /// </summary>
        public int InquireAllMaster(string columns, DocumentStatus? status)
        {
            DataColumnCollection known = Store.EmptyTable(table).Columns;
            string[] names = (columns ?? "").Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();
            string unknown = names.FirstOrDefault(name => !known.Contains(name));
            if (unknown != null) throw new ArgumentException("Unknown " + table + " column: " + unknown);
            string where = status == null ? "" : status == DocumentStatus.Cancelled ? " WHERE Cancelled = 'T'" : " WHERE IFNULL(Cancelled, 'F') <> 'T'";
            DataTableAllMaster = Store.Query("SELECT " + (names.Length == 0 ? "*" : string.Join(", ", names.Select(name => "[" + name + "]"))) + " FROM [" + table + "]" + where
                + " ORDER BY DocDate, DocNo", null);
            DataTableAllMaster.TableName = table;
            return DataTableAllMaster.Rows.Count;
        }
    }
}
