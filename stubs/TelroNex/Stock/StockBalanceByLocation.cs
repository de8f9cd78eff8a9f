// Stand-in for the accounting product's stock-balance-by-location inquiry
// (TelroNex.Stock.StockBalanceByLocation.StockBalanceByLocation and its criteria): a balance is the
// sum of the quantities in the StockTransaction view, the items' opening balances and the stock
// documents' lines, with no costing.
using System.Collections.Generic;
using System.Data;
using TelroNex.Data;

namespace TelroNex.Stock.StockBalanceByLocation
{
    public class StockBalanceByLocationCriteria
    {
        public StockBalanceByLocationCriteria(DBSetting dbSetting)
        {
            DBSetting = dbSetting;
            LocationVisible = true;
            UOMVisible = true;
            PrintActiveItem = true;
        }

        public DBSetting DBSetting { get; set; }
        public string FromItemCode { get; set; }
        public string ToItemCode { get; set; }
        public string FromLocation { get; set; }
        public string ToLocation { get; set; }
        public bool LocationVisible { get; set; }
        public bool UOMVisible { get; set; }
        public bool BatchVisible { get; set; }
        public bool IncludeZeroBalance { get; set; }
        public bool IncludeNonTransactionItem { get; set; }
        public bool PrintActiveItem { get; set; }
        public bool PrintInactiveItem { get; set; }
    }

    public class StockBalanceByLocation
    {
        private readonly DBSetting dbSetting;

        private StockBalanceByLocation(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public static StockBalanceByLocation Create(DBSetting dbSetting)
        {
            return new StockBalanceByLocation(dbSetting);
        }

        public DataSet ResultDataSet { get; private set; }

        /// <summary>
        /// One row per item (and location, UOM, batch when those are visible); without UOMs the
        /// quantity is in the base UOM through the UOM rates. Ranges are inclusive and ignore case;
        /// items that never moved come with a zero quantity when asked for and no location is set.
        /// </summary>
        public void Inquire(StockBalanceByLocationCriteria criteria)
        {
            var itemWhere = new List<string>();
            var itemArgs = new List<object>();
            AddRange(itemWhere, itemArgs, "i.ItemCode", criteria.FromItemCode, criteria.ToItemCode);
            if (!criteria.PrintActiveItem) itemWhere.Add("IFNULL(i.IsActive, 'T') <> 'T'");
            if (!criteria.PrintInactiveItem) itemWhere.Add("IFNULL(i.IsActive, 'T') = 'T'");
            var where = new List<string>(itemWhere);
            var args = new List<object>(itemArgs);
            AddRange(where, args, "o.Location", criteria.FromLocation, criteria.ToLocation);
            string location = criteria.LocationVisible ? "o.Location" : "''";
            string uom = criteria.UOMVisible ? "o.UOM" : "i.BaseUOM";
            string qty = criteria.UOMVisible ? "o.Qty" : "o.Qty * IFNULL(u.Rate, 1)";
            string batch = criteria.BatchVisible ? "IFNULL(o.BatchNo, '')" : "''";
            string sql = "SELECT i.ItemCode, i.Description, " + location + " AS Location, " + uom + " AS UOM, " + batch + " AS BatchNo, SUM(" + qty + ") AS Qty "
                + "FROM StockTransaction o JOIN Item i ON i.ItemCode = o.ItemCode LEFT JOIN ItemUOM u ON u.ItemCode = o.ItemCode AND u.UOM = o.UOM"
                + (where.Count == 0 ? "" : " WHERE " + string.Join(" AND ", where))
                + " GROUP BY i.ItemCode, i.Description, " + location + ", " + uom + ", " + batch
                + (criteria.IncludeZeroBalance ? "" : " HAVING SUM(" + qty + ") <> 0");
            if (criteria.IncludeNonTransactionItem && string.IsNullOrEmpty(criteria.FromLocation) && string.IsNullOrEmpty(criteria.ToLocation))
            {
                itemWhere.Add("NOT EXISTS (SELECT 1 FROM StockTransaction b WHERE b.ItemCode = i.ItemCode)");
                sql += " UNION ALL SELECT i.ItemCode, i.Description, '', i.BaseUOM, '', 0 FROM Item i WHERE " + string.Join(" AND ", itemWhere);
                args.AddRange(itemArgs);
            }
            DataTable balance = dbSetting.Store.Query("SELECT * FROM (" + sql + ") ORDER BY ItemCode, Location, UOM, BatchNo", args.ToArray());
            balance.TableName = "StockBalance";
            ResultDataSet = new DataSet("StockBalanceByLocation");
            ResultDataSet.Tables.Add(balance);
        }

        private static void AddRange(List<string> where, List<object> args, string column, string from, string to)
        {
            if (!string.IsNullOrEmpty(from)) { where.Add(column + " >= ? COLLATE NOCASE"); args.Add(from); }
            if (!string.IsNullOrEmpty(to)) { where.Add(column + " <= ? COLLATE NOCASE"); args.Add(to); }
        }
    }
}
