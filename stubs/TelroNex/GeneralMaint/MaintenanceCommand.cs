// Stand-in for what the accounting product's maintenance commands share (the general, stock item
// and tax maintenance tables): records of one table keyed by a code column, listed, made new,
// opened by code and saved; each record exposes its DataRow.
using System;
using System.Data;
using TelroNex.Data;

namespace TelroNex.GeneralMaint
{
    /// <summary>
    /// A maintenance command; subclasses name the table and its key column and give the list, new,
    /// get and save methods their names.
    /// </summary>
    public abstract class MaintenanceCommand
    {
        private readonly string table;
        private readonly string keyColumn;

        private protected MaintenanceCommand(DBSetting dbSetting, string table, string keyColumn)
        {
            Store = dbSetting.Store;
            this.table = table;
            this.keyColumn = keyColumn;
        }

        internal StandInStore Store { get; private set; }

        /// <summary>
        /// Every record of the table, by key.
        /// </summary>
        public DataTable LoadBrowseTable()
        {
            DataTable rows = Store.Query("SELECT * FROM [" + table + "] ORDER BY [" + keyColumn + "]", null);
            rows.TableName = table;
            return rows;
        }

        /// <summary>
        /// A new record, active where the table keeps IsActive.
        /// </summary>
        private protected MaintenanceRecord NewRecord()
        {
            var record = new MaintenanceRecord(Store, keyColumn, Store.EmptyTable(table), true);
            if (record.Row.Table.Columns.Contains("IsActive")) record.Row["IsActive"] = "T";
            return record;
        }

        /// <summary>
        /// Null when no record has that key; text keys ignore case.
        /// </summary>
        private protected MaintenanceRecord GetRecord(object key)
        {
            DataTable rows = Store.Rows(table, keyColumn, key ?? "");
            return rows.Rows.Count == 0 ? null : new MaintenanceRecord(Store, keyColumn, rows, false);
        }
    }

    public class MaintenanceRecord : StandInRecord
    {
        private readonly StandInStore store;
        private readonly string keyColumn;
        private bool isNew;

        internal MaintenanceRecord(StandInStore store, string keyColumn, DataTable table, bool isNew) : base(table)
        {
            this.store = store;
            this.keyColumn = keyColumn;
            this.isNew = isNew;
        }

        /// <summary>
        /// Refuses a record without its key and a new record whose key another record has.
        /// </summary>
        public void Save()
        {
            string table = Row.Table.TableName, key = Text(keyColumn);
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException(table + " " + keyColumn + " is required.");
            if (isNew && store.Rows(table, keyColumn, Row[keyColumn]).Rows.Count > 0) throw new InvalidOperationException(table + " " + key + " already exists.");
            store.Save(Row.Table);
            isNew = false;
        }
    }
}
