// Stand-in for the accounting product's POS enums: TelroNex.POS.TransactionStatusOption (which
// transactions the cash receipt report lists by their void flag), CashReceiptReportGroupByOption
// and CashReceiptReportSortByOption (how it orders them).
namespace TelroNex.POS
{
    public enum TransactionStatusOption
    {
        Valid,
        Cancelled,
        All
    }

    public enum CashReceiptReportGroupByOption
    {
        None,
        Date,
        Location,
        Counter,
        Cashier
    }

    public enum CashReceiptReportSortByOption
    {
        DocumentDate,
        DocumentNo
    }
}
