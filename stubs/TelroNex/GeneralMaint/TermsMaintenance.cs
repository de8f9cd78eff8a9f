// Stand-in for the accounting product's TelroNex.GeneralMaint.Terms.TermsMaintenance: the credit
// terms of the Terms table, loaded and saved as one table.
using System;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.GeneralMaint.Terms
{
    public class TermsMaintenance : MaintenanceCommand
    {
        private TermsMaintenance(DBSetting dbSetting) : base(dbSetting, "Terms", "DisplayTerm")
        {
        }

        public static TermsMaintenance CreateTermsMaint(UserSession userSession, DBSetting dbSetting)
        {
            return new TermsMaintenance(dbSetting);
        }

        public DataTable DataTableTerms { get; private set; }

        public void Load()
        {
            DataTableTerms = LoadBrowseTable();
        }

        /// <summary>
        /// Writes DataTableTerms as the whole Terms table; a term without its display name is
        /// refused.
        /// </summary>
        public void Save()
        {
            foreach (DataRow row in DataTableTerms.Rows)
                if (row.RowState != DataRowState.Deleted && string.IsNullOrWhiteSpace(Convert.ToString(row["DisplayTerm"]))) throw new InvalidOperationException("Terms DisplayTerm is required.");
            Store.Execute("DELETE FROM Terms");
            Store.Save(DataTableTerms);
        }
    }
}
