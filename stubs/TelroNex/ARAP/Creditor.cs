// Stand-in for the accounting product's TelroNex.ARAP.Creditor.CreditorDataAccess and its
// creditor entity: suppliers kept in the Creditor, CreditorBranch and CreditorContact tables.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.Creditor
{
    public class CreditorDataAccess : ArapMasterDataAccess
    {
        private CreditorDataAccess(DBSetting dbSetting) : base(dbSetting, "Creditor")
        {
        }

        public static CreditorDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new CreditorDataAccess(dbSetting);
        }

        public CreditorEntity NewCreditor()
        {
            return Fresh(new CreditorEntity(EmptyTables()));
        }

        public CreditorEntity GetCreditor(string accNo)
        {
            DataTable[] tables = StoredTables(accNo);
            return tables == null ? null : new CreditorEntity(tables);
        }

        public void SaveCreditor(CreditorEntity creditor, string userId)
        {
            SaveEntity(creditor, userId);
        }
    }

    public class CreditorEntity : ArapMasterEntity
    {
        internal CreditorEntity(DataTable[] tables) : base(tables)
        {
        }

        public string CreditorType { get { return Text("CreditorType"); } set { Set("CreditorType", value); } }
        public string PurchaseAgent { get { return Text("PurchaseAgent"); } set { Set("PurchaseAgent", value); } }
    }
}
