// Stand-in for the accounting product's TelroNex.Settings.ARInvoiceSetting: the journal types
// AR invoices take, kept in the one row of the ARInvoiceSetting table.
using System.Data;
using TelroNex.Data;

namespace TelroNex.Settings
{
    public class ARInvoiceSetting : StandInRecord
    {
        private ARInvoiceSetting(DataTable table) : base(table)
        {
        }

        /// <summary>
        /// A book without the row gets blank settings.
        /// </summary>
        public static ARInvoiceSetting GetOrCreate(DBSetting dbSetting)
        {
            return new ARInvoiceSetting(dbSetting.Store.Query("SELECT * FROM ARInvoiceSetting LIMIT 1", null));
        }

        public string DefaultARInvoiceJournalType { get { return Text("DefaultARInvoiceJournalType"); } }
        public string LastSavedARInvoiceJournalType { get { return Text("LastSavedARInvoiceJournalType"); } }
    }
}
