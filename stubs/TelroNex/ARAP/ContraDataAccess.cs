// Stand-in for the accounting product's TelroNex.ARAP.Contra.ContraDataAccess and its entity: AR/AP
// contras, which set what a party owes as a debtor against what it is owed as a creditor, kept in
// ARAPContra. A contra has no lines; it may knock off the party's AR invoices and debit notes (RI,
// RD) and its AP invoices and debit notes (PB, PD), each side up to its NetTotal.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.Contra
{
    public class ContraDataAccess : ArapDocumentDataAccess<ContraEntity>
    {
        private ContraDataAccess(DBSetting dbSetting) : base(dbSetting, "ARAPContra", "ARAPContraDTL", (store, master, detail) => new ContraEntity(store, master, detail))
        {
        }

        public static ContraDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ContraDataAccess(dbSetting);
        }

        public ContraEntity NewContra() { return New(); }
        public ContraEntity GetContra(string docNo) { return Get(docNo); }
        public ContraEntity GetContra(long docKey) { return Get(docKey); }
        public void SaveContra(ContraEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelContra(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelContra(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteContra(long docKey, string userId) { Delete(docKey); }
        public void DeleteContra(string docNo, string userId) { Delete(docNo); }
    }

    public class ContraEntity : ArapDocument
    {
        internal ContraEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "CT", master, detail, new[] { "RI", "RD", "PB", "PD" })
        {
        }

        public string DebtorCode { get { return Text("DebtorCode"); } set { Set("DebtorCode", value); } }
        public string CreditorCode { get { return Text("CreditorCode"); } set { Set("CreditorCode", value); } }
        public string TempAccNo { get { return Text("TempAccNo"); } set { Set("TempAccNo", value); } }
        public decimal NetTotal { get { return Number("NetTotal"); } set { Set("NetTotal", value); } }
        public decimal ARKnockOffAmt { get { return Number("ARKnockOffAmt"); } }
        public decimal APKnockOffAmt { get { return Number("APKnockOffAmt"); } }

        protected override void UpdateTotals()
        {
            NetTotal = NetTotal;
            Set("ARLocalNetTotal", NetTotal * CurrencyRate);
            Set("APLocalNetTotal", NetTotal * CurrencyRate);
            Set("ARKnockOffAmt", KnockedOff("DebtorCode"));
            Set("APKnockOffAmt", KnockedOff("CreditorCode"));
        }
    }
}
