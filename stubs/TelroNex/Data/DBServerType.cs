// Stand-in for the accounting product's TelroNex.Data.DBServerType: the server kinds a DBSetting
// is made for. The stand-in keeps every account book in SQLite whatever the kind.
namespace TelroNex.Data
{
    public enum DBServerType
    {
        SQL2000,
        SQL2005
    }
}
