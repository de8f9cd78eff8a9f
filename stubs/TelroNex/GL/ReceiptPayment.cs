// Stand-in for the accounting product's receipt and payment listing (TelroNex.GL.ReceiptPayment:
// ReceiptPaymentSql, ReceiptPaymentCriteria, ReceiptPaymentFormHelper): the bank and cash accounts
// are those the payment methods pay into, and their receipts and payments the cash book payment
// rows on them (the BankTrans view).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.GL.ReceiptPayment
{
    public class ReceiptPaymentSql
    {
        private readonly DBSetting dbSetting;

        public ReceiptPaymentSql(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public DataTable GetBankCashAcc(UserSession userSession)
        {
            return dbSetting.Store.Query("SELECT AccNo, Description FROM GLMast WHERE AccNo IN (SELECT BankAccount FROM PaymentMethod WHERE IsActive = 'T') ORDER BY AccNo", null);
        }
    }

    public class ReceiptPaymentCriteria
    {
        public ReceiptPaymentCriteria()
        {
            FromDate = DateTime.Today.AddMonths(-1);
            ToDate = DateTime.Today;
        }

        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public AccountOptions SortBy { get; set; }
        public bool ShowTotal { get; set; }
        public bool ShowTradeDebtorDetails { get; set; }
        public bool ShowTradeCreditorDetails { get; set; }
        public bool ShowInLocalCurrency { get; set; }
        public bool IsShowCriteria { get; set; }

        /// <summary>
        /// The accounts as a [2, n] array: numbers in the first row, names in the second.
        /// </summary>
        public string[,] ArrBankCashAccValue { get; set; }
        public string[,] ArrCheckedBankCashAccValue { get; set; }
    }

    public class ReceiptPaymentFormHelper
    {
        private readonly UserSession userSession;

        public ReceiptPaymentFormHelper(UserSession userSession)
        {
            this.userSession = userSession;
        }

        public ReceiptPaymentCriteria Criteria { get; set; }
        public DataSet dsOverdueLetter { get; private set; }

        /// <summary>
        /// The valid receipts and payments through the checked accounts (every bank or cash account
        /// when none is given) dated in the range, by account number or description as SortBy says,
        /// then date and document number.
        /// </summary>
        public void Inquire()
        {
            ReceiptPaymentCriteria criteria = Criteria ?? new ReceiptPaymentCriteria();
            var args = new List<object> { criteria.FromDate.Date, criteria.ToDate.Date.AddDays(1) };
            string accounts = "";
            string[,] checkedAccounts = criteria.ArrCheckedBankCashAccValue;
            if (checkedAccounts != null)
            {
                args.AddRange(Enumerable.Range(0, checkedAccounts.GetLength(1)).Select(index => checkedAccounts[0, index]));
                accounts = " AND t.AccNo IN (" + string.Join(", ", Enumerable.Repeat("?", args.Count - 2)) + ")";
            }
            DataTable rows = userSession.DBSetting.Store.Query("SELECT t.AccNo, g.Description AS AccDescription, t.DocDate, t.DocNo, t.CashBookType, t.Description, t.DealWith, "
                + "t.PaymentMethod, t.ChequeNo, CASE WHEN t.CashBookType = 'CashReceipt' THEN t.PaymentAmt ELSE 0 END AS Receipt, "
                + "CASE WHEN t.CashBookType = 'CashPayment' THEN t.PaymentAmt ELSE 0 END AS Payment FROM BankTrans t JOIN GLMast g ON g.AccNo = t.AccNo "
                + "WHERE t.Cancelled <> 'T' AND t.DocDate >= ? AND t.DocDate < ?" + accounts
                + " ORDER BY " + (criteria.SortBy == AccountOptions.Description ? "g.Description" : "t.AccNo") + ", t.DocDate, t.DocNo", args.ToArray());
            rows.TableName = "ReceiptPayment";
            dsOverdueLetter = new DataSet("ReceiptPayment");
            dsOverdueLetter.Tables.Add(rows);
        }

        public object GetReportDesignerDataSource()
        {
            return dsOverdueLetter;
        }
    }
}
