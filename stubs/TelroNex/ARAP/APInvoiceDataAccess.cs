// Stand-in for the accounting product's TelroNex.ARAP.APInvoice.APInvoiceDataAccess and its entity:
// supplier invoices of account lines, kept in APInvoice and APInvoiceDTL, also found by the
// supplier's invoice number, with the creditor defaults a new invoice takes; also read line by line.
using System;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;
using TelroNex.SearchFilter;

namespace TelroNex.ARAP.APInvoice
{
    public class APInvoiceDataAccess : ArapInvoiceDataAccess<APInvoiceEntity>
    {
        private APInvoiceDataAccess(DBSetting dbSetting) : base(dbSetting, "APInvoice", "APInvoiceDTL", (store, master, detail) => new APInvoiceEntity(store, master, detail))
        {
        }

        public static APInvoiceDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new APInvoiceDataAccess(dbSetting);
        }

        public APInvoiceEntity NewAPInvoice() { return New(); }
        public APInvoiceEntity GetAPInvoice(string docNo) { return Get(docNo); }
        public APInvoiceEntity GetAPInvoice(long docKey) { return Get(docKey); }
        public void SaveAPInvoice(APInvoiceEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelAPInvoice(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelAPInvoice(string docNo, string userId) { Cancel(docNo, userId); }
        public void CancelAPInvoice(string supplierInvoiceNo, string creditorCode, string userId) { Cancel(BySupplierInvoice(supplierInvoiceNo, creditorCode), userId); }
        public void DeleteAPInvoice(long docKey, string userId) { Delete(docKey); }
        public void DeleteAPInvoice(string docNo, string userId) { Delete(docNo); }
        public void DeleteAPInvoice(string supplierInvoiceNo, string creditorCode, string userId) { Delete(BySupplierInvoice(supplierInvoiceNo, creditorCode)); }
        public DataTable LoadAPInvoiceMasterDetailData(string[] fields, string masterAlias, string detailAlias, SearchCriteria criteria) { return LoadMasterDetail(fields, masterAlias, detailAlias, criteria); }

        /// <summary>
        /// Null when the creditor has no invoice with that number that is not void.
        /// </summary>
        public APInvoiceEntity GetAPInvoice(string supplierInvoiceNo, string creditorCode)
        {
            object docKey = Store.Scalar("SELECT MAX(DocKey) FROM APInvoice WHERE SupplierInvoiceNo = ? AND CreditorCode = ? AND IFNULL(Cancelled, 'F') <> 'T'", supplierInvoiceNo ?? "", creditorCode ?? "");
            return docKey == null || docKey == DBNull.Value ? null : Get(Convert.ToInt64(docKey));
        }

        private long BySupplierInvoice(string supplierInvoiceNo, string creditorCode)
        {
            APInvoiceEntity invoice = GetAPInvoice(supplierInvoiceNo, creditorCode);
            if (invoice == null) throw new InvalidOperationException("APInvoice of " + creditorCode + " with supplier invoice " + supplierInvoiceNo + " was not found.");
            return invoice.DocKey;
        }

        /// <summary>
        /// Null for an unknown creditor. The stand-in keeps no exchange rates, so the rate is 1.
        /// </summary>
        public APInvoiceCreditorData GetCreditorData(string creditorCode, DateTime docDate)
        {
            DataTable creditor = Store.Rows("Creditor", "AccNo", creditorCode ?? "");
            return creditor.Rows.Count == 0 ? null : new APInvoiceCreditorData(creditor);
        }
    }

    public class APInvoiceEntity : ArapAccountDocument
    {
        internal APInvoiceEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "APIV", master, detail)
        {
        }

        public DataTable APInvoiceDTLTable { get { return Detail; } }
        public string CreditorCode { get { return Text("CreditorCode"); } set { Set("CreditorCode", value); } }
        public string SupplierInvoiceNo { get { return Text("SupplierInvoiceNo"); } set { Set("SupplierInvoiceNo", value); } }
        public string Agent { get { return Text("Agent"); } set { Set("Agent", value); } }
        public bool InclusiveTax { get { return Flag("InclusiveTax"); } set { Set("InclusiveTax", value); } }

        public void UpdateInvoice()
        {
            UpdateTotals();
        }
    }

    /// <summary>
    /// What a new invoice takes from its creditor.
    /// </summary>
    public class APInvoiceCreditorData : StandInRecord
    {
        internal APInvoiceCreditorData(DataTable creditor) : base(creditor)
        {
        }

        public string Agent { get { return Text("PurchaseAgent"); } }
        public string CurrencyCode { get { return Text("CurrencyCode"); } }
        public decimal CurrencyRate { get { return 1m; } }
        public string DisplayTerm { get { return Text("DisplayTerm"); } }
        public string TaxEntityID { get { return Text("TaxEntityID"); } }
    }
}
