// Stand-in for the accounting product's TelroNex.ARAP.ARCN.ARCNDataAccess and its entity: credit
// notes to customers, which knock off their invoices (RI) and debit notes (RD), kept in ARCN and
// ARCNDTL.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.ARCN
{
    public class ARCNDataAccess : ArapDocumentDataAccess<ARCNEntity>
    {
        private ARCNDataAccess(DBSetting dbSetting) : base(dbSetting, "ARCN", "ARCNDTL", (store, master, detail) => new ARCNEntity(store, master, detail))
        {
        }

        public static ARCNDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ARCNDataAccess(dbSetting);
        }

        public ARCNEntity NewARCN() { return New(); }
        public ARCNEntity GetARCN(string docNo) { return Get(docNo); }
        public ARCNEntity GetARCN(long docKey) { return Get(docKey); }
        public void SaveARCN(ARCNEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelARCN(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelARCN(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteARCN(long docKey, string userId) { Delete(docKey); }
        public void DeleteARCN(string docNo, string userId) { Delete(docNo); }
    }

    public class ARCNEntity : ArapAccountDocument
    {
        internal ARCNEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "ARCN", master, detail, "RI", "RD")
        {
        }

        public DataTable ARCNDTLTable { get { return Detail; } }
        public string DebtorCode { get { return Text("DebtorCode"); } set { Set("DebtorCode", value); } }
        public string Reason { get { return Text("Reason"); } set { Set("Reason", value); } }
        public string TaxDocNo { get { return Text("TaxDocNo"); } set { Set("TaxDocNo", value); } }
        public string OurInvoiceNo { get { return Text("OurInvoiceNo"); } set { Set("OurInvoiceNo", value); } }

        public void UpdateCreditNote()
        {
            UpdateTotals();
        }
    }
}
