// Stand-in for the accounting product's TelroNex.GL.AccountMaintenance.AccountCommand: new
// accounts of the chart of accounts, saved as GLMast rows.
using System;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.GL.AccountMaintenance
{
    public class AccountCommand
    {
        private readonly StandInStore store;

        private AccountCommand(DBSetting dbSetting)
        {
            store = dbSetting.Store;
        }

        public static AccountCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new AccountCommand(dbSetting);
        }

        /// <summary>
        /// A new account starts active, in the book's local currency.
        /// </summary>
        public GLAccount NewAccount()
        {
            var account = new GLAccount(store, store.EmptyTable("GLMast"));
            account.Row["IsActive"] = "T";
            account.Row["CurrencyCode"] = store.Scalar("SELECT LocalCurrencyCode FROM Profile LIMIT 1");
            return account;
        }
    }

    public class GLAccount : StandInRecord
    {
        private readonly StandInStore store;

        internal GLAccount(StandInStore store, DataTable table) : base(table)
        {
            this.store = store;
        }

        public string AccNo { get { return Text("AccNo"); } set { Set("AccNo", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public string AccType { get { return Text("AccType"); } set { Set("AccType", value); } }
        public string ParentAccNo { get { return Text("ParentAccNo"); } set { Set("ParentAccNo", value); } }
        public string SpecialAccType { get { return Text("SpecialAccType"); } set { Set("SpecialAccType", value); } }

        /// <summary>
        /// Refuses a blank or taken account number and an account type the book does not have.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrWhiteSpace(AccNo)) throw new ArgumentException("GL account AccNo is required.");
            if (Convert.ToInt64(store.Scalar("SELECT COUNT(*) FROM GLMast WHERE AccNo = ?", AccNo)) > 0) throw new InvalidOperationException("GL account " + AccNo + " already exists.");
            if (Convert.ToInt64(store.Scalar("SELECT COUNT(*) FROM AccType WHERE AccType = ?", AccType)) == 0) throw new InvalidOperationException("Account type was not found: " + AccType);
            store.Save(Row.Table);
        }
    }
}
