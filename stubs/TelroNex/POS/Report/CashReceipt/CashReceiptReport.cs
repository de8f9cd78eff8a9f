// Stand-in for the accounting product's POS 5.2 TelroNex.POS.Report.CashReceipt.CashReceiptReport:
// the payments of the POS transactions (POS, POSPayment) received in a date range, one row per
// payment with its transaction, the payment rows alone and the transactions once each.
using System;
using System.Collections.Generic;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.SearchFilter;

namespace TelroNex.POS.Report.CashReceipt
{
    public class CashReceiptReport
    {
        private static readonly string[] FilterColumns = { "h.DocNo", "h.DebtorCode", "h.Location", "h.CounterCode", "h.CashierID" };
        private static readonly string[] PaymentColumns = { "DtlKey", "DocKey", "DocNo", "Seq", "PaymentMethod", "PaymentAmt", "PaymentTime", "Reference" };
        private static readonly string[] TransactionColumns = { "DocKey", "DocNo", "DocDate", "DocType", "Guid", "Location", "CounterCode", "CashierID", "DebtorCode", "DebtorName", "FinalTotal", "Cancelled", "GroupBy" };
        private static readonly Dictionary<CashReceiptReportGroupByOption, string> GroupColumns = new Dictionary<CashReceiptReportGroupByOption, string>
        {
            { CashReceiptReportGroupByOption.None, "''" }, { CashReceiptReportGroupByOption.Date, "h.DocDate" }, { CashReceiptReportGroupByOption.Location, "h.Location" },
            { CashReceiptReportGroupByOption.Counter, "h.CounterCode" }, { CashReceiptReportGroupByOption.Cashier, "h.CashierID" }
        };

        private readonly DBSetting dbSetting;

        private CashReceiptReport(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public static CashReceiptReport Create(UserSession userSession)
        {
            return new CashReceiptReport(userSession.DBSetting);
        }

        public DataTable CashReceiptReportDataTable { get; private set; }
        public DataTable PaymentDetailDataTable { get; private set; }
        public DataTable CashReceiptReportDistinctDataTable { get; private set; }

        /// <summary>
        /// By PaymentTime a payment is listed when it was received from fromDate to toDate (and,
        /// with showAllSalesOrderPayment, every payment of a sales order that had one then); by
        /// DocumentDate every payment of a transaction dated in the range. The filters are ranges
        /// of the document number, debtor, location, counter and cashier. Rows come ordered by the
        /// group's value (column GroupBy), then by date and number or by number alone.
        /// </summary>
        public void Inquire(DateTime fromDate, DateTime toDate, Filter docNoFilter, Filter debtorFilter, Filter locationFilter, Filter counterFilter, Filter cashierFilter,
            TransactionStatusOption status, CashReceiptReportGroupByOption groupBy, CashReceiptReportSortByOption sortBy,
            bool includeCashSale, bool includeSalesOrder, bool showAllSalesOrderPayment, string filterByDateType)
        {
            var where = new List<string>();
            var args = new List<object>();
            if (string.Equals(filterByDateType, "PaymentTime", StringComparison.OrdinalIgnoreCase))
            {
                where.Add(showAllSalesOrderPayment
                    ? "EXISTS (SELECT 1 FROM POSPayment q WHERE q.DocKey = h.DocKey AND (q.DtlKey = p.DtlKey OR h.DocType = 'SO') AND q.PaymentTime BETWEEN ? AND ?)"
                    : "p.PaymentTime BETWEEN ? AND ?");
                args.AddRange(new object[] { fromDate, toDate });
            }
            else if (string.Equals(filterByDateType, "DocumentDate", StringComparison.OrdinalIgnoreCase))
            {
                where.Add("h.DocDate BETWEEN ? AND ?");
                args.AddRange(new object[] { fromDate.Date, toDate.Date });
            }
            else throw new ArgumentException("filterByDateType must be PaymentTime or DocumentDate: " + filterByDateType);
            if (status == TransactionStatusOption.Valid) where.Add("IFNULL(h.Cancelled, 'F') <> 'T'");
            if (status == TransactionStatusOption.Cancelled) where.Add("h.Cancelled = 'T'");
            if (!includeCashSale) where.Add("h.DocType <> 'CS'");
            if (!includeSalesOrder) where.Add("h.DocType <> 'SO'");
            Filter[] filters = { docNoFilter, debtorFilter, locationFilter, counterFilter, cashierFilter };
            for (int index = 0; index < filters.Length; index++)
            {
                if (filters[index] != null) filters[index].AddTo(where, args, FilterColumns[index]);
            }

            string group = GroupColumns[groupBy];
            DataTable receipts = dbSetting.Store.Query("SELECT h.DocKey, h.DocNo, h.DocDate, h.DocType, h.Guid, h.Location, h.CounterCode, h.CashierID, h.DebtorCode, "
                + "h.DebtorName, h.FinalTotal, h.Cancelled, CAST(" + group + " AS TEXT) AS GroupBy, p.DtlKey, p.Seq, p.PaymentMethod, p.PaymentAmt, p.PaymentTime, "
                + "p.Reference FROM POS h JOIN POSPayment p ON p.DocKey = h.DocKey WHERE " + string.Join(" AND ", where)
                + " ORDER BY " + group + ", " + (sortBy == CashReceiptReportSortByOption.DocumentNo ? "h.DocNo" : "h.DocDate, h.DocNo") + ", p.Seq", args.ToArray());
            receipts.TableName = "CashReceiptReport";
            CashReceiptReportDataTable = receipts;
            PaymentDetailDataTable = receipts.DefaultView.ToTable("PaymentDetail", false, PaymentColumns);
            CashReceiptReportDistinctDataTable = receipts.DefaultView.ToTable("CashReceiptReportDistinct", true, TransactionColumns);
        }
    }
}
