// Stand-in for the accounting product's TelroNex.Stock.Item.ItemBomDataAccess: loads and saves an
// item's bill of materials (ItemBomEntity: ItemBOM header, ItemBOMDTL lines) with its entry
// action and auto-update method enums.
using System;
using System.Data;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Stock.Item
{
    public enum ItemBomEntryAction
    {
        New,
        Edit
    }

    public enum ItemBomAutoUpdateMethod
    {
        None,
        Manual,
        Automatic
    }

    public class ItemBomDataAccess
    {
        private readonly UserSession userSession;
        private readonly StandInStore store;

        private ItemBomDataAccess(UserSession userSession, DBSetting dbSetting)
        {
            this.userSession = userSession;
            store = dbSetting.Store;
        }

        public static ItemBomDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ItemBomDataAccess(userSession, dbSetting);
        }

        /// <summary>
        /// Null for an unknown item, and for Edit of an item without a BOM; New of an item that has
        /// one is refused.
        /// </summary>
        public ItemBomEntity LoadData(string itemCode, ItemBomEntryAction action)
        {
            DataTable item = store.Rows("Item", "ItemCode", itemCode ?? "");
            if (item.Rows.Count == 0) return null;
            string code = Convert.ToString(item.Rows[0]["ItemCode"]);
            DataTable header = store.Rows("ItemBOM", "ItemCode", code);
            DataTable details = store.Query("SELECT * FROM ItemBOMDTL WHERE ItemCode = ? ORDER BY Seq", new object[] { code });
            details.TableName = "ItemBOMDTL";
            bool exists = header.Rows.Count > 0 || details.Rows.Count > 0;
            if (action == ItemBomEntryAction.Edit && !exists) return null;
            if (action == ItemBomEntryAction.New && exists) throw new InvalidOperationException("Item BOM already exists: " + code);
            var bom = new ItemBomEntity(header, details);
            if (header.Rows[0]["ItemCode"] == DBNull.Value)
            {
                bom.ItemCode = code;
                bom.Description = Convert.ToString(item.Rows[0]["Description"]);
            }
            return bom;
        }

        /// <summary>
        /// Refuses a BOM of an unknown item and lines without a known sub-item other than the item
        /// itself; a line without a description takes the sub-item's.
        /// </summary>
        public void SaveData(ItemBomEntity bom)
        {
            if (bom == null) throw new ArgumentNullException("bom");
            if (store.Rows("Item", "ItemCode", bom.ItemCode).Rows.Count == 0) throw new InvalidOperationException("Item was not found: " + bom.ItemCode);
            var lines = bom.SubItemBomTable.Rows.Cast<DataRow>().Where(row => row.RowState != DataRowState.Deleted).ToList();
            long next = store.NextKey("ItemBOMDTL", "ItemBOMKey");
            foreach (DataRow line in lines)
            {
                string subItemCode = Convert.ToString(line["SubItemCode"]);
                if (string.IsNullOrWhiteSpace(subItemCode)) throw new InvalidOperationException("Sub-item code is required on every BOM line of " + bom.ItemCode + ".");
                if (string.Equals(subItemCode, bom.ItemCode, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("An item cannot be a sub-item of its own BOM: " + subItemCode);
                DataTable subItem = store.Rows("Item", "ItemCode", subItemCode);
                if (subItem.Rows.Count == 0) throw new InvalidOperationException("Sub-item was not found: " + subItemCode);
                if (string.IsNullOrEmpty(Convert.ToString(line["Description"]))) line["Description"] = subItem.Rows[0]["Description"];
                if (line["ItemBOMKey"] != DBNull.Value) next = Math.Max(next, Convert.ToInt64(line["ItemBOMKey"]) + 1);
            }
            foreach (DataRow line in lines)
            {
                line["ItemCode"] = bom.ItemCode;
                if (line["ItemBOMKey"] == DBNull.Value || Convert.ToInt64(line["ItemBOMKey"]) <= 0) line["ItemBOMKey"] = next++;
            }
            bom.Stamp(userSession.LoginUserID);
            store.Save(bom.Row.Table);
            store.Execute("DELETE FROM ItemBOMDTL WHERE ItemCode = ?", bom.ItemCode);
            store.Save(bom.SubItemBomTable);
        }
    }

    public class ItemBomEntity : StandInRecord
    {
        internal ItemBomEntity(DataTable header, DataTable details) : base(header)
        {
            SubItemBomTable = details;
        }

        public string ItemCode { get { return Text("ItemCode"); } set { Set("ItemCode", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public decimal AssemblyCost { get { return Number("AssemblyCost"); } set { Set("AssemblyCost", value); } }
        public decimal FinishGoodCost { get { return Number("FinishGoodCost"); } set { Set("FinishGoodCost", value); } }
        public ItemBomAutoUpdateMethod ItemBomAutoUpdateMethod
        {
            get { return Text("ItemBomAutoUpdateMethod") == "" ? ItemBomAutoUpdateMethod.None : (ItemBomAutoUpdateMethod)Enum.Parse(typeof(ItemBomAutoUpdateMethod), Text("ItemBomAutoUpdateMethod")); }
            set { Set("ItemBomAutoUpdateMethod", value); }
        }
        public int DetailCount { get { return SubItemBomTable.Rows.Count; } }
        public DataTable SubItemBomTable { get; private set; }

        public ItemBomDetail NewDetail()
        {
            DataRow row = SubItemBomTable.NewRow();
            row["ItemCode"] = ItemCode;
            row["Seq"] = SubItemBomTable.Rows.Cast<DataRow>().Select(line => line["Seq"] == DBNull.Value ? 0 : Convert.ToInt64(line["Seq"])).DefaultIfEmpty(0).Max() + 1;
            row["Qty"] = 1m;
            SubItemBomTable.Rows.Add(row);
            return new ItemBomDetail(row);
        }

        /// <summary>
        /// The lines of that sub-item, ignoring case.
        /// </summary>
        public ItemBomDetail[] GetDetail(string subItemCode)
        {
            return SubItemBomTable.Rows.Cast<DataRow>().Where(row => string.Equals(Convert.ToString(row["SubItemCode"]), subItemCode, StringComparison.OrdinalIgnoreCase))
                .Select(row => new ItemBomDetail(row)).ToArray();
        }

        internal void Stamp(string userId)
        {
            Set("LastModified", DateTime.Now);
            Set("LastModifiedUserID", userId);
        }
    }

    /// <summary>
    /// Stand-in for one line of a bill of materials, a row of SubItemBomTable.
    /// </summary>
    public class ItemBomDetail : StandInRecord
    {
        internal ItemBomDetail(DataRow row) : base(row)
        {
        }

        public string ItemCode { get { return Text("ItemCode"); } set { Set("ItemCode", value); } }
        public string SubItemCode { get { return Text("SubItemCode"); } set { Set("SubItemCode", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public string Desc2 { get { return Text("Desc2"); } set { Set("Desc2", value); } }
        public decimal Qty { get { return Number("Qty"); } set { Set("Qty", value); } }
        public decimal OverheadCost { get { return Number("OverheadCost"); } set { Set("OverheadCost", value); } }
    }
}
