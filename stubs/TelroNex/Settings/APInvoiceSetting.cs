// Stand-in for the accounting product's TelroNex.Settings.APInvoiceSetting: the journal types
// AP invoices take, kept in the one row of the APInvoiceSetting table.
using System.Data;
using TelroNex.Data;

namespace TelroNex.Settings
{
    public class APInvoiceSetting : StandInRecord
    {
        private APInvoiceSetting(DataTable table) : base(table)
        {
        }

        /// <summary>
        /// A book without the row gets blank settings.
        /// </summary>
        public static APInvoiceSetting GetOrCreate(DBSetting dbSetting)
        {
            return new APInvoiceSetting(dbSetting.Store.Query("SELECT * FROM APInvoiceSetting LIMIT 1", null));
        }

        public string DefaultAPInvoiceJournalType { get { return Text("DefaultAPInvoiceJournalType"); } }
        public string LastSavedAPInvoiceJournalType { get { return Text("LastSavedAPInvoiceJournalType"); } }
    }
}
