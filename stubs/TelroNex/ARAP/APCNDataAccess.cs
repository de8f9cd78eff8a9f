// Stand-in for the accounting product's TelroNex.ARAP.APCN.APCNDataAccess and its entity: credit
// notes from suppliers, which knock off their invoices (PB) and debit notes (PD), kept in APCN and
// APCNDTL.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.APCN
{
    public class APCNDataAccess : ArapDocumentDataAccess<APCNEntity>
    {
        private APCNDataAccess(DBSetting dbSetting) : base(dbSetting, "APCN", "APCNDTL", (store, master, detail) => new APCNEntity(store, master, detail))
        {
        }

        public static APCNDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new APCNDataAccess(dbSetting);
        }

        public APCNEntity NewAPCN() { return New(); }
        public APCNEntity GetAPCN(string docNo) { return Get(docNo); }
        public APCNEntity GetAPCN(long docKey) { return Get(docKey); }
        public void SaveAPCN(APCNEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelAPCN(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelAPCN(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteAPCN(long docKey, string userId) { Delete(docKey); }
        public void DeleteAPCN(string docNo, string userId) { Delete(docNo); }
    }

    public class APCNEntity : ArapAccountDocument
    {
        internal APCNEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "APCN", master, detail, "PB", "PD")
        {
        }

        public DataTable APCNDTLTable { get { return Detail; } }
        public string CreditorCode { get { return Text("CreditorCode"); } set { Set("CreditorCode", value); } }
        public string Reason { get { return Text("Reason"); } set { Set("Reason", value); } }
        public string SupplierCNNo { get { return Text("SupplierCNNo"); } set { Set("SupplierCNNo", value); } }
        public string SupplierInvoiceNo { get { return Text("SupplierInvoiceNo"); } set { Set("SupplierInvoiceNo", value); } }

        public void UpdateCreditNote()
        {
            UpdateTotals();
        }
    }
}
