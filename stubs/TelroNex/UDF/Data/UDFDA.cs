// Stand-in for the accounting product's TelroNex.UDF.Data.UDFDA: the tables of the account book
// and the user-defined fields of each, its UDF_<field> columns described by their UDFDefinition
// rows.
using System;
using System.Data;
using System.Linq;
using TelroNex.Data;

namespace TelroNex.UDF.Data
{
    public class UDFDA
    {
        private readonly StandInStore store;

        private UDFDA(DBSetting dbSetting)
        {
            store = dbSetting.Store;
        }

        public static UDFDA Create(DBSetting dbSetting)
        {
            return new UDFDA(dbSetting);
        }

        /// <summary>
        /// Every table of the book; any of them may carry user-defined fields.
        /// </summary>
        public string[] GetTableNames()
        {
            return store.Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND name <> 'UDFDefinition' ORDER BY name", null)
                .Rows.Cast<DataRow>().Select(row => Convert.ToString(row["name"])).ToArray();
        }

        /// <summary>
        /// One row per UDF_ column of the table, FieldName without the prefix; a column without a
        /// definition is Text with its field name as caption. An unknown table is refused.
        /// </summary>
        public DataTable GetUDF(string tableName)
        {
            string table = TableName(tableName);
            DataTable definitions = store.Query("SELECT * FROM UDFDefinition WHERE TableName = ?", new object[] { table });
            var fields = new DataTable("UDF");
            foreach (string column in new[] { "TableName", "FieldName", "ColumnName", "Type", "Caption", "Description" }) fields.Columns.Add(column, typeof(string));
            fields.Columns.Add("Size", typeof(int));
            foreach (DataColumn column in store.EmptyTable(table).Columns)
            {
                if (!column.ColumnName.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase)) continue;
                string field = column.ColumnName.Substring(4);
                DataRow definition = definitions.Rows.Cast<DataRow>().FirstOrDefault(row => string.Equals(Convert.ToString(row["FieldName"]), field, StringComparison.OrdinalIgnoreCase));
                fields.Rows.Add(table, field, column.ColumnName, definition == null ? "Text" : definition["Type"], definition == null ? field : definition["Caption"],
                    definition == null ? field : definition["Description"], definition == null ? 50 : definition["Size"]);
            }
            return fields;
        }

        /// <summary>
        /// The table's name as the book spells it; an unknown table is refused.
        /// </summary>
        internal string TableName(string tableName)
        {
            string table = GetTableNames().FirstOrDefault(name => string.Equals(name, tableName, StringComparison.OrdinalIgnoreCase));
            if (table == null) throw new ArgumentException("UDF table was not found: " + tableName);
            return table;
        }
    }
}
