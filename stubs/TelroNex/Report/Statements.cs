// Stand-in for the accounting product's debtor and creditor statements,
// TelroNex.ARAP.DebtorStatement.DebtorStatement and TelroNex.ARAP.CreditorStatement.CreditorStatement
// with their criteria, and the enums TelroNex.ARAP.DebtorStatementStringID,
// CreditorStatementStringID and StatementZeroBalanceOption. A statement lists each party's AR or AP
// documents that are not void, as the tables Master (one row per party and its balance), Detail
// (the documents with a running balance) and DebtorAgingMaster or CreditorAgingMaster (what is
// still open, by months of age).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.ARAP
{
    /// <summary>
    /// DebtorDefault and CreditorDefault bring the balance before the period forward, as BalanceBF
    /// does; OpenItemOnly lists only what is still open.
    /// </summary>
    public enum DebtorStatementStringID
    {
        DebtorDefault,
        BalanceBF,
        OpenItemOnly
    }

    public enum CreditorStatementStringID
    {
        CreditorDefault,
        BalanceBF,
        OpenItemOnly
    }

    /// <summary>
    /// Include lists every party; IncludeWithActiveTransactionOnly a party with a balance or a
    /// document in the period; Exclude only a party with a balance.
    /// </summary>
    public enum StatementZeroBalanceOption
    {
        IncludeWithActiveTransactionOnly,
        Include,
        Exclude
    }

    /// <summary>
    /// The parties a statement covers: every one, or the one named by ByOne.
    /// </summary>
    public class StatementPartyFilter
    {
        internal string Code { get; private set; }

        public void ByOne(string code)
        {
            Code = code;
        }
    }

    public abstract class StatementCriteria
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public StatementZeroBalanceOption ZeroBalanceMethod { get; set; }
        internal abstract bool OpenItemOnly { get; }
        internal abstract StatementPartyFilter Parties { get; }
    }

    public abstract class ArapStatement<TCriteria> where TCriteria : StatementCriteria
    {
        private readonly StandInStore store;
        private readonly string partyTable;
        private readonly string partyColumn;
        private readonly int debitSign;
        private readonly string[][] sources;
        private DataSet result;

        /// <summary>
        /// Each source is a document table, its type as printed, 1 when it raises what the party
        /// owes or is owed and -1 when it lowers it, its amount, and what of it is still open. A
        /// raise prints as a debit when debitSign is 1 (a debtor), as a credit when it is -1.
        /// </summary>
        private protected ArapStatement(UserSession userSession, string partyTable, string partyColumn, int debitSign, params string[][] sources)
        {
            store = userSession.DBSetting.Store;
            this.partyTable = partyTable;
            this.partyColumn = partyColumn;
            this.debitSign = debitSign;
            this.sources = sources;
        }

        /// <summary>
        /// Every party, or the one the filter names, with its documents up to ToDate: those before
        /// FromDate brought forward as one line, then the period's with the running balance (or,
        /// for open items only, what is still open of each); and what is open by whole months from
        /// the document's month to ToDate's (Aging6 and older), TotalOverDue being all but the
        /// current month.
        /// </summary>
        public void Inquire(TCriteria criteria)
        {
            DateTime from = criteria.FromDate.Date, to = criteria.ToDate.Date;
            string code = criteria.Parties == null || string.IsNullOrWhiteSpace(criteria.Parties.Code) ? null : criteria.Parties.Code;
            DataTable documents = store.Query(string.Join(" UNION ALL ", sources.Select(source => "SELECT [" + partyColumn + "] AS Party, DocDate, DocNo, '" + source[1]
                + "' AS DocTypeString, Description, " + source[2] + " * IFNULL(" + source[3] + ", 0) AS Amount, " + source[2] + " * IFNULL(" + source[4] + ", 0) AS OpenAmount FROM ["
                + source[0] + "] WHERE IFNULL(Cancelled, 'F') <> 'T' AND DocDate < ?" + (code == null ? "" : " AND [" + partyColumn + "] = ?"))) + " ORDER BY DocDate, DocNo",
                sources.SelectMany(source => code == null ? new object[] { to.AddDays(1) } : new object[] { to.AddDays(1), code }).ToArray());
            DataTable parties = store.Query("SELECT AccNo, CompanyName FROM [" + partyTable + "]" + (code == null ? "" : " WHERE AccNo = ?") + " ORDER BY AccNo", code == null ? null : new object[] { code });
            result = EmptyResult();
            DataTable master = result.Tables["Master"], detail = result.Tables["Detail"], aging = result.Tables[2];
            foreach (DataRow party in parties.Rows)
            {
                string accNo = Convert.ToString(party["AccNo"]);
                List<DataRow> own = documents.Rows.Cast<DataRow>().Where(row => string.Equals(Convert.ToString(row["Party"]), accNo, StringComparison.OrdinalIgnoreCase)).ToList();
                List<DataRow> open = own.Where(row => Convert.ToDecimal(row["OpenAmount"]) != 0).ToList();
                List<DataRow> period = own.Where(row => Convert.ToDateTime(row["DocDate"]).Date >= from).ToList();
                decimal broughtForward = own.Except(period).Sum(row => Convert.ToDecimal(row["Amount"]));
                var lines = criteria.OpenItemOnly
                    ? open.Select(row => Line(row, "OpenAmount")).ToList()
                    : period.Select(row => Line(row, "Amount")).ToList();
                if (!criteria.OpenItemOnly && broughtForward != 0) lines.Insert(0, new object[] { from, "", "Balance B/F", "", broughtForward });
                decimal balance = lines.Sum(line => (decimal)line[4]);
                if (criteria.ZeroBalanceMethod == StatementZeroBalanceOption.Exclude && balance == 0) continue;
                if (criteria.ZeroBalanceMethod == StatementZeroBalanceOption.IncludeWithActiveTransactionOnly && balance == 0 && period.Count == 0) continue;

                master.Rows.Add(accNo, party["CompanyName"], balance);
                decimal running = 0;
                foreach (object[] line in lines)
                {
                    decimal amount = (decimal)line[4];
                    running += amount;
                    detail.Rows.Add(accNo, line[0], line[1], line[2], line[3], Math.Max(debitSign * amount, 0), Math.Max(-debitSign * amount, 0), running);
                }
                var buckets = new decimal[7];
                foreach (DataRow row in open)
                {
                    DateTime docDate = Convert.ToDateTime(row["DocDate"]);
                    buckets[Math.Min(6, Math.Max(0, (to.Year - docDate.Year) * 12 + to.Month - docDate.Month))] += Convert.ToDecimal(row["OpenAmount"]);
                }
                aging.Rows.Add(new object[] { accNo }.Concat(buckets.Cast<object>()).Concat(new object[] { buckets.Skip(1).Sum(), buckets.Sum() }).ToArray());
            }
        }

        private DataSet EmptyResult()
        {
            var empty = new DataSet();
            DataTable master = empty.Tables.Add("Master");
            master.Columns.Add("AccNo");
            master.Columns.Add("CompanyName");
            master.Columns.Add("Balance", typeof(decimal));
            DataTable detail = empty.Tables.Add("Detail");
            detail.Columns.Add(partyColumn);
            detail.Columns.Add("DocDate", typeof(DateTime));
            foreach (string column in new[] { "DocNo", "DocTypeString", "Description" }) detail.Columns.Add(column);
            foreach (string column in new[] { "Debit", "Credit", "Balance" }) detail.Columns.Add(column, typeof(decimal));
            DataTable aging = empty.Tables.Add(partyTable + "AgingMaster");
            aging.Columns.Add("AccNo");
            foreach (string column in Enumerable.Range(0, 7).Select(months => "Aging" + months).Concat(new[] { "TotalOverDue", "Balance" })) aging.Columns.Add(column, typeof(decimal));
            return empty;
        }

        /// <summary>
        /// The statement of the last inquiry.
        /// </summary>
        public DataSet GetReportDataSource()
        {
            if (result == null) throw new InvalidOperationException("Inquire the statement before reading it.");
            return result;
        }

        private static object[] Line(DataRow row, string amountColumn)
        {
            return new object[] { Convert.ToDateTime(row["DocDate"]), row["DocNo"], row["DocTypeString"], row["Description"], Convert.ToDecimal(row[amountColumn]) };
        }
    }
}

namespace TelroNex.ARAP.DebtorStatement
{
    public class DebtorStatementCriteria : StatementCriteria
    {
        public DebtorStatementCriteria()
        {
            DebtorFilter = new StatementPartyFilter();
        }

        public DebtorStatementStringID StatementType { get; set; }
        public StatementPartyFilter DebtorFilter { get; set; }
        internal override bool OpenItemOnly { get { return StatementType == DebtorStatementStringID.OpenItemOnly; } }
        internal override StatementPartyFilter Parties { get { return DebtorFilter; } }
    }

    /// <summary>
    /// Invoices, debit notes and refunds raise what a debtor owes; credit notes, payments and
    /// contras lower it.
    /// </summary>
    public class DebtorStatement : ArapStatement<DebtorStatementCriteria>
    {
        private DebtorStatement(UserSession userSession) : base(userSession, "Debtor", "DebtorCode", 1,
            new[] { "ARInvoice", "Invoice", "1", "NetTotal", "Outstanding" },
            new[] { "ARDN", "Debit Note", "1", "NetTotal", "Outstanding" },
            new[] { "ARCN", "Credit Note", "-1", "NetTotal", "Outstanding" },
            new[] { "ARPayment", "Payment", "-1", "PaymentAmt", "PaymentAmt - IFNULL(KnockOffAmt, 0) - IFNULL(RefundAmt, 0)" },
            new[] { "ARRefund", "Refund", "1", "PaymentAmt", "PaymentAmt - IFNULL(KnockOffAmt, 0)" },
            new[] { "ARAPContra", "Contra", "-1", "NetTotal", "NetTotal - IFNULL(ARKnockOffAmt, 0)" })
        {
        }

        public static DebtorStatement Create(UserSession userSession)
        {
            return new DebtorStatement(userSession);
        }
    }
}

namespace TelroNex.ARAP.CreditorStatement
{
    public class CreditorStatementCriteria : StatementCriteria
    {
        public CreditorStatementCriteria()
        {
            CreditorFilter = new StatementPartyFilter();
        }

        public CreditorStatementStringID StatementType { get; set; }
        public StatementPartyFilter CreditorFilter { get; set; }
        internal override bool OpenItemOnly { get { return StatementType == CreditorStatementStringID.OpenItemOnly; } }
        internal override StatementPartyFilter Parties { get { return CreditorFilter; } }
    }

    /// <summary>
    /// Invoices, debit notes and refunds raise what a creditor is owed; credit notes, payments and
    /// contras lower it.
    /// </summary>
    public class CreditorStatement : ArapStatement<CreditorStatementCriteria>
    {
        private CreditorStatement(UserSession userSession) : base(userSession, "Creditor", "CreditorCode", -1,
            new[] { "APInvoice", "Invoice", "1", "NetTotal", "Outstanding" },
            new[] { "APDN", "Debit Note", "1", "NetTotal", "Outstanding" },
            new[] { "APCN", "Credit Note", "-1", "NetTotal", "Outstanding" },
            new[] { "APPayment", "Payment", "-1", "PaymentAmt", "PaymentAmt - IFNULL(KnockOffAmt, 0) - IFNULL(RefundAmt, 0)" },
            new[] { "APRefund", "Refund", "1", "PaymentAmt", "PaymentAmt - IFNULL(KnockOffAmt, 0)" },
            new[] { "ARAPContra", "Contra", "-1", "NetTotal", "NetTotal - IFNULL(APKnockOffAmt, 0)" })
        {
        }

        public static CreditorStatement Create(UserSession userSession)
        {
            return new CreditorStatement(userSession);
        }
    }
}
