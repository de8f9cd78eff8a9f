// Stand-in for the accounting product's TelroNex.GL.AccountBalanceInquiry.AccountInquiry: the
// chart of accounts of an account book, as its GLMast table.
using System.Data;
using TelroNex.Data;

namespace TelroNex.GL.AccountBalanceInquiry
{
    public class AccountInquiry
    {
        private readonly DBSetting dbSetting;

        private AccountInquiry(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public static AccountInquiry Create(DBSetting dbSetting)
        {
            return new AccountInquiry(dbSetting);
        }

        public DataTable GLMastTable
        {
            get { return dbSetting.Store.Query("SELECT * FROM GLMast ORDER BY AccNo", null); }
        }
    }
}
