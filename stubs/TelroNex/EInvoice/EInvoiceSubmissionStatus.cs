// Stand-in for the accounting product's e-invoice submission status inquiry
// (TelroNex.EInvoice.EInvoiceSubmissionStatus.EInvoiceSubmissionStatus and its criteria): the
// documents submitted to MyInvois, in the EInvoiceSubmission table. The connector never submits,
// so a book has none unless they are put there.
using System;
using System.Collections.Generic;
using System.Data;
using TelroNex.Data;

namespace TelroNex.EInvoice.EInvoiceSubmissionStatus
{
    public class EInvoiceSubmissionStatusCriteria
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string DocType { get; set; }
        public string Status { get; set; }
    }

    public class EInvoiceSubmissionStatus
    {
        private readonly DBSetting dbSetting;

        private EInvoiceSubmissionStatus(DBSetting dbSetting)
        {
            this.dbSetting = dbSetting;
        }

        public static EInvoiceSubmissionStatus Create(DBSetting dbSetting)
        {
            return new EInvoiceSubmissionStatus(dbSetting);
        }

        public DataTable ResultTable { get; private set; }

        /// <summary>
        /// The submissions of documents dated in the range, of the document type and status when
        /// they are given.
        /// </summary>
        public void BasicSearch(EInvoiceSubmissionStatusCriteria criteria)
        {
            var where = new List<string> { "DocDate >= ?", "DocDate < ?" };
            var args = new List<object> { criteria.FromDate.Date, criteria.ToDate.Date.AddDays(1) };
            if (!string.IsNullOrEmpty(criteria.DocType)) { where.Add("DocType = ?"); args.Add(criteria.DocType); }
            if (!string.IsNullOrEmpty(criteria.Status)) { where.Add("Status = ?"); args.Add(criteria.Status); }
            ResultTable = dbSetting.Store.Query("SELECT DocType, DocKey, DocNo, DocDate, Status, Uuid, SubmissionDate, ValidationLink, Error FROM EInvoiceSubmission WHERE "
                + string.Join(" AND ", where) + " ORDER BY DocDate, DocNo", args.ToArray());
            ResultTable.TableName = "EInvoiceSubmissionStatus";
        }
    }
}
