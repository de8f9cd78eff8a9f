// Stand-in for the accounting product's TelroNex.Stock.Item.ItemDataAccess and ItemEntryAction:
// makes, loads and saves stock items (ItemEntity) in the account book.
using System;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Stock.Item
{
    public enum ItemEntryAction
    {
        New,
        Edit,
        View
    }

    public class ItemDataAccess
    {
        private readonly StandInStore store;

        private ItemDataAccess(DBSetting dbSetting)
        {
            store = dbSetting.Store;
        }

        public static ItemDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ItemDataAccess(dbSetting);
        }

        /// <summary>
        /// A new active, stock-controlled sales and purchase item without batches or serial numbers.
        /// </summary>
        public ItemEntity NewItem()
        {
            var item = new ItemEntity(store, store.EmptyTable("Item"), true);
            item.IsActive = item.StockControl = item.IsSalesItem = item.IsPurchaseItem = true;
            item.HasBatchNo = item.HasSerialNo = item.Discontinued = false;
            return item;
        }

        /// <summary>
        /// Null when no item has that code (codes ignore case); New gives a new item with that code.
        /// </summary>
        public ItemEntity LoadItem(string itemCode, ItemEntryAction action)
        {
            DataTable rows = store.Rows("Item", "ItemCode", itemCode ?? "");
            if (action != ItemEntryAction.New) return rows.Rows.Count == 0 ? null : new ItemEntity(store, rows, false);
            ItemEntity item = NewItem();
            item.ItemCode = itemCode;
            return item;
        }

        /// <summary>
        /// Refuses an item without a code or base UOM, and a new item whose code is taken.
        /// </summary>
        public void SaveData(ItemEntity item, string userId)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (string.IsNullOrWhiteSpace(item.ItemCode)) throw new InvalidOperationException("Item code is required.");
            if (string.IsNullOrWhiteSpace(item.BaseUom)) throw new InvalidOperationException("Base UOM is required: " + item.ItemCode);
            if (item.IsNew && store.Rows("Item", "ItemCode", item.ItemCode).Rows.Count > 0) throw new InvalidOperationException("Item code already exists: " + item.ItemCode);
            item.Save(userId);
        }
    }
}
