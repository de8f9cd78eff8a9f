// Stand-in for the accounting product's UDF indexer on documents, lines, items and AR/AP
// entities: user-defined values kept as UDF_<field> columns of the record's own row.
using System;
using System.Data;

namespace TelroNex.Data
{
    public class StandInUdf
    {
        private readonly DataRow row;

        internal StandInUdf(DataRow row)
        {
            this.row = row;
        }

        /// <summary>
        /// An unknown field reads as null; writing it adds its UDF_ column, which the next save
        /// adds to the stored table.
        /// </summary>
        public object this[string field]
        {
            get
            {
                string column = "UDF_" + field;
                return row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? row[column] : null;
            }
            set
            {
                string column = "UDF_" + field;
                if (!row.Table.Columns.Contains(column)) row.Table.Columns.Add(column, typeof(string));
                StandInRecord.SetCell(row, column, value);
            }
        }
    }
}
