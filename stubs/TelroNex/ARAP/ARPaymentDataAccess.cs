// Stand-in for the accounting product's TelroNex.ARAP.ARPayment.ARPaymentDataAccess and its entity:
// payments from customers, which knock off their invoices (RI) and debit notes (RD), kept in
// ARPayment and ARPaymentDTL; and the active payment methods, each with the account it pays into as
// AccNo.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.ARPayment
{
    public class ARPaymentDataAccess : ArapDocumentDataAccess<ARPaymentEntity>
    {
        private ARPaymentDataAccess(DBSetting dbSetting) : base(dbSetting, "ARPayment", "ARPaymentDTL", (store, master, detail) => new ARPaymentEntity(store, master, detail))
        {
        }

        public static ARPaymentDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ARPaymentDataAccess(dbSetting);
        }

        public ARPaymentEntity NewARPayment() { return New(); }
        public ARPaymentEntity GetARPayment(string docNo) { return Get(docNo); }
        public ARPaymentEntity GetARPayment(long docKey) { return Get(docKey); }
        public void SaveARPayment(ARPaymentEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelARPayment(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelARPayment(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteARPayment(long docKey, string userId) { Delete(docKey); }
        public void DeleteARPayment(string docNo, string userId) { Delete(docNo); }

        public DataTable GetPaymentMethodData()
        {
            return Store.Query("SELECT PaymentMethod, Description, PaymentType, PaymentBy, BankAccount AS AccNo, JournalType, AcceptChequeNo "
                + "FROM PaymentMethod WHERE IsActive = 'T' ORDER BY AutoKey", null);
        }
    }

    public class ARPaymentEntity : ArapPaymentDocument
    {
        internal ARPaymentEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "ARPM", master, detail, "RI", "RD")
        {
        }

        public DataTable ARPaymentDTLTable { get { return Detail; } }
        public string DebtorCode { get { return Text("DebtorCode"); } set { Set("DebtorCode", value); } }

        public void UpdatePayment()
        {
            UpdateTotals();
        }
    }
}
