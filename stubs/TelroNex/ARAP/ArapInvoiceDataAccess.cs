// Stand-in for what the accounting product's AR and AP invoice data access classes share beyond
// the other AR/AP documents: the invoices joined with their account lines, read with the columns
// and aliases the caller names (the ontology's invoice-line sources).
using System;
using System.Data;
using TelroNex.Data;
using TelroNex.SearchFilter;

namespace TelroNex.ARAP
{
    public abstract class ArapInvoiceDataAccess<TEntity> : ArapDocumentDataAccess<TEntity> where TEntity : ArapDocument
    {
        private readonly string detailTable;

        private protected ArapInvoiceDataAccess(DBSetting dbSetting, string table, string detailTable, Func<StandInStore, DataTable, DataTable, TEntity> entity)
            : base(dbSetting, table, detailTable, entity)
        {
            this.detailTable = detailTable;
        }

        /// <summary>
        /// One row per invoice line, of the fields given as "alias.Column AS Name", the invoice
        /// under masterAlias and its line under detailAlias. A line also reads as SubTotal (its
        /// Amount before tax), Tax (its TaxAmt) and TaxRate (the rate of its tax code). The
        /// criteria filter nothing: the connector passes none.
        /// </summary>
        private protected DataTable LoadMasterDetail(string[] fields, string masterAlias, string detailAlias, SearchCriteria criteria)
        {
            string lines = "SELECT L.*, L.Amount AS SubTotal, L.TaxAmt AS Tax, T.TaxRate AS TaxRate FROM [" + detailTable + "] L LEFT JOIN TaxCode T ON T.TaxCode = L.TaxCode";
            return Store.Query("SELECT " + string.Join(", ", fields) + " FROM [" + Table + "] " + masterAlias + " INNER JOIN (" + lines + ") " + detailAlias
                + " ON " + detailAlias + ".DocKey = " + masterAlias + ".DocKey ORDER BY " + masterAlias + ".DocKey, " + detailAlias + ".Seq", null);
        }
    }
}
