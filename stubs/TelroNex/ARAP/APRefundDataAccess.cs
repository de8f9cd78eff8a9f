// Stand-in for the accounting product's TelroNex.ARAP.APRefund.APRefundDataAccess and its entity:
// refunds from suppliers, which knock off their credit notes (PC), kept in APRefund and
// APRefundDTL.
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP.APRefund
{
    public class APRefundDataAccess : ArapDocumentDataAccess<APRefundEntity>
    {
        private APRefundDataAccess(DBSetting dbSetting) : base(dbSetting, "APRefund", "APRefundDTL", (store, master, detail) => new APRefundEntity(store, master, detail))
        {
        }

        public static APRefundDataAccess Create(UserSession userSession, DBSetting dbSetting)
        {
            return new APRefundDataAccess(dbSetting);
        }

        public APRefundEntity NewAPRefund() { return New(); }
        public APRefundEntity GetAPRefund(string docNo) { return Get(docNo); }
        public APRefundEntity GetAPRefund(long docKey) { return Get(docKey); }
        public void SaveAPRefund(APRefundEntity document, string userId, bool option) { Save(document, userId); }
        public void CancelAPRefund(long docKey, string userId) { Cancel(docKey, userId); }
        public void CancelAPRefund(string docNo, string userId) { Cancel(docNo, userId); }
        public void DeleteAPRefund(long docKey, string userId) { Delete(docKey); }
        public void DeleteAPRefund(string docNo, string userId) { Delete(docNo); }
    }

    public class APRefundEntity : ArapPaymentDocument
    {
        internal APRefundEntity(StandInStore store, DataTable master, DataTable detail) : base(store, "APRF", master, detail, "PC")
        {
        }

        public DataTable APRefundDTLTable { get { return Detail; } }
        public string CreditorCode { get { return Text("CreditorCode"); } set { Set("CreditorCode", value); } }

        public void UpdateRefund()
        {
            UpdateTotals();
        }
    }
}
