// Stand-in for the accounting product's transfer enums: TelroNex.Invoicing.FullTransferOption and
// the source documents a sales or purchase document can take its lines from,
// TelroNex.Invoicing.Sales.TransferFrom and TelroNex.Invoicing.Purchase.TransferFrom (the members
// the connector names).
namespace TelroNex.Invoicing
{
    /// <summary>
    /// FullDetails copies every line of the source documents at its full quantity.
    /// </summary>
    public enum FullTransferOption
    {
        FullDetails
    }
}

namespace TelroNex.Invoicing.Sales
{
    public enum TransferFrom
    {
        Quotation,
        SalesOrder,
        DeliveryOrder,
        Invoice
    }
}

namespace TelroNex.Invoicing.Purchase
{
    /// <summary>
    /// SalesOrder lets a purchase order take the lines of a sales order.
    /// </summary>
    public enum TransferFrom
    {
        PurchaseOrder,
        GoodsReceiveNote,
        PurchaseInvoice,
        SalesOrder
    }
}
