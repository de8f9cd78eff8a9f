// Stand-in for the accounting product's TelroNex.ARAP.ARDeposit.ARDepositCommand and
// TelroNex.ARAP.APDeposit.APDepositCommand with their deposits: money a debtor pays, or a creditor
// is paid, ahead of invoices, kept in ARDeposit/APDeposit with payment lines in
// ARDepositDTL/APDepositDTL. Nothing is posted, so GLTrxID stays empty and TransferedAmount 0.
using System;
using System.Data;
using System.Text.RegularExpressions;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP
{
    public abstract class ArapDepositCommand<TDeposit> : ArapDocumentSource<TDeposit> where TDeposit : ArapDeposit
    {
        private readonly string userId;

        private protected ArapDepositCommand(UserSession userSession, DBSetting dbSetting, string table, Func<StandInStore, DataTable, DataTable, TDeposit> deposit)
            : base(dbSetting, table, table + "DTL", deposit)
        {
            userId = userSession.LoginUserID;
        }

        public DataTable DataTableAllMaster { get; private set; }

        /// <summary>
        /// A new deposit, not void and not a security deposit.
        /// </summary>
        public TDeposit AddNew()
        {
            TDeposit deposit = Empty();
            deposit.Fresh(userId);
            return deposit;
        }

        public TDeposit View(string docNo)
        {
            return Get(docNo);
        }

        public TDeposit View(long docKey)
        {
            return Get(docKey);
        }

        /// <summary>
        /// -1 when no deposit has that number.
        /// </summary>
        public long GetDocKeyByDocNo(string docNo)
        {
            TDeposit deposit = Get(docNo);
            return deposit == null ? -1L : deposit.DocKey;
        }

        /// <summary>
        /// Lists the named columns of every deposit, newest first, into DataTableAllMaster and
        /// returns the count; the columns are a comma-separated list of column names.
        /// </summary>
        public int InquireAllMaster(string columns)
        {
            if (!Regex.IsMatch(columns ?? "", @"^\s*\w+(\s*,\s*\w+)*\s*$")) throw new ArgumentException("Columns must be a comma-separated list of column names: " + columns);
            DataTableAllMaster = Store.Query("SELECT " + columns + " FROM [" + Table + "] ORDER BY DocDate DESC, DocNo DESC", null);
            return DataTableAllMaster.Rows.Count;
        }
    }

    public abstract class ArapDeposit : StandInDocument
    {
        private protected ArapDeposit(StandInStore store, string docNoPrefix, DataTable master, DataTable detail) : base(store, docNoPrefix, master, detail)
        {
        }

        public string Note { get { return Text("Note"); } set { Set("Note", value); } }
        public string ProjNo { get { return Text("ProjNo"); } set { Set("ProjNo", value); } }
        public string DeptNo { get { return Text("DeptNo"); } set { Set("DeptNo", value); } }
        public string DepositPaymentMethod { get { return Text("DepositPaymentMethod"); } set { Set("DepositPaymentMethod", value); } }
        public bool IsSecurityDeposit { get { return Flag("IsSecurityDeposit"); } set { Set("IsSecurityDeposit", value); } }
        public decimal PaymentAmount { get { return Number("PaymentAmount"); } }
        public decimal TransferedAmount { get { return Number("TransferedAmount"); } }
        public string GLTrxID { get { return Text("GLTrxID"); } }
        public DataTable DataTableDetail { get { return Detail; } }
        public int DetailCount { get { return Detail.Rows.Count; } }

        internal void Fresh(string userId)
        {
            IsSecurityDeposit = false;
            Set("Cancelled", false);
            Set("TransferedAmount", 0m);
            Set("LastModifiedUserID", userId);
        }

        public ArapPaymentLine AddDetail()
        {
            return new ArapPaymentLine(NewDetailRow());
        }

        /// <summary>
        /// PaymentAmount adds up the lines' PaymentAmt.
        /// </summary>
        public void CalculatePaymentDetails()
        {
            decimal amount = 0m;
            foreach (DataRow line in Detail.Rows) amount += new ArapPaymentLine(line).PaymentAmt;
            Set("PaymentAmount", amount);
        }

        public void EndEdit()
        {
            CalculatePaymentDetails();
        }

        /// <summary>
        /// Refuses a DocNo that another deposit has and a party that is not in the book.
        /// </summary>
        public override void Save()
        {
            CalculatePaymentDetails();
            ArapDocument.CheckReferences(this);
            base.Save();
        }
    }
}

namespace TelroNex.ARAP.ARDeposit
{
    public class ARDepositCommand : ArapDepositCommand<ARDepositEntity>
    {
        private ARDepositCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "ARDeposit", (store, master, detail) => new ARDepositEntity(store, master, detail))
        {
        }

        public static ARDepositCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ARDepositCommand(userSession, dbSetting);
        }
    }

    public class ARDepositEntity : ArapDeposit
    {
        internal ARDepositEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "ARDP", master, detail)
        {
        }

        public string DebtorCode { get { return Text("DebtorCode"); } set { Set("DebtorCode", value); } }
    }
}

namespace TelroNex.ARAP.APDeposit
{
    public class APDepositCommand : ArapDepositCommand<APDepositEntity>
    {
        private APDepositCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "APDeposit", (store, master, detail) => new APDepositEntity(store, master, detail))
        {
        }

        public static APDepositCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new APDepositCommand(userSession, dbSetting);
        }
    }

    public class APDepositEntity : ArapDeposit
    {
        internal APDepositEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "APDP", master, detail)
        {
        }

        public string CreditorCode { get { return Text("CreditorCode"); } set { Set("CreditorCode", value); } }
    }
}
