// Stand-in for the accounting product's five purchase document commands,
// TelroNex.Invoicing.Purchase.<X>.<X>Command: each names its header table (its document prefix)
// and, for cash purchases, its payment table (see InvoicingCommand).
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Invoicing.Purchase.PurchaseOrder
{
    public class PurchaseOrderCommand : InvoicingCommand
    {
        private PurchaseOrderCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "PO", purchase: true)
        {
        }

        public static PurchaseOrderCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new PurchaseOrderCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.GoodsReceivedNote
{
    public class GoodsReceivedNoteCommand : InvoicingCommand
    {
        private GoodsReceivedNoteCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "GR", purchase: true)
        {
        }

        public static GoodsReceivedNoteCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new GoodsReceivedNoteCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.PurchaseInvoice
{
    public class PurchaseInvoiceCommand : InvoicingCommand
    {
        private PurchaseInvoiceCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "PI", purchase: true)
        {
        }

        public static PurchaseInvoiceCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new PurchaseInvoiceCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.PurchaseReturn
{
    public class PurchaseReturnCommand : InvoicingCommand
    {
        private PurchaseReturnCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "PR", purchase: true)
        {
        }

        public static PurchaseReturnCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new PurchaseReturnCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Purchase.CashPurchase
{
    public class CashPurchaseCommand : InvoicingCommand
    {
        private CashPurchaseCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "CP", purchase: true, paymentTable: "CPPayment")
        {
        }

        public static CashPurchaseCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new CashPurchaseCommand(userSession, dbSetting);
        }
    }
}
