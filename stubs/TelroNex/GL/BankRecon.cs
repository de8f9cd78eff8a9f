// Stand-in for the accounting product's TelroNex.GL.BankRecon.BankReconCommand: a bank
// reconciliation per bank account and statement date (BankRecon) with the bank transactions it
// ticked as cleared (BankReconDTL). The transactions are the cash book payment rows on the account
// (the BankTrans view); one that no saved reconciliation ticked is uncleared.
using System;
using System.Data;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.GL.BankRecon
{
    public class BankReconCommand
    {
        private readonly StandInStore store;
        private readonly string userId;

        private BankReconCommand(UserSession userSession, DBSetting dbSetting)
        {
            store = dbSetting.Store;
            userId = userSession.LoginUserID;
        }

        public static BankReconCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new BankReconCommand(userSession, dbSetting);
        }

        public DataTable DataTableAllMaster { get; private set; }

        public DataSet InquireAllMaster()
        {
            DataTableAllMaster = store.Query("SELECT r.AccNo, g.Description, r.BankStatementDate, r.ActualBankStatementBalance, (SELECT COUNT(*) FROM BankReconDTL d "
                + "WHERE d.AccNo = r.AccNo AND d.BankStatementDate = r.BankStatementDate) AS ClearedCount, r.LastModified, r.LastModifiedUserID "
                + "FROM BankRecon r LEFT JOIN GLMast g ON g.AccNo = r.AccNo ORDER BY r.AccNo, r.BankStatementDate", null);
            DataTableAllMaster.TableName = "BankRecon";
            var result = new DataSet("BankRecon");
            result.Tables.Add(DataTableAllMaster);
            return result;
        }

        /// <summary>
        /// The uncleared transactions on the account dated from startDate on.
        /// </summary>
        public DataTable InquireUnclearedData(DateTime startDate, string accNo)
        {
            return Transactions(accNo, null, ">=", startDate.Date);
        }

        /// <summary>
        /// Refuses an account the chart does not have and a statement date the account is
        /// reconciled on already; the lines are the uncleared transactions up to that date.
        /// </summary>
        public BankReconDocument AddNew(string accNo, DateTime bankStatementDate)
        {
            if (Convert.ToInt64(store.Scalar("SELECT COUNT(*) FROM GLMast WHERE AccNo = ?", accNo)) == 0) throw new InvalidOperationException("GL account was not found: " + accNo);
            if (Stored(accNo, bankStatementDate).Rows.Count > 0) throw new InvalidOperationException(Name(accNo, bankStatementDate) + " already exists.");
            DataTable master = store.EmptyTable("BankRecon");
            master.Rows.Add(accNo, bankStatementDate.Date);
            return new BankReconDocument(this, master, Transactions(accNo, bankStatementDate.Date, "<", bankStatementDate.Date.AddDays(1)), "New");
        }

        public BankReconDocument Edit(string accNo, DateTime bankStatementDate)
        {
            return Open(accNo, bankStatementDate, "Edit");
        }

        public BankReconDocument View(string accNo, DateTime bankStatementDate)
        {
            return Open(accNo, bankStatementDate, "View");
        }

        public void Delete(string accNo, DateTime bankStatementDate)
        {
            if (Stored(accNo, bankStatementDate).Rows.Count == 0) throw new InvalidOperationException(Name(accNo, bankStatementDate) + " was not found.");
            store.Execute("DELETE FROM BankReconDTL WHERE AccNo = ? AND BankStatementDate = ?", accNo, bankStatementDate.Date);
            store.Execute("DELETE FROM BankRecon WHERE AccNo = ? AND BankStatementDate = ?", accNo, bankStatementDate.Date);
        }

        /// <summary>
        /// The lines of a stored reconciliation: the transactions it ticked and the uncleared ones
        /// up to its statement date.
        /// </summary>
        private BankReconDocument Open(string accNo, DateTime bankStatementDate, string state)
        {
            DataTable master = Stored(accNo, bankStatementDate);
            if (master.Rows.Count == 0) return null;
            return new BankReconDocument(this, master, Transactions(accNo, bankStatementDate.Date, "<", bankStatementDate.Date.AddDays(1)), state);
        }

        private DataTable Stored(string accNo, DateTime bankStatementDate)
        {
            DataTable master = store.Query("SELECT * FROM BankRecon WHERE AccNo = ? AND BankStatementDate = ?", new object[] { accNo, bankStatementDate.Date });
            master.TableName = "BankRecon";
            return master;
        }

        /// <summary>
        /// The account's valid transactions that the reconciliation of reconDate ticked (Tick T),
        /// and those no reconciliation ticked dated as the comparison with date says (Tick F).
        /// </summary>
        private DataTable Transactions(string accNo, object reconDate, string dateComparison, DateTime date)
        {
            DataTable lines = store.Query("SELECT t.BankTransKey, t.SourceType, t.SourceKey, t.DtlKey, t.DocNo, t.DocDate, t.CashBookType, t.Description, t.DealWith, "
                + "t.PaymentMethod, t.ChequeNo, t.PaymentAmt, CASE WHEN r.BankTransKey IS NULL THEN 'F' ELSE 'T' END AS Tick FROM BankTrans t "
                + "LEFT JOIN BankReconDTL r ON r.BankTransKey = t.BankTransKey AND r.AccNo = t.AccNo AND r.BankStatementDate = ? "
                + "WHERE t.AccNo = ? AND t.Cancelled <> 'T' AND (r.BankTransKey IS NOT NULL OR (t.DocDate " + dateComparison + " ? "
                + "AND NOT EXISTS (SELECT 1 FROM BankReconDTL c WHERE c.BankTransKey = t.BankTransKey))) ORDER BY t.DocDate, t.DocNo, t.BankTransKey",
                new[] { reconDate, accNo, date });
            lines.TableName = "BankReconDetail";
            return lines;
        }

        private static string Name(string accNo, DateTime bankStatementDate)
        {
            return "Bank reconciliation of " + accNo + " on " + bankStatementDate.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Writes the statement balance and replaces the transactions the reconciliation cleared
        /// with its ticked lines.
        /// </summary>
        internal void Save(BankReconDocument document)
        {
            if (document.BankReconState == "New" && Stored(document.AccNo, document.BankStatementDate).Rows.Count > 0)
                throw new InvalidOperationException(Name(document.AccNo, document.BankStatementDate) + " already exists.");
            document.Row["LastModified"] = DateTime.Now;
            document.Row["LastModifiedUserID"] = userId;
            store.Save(document.DataTableMaster);
            store.Execute("DELETE FROM BankReconDTL WHERE AccNo = ? AND BankStatementDate = ?", document.AccNo, document.BankStatementDate);
            foreach (DataRow line in document.DataTableDetail.Rows.Cast<DataRow>().Where(line => Convert.ToString(line["Tick"]) == "T"))
                store.Execute("INSERT INTO BankReconDTL (AccNo, BankStatementDate, BankTransKey) VALUES (?, ?, ?)", document.AccNo, document.BankStatementDate, line["BankTransKey"]);
        }
    }

    public class BankReconDocument : StandInRecord
    {
        private readonly BankReconCommand command;

        internal BankReconDocument(BankReconCommand command, DataTable master, DataTable detail, string state) : base(master)
        {
            this.command = command;
            DataTableDetail = detail;
            BankReconState = state;
            BankReconDataSet = new DataSet("BankRecon");
            BankReconDataSet.Tables.Add(master);
            BankReconDataSet.Tables.Add(detail);
        }

        public string AccNo { get { return Text("AccNo"); } }
        public DateTime BankStatementDate { get { return Date("BankStatementDate"); } }
        public decimal ActualBankStatementBalance { get { return Number("ActualBankStatementBalance"); } }
        public string BankReconState { get; private set; }
        public DataSet BankReconDataSet { get; private set; }
        public DataTable DataTableMaster { get { return Row.Table; } }
        public DataTable DataTableDetail { get; private set; }
        public int DetailCount { get { return DataTableDetail.Rows.Count; } }

        public void Save(decimal actualBankStatementBalance, bool printReport)
        {
            Set("ActualBankStatementBalance", actualBankStatementBalance);
            command.Save(this);
            BankReconState = "Edit";
        }
    }
}
