// Stand-in for the accounting product's general maintenance commands,
// TelroNex.GeneralMaint.<Table>.<Table>Command: each names its table and key column and gives the
// list, new, get and save methods the names the connector's spec tables call (see
// MaintenanceCommand). Projects, credit terms and tariff codes have files of their own.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.GeneralMaint.Address
{
    public class AddressCommand : MaintenanceCommand
    {
        private AddressCommand(DBSetting dbSetting) : base(dbSetting, "Address", "Name") { }
        public static AddressCommand Create(UserSession userSession, DBSetting dbSetting) { return new AddressCommand(dbSetting); }
        public DataTable LoadDataTableAddress() { return LoadBrowseTable(); }
        public MaintenanceRecord NewAddress() { return NewRecord(); }
        public MaintenanceRecord GetAddress(string code) { return GetRecord(code); }
        public void SaveAddress(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.Area
{
    public class AreaCommand : MaintenanceCommand
    {
        private AreaCommand(DBSetting dbSetting) : base(dbSetting, "Area", "AreaCode") { }
        public static AreaCommand Create(UserSession userSession, DBSetting dbSetting) { return new AreaCommand(dbSetting); }
        public DataTable LoadDataTableArea() { return LoadBrowseTable(); }
        public MaintenanceRecord NewArea() { return NewRecord(); }
        public MaintenanceRecord GetArea(string code) { return GetRecord(code); }
        public void SaveArea(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.CNType
{
    public class CreditNoteTypeCommand : MaintenanceCommand
    {
        private CreditNoteTypeCommand(DBSetting dbSetting) : base(dbSetting, "CNType", "CNType") { }
        public static CreditNoteTypeCommand Create(UserSession userSession, DBSetting dbSetting) { return new CreditNoteTypeCommand(dbSetting); }
        public MaintenanceRecord NewCreditNoteType() { return NewRecord(); }
        public MaintenanceRecord GetCreditNoteType(string code) { return GetRecord(code); }
        public void SaveCreditNoteType(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.CreditorType
{
    public class CreditorTypeCommand : MaintenanceCommand
    {
        private CreditorTypeCommand(DBSetting dbSetting) : base(dbSetting, "CreditorType", "CreditorType") { }
        public static CreditorTypeCommand Create(UserSession userSession, DBSetting dbSetting) { return new CreditorTypeCommand(dbSetting); }
        public MaintenanceRecord NewCreditorType() { return NewRecord(); }
        public MaintenanceRecord GetCreditorType(string code) { return GetRecord(code); }
        public void SaveCreditorType(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.Currency
{
    public class CurrencyCommand : MaintenanceCommand
    {
        private CurrencyCommand(DBSetting dbSetting) : base(dbSetting, "Currency", "CurrencyCode") { }
        public static CurrencyCommand Create(UserSession userSession, DBSetting dbSetting) { return new CurrencyCommand(dbSetting); }
        public MaintenanceRecord NewCurrency() { return NewRecord(); }
        public MaintenanceRecord GetCurrency(string code) { return GetRecord(code); }
        public void SaveCurrency(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.DNType
{
    public class DebitNoteTypeCommand : MaintenanceCommand
    {
        private DebitNoteTypeCommand(DBSetting dbSetting) : base(dbSetting, "DNType", "DNType") { }
        public static DebitNoteTypeCommand Create(UserSession userSession, DBSetting dbSetting) { return new DebitNoteTypeCommand(dbSetting); }
        public MaintenanceRecord NewDebitNoteType() { return NewRecord(); }
        public MaintenanceRecord GetDebitNoteType(string code) { return GetRecord(code); }
        public void SaveDebitNoteType(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.DebtorType
{
    public class DebtorTypeCommand : MaintenanceCommand
    {
        private DebtorTypeCommand(DBSetting dbSetting) : base(dbSetting, "DebtorType", "DebtorType") { }
        public static DebtorTypeCommand Create(UserSession userSession, DBSetting dbSetting) { return new DebtorTypeCommand(dbSetting); }
        public MaintenanceRecord NewDebtorType() { return NewRecord(); }
        public MaintenanceRecord GetDebtorType(string code) { return GetRecord(code); }
        public void SaveDebtorType(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.PaymentMethod
{
    public class PaymentMethodCommand : MaintenanceCommand
    {
        private PaymentMethodCommand(DBSetting dbSetting) : base(dbSetting, "PaymentMethod", "PaymentMethod") { }
        public static PaymentMethodCommand Create(UserSession userSession, DBSetting dbSetting) { return new PaymentMethodCommand(dbSetting); }
        public MaintenanceRecord NewPaymentMethod() { return NewRecord(); }
        public MaintenanceRecord GetPaymentMethod(string code) { return GetRecord(code); }
        public void SavePaymentMethod(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.PriceCategory
{
    public class PriceCategoryCommand : MaintenanceCommand
    {
        private PriceCategoryCommand(DBSetting dbSetting) : base(dbSetting, "PriceCategory", "PriceCategory") { }
        public static PriceCategoryCommand Create(UserSession userSession, DBSetting dbSetting) { return new PriceCategoryCommand(dbSetting); }
        public MaintenanceRecord NewPriceCategory() { return NewRecord(); }
        public MaintenanceRecord GetPriceCategory(string code) { return GetRecord(code); }
        public void SavePriceCategory(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.PurchaseAgent
{
    public class PurchaseAgentCommand : MaintenanceCommand
    {
        private PurchaseAgentCommand(DBSetting dbSetting) : base(dbSetting, "PurchaseAgent", "PurchaseAgent") { }
        public static PurchaseAgentCommand Create(UserSession userSession, DBSetting dbSetting) { return new PurchaseAgentCommand(dbSetting); }
        public MaintenanceRecord NewPurchaseAgent() { return NewRecord(); }
        public MaintenanceRecord GetPurchaseAgent(string code) { return GetRecord(code); }
        public void SavePurchaseAgent(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.SalesAgent
{
    public class SalesAgentCommand : MaintenanceCommand
    {
        private SalesAgentCommand(DBSetting dbSetting) : base(dbSetting, "SalesAgent", "SalesAgent") { }
        public static SalesAgentCommand Create(UserSession userSession, DBSetting dbSetting) { return new SalesAgentCommand(dbSetting); }
        public MaintenanceRecord NewSalesAgent() { return NewRecord(); }
        public MaintenanceRecord GetSalesAgent(string code) { return GetRecord(code); }
        public void SaveSalesAgent(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.ShippingMethod
{
    public class ShippingMethodCommand : MaintenanceCommand
    {
        private ShippingMethodCommand(DBSetting dbSetting) : base(dbSetting, "ShippingMethod", "ShippingMethod") { }
        public static ShippingMethodCommand Create(UserSession userSession, DBSetting dbSetting) { return new ShippingMethodCommand(dbSetting); }
        public MaintenanceRecord NewShippingMethod() { return NewRecord(); }
        public MaintenanceRecord GetShippingMethod(string code) { return GetRecord(code); }
        public void SaveShippingMethod(MaintenanceRecord record) { record.Save(); }
    }
}
