// Stand-in for the accounting product's TelroNex.ARAP.ARPayment.ARPaymentDataAccess: for now
// only the active payment methods, each with the account it pays into as AccNo.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.ARPayment
{
    public class ARPaymentDataAccess
    {
        private readonly DBSetting dbSetting;

        private ARPaymentDataAccess(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public static ARPaymentDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ARPaymentDataAccess(dbSetting);
        }

        public DataTable GetPaymentMethodData()
        {
            return dbSetting.Store.Query("SELECT PaymentMethod, Description, PaymentType, PaymentBy, BankAccount AS AccNo, JournalType, AcceptChequeNo "
                + "FROM PaymentMethod WHERE IsActive = 'T' ORDER BY AutoKey", null);
        }
    }
}
