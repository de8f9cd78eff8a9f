// Stand-in for the accounting product's TelroNex.Settings.JournalEntrySetting: the journal
// types journal entries take, kept in the one row of the JournalEntrySetting table.
using System.Data;
using TelroNex.Data;

namespace TelroNex.Settings
{
    public class JournalEntrySetting : StandInRecord
    {
        private JournalEntrySetting(DataTable table) : base(table)
        {
        }

        /// <summary>
        /// A book without the row gets blank settings.
        /// </summary>
        public static JournalEntrySetting GetOrCreate(DBSetting dbSetting)
        {
            return new JournalEntrySetting(dbSetting.Store.Query("SELECT * FROM JournalEntrySetting LIMIT 1", null));
        }

        public string DefaultJournalEntryJournalType { get { return Text("DefaultJournalEntryJournalType"); } }
        public string LastSavedJournalEntryJournalType { get { return Text("LastSavedJournalEntryJournalType"); } }
    }
}
