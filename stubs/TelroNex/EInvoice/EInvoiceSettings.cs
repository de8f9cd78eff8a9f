// Stand-in for the accounting product's TelroNex.EInvoice.EInvoiceSettings.EInvoiceSettings: the
// book's e-invoice (MyInvois) settings, kept in the one row of the EInvoiceSetting table.
using System;
using System.Data;
using TelroNex.Data;

namespace TelroNex.EInvoice.EInvoiceSettings
{
    public class EInvoiceSettings
    {
        private readonly DBSetting dbSetting;

        private EInvoiceSettings(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public static EInvoiceSettings Create(DBSetting dbSetting)
        {
            return new EInvoiceSettings(dbSetting);
        }

        /// <summary>
        /// A book without the row gets blank settings, with e-invoicing off.
        /// </summary>
        public EInvoiceSetting LoadEInvoiceSetting()
        {
            DataTable table = dbSetting.Store.Query("SELECT * FROM EInvoiceSetting LIMIT 1", null);
            if (table.Rows.Count == 0) return new EInvoiceSetting();
            DataRow row = table.Rows[0];
            return new EInvoiceSetting
            {
                EnableEInvoice = Convert.ToString(row["EnableEInvoice"]) == "T",
                Environment = Convert.ToString(row["Environment"]),
                TIN = Convert.ToString(row["TIN"]),
                BRN = Convert.ToString(row["BRN"]),
                SSTRegisterNo = Convert.ToString(row["SSTRegisterNo"]),
                MSICCode = Convert.ToString(row["MSICCode"]),
                BusinessActivity = Convert.ToString(row["BusinessActivity"]),
                ConsolidateBuyerTIN = Convert.ToString(row["ConsolidateBuyerTIN"])
            };
        }
    }

    public class EInvoiceSetting
    {
        public bool EnableEInvoice { get; set; }
        public string Environment { get; set; }
        public string TIN { get; set; }
        public string BRN { get; set; }
        public string SSTRegisterNo { get; set; }
        public string MSICCode { get; set; }
        public string BusinessActivity { get; set; }
        public string ConsolidateBuyerTIN { get; set; }
    }
}
