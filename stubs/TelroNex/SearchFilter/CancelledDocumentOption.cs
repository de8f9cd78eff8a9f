// Stand-in for the accounting product's TelroNex.SearchFilter.CancelledDocumentOption: which
// documents an inquiry lists by their void flag.
namespace TelroNex.SearchFilter
{
    public enum CancelledDocumentOption
    {
        All,
        Cancelled,
        UnCancelled
    }
}
