// Stand-in for what the accounting product's manufacturing document commands share (stock
// assembly, assembly order and disassembly): stock documents whose header also names the finished
// item, its location, quantity and costs.
using System;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.Stock;

namespace TelroNex.Manufacturing
{
    public abstract class ManufacturingCommand : StockDocumentCommand
    {
        private protected ManufacturingCommand(UserSession userSession, DBSetting dbSetting, string masterTable, string docNoPrefix) : base(userSession, dbSetting, masterTable, docNoPrefix)
        {
        }

        private protected override StockDocument Open(DataTable[] tables)
        {
            return new ManufacturingDocument(this, tables);
        }
    }

    public class ManufacturingDocument : StockDocument
    {
        internal ManufacturingDocument(ManufacturingCommand command, DataTable[] tables) : base(command, tables)
        {
        }

        public string ItemCode { get { return Text("ItemCode"); } set { Set("ItemCode", value); } }
        public decimal Qty { get { return Number("Qty"); } set { Set("Qty", value); } }
        public string BatchNo { get { return Text("BatchNo"); } set { Set("BatchNo", value); } }
        public string ProjNo { get { return Text("ProjNo"); } set { Set("ProjNo", value); } }
        public string DeptNo { get { return Text("DeptNo"); } set { Set("DeptNo", value); } }
        public bool IsMultilevel { get { return Flag("IsMultilevel"); } set { Set("IsMultilevel", value); } }
        public decimal AssemblyCost { get { return Number("AssemblyCost"); } set { Set("AssemblyCost", value); } }
        public decimal DisassemblyCost { get { return Number("DisassemblyCost"); } set { Set("DisassemblyCost", value); } }
        public decimal ItemCost { get { return Number("ItemCost"); } set { Set("ItemCost", value); } }
        public string CostOptions { get { return Text("CostOptions"); } set { Set("CostOptions", value); } }
        public override decimal Total { get { return SumOfLines("SubTotalCost"); } }

        /// <summary>
        /// Refuses a finished item that is not known, as for the lines.
        /// </summary>
        public override void Save()
        {
            ItemCode = Convert.ToString(StockLine.ItemRow(Store, ItemCode)["ItemCode"]);
            base.Save();
        }
    }
}
