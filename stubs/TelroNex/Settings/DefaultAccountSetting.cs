// Stand-in for the accounting product's TelroNex.Settings.DefaultAccountSetting: the book's
// default posting accounts, kept in the one row of the DefaultAccountSetting table.
using System.Data;
using TelroNex.Data;

namespace TelroNex.Settings
{
    public class DefaultAccountSetting : StandInRecord
    {
        private DefaultAccountSetting(DataTable table) : base(table)
        {
        }

        /// <summary>
        /// A book without the row gets blank settings.
        /// </summary>
        public static DefaultAccountSetting GetOrCreate(DBSetting dbSetting)
        {
            return new DefaultAccountSetting(dbSetting.Store.Query("SELECT * FROM DefaultAccountSetting LIMIT 1", null));
        }

        public string SaleAccNo { get { return Text("SaleAccNo"); } }
        public string DefaultAccountAccNo { get { return Text("DefaultAccountAccNo"); } }
        public string SaleReturnAccNo { get { return Text("SaleReturnAccNo"); } }
        public string SaleDiscountAccNo { get { return Text("SaleDiscountAccNo"); } }
        public string PurchaseAccNo { get { return Text("PurchaseAccNo"); } }
        public string CashPurchaseAccNo { get { return Text("CashPurchaseAccNo"); } }
        public string PurchaseReturnAccNo { get { return Text("PurchaseReturnAccNo"); } }
        public string PurchaseDiscountAccNo { get { return Text("PurchaseDiscountAccNo"); } }
        public string BalanceStockAccNo { get { return Text("BalanceStockAccNo"); } }
    }
}
