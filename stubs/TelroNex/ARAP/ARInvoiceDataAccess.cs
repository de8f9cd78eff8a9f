// Stand-in for the accounting product's TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess and its entity:
// customer invoices of account lines, kept in ARInvoice and ARInvoiceDTL, also read line by line.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.SearchFilter;

namespace TelroNex.ARAP.ARInvoice
{
    public class ARInvoiceDataAccess : ArapInvoiceDataAccess<ARInvoiceEntity>
    {
        private ARInvoiceDataAccess(DBSetting dbSetting) : base(dbSetting, "ARInvoice", "ARInvoiceDTL", (store, master, detail) => new ARInvoiceEntity(store, master, detail))
        {
        }

        public static ARInvoiceDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ARInvoiceDataAccess(dbSetting);
        }

        public ARInvoiceEntity NewARInvoice() { return New(); }
        public ARInvoiceEntity GetARInvoice(string docNo) { return Get(docNo); }
        public ARInvoiceEntity GetARInvoice(long docKey) { return Get(docKey); }
        public void SaveARInvoice(ARInvoiceEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelARInvoice(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelARInvoice(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteARInvoice(long docKey, string userId) { Delete(docKey); }
        public void DeleteARInvoice(string docNo, string userId) { Delete(docNo); }
        public DataTable LoadARInvoiceMasterDetailData(string[] fields, string masterAlias, string detailAlias, SearchCriteria criteria) { return LoadMasterDetail(fields, masterAlias, detailAlias, criteria); }
    }

    public class ARInvoiceEntity : ArapAccountDocument
    {
        internal ARInvoiceEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "ARIV", master, detail)
        {
        }

        public DataTable ARInvoiceDTLTable { get { return Detail; } }
        public string DebtorCode { get { return Text("DebtorCode"); } set { Set("DebtorCode", value); } }
        public string TaxDocNo { get { return Text("TaxDocNo"); } set { Set("TaxDocNo", value); } }

        public void UpdateInvoice()
        {
            UpdateTotals();
        }
    }
}
