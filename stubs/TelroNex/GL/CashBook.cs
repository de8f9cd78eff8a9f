// Stand-in for the accounting product's TelroNex.GL.CashBook.CashBookCommand: cash payments (PV-)
// and cash receipts (OR-) in the CashBook table, their account lines in CashBookDTL and the rows
// that pay them in CashBookPaymentDTL. Each payment row is a bank or cash transaction on the
// account of its payment method (the BankTrans view).
using System;
using System.Data;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.GL.CashBook
{
    public class CashBookCommand : GLDocumentCommand<CashBookDocument>
    {
        private CashBookCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "CashBook", "Cash book entry")
        {
        }

        public static CashBookCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new CashBookCommand(userSession, dbSetting);
        }

        public CashBookDocument AddNew(CashBookType cashBookType)
        {
            CashBookDocument document = NewDocument();
            document.CashBookType = cashBookType;
            return document;
        }

        private protected override CashBookDocument Document(DataTable master)
        {
            return new CashBookDocument(Store, UserId, master, Lines("CashBookDTL", master), Lines("CashBookPaymentDTL", master));
        }
    }

    public class CashBookDocument : GLDocument<CashBookDetail>
    {
        private readonly DataTable payment;

        internal CashBookDocument(StandInStore store, string userId, DataTable master, DataTable detail, DataTable payment) : base(store, userId, "", master, detail)
        {
            this.payment = payment;
            if (!IsNew) return;
            Set("ToTaxCurrencyRate", 1m);
            Set("PostDetailDesc", false);
        }

        public CashBookType CashBookType
        {
            get { return (CashBookType)Enum.Parse(typeof(CashBookType), Text("CashBookType")); }
            internal set { Set("CashBookType", value); }
        }

        public DataTable DataTablePayment { get { return payment; } }
        public int PaymentCount { get { return payment.Rows.Count; } }
        public string DealWith { get { return Text("DealWith"); } set { Set("DealWith", value); } }
        public string PayTo { get { return Text("PayTo"); } set { Set("PayTo", value); } }
        public string ReceiveFrom { get { return Text("ReceiveFrom"); } set { Set("ReceiveFrom", value); } }
        public bool PostDetailDesc { get { return Flag("PostDetailDesc"); } set { Set("PostDetailDesc", value); } }
        public DateTime TaxDate { get { return Date("TaxDate"); } set { Set("TaxDate", value); } }
        public string TaxEntityID { get { return Text("TaxEntityID"); } set { Set("TaxEntityID", value); } }
        public decimal ToTaxCurrencyRate { get { return Number("ToTaxCurrencyRate"); } set { Set("ToTaxCurrencyRate", value); } }
        public decimal Total { get { return Number("Total"); } }
        public decimal NetTotal { get { return Number("NetTotal"); } }
        public decimal TotalPayment { get { return Number("TotalPayment"); } }

        public CashBookPaymentDetail AddPaymentDetail()
        {
            return new CashBookPaymentDetail(NewAmountLine(payment));
        }

        public void ClearPaymentDetails()
        {
            payment.Rows.Clear();
        }

        public override void RecalculateNetTotal()
        {
            Set("Total", Sum(Detail, "Amount"));
            Set("NetTotal", Sum(Detail, "Amount"));
        }

        public void UpdateTotalPayment()
        {
            Set("TotalPayment", Sum(payment, "PaymentAmount"));
        }

        /// <summary>
        /// An entry needs lines and payment rows that pay exactly their amount.
        /// </summary>
        public override bool Validate()
        {
            return Detail.Rows.Count > 0 && payment.Rows.Count > 0 && Sum(Detail, "Amount") == Sum(payment, "PaymentAmount");
        }

        /// <summary>
        /// Refuses a payment method the book does not have; a new entry is numbered PV- or OR- by
        /// its type.
        /// </summary>
        public override void Save()
        {
            string unknown = payment.Rows.Cast<DataRow>().Select(row => Convert.ToString(row["PaymentMethod"]))
                .FirstOrDefault(method => Convert.ToInt64(Store.Scalar("SELECT COUNT(*) FROM PaymentMethod WHERE PaymentMethod = ?", method)) == 0);
            if (unknown != null) throw new InvalidOperationException("Payment method was not found: " + unknown);
            if (string.IsNullOrWhiteSpace(DocNo)) DocNo = Store.NextDocNo(Row.Table.TableName, CashBookType == CashBookType.CashReceipt ? "OR" : "PV");
            UpdateTotalPayment();
            base.Save();
            SaveLines(payment);
        }

        internal override void Delete()
        {
            Store.Execute("DELETE FROM [" + payment.TableName + "] WHERE DocKey = ?", DocKey);
            base.Delete();
        }

        private protected override CashBookDetail Line(DataRow row)
        {
            return new CashBookDetail(row);
        }
    }

    public class CashBookDetail : GLAccountLine
    {
        internal CashBookDetail(DataRow row) : base(row)
        {
        }

        public string FurtherDescription { get { return Text("FurtherDescription"); } set { Set("FurtherDescription", value); } }
        public string SalesAgent { get { return Text("SalesAgent"); } set { Set("SalesAgent", value); } }
        public string TaxRefNo { get { return Text("TaxRefNo"); } set { Set("TaxRefNo", value); } }
        public decimal TaxableAmount { get { return Number("TaxableAmount"); } set { Set("TaxableAmount", value); } }
        public decimal Amount { get { return Number("Amount"); } set { Set("Amount", value); } }
    }

    public class CashBookPaymentDetail : GLLine
    {
        internal CashBookPaymentDetail(DataRow row) : base(row)
        {
        }

        public string PaymentMethod { get { return Text("PaymentMethod"); } set { Set("PaymentMethod", value); } }
        public string PaymentBy { get { return Text("PaymentBy"); } set { Set("PaymentBy", value); } }
        public string ChequeNo { get { return Text("ChequeNo"); } set { Set("ChequeNo", value); } }
        public decimal PaymentAmount { get { return Number("PaymentAmount"); } set { Set("PaymentAmount", value); } }
        public decimal BankCharge { get { return Number("BankCharge"); } set { Set("BankCharge", value); } }
        public string BankChargeTaxCode { get { return Text("BankChargeTaxCode"); } set { Set("BankChargeTaxCode", value); } }
        public string BankChargeProjNo { get { return Text("BankChargeProjNo"); } set { Set("BankChargeProjNo", value); } }
        public string BankChargeDeptNo { get { return Text("BankChargeDeptNo"); } set { Set("BankChargeDeptNo", value); } }
    }
}
