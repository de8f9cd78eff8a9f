// Stand-in for the accounting product's eight sales document commands,
// TelroNex.Invoicing.Sales.<X>.<X>Command: each names its header table (its document prefix) and,
// for cash sales, its payment table (see InvoicingCommand); the advanced quotation also lists
// its lines.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Invoicing.Sales.Invoice
{
    public class InvoiceCommand : InvoicingCommand
    {
        private InvoiceCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "IV", purchase: false)
        {
        }

        public static InvoiceCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new InvoiceCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Sales.SalesOrder
{
    public class SalesOrderCommand : InvoicingCommand
    {
        private SalesOrderCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "SO", purchase: false)
        {
        }

        public static SalesOrderCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new SalesOrderCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Sales.DeliveryOrder
{
    public class DeliveryOrderCommand : InvoicingCommand
    {
        private DeliveryOrderCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "DO", purchase: false)
        {
        }

        public static DeliveryOrderCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new DeliveryOrderCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Sales.CashSale
{
    public class CashSaleCommand : InvoicingCommand
    {
        private CashSaleCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "CS", purchase: false, paymentTable: "CSPayment")
        {
        }

        public static CashSaleCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new CashSaleCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Sales.Quotation
{
    public class QuotationCommand : InvoicingCommand
    {
        private QuotationCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "QT", purchase: false)
        {
        }

        public static QuotationCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new QuotationCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Sales.AdvancedQuotation
{
    public class AdvancedQuotationCommand : InvoicingCommand
    {
        private AdvancedQuotationCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "AQ", purchase: false)
        {
        }

        public static AdvancedQuotationCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new AdvancedQuotationCommand(userSession, dbSetting);
        }

        /// <summary>
        /// The header rows with the columns named in columns and the lines with those named in
        /// detailColumns, as the tables AQ and AQDTL; as in LoadAllMasterData the flag is not used.
        /// </summary>
        public DataSet LoadAllAdvancedQuotationData(string columns, string detailColumns, bool unusedFlag)
        {
            var data = new DataSet();
            data.Tables.Add(LoadAllMasterData(columns, unusedFlag));
            data.Tables.Add(Listing("AQDTL", detailColumns, "ORDER BY DocKey, Seq"));
            return data;
        }
    }
}

namespace TelroNex.Invoicing.Sales.CreditNote
{
    public class CreditNoteCommand : InvoicingCommand
    {
        private CreditNoteCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "CN", purchase: false)
        {
        }

        public static CreditNoteCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new CreditNoteCommand(userSession, dbSetting);
        }
    }
}

namespace TelroNex.Invoicing.Sales.DebitNote
{
    public class DebitNoteCommand : InvoicingCommand
    {
        private DebitNoteCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "DN", purchase: false)
        {
        }

        public static DebitNoteCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new DebitNoteCommand(userSession, dbSetting);
        }
    }
}
