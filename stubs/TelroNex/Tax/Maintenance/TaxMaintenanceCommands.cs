// Stand-in for the accounting product's tax maintenance commands (tax codes, tax entities,
// withholding tax codes and tariff codes): each names its table and key column and gives the list,
// new, get and save methods the names the connector's spec table calls (see MaintenanceCommand). A
// new tax entity takes the next free TaxEntityID.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.GeneralMaint;

namespace TelroNex.Tax.TaxCodeMaintenance
{
    public class TaxCodeCommand : MaintenanceCommand
    {
        private TaxCodeCommand(DBSetting dbSetting) : base(dbSetting, "TaxCode", "TaxCode") { }
        public static TaxCodeCommand Create(UserSession userSession, DBSetting dbSetting) { return new TaxCodeCommand(dbSetting); }
        public MaintenanceRecord NewTaxCode() { return NewRecord(); }
        public MaintenanceRecord GetTaxCode(string code) { return GetRecord(code); }
        public void SaveTaxCode(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.Tax.TaxEntityMaintenance
{
    public class TaxEntityCommand : MaintenanceCommand
    {
        private TaxEntityCommand(DBSetting dbSetting) : base(dbSetting, "TaxEntity", "TaxEntityID") { }
        public static TaxEntityCommand Create(UserSession userSession, DBSetting dbSetting) { return new TaxEntityCommand(dbSetting); }
        public DataTable LoadDataTable() { return LoadBrowseTable(); }
        public MaintenanceRecord Edit(int taxEntityId) { return GetRecord(taxEntityId); }

        public MaintenanceRecord New()
        {
            MaintenanceRecord entity = NewRecord();
            entity.Row["TaxEntityID"] = Store.NextKey("TaxEntity", "TaxEntityID");
            return entity;
        }
    }
}

namespace TelroNex.Tax.WithholdingTax
{
    public class WithholdingTaxCommand : MaintenanceCommand
    {
        private WithholdingTaxCommand(DBSetting dbSetting) : base(dbSetting, "WithholdingTax", "WithholdingTaxCode") { }
        public static WithholdingTaxCommand Create(UserSession userSession, DBSetting dbSetting) { return new WithholdingTaxCommand(dbSetting); }
        public MaintenanceRecord NewWithholdingTax() { return NewRecord(); }
        public MaintenanceRecord GetWithholdingTax(string code) { return GetRecord(code); }
        public void SaveWithholdingTax(MaintenanceRecord record) { record.Save(); }
    }
}

namespace TelroNex.GeneralMaint.Tariff
{
    public class TariffCommand : MaintenanceCommand
    {
        private TariffCommand(DBSetting dbSetting) : base(dbSetting, "Tariff", "TariffCode") { }
        public static TariffCommand Create(UserSession userSession, DBSetting dbSetting) { return new TariffCommand(dbSetting); }
        public MaintenanceRecord NewTariff() { return NewRecord(); }
        public MaintenanceRecord GetTariff(string code) { return GetRecord(code); }
        public void SaveTariff(MaintenanceRecord record) { record.Save(); }
    }
}
