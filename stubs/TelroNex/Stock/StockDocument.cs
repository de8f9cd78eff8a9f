// Stand-in for the accounting product's stock documents and their lines (what the stock document
// commands hand out): the header of a stock adjustment, receive, issue, transfer, UOM conversion,
// take, write-off or cost update, and its lines, each line a row of the document's DetailTable.
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using TelroNex.Data;

namespace TelroNex.Stock
{
    /// <summary>
    /// What stock documents and item packages share: lines of known items, a document number no
    /// other document of the table has, and void and delete.
    /// </summary>
    public abstract class StockDocumentBase : StandInDocument
    {
        private readonly string userId;

        private protected StockDocumentBase(StockCommandBase command, string docNoPrefix, DataTable[] tables) : base(command.Store, docNoPrefix, tables[0], tables[1])
        {
            userId = command.UserId;
        }

        public DataTable DetailTable { get { return Detail; } }
        public int DetailCount { get { return Detail.Rows.Count; } }

        protected decimal SumOfLines(string column)
        {
            return Detail.Rows.Cast<DataRow>().Sum(line => line[column] == DBNull.Value ? 0m : Convert.ToDecimal(line[column], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Refuses a line without a known item and a document number that another document of
        /// the table has.
        /// </summary>
        public override void Save()
        {
            foreach (DataRow line in Detail.Rows) new StockLine(Store, line).EndEdit();
            string table = Row.Table.TableName;
            if (Convert.ToInt64(Store.Scalar("SELECT COUNT(*) FROM [" + table + "] WHERE DocNo = ? AND DocKey <> ?", DocNo, DocKey)) > 0)
                throw new InvalidOperationException(table + " " + DocNo + " already exists.");
            Set("LastModifiedUserID", userId);
            base.Save();
        }

        /// <summary>
        /// Marks the document void; a void document is refused.
        /// </summary>
        internal void Cancel()
        {
            if (Cancelled) throw new InvalidOperationException(Row.Table.TableName + " " + DocNo + " is already void.");
            Set("Cancelled", true);
            Store.Save(Row.Table);
        }

        internal void Delete()
        {
            Store.Execute("DELETE FROM [" + Detail.TableName + "] WHERE DocKey = ?", DocKey);
            Store.Execute("DELETE FROM [" + Row.Table.TableName + "] WHERE DocKey = ?", DocKey);
        }
    }

    public class StockDocument : StockDocumentBase
    {
        internal StockDocument(StockDocumentCommand command, DataTable[] tables) : base(command, command.DocNoPrefix, tables)
        {
        }

        public string Note { get { return Text("Note"); } set { Set("Note", value); } }
        public string RefDocNo { get { return Text("RefDocNo"); } set { Set("RefDocNo", value); } }
        public string Ref { get { return Text("Ref"); } set { Set("Ref", value); } }
        public string Reason { get { return Text("Reason"); } set { Set("Reason", value); } }
        public string AuthorisedBy { get { return Text("AuthorisedBy"); } set { Set("AuthorisedBy", value); } }
        public string Remark1 { get { return Text("Remark1"); } set { Set("Remark1", value); } }
        public string Remark2 { get { return Text("Remark2"); } set { Set("Remark2", value); } }
        public string Remark3 { get { return Text("Remark3"); } set { Set("Remark3", value); } }
        public string Remark4 { get { return Text("Remark4"); } set { Set("Remark4", value); } }
        public string Location { get { return Text("Location"); } set { Set("Location", value); } }
        public string FromLocation { get { return Text("FromLocation"); } set { Set("FromLocation", value); } }
        public string ToLocation { get { return Text("ToLocation"); } set { Set("ToLocation", value); } }
        public DateTime StockBalanceDate { get { return Date("StockBalanceDate"); } set { Set("StockBalanceDate", value); } }
        public string FromDocNo { get { return Text("FromDocNo"); } set { Set("FromDocNo", value); } }
        public string FromDocType { get { return Text("FromDocType"); } set { Set("FromDocType", value); } }
        public bool UpdateRealCost { get { return Flag("UpdateRealCost"); } set { Set("UpdateRealCost", value); } }
        public virtual decimal Total { get { return SumOfLines("SubTotal"); } }

        public StockDocumentDetail AddDetail()
        {
            return new StockDocumentDetail(Store, NewDetailRow());
        }

        /// <summary>
        /// The line at that 0-based position.
        /// </summary>
        public StockDocumentDetail EditDetail(int index)
        {
            return new StockDocumentDetail(Store, Detail.Rows[index]);
        }

        public StockDocumentDetail GetDetailByDtlKey(long dtlKey)
        {
            return new StockDocumentDetail(Store, RequiredDetailRow(dtlKey));
        }

        /// <summary>
        /// The lines are ended first, so Total sums their SubTotal as worked out.
        /// </summary>
        public override void Save()
        {
            foreach (DataRow line in Detail.Rows) new StockLine(Store, line).EndEdit();
            Set("Total", Total);
            base.Save();
        }
    }

    /// <summary>
    /// What the lines of stock documents and item packages share.
    /// </summary>
    public class StockLine : StandInRecord
    {
        private readonly StandInStore store;

        internal StockLine(StandInStore store, DataRow row) : base(row)
        {
            this.store = store;
            UDF = new StandInUdf(row);
        }

        public StandInUdf UDF { get; private set; }
        public long DtlKey { get { return (long)Number("DtlKey"); } }
        public string ItemCode { get { return Text("ItemCode"); } set { Set("ItemCode", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public string Desc2 { get { return Text("Desc2"); } set { Set("Desc2", value); } }
        public string FurtherDescription { get { return Text("FurtherDescription"); } set { Set("FurtherDescription", value); } }
        public string UOM { get { return Text("UOM"); } set { Set("UOM", value); } }
        public decimal Qty { get { return Number("Qty"); } set { Set("Qty", value); } }
        public decimal SubTotal { get { return Number("SubTotal"); } set { Set("SubTotal", value); } }

        /// <summary>
        /// Ends the editing of the line: its item must be known; a blank description and UOM take
        /// the item's description and base UOM; a line with a quantity and a unit cost gets their
        /// product as SubTotal.
        /// </summary>
        public void EndEdit()
        {
            DataRow item = ItemRow(store, ItemCode);
            ItemCode = Convert.ToString(item["ItemCode"]);
            if (Description == "") Description = Convert.ToString(item["Description"]);
            if (UOM == "") UOM = Convert.ToString(item["BaseUOM"]);
            if (Row.Table.Columns.Contains("UnitCost") && !Row.IsNull("Qty") && !Row.IsNull("UnitCost")) SubTotal = Qty * Number("UnitCost");
        }

        internal static DataRow ItemRow(StandInStore store, string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode)) throw new InvalidOperationException("Item code is required.");
            DataTable item = store.Rows("Item", "ItemCode", itemCode);
            if (item.Rows.Count == 0) throw new InvalidOperationException("Item was not found: " + itemCode);
            return item.Rows[0];
        }
    }

    public class StockDocumentDetail : StockLine
    {
        internal StockDocumentDetail(StandInStore store, DataRow row) : base(store, row)
        {
        }

        public string Location { get { return Text("Location"); } set { Set("Location", value); } }
        public string FromLocation { get { return Text("FromLocation"); } set { Set("FromLocation", value); } }
        public string ToLocation { get { return Text("ToLocation"); } set { Set("ToLocation", value); } }
        public string BatchNo { get { return Text("BatchNo"); } set { Set("BatchNo", value); } }
        public string FromUOM { get { return Text("FromUOM"); } set { Set("FromUOM", value); } }
        public string ToUOM { get { return Text("ToUOM"); } set { Set("ToUOM", value); } }
        public string ProjNo { get { return Text("ProjNo"); } set { Set("ProjNo", value); } }
        public string DeptNo { get { return Text("DeptNo"); } set { Set("DeptNo", value); } }
        public decimal FromQty { get { return Number("FromQty"); } set { Set("FromQty", value); } }
        public decimal ToQty { get { return Number("ToQty"); } set { Set("ToQty", value); } }
        public decimal BalQty { get { return Number("BalQty"); } set { Set("BalQty", value); } }
        public decimal PhysicalQty { get { return Number("PhysicalQty"); } set { Set("PhysicalQty", value); } }
        public decimal DiffQty { get { return Number("DiffQty"); } set { Set("DiffQty", value); } }
        public decimal UnitCost { get { return Number("UnitCost"); } set { Set("UnitCost", value); } }
        public decimal OldCost { get { return Number("OldCost"); } set { Set("OldCost", value); } }
        public decimal NewCost { get { return Number("NewCost"); } set { Set("NewCost", value); } }
        public decimal ItemCost { get { return Number("ItemCost"); } set { Set("ItemCost", value); } }
        public decimal Rate { get { return Number("Rate"); } set { Set("Rate", value); } }
        public decimal OverHeadCost { get { return Number("OverHeadCost"); } set { Set("OverHeadCost", value); } }
        public decimal CostFraction { get { return Number("CostFraction"); } set { Set("CostFraction", value); } }
        public decimal SubTotalCost { get { return Number("SubTotalCost"); } set { Set("SubTotalCost", value); } }
        public string Remarks { get { return Text("Remarks"); } set { Set("Remarks", value); } }
        public string Shelf { get { return Text("Shelf"); } set { Set("Shelf", value); } }
        public bool IsBOMItem { get { return Flag("IsBOMItem"); } set { Set("IsBOMItem", value); } }
    }
}
