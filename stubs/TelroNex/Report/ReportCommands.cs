// Stand-in for the accounting product's AR/AP document report commands,
// TelroNex.ARAP.<X>.<X>ReportCommand, and TelroNex.GL.JournalEntry.JournalEntryReportCommand: each
// names its header and line table (see DocumentReportCommand); and for
// TelroNex.GL.CashBook.CashBookReportCommand, which prints a cash book entry as a payment voucher or
// an official receipt.
using System;
using TelroNex.Authentication;
using TelroNex.Report;

namespace TelroNex.ARAP.ARPayment
{
    public class ARPaymentReportCommand : DocumentReportCommand
    {
        private ARPaymentReportCommand(UserSession userSession) : base(userSession, "ARPayment", "ARPaymentDTL")
        {
        }

        public static ARPaymentReportCommand Create(UserSession userSession)
        {
            return new ARPaymentReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.APPayment
{
    public class APPaymentReportCommand : DocumentReportCommand
    {
        private APPaymentReportCommand(UserSession userSession) : base(userSession, "APPayment", "APPaymentDTL")
        {
        }

        public static APPaymentReportCommand Create(UserSession userSession)
        {
            return new APPaymentReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.ARDeposit
{
    public class ARDepositReportCommand : DocumentReportCommand
    {
        private ARDepositReportCommand(UserSession userSession) : base(userSession, "ARDeposit", "ARDepositDTL")
        {
        }

        public static ARDepositReportCommand Create(UserSession userSession)
        {
            return new ARDepositReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.APDeposit
{
    public class APDepositReportCommand : DocumentReportCommand
    {
        private APDepositReportCommand(UserSession userSession) : base(userSession, "APDeposit", "APDepositDTL")
        {
        }

        public static APDepositReportCommand Create(UserSession userSession)
        {
            return new APDepositReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.ARInvoice
{
    public class ARInvoiceReportCommand : DocumentReportCommand
    {
        private ARInvoiceReportCommand(UserSession userSession) : base(userSession, "ARInvoice", "ARInvoiceDTL")
        {
        }

        public static ARInvoiceReportCommand Create(UserSession userSession)
        {
            return new ARInvoiceReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.APInvoice
{
    public class APInvoiceReportCommand : DocumentReportCommand
    {
        private APInvoiceReportCommand(UserSession userSession) : base(userSession, "APInvoice", "APInvoiceDTL")
        {
        }

        public static APInvoiceReportCommand Create(UserSession userSession)
        {
            return new APInvoiceReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.ARRefund
{
    public class ARRefundReportCommand : DocumentReportCommand
    {
        private ARRefundReportCommand(UserSession userSession) : base(userSession, "ARRefund", "ARRefundDTL")
        {
        }

        public static ARRefundReportCommand Create(UserSession userSession)
        {
            return new ARRefundReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.APRefund
{
    public class APRefundReportCommand : DocumentReportCommand
    {
        private APRefundReportCommand(UserSession userSession) : base(userSession, "APRefund", "APRefundDTL")
        {
        }

        public static APRefundReportCommand Create(UserSession userSession)
        {
            return new APRefundReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.ARCN
{
    public class ARCreditNoteReportCommand : DocumentReportCommand
    {
        private ARCreditNoteReportCommand(UserSession userSession) : base(userSession, "ARCN", "ARCNDTL")
        {
        }

        public static ARCreditNoteReportCommand Create(UserSession userSession)
        {
            return new ARCreditNoteReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.APCN
{
    public class APCreditNoteReportCommand : DocumentReportCommand
    {
        private APCreditNoteReportCommand(UserSession userSession) : base(userSession, "APCN", "APCNDTL")
        {
        }

        public static APCreditNoteReportCommand Create(UserSession userSession)
        {
            return new APCreditNoteReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.ARDN
{
    public class ARDebitNoteReportCommand : DocumentReportCommand
    {
        private ARDebitNoteReportCommand(UserSession userSession) : base(userSession, "ARDN", "ARDNDTL")
        {
        }

        public static ARDebitNoteReportCommand Create(UserSession userSession)
        {
            return new ARDebitNoteReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.APDN
{
    public class APDebitNoteReportCommand : DocumentReportCommand
    {
        private APDebitNoteReportCommand(UserSession userSession) : base(userSession, "APDN", "APDNDTL")
        {
        }

        public static APDebitNoteReportCommand Create(UserSession userSession)
        {
            return new APDebitNoteReportCommand(userSession);
        }
    }
}

namespace TelroNex.ARAP.Contra
{
    public class ARAPContraReportCommand : DocumentReportCommand
    {
        private ARAPContraReportCommand(UserSession userSession) : base(userSession, "ARAPContra", "ARAPContraDTL")
        {
        }

        public static ARAPContraReportCommand Create(UserSession userSession)
        {
            return new ARAPContraReportCommand(userSession);
        }
    }
}

namespace TelroNex.GL.JournalEntry
{
    public class JournalEntryReportCommand : DocumentReportCommand
    {
        private JournalEntryReportCommand(UserSession userSession) : base(userSession, "JE", "JEDTL")
        {
        }

        public static JournalEntryReportCommand Create(UserSession userSession)
        {
            return new JournalEntryReportCommand(userSession);
        }
    }
}

namespace TelroNex.GL.CashBook
{
    /// <summary>
    /// The options of a voucher print; the stand-in prints every voucher the same plain way.
    /// </summary>
    public class CashBookReportCriteria
    {
    }

    public class CashBookReportCommand : DocumentReport
    {
        private CashBookReportCommand(UserSession userSession) : base(userSession, "CashBook", "CashBookDTL", "CashBookPaymentDTL")
        {
        }

        public static CashBookReportCommand Create(UserSession userSession, CashBookReportCriteria criteria)
        {
            return new CashBookReportCommand(userSession);
        }

        /// <summary>
        /// A cash payment prints under the payment voucher layouts, a cash receipt under the official
        /// receipt ones; an entry of the other type is refused.
        /// </summary>
        public void ExportByReportName(CashBookType cashBookType, string docNo, string outPath, ExportFormat format, string reportName)
        {
            var data = Data(new[] { DocKeyOf(docNo) });
            if (Convert.ToString(data.Tables["Master"].Rows[0]["CashBookType"]) != cashBookType.ToString())
                throw new ArgumentException("Cash book entry " + docNo + " is not a " + cashBookType + ".");
            ReportTool.Export(Store, data, cashBookType == CashBookType.CashReceipt ? "Official Receipt" : "Payment Voucher", reportName, "", "", outPath);
        }
    }
}
