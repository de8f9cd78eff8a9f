/*
 * Turns loosely written document names into report specifications for PDF export, and defines
 * small data holders for date ranges and statement reports. Each factory cleans the incoming name,
 * matches it against a fixed set of aliases, and returns a spec with a canonical document name, a
 * report type name, a document type label and a list of fallback report names. Unmatched names are
 * handled differently per factory: a false return, an exception, a null result or a default spec.
 * No state is shared between calls, and every call builds a new spec with its own arrays, so
 * callers may change the result freely.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Xml.Serialization;
using Microsoft.Win32;

sealed partial class TelroNexSdkClient
{
    sealed partial class OntologyTargetCapability
    {
        /// <summary>
        /// Copies the five flags straight through with no checks, so any combination is accepted,
        /// including DocumentRequired true while Document is false.
        /// </summary>
        public OntologyTargetCapability(bool transactional, bool entity, bool item, bool document, bool documentRequired)
        {
            Transactional = transactional;
            Entity = entity;
            Item = item;
            Document = document;
            DocumentRequired = documentRequired;
        }
    }

    /// <summary>
    /// An immutable value type: every field is readonly and set only in the constructor. A default
    /// instance has DateTime.MinValue for both dates, false flags and null strings, so readers
    /// should not assume the strings are present.
    /// </summary>
    struct PosDateRange
    {
        public readonly DateTime FromDate;
        public readonly DateTime ToDate;
        /// <summary>
        /// When false, the business-day strings below may be ignored by readers; this type does not
        /// check them against FromDate and ToDate.
        /// </summary>
        public readonly bool BusinessDateMode;
        public readonly string BusinessDate;
        public readonly string BusinessDayStartTime;
        public readonly string BusinessDayEndTime;
        /// <summary>
        /// Marks a business day whose end time falls on the next calendar day, so an end time
        /// earlier than the start time can still be a valid range.
        /// </summary>
        public readonly bool BusinessDayEndNextDay;

        /// <summary>
        /// Stores arguments as given, with no parsing of the time strings and no check that
        /// FromDate is at or before ToDate.
        /// </summary>
        public PosDateRange(DateTime fromDate, DateTime toDate, bool businessDateMode, string businessDate, string businessDayStartTime, string businessDayEndTime, bool businessDayEndNextDay)
        {
            FromDate = fromDate;
            ToDate = toDate;
            BusinessDateMode = businessDateMode;
            BusinessDate = businessDate;
            BusinessDayStartTime = businessDayStartTime;
            BusinessDayEndTime = businessDayEndTime;
            BusinessDayEndNextDay = businessDayEndNextDay;
        }
    }

    /// <summary>
    /// A mutable carrier with public fields and no constructor. Each field starts as null, false or
    /// DateTime.MinValue until the caller fills it in.
    /// </summary>
    sealed class StatementReportData
    {
        public DataSet DataSet;
        public DateTime FromDate;
        public DateTime ToDate;
        public string PartyCode;
        public string StatementType;
        public string ZeroBalanceMethod;
        public bool IsDebtor;
        public string Document;
        /// <summary>
        /// Typed as object, so this class puts no limit on what report source can be attached.
        /// </summary>
        public object ReportDataSource;
    }

    /// <summary>
    /// Describes how to print a cash book entry as either a payment voucher or an official receipt.
    /// It is only built through TryFor, which fills every field.
    /// </summary>
    sealed class GLCashBookPdfSpec
    {
        public string Document;
        public string CashBookTypeName;
        public string ReportTypeOptionName;
        public string VoucherTypeName;
        public string ReportDocumentType;
        /// <summary>
        /// Candidate report names for this document kind. Payment vouchers list ten entries,
        /// including cheque layouts, and official receipts list seven.
        /// </summary>
        public string[] FallbackReportNames;

        /// <summary>
        /// Returns true with a filled spec for payment-voucher or official-receipt aliases.
        /// Otherwise it returns false with spec set to null, and never throws. The document number
        /// is used only when the name is blank or a generic cash book name.
        /// </summary>
        public static bool TryFor(string document, string docNo, out GLCashBookPdfSpec spec)
        {
            // Null becomes empty, then the name is trimmed, lower-cased, and underscores and
            // spaces become hyphens. For example, " Cash_Book " becomes "cash-book" and "Payment
            // Voucher" becomes "payment-voucher".
            string normalized = (document ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
            string prefix = (docNo ?? "").Trim().ToUpperInvariant();
            // Null, empty and whitespace names all reach this branch, because normalization turns
            // them into an empty string. The kind is then inferred from the document number.
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "cash-book" || normalized == "cashbook" || normalized == "cash-book-entry")
            {
                // The prefix was already upper-cased, so "pv-0012" matches here and selects
                // payment-voucher. A number with neither prefix leaves the generic name unchanged,
                // and the method later returns false.
                if (prefix.StartsWith("PV-", StringComparison.OrdinalIgnoreCase)) normalized = "payment-voucher";
                else if (prefix.StartsWith("OR-", StringComparison.OrdinalIgnoreCase)) normalized = "official-receipt";
            }
            // These aliases map to the payment voucher spec here. ArapDocumentPdfSpec.For maps the
            // same "payment-voucher" string to the AP payment listing instead, so the factory
            // chosen decides the result.
            if (normalized == "payment-voucher" || normalized == "payment" || normalized == "cash-payment" || normalized == "pv")
            {
                spec = new GLCashBookPdfSpec {
                    Document = "payment-voucher",
                    CashBookTypeName = "CashPayment",
                    ReportTypeOptionName = "PaymentVoucher",
                    VoucherTypeName = "PaymentVoucher",
                    ReportDocumentType = "Payment Voucher",
                    FallbackReportNames = new[] { "PV - Half Page", "PV - Letter", "PV - Vertical (Letter)", "PV - Half Page (Compact)", "PV - Half Page (2 columns)", "Tax PV - Half Page", "Tax PV - Letter", "Tax PV - Vertical (Letter)", "Single Cheque - General", "Multiple Cheques - General" }
                };
                return true;
            }
            // Short aliases such as "or" only match after normalization, so "OR" and " or " are
            // both accepted.
            if (normalized == "official-receipt" || normalized == "receipt" || normalized == "cash-receipt" || normalized == "or")
            {
                spec = new GLCashBookPdfSpec {
                    Document = "official-receipt",
                    CashBookTypeName = "CashReceipt",
                    ReportTypeOptionName = "OfficialReceipt",
                    VoucherTypeName = "OfficialReceipt",
                    ReportDocumentType = "Official Receipt",
                    FallbackReportNames = new[] { "OR - Half Page", "OR - Letter", "OR - Vertical (Letter)", "OR - Half Page (Compact)", "Tax OR - Half Page", "Tax OR - Letter", "Tax OR - Vertical (Letter)" }
                };
                return true;
            }
            // Reached for any name that is not a cash book alias. This includes a generic cash
            // book name whose document number has no PV- or OR- prefix.
            spec = null;
            return false;
        }
    }

    /// <summary>
    /// A shared spec shape for AR/AP, journal entry and stock documents. Three private builders set
    /// the flag combinations: Listing, DocumentStyle and Stock. A spec's behaviour is carried by
    /// those flags, not by which public factory returned it.
    /// </summary>
    sealed class ArapDocumentPdfSpec
    {
        public string Document;
        public string TableName;
        public string ReportTypeName;
        public string ReportDocumentType;
        public string[] FallbackReportNames;
        /// <summary>
        /// True only for specs built by Listing, that is the payment, deposit, invoice and refund
        /// kinds.
        /// </summary>
        public bool UseListingDataSource;
        /// <summary>
        /// This flag and CreateWithDbSetting are set only by the Stock builder; every other builder
        /// leaves them false.
        /// </summary>
        public bool ResolveDocKeyByCommand;
        public bool CreateWithDbSetting;

        /// <summary>
        /// Matches normalized aliases in a fixed order and returns the first hit. Unrecognized
        /// input, including null or blank, throws InvalidOperationException with the raw input in
        /// the message rather than returning null.
        /// </summary>
        public static ArapDocumentPdfSpec For(string document)
        {
            string normalized = Normalize(document);
            // Payments, deposits, invoices and refunds go through Listing, which sets the listing
            // data source flag. Notes and contra go through DocumentStyle, which does not.
            if (normalized == "ar-payment" || normalized == "ar-receive-payment" || normalized == "receive-payment")
                return Listing("ar-payment", "ARPayment", "TelroNex.ARAP.ARPayment.ARPaymentReportCommand", "AR Payment Listing", new[] { "AR Payment Listing", "AR Payment Listing with KnockOff Detail", "AR Payment Audit Trail Listing", "AR Receive Payment Multi-Currency Audit Trail Listing" });
            if (normalized == "ap-payment" || normalized == "payment-voucher")
                return Listing("ap-payment", "APPayment", "TelroNex.ARAP.APPayment.APPaymentReportCommand", "AP Payment Listing", new[] { "AP Payment Listing", "AP Payment Listing with KnockOff Detail", "AP Payment Audit Trail Listing", "AP Payment Multi-Currency Audit Trail Listing" });
            if (normalized == "ar-deposit")
                return Listing("ar-deposit", "ARDeposit", "TelroNex.ARAP.ARDeposit.ARDepositReportCommand", "AR Deposit Listing", new[] { "AR Deposit Listing", "AR Deposit Audit Trail Listing", "AR Deposit Multi-Currency Audit Trail Listing" });
            if (normalized == "ap-deposit")
                return Listing("ap-deposit", "APDeposit", "TelroNex.ARAP.APDeposit.APDepositReportCommand", "AP Deposit Listing", new[] { "AP Deposit Listing", "AP Deposit Audit Trail Listing", "AP Deposit Multi-Currency Audit Trail Listing" });
            if (normalized == "ar-invoice")
                return Listing("ar-invoice", "ARInvoice", "TelroNex.ARAP.ARInvoice.ARInvoiceReportCommand", "AR Invoice Listing", new[] { "AR Invoice Listing", "AR Invoice Audit Trail Listing", "AR Invoice Multi-Currency Audit Trail Listing", "AR Invoice Listing by Payment Type" });
            if (normalized == "ap-invoice")
                return Listing("ap-invoice", "APInvoice", "TelroNex.ARAP.APInvoice.APInvoiceReportCommand", "AP Invoice Listing", new[] { "AP Invoice Listing", "AP Invoice Listing (Supplier Invoice No.)", "AP Invoice Audit Trail Listing", "AP Invoice Audit Trail Listing (Supplier Invoice No.)", "AP Invoice Multi-Currency Audit Trail Listing" });
            if (normalized == "ar-refund")
                return Listing("ar-refund", "ARRefund", "TelroNex.ARAP.ARRefund.ARRefundReportCommand", "AR Refund Listing", new[] { "AR Refund Listing", "AR Refund Audit Trail Listing", "AR Refund Multi-Currency Audit Trail Listing" });
            if (normalized == "ap-refund")
                return Listing("ap-refund", "APRefund", "TelroNex.ARAP.APRefund.APRefundReportCommand", "AP Refund Listing", new[] { "AP Refund Listing", "AP Refund Audit Trail Listing", "AP Refund Multi-Currency Audit Trail Listing" });
            // The bare aliases "credit-note" and "cn" resolve to the AR side. AP credit notes are
            // reached only through the explicit "ap-credit-note" or "ap-cn" names. Debit notes
            // below follow the same rule.
            if (normalized == "ar-credit-note" || normalized == "ar-cn" || normalized == "credit-note" || normalized == "cn")
                return DocumentStyle("ar-credit-note", "ARCN", "TelroNex.ARAP.ARCN.ARCreditNoteReportCommand", "AR Credit Note Document", new[] { "AR Credit Note", "Tax AR Credit Note", "SST AR Credit Note", "AR Credit Note (Malaysia e-Invoice)", "Tax AR Credit Note (Malaysia e-Invoice)", "Tax AR Credit Note with Multi-Currency" });
            if (normalized == "ap-credit-note" || normalized == "ap-cn")
                return DocumentStyle("ap-credit-note", "APCN", "TelroNex.ARAP.APCN.APCreditNoteReportCommand", "AP Credit Note Document", new[] { "AP Credit Note", "Tax AP Credit Note", "Tax AP Credit Note with Multi-Currency" });
            if (normalized == "ar-debit-note" || normalized == "ar-dn" || normalized == "debit-note" || normalized == "dn")
                return DocumentStyle("ar-debit-note", "ARDN", "TelroNex.ARAP.ARDN.ARDebitNoteReportCommand", "AR Debit Note Document", new[] { "AR Debit Note", "Tax AR Debit Note", "SST AR Debit Note", "Tax AR Debit Note with Multi-Currency" });
            if (normalized == "ap-debit-note" || normalized == "ap-dn")
                return DocumentStyle("ap-debit-note", "APDN", "TelroNex.ARAP.APDN.APDebitNoteReportCommand", "AP Debit Note Document", new[] { "AP Debit Note", "Tax AP Debit Note", "Tax AP Debit Note with Multi-Currency" });
            // Contra has a single fallback report name, unlike the other kinds, which list
            // several.
            if (normalized == "arap-contra" || normalized == "contra" || normalized == "ar-ap-contra")
                return DocumentStyle("arap-contra", "ARAPContra", "TelroNex.ARAP.Contra.ARAPContraReportCommand", "ARAP Contra Document", new[] { "AR & AP Contra Note" });
            // The message includes the unnormalized input, so a null document appears as an empty
            // suffix.
            throw new InvalidOperationException("Unsupported AR/AP document for TelroNex PDF export: " + document);
        }

        /// <summary>
        /// Recognizes only journal entry aliases. Unlike For and ForStock, it returns null instead
        /// of throwing, so callers can use it as a probe before trying other factories.
        /// </summary>
        public static ArapDocumentPdfSpec ForJournalEntry(string document)
        {
            string normalized = Normalize(document);
            if (normalized == "journal-entry" || normalized == "journal" || normalized == "journal-voucher" || normalized == "jv")
                return DocumentStyle("journal-entry", "JE", "TelroNex.GL.JournalEntry.JournalEntryReportCommand", "Journal Entry Document", new[] { "Journal Voucher (Half)", "Journal Voucher (Letter)", "Tax Journal Voucher (Letter)" });
            // A null result means "not a journal entry", not an error.
            return null;
        }

        /// <summary>
        /// Stock and manufacturing documents all go through the Stock builder. Every spec returned
        /// here has an empty TableName and both Stock-only flags set, and any unmatched name
        /// throws.
        /// </summary>
        public static ArapDocumentPdfSpec ForStock(string document)
        {
            string normalized = Normalize(document);
            // Short aliases are "sa", "sr", "si" and "st". Stock take, write-off, UOM conversion,
            // update cost and the assembly kinds have no two-letter alias.
            if (normalized == "stock-adjustment" || normalized == "adjustment" || normalized == "sa")
                return Stock("stock-adjustment", "TelroNex.Stock.StockAdjustment.StockAdjustmentCommand", "Stock Adjustment Document", new[] { "Stock Adjustment", "Stock Adjustment With Location" });
            if (normalized == "stock-receive" || normalized == "stock-received" || normalized == "receive" || normalized == "sr")
                return Stock("stock-receive", "TelroNex.Stock.StockReceive.StockReceiveCommand", "Stock Receive Document", new[] { "Stock Received" });
            if (normalized == "stock-issue" || normalized == "issue" || normalized == "si")
                return Stock("stock-issue", "TelroNex.Stock.StockIssue.StockIssueCommand", "Stock Issue Document", new[] { "Stock Issue" });
            if (normalized == "stock-transfer" || normalized == "transfer" || normalized == "st")
                return Stock("stock-transfer", "TelroNex.Stock.StockTransfer.StockTransferCommand", "Stock Transfer Document", new[] { "Stock Transfer" });
            if (normalized == "stock-take" || normalized == "take")
                return Stock("stock-take", "TelroNex.Stock.StockTake.StockTakeCommand", "Stock Take Document", new[] { "Stock Take", "Stock Take With Location" });
            if (normalized == "stock-write-off" || normalized == "write-off" || normalized == "writeoff")
                return Stock("stock-write-off", "TelroNex.Stock.StockWriteOff.StockWriteOffCommand", "Stock Write Off Document", new[] { "Stock Write Off" });
            if (normalized == "stock-uom-conversion" || normalized == "uom-conversion")
                return Stock("stock-uom-conversion", "TelroNex.Stock.StockUOMConversion.StockUOMConversionCommand", "Stock UOM Conversion Document", new[] { "Stock UOM Conversion" });
            if (normalized == "stock-update-cost" || normalized == "update-cost")
                return Stock("stock-update-cost", "TelroNex.Stock.StockUpdateCost.StockUpdateCostCommand", "Stock Update Cost Document", new[] { "Stock Update Cost" });
            if (normalized == "stock-assembly" || normalized == "assembly")
                return Stock("stock-assembly", "TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand", "Stock Assembly Document", new[] { "Stock Assembly" });
            if (normalized == "stock-assembly-order" || normalized == "assembly-order")
                return Stock("stock-assembly-order", "TelroNex.Manufacturing.StockAssemblyOrder.StockAssemblyOrderCommand", "Stock Assembly Order Document", new[] { "Stock Assembly Order" });
            if (normalized == "stock-disassembly" || normalized == "disassembly")
                return Stock("stock-disassembly", "TelroNex.Manufacturing.StockDisassembly.StockDisassemblyCommand", "Stock Disassembly Document", new[] { "Stock Disassembly" });
            // Unlike ForJournalEntry, a miss here is treated as a caller error.
            throw new InvalidOperationException("Unsupported stock document for TelroNex PDF export: " + document);
        }

        /// <summary>
        /// TableName here is the short table identifier passed in, such as "ARPayment". The two
        /// Stock-only flags keep their false default.
        /// </summary>
        static ArapDocumentPdfSpec Listing(string document, string tableName, string reportTypeName, string reportDocumentType, string[] fallbackReportNames)
        {
            return new ArapDocumentPdfSpec { Document = document, TableName = tableName, ReportTypeName = reportTypeName, ReportDocumentType = reportDocumentType, FallbackReportNames = fallbackReportNames, UseListingDataSource = true };
        }

        static ArapDocumentPdfSpec Stock(string document, string reportTypeName, string reportDocumentType, string[] fallbackReportNames)
        {
            // TableName is set to an empty string rather than left null, so code that reads it
            // gets a non-null value for stock specs.
            return new ArapDocumentPdfSpec { Document = document, TableName = "", ReportTypeName = reportTypeName, ReportDocumentType = reportDocumentType, FallbackReportNames = fallbackReportNames, UseListingDataSource = false, ResolveDocKeyByCommand = true, CreateWithDbSetting = true };
        }

        /// <summary>
        /// The same as Listing except for UseListingDataSource being false. It is used for notes,
        /// contra and journal entries.
        /// </summary>
        static ArapDocumentPdfSpec DocumentStyle(string document, string tableName, string reportTypeName, string reportDocumentType, string[] fallbackReportNames)
        {
            return new ArapDocumentPdfSpec { Document = document, TableName = tableName, ReportTypeName = reportTypeName, ReportDocumentType = reportDocumentType, FallbackReportNames = fallbackReportNames, UseListingDataSource = false };
        }

        /// <summary>
        /// Uses the same rules as the normalization in GLCashBookPdfSpec.TryFor, so aliases behave
        /// the same in both types. Hyphens already present are kept, and runs of spaces become runs
        /// of hyphens, so "ar  invoice" does not match "ar-invoice".
        /// </summary>
        static string Normalize(string document) { return (document ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-"); }
    }

    sealed partial class TelroNexDocumentReportSpec
    {
        /// <summary>
        /// Holds the normalized input, not a fixed canonical name. For the fallback branches it can
        /// therefore be any string the normalizer produced.
        /// </summary>
        public string Document;
        public string ReportTypeName;
        public string ReportDocumentType;
        public string[] FallbackReportNames;

        /// <summary>
        /// Never fails: a name that matches none of the seven listed kinds, including an unexpected
        /// one, falls through to the advanced quotation spec.
        /// </summary>
        public static TelroNexDocumentReportSpec ForSales(string document)
        {
            // Matching relies entirely on this helper's output, so the aliases it accepts define
            // which inputs reach each branch.
            string normalized = NormalizeSalesDocument(document);
            if (normalized == "invoice")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Sales.Invoice.InvoiceListingReport", ReportDocumentType = "Invoice Document", FallbackReportNames = new[] { "Full Tax Invoice (Malaysia e-Invoice)", "Invoice (Malaysia e-Invoice)", "SST Invoice (Malaysia e-Invoice)", "Invoice", "Full Tax Invoice", "SST Invoice", "Simplified Tax Invoice - Half Page (Exclusive Tax)", "Simplified Tax Invoice - Half Page (Inclusive Tax)", "Tax Invoice (Singapore)", "Invoice - For Preprinted Form", "Invoice - Half Page", "Invoice With Aging" } };
            if (normalized == "sales-order")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderListingReport", ReportDocumentType = "Sales Order Document", FallbackReportNames = new[] { "Sales Order", "Sales Order - For Preprinted Form", "Tax Sales Order", "Tax Sales Order - For Preprinted Form", "Tax Sales Order with Multi-Currency", "SST Sales Order", "SST Sales Order - For Preprinted Form" } };
            if (normalized == "delivery-order")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderListingReport", ReportDocumentType = "Delivery Order Document", FallbackReportNames = new[] { "Delivery Order", "Delivery Order - Half Page", "Delivery Order - For Preprinted Form", "Tax Delivery Order", "Tax Delivery Order with Price", "Tax Delivery Order - Half Page", "Tax Delivery Order - Half Page with Price", "Tax Delivery Order - For Preprinted Form", "Tax Delivery Order - For Preprinted Form with Price", "SST Delivery Order", "SST Delivery Order - Half Page", "SST Delivery Order - For Preprinted Form" } };
            if (normalized == "cash-sale")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Sales.CashSale.CashSaleListingReport", ReportDocumentType = "Cash Sale Document", FallbackReportNames = new[] { "Cash Sale (Malaysia e-Invoice)", "SST Cash Sale (Malaysia e-Invoice)", "Tax Cash Sale (Malaysia e-Invoice)", "Cash Sale", "Cash Sale - Half Page", "Cash Sale - For Preprinted Form", "Cash Sale - Receipt Printer Size", "Tax Cash Sale (Tax Invoice)", "Tax Cash Sale - Half Page (Tax Invoice)", "Tax Cash Sale - For Preprinted Form (Tax Invoice)", "SST Cash Sale", "SST Cash Sale - Half Page", "SST Cash Sale - For Preprinted Form" } };
            if (normalized == "quotation")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Sales.Quotation.QuotationListingReport", ReportDocumentType = "Quotation Document", FallbackReportNames = new[] { "Quotation", "Quotation - For Preprinted Form", "Tax Quotation", "Tax Quotation - For Preprinted Form", "Tax Quotation with Multi-Currency", "SST Quotation", "SST Quotation - For Preprinted Form" } };
            if (normalized == "sales-credit-note")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Sales.CreditNote.CreditNoteListingReport", ReportDocumentType = "Credit Note Document", FallbackReportNames = new[] { "Credit Note (Malaysia e-Invoice)", "Tax Credit Note", "Tax Credit Note (Malaysia e-Invoice)", "Tax Credit Note with Multi-Currency", "SST Credit Note", "SST Credit Note (Malaysia e-Invoice)", "Credit Note - Half Page", "Tax Credit Note - Half Page", "Credit Note - For Preprinted Form", "Tax Credit Note - For Preprinted Form", "SST Credit Note - For Preprinted Form" } };
            if (normalized == "sales-debit-note")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Sales.DebitNote.DebitNoteListingReport", ReportDocumentType = "Debit Note Document", FallbackReportNames = new[] { "Debit Note (Malaysia e-Invoice)", "Tax Debit Note", "Tax Debit Note (Malaysia e-Invoice)", "Tax Debit Note with Multi-Currency", "SST Debit Note", "SST Debit Note (Malaysia e-Invoice)", "Debit Note - Half Page", "Tax Debit Note - Half Page", "Debit Note - For Preprinted Form", "Tax Debit Note - For Preprinted Form", "SST Debit Note - For Preprinted Form" } };
            // This fallback keeps Document set to the unmatched normalized name. A caller that
            // checks Document after an unknown input sees that name, not "advanced-quotation".
            return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationListingReport", ReportDocumentType = "Advanced Quotation Document", FallbackReportNames = new[] { "Advanced Quotation", "Advanced Quotation - For Preprinted Form", "Tax Advanced Quotation", "Tax Advanced Quotation - For Preprinted Form", "Tax Advanced Quotation with Multi-Currency", "SST Advanced Quotation", "SST Advanced Quotation - For Preprinted Form" } };
        }

        /// <summary>
        /// Follows the same pattern as ForSales: four named purchase kinds, with every other
        /// normalized name resolving to the purchase invoice spec.
        /// </summary>
        public static TelroNexDocumentReportSpec ForPurchase(string document)
        {
            string normalized = NormalizePurchaseDocument(document);
            if (normalized == "purchase-order")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderListingReport", ReportDocumentType = "Purchase Order Document", FallbackReportNames = new[] { "Purchase Order", "Purchase Order - For Preprinted Form", "Tax Purchase Order", "Tax Purchase Order - For Preprinted Form", "Tax Purchase Order with Multi-Currency", "SST Purchase Order", "SST Purchase Order - For Preprinted Form" } };
            if (normalized == "goods-received-note")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteListingReport", ReportDocumentType = "Goods Received Note Document", FallbackReportNames = new[] { "Goods Received Note", "Goods Received Note - For Preprinted Form", "Tax Goods Received Note", "Tax Goods Received Note - For Preprinted Form", "Tax Goods Received Note with Multi-Currency", "SST Goods Received Note", "SST Goods Received Note - For Preprinted Form" } };
            if (normalized == "purchase-return")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Purchase.PurchaseReturn.PurchaseReturnListingReport", ReportDocumentType = "Purchase Return Document", FallbackReportNames = new[] { "Purchase Return", "Tax Purchase Return", "Tax Purchase Return with Multi-Currency", "SST Purchase Return", "Purchase Return - For Preprinted Form", "Tax Purchase Return - For Preprinted Form", "SST Purchase Return - For Preprinted Form" } };
            if (normalized == "cash-purchase")
                return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Purchase.CashPurchase.CashPurchaseListingReport", ReportDocumentType = "Cash Purchase Document", FallbackReportNames = new[] { "Cash Purchase", "Tax Cash Purchase", "Tax Cash Purchase with Multi-Currency", "SST Cash Purchase", "Cash Purchase - For Preprinted Form", "Tax Cash Purchase - For Preprinted Form", "SST Cash Purchase - For Preprinted Form" } };
            // The purchase invoice fallback list also includes "Self-Billed Invoice", which
            // appears in no other purchase spec.
            return new TelroNexDocumentReportSpec { Document = normalized, ReportTypeName = "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceListingReport", ReportDocumentType = "Purchase Invoice Document", FallbackReportNames = new[] { "Purchase Invoice", "Self-Billed Invoice", "Tax Purchase Invoice", "Tax Purchase Invoice with Multi-Currency", "SST Purchase Invoice", "Purchase Invoice - For Preprinted Form", "Tax Purchase Invoice - For Preprinted Form", "SST Purchase Invoice - For Preprinted Form" } };
        }
    }
}
