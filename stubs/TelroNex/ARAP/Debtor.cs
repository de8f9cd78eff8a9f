// Stand-in for the accounting product's TelroNex.ARAP.Debtor.DebtorDataAccess and its debtor
// entity: customers kept in the Debtor, DebtorBranch and DebtorContact tables.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.Debtor
{
    public class DebtorDataAccess : ArapMasterDataAccess
    {
        private DebtorDataAccess(DBSetting dbSetting) : base(dbSetting, "Debtor")
        {
        }

        public static DebtorDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new DebtorDataAccess(dbSetting);
        }

        public DebtorEntity NewDebtor()
        {
            return Fresh(new DebtorEntity(EmptyTables()));
        }

        public DebtorEntity GetDebtor(string accNo)
        {
            DataTable[] tables = StoredTables(accNo);
            return tables == null ? null : new DebtorEntity(tables);
        }

        public void SaveDebtor(DebtorEntity debtor, string userId)
        {
            SaveEntity(debtor, userId);
        }
    }

    public class DebtorEntity : ArapMasterEntity
    {
        internal DebtorEntity(DataTable[] tables) : base(tables)
        {
        }

        public string DebtorType { get { return Text("DebtorType"); } set { Set("DebtorType", value); } }
        public string SalesAgent { get { return Text("SalesAgent"); } set { Set("SalesAgent", value); } }
    }
}
