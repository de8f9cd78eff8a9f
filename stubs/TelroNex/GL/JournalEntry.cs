// Stand-in for the accounting product's TelroNex.GL.JournalEntry.JournalEntryCommand: journal
// entries (JE-) in the JE table with their debit and credit lines in JEDTL. The lines of the
// entries that are not void are the GL lines that account balances sum (the GLDTL view).
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.GL.JournalEntry
{
    public class JournalEntryCommand : GLDocumentCommand<JournalEntryDocument>
    {
        private JournalEntryCommand(UserSession userSession, DBSetting dbSetting) : base(userSession, dbSetting, "JE", "Journal entry")
        {
        }

        public static JournalEntryCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new JournalEntryCommand(userSession, dbSetting);
        }

        public JournalEntryDocument AddNew(bool loadDefault)
        {
            return NewDocument();
        }

        private protected override JournalEntryDocument Document(DataTable master)
        {
            return new JournalEntryDocument(Store, UserId, master, Lines("JEDTL", master));
        }
    }

    public class JournalEntryDocument : GLDocument<JournalEntryDetail>
    {
        internal JournalEntryDocument(StandInStore store, string userId, DataTable master, DataTable detail) : base(store, userId, "JE", master, detail)
        {
        }

        public string JournalType { get { return Text("JournalType"); } set { Set("JournalType", value); } }
        public string Ref { get { return Text("Ref"); } set { Set("Ref", value); } }
        public bool PostGLAndTaxTrans { get { return Flag("PostGLAndTaxTrans"); } set { Set("PostGLAndTaxTrans", value); } }
        public decimal TotalDR { get { return Number("TotalDR"); } }
        public decimal TotalCR { get { return Number("TotalCR"); } }

        public override void RecalculateNetTotal()
        {
            Set("TotalDR", Sum(Detail, "DR"));
            Set("TotalCR", Sum(Detail, "CR"));
        }

        /// <summary>
        /// A journal entry needs lines whose debits equal their credits.
        /// </summary>
        public override bool Validate()
        {
            return Detail.Rows.Count > 0 && Sum(Detail, "DR") == Sum(Detail, "CR");
        }

        private protected override JournalEntryDetail Line(DataRow row)
        {
            return new JournalEntryDetail(row);
        }
    }

    public class JournalEntryDetail : GLAccountLine
    {
        internal JournalEntryDetail(DataRow row) : base(row)
        {
        }

        public decimal TaxableAmt { get { return Number("TaxableAmt"); } set { Set("TaxableAmt", value); } }
        public decimal DR { get { return Number("DR"); } set { Set("DR", value); } }
        public decimal CR { get { return Number("CR"); } set { Set("CR", value); } }
    }
}
