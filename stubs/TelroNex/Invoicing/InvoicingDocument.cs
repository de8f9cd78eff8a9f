// Stand-in for the accounting product's sales and purchase documents (what the invoicing
// commands' AddNew/View/Edit hand out), their detail lines and cash payment rows: the header row
// with its lines, totals summed from the lines' SubTotal, and the full and partial transfer that
// copies a source document's lines into this one. No tax, posting or costing is worked out.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelroNex.Data;

namespace TelroNex.Invoicing
{
    public abstract class InvoicingDocument : StandInDocument
    {
        /// <summary>
        /// The header table of each TransferFrom member, the same name in the sales and purchase
        /// enums.
        /// </summary>
        private static readonly Dictionary<string, string> TransferSources = new Dictionary<string, string>
        {
            { "Quotation", "QT" }, { "SalesOrder", "SO" }, { "DeliveryOrder", "DO" }, { "Invoice", "IV" },
            { "PurchaseOrder", "PO" }, { "GoodsReceiveNote", "GR" }, { "PurchaseInvoice", "PI" }
        };

        private static readonly string[] LineKeys = { "DtlKey", "DocKey", "Seq" };

        private protected InvoicingDocument(InvoicingCommand command, DataTable master)
            : base(command.Store, command.Table, master, command.Lines(command.Table + "DTL", master))
        {
            Command = command;
            if (IsNew) Set("Cancelled", false);
            if (command.PaymentTable != null) Payment = new InvoicingPayments(this, command.Lines(command.PaymentTable, master));
        }

        internal InvoicingCommand Command { get; private set; }
        /// <summary>
        /// The master table of the document's party, Debtor or Creditor, which names its
        /// <party>Code and <party>Name columns.
        /// </summary>
        internal abstract string Party { get; }
        internal abstract string ItemUomColumn { get; }

        public DataTable DetailTable { get { return Detail; } }
        public int DetailCount { get { return Detail.Rows.Count; } }
        /// <summary>
        /// The payment rows of a cash sale or cash purchase; null on other documents.
        /// </summary>
        public InvoicingPayments Payment { get; private set; }

        public string Address1 { get { return Text("Address1"); } set { Set("Address1", value); } }
        public string Address2 { get { return Text("Address2"); } set { Set("Address2", value); } }
        public string Address3 { get { return Text("Address3"); } set { Set("Address3", value); } }
        public string Address4 { get { return Text("Address4"); } set { Set("Address4", value); } }
        public string Attention { get { return Text("Attention"); } set { Set("Attention", value); } }
        public string Phone1 { get { return Text("Phone1"); } set { Set("Phone1", value); } }
        public string Phone2 { get { return Text("Phone2"); } set { Set("Phone2", value); } }
        public string Fax1 { get { return Text("Fax1"); } set { Set("Fax1", value); } }
        public string EmailAddress { get { return Text("EmailAddress"); } set { Set("EmailAddress", value); } }
        public string DisplayTerm { get { return Text("DisplayTerm"); } set { Set("DisplayTerm", value); } }
        public DateTime DueDate { get { return Date("DueDate"); } set { Set("DueDate", value); } }
        public string CurrencyCode { get { return Text("CurrencyCode"); } set { Set("CurrencyCode", value); } }
        public decimal CurrencyRate { get { return Number("CurrencyRate"); } set { Set("CurrencyRate", value); } }
        public bool InclusiveTax { get { return Flag("InclusiveTax"); } set { Set("InclusiveTax", value); } }
        public DateTime TaxDate { get { return Date("TaxDate"); } set { Set("TaxDate", value); } }
        public string TaxEntityID { get { return Text("TaxEntityID"); } set { Set("TaxEntityID", value); } }
        public string Ref { get { return Text("Ref"); } set { Set("Ref", value); } }
        public string RefNo2 { get { return Text("RefNo2"); } set { Set("RefNo2", value); } }
        public string OurRef { get { return Text("OurRef"); } set { Set("OurRef", value); } }
        public string YourRef { get { return Text("YourRef"); } set { Set("YourRef", value); } }
        public string BranchCode { get { return Text("BranchCode"); } set { Set("BranchCode", value); } }
        public string Remark1 { get { return Text("Remark1"); } set { Set("Remark1", value); } }
        public string Remark2 { get { return Text("Remark2"); } set { Set("Remark2", value); } }
        public string Remark3 { get { return Text("Remark3"); } set { Set("Remark3", value); } }
        public string Remark4 { get { return Text("Remark4"); } set { Set("Remark4", value); } }
        public decimal Total { get { return Number("Total"); } }
        public decimal NetTotal { get { return Number("NetTotal"); } }
        public decimal FinalTotal { get { return Number("FinalTotal"); } }

        public InvoicingDetail AddDetail()
        {
            return new InvoicingDetail(this, NewDetailRow());
        }

        /// <summary>
        /// The line at a 0-based position.
        /// </summary>
        public InvoicingDetail EditDetail(int index)
        {
            return new InvoicingDetail(this, Detail.Rows[index]);
        }

        public InvoicingDetail GetDetailByDtlKey(long dtlKey)
        {
            return new InvoicingDetail(this, RequiredDetailRow(dtlKey));
        }

        /// <summary>
        /// Total, NetTotal and FinalTotal become the sum of the lines' SubTotal, once the party and
        /// items are checked; validation ends here, so it refuses what Save refuses.
        /// </summary>
        public void CalcNetTotal()
        {
            CheckPartyAndItems();
            decimal total = Detail.Rows.Cast<DataRow>().Sum(line => new InvoicingDetail(this, line).SubTotal);
            Set("Total", total);
            Set("NetTotal", total);
            Set("FinalTotal", total);
        }

        /// <summary>
        /// Refuses a document without its debtor or creditor, or with a party or item the book does
        /// not have.
        /// </summary>
        private void CheckPartyAndItems()
        {
            if (string.IsNullOrWhiteSpace(Text(Party + "Code"))) throw new InvalidOperationException(Party + "Code is required.");
            if (Store.Scalar("SELECT CompanyName FROM [" + Party + "] WHERE AccNo = ?", Text(Party + "Code")) == null)
                throw new ArgumentException(Party + " code was not found: " + Text(Party + "Code"));
            foreach (DataRow line in Detail.Rows)
            {
                string itemCode = line["ItemCode"] == DBNull.Value ? "" : Convert.ToString(line["ItemCode"]);
                if (itemCode.Length > 0 && Convert.ToInt64(Store.Scalar("SELECT COUNT(*) FROM Item WHERE ItemCode = ?", itemCode)) == 0)
                    throw new ArgumentException("Item code was not found: " + itemCode);
            }
        }

        /// <summary>
        /// Totals are summed again (with the checks of CalcNetTotal), a number another document of
        /// the same kind has is refused, and the header, lines and payments are written.
        /// </summary>
        public override void Save()
        {
            CalcNetTotal();
            if (!string.IsNullOrWhiteSpace(DocNo) && Convert.ToInt64(Store.Scalar("SELECT COUNT(*) FROM [" + Command.Table + "] WHERE DocNo = ? AND DocKey <> ?", DocNo, DocKey)) > 0)
                throw new InvalidOperationException("Document number " + DocNo + " already exists.");
            Set("LastModifiedUserID", Command.UserId);
            base.Save();
            if (Payment != null) SaveLines(Payment.PaymentDTLTable);
        }

        internal void Cancel(string userId)
        {
            if (Cancelled) throw new InvalidOperationException("Document " + DocNo + " is already void and cannot be cancelled again.");
            Set("Cancelled", true);
            Set("LastModified", DateTime.Now);
            Set("LastModifiedUserID", userId);
            Store.Save(Row.Table);
        }

        internal DataRow NewPaymentRow()
        {
            return NewLineRow(Payment.PaymentDTLTable);
        }

        /// <summary>
        /// Sets the debtor or creditor code and takes the party's company name as DebtorName or
        /// CreditorName when the document has none; Save refuses a code the book does not have.
        /// </summary>
        private protected void SetParty(string code)
        {
            object name = Store.Scalar("SELECT CompanyName FROM [" + Party + "] WHERE AccNo = ?", code ?? "");
            Set(Party + "Code", code);
            if (name != null && string.IsNullOrEmpty(Text(Party + "Name"))) Set(Party + "Name", name);
        }

        /// <summary>
        /// Copies every line of each source document; false when they had no lines.
        /// </summary>
        private protected bool TransferDocuments(string[] docNos, string from)
        {
            string table = TransferSources[from];
            int copied = 0;
            foreach (string docNo in docNos)
            {
                foreach (DataRow source in SourceLines(table, docNo).Rows)
                {
                    CopyLine(source, table, docNo, Quantity(source));
                    copied++;
                }
            }
            return copied > 0;
        }

        /// <summary>
        /// Copies one source line with the given quantity; false when the source document has no
        /// line with that DtlKey and item, or the quantity is not above 0 and at most the line's.
        /// </summary>
        private protected bool TransferLine(string from, string docNo, string itemCode, decimal qty, long dtlKey)
        {
            string table = TransferSources[from];
            DataRow source = SourceLines(table, docNo).Rows.Cast<DataRow>().FirstOrDefault(line => Convert.ToInt64(line["DtlKey"]) == dtlKey);
            if (source == null || qty <= 0 || qty > Quantity(source)) return false;
            if (!string.IsNullOrEmpty(itemCode) && !string.Equals(itemCode, Convert.ToString(source["ItemCode"]), StringComparison.OrdinalIgnoreCase)) return false;
            CopyLine(source, table, docNo, qty);
            return true;
        }

        /// <summary>
        /// The lines of a source document, which must exist and not be cancelled.
        /// </summary>
        private DataTable SourceLines(string table, string docNo)
        {
            DataTable master = Store.Rows(table, "DocNo", docNo ?? "");
            if (master.Rows.Count == 0) throw new ArgumentException("Transfer source " + table + " " + docNo + " was not found.");
            if (Convert.ToString(master.Rows[0]["Cancelled"]) == "T") throw new InvalidOperationException("Transfer source " + table + " " + docNo + " is cancelled.");
            return Command.Lines(table + "DTL", master);
        }

        private static decimal Quantity(DataRow line)
        {
            return line.IsNull("Qty") ? 0m : Convert.ToDecimal(line["Qty"]);
        }

        /// <summary>
        /// The new line takes the source line's values, its origin in FromDocType, FromDocNo and
        /// FromDtlKey, and the quantity.
        /// </summary>
        private void CopyLine(DataRow source, string table, string docNo, decimal qty)
        {
            DataRow line = NewDetailRow();
            foreach (DataColumn column in Detail.Columns)
            {
                if (!LineKeys.Contains(column.ColumnName) && source.Table.Columns.Contains(column.ColumnName)) line[column] = source[column.ColumnName];
            }
            line["FromDocType"] = table;
            line["FromDocNo"] = docNo;
            line["FromDtlKey"] = source["DtlKey"];
            new InvoicingDetail(this, line).Qty = qty;
        }
    }

    /// <summary>
    /// The transfer calls of a target document, taking its module's TransferFrom enum.
    /// </summary>
    public abstract class InvoicingDocument<TTransferFrom> : InvoicingDocument where TTransferFrom : struct
    {
        private protected InvoicingDocument(InvoicingCommand command, DataTable master) : base(command, master)
        {
        }

        public bool FullTransfer(string[] docNos, TTransferFrom from, FullTransferOption option)
        {
            return TransferDocuments(docNos, from.ToString());
        }

        /// <summary>
        /// The UOM and FOC quantity of the source line are kept as they are.
        /// </summary>
        public bool PartialTransfer(TTransferFrom from, string docNo, string itemCode, string uom, decimal qty, decimal focQty, long dtlKey)
        {
            return TransferLine(from.ToString(), docNo, itemCode, qty, dtlKey);
        }
    }

    public class SalesDocument : InvoicingDocument<Sales.TransferFrom>
    {
        internal SalesDocument(InvoicingCommand command, DataTable master) : base(command, master)
        {
        }

        internal override string Party { get { return "Debtor"; } }
        internal override string ItemUomColumn { get { return "SalesUOM"; } }

        public string DebtorCode { get { return Text("DebtorCode"); } set { SetParty(value); } }
        public string DebtorName { get { return Text("DebtorName"); } set { Set("DebtorName", value); } }
        public string SalesAgent { get { return Text("SalesAgent"); } set { Set("SalesAgent", value); } }
        public string DeliverAddress1 { get { return Text("DeliverAddress1"); } set { Set("DeliverAddress1", value); } }
        public string DeliverAddress2 { get { return Text("DeliverAddress2"); } set { Set("DeliverAddress2", value); } }
        public string DeliverAddress3 { get { return Text("DeliverAddress3"); } set { Set("DeliverAddress3", value); } }
        public string DeliverAddress4 { get { return Text("DeliverAddress4"); } set { Set("DeliverAddress4", value); } }
        public string DeliverContact { get { return Text("DeliverContact"); } set { Set("DeliverContact", value); } }
        public string DeliverPhone1 { get { return Text("DeliverPhone1"); } set { Set("DeliverPhone1", value); } }
    }

    public class PurchaseDocument : InvoicingDocument<Purchase.TransferFrom>
    {
        internal PurchaseDocument(InvoicingCommand command, DataTable master) : base(command, master)
        {
        }

        internal override string Party { get { return "Creditor"; } }
        internal override string ItemUomColumn { get { return "PurchaseUOM"; } }

        public string CreditorCode { get { return Text("CreditorCode"); } set { SetParty(value); } }
        public string CreditorName { get { return Text("CreditorName"); } set { Set("CreditorName", value); } }
        public string PurchaseAgent { get { return Text("PurchaseAgent"); } set { Set("PurchaseAgent", value); } }
        public string SupplierInvoiceNo { get { return Text("SupplierInvoiceNo"); } set { Set("SupplierInvoiceNo", value); } }
        public string SupplierDONo { get { return Text("SupplierDONo"); } set { Set("SupplierDONo", value); } }
    }

    /// <summary>
    /// One line of a sales or purchase document. Changing Qty or UnitPrice of a line that has both
    /// sets SubTotal to their product, as the connector works it out; a SubTotal set afterwards
    /// stands, so an account line with only an amount keeps it.
    /// </summary>
    public class InvoicingDetail : StandInRecord
    {
        private readonly InvoicingDocument document;

        internal InvoicingDetail(InvoicingDocument document, DataRow row) : base(row)
        {
            this.document = document;
            UDF = new StandInUdf(row);
        }

        public StandInUdf UDF { get; private set; }
        public long DtlKey { get { return (long)Number("DtlKey"); } }
        public string ItemCode { get { return Text("ItemCode"); } set { SetItem(value); } }
        public string AccNo { get { return Text("AccNo"); } set { Set("AccNo", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public string Desc2 { get { return Text("Desc2"); } set { Set("Desc2", value); } }
        public string FurtherDescription { get { return Text("FurtherDescription"); } set { Set("FurtherDescription", value); } }
        public string UOM { get { return Text("UOM"); } set { Set("UOM", value); } }
        public string Location { get { return Text("Location"); } set { Set("Location", value); } }
        public string BatchNo { get { return Text("BatchNo"); } set { Set("BatchNo", value); } }
        public decimal Qty { get { return Number("Qty"); } set { SetFactor("Qty", value); } }
        public decimal UnitPrice { get { return Number("UnitPrice"); } set { SetFactor("UnitPrice", value); } }
        public string Discount { get { return Text("Discount"); } set { Set("Discount", value); } }
        public decimal SubTotal { get { return Number("SubTotal"); } set { Set("SubTotal", value); } }
        public string TaxCode { get { return Text("TaxCode"); } set { Set("TaxCode", value); } }
        public string DeptNo { get { return Text("DeptNo"); } set { Set("DeptNo", value); } }
        public string ProjNo { get { return Text("ProjNo"); } set { Set("ProjNo", value); } }
        public string Classification { get { return Text("Classification"); } set { Set("Classification", value); } }

        public void EndEdit()
        {
        }

        private void SetFactor(string column, decimal value)
        {
            bool changed = Row.IsNull(column) || Number(column) != value;
            Set(column, value);
            if (changed && !Row.IsNull("Qty") && !Row.IsNull("UnitPrice")) Set("SubTotal", Qty * UnitPrice);
        }

        /// <summary>
        /// A line without a description or UOM takes the item's description and its sales or
        /// purchase UOM; the document's Save refuses an item the book does not have.
        /// </summary>
        private void SetItem(string itemCode)
        {
            DataTable item = document.Store.Query("SELECT Description, " + document.ItemUomColumn + " AS UOM FROM Item WHERE ItemCode = ?", new object[] { itemCode ?? "" });
            Set("ItemCode", itemCode);
            if (item.Rows.Count == 0) return;
            if (string.IsNullOrEmpty(Description)) Description = Convert.ToString(item.Rows[0]["Description"]);
            if (string.IsNullOrEmpty(UOM)) UOM = Convert.ToString(item.Rows[0]["UOM"]);
        }
    }

    /// <summary>
    /// The payment rows of a cash sale or cash purchase.
    /// </summary>
    public class InvoicingPayments
    {
        private readonly InvoicingDocument document;

        internal InvoicingPayments(InvoicingDocument document, DataTable lines)
        {
            this.document = document;
            PaymentDTLTable = lines;
        }

        public DataTable PaymentDTLTable { get; private set; }

        public InvoicingPayment AddPaymentDetail()
        {
            return new InvoicingPayment(document.NewPaymentRow());
        }
    }

    public class InvoicingPayment : StandInRecord
    {
        internal InvoicingPayment(DataRow row) : base(row)
        {
        }

        public string PaymentMethod { get { return Text("PaymentMethod"); } set { Set("PaymentMethod", value); } }
        public string PaymentBy { get { return Text("PaymentBy"); } set { Set("PaymentBy", value); } }
        public string ChequeNo { get { return Text("ChequeNo"); } set { Set("ChequeNo", value); } }
        public decimal PaymentAmt { get { return Number("PaymentAmt"); } set { Set("PaymentAmt", value); } }
        public decimal BankCharge { get { return Number("BankCharge"); } set { Set("BankCharge", value); } }
        public string BankChargeTaxCode { get { return Text("BankChargeTaxCode"); } set { Set("BankChargeTaxCode", value); } }
        public string BankChargeProjNo { get { return Text("BankChargeProjNo"); } set { Set("BankChargeProjNo", value); } }
        public string BankChargeDeptNo { get { return Text("BankChargeDeptNo"); } set { Set("BankChargeDeptNo", value); } }
    }
}
