// Stand-in for the accounting product's thirteen invoicing listing reports,
// TelroNex.Invoicing.<Sales|Purchase>.<X>.<X>ListingReport: each names its report type, its header
// table (the document prefix) and line tables (see InvoicingListingReport).
using TelroNex.Authentication;
using TelroNex.Report;

namespace TelroNex.Invoicing.Sales.Invoice
{
    public class InvoiceListingReport : InvoicingListingReport
    {
        private InvoiceListingReport(UserSession userSession) : base(userSession, "Invoice Document", "IV", "IVDTL")
        {
        }

        public static InvoiceListingReport Create(UserSession userSession)
        {
            return new InvoiceListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Sales.SalesOrder
{
    public class SalesOrderListingReport : InvoicingListingReport
    {
        private SalesOrderListingReport(UserSession userSession) : base(userSession, "Sales Order Document", "SO", "SODTL")
        {
        }

        public static SalesOrderListingReport Create(UserSession userSession)
        {
            return new SalesOrderListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Sales.DeliveryOrder
{
    public class DeliveryOrderListingReport : InvoicingListingReport
    {
        private DeliveryOrderListingReport(UserSession userSession) : base(userSession, "Delivery Order Document", "DO", "DODTL")
        {
        }

        public static DeliveryOrderListingReport Create(UserSession userSession)
        {
            return new DeliveryOrderListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Sales.CashSale
{
    public class CashSaleListingReport : InvoicingListingReport
    {
        private CashSaleListingReport(UserSession userSession) : base(userSession, "Cash Sale Document", "CS", "CSDTL", "CSPayment")
        {
        }

        public static CashSaleListingReport Create(UserSession userSession)
        {
            return new CashSaleListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Sales.Quotation
{
    public class QuotationListingReport : InvoicingListingReport
    {
        private QuotationListingReport(UserSession userSession) : base(userSession, "Quotation Document", "QT", "QTDTL")
        {
        }

        public static QuotationListingReport Create(UserSession userSession)
        {
            return new QuotationListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Sales.AdvancedQuotation
{
    public class AdvancedQuotationListingReport : InvoicingListingReport
    {
        private AdvancedQuotationListingReport(UserSession userSession) : base(userSession, "Advanced Quotation Document", "AQ", "AQDTL")
        {
        }

        public static AdvancedQuotationListingReport Create(UserSession userSession)
        {
            return new AdvancedQuotationListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Sales.CreditNote
{
    public class CreditNoteListingReport : InvoicingListingReport
    {
        private CreditNoteListingReport(UserSession userSession) : base(userSession, "Credit Note Document", "CN", "CNDTL")
        {
        }

        public static CreditNoteListingReport Create(UserSession userSession)
        {
            return new CreditNoteListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Sales.DebitNote
{
    public class DebitNoteListingReport : InvoicingListingReport
    {
        private DebitNoteListingReport(UserSession userSession) : base(userSession, "Debit Note Document", "DN", "DNDTL")
        {
        }

        public static DebitNoteListingReport Create(UserSession userSession)
        {
            return new DebitNoteListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.PurchaseOrder
{
    public class PurchaseOrderListingReport : InvoicingListingReport
    {
        private PurchaseOrderListingReport(UserSession userSession) : base(userSession, "Purchase Order Document", "PO", "PODTL")
        {
        }

        public static PurchaseOrderListingReport Create(UserSession userSession)
        {
            return new PurchaseOrderListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.GoodsReceivedNote
{
    public class GoodsReceivedNoteListingReport : InvoicingListingReport
    {
        private GoodsReceivedNoteListingReport(UserSession userSession) : base(userSession, "Goods Received Note Document", "GR", "GRDTL")
        {
        }

        public static GoodsReceivedNoteListingReport Create(UserSession userSession)
        {
            return new GoodsReceivedNoteListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.PurchaseInvoice
{
    public class PurchaseInvoiceListingReport : InvoicingListingReport
    {
        private PurchaseInvoiceListingReport(UserSession userSession) : base(userSession, "Purchase Invoice Document", "PI", "PIDTL")
        {
        }

        public static PurchaseInvoiceListingReport Create(UserSession userSession)
        {
            return new PurchaseInvoiceListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.PurchaseReturn
{
    public class PurchaseReturnListingReport : InvoicingListingReport
    {
        private PurchaseReturnListingReport(UserSession userSession) : base(userSession, "Purchase Return Document", "PR", "PRDTL")
        {
        }

        public static PurchaseReturnListingReport Create(UserSession userSession)
        {
            return new PurchaseReturnListingReport(userSession);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.CashPurchase
{
    public class CashPurchaseListingReport : InvoicingListingReport
    {
        private CashPurchaseListingReport(UserSession userSession) : base(userSession, "Cash Purchase Document", "CP", "CPDTL", "CPPayment")
        {
        }

        public static CashPurchaseListingReport Create(UserSession userSession)
        {
            return new CashPurchaseListingReport(userSession);
        }
    }
}
