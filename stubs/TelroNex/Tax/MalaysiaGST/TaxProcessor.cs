// Stand-in for the accounting product's GST and SST processors
// (TelroNex.Tax.MalaysiaGST.GSTProcessor.GSTProcessorCommand, ...SSTProcessor.SSTProcessorCommand):
// the taxable periods of the tax returns, in the GSTProcessor and SSTProcessor tables. The
// connector only reads them; it never processes a return.
using System;
using System.Data;
using TelroNex.Authentication;
using TelroNex.Data;

namespace TelroNex.Tax.MalaysiaGST
{
    public abstract class TaxProcessorCommand
    {
        private readonly StandInStore store;
        private readonly string table;

        private protected TaxProcessorCommand(DBSetting dbSetting, string table)
        {
            store = dbSetting.Store;
            this.table = table;
        }

        private protected DataTable LoadTable()
        {
            DataTable processors = store.Query("SELECT * FROM [" + table + "] ORDER BY FromDate, ProcessorKey", null);
            processors.TableName = table;
            return processors;
        }

        private protected TaxProcessor View(long processorKey)
        {
            DataTable processor = store.Rows(table, "ProcessorKey", processorKey);
            return processor.Rows.Count == 0 ? null : new TaxProcessor(processor);
        }
    }

    public class TaxProcessor : StandInRecord
    {
        internal TaxProcessor(DataTable table) : base(table)
        {
        }

        public long ProcessorKey { get { return (long)Number("ProcessorKey"); } }
        public DateTime FromDate { get { return Date("FromDate"); } }
        public DateTime ToDate { get { return Date("ToDate"); } }
        public string Description { get { return Text("Description"); } }
        public decimal TaxableAmount { get { return Number("TaxableAmount"); } }
        public decimal TaxAmount { get { return Number("TaxAmount"); } }
        public string Status { get { return Text("Status"); } }
    }
}

namespace TelroNex.Tax.MalaysiaGST.GSTProcessor
{
    public class GSTProcessorCommand : TaxProcessorCommand
    {
        private GSTProcessorCommand(DBSetting dbSetting) : base(dbSetting, "GSTProcessor")
        {
        }

        public static GSTProcessorCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new GSTProcessorCommand(dbSetting);
        }

        public DataTable LoadGSTProcessorTable()
        {
            return LoadTable();
        }

        public TaxProcessor ViewGSTProcessor(long processorKey)
        {
            return View(processorKey);
        }
    }
}

namespace TelroNex.Tax.MalaysiaGST.SSTProcessor
{
    public class SSTProcessorCommand : TaxProcessorCommand
    {
        private SSTProcessorCommand(DBSetting dbSetting) : base(dbSetting, "SSTProcessor")
        {
        }

        public static SSTProcessorCommand Create(UserSession userSession, DBSetting dbSetting)
        {
            return new SSTProcessorCommand(dbSetting);
        }

        public DataTable LoadSSTProcessorTable()
        {
            return LoadTable();
        }

        public TaxProcessor ViewSSTProcessor(long processorKey)
        {
            return View(processorKey);
        }
    }
}
