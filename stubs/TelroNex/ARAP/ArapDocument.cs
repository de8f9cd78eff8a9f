// Stand-in for what the accounting product's AR/AP document data access classes (ARInvoice,
// APInvoice, ARPayment, APPayment, ARRefund, APRefund, ARCN, ARDN, APCN, APDN, Contra) and their
// entities share: making, loading (shared with the deposit commands), saving, voiding and deleting
// a document kept as a header row in <table> with its lines in <table>DTL, and its knock-offs of
// other documents, kept in ARAPKnockOff. Saving adds up the document's own totals and sets the
// PaymentAmt or RefundAmt and the Outstanding of every document it knocks off.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelroNex.Data;

namespace TelroNex.ARAP
{
    /// <summary>
    /// Makes and loads the documents of one type: a header row in its table, its lines in its line
    /// table.
    /// </summary>
    public abstract class ArapDocumentSource<TDocument> where TDocument : StandInDocument
    {
        private readonly string detailTable;
        private readonly Func<StandInStore, DataTable, DataTable, TDocument> document;

        private protected ArapDocumentSource(DBSetting dbSetting, string table, string detailTable, Func<StandInStore, DataTable, DataTable, TDocument> document)
        {
            Store = dbSetting.Store;
            Table = table;
            this.detailTable = detailTable;
            this.document = document;
        }

        internal StandInStore Store { get; private set; }
        internal string Table { get; private set; }

        private protected TDocument Empty()
        {
            return document(Store, Store.EmptyTable(Table), Store.EmptyTable(detailTable));
        }

        /// <summary>
        /// Null when no document has that number (ignoring case) or key; a void document is found.
        /// </summary>
        protected TDocument Get(string docNo)
        {
            return Load("DocNo", docNo ?? "");
        }

        protected TDocument Get(long docKey)
        {
            return Load("DocKey", docKey);
        }

        private TDocument Load(string column, object key)
        {
            DataTable master = Store.Rows(Table, column, key);
            return master.Rows.Count == 0 ? null : document(Store, master, Store.Rows(detailTable, "DocKey", master.Rows[0]["DocKey"]));
        }
    }

    /// <summary>
    /// The per-type classes name their methods after the document (NewARInvoice, GetARInvoice,
    /// SaveARInvoice, CancelARInvoice, DeleteARInvoice...) and hand on to these.
    /// </summary>
    public abstract class ArapDocumentDataAccess<TEntity> : ArapDocumentSource<TEntity> where TEntity : ArapDocument
    {
        private protected ArapDocumentDataAccess(DBSetting dbSetting, string table, string detailTable, Func<StandInStore, DataTable, DataTable, TEntity> entity)
            : base(dbSetting, table, detailTable, entity)
        {
        }

        /// <summary>
        /// A new document at currency rate 1; saving gives it the book's local currency unless one
        /// is set.
        /// </summary>
        protected TEntity New()
        {
            TEntity document = Empty();
            document.Fresh();
            return document;
        }

        /// <summary>
        /// The connector passes false as the per-type Save method's third argument; the stand-in
        /// ignores it.
        /// </summary>
        protected void Save(TEntity document, string userId)
        {
            document.Save(userId);
        }

        protected void Cancel(long docKey, string userId)
        {
            Found(Get(docKey), docKey).Cancel(userId);
        }

        protected void Cancel(string docNo, string userId)
        {
            Found(Get(docNo), docNo).Cancel(userId);
        }

        protected void Delete(long docKey)
        {
            Found(Get(docKey), docKey).Delete();
        }

        protected void Delete(string docNo)
        {
            Found(Get(docNo), docNo).Delete();
        }

        private TEntity Found(TEntity document, object reference)
        {
            if (document == null) throw new InvalidOperationException(Table + " " + reference + " was not found.");
            return document;
        }

        /// <summary>
        /// The documents this document knocks off, with the amounts.
        /// </summary>
        public DataTable LoadPaidDocuments(long docKey)
        {
            return Store.Query("SELECT KnockOffDocType, KnockOffDocNo, KnockOffDocKey, Amount FROM ARAPKnockOff WHERE DocTable = ? AND DocKey = ? ORDER BY AutoKey", new object[] { Table, docKey });
        }

        /// <summary>
        /// The documents that knock this document off, with the amounts.
        /// </summary>
        public DataTable LoadPayments(long docKey)
        {
            return Store.Query("SELECT DocTable, DocKey, Amount FROM ARAPKnockOff WHERE KnockOffTable = ? AND KnockOffDocKey = ? ORDER BY AutoKey", new object[] { Table, docKey });
        }
    }

    /// <summary>
    /// An AR/AP document: the header fields every type has, and its knock-offs of other documents.
    /// </summary>
    public abstract class ArapDocument : StandInDocument
    {
        /// <summary>
        /// What a knock-off code names: the document table, its party column, and the column that
        /// adds up what other documents knocked off against it.
        /// </summary>
        private static readonly string[][] KnockOffTargets =
        {
            new[] { "RI", "ARInvoice", "DebtorCode", "PaymentAmt" },
            new[] { "RD", "ARDN", "DebtorCode", "PaymentAmt" },
            new[] { "RC", "ARCN", "DebtorCode", "RefundAmt" },
            new[] { "PB", "APInvoice", "CreditorCode", "PaymentAmt" },
            new[] { "PD", "APDN", "CreditorCode", "PaymentAmt" },
            new[] { "PC", "APCN", "CreditorCode", "RefundAmt" }
        };

        private readonly string[] knocksOff;
        private readonly DataTable knockOffs;

        private protected ArapDocument(StandInStore store, string docNoPrefix, DataTable master, DataTable detail, string[] knocksOff) : base(store, docNoPrefix, master, detail)
        {
            this.knocksOff = knocksOff;
            knockOffs = IsNew ? store.EmptyTable("ARAPKnockOff") : StoredKnockOffs();
        }

        public string Ref { get { return Text("Ref"); } set { Set("Ref", value); } }
        public string RefNo { get { return Text("RefNo"); } set { Set("RefNo", value); } }
        public string RefNo2 { get { return Text("RefNo2"); } set { Set("RefNo2", value); } }
        public string Remark1 { get { return Text("Remark1"); } set { Set("Remark1", value); } }
        public string Remark2 { get { return Text("Remark2"); } set { Set("Remark2", value); } }
        public string Remark3 { get { return Text("Remark3"); } set { Set("Remark3", value); } }
        public string Remark4 { get { return Text("Remark4"); } set { Set("Remark4", value); } }
        public string JournalType { get { return Text("JournalType"); } set { Set("JournalType", value); } }
        public string CurrencyCode { get { return Text("CurrencyCode"); } set { Set("CurrencyCode", value); } }
        public decimal CurrencyRate { get { return Number("CurrencyRate"); } set { Set("CurrencyRate", value); } }
        public string TaxEntityID { get { return Text("TaxEntityID"); } set { Set("TaxEntityID", value); } }

        /// <summary>
        /// The most this document may knock off of one side's documents.
        /// </summary>
        protected virtual decimal KnockOffLimit { get { return Number("NetTotal"); } }

        internal static string[] Target(string code)
        {
            return KnockOffTargets.FirstOrDefault(target => string.Equals(target[0], code, StringComparison.OrdinalIgnoreCase));
        }

        internal void Fresh()
        {
            CurrencyRate = 1m;
            Set("Cancelled", false);
        }

        /// <summary>
        /// Sets the totals the document keeps from its lines and knock-offs.
        /// </summary>
        protected abstract void UpdateTotals();

        public void EndEdit()
        {
            UpdateTotals();
        }

        /// <summary>
        /// What this document knocks off of the documents with that party column, or of all.
        /// </summary>
        protected decimal KnockedOff(string partyColumn)
        {
            return knockOffs.Rows.Cast<DataRow>().Where(row => partyColumn == null || Target(Convert.ToString(row["KnockOffDocType"]))[2] == partyColumn)
                .Sum(row => Convert.ToDecimal(row["Amount"]));
        }

        public bool KnockOff(string docType, string docNo, decimal amount)
        {
            return KnockOff(docType, "DocNo", docNo, amount);
        }

        public bool KnockOff(string docType, long docKey, decimal amount)
        {
            return KnockOff(docType, "DocKey", docKey, amount);
        }

        /// <summary>
        /// False when this type does not knock off that code, when the party has no such document
        /// that is not void, or when the amount is not positive, is more than that document has
        /// outstanding (what this document knocked off of it before counted back), or takes this
        /// document's knock-offs of that side past its own amount.
        /// </summary>
        private bool KnockOff(string docType, string keyColumn, object key, decimal amount)
        {
            string[] target = knocksOff.Contains(docType, StringComparer.OrdinalIgnoreCase) ? Target(docType) : null;
            if (target == null || amount <= 0m) return false;
            DataTable found = Store.Query("SELECT DocKey, DocNo, IFNULL(Outstanding, 0) AS Outstanding FROM [" + target[1] + "] WHERE [" + keyColumn + "] = ? AND ["
                + target[2] + "] = ? AND IFNULL(Cancelled, 'F') <> 'T'", new[] { key, Text(target[2]) });
            if (found.Rows.Count == 0) return false;
            long targetKey = Convert.ToInt64(found.Rows[0]["DocKey"]);
            decimal before = IsNew ? 0m : Convert.ToDecimal(Store.Scalar("SELECT IFNULL(SUM(Amount), 0) FROM ARAPKnockOff WHERE DocTable = ? AND DocKey = ? AND KnockOffTable = ? AND KnockOffDocKey = ?",
                Row.Table.TableName, DocKey, target[1], targetKey));
            decimal pending = knockOffs.Rows.Cast<DataRow>().Where(row => Convert.ToString(row["KnockOffTable"]) == target[1] && Convert.ToInt64(row["KnockOffDocKey"]) == targetKey)
                .Sum(row => Convert.ToDecimal(row["Amount"]));
            UpdateTotals();
            if (amount > Convert.ToDecimal(found.Rows[0]["Outstanding"]) + before - pending || KnockedOff(target[2]) + amount > KnockOffLimit) return false;
            DataRow knockOff = knockOffs.NewRow();
            knockOff["KnockOffDocType"] = target[0];
            knockOff["KnockOffTable"] = target[1];
            knockOff["KnockOffDocKey"] = targetKey;
            knockOff["KnockOffDocNo"] = found.Rows[0]["DocNo"];
            knockOff["Amount"] = amount;
            knockOffs.Rows.Add(knockOff);
            UpdateTotals();
            return true;
        }

        public void ClearKnockOffs()
        {
            knockOffs.Rows.Clear();
            UpdateTotals();
        }

        internal void Save(string userId)
        {
            Set("LastModifiedUserID", userId);
            Save();
        }

        /// <summary>
        /// Refuses a DocNo that another document of the type has and a party that is not in the
        /// book; a document without a currency takes the book's local currency. Then writes the
        /// document and its knock-offs.
        /// </summary>
        public override void Save()
        {
            UpdateTotals();
            if (string.IsNullOrWhiteSpace(CurrencyCode)) CurrencyCode = Convert.ToString(Store.Scalar("SELECT LocalCurrencyCode FROM Profile LIMIT 1"));
            CheckReferences(this);
            base.Save();
            StoreKnockOffs(true);
        }

        internal static void CheckReferences(StandInDocument document)
        {
            DataTable table = document.Row.Table;
            if (Convert.ToInt64(document.Store.Scalar("SELECT COUNT(*) FROM [" + table.TableName + "] WHERE DocNo = ? AND DocKey <> ?", document.DocNo, document.IsNew ? -1L : document.DocKey)) > 0)
                throw new InvalidOperationException(table.TableName + " " + document.DocNo + " already exists.");
            foreach (string party in new[] { "Debtor", "Creditor" })
            {
                if (!table.Columns.Contains(party + "Code")) continue;
                string code = Convert.ToString(document.Row[party + "Code"]);
                if (Convert.ToInt64(document.Store.Scalar("SELECT COUNT(*) FROM [" + party + "] WHERE AccNo = ?", code)) == 0)
                    throw new InvalidOperationException(party + " was not found: " + code);
            }
        }

        /// <summary>
        /// Refused while other documents knock this one off; a void document's knock-offs are
        /// released.
        /// </summary>
        internal void Cancel(string userId)
        {
            if (Cancelled) throw new InvalidOperationException(Row.Table.TableName + " " + DocNo + " is already void.");
            RefuseWhenKnockedOff("cancel");
            Set("Cancelled", true);
            Set("LastModified", DateTime.Now);
            Set("LastModifiedUserID", userId);
            Store.Save(Row.Table);
            StoreKnockOffs(false);
        }

        internal void Delete()
        {
            RefuseWhenKnockedOff("delete");
            Store.Execute("DELETE FROM [" + Row.Table.TableName + "] WHERE DocKey = ?", DocKey);
            Store.Execute("DELETE FROM [" + Detail.TableName + "] WHERE DocKey = ?", DocKey);
            StoreKnockOffs(false);
        }

        private void RefuseWhenKnockedOff(string operation)
        {
            if (Convert.ToInt64(Store.Scalar("SELECT COUNT(*) FROM ARAPKnockOff WHERE KnockOffTable = ? AND KnockOffDocKey = ?", Row.Table.TableName, DocKey)) > 0)
                throw new InvalidOperationException("Cannot " + operation + " " + Row.Table.TableName + " " + DocNo + ": other documents knock it off; void or delete them first.");
        }

        private DataTable StoredKnockOffs()
        {
            DataTable stored = Store.Query("SELECT * FROM ARAPKnockOff WHERE DocTable = ? AND DocKey = ? ORDER BY AutoKey", new object[] { Row.Table.TableName, DocKey });
            stored.TableName = "ARAPKnockOff";
            return stored;
        }

        /// <summary>
        /// Replaces the stored knock-offs of this document with its own (keep) or with none, then
        /// sets PaymentAmt or RefundAmt and Outstanding of every document the old or new ones name.
        /// </summary>
        private void StoreKnockOffs(bool keep)
        {
            List<DataRow> touched = StoredKnockOffs().Rows.Cast<DataRow>().ToList();
            Store.Execute("DELETE FROM ARAPKnockOff WHERE DocTable = ? AND DocKey = ?", Row.Table.TableName, DocKey);
            if (keep)
            {
                long next = Store.NextKey("ARAPKnockOff", "AutoKey");
                foreach (DataRow knockOff in knockOffs.Rows)
                {
                    knockOff["AutoKey"] = next++;
                    knockOff["DocTable"] = Row.Table.TableName;
                    knockOff["DocKey"] = DocKey;
                    touched.Add(knockOff);
                }
                Store.Save(knockOffs);
            }
            foreach (DataRow knockOff in touched)
            {
                string[] target = Target(Convert.ToString(knockOff["KnockOffDocType"]));
                object key = knockOff["KnockOffDocKey"];
                Store.Execute("UPDATE [" + target[1] + "] SET [" + target[3] + "] = (SELECT IFNULL(SUM(Amount), 0) FROM ARAPKnockOff WHERE KnockOffTable = ? AND KnockOffDocKey = ?) WHERE DocKey = ?",
                    target[1], key, key);
                Store.Execute("UPDATE [" + target[1] + "] SET Outstanding = NetTotal - KnockOffAmt - PaymentAmt - RefundAmt WHERE DocKey = ?", key);
            }
        }
    }

    /// <summary>
    /// A document with lines of one kind, reached by position or DtlKey.
    /// </summary>
    public abstract class ArapDocument<TLine> : ArapDocument where TLine : StandInRecord
    {
        private readonly Func<DataRow, TLine> line;

        private protected ArapDocument(StandInStore store, string docNoPrefix, DataTable master, DataTable detail, Func<DataRow, TLine> line, string[] knocksOff)
            : base(store, docNoPrefix, master, detail, knocksOff)
        {
            this.line = line;
        }

        protected IEnumerable<TLine> Lines { get { return Detail.Rows.Cast<DataRow>().Select(line); } }

        public TLine NewDetail()
        {
            return line(NewDetailRow());
        }

        public TLine EditDetail(int index)
        {
            return line(Detail.Rows[index]);
        }

        public TLine GetDetailByDtlKey(long dtlKey)
        {
            return line(RequiredDetailRow(dtlKey));
        }
    }

    /// <summary>
    /// An invoice, credit note or debit note: account lines; Outstanding is what is left of
    /// NetTotal after its own knock-offs and what others knocked off against it.
    /// </summary>
    public abstract class ArapAccountDocument : ArapDocument<ArapAccountLine>
    {
        private protected ArapAccountDocument(StandInStore store, string docNoPrefix, DataTable master, DataTable detail, params string[] knocksOff)
            : base(store, docNoPrefix, master, detail, row => new ArapAccountLine(row), knocksOff)
        {
        }

        public DateTime DueDate { get { return Date("DueDate"); } set { Set("DueDate", value); } }
        public string DisplayTerm { get { return Text("DisplayTerm"); } set { Set("DisplayTerm", value); } }
        public decimal Total { get { return Number("Total"); } }
        public decimal NetTotal { get { return Number("NetTotal"); } }
        public decimal FinalTotal { get { return Number("FinalTotal"); } }
        public decimal PaymentAmt { get { return Number("PaymentAmt"); } }
        public decimal KnockOffAmt { get { return Number("KnockOffAmt"); } }
        public decimal RefundAmt { get { return Number("RefundAmt"); } }
        public decimal Outstanding { get { return Number("Outstanding"); } }

        /// <summary>
        /// Total adds up the lines' Amount, NetTotal their NetAmount; a document without a due date
        /// falls due on its date.
        /// </summary>
        protected override void UpdateTotals()
        {
            decimal total = 0m, net = 0m;
            foreach (ArapAccountLine line in Lines)
            {
                total += line.Amount;
                net += line.UpdateNetAmount();
            }
            Set("Total", total);
            Set("NetTotal", net);
            Set("FinalTotal", net);
            Set("LocalNetTotal", net * CurrencyRate);
            Set("KnockOffAmt", KnockedOff(null));
            Set("PaymentAmt", PaymentAmt);
            Set("RefundAmt", RefundAmt);
            Set("Outstanding", net - KnockOffAmt - PaymentAmt - RefundAmt);
            if (Row.IsNull("DueDate") && !Row.IsNull("DocDate")) DueDate = DocDate;
        }
    }

    /// <summary>
    /// A payment or refund: payment lines; PaymentAmt adds them up and is the most it may knock
    /// off.
    /// </summary>
    public abstract class ArapPaymentDocument : ArapDocument<ArapPaymentLine>
    {
        private protected ArapPaymentDocument(StandInStore store, string docNoPrefix, DataTable master, DataTable detail, params string[] knocksOff)
            : base(store, docNoPrefix, master, detail, row => new ArapPaymentLine(row), knocksOff)
        {
        }

        public string Note { get { return Text("Note"); } set { Set("Note", value); } }
        public string ReferenceInvoiceNo { get { return Text("ReferenceInvoiceNo"); } set { Set("ReferenceInvoiceNo", value); } }
        public decimal PaymentAmt { get { return Number("PaymentAmt"); } }
        public decimal KnockOffAmt { get { return Number("KnockOffAmt"); } }
        public decimal RefundAmt { get { return Number("RefundAmt"); } }

        protected override decimal KnockOffLimit { get { return PaymentAmt; } }

        protected override void UpdateTotals()
        {
            decimal paid = Lines.Sum(line => line.PaymentAmt);
            Set("PaymentAmt", paid);
            Set("LocalPaymentAmt", paid * CurrencyRate);
            Set("KnockOffAmt", KnockedOff(null));
            Set("RefundAmt", RefundAmt);
        }
    }
}
