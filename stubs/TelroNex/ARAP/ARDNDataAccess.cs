// Stand-in for the accounting product's TelroNex.ARAP.ARDN.ARDNDataAccess and its entity: debit
// notes to customers, kept in ARDN and ARDNDTL.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.ARDN
{
    public class ARDNDataAccess : ArapDocumentDataAccess<ARDNEntity>
    {
        private ARDNDataAccess(DBSetting dbSetting) : base(dbSetting, "ARDN", "ARDNDTL", (store, master, detail) => new ARDNEntity(store, master, detail))
        {
        }

        public static ARDNDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ARDNDataAccess(dbSetting);
        }

        public ARDNEntity NewARDN() { return New(); }
        public ARDNEntity GetARDN(string docNo) { return Get(docNo); }
        public ARDNEntity GetARDN(long docKey) { return Get(docKey); }
        public void SaveARDN(ARDNEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelARDN(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelARDN(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteARDN(long docKey, string userId) { Delete(docKey); }
        public void DeleteARDN(string docNo, string userId) { Delete(docNo); }
    }

    public class ARDNEntity : ArapAccountDocument
    {
        internal ARDNEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "ARDN", master, detail)
        {
        }

        public DataTable ARDNDTLTable { get { return Detail; } }
        public string DebtorCode { get { return Text("DebtorCode"); } set { Set("DebtorCode", value); } }
        public string Reason { get { return Text("Reason"); } set { Set("Reason", value); } }
        public string TaxDocNo { get { return Text("TaxDocNo"); } set { Set("TaxDocNo", value); } }
        public string OurInvoiceNo { get { return Text("OurInvoiceNo"); } set { Set("OurInvoiceNo", value); } }

        public void UpdateDN()
        {
            UpdateTotals();
        }
    }
}
