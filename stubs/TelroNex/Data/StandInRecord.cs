// Stand-in helper for the accounting product's entities and their lines: a record held in one
// DataRow of its table, so that saving writes the row back to the account book's store.
using System;
using System.Data;
using System.Globalization;

namespace TelroNex.Data
{
    public abstract class StandInRecord
    {
        protected StandInRecord(DataTable table)
        {
            if (table.Rows.Count == 0) table.Rows.Add(table.NewRow());
            Row = table.Rows[0];
        }

        protected StandInRecord(DataRow row)
        {
            Row = row;
        }

        public DataRow Row { get; private set; }

        protected string Text(string column)
        {
            object value = Row[column];
            return value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected decimal Number(string column)
        {
            object value = Row[column];
            return value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        protected DateTime Date(string column)
        {
            object value = Row[column];
            return value == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        protected bool Flag(string column)
        {
            return Text(column) == "T";
        }

        /// <summary>
        /// Converts to the column's type; a flag is stored as T or F, null as DBNull.
        /// </summary>
        protected void Set(string column, object value)
        {
            SetCell(Row, column, value);
        }

        internal static void SetCell(DataRow row, string column, object value)
        {
            DataColumn target = row.Table.Columns[column];
            if (value == null) row[target] = DBNull.Value;
            else if (value is bool) row[target] = StandInStore.Bindable(value);
            else if (target.DataType == typeof(string)) row[target] = Convert.ToString(StandInStore.Bindable(value), CultureInfo.InvariantCulture);
            else row[target] = Convert.ChangeType(value, target.DataType, CultureInfo.InvariantCulture);
        }
    }
}
