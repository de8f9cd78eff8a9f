// Stand-in for the accounting product's stock item maintenance commands (item brands, categories,
// groups and types), TelroNex.Stock.<Table>.<Table>Command: each names its table and key column
// and gives the new, get and save methods the names the connector's spec table calls (see
// MaintenanceCommand).
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.GeneralMaint;

namespace TelroNex.Stock.ItemBrand
{
    public class ItemBrandCommand : MaintenanceCommand
    {
        private ItemBrandCommand(DBSetting dbSetting) : base(dbSetting, "ItemBrand", "ItemBrand") { }
        public static ItemBrandCommand Create(UserSession userSession, DBSetting dbSetting) { return new ItemBrandCommand(dbSetting); }
        public MaintenanceRecord NewItemBrand() { return NewRecord(); }
        public MaintenanceRecord GetItemBrand(string code) { return GetRecord(code); }
        public void SaveItemBrand(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.Stock.ItemCategory
{
    public class ItemCategoryCommand : MaintenanceCommand
    {
        private ItemCategoryCommand(DBSetting dbSetting) : base(dbSetting, "ItemCategory", "ItemCategory") { }
        public static ItemCategoryCommand Create(UserSession userSession, DBSetting dbSetting) { return new ItemCategoryCommand(dbSetting); }
        public MaintenanceRecord NewItemCategory() { return NewRecord(); }
        public MaintenanceRecord GetItemCategory(string code) { return GetRecord(code); }
        public void SaveItemCategory(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.Stock.ItemGroup
{
    public class ItemGroupCommand : MaintenanceCommand
    {
        private ItemGroupCommand(DBSetting dbSetting) : base(dbSetting, "ItemGroup", "ItemGroup") { }
        public static ItemGroupCommand Create(UserSession userSession, DBSetting dbSetting) { return new ItemGroupCommand(dbSetting); }
        public MaintenanceRecord NewItemGroup() { return NewRecord(); }
        public MaintenanceRecord GetItemGroup(string code) { return GetRecord(code); }
        public void SaveItemGroup(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.Stock.ItemType
{
    public class ItemTypeCommand : MaintenanceCommand
    {
        private ItemTypeCommand(DBSetting dbSetting) : base(dbSetting, "ItemType", "ItemType") { }
        public static ItemTypeCommand Create(UserSession userSession, DBSetting dbSetting) { return new ItemTypeCommand(dbSetting); }
        public MaintenanceRecord NewItemType() { return NewRecord(); }
        public MaintenanceRecord GetItemType(string code) { return GetRecord(code); }
        public void SaveItemType(MaintenanceRecord record) { record.Save(); }
    }
}
