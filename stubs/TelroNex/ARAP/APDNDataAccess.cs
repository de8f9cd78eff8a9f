// Stand-in for the accounting product's TelroNex.ARAP.APDN.APDNDataAccess and its entity: debit
// notes from suppliers, kept in APDN and APDNDTL.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.APDN
{
    public class APDNDataAccess : ArapDocumentDataAccess<APDNEntity>
    {
        private APDNDataAccess(DBSetting dbSetting) : base(dbSetting, "APDN", "APDNDTL", (store, master, detail) => new APDNEntity(store, master, detail))
        {
        }

        public static APDNDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new APDNDataAccess(dbSetting);
        }

        public APDNEntity NewAPDN() { return New(); }
        public APDNEntity GetAPDN(string docNo) { return Get(docNo); }
        public APDNEntity GetAPDN(long docKey) { return Get(docKey); }
        public void SaveAPDN(APDNEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelAPDN(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelAPDN(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteAPDN(long docKey, string userId) { Delete(docKey); }
        public void DeleteAPDN(string docNo, string userId) { Delete(docNo); }
    }

    public class APDNEntity : ArapAccountDocument
    {
        internal APDNEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "APDN", master, detail)
        {
        }

        public DataTable APDNDTLTable { get { return Detail; } }
        public string CreditorCode { get { return Text("CreditorCode"); } set { Set("CreditorCode", value); } }
        public string Reason { get { return Text("Reason"); } set { Set("Reason", value); } }
        public string SupplierDNNo { get { return Text("SupplierDNNo"); } set { Set("SupplierDNNo", value); } }
        public string SupplierInvoiceNo { get { return Text("SupplierInvoiceNo"); } set { Set("SupplierInvoiceNo", value); } }

        public void UpdateDN()
        {
            UpdateTotals();
        }
    }
}
