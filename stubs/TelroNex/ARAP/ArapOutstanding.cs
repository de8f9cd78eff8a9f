// Stand-in for the accounting product's TelroNex.ARAP.Debtor.DebtorOutstandingDA and
// TelroNex.ARAP.Creditor.CreditorOutstandingDA: the open invoices and debit notes of debtors or
// creditors, with what is left of each after the knock-offs against it.
using System.Data;
using System.Linq;
using TelroNex.Data;

namespace TelroNex.ARAP
{
    public abstract class ArapOutstandingDA
    {
        private readonly StandInStore store;
        private readonly string partyColumn;
        private readonly string[] docTypes;

        private protected ArapOutstandingDA(DBSetting dbSetting, string partyColumn, params string[] docTypes)
        {
            store = dbSetting.Store;
            this.partyColumn = partyColumn;
            this.docTypes = docTypes;
        }

        /// <summary>
        /// One row per document that is not void and has an Outstanding other than 0, oldest first;
        /// no codes means every party.
        /// </summary>
        public DataTable GetOutstanding(string[] codes)
        {
            codes = codes ?? new string[0];
            string filter = codes.Length == 0 ? "" : " AND " + partyColumn + " IN (" + string.Join(", ", codes.Select(code => "?")) + ")";
            string sql = string.Join(" UNION ALL ", docTypes.Select(docType => "SELECT '" + docType + "' AS DocType, DocKey, DocNo, DocDate, DueDate, " + partyColumn
                + ", Description, NetTotal, PaymentAmt, Outstanding FROM [" + ArapDocument.Target(docType)[1] + "] WHERE IFNULL(Cancelled, 'F') <> 'T' AND IFNULL(Outstanding, 0) <> 0" + filter));
            DataTable outstanding = store.Query(sql + " ORDER BY DocDate, DocNo", Enumerable.Repeat(codes, docTypes.Length).SelectMany(args => args).ToArray<object>());
            outstanding.TableName = "Outstanding";
            return outstanding;
        }
    }
}

namespace TelroNex.ARAP.Debtor
{
    public class DebtorOutstandingDA : ArapOutstandingDA
    {
        private DebtorOutstandingDA(DBSetting dbSetting) : base(dbSetting, "DebtorCode", "RI", "RD")
        {
        }

        public static DebtorOutstandingDA Create(DBSetting dbSetting)
        {
            return new DebtorOutstandingDA(dbSetting);
        }
    }
}

namespace TelroNex.ARAP.Creditor
{
    public class CreditorOutstandingDA : ArapOutstandingDA
    {
        private CreditorOutstandingDA(DBSetting dbSetting) : base(dbSetting, "CreditorCode", "PB", "PD")
        {
        }

        public static CreditorOutstandingDA Create(DBSetting dbSetting)
        {
            return new CreditorOutstandingDA(dbSetting);
        }
    }
}
