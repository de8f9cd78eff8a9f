// Stand-in for the accounting product's GL enums: TelroNex.GL.AccountOptions (how the receipt and
// payment listing orders its accounts), TelroNex.GL.ChequeOptions and the cash book's
// TelroNex.GL.CashBook.CashBookType, VoucherType and ReportTypePrintingOption.
namespace TelroNex.GL
{
    public enum AccountOptions
    {
        AccNo,
        Description
    }

    public enum ChequeOptions
    {
        ChequeIssued,
        ChequeReceived
    }
}

namespace TelroNex.GL.CashBook
{
    public enum CashBookType
    {
        CashPayment,
        CashReceipt
    }

    public enum VoucherType
    {
        PaymentVoucher,
        OfficialReceipt
    }

    public enum ReportTypePrintingOption
    {
        PaymentVoucher,
        OfficialReceipt
    }
}
