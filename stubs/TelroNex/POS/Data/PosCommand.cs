// Stand-in for the accounting product's POS 5.2 backend TelroNex.POS.Data.PosCommand and the POS
// transaction that GetPos hands out: the header row in POS with its item lines (POSDTL) and its
// payments (POSPayment), found by DocKey or by Guid.
using System;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.POS.Data
{
    public class PosCommand
    {
        private readonly DBSetting dbSetting;

        public PosCommand(UserSession userSession, DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public PosTransaction GetPos(long docKey)
        {
            return Load("DocKey", docKey);
        }

        public PosTransaction GetPos(Guid guid)
        {
            return Load("Guid", guid.ToString());
        }

        /// <summary>
        /// A key that no transaction has is refused.
        /// </summary>
        private PosTransaction Load(string keyColumn, object key)
        {
            DataTable master = dbSetting.Store.Rows("POS", keyColumn, key);
            if (master.Rows.Count == 0) throw new InvalidOperationException("POS transaction was not found: " + keyColumn + " " + key);
            object docKey = master.Rows[0]["DocKey"];
            return new PosTransaction(master, dbSetting.Store.Rows("POSDTL", "DocKey", docKey), dbSetting.Store.Rows("POSPayment", "DocKey", docKey));
        }
    }

    public class PosTransaction : StandInRecord
    {
        internal PosTransaction(DataTable master, DataTable lines, DataTable payments) : base(master)
        {
            PosDtlTable = lines;
            PosPaymentTable = payments;
        }

        public long DocKey { get { return (long)Number("DocKey"); } }
        public string DocNo { get { return Text("DocNo"); } }
        public decimal FinalTotal { get { return Number("FinalTotal"); } }
        public DataTable PosTable { get { return Row.Table; } }
        public DataTable PosDtlTable { get; private set; }
        public DataTable PosPaymentTable { get; private set; }
    }
}
