/*
 * Turns loosely written document names into fixed report specs for PDF export. Each spec carries a
 * report type name, a document-type label, an ordered list of fallback report names and, for AR/AP
 * and stock documents, a few flags. Each factory first normalizes the name and then compares it
 * against fixed aliases with exact string equality. Unknown names are handled differently by each
 * factory: GLCashBookPdfSpec.TryFor returns false, ArapDocumentPdfSpec.For and ForStock throw,
 * ForJournalEntry returns null, and the sales and purchase factories fall back to a default spec.
 * PosDateRange and StatementReportData only carry values; nothing here reads or validates them.
 */
using System;
using System.Data;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Immutable value type. Every field is readonly and is set only by the constructor, so a
    /// default(PosDateRange) has DateTime.MinValue dates, false flags and null strings.
    /// </summary>
    private struct PosDateRange
    {
        /// <summary>
        /// Lower bound of the range. This struct does not check it against ToDate, so an inverted
        /// range passes through unchanged.
        /// </summary>
        public readonly DateTime FromDate;
        public readonly DateTime ToDate;
        /// <summary>
        /// Flag kept next to the business-day fields below; this struct stores it without acting on
        /// it.
        /// </summary>
        public readonly bool BusinessDateMode;
        public readonly string BusinessDate;
        /// <summary>
        /// The business-day times are kept as strings, so nothing here parses or checks their
        /// format.
        /// </summary>
        public readonly string BusinessDayStartTime;
        public readonly string BusinessDayEndTime;
        /// <summary>
        /// Stored exactly as passed; no code here combines it with the end time.
        /// </summary>
        public readonly bool BusinessDayEndNextDay;

        /// <summary>
        /// Copies each argument into the field of the same name, one to one, with no checks, so
        /// null strings are stored as null.
        /// </summary>
        public PosDateRange(
            DateTime fromDate,
            DateTime toDate,
            bool businessDateMode,
            string businessDate,
            string businessDayStartTime,
            string businessDayEndTime,
            bool businessDayEndNextDay)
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
    /// Mutable holder with public fields and no constructor logic. Any field a caller does not set
    /// stays null, or DateTime.MinValue for the dates and false for IsDebtor.
    /// </summary>
    private sealed class StatementReportData
    {
        /// <summary>
        /// Holds a reference to the DataSet passed in. Whoever fills this field decides what the
        /// DataSet contains.
        /// </summary>
        public DataSet DataSet;
        public DateTime FromDate;
        public DateTime ToDate;
        public string PartyCode;
        public string StatementType;
        /// <summary>
        /// Kept as a free-form string; nothing here limits it to a set of values.
        /// </summary>
        public string ZeroBalanceMethod;
        public bool IsDebtor;
        public string Document;
        /// <summary>
        /// Typed as object, so a consumer has to cast it to whatever type the producer stored.
        /// </summary>
        public object ReportDataSource;
    }

    /// <summary>
    /// Describes how a cash-book entry maps to a payment-voucher or official-receipt PDF. Instances
    /// are built only by TryFor, which fills every field.
    /// </summary>
    private sealed class GLCashBookPdfSpec
    {
        /// <summary>
        /// Canonical name set by TryFor, either "payment-voucher" or "official-receipt", whatever
        /// alias the caller used.
        /// </summary>
        public string Document;
        public string CashBookTypeName;
        public string ReportTypeOptionName;
        public string VoucherTypeName;
        public string ReportDocumentType;
        /// <summary>
        /// A new array is created on each TryFor call, so a caller that changes one spec's list
        /// does not affect later specs.
        /// </summary>
        public string[] FallbackReportNames;

        /// <summary>
        /// Follows the Try pattern: it returns true with a filled spec, or false with spec set to
        /// null, and never throws. Example: document "Cash Book" and docNo " pv-0012 " normalize to
        /// "cash-book" and "PV-0012", the PV- prefix rewrites the name to "payment-voucher", and a
        /// payment-voucher spec comes back. Null document with docNo "JV-1" stays "", matches
        /// nothing, and returns false.
        /// </summary>
        public static bool TryFor(string document, string docNo, out GLCashBookPdfSpec spec)
        {
            // Trims before replacing so surrounding whitespace does not turn into leading or
            // trailing hyphens. Only underscores and spaces become hyphens, so "Cash_Book" and
            // "cash book" both give "cash-book", while a tab or double space inside the name still
            // breaks matching ("a  b" becomes "a--b").
            string normalized = (document ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
            // Only the start of the number is checked below, so a null or blank docNo yields "",
            // which matches neither prefix.
            string numberPrefix = (docNo ?? "").Trim().ToUpperInvariant();
            // Prefix inference happens only for a blank or generic cash-book name. An explicit
            // name wins over the number, so "receipt" with docNo "PV-1" still gives an official
            // receipt.
            if (string.IsNullOrWhiteSpace(normalized)
                || normalized == "cash-book"
                || normalized == "cashbook"
                || normalized == "cash-book-entry")
            {
                // PV- is tested before OR-. A number with neither prefix leaves the generic name
                // as it is, so it falls through both blocks below and TryFor returns false.
                if (numberPrefix.StartsWith("PV-", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = "payment-voucher";
                }
                else if (numberPrefix.StartsWith("OR-", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = "official-receipt";
                }
            }

            // Aliases for the payment side. The same string "payment-voucher" also maps to the AP
            // payment spec in ArapDocumentPdfSpec.For, so the result depends on which factory the
            // caller uses.
            if (normalized == "payment-voucher"
                || normalized == "payment"
                || normalized == "cash-payment"
                || normalized == "pv")
            {
                // The fallback list keeps the order written here, Tax variants after plain PV
                // layouts and the two cheque layouts last.
                spec = new GLCashBookPdfSpec
                {
                    Document = "payment-voucher",
                    CashBookTypeName = "CashPayment",
                    ReportTypeOptionName = "PaymentVoucher",
                    VoucherTypeName = "PaymentVoucher",
                    ReportDocumentType = "Payment Voucher",
                    FallbackReportNames = new string[]
                    {
                        "PV - Half Page",
                        "PV - Letter",
                        "PV - Vertical (Letter)",
                        "PV - Half Page (Compact)",
                        "PV - Half Page (2 columns)",
                        "Tax PV - Half Page",
                        "Tax PV - Letter",
                        "Tax PV - Vertical (Letter)",
                        "Single Cheque - General",
                        "Multiple Cheques - General"
                    }
                };
                return true;
            }

            // Aliases for the receipt side, checked only after the payment aliases fail to match.
            if (normalized == "official-receipt"
                || normalized == "receipt"
                || normalized == "cash-receipt"
                || normalized == "or")
            {
                spec = new GLCashBookPdfSpec
                {
                    Document = "official-receipt",
                    CashBookTypeName = "CashReceipt",
                    ReportTypeOptionName = "OfficialReceipt",
                    VoucherTypeName = "OfficialReceipt",
                    ReportDocumentType = "Official Receipt",
                    FallbackReportNames = new string[]
                    {
                        "OR - Half Page",
                        "OR - Letter",
                        "OR - Vertical (Letter)",
                        "OR - Half Page (Compact)",
                        "Tax OR - Half Page",
                        "Tax OR - Letter",
                        "Tax OR - Vertical (Letter)"
                    }
                };
                return true;
            }

            // Sets the out parameter to null on failure, as the language requires before
            // returning, so callers should use the bool result, not the spec, to tell success from
            // failure.
            spec = null;
            return false;
        }
    }

    /// <summary>
    /// Spec for AR/AP, journal and stock documents. The three public factories share Normalize and
    /// three private builders, and each builder fixes the flag combination: Listing sets
    /// UseListingDataSource; DocumentStyle leaves every flag false; Stock sets
    /// ResolveDocKeyByCommand and CreateWithDbSetting and uses an empty TableName.
    /// </summary>
    private sealed class ArapDocumentPdfSpec
    {
        public string Document;
        /// <summary>
        /// Short table code passed through the builders. It is "" rather than null for every stock
        /// spec.
        /// </summary>
        public string TableName;
        /// <summary>
        /// Fully qualified report command type name, stored as text. Nothing here loads or checks
        /// it.
        /// </summary>
        public string ReportTypeName;
        public string ReportDocumentType;
        public string[] FallbackReportNames;
        /// <summary>
        /// True only for specs built through Listing (payments, deposits, invoices, refunds).
        /// </summary>
        public bool UseListingDataSource;
        /// <summary>
        /// True only for specs built through Stock. Every other builder leaves it at its default
        /// false.
        /// </summary>
        public bool ResolveDocKeyByCommand;
        /// <summary>
        /// Set together with ResolveDocKeyByCommand, so the two are true only for stock specs.
        /// </summary>
        public bool CreateWithDbSetting;

        /// <summary>
        /// Normalizes the name and walks the alias groups in order, returning the first match. A
        /// null, empty or unknown name normalizes to a key no group lists, so it ends in the
        /// exception at the bottom rather than in a null result.
        /// </summary>
        public static ArapDocumentPdfSpec For(string document)
        {
            string key = Normalize(document);
            // "receive-payment" is listed here as an AR payment alias; it differs from the stock
            // "receive" alias in ForStock, which needs an exact match.
            if (key == "ar-payment" || key == "ar-receive-payment" || key == "receive-payment")
            {
                return Listing(
                    "ar-payment",
                    "ARPayment",
                    "TelroNex.ARAP.ARPayment.ARPaymentReportCommand",
                    "AR Payment Listing",
                    new string[]
                    {
                        "AR Payment Listing",
                        "AR Payment Listing with KnockOff Detail",
                        "AR Payment Audit Trail Listing",
                        "AR Receive Payment Multi-Currency Audit Trail Listing"
                    });
            }

            // "payment-voucher" means an AP payment here, unlike in GLCashBookPdfSpec.TryFor,
            // where it means a cash-book payment.
            if (key == "ap-payment" || key == "payment-voucher")
            {
                return Listing(
                    "ap-payment",
                    "APPayment",
                    "TelroNex.ARAP.APPayment.APPaymentReportCommand",
                    "AP Payment Listing",
                    new string[]
                    {
                        "AP Payment Listing",
                        "AP Payment Listing with KnockOff Detail",
                        "AP Payment Audit Trail Listing",
                        "AP Payment Multi-Currency Audit Trail Listing"
                    });
            }

            if (key == "ar-deposit")
            {
                return Listing(
                    "ar-deposit",
                    "ARDeposit",
                    "TelroNex.ARAP.ARDeposit.ARDepositReportCommand",
                    "AR Deposit Listing",
                    new string[] { "AR Deposit Listing", "AR Deposit Audit Trail Listing", "AR Deposit Multi-Currency Audit Trail Listing" });
            }

            if (key == "ap-deposit")
            {
                return Listing(
                    "ap-deposit",
                    "APDeposit",
                    "TelroNex.ARAP.APDeposit.APDepositReportCommand",
                    "AP Deposit Listing",
                    new string[] { "AP Deposit Listing", "AP Deposit Audit Trail Listing", "AP Deposit Multi-Currency Audit Trail Listing" });
            }

            if (key == "ar-invoice")
            {
                return Listing(
                    "ar-invoice",
                    "ARInvoice",
                    "TelroNex.ARAP.ARInvoice.ARInvoiceReportCommand",
                    "AR Invoice Listing",
                    new string[]
                    {
                        "AR Invoice Listing",
                        "AR Invoice Audit Trail Listing",
                        "AR Invoice Multi-Currency Audit Trail Listing",
                        "AR Invoice Listing by Payment Type"
                    });
            }

            if (key == "ap-invoice")
            {
                return Listing(
                    "ap-invoice",
                    "APInvoice",
                    "TelroNex.ARAP.APInvoice.APInvoiceReportCommand",
                    "AP Invoice Listing",
                    new string[]
                    {
                        "AP Invoice Listing",
                        "AP Invoice Listing (Supplier Invoice No.)",
                        "AP Invoice Audit Trail Listing",
                        "AP Invoice Audit Trail Listing (Supplier Invoice No.)",
                        "AP Invoice Multi-Currency Audit Trail Listing"
                    });
            }

            if (key == "ar-refund")
            {
                return Listing(
                    "ar-refund",
                    "ARRefund",
                    "TelroNex.ARAP.ARRefund.ARRefundReportCommand",
                    "AR Refund Listing",
                    new string[] { "AR Refund Listing", "AR Refund Audit Trail Listing", "AR Refund Multi-Currency Audit Trail Listing" });
            }

            if (key == "ap-refund")
            {
                return Listing(
                    "ap-refund",
                    "APRefund",
                    "TelroNex.ARAP.APRefund.APRefundReportCommand",
                    "AP Refund Listing",
                    new string[] { "AP Refund Listing", "AP Refund Audit Trail Listing", "AP Refund Multi-Currency Audit Trail Listing" });
            }

            // The unprefixed "credit-note" and "cn" resolve to the AR side. An AP credit note
            // needs the "ap-" prefix, and the same holds for debit notes below.
            if (key == "ar-credit-note" || key == "ar-cn" || key == "credit-note" || key == "cn")
            {
                return DocumentStyle(
                    "ar-credit-note",
                    "ARCN",
                    "TelroNex.ARAP.ARCN.ARCreditNoteReportCommand",
                    "AR Credit Note Document",
                    new string[] { "AR Credit Note", "Tax AR Credit Note", "SST AR Credit Note", "AR Credit Note (Malaysia e-Invoice)", "Tax AR Credit Note (Malaysia e-Invoice)", "Tax AR Credit Note with Multi-Currency" });
            }

            if (key == "ap-credit-note" || key == "ap-cn")
            {
                return DocumentStyle(
                    "ap-credit-note",
                    "APCN",
                    "TelroNex.ARAP.APCN.APCreditNoteReportCommand",
                    "AP Credit Note Document",
                    new string[] { "AP Credit Note", "Tax AP Credit Note", "Tax AP Credit Note with Multi-Currency" });
            }

            if (key == "ar-debit-note" || key == "ar-dn" || key == "debit-note" || key == "dn")
            {
                return DocumentStyle(
                    "ar-debit-note",
                    "ARDN",
                    "TelroNex.ARAP.ARDN.ARDebitNoteReportCommand",
                    "AR Debit Note Document",
                    new string[] { "AR Debit Note", "Tax AR Debit Note", "SST AR Debit Note", "Tax AR Debit Note with Multi-Currency" });
            }

            if (key == "ap-debit-note" || key == "ap-dn")
            {
                return DocumentStyle(
                    "ap-debit-note",
                    "APDN",
                    "TelroNex.ARAP.APDN.APDebitNoteReportCommand",
                    "AP Debit Note Document",
                    new string[] { "AP Debit Note", "Tax AP Debit Note", "Tax AP Debit Note with Multi-Currency" });
            }

            // Three spellings for contra, including "ar-ap-contra", which normalizes differently
            // from "arap-contra" because only underscores and spaces become hyphens.
            if (key == "arap-contra" || key == "contra" || key == "ar-ap-contra")
            {
                return DocumentStyle(
                    "arap-contra",
                    "ARAPContra",
                    "TelroNex.ARAP.Contra.ARAPContraReportCommand",
                    "ARAP Contra Document",
                    new string[] { "AR & AP Contra Note" });
            }

            // The message includes the raw input, not the normalized key, so the text the caller
            // sent shows up as it was.
            throw new InvalidOperationException("Unsupported AR/AP document for TelroNex PDF export: " + document);
        }

        /// <summary>
        /// Handles only journal-entry aliases and returns null for anything else, including null or
        /// empty input, unlike For and ForStock, which throw. Callers must check for null.
        /// </summary>
        public static ArapDocumentPdfSpec ForJournalEntry(string document)
        {
            string key = Normalize(document);
            if (key == "journal-entry" || key == "journal" || key == "journal-voucher" || key == "jv")
            {
                // Built with DocumentStyle, so all three flags stay false and the table code is
                // "JE".
                return DocumentStyle(
                    "journal-entry",
                    "JE",
                    "TelroNex.GL.JournalEntry.JournalEntryReportCommand",
                    "Journal Entry Document",
                    new string[] { "Journal Voucher (Half)", "Journal Voucher (Letter)", "Tax Journal Voucher (Letter)" });
            }

            return null;
        }

        /// <summary>
        /// Each match goes through the Stock builder, so every spec returned has an empty TableName
        /// and the two command flags set. The assembly, assembly-order and disassembly entries
        /// point at Manufacturing report types, while the others point at Stock ones.
        /// </summary>
        public static ArapDocumentPdfSpec ForStock(string document)
        {
            string key = Normalize(document);
            if (key == "stock-adjustment" || key == "adjustment" || key == "sa")
            {
                return Stock(
                    "stock-adjustment",
                    "TelroNex.Stock.StockAdjustment.StockAdjustmentCommand",
                    "Stock Adjustment Document",
                    new string[] { "Stock Adjustment", "Stock Adjustment With Location" });
            }

            // Accepts both "stock-receive" and "stock-received". The fallback layout name is
            // spelled "Stock Received".
            if (key == "stock-receive" || key == "stock-received" || key == "receive" || key == "sr")
            {
                return Stock(
                    "stock-receive",
                    "TelroNex.Stock.StockReceive.StockReceiveCommand",
                    "Stock Receive Document",
                    new string[] { "Stock Received" });
            }

            if (key == "stock-issue" || key == "issue" || key == "si")
            {
                return Stock(
                    "stock-issue",
                    "TelroNex.Stock.StockIssue.StockIssueCommand",
                    "Stock Issue Document",
                    new string[] { "Stock Issue" });
            }

            if (key == "stock-transfer" || key == "transfer" || key == "st")
            {
                return Stock(
                    "stock-transfer",
                    "TelroNex.Stock.StockTransfer.StockTransferCommand",
                    "Stock Transfer Document",
                    new string[] { "Stock Transfer" });
            }

            // There is no short two-letter alias here, unlike adjustment, receive, issue and
            // transfer.
            if (key == "stock-take" || key == "take")
            {
                return Stock(
                    "stock-take",
                    "TelroNex.Stock.StockTake.StockTakeCommand",
                    "Stock Take Document",
                    new string[] { "Stock Take", "Stock Take With Location" });
            }

            // "writeoff" without a hyphen is listed on its own, since normalization does not
            // insert hyphens.
            if (key == "stock-write-off" || key == "write-off" || key == "writeoff")
            {
                return Stock(
                    "stock-write-off",
                    "TelroNex.Stock.StockWriteOff.StockWriteOffCommand",
                    "Stock Write Off Document",
                    new string[] { "Stock Write Off" });
            }

            if (key == "stock-uom-conversion" || key == "uom-conversion")
            {
                return Stock(
                    "stock-uom-conversion",
                    "TelroNex.Stock.StockUOMConversion.StockUOMConversionCommand",
                    "Stock UOM Conversion Document",
                    new string[] { "Stock UOM Conversion" });
            }

            if (key == "stock-update-cost" || key == "update-cost")
            {
                return Stock(
                    "stock-update-cost",
                    "TelroNex.Stock.StockUpdateCost.StockUpdateCostCommand",
                    "Stock Update Cost Document",
                    new string[] { "Stock Update Cost" });
            }

            if (key == "stock-assembly" || key == "assembly")
            {
                return Stock(
                    "stock-assembly",
                    "TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand",
                    "Stock Assembly Document",
                    new string[] { "Stock Assembly" });
            }

            if (key == "stock-assembly-order" || key == "assembly-order")
            {
                return Stock(
                    "stock-assembly-order",
                    "TelroNex.Manufacturing.StockAssemblyOrder.StockAssemblyOrderCommand",
                    "Stock Assembly Order Document",
                    new string[] { "Stock Assembly Order" });
            }

            if (key == "stock-disassembly" || key == "disassembly")
            {
                return Stock(
                    "stock-disassembly",
                    "TelroNex.Manufacturing.StockDisassembly.StockDisassemblyCommand",
                    "Stock Disassembly Document",
                    new string[] { "Stock Disassembly" });
            }

            // Unknown stock names, including blank input, end here with the raw input in the
            // message.
            throw new InvalidOperationException("Unsupported stock document for TelroNex PDF export: " + document);
        }

        /// <summary>
        /// Builds a listing-style spec. ResolveDocKeyByCommand and CreateWithDbSetting are not
        /// assigned, so they stay false.
        /// </summary>
        private static ArapDocumentPdfSpec Listing(string document, string tableName, string reportTypeName, string reportDocumentType, string[] fallbackReportNames)
        {
            return new ArapDocumentPdfSpec
            {
                Document = document,
                TableName = tableName,
                ReportTypeName = reportTypeName,
                ReportDocumentType = reportDocumentType,
                FallbackReportNames = fallbackReportNames,
                UseListingDataSource = true
            };
        }

        /// <summary>
        /// Builds a stock spec with TableName "" rather than null, so code reading it can call
        /// string methods on it without a null check.
        /// </summary>
        private static ArapDocumentPdfSpec Stock(string document, string reportTypeName, string reportDocumentType, string[] fallbackReportNames)
        {
            return new ArapDocumentPdfSpec
            {
                Document = document,
                TableName = "",
                ReportTypeName = reportTypeName,
                ReportDocumentType = reportDocumentType,
                FallbackReportNames = fallbackReportNames,
                UseListingDataSource = false,
                ResolveDocKeyByCommand = true,
                CreateWithDbSetting = true
            };
        }

        /// <summary>
        /// Same as Listing except that UseListingDataSource is false; the two command flags also
        /// keep their default false.
        /// </summary>
        private static ArapDocumentPdfSpec DocumentStyle(string document, string tableName, string reportTypeName, string reportDocumentType, string[] fallbackReportNames)
        {
            return new ArapDocumentPdfSpec
            {
                Document = document,
                TableName = tableName,
                ReportTypeName = reportTypeName,
                ReportDocumentType = reportDocumentType,
                FallbackReportNames = fallbackReportNames,
                UseListingDataSource = false
            };
        }

        /// <summary>
        /// Same steps as the inline normalization in GLCashBookPdfSpec.TryFor; keep the two in step
        /// or the same input will match in one factory and not the other. Example: " AR_Credit Note
        /// " becomes "ar-credit-note".
        /// </summary>
        private static string Normalize(string document)
        {
            return (document ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        }
    }

    /// <summary>
    /// Spec for sales and purchase documents, with no table code or flags. Neither factory throws
    /// for an unknown name; each returns a default spec instead.
    /// </summary>
    private sealed class TelroNexDocumentReportSpec
    {
        public string Document;
        public string ReportTypeName;
        public string ReportDocumentType;
        public string[] FallbackReportNames;

        /// <summary>
        /// Compares the key from NormalizeSalesDocument against seven exact keys in turn. Any other
        /// key, whatever that normalizer returns for unrecognized input, gets the
        /// advanced-quotation spec at the end.
        /// </summary>
        public static TelroNexDocumentReportSpec ForSales(string document)
        {
            // The comparisons below use exact string equality, so the normalizer has to produce
            // these lowercase hyphenated forms for a match.
            string key = NormalizeSalesDocument(document);
            if (key == "invoice")
            {
                // Document is set to the normalized key rather than a literal, so for matched
                // branches it equals the compared value.
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Sales.Invoice.InvoiceListingReport",
                    ReportDocumentType = "Invoice Document",
                    FallbackReportNames = new string[]
                    {
                        "Full Tax Invoice (Malaysia e-Invoice)",
                        "Invoice (Malaysia e-Invoice)",
                        "SST Invoice (Malaysia e-Invoice)",
                        "Invoice",
                        "Full Tax Invoice",
                        "SST Invoice",
                        "Simplified Tax Invoice - Half Page (Exclusive Tax)",
                        "Simplified Tax Invoice - Half Page (Inclusive Tax)",
                        "Tax Invoice (Singapore)",
                        "Invoice - For Preprinted Form",
                        "Invoice - Half Page",
                        "Invoice With Aging"
                    }
                };
            }

            if (key == "sales-order")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderListingReport",
                    ReportDocumentType = "Sales Order Document",
                    FallbackReportNames = new string[]
                    {
                        "Sales Order",
                        "Sales Order - For Preprinted Form",
                        "Tax Sales Order",
                        "Tax Sales Order - For Preprinted Form",
                        "Tax Sales Order with Multi-Currency",
                        "SST Sales Order",
                        "SST Sales Order - For Preprinted Form"
                    }
                };
            }

            if (key == "delivery-order")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderListingReport",
                    ReportDocumentType = "Delivery Order Document",
                    FallbackReportNames = new string[]
                    {
                        "Delivery Order",
                        "Delivery Order - Half Page",
                        "Delivery Order - For Preprinted Form",
                        "Tax Delivery Order",
                        "Tax Delivery Order with Price",
                        "Tax Delivery Order - Half Page",
                        "Tax Delivery Order - Half Page with Price",
                        "Tax Delivery Order - For Preprinted Form",
                        "Tax Delivery Order - For Preprinted Form with Price",
                        "SST Delivery Order",
                        "SST Delivery Order - Half Page",
                        "SST Delivery Order - For Preprinted Form"
                    }
                };
            }

            if (key == "cash-sale")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Sales.CashSale.CashSaleListingReport",
                    ReportDocumentType = "Cash Sale Document",
                    FallbackReportNames = new string[]
                    {
                        "Cash Sale (Malaysia e-Invoice)",
                        "SST Cash Sale (Malaysia e-Invoice)",
                        "Tax Cash Sale (Malaysia e-Invoice)",
                        "Cash Sale",
                        "Cash Sale - Half Page",
                        "Cash Sale - For Preprinted Form",
                        "Cash Sale - Receipt Printer Size",
                        "Tax Cash Sale (Tax Invoice)",
                        "Tax Cash Sale - Half Page (Tax Invoice)",
                        "Tax Cash Sale - For Preprinted Form (Tax Invoice)",
                        "SST Cash Sale",
                        "SST Cash Sale - Half Page",
                        "SST Cash Sale - For Preprinted Form"
                    }
                };
            }

            if (key == "quotation")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Sales.Quotation.QuotationListingReport",
                    ReportDocumentType = "Quotation Document",
                    FallbackReportNames = new string[]
                    {
                        "Quotation",
                        "Quotation - For Preprinted Form",
                        "Tax Quotation",
                        "Tax Quotation - For Preprinted Form",
                        "Tax Quotation with Multi-Currency",
                        "SST Quotation",
                        "SST Quotation - For Preprinted Form"
                    }
                };
            }

            // The key is "sales-credit-note", which is separate from the "credit-note" alias that
            // ArapDocumentPdfSpec.For sends to AR credit notes.
            if (key == "sales-credit-note")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Sales.CreditNote.CreditNoteListingReport",
                    ReportDocumentType = "Credit Note Document",
                    FallbackReportNames = new string[]
                    {
                        "Credit Note (Malaysia e-Invoice)",
                        "Tax Credit Note",
                        "Tax Credit Note (Malaysia e-Invoice)",
                        "Tax Credit Note with Multi-Currency",
                        "SST Credit Note",
                        "SST Credit Note (Malaysia e-Invoice)",
                        "Credit Note - Half Page",
                        "Tax Credit Note - Half Page",
                        "Credit Note - For Preprinted Form",
                        "Tax Credit Note - For Preprinted Form",
                        "SST Credit Note - For Preprinted Form"
                    }
                };
            }

            if (key == "sales-debit-note")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Sales.DebitNote.DebitNoteListingReport",
                    ReportDocumentType = "Debit Note Document",
                    FallbackReportNames = new string[]
                    {
                        "Debit Note (Malaysia e-Invoice)",
                        "Tax Debit Note",
                        "Tax Debit Note (Malaysia e-Invoice)",
                        "Tax Debit Note with Multi-Currency",
                        "SST Debit Note",
                        "SST Debit Note (Malaysia e-Invoice)",
                        "Debit Note - Half Page",
                        "Tax Debit Note - Half Page",
                        "Debit Note - For Preprinted Form",
                        "Tax Debit Note - For Preprinted Form",
                        "SST Debit Note - For Preprinted Form"
                    }
                };
            }

            // Catch-all branch: Document keeps the unmatched key, so it can hold a value other
            // than an advanced-quotation name while the report type and fallbacks are those of an
            // advanced quotation.
            return new TelroNexDocumentReportSpec
            {
                Document = key,
                ReportTypeName = "TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationListingReport",
                ReportDocumentType = "Advanced Quotation Document",
                FallbackReportNames = new string[]
                {
                    "Advanced Quotation",
                    "Advanced Quotation - For Preprinted Form",
                    "Tax Advanced Quotation",
                    "Tax Advanced Quotation - For Preprinted Form",
                    "Tax Advanced Quotation with Multi-Currency",
                    "SST Advanced Quotation",
                    "SST Advanced Quotation - For Preprinted Form"
                }
            };
        }

        /// <summary>
        /// Works like ForSales: four exact keys from NormalizePurchaseDocument are checked, and
        /// everything else falls back to the purchase-invoice spec.
        /// </summary>
        public static TelroNexDocumentReportSpec ForPurchase(string document)
        {
            string key = NormalizePurchaseDocument(document);
            // Each matched branch returns a new spec with a new fallback array, so changes a
            // caller makes do not carry over to other calls.
            if (key == "purchase-order")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderListingReport",
                    ReportDocumentType = "Purchase Order Document",
                    FallbackReportNames = new string[]
                    {
                        "Purchase Order",
                        "Purchase Order - For Preprinted Form",
                        "Tax Purchase Order",
                        "Tax Purchase Order - For Preprinted Form",
                        "Tax Purchase Order with Multi-Currency",
                        "SST Purchase Order",
                        "SST Purchase Order - For Preprinted Form"
                    }
                };
            }

            if (key == "goods-received-note")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteListingReport",
                    ReportDocumentType = "Goods Received Note Document",
                    FallbackReportNames = new string[]
                    {
                        "Goods Received Note",
                        "Goods Received Note - For Preprinted Form",
                        "Tax Goods Received Note",
                        "Tax Goods Received Note - For Preprinted Form",
                        "Tax Goods Received Note with Multi-Currency",
                        "SST Goods Received Note",
                        "SST Goods Received Note - For Preprinted Form"
                    }
                };
            }

            if (key == "purchase-return")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Purchase.PurchaseReturn.PurchaseReturnListingReport",
                    ReportDocumentType = "Purchase Return Document",
                    FallbackReportNames = new string[]
                    {
                        "Purchase Return",
                        "Tax Purchase Return",
                        "Tax Purchase Return with Multi-Currency",
                        "SST Purchase Return",
                        "Purchase Return - For Preprinted Form",
                        "Tax Purchase Return - For Preprinted Form",
                        "SST Purchase Return - For Preprinted Form"
                    }
                };
            }

            if (key == "cash-purchase")
            {
                return new TelroNexDocumentReportSpec
                {
                    Document = key,
                    ReportTypeName = "TelroNex.Invoicing.Purchase.CashPurchase.CashPurchaseListingReport",
                    ReportDocumentType = "Cash Purchase Document",
                    FallbackReportNames = new string[]
                    {
                        "Cash Purchase",
                        "Tax Cash Purchase",
                        "Tax Cash Purchase with Multi-Currency",
                        "SST Cash Purchase",
                        "Cash Purchase - For Preprinted Form",
                        "Tax Cash Purchase - For Preprinted Form",
                        "SST Cash Purchase - For Preprinted Form"
                    }
                };
            }

            // Default for any unmatched key. Document keeps that key, while the report type and
            // fallbacks are those of a purchase invoice, including "Self-Billed Invoice".
            return new TelroNexDocumentReportSpec
            {
                Document = key,
                ReportTypeName = "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceListingReport",
                ReportDocumentType = "Purchase Invoice Document",
                FallbackReportNames = new string[]
                {
                    "Purchase Invoice",
                    "Self-Billed Invoice",
                    "Tax Purchase Invoice",
                    "Tax Purchase Invoice with Multi-Currency",
                    "SST Purchase Invoice",
                    "Purchase Invoice - For Preprinted Form",
                    "Tax Purchase Invoice - For Preprinted Form",
                    "SST Purchase Invoice - For Preprinted Form"
                }
            };
        }
    }
}
