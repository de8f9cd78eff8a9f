// Stand-in for the accounting product's TelroNex.SearchFilter.SearchCriteria: the criteria that
// the listing methods of the data access types take. The connector always passes none (null), so
// the stand-in's criteria hold nothing.
namespace TelroNex.SearchFilter
{
    public class SearchCriteria
    {
    }
}
