// Stand-in for the accounting product's stock item entity (what ItemDataAccess hands out): the
// Item row with its user-defined values as UDF_ columns, and its child tables (UOMs, batches,
// prices, sub-codes, replacements, opening balances, BOM lines), saved back as they were filled in.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TelroNex.Data;

namespace TelroNex.Stock.Item
{
    public class ItemEntity : StandInRecord
    {
        private static readonly Dictionary<string, string> KeyColumns = new Dictionary<string, string>
        {
            { "ItemPrice", "ItemPriceKey" }, { "ItemSubCode", "AutoKey" }, { "ItemReplacement", "AutoKey" },
            { "ItemOpeningBalance", "ItemOpeningKey" }, { "ItemBOMDTL", "ItemBOMKey" }
        };

        private readonly StandInStore store;

        internal ItemEntity(StandInStore store, DataTable item, bool isNew) : base(item)
        {
            this.store = store;
            IsNew = isNew;
            string code = ItemCode;
            ItemUomTable = store.Rows("ItemUOM", "ItemCode", code);
            ItemBatchTable = store.Rows("ItemBatch", "ItemCode", code);
            ItemPriceBook = Prices(code, "PriceBook");
            ItemCustomerPrice = Prices(code, "Customer");
            ItemSupplierPrice = Prices(code, "Supplier");
            ItemSubCodeTable = store.Rows("ItemSubCode", "ItemCode", code);
            ItemReplacementTable = store.Rows("ItemReplacement", "ItemCode", code);
            ItemOpeningBalance = store.Rows("ItemOpeningBalance", "ItemCode", code);
            ItemBOMTable = store.Query("SELECT * FROM ItemBOMDTL WHERE ItemCode = ? ORDER BY Seq", new object[] { code });
            ItemBOMTable.TableName = "ItemBOMDTL";
            UDF = new StandInUdf(Row);
        }

        internal bool IsNew { get; private set; }

        public string ItemCode { get { return Text("ItemCode"); } set { Set("ItemCode", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public string Desc2 { get { return Text("Desc2"); } set { Set("Desc2", value); } }
        public string FurtherDescription { get { return Text("FurtherDescription"); } set { Set("FurtherDescription", value); } }
        public string ItemGroup { get { return Text("ItemGroup"); } set { Set("ItemGroup", value); } }
        public string ItemType { get { return Text("ItemType"); } set { Set("ItemType", value); } }
        public bool StockControl { get { return Flag("StockControl"); } set { Set("StockControl", value); } }
        public string BaseUom { get { return Text("BaseUOM"); } set { Set("BaseUOM", value); } }
        public string SalesUom { get { return Text("SalesUOM"); } set { Set("SalesUOM", value); } }
        public string PurchaseUom { get { return Text("PurchaseUOM"); } set { Set("PurchaseUOM", value); } }
        public string ReportUom { get { return Text("ReportUOM"); } set { Set("ReportUOM", value); } }
        public string TaxCode { get { return Text("TaxCode"); } set { Set("TaxCode", value); } }
        public string PurchaseTaxCode { get { return Text("PurchaseTaxCode"); } set { Set("PurchaseTaxCode", value); } }
        public bool IsSalesItem { get { return Flag("IsSalesItem"); } set { Set("IsSalesItem", value); } }
        public bool IsPurchaseItem { get { return Flag("IsPurchaseItem"); } set { Set("IsPurchaseItem", value); } }
        public bool HasBatchNo { get { return Flag("HasBatchNo"); } set { Set("HasBatchNo", value); } }
        public bool HasSerialNo { get { return Flag("HasSerialNo"); } set { Set("HasSerialNo", value); } }
        public string SNFormatName { get { return Text("SNFormatName"); } set { Set("SNFormatName", value); } }
        public bool IsActive { get { return Flag("IsActive"); } set { Set("IsActive", value); } }
        public bool Discontinued { get { return Flag("Discontinued"); } set { Set("Discontinued", value); } }
        public DateTime LastModified { get { return Date("LastModified"); } }
        public string LastModifiedUserID { get { return Text("LastModifiedUserID"); } }
        public int UomCount { get { return ItemUomTable.Rows.Count; } }

        public DataTable ItemUomTable { get; private set; }
        public DataTable ItemBatchTable { get; private set; }
        public DataTable ItemPriceBook { get; private set; }
        public DataTable ItemCustomerPrice { get; private set; }
        public DataTable ItemSupplierPrice { get; private set; }
        public DataTable ItemSubCodeTable { get; private set; }
        public DataTable ItemReplacementTable { get; private set; }
        public DataTable ItemOpeningBalance { get; private set; }
        public DataTable ItemBOMTable { get; private set; }
        public StandInUdf UDF { get; private set; }

        private DataTable[] Children
        {
            get { return new[] { ItemUomTable, ItemBatchTable, ItemPriceBook, ItemCustomerPrice, ItemSupplierPrice, ItemSubCodeTable, ItemReplacementTable, ItemOpeningBalance, ItemBOMTable }; }
        }

        private DataTable Prices(string code, string priceType)
        {
            DataTable prices = store.Query("SELECT * FROM ItemPrice WHERE ItemCode = ? AND PriceType = ?", new object[] { code, priceType });
            prices.TableName = "ItemPrice";
            prices.Columns["PriceType"].DefaultValue = priceType;
            return prices;
        }

        /// <summary>
        /// A new unsaved item with this item's fields and, when copyDetails is true, its child rows
        /// (not its user-defined values); the item code is left blank.
        /// </summary>
        public ItemEntity CopyToNewItem(bool copyDetails)
        {
            var copy = new ItemEntity(store, store.EmptyTable("Item"), true);
            foreach (DataColumn column in copy.Row.Table.Columns)
                if (!column.ColumnName.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase)) copy.Row[column] = Row[column.ColumnName];
            copy.ItemCode = null;
            if (copyDetails)
            {
                DataTable[] from = Children, to = copy.Children;
                for (int i = 0; i < from.Length; i++)
                {
                    string key;
                    KeyColumns.TryGetValue(from[i].TableName, out key);
                    foreach (DataRow row in from[i].Rows)
                    {
                        DataRow added = to[i].Rows.Add(row.ItemArray);
                        if (key != null) added[key] = DBNull.Value;
                    }
                }
            }
            return copy;
        }

        /// <summary>
        /// The UOM row of that name, ignoring case, or null.
        /// </summary>
        public DataRow GetUomByName(string uom)
        {
            return ItemUomTable.Rows.Cast<DataRow>().FirstOrDefault(row => string.Equals(Convert.ToString(row["UOM"]), uom, StringComparison.OrdinalIgnoreCase));
        }

        public DataRow NewUom(string uom, decimal rate)
        {
            if (string.IsNullOrWhiteSpace(uom)) throw new ArgumentException("UOM is required.");
            if (GetUomByName(uom) != null) throw new InvalidOperationException("UOM already exists on item " + ItemCode + ": " + uom);
            DataRow row = ItemUomTable.NewRow();
            row["UOM"] = uom;
            row["Rate"] = rate;
            row["LastUpdate"] = 0L;
            ItemUomTable.Rows.Add(row);
            return row;
        }

        public ItemBatch NewItemBatch()
        {
            DataRow row = ItemBatchTable.NewRow();
            ItemBatchTable.Rows.Add(row);
            return new ItemBatch(row);
        }

        /// <summary>
        /// Writes the Item row and replaces the item's stored child rows with the entity's; child
        /// rows without a key get the next free key.
        /// </summary>
        internal void Save(string userId)
        {
            string code = ItemCode;
            foreach (DataRow row in ItemUomTable.Rows)
                if (string.IsNullOrWhiteSpace(Convert.ToString(row["UOM"]))) throw new InvalidOperationException("UOM is required on every UOM row of item " + code + ".");
            foreach (DataRow row in ItemBatchTable.Rows)
                if (string.IsNullOrWhiteSpace(Convert.ToString(row["BatchNo"]))) throw new InvalidOperationException("Batch number is required on every batch of item " + code + ".");
            Set("LastModified", DateTime.Now);
            Set("LastModifiedUserID", userId);
            store.Save(Row.Table);
            foreach (string table in new[] { "ItemUOM", "ItemBatch", "ItemPrice", "ItemSubCode", "ItemReplacement", "ItemOpeningBalance", "ItemBOMDTL" })
                store.Execute("DELETE FROM [" + table + "] WHERE ItemCode = ?", code);
            foreach (DataTable table in Children) SaveRows(table, code);
            IsNew = false;
        }

        private void SaveRows(DataTable table, string code)
        {
            string key;
            KeyColumns.TryGetValue(table.TableName, out key);
            long next = key == null ? 0 : store.NextKey(table.TableName, key);
            var rows = table.Rows.Cast<DataRow>().Where(row => row.RowState != DataRowState.Deleted).ToList();
            if (key != null)
            {
                foreach (DataRow row in rows)
                    if (row[key] != DBNull.Value) next = Math.Max(next, Convert.ToInt64(row[key], CultureInfo.InvariantCulture) + 1);
            }
            foreach (DataRow row in rows)
            {
                row["ItemCode"] = code;
                if (key != null && (row[key] == DBNull.Value || Convert.ToInt64(row[key], CultureInfo.InvariantCulture) <= 0)) row[key] = next++;
            }
            store.Save(table);
        }
    }

    /// <summary>
    /// Stand-in for one batch of an item, a row of the item's ItemBatchTable.
    /// </summary>
    public class ItemBatch : StandInRecord
    {
        internal ItemBatch(DataRow row) : base(row)
        {
        }

        public string BatchNo { get { return Text("BatchNo"); } set { Set("BatchNo", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public DateTime ManufacturedDate { get { return Date("ManufacturedDate"); } set { Set("ManufacturedDate", value); } }
        public DateTime ExpiryDate { get { return Date("ExpiryDate"); } set { Set("ExpiryDate", value); } }
        public DateTime LastSaleDate { get { return Date("LastSaleDate"); } set { Set("LastSaleDate", value); } }
    }
}
