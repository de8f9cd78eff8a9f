// Stand-in for the accounting product's TelroNex.Document.DocumentStatus: the status a document
// listing can be narrowed to; a null status lists every document.
namespace TelroNex.Document
{
    public enum DocumentStatus
    {
        Active,
        Cancelled
    }
}
