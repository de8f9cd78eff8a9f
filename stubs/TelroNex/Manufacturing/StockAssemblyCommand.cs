// Stand-in for the accounting product's three manufacturing document commands,
// TelroNex.Manufacturing.<Document>.<Document>Command (see ManufacturingCommand); the stock
// assembly command also lists the items that have a bill of materials (list-bom-items).
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Manufacturing.StockAssembly
{
    public class StockAssemblyCommand : ManufacturingCommand
    {
        private StockAssemblyCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "ASM", "AS")
        {
        }

        public static StockAssemblyCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockAssemblyCommand(userSession, dbSetting);
        }

        /// <summary>
        /// One row per item with a BOM header or BOM lines, with its line count.
        /// </summary>
        public DataTable LoadAllBOMItems()
        {
            DataTable items = Store.Query("SELECT i.ItemCode, IFNULL(b.Description, i.Description) AS Description, i.BaseUOM AS UOM, IFNULL(b.AssemblyCost, 0) AS AssemblyCost, "
                + "IFNULL(b.FinishGoodCost, 0) AS FinishGoodCost, (SELECT COUNT(*) FROM ItemBOMDTL d WHERE d.ItemCode = i.ItemCode) AS DetailCount, i.IsActive "
                + "FROM Item i LEFT JOIN ItemBOM b ON b.ItemCode = i.ItemCode "
                + "WHERE b.ItemCode IS NOT NULL OR EXISTS (SELECT 1 FROM ItemBOMDTL d WHERE d.ItemCode = i.ItemCode) ORDER BY i.ItemCode", null);
            items.TableName = "BOMItems";
            return items;
        }
    }
}

namespace TelroNex.Manufacturing.StockAssemblyOrder
{
    public class StockAssemblyOrderCommand : ManufacturingCommand
    {
        private StockAssemblyOrderCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "ASMOrder", "AO")
        {
        }

        public static StockAssemblyOrderCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockAssemblyOrderCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Manufacturing.StockDisassembly
{
    public class StockDisassemblyCommand : ManufacturingCommand
    {
        private StockDisassemblyCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "StockDisassembly", "DS")
        {
        }

        public static StockDisassemblyCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockDisassemblyCommand(userSession, dbSetting);
        }
    }
}
