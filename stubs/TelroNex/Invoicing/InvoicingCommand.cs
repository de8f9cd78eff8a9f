// Stand-in for what the accounting product's sales and purchase document commands share
// (TelroNex.Invoicing.Sales.<X>.<X>Command, TelroNex.Invoicing.Purchase.<X>.<X>Command): new,
// view, edit, cancel and delete of the documents kept in the command's header table (named by
// its document prefix, e.g. IV), its <prefix>DTL lines and, for cash documents, its payment rows,
// the listing of the header table and the default sales and purchase accounts.
using System;
using System.Data;
using System.Text.RegularExpressions;
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.Settings;

namespace TelroNex.Invoicing
{
    public abstract class InvoicingCommand
    {
        private readonly bool purchase;

        /// <summary>
        /// A purchase command's documents take a creditor, a sales command's a debtor.
        /// </summary>
        private protected InvoicingCommand(UserSession userSession, DBSetting dbSetting, string table, bool purchase, string paymentTable = null)
        {
            UserId = userSession == null ? "" : userSession.LoginUserID;
            DBSetting = dbSetting;
            Table = table;
            PaymentTable = paymentTable;
            this.purchase = purchase;
        }

        internal string UserId { get; private set; }
        internal DBSetting DBSetting { get; private set; }
        internal StandInStore Store { get { return DBSetting.Store; } }
        internal string Table { get; private set; }
        internal string PaymentTable { get; private set; }

        /// <summary>
        /// With useDefaults the new document is dated today in the book's currency at rate 1.
        /// </summary>
        public InvoicingDocument AddNew(bool useDefaults)
        {
            InvoicingDocument document = Open(Store.EmptyTable(Table));
            if (useDefaults)
            {
                document.DocDate = DateTime.Today;
                document.CurrencyCode = Convert.ToString(Store.Scalar("SELECT LocalCurrencyCode FROM Profile LIMIT 1"));
                document.CurrencyRate = 1m;
            }
            return document;
        }

        /// <summary>
        /// Null when no document has that number or key.
        /// </summary>
        public InvoicingDocument View(string docNo)
        {
            return Load("DocNo", docNo ?? "");
        }

        public InvoicingDocument View(long docKey)
        {
            return Load("DocKey", docKey);
        }

        public InvoicingDocument Edit(string docNo)
        {
            return View(docNo);
        }

        /// <summary>
        /// 0 when no document has that number.
        /// </summary>
        public long GetDocKeyByDocNo(string docNo)
        {
            InvoicingDocument document = View(docNo);
            return document == null ? 0 : document.DocKey;
        }

        public void CancelDocument(long docKey, string userId)
        {
            Found(View(docKey), docKey).Cancel(userId);
        }

        public void CancelDocument(string docNo, string userId)
        {
            Found(View(docNo), docNo).Cancel(userId);
        }

        public void Delete(long docKey)
        {
            Remove(Found(View(docKey), docKey));
        }

        public void Delete(string docNo)
        {
            Remove(Found(View(docNo), docNo));
        }

        public string GetDefaultSalesCode()
        {
            return DefaultAccountSetting.GetOrCreate(DBSetting).SaleAccNo;
        }

        public string GetDefaultPurchaseCode()
        {
            return DefaultAccountSetting.GetOrCreate(DBSetting).PurchaseAccNo;
        }

        /// <summary>
        /// The header rows, newest first, with the columns named in columns ("*" for all). The
        /// product's flag is not used: every document, cancelled or not, is listed.
        /// </summary>
        public DataTable LoadAllMasterData(string columns, bool unusedFlag)
        {
            return Listing(Table, columns, "ORDER BY DocDate DESC, DocNo DESC");
        }

        private protected DataTable Listing(string table, string columns, string order)
        {
            if (!Regex.IsMatch(columns ?? "", @"^\s*(\*|\w+(\s*,\s*\w+)*)\s*$")) throw new ArgumentException("Listing columns must be * or a list of column names: " + columns);
            DataTable rows = Store.Query("SELECT " + columns + " FROM [" + table + "] " + order, null);
            rows.TableName = table;
            return rows;
        }

        /// <summary>
        /// The rows of a line table that belong to the one document in master, in line order; none
        /// for a new document.
        /// </summary>
        internal DataTable Lines(string table, DataTable master)
        {
            object docKey = master.Rows.Count == 0 ? DBNull.Value : master.Rows[0]["DocKey"];
            DataTable lines = Store.Query("SELECT * FROM [" + table + "] WHERE DocKey = ? ORDER BY Seq", new[] { docKey == DBNull.Value ? 0L : docKey });
            lines.TableName = table;
            return lines;
        }

        private InvoicingDocument Open(DataTable master)
        {
            return purchase ? (InvoicingDocument)new PurchaseDocument(this, master) : new SalesDocument(this, master);
        }

        private InvoicingDocument Load(string keyColumn, object key)
        {
            DataTable master = Store.Rows(Table, keyColumn, key);
            return master.Rows.Count == 0 ? null : Open(master);
        }

        private static InvoicingDocument Found(InvoicingDocument document, object key)
        {
            if (document == null) throw new ArgumentException("Document was not found: " + key);
            return document;
        }

        private void Remove(InvoicingDocument document)
        {
            foreach (string table in new[] { Table + "DTL", PaymentTable, Table })
            {
                if (table != null) Store.Execute("DELETE FROM [" + table + "] WHERE DocKey = ?", document.DocKey);
            }
        }
    }
}
