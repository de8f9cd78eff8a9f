// Stand-in for what the accounting product's debtor and creditor maintenance share: a master
// record kept in one row of <table>, with its branch rows in <table>Branch, its contact rows in
// <table>Contact and its user-defined values in the UDF_ columns of its row.
using System;
using System.Data;
using TelroNex.Data;

namespace TelroNex.ARAP
{
    public abstract class ArapMasterDataAccess
    {
        private readonly string table;

        protected ArapMasterDataAccess(DBSetting dbSetting, string table)
        {
            Store = dbSetting.Store;
            this.table = table;
        }

        internal StandInStore Store { get; private set; }

        public DataTable GetAccNoAndCompanyNames()
        {
            return Store.Query("SELECT AccNo, CompanyName FROM [" + table + "] ORDER BY AccNo", null);
        }

        /// <summary>
        /// Master, branch and contact tables with no rows, for a new record.
        /// </summary>
        protected DataTable[] EmptyTables()
        {
            return new[] { Store.EmptyTable(table), Store.EmptyTable(table + "Branch"), Store.EmptyTable(table + "Contact") };
        }

        /// <summary>
        /// Null when no record has that AccNo; AccNo ignores case, as on the product's server.
        /// </summary>
        protected DataTable[] StoredTables(string accNo)
        {
            DataTable master = Store.Rows(table, "AccNo", accNo ?? "");
            if (master.Rows.Count == 0) return null;
            return new[] { master, Store.Rows(table + "Branch", "AccNo", accNo), Store.Rows(table + "Contact", "AccNo", accNo) };
        }

        /// <summary>
        /// A new record starts active, in the book's local currency, with no credit limits.
        /// </summary>
        protected TEntity Fresh<TEntity>(TEntity entity) where TEntity : ArapMasterEntity
        {
            entity.IsNew = true;
            entity.IsActive = true;
            entity.AllowExceedCreditLimit = false;
            entity.CreditLimit = 0m;
            entity.OverdueLimit = 0m;
            entity.CurrencyCode = Convert.ToString(Store.Scalar("SELECT LocalCurrencyCode FROM Profile LIMIT 1"));
            return entity;
        }

        /// <summary>
        /// Refuses a blank AccNo and a new record whose AccNo is taken. The branch and contact rows
        /// held by the entity replace the stored ones; rows without a key get the next AutoKey.
        /// </summary>
        protected void SaveEntity(ArapMasterEntity entity, string userId)
        {
            string accNo = entity.AccNo;
            if (string.IsNullOrWhiteSpace(accNo)) throw new ArgumentException(table + " AccNo is required.");
            if (entity.IsNew && Convert.ToInt64(Store.Scalar("SELECT COUNT(*) FROM [" + table + "] WHERE AccNo = ?", accNo)) > 0)
                throw new InvalidOperationException(table + " " + accNo + " already exists.");
            entity.Stamp(userId);
            Store.Save(entity.Row.Table);
            SaveChildRows(entity.BranchTable, accNo);
            SaveChildRows(entity.ContactTable, accNo);
            entity.IsNew = false;
        }

        private void SaveChildRows(DataTable rows, string accNo)
        {
            bool keyed = rows.Columns.Contains("AutoKey");
            long next = keyed ? Store.NextKey(rows.TableName, "AutoKey") : 0;
            Store.Execute("DELETE FROM [" + rows.TableName + "] WHERE AccNo = ?", accNo);
            foreach (DataRow row in rows.Rows)
            {
                if (row.RowState == DataRowState.Deleted) continue;
                row["AccNo"] = accNo;
                if (keyed && (row["AutoKey"] == DBNull.Value || Convert.ToInt64(row["AutoKey"]) <= 0)) row["AutoKey"] = next++;
            }
            Store.Save(rows);
        }
    }

    public abstract class ArapMasterEntity : StandInRecord
    {
        protected ArapMasterEntity(DataTable[] tables) : base(tables[0])
        {
            BranchTable = tables[1];
            ContactTable = tables[2];
            UDF = new StandInUdf(Row);
        }

        internal bool IsNew { get; set; }
        public DataTable BranchTable { get; private set; }
        public DataTable ContactTable { get; private set; }
        public StandInUdf UDF { get; private set; }

        public string AccNo { get { return Text("AccNo"); } set { Set("AccNo", value); } }
        public string CompanyName { get { return Text("CompanyName"); } set { Set("CompanyName", value); } }
        public string Desc2 { get { return Text("Desc2"); } set { Set("Desc2", value); } }
        public string Address1 { get { return Text("Address1"); } set { Set("Address1", value); } }
        public string Address2 { get { return Text("Address2"); } set { Set("Address2", value); } }
        public string Address3 { get { return Text("Address3"); } set { Set("Address3", value); } }
        public string Address4 { get { return Text("Address4"); } set { Set("Address4", value); } }
        public string PostCode { get { return Text("PostCode"); } set { Set("PostCode", value); } }
        public string Phone1 { get { return Text("Phone1"); } set { Set("Phone1", value); } }
        public string Phone2 { get { return Text("Phone2"); } set { Set("Phone2", value); } }
        public string Fax1 { get { return Text("Fax1"); } set { Set("Fax1", value); } }
        public string EmailAddress { get { return Text("EmailAddress"); } set { Set("EmailAddress", value); } }
        public string Website { get { return Text("Website"); } set { Set("Website", value); } }
        public string Attention { get { return Text("Attention"); } set { Set("Attention", value); } }
        public string RegistrationNo { get { return Text("RegistrationNo"); } set { Set("RegistrationNo", value); } }
        public string TaxRegisterNo { get { return Text("TaxRegisterNo"); } set { Set("TaxRegisterNo", value); } }
        public string BusinessNature { get { return Text("BusinessNature"); } set { Set("BusinessNature", value); } }
        public string Remark1 { get { return Text("Remark1"); } set { Set("Remark1", value); } }
        public string Remark2 { get { return Text("Remark2"); } set { Set("Remark2", value); } }
        public string Area { get { return Text("Area"); } set { Set("Area", value); } }
        public string DisplayTerm { get { return Text("DisplayTerm"); } set { Set("DisplayTerm", value); } }
        public string PriceCategory { get { return Text("PriceCategory"); } set { Set("PriceCategory", value); } }
        public decimal CreditLimit { get { return Number("CreditLimit"); } set { Set("CreditLimit", value); } }
        public decimal OverdueLimit { get { return Number("OverdueLimit"); } set { Set("OverdueLimit", value); } }
        public string StatementType { get { return Text("StatementType"); } set { Set("StatementType", value); } }
        public bool AllowExceedCreditLimit { get { return Flag("AllowExceedCreditLimit"); } set { Set("AllowExceedCreditLimit", value); } }
        public string ControlAccount { get { return Text("ControlAccount"); } set { Set("ControlAccount", value); } }
        public string CurrencyCode { get { return Text("CurrencyCode"); } set { Set("CurrencyCode", value); } }
        public string TaxCode { get { return Text("TaxCode"); } set { Set("TaxCode", value); } }
        public string TaxEntityID { get { return Text("TaxEntityID"); } set { Set("TaxEntityID", value); } }
        public bool IsActive { get { return Flag("IsActive"); } set { Set("IsActive", value); } }

        internal void Stamp(string userId)
        {
            Set("LastModified", DateTime.Now);
            Set("LastModifiedUserID", userId);
        }
    }
}
