// Stand-in for the accounting product's TelroNex.Data.DBSetting: the connection to one account
// book. The stand-in keeps each account book in its own SQLite file (see StandInStore) and runs
// the connector's T-SQL there after the few rewrites SQLite needs.
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace TelroNex.Data
{
    public class DBSetting
    {
        public DBSetting(DBServerType serverType, string server, string user, string password, string database)
        {
            ServerType = serverType;
            Server = server;
            DatabaseName = database;
            Store = StandInStore.Open(database);
        }

        public DBServerType ServerType { get; private set; }
        public string Server { get; private set; }
        public string DatabaseName { get; private set; }
        public string ConnectionString { get { return Store.ConnectionString; } }
        internal StandInStore Store { get; private set; }

        public static DBSetting CreateTelroNexDefaultDBSetting(string server, string database)
        {
            return new DBSetting(DBServerType.SQL2000, server, "", "", database);
        }

        /// <summary>
        /// Runs one SELECT; the ? placeholders take args in order.
        /// </summary>
        public DataTable GetDataTable(string sql, bool loadSchema, object[] args)
        {
            return Store.Query(ToSqlite(sql), args);
        }

        /// <summary>
        /// TOP n becomes LIMIT n, ISNULL IFNULL, CONVERT(type, x) CAST(x AS TEXT), CAST(x AS
        /// decimal(p, s)) CAST(x AS REAL) (SQLite's decimal would turn 18.0 into the integer 18 and
        /// type a result column by it), string + string ||, and the INFORMATION_SCHEMA table list
        /// sqlite_master.
        /// </summary>
        internal static string ToSqlite(string sql)
        {
            string text = sql.Trim().TrimEnd(';');
            Match top = Regex.Match(text, @"^SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success) text = "SELECT " + text.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            text = Regex.Replace(text, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bCONVERT\s*\(\s*n?varchar\s*\(\s*\d+\s*\)\s*,\s*([^()]+?)\s*\)", "CAST($1 AS TEXT)", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\bAS\s+decimal\s*\(\s*\d+\s*,\s*\d+\s*\)", "AS REAL", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"'\s*\+\s*|\s*\+\s*'", match => match.Value.Replace("+", "||"));
            text = Regex.Replace(text, @"\bFROM\s+INFORMATION_SCHEMA\.TABLES\s+WHERE\s+TABLE_NAME\s*=", "FROM (SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table') WHERE TABLE_NAME =", RegexOptions.IgnoreCase);
            return text;
        }
    }
}
