// Stand-in helper for the accounting product's documents: a header row in <master table> and its
// lines in <detail table>, joined by DocKey, each line keyed by DtlKey. Saving gives a new
// document its DocKey and, when it has none, the next DocNo of its prefix.
using System;
using System.Data;
using System.Linq;

namespace TelroNex.Data
{
    public abstract class StandInDocument : StandInRecord
    {
        private long nextTemporaryKey = -1;

        private protected StandInDocument(StandInStore store, string docNoPrefix, DataTable master, DataTable detail) : base(master)
        {
            Store = store;
            DocNoPrefix = docNoPrefix;
            Detail = detail;
            UDF = new StandInUdf(Row);
        }

        internal StandInStore Store { get; private set; }
        internal string DocNoPrefix { get; private set; }
        internal DataTable Detail { get; private set; }
        public StandInUdf UDF { get; private set; }

        public long DocKey { get { return (long)Number("DocKey"); } }
        public string DocNo { get { return Text("DocNo"); } set { Set("DocNo", value); } }
        public DateTime DocDate { get { return Date("DocDate"); } set { Set("DocDate", value); } }
        public string Description { get { return Text("Description"); } set { Set("Description", value); } }
        public bool Cancelled { get { return Flag("Cancelled"); } }
        public bool IsNew { get { return Row.IsNull("DocKey"); } }

        /// <summary>
        /// A new line of this document; its DtlKey stays negative until the document is saved.
        /// </summary>
        protected DataRow NewDetailRow()
        {
            return NewLineRow(Detail);
        }

        /// <summary>
        /// A new row of one of the document's line tables, such as its payment rows.
        /// </summary>
        protected DataRow NewLineRow(DataTable lines)
        {
            DataRow line = lines.NewRow();
            line["DtlKey"] = nextTemporaryKey--;
            line["Seq"] = lines.Rows.Count + 1;
            lines.Rows.Add(line);
            return line;
        }

        protected DataRow DetailRow(long dtlKey)
        {
            return Detail.Rows.Cast<DataRow>().FirstOrDefault(line => line.RowState != DataRowState.Deleted && Convert.ToInt64(line["DtlKey"]) == dtlKey);
        }

        public void ClearDetails()
        {
            Detail.Rows.Clear();
        }

        /// <summary>
        /// The line with that DtlKey; a key the document does not have is refused.
        /// </summary>
        protected DataRow RequiredDetailRow(long dtlKey)
        {
            DataRow line = DetailRow(dtlKey);
            if (line == null) throw new ArgumentException("Document line was not found: " + dtlKey);
            return line;
        }

        public void DeleteDetail(long dtlKey)
        {
            Detail.Rows.Remove(RequiredDetailRow(dtlKey));
        }

        /// <summary>
        /// Removes the line at that 0-based position.
        /// </summary>
        public void DeleteDetail(int index)
        {
            Detail.Rows.RemoveAt(index);
        }

        /// <summary>
        /// Writes the header and replaces the stored lines with the document's lines.
        /// </summary>
        public virtual void Save()
        {
            if (Cancelled) throw new InvalidOperationException("Not allowed to save void document " + DocNo + ".");
            if (IsNew) Set("DocKey", Store.NextKey(Row.Table.TableName, "DocKey"));
            if (string.IsNullOrWhiteSpace(DocNo)) DocNo = Store.NextDocNo(Row.Table.TableName, DocNoPrefix);
            if (Row.IsNull("DocDate")) DocDate = DateTime.Today;
            Set("LastModified", DateTime.Now);
            Store.Save(Row.Table);
            SaveLines(Detail);
        }

        /// <summary>
        /// Replaces the stored rows of one line table with the document's; new rows get their DtlKey.
        /// </summary>
        protected void SaveLines(DataTable lines)
        {
            long nextKey = Store.NextKey(lines.TableName, "DtlKey");
            foreach (DataRow line in lines.Rows)
            {
                line["DocKey"] = DocKey;
                if (Convert.ToInt64(line["DtlKey"]) <= 0) line["DtlKey"] = nextKey++;
            }
            Store.Execute("DELETE FROM [" + lines.TableName + "] WHERE DocKey = ?", DocKey);
            Store.Save(lines);
        }
    }
}
