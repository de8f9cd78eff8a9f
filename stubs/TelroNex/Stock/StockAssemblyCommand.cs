// Stand-in for the accounting product's TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand,
// only its listing of the items that have a bill of materials (list-bom-items). Partial, so that
// the stock assembly document part can be added beside it.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Manufacturing.StockAssembly
{
    public partial class StockAssemblyCommand
    {
        private readonly DBSetting dbSetting;

        private StockAssemblyCommand(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public static StockAssemblyCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new StockAssemblyCommand(dbSetting);
        }

        /// <summary>
        /// One row per item with a BOM header or BOM lines, with its line count.
        /// </summary>
        public DataTable LoadAllBOMItems()
        {
            DataTable items = dbSetting.Store.Query("SELECT i.ItemCode, IFNULL(b.Description, i.Description) AS Description, i.BaseUOM AS UOM, IFNULL(b.AssemblyCost, 0) AS AssemblyCost, "
                + "IFNULL(b.FinishGoodCost, 0) AS FinishGoodCost, (SELECT COUNT(*) FROM ItemBOMDTL d WHERE d.ItemCode = i.ItemCode) AS DetailCount, i.IsActive "
                + "FROM Item i LEFT JOIN ItemBOM b ON b.ItemCode = i.ItemCode "
                + "WHERE b.ItemCode IS NOT NULL OR EXISTS (SELECT 1 FROM ItemBOMDTL d WHERE d.ItemCode = i.ItemCode) ORDER BY i.ItemCode", null);
            items.TableName = "BOMItems";
            return items;
        }
    }
}
