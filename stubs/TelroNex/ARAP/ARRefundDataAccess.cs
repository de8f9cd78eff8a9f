// Stand-in for the accounting product's TelroNex.ARAP.ARRefund.ARRefundDataAccess and its entity:
// refunds to customers, which knock off their credit notes (RC), kept in ARRefund and ARRefundDTL.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.ARRefund
{
    public class ARRefundDataAccess : ArapDocumentDataAccess<ARRefundEntity>
    {
        private ARRefundDataAccess(DBSetting dbSetting) : base(dbSetting, "ARRefund", "ARRefundDTL", (store, master, detail) => new ARRefundEntity(store, master, detail))
        {
        }

        public static ARRefundDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new ARRefundDataAccess(dbSetting);
        }

        public ARRefundEntity NewARRefund() { return New(); }
        public ARRefundEntity GetARRefund(string docNo) { return Get(docNo); }
        public ARRefundEntity GetARRefund(long docKey) { return Get(docKey); }
        public void SaveARRefund(ARRefundEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelARRefund(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelARRefund(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteARRefund(long docKey, string userId) { Delete(docKey); }
        public void DeleteARRefund(string docNo, string userId) { Delete(docNo); }
    }

    public class ARRefundEntity : ArapPaymentDocument
    {
        internal ARRefundEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "ARRF", master, detail, "RC")
        {
        }

        public DataTable ARRefundDTLTable { get { return Detail; } }
        public string DebtorCode { get { return Text("DebtorCode"); } set { Set("DebtorCode", value); } }

        public void UpdateRefund()
        {
            UpdateTotals();
        }
    }
}
