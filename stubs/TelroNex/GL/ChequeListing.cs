// Stand-in for the accounting product's TelroNex.GL.ChequeListing.ChequeListing: the cheques of
// the cash book, that is its payment rows with a cheque number (the BankTrans view).
using System;
using System.Collections.Generic;
using System.Data;
using TelroNex.Data;
using TelroNex.SearchFilter;

namespace TelroNex.GL.ChequeListing
{
    public class ChequeListing
    {
        private readonly DBSetting dbSetting;

        private ChequeListing(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public static ChequeListing Create(DBSetting dbSetting)
        {
            return new ChequeListing(dbSetting);
        }

        public DataSet DsChequeListing { get; private set; }

        /// <summary>
        /// Cheques issued are those of cash payments, cheques received those of cash receipts,
        /// dated in the range and void or not as asked; showCashAccount false leaves out the rows
        /// paid through a cash payment method.
        /// </summary>
        public void Inquire(DateTime fromDate, DateTime toDate, ChequeOptions chequeOption, CancelledDocumentOption cancelledOption, bool showCashAccount)
        {
            var where = new List<string> { "IFNULL(t.ChequeNo, '') <> ''", "t.CashBookType = ?", "t.DocDate >= ?", "t.DocDate < ?" };
            if (cancelledOption == CancelledDocumentOption.Cancelled) where.Add("t.Cancelled = 'T'");
            if (cancelledOption == CancelledDocumentOption.UnCancelled) where.Add("t.Cancelled <> 'T'");
            if (!showCashAccount) where.Add("t.PaymentType <> 'C'");
            DataTable cheques = dbSetting.Store.Query("SELECT t.ChequeNo, t.DocNo, t.DocDate, t.CashBookType, t.AccNo, g.Description AS AccDescription, t.PaymentMethod, "
                + "t.DealWith, t.Description, t.PaymentAmt, t.Cancelled FROM BankTrans t LEFT JOIN GLMast g ON g.AccNo = t.AccNo WHERE " + string.Join(" AND ", where)
                + " ORDER BY t.DocDate, t.ChequeNo", new object[] { chequeOption == ChequeOptions.ChequeReceived ? "CashReceipt" : "CashPayment", fromDate.Date, toDate.Date.AddDays(1) });
            cheques.TableName = "ChequeListing";
            DsChequeListing = new DataSet("ChequeListing");
            DsChequeListing.Tables.Add(cheques);
        }
    }
}
