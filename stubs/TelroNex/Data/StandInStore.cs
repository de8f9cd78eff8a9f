// Stand-in store for the accounting product's SQL Server account books: one SQLite file per
// account book, made on first use from the schema and seed files in Schema/ beside this assembly.
// The folder is TELRONEX_STANDIN_DATA_PATH, else books/ beside this assembly.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TelroNex.Data
{
    internal sealed class StandInStore
    {
        private static readonly object CreateSync = new object();

        private StandInStore(string path)
        {
            Path = path;
            ConnectionString = "Data Source=" + path + ";Version=3;Pooling=False;BusyTimeout=5000";
        }

        public string Path { get; private set; }
        public string ConnectionString { get; private set; }

        public static string AssemblyFolder
        {
            get { return System.IO.Path.GetDirectoryName(typeof(StandInStore).Assembly.Location); }
        }

        public static string DataFolder
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("TELRONEX_STANDIN_DATA_PATH");
                return string.IsNullOrWhiteSpace(configured) ? System.IO.Path.Combine(AssemblyFolder, "books") : System.IO.Path.GetFullPath(configured);
            }
        }

        /// <summary>
        /// An account book that does not exist yet is made from every Schema/*.sql file in name
        /// order.
        /// </summary>
        public static StandInStore Open(string database)
        {
            if (string.IsNullOrWhiteSpace(database) || !Regex.IsMatch(database, "^[A-Za-z0-9_-]+$"))
                throw new ArgumentException("Account book database name may contain only letters, numbers, dash and underscore: " + database);
            var store = new StandInStore(System.IO.Path.Combine(DataFolder, database + ".db"));
            lock (CreateSync)
            {
                if (!File.Exists(store.Path))
                {
                    Directory.CreateDirectory(DataFolder);
                    string building = store.Path + ".new";
                    File.Delete(building);
                    using (var connection = new SQLiteConnection("Data Source=" + building + ";Version=3;Pooling=False"))
                    {
                        connection.Open();
                        foreach (string file in Directory.GetFiles(System.IO.Path.Combine(AssemblyFolder, "Schema"), "*.sql").OrderBy(name => name, StringComparer.Ordinal))
                        {
                            using (var command = new SQLiteCommand(File.ReadAllText(file), connection)) command.ExecuteNonQuery();
                        }
                    }
                    File.Move(building, store.Path);
                }
            }
            return store;
        }

        private SQLiteConnection Connect()
        {
            var connection = new SQLiteConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        private static SQLiteCommand Command(SQLiteConnection connection, string sql, object[] args)
        {
            var command = new SQLiteCommand(sql, connection);
            foreach (object arg in args ?? new object[0])
            {
                command.Parameters.Add(new SQLiteParameter { Value = Bindable(arg) });
            }
            return command;
        }

        /// <summary>
        /// Flags are stored as T or F and dates as ISO text, the way the connector's SQL compares
        /// them.
        /// </summary>
        internal static object Bindable(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is bool) return (bool)value ? "T" : "F";
            if (value is DateTime) return ((DateTime)value).ToString(((DateTime)value).TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (value is Enum) return value.ToString();
            return value;
        }

        public DataTable Query(string sql, object[] args)
        {
            using (SQLiteConnection connection = Connect())
            using (SQLiteCommand command = Command(connection, sql, args))
            using (var adapter = new SQLiteDataAdapter(command))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public object Scalar(string sql, params object[] args)
        {
            using (SQLiteConnection connection = Connect())
            using (SQLiteCommand command = Command(connection, sql, args))
                return command.ExecuteScalar();
        }

        public int Execute(string sql, params object[] args)
        {
            using (SQLiteConnection connection = Connect())
            using (SQLiteCommand command = Command(connection, sql, args))
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// An empty table with the stored table's columns, for a new record.
        /// </summary>
        public DataTable EmptyTable(string table)
        {
            DataTable empty = Query("SELECT * FROM [" + table + "] WHERE 0 = 1", null);
            empty.TableName = table;
            return empty;
        }

        public DataTable Rows(string table, string keyColumn, object key)
        {
            DataTable rows = Query("SELECT * FROM [" + table + "] WHERE [" + keyColumn + "] = ?", new[] { key });
            rows.TableName = table;
            return rows;
        }

        /// <summary>
        /// The next value of an integer key column: one past the largest stored.
        /// </summary>
        public long NextKey(string table, string keyColumn)
        {
            return Convert.ToInt64(Scalar("SELECT IFNULL(MAX([" + keyColumn + "]), 0) + 1 FROM [" + table + "]"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The next document number of a table: the prefix and six digits, one past the largest
        /// number stored with that prefix, e.g. IV-000003 after IV-000002.
        /// </summary>
        public string NextDocNo(string table, string prefix)
        {
            long next = Convert.ToInt64(Scalar("SELECT IFNULL(MAX(CAST(SUBSTR(DocNo, ?) AS INTEGER)), 0) + 1 FROM [" + table + "] WHERE DocNo LIKE ?", prefix.Length + 2, prefix + "-%"), CultureInfo.InvariantCulture);
            return prefix + "-" + next.ToString("000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes every row of the table into the stored table of that name, replacing rows with
        /// the same primary key; rows deleted from the table are left to the caller. A column the
        /// stored table lacks, such as a new UDF_ field, is added to it first.
        /// </summary>
        public void Save(DataTable table)
        {
            using (SQLiteConnection connection = Connect())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                var stored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var columns = new SQLiteCommand("PRAGMA table_info([" + table.TableName + "])", connection, transaction))
                using (SQLiteDataReader reader = columns.ExecuteReader())
                    while (reader.Read()) stored.Add(reader.GetString(1));
                foreach (DataColumn column in table.Columns)
                {
                    if (stored.Contains(column.ColumnName)) continue;
                    using (var alter = new SQLiteCommand("ALTER TABLE [" + table.TableName + "] ADD COLUMN [" + column.ColumnName + "] TEXT", connection, transaction)) alter.ExecuteNonQuery();
                }
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    var columns = table.Columns.Cast<DataColumn>().ToList();
                    string sql = "INSERT OR REPLACE INTO [" + table.TableName + "] (" + string.Join(", ", columns.Select(column => "[" + column.ColumnName + "]"))
                        + ") VALUES (" + string.Join(", ", columns.Select(column => "?")) + ")";
                    using (SQLiteCommand command = Command(connection, sql, columns.Select(column => row[column] == DBNull.Value ? null : row[column]).ToArray()))
                    {
                        command.Transaction = transaction;
                        command.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }
    }
}
