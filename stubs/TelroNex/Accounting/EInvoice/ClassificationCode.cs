// Stand-in for the accounting product's TelroNex.Accounting.EInvoice.Constants.ClassificationCode:
// the e-invoice classification codes a document line can take; the connector reads Others.
namespace TelroNex.Accounting.EInvoice.Constants
{
    public static class ClassificationCode
    {
        public const string Others = "022";
    }
}
