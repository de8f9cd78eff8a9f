// Stand-in for the accounting product's TelroNex.ARAP.APPayment.APPaymentDataAccess and its entity:
// payments to suppliers, which knock off their invoices (PB) and debit notes (PD), kept in
// APPayment and APPaymentDTL.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.APPayment
{
    public class APPaymentDataAccess : ArapDocumentDataAccess<APPaymentEntity>
    {
        private APPaymentDataAccess(DBSetting dbSetting) : base(dbSetting, "APPayment", "APPaymentDTL", (store, master, detail) => new APPaymentEntity(store, master, detail))
        {
        }

        public static APPaymentDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new APPaymentDataAccess(dbSetting);
        }

        public APPaymentEntity NewAPPayment() { return New(); }
        public APPaymentEntity GetAPPayment(string docNo) { return Get(docNo); }
        public APPaymentEntity GetAPPayment(long docKey) { return Get(docKey); }
        public void SaveAPPayment(APPaymentEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelAPPayment(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelAPPayment(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteAPPayment(long docKey, string userId) { Delete(docKey); }
        public void DeleteAPPayment(string docNo, string userId) { Delete(docNo); }
    }

    public class APPaymentEntity : ArapPaymentDocument
    {
        internal APPaymentEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "APPM", master, detail, "PB", "PD")
        {
        }

        public DataTable APPaymentDTLTable { get { return Detail; } }
        public string CreditorCode { get { return Text("CreditorCode"); } set { Set("CreditorCode", value); } }

        public void UpdatePayment()
        {
            UpdateTotals();
        }
    }
}
