/*
 * Provides the invoicing operations of the TelroNex client: listing, viewing, validating, creating
 * and updating sales and purchase documents, plus PDF report export and an item-sales-by-customer
 * query. Most public methods pass a result name and a command type name, or an
 * InvoicingDocumentSpec, to shared helpers defined elsewhere in the partial class. Some document
 * types (sales credit and debit notes, purchase returns, cash purchases) run through
 * WithInvoicingProbeBlock in some of their operations. Report export tries candidate report names
 * in order until the export leaves a file at the output path. The item-sales query is built as SQL
 * text from one SELECT per source table pair, joined with UNION ALL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Builds a TelroNex ReportInfo instance by reflection, since the type is only resolved at
    /// runtime through TelroNexAssemblyLoader. The constructor gets the report name, two empty
    /// strings and the doc key as an invariant-culture string, so 1234567 becomes "1234567" on
    /// every culture, with no group separators. Properties are set through SetPropertyIfExists, so
    /// a ReportInfo lacking DocKey, DocType or the print-count names is still returned rather than
    /// failing.
    /// </summary>
    private object CreateReportInfo(string reportName, ArapDocumentPdfSpec spec, long docKey)
    {
        var type = TelroNexAssemblyLoader.RequireType("TelroNex.Report.ReportInfo");
        var reportInfo = Activator.CreateInstance(type, reportName, "", "", docKey.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetPropertyIfExists(reportInfo, "DocKey", docKey);
        SetPropertyIfExists(reportInfo, "DocType", spec.ReportDocumentType);
        SetPropertyIfExists(reportInfo, "UpdatePrintCountTableName", "");
        SetPropertyIfExists(reportInfo, "UpdatePrintCountPrimaryKeyName", "");
        return reportInfo;
    }

    /// <summary>
    /// Tries each candidate report name until one export produces the output file, and returns the
    /// name that worked. Success is judged only by the file existing after the call, not by the
    /// call returning normally. Exceptions from one candidate are caught so the next name is still
    /// tried. If no candidate produces a file, an InvalidOperationException is thrown carrying the
    /// last caught error. That inner error is null when every attempt returned without throwing but
    /// wrote nothing, or when the candidate list was empty.
    /// </summary>
    private string ExportTelroNexReportToolWithFallbackNames(
        MethodInfo export,
        object dataSource,
        object reportOption,
        ArapDocumentPdfSpec spec,
        long docKey,
        string outPath,
        object exportFormat,
        string requestedReportName,
        IEnumerable<string> accountBookReportNames,
        IEnumerable<string> fallbackReportNames)
    {
        // Order is requested name, then account-book names, then fallbacks, with duplicates
        // dropped. For example, requested "A", account-book names ["A", "B", " "] and fallbacks
        // ["B", "C"] give ["A", "B", "C"].
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedReportName)) {
            candidates.Add(requestedReportName);
        }
        foreach (var candidate in accountBookReportNames) {
            if (!string.IsNullOrWhiteSpace(candidate) && !candidates.Contains(candidate)) {
                candidates.Add(candidate);
            }
        }
        // Unlike the account-book names, fallback entries are not checked for blank values, so a
        // blank fallback name is tried as given.
        foreach (var candidate in fallbackReportNames) {
            if (!candidates.Contains(candidate)) {
                candidates.Add(candidate);
            }
        }

        Exception lastError = null;
        foreach (var reportName in candidates) {
            try {
                // The stale file is removed before each attempt. Otherwise a file left by an
                // earlier run or an earlier candidate would make this candidate look successful.
                if (File.Exists(outPath)) {
                    File.Delete(outPath);
                }
                var reportInfo = CreateReportInfo(reportName, spec, docKey);
                // The null target means export is invoked as a static method. The argument order
                // must match its parameter list, and session is instance state shared with the
                // rest of the partial class.
                Invoke(export, null, reportName, dataSource, session, reportOption, reportInfo, outPath, exportFormat);
                if (File.Exists(outPath)) {
                    return reportName;
                }
            } catch (Exception ex) {
                // Only the most recent failure is kept. Messages from earlier candidates are lost
                // once a later candidate also fails.
                lastError = ex;
            }
        }

        // With no caught error the message ends right after "Last error: ", and the inner
        // exception is null.
        throw new InvalidOperationException("Unable to export TelroNex report using known report names. Last error: " + (lastError == null ? "" : lastError.Message), lastError);
    }

    /// <summary>
    /// Same candidate ordering, duplicate removal, delete-then-export loop and final exception as
    /// the document export. The only difference is that each attempt's ReportInfo is built from the
    /// statement data and report type through CreateStatementReportInfo.
    /// </summary>
    private string ExportTelroNexStatementReportWithFallbackNames(
        MethodInfo export,
        object dataSource,
        object reportOption,
        StatementReportData statement,
        string reportType,
        string outPath,
        object exportFormat,
        string requestedReportName,
        IEnumerable<string> accountBookReportNames,
        IEnumerable<string> fallbackReportNames)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedReportName)) {
            candidates.Add(requestedReportName);
        }
        foreach (var candidate in accountBookReportNames) {
            if (!string.IsNullOrWhiteSpace(candidate) && !candidates.Contains(candidate)) {
                candidates.Add(candidate);
            }
        }
        foreach (var candidate in fallbackReportNames) {
            if (!candidates.Contains(candidate)) {
                candidates.Add(candidate);
            }
        }

        Exception lastError = null;
        foreach (var reportName in candidates) {
            try {
                if (File.Exists(outPath)) {
                    File.Delete(outPath);
                }
                var reportInfo = CreateStatementReportInfo(reportName, statement, reportType);
                Invoke(export, null, reportName, dataSource, session, reportOption, reportInfo, outPath, exportFormat);
                if (File.Exists(outPath)) {
                    return reportName;
                }
            } catch (Exception ex) {
                lastError = ex;
            }
        }

        throw new InvalidOperationException("Unable to export TelroNex statement report using known report names. Last error: " + (lastError == null ? "" : lastError.Message), lastError);
    }

    /// <summary>
    /// Statement variant of CreateReportInfo. The fourth constructor argument is the party code,
    /// with null replaced by an empty string, instead of a doc key. CriteriaText records the period
    /// as "yyyy-MM-dd to yyyy-MM-dd", formatted with the invariant culture so the date text does
    /// not change with the machine's regional settings. No DocKey property is set here.
    /// </summary>
    private object CreateStatementReportInfo(string reportName, StatementReportData statement, string reportType)
    {
        var type = TelroNexAssemblyLoader.RequireType("TelroNex.Report.ReportInfo");
        var reportInfo = Activator.CreateInstance(
            type,
            reportName,
            "",
            "",
            statement.PartyCode == null ? "" : statement.PartyCode);
        SetPropertyIfExists(reportInfo, "DocType", reportType);
        SetPropertyIfExists(reportInfo, "CriteriaText", statement.FromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " to " + statement.ToDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        SetPropertyIfExists(reportInfo, "UpdatePrintCountTableName", "");
        SetPropertyIfExists(reportInfo, "UpdatePrintCountPrimaryKeyName", "");
        return reportInfo;
    }

    /// <summary>
    /// Builds the result returned when a PDF print is refused, with ok false and printBlocked true
    /// so callers can tell a block from a normal failure. A null document is stored as an empty
    /// string. Reason and suggestedAction are stored exactly as passed, null included.
    /// </summary>
    private static IDictionary<string, object> ReportPdfBlocked(string type, string document, string reason, string suggestedAction)
    {
        return new Dictionary<string, object> {
            { "ok", false },
            { "printBlocked", true },
            { "type", type },
            { "document", document ?? "" },
            { "reason", reason },
            { "suggestedAction", suggestedAction }
        };
    }

    /// <summary>
    /// Maps the many ways a caller may name a sales document to one canonical key. Input is
    /// trimmed, lower-cased with the invariant culture, and has underscores and spaces turned into
    /// hyphens before matching. For example, " Sales_Invoice " becomes "sales-invoice" and then
    /// "invoice", and "CS" becomes "cash-sale". Null becomes an empty string, which matches
    /// nothing. Any unmatched value throws, and the message quotes the original input, not the
    /// normalized form.
    /// </summary>
    private static string NormalizeSalesDocument(string document)
    {
        var value = (document ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        if (value == "sales-invoice" || value == "invoice") return "invoice";
        if (value == "sales-order" || value == "so") return "sales-order";
        if (value == "delivery-order" || value == "do") return "delivery-order";
        if (value == "cash-sale" || value == "cash-sales" || value == "cs") return "cash-sale";
        if (value == "quotation" || value == "quote" || value == "qt") return "quotation";
        if (value == "advanced-quotation" || value == "advance-quotation" || value == "aq") return "advanced-quotation";
        if (value == "sales-credit-note" || value == "credit-note" || value == "cn") return "sales-credit-note";
        if (value == "sales-debit-note" || value == "debit-note" || value == "dn") return "sales-debit-note";
        throw new InvalidOperationException("Unsupported sales document for TelroNex PDF export: " + document);
    }

    /// <summary>
    /// Same normalization as the sales variant but with purchase aliases. A bare "invoice" here
    /// yields "purchase-invoice", while the sales normalizer yields "invoice", so the meaning of
    /// that alias depends on which method is called. Example: "Goods Receive Note" becomes
    /// "goods-receive-note" and then "goods-received-note".
    /// </summary>
    private static string NormalizePurchaseDocument(string document)
    {
        var value = (document ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        if (value == "purchase-order" || value == "po") return "purchase-order";
        if (value == "goods-received-note" || value == "goods-receive-note" || value == "grn") return "goods-received-note";
        if (value == "purchase-invoice" || value == "invoice" || value == "pi") return "purchase-invoice";
        if (value == "purchase-return" || value == "purchase-returns" || value == "pr") return "purchase-return";
        if (value == "cash-purchase" || value == "cash-purchases" || value == "cp") return "cash-purchase";
        throw new InvalidOperationException("Unsupported purchase document for TelroNex PDF export: " + document);
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a SQL string literal, but adds no
    /// surrounding quotes, unlike SqlLiteral. Null becomes an empty string. Example: O'Neil becomes
    /// O''Neil.
    /// </summary>
    private static string Sql(string value)
    {
        return (value ?? "").Replace("'", "''");
    }

    /// <summary>
    /// Each List method passes a result key and the full TelroNex command type name to the shared
    /// listing helper, forwarding the caller's command unchanged.
    /// </summary>
    public IDictionary<string, object> ListSalesInvoices(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing(
            "salesInvoices",
            "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand",
            command);
    }

    /// <summary>
    /// Totals one item's sales per customer across sales invoices and cash sales. itemCode is
    /// required. Each date bound is read from the first of three alias keys. A missing start date
    /// defaults to 1 January of the current year and a missing end date to today, so an empty
    /// request covers the year to date. Both sources are included unless turned off. The SQL is
    /// assembled from one source per included type, grouped by debtor and item, and capped by the
    /// listing limit.
    /// </summary>
    public IDictionary<string, object> ReadItemSalesByCustomer(IDictionary<string, object> command)
    {
        var itemCode = Required(command, "itemCode");
        var fromText = FirstCommandText(command, "fromDate", "dateFrom", "startDate");
        var toText = FirstCommandText(command, "toDate", "dateTo", "endDate");
        var fromDate = string.IsNullOrWhiteSpace(fromText) ? new DateTime(DateTime.Today.Year, 1, 1) : ParseDate(fromText);
        var toDate = string.IsNullOrWhiteSpace(toText) ? DateTime.Today : ParseDate(toText);
        var limit = InvoicingListingLimit(command);
        var includeCashSales = ParseBool(Optional(command, "includeCashSales", "true"), true);
        var includeInvoices = ParseBool(Optional(command, "includeInvoices", "true"), true);
        // With neither source included the UNION would be empty, leaving nothing inside the FROM
        // parentheses and producing invalid SQL, so this is rejected up front.
        if (!includeCashSales && !includeInvoices) {
            throw new InvalidOperationException("At least one source must be included: includeInvoices or includeCashSales.");
        }

        var sources = new List<string>();
        if (includeInvoices) {
            sources.Add(ItemSalesSourceSql("sales-invoice", "IV", "IVDTL", itemCode, fromDate, toDate));
        }
        if (includeCashSales) {
            sources.Add(ItemSalesSourceSql("cash-sale", "CS", "CSDTL", itemCode, fromDate, toDate));
        }

        // Each row is one debtor and item pair. DocumentCount counts distinct type-and-key strings
        // such as "cash-sale:42", so several detail lines of one document count once, and an
        // invoice and a cash sale sharing a DocKey still count as two. The LEFT JOIN keeps sales
        // whose debtor is missing, with CompanyName then ''. DebtorCode is the final sort key,
        // giving ties a fixed order. The limit is formatted with the invariant culture so TOP
        // always gets plain digits.
        var sql =
            "\nSELECT TOP " + limit.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"
    sales.DebtorCode,
    ISNULL(MAX(debtor.CompanyName), '') AS CompanyName,
    sales.ItemCode,
    ISNULL(MAX(sales.ItemDescription), '') AS ItemDescription,
    SUM(sales.Qty) AS TotalQty,
    SUM(sales.Amount) AS TotalAmount,
    COUNT(DISTINCT sales.DocumentType + ':' + CONVERT(varchar(50), sales.DocKey)) AS DocumentCount,
    MIN(sales.DocDate) AS FirstDocDate,
    MAX(sales.DocDate) AS LastDocDate
FROM (
" + string.Join("\nUNION ALL\n", sources.ToArray()) + @"
) sales
LEFT JOIN Debtor debtor ON debtor.AccNo = sales.DebtorCode
GROUP BY sales.DebtorCode, sales.ItemCode
ORDER BY SUM(sales.Qty) DESC, SUM(sales.Amount) DESC, sales.DebtorCode";

        // The resolved parameters are echoed into the result, so callers see the defaulted dates
        // and which sources were actually queried.
        var result = TableResult("itemSalesByCustomer", QueryDataTable(sql), -1);
        result["itemCode"] = itemCode;
        result["fromDate"] = fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        result["toDate"] = toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // With both sources on this is "sales-invoice,cash-sale". The earlier check rules out the
        // case where both are off.
        result["sources"] = includeInvoices && includeCashSales ? "sales-invoice,cash-sale" : (includeInvoices ? "sales-invoice" : "cash-sale");
        result["sort"] = "TotalQty desc, TotalAmount desc";
        return result;
    }

    public IDictionary<string, object> ListSalesOrders(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing(
            "salesOrders",
            "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand",
            command);
    }

    public IDictionary<string, object> ListDeliveryOrders(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing(
            "deliveryOrders",
            "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand",
            command);
    }

    public IDictionary<string, object> ListCashSales(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing(
            "cashSales",
            "TelroNex.Invoicing.Sales.CashSale.CashSaleCommand",
            command);
    }

    public IDictionary<string, object> ListQuotations(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing(
            "quotations",
            "TelroNex.Invoicing.Sales.Quotation.QuotationCommand",
            command);
    }

    /// <summary>
    /// Unlike the other sales listings, this takes no command and uses a dedicated loader, so
    /// callers cannot pass filters to it.
    /// </summary>
    public IDictionary<string, object> ListAdvancedQuotations()
    {
        return LoadAdvancedQuotationListing();
    }

    /// <summary>
    /// Spec-backed listings take their command type from the spec, pass a null command so no caller
    /// filters apply, and run inside WithInvoicingProbeBlock for that spec.
    /// </summary>
    public IDictionary<string, object> ListSalesCreditNotes()
    {
        var spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, () => LoadInvoicingCommandListing("salesCreditNotes", spec.CommandTypeName, null));
    }

    public IDictionary<string, object> ListSalesDebitNotes()
    {
        var spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, () => LoadInvoicingCommandListing("salesDebitNotes", spec.CommandTypeName, null));
    }

    public IDictionary<string, object> ListPurchaseOrders(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing(
            "purchaseOrders",
            "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand",
            command);
    }

    public IDictionary<string, object> ListGoodsReceivedNotes(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing(
            "goodsReceivedNotes",
            "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand",
            command);
    }

    public IDictionary<string, object> ListPurchaseInvoices(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing(
            "purchaseInvoices",
            "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand",
            command);
    }

    public IDictionary<string, object> ListPurchaseReturns()
    {
        var spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, () => LoadInvoicingCommandListing("purchaseReturns", spec.CommandTypeName, null));
    }

    public IDictionary<string, object> ListCashPurchases()
    {
        var spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, () => LoadInvoicingCommandListing("cashPurchases", spec.CommandTypeName, null));
    }

    /// <summary>
    /// Each Get method passes a singular result key and the command type name to
    /// ViewInvoicingDocument, which reads the document identified by the command.
    /// </summary>
    public IDictionary<string, object> GetSalesInvoice(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "salesInvoice",
            "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand",
            command);
    }

    public IDictionary<string, object> GetSalesOrder(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "salesOrder",
            "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand",
            command);
    }

    public IDictionary<string, object> GetDeliveryOrder(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "deliveryOrder",
            "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand",
            command);
    }

    public IDictionary<string, object> GetCashSale(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "cashSale",
            "TelroNex.Invoicing.Sales.CashSale.CashSaleCommand",
            command);
    }

    public IDictionary<string, object> GetQuotation(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "quotation",
            "TelroNex.Invoicing.Sales.Quotation.QuotationCommand",
            command);
    }

    public IDictionary<string, object> GetAdvancedQuotation(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "advancedQuotation",
            "TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand",
            command);
    }

    /// <summary>
    /// The result key and command type come from the spec, and the view runs inside
    /// WithInvoicingProbeBlock.
    /// </summary>
    public IDictionary<string, object> GetSalesCreditNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, () => ViewInvoicingDocument(spec.ResultName, spec.CommandTypeName, command));
    }

    public IDictionary<string, object> GetSalesDebitNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, () => ViewInvoicingDocument(spec.ResultName, spec.CommandTypeName, command));
    }

    public IDictionary<string, object> GetPurchaseOrder(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "purchaseOrder",
            "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand",
            command);
    }

    public IDictionary<string, object> GetGoodsReceivedNote(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "goodsReceivedNote",
            "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand",
            command);
    }

    public IDictionary<string, object> GetPurchaseInvoice(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument(
            "purchaseInvoice",
            "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand",
            command);
    }

    public IDictionary<string, object> GetPurchaseReturn(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, () => ViewInvoicingDocument(spec.ResultName, spec.CommandTypeName, command));
    }

    public IDictionary<string, object> GetCashPurchase(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, () => ViewInvoicingDocument(spec.ResultName, spec.CommandTypeName, command));
    }

    /// <summary>
    /// Produces one SELECT for a master and detail table pair, joined on DocKey, for use inside the
    /// UNION in ReadItemSalesByCustomer. Both date bounds are inclusive and compared as yyyy-MM-dd
    /// literals. Rows whose Cancelled flag is 'T' are dropped, while NULL or any other value is
    /// kept. The item is matched after RTRIM on the column and Trim on the input, so trailing
    /// padding does not stop a match. Qty and SubTotal are cast from 0 when null so the outer SUM
    /// gets numbers. Only values are escaped; table names are concatenated as given, and the caller
    /// passes fixed names.
    /// </summary>
    private static string ItemSalesSourceSql(
        string documentType,
        string masterTable,
        string detailTable,
        string itemCode,
        DateTime fromDate,
        DateTime toDate)
    {
        return @"
    SELECT
        " + SqlLiteral(documentType) + @" AS DocumentType,
        master.DocKey,
        master.DocNo,
        master.DocDate,
        master.DebtorCode,
        RTRIM(detail.ItemCode) AS ItemCode,
        detail.Description AS ItemDescription,
        CAST(ISNULL(detail.Qty, 0) AS decimal(18, 4)) AS Qty,
        CAST(ISNULL(detail.SubTotal, 0) AS decimal(18, 2)) AS Amount
    FROM " + masterTable + @" master
    INNER JOIN " + detailTable + @" detail ON detail.DocKey = master.DocKey
    WHERE master.DocDate >= " + SqlLiteral(fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) + @"
      AND master.DocDate <= " + SqlLiteral(toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) + @"
      AND (master.Cancelled IS NULL OR master.Cancelled <> 'T')
      AND RTRIM(detail.ItemCode) = " + SqlLiteral(itemCode.Trim());
    }

    /// <summary>
    /// Wraps a value in single quotes and doubles any embedded quotes. Null becomes ''. Example:
    /// O'Neil becomes 'O''Neil'.
    /// </summary>
    private static string SqlLiteral(string value)
    {
        return "'" + (value ?? "").Replace("'", "''") + "'";
    }

    /// <summary>
    /// Validation calls the same builder the Create methods use, but with false instead of true.
    /// Sales invoices go through BuildSalesInvoice instead of the generic BuildInvoicingDocument.
    /// </summary>
    public IDictionary<string, object> ValidateSalesInvoice(IDictionary<string, object> command)
    {
        return BuildSalesInvoice(command, false);
    }

    public IDictionary<string, object> ValidateSalesOrder(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, false, InvoicingDocumentSpec.SalesOrder());
    }

    public IDictionary<string, object> ValidateDeliveryOrder(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, false, InvoicingDocumentSpec.DeliveryOrder());
    }

    public IDictionary<string, object> ValidateCashSale(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, false, InvoicingDocumentSpec.CashSale());
    }

    public IDictionary<string, object> ValidateQuotation(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, false, InvoicingDocumentSpec.Quotation());
    }

    public IDictionary<string, object> ValidateAdvancedQuotation(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, false, InvoicingDocumentSpec.AdvancedQuotation());
    }

    public IDictionary<string, object> ValidateSalesCreditNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, () => BuildInvoicingDocument(command, false, spec));
    }

    public IDictionary<string, object> ValidateSalesDebitNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, () => BuildInvoicingDocument(command, false, spec));
    }

    public IDictionary<string, object> ValidatePurchaseOrder(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, false, InvoicingDocumentSpec.PurchaseOrder());
    }

    public IDictionary<string, object> ValidateGoodsReceivedNote(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, false, InvoicingDocumentSpec.GoodsReceivedNote());
    }

    public IDictionary<string, object> ValidatePurchaseInvoice(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, false, InvoicingDocumentSpec.PurchaseInvoice());
    }

    public IDictionary<string, object> ValidatePurchaseReturn(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, () => BuildInvoicingDocument(command, false, spec));
    }

    public IDictionary<string, object> ValidateCashPurchase(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, () => BuildInvoicingDocument(command, false, spec));
    }

    /// <summary>
    /// Create methods call BuildInvoicingDocument with true and the document's spec, the same path
    /// their Validate counterparts take with false.
    /// </summary>
    public IDictionary<string, object> CreateSalesOrder(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, true, InvoicingDocumentSpec.SalesOrder());
    }

    /// <summary>
    /// Updates go through UpdateInvoicingHeaderDocument with the document's spec.
    /// </summary>
    public IDictionary<string, object> UpdateSalesInvoice(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.SalesInvoice());
    }

    public IDictionary<string, object> UpdateSalesOrder(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.SalesOrder());
    }

    public IDictionary<string, object> CreateDeliveryOrder(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, true, InvoicingDocumentSpec.DeliveryOrder());
    }

    public IDictionary<string, object> UpdateDeliveryOrder(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.DeliveryOrder());
    }

    public IDictionary<string, object> CreateCashSale(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, true, InvoicingDocumentSpec.CashSale());
    }

    public IDictionary<string, object> UpdateCashSale(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.CashSale());
    }

    public IDictionary<string, object> CreateQuotation(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, true, InvoicingDocumentSpec.Quotation());
    }

    public IDictionary<string, object> CreateAdvancedQuotation(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, true, InvoicingDocumentSpec.AdvancedQuotation());
    }

    public IDictionary<string, object> UpdateQuotation(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.Quotation());
    }

    public IDictionary<string, object> UpdateAdvancedQuotation(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.AdvancedQuotation());
    }

    /// <summary>
    /// Creation of a sales credit note runs inside WithInvoicingProbeBlock, while
    /// UpdateSalesCreditNote calls the update helper directly. The debit note and purchase return
    /// pairs follow the same split.
    /// </summary>
    public IDictionary<string, object> CreateSalesCreditNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, () => BuildInvoicingDocument(command, true, spec));
    }

    public IDictionary<string, object> UpdateSalesCreditNote(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.SalesCreditNote());
    }

    public IDictionary<string, object> CreateSalesDebitNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, () => BuildInvoicingDocument(command, true, spec));
    }

    public IDictionary<string, object> UpdateSalesDebitNote(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.SalesDebitNote());
    }

    public IDictionary<string, object> CreatePurchaseOrder(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, true, InvoicingDocumentSpec.PurchaseOrder());
    }

    public IDictionary<string, object> UpdatePurchaseOrder(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.PurchaseOrder());
    }

    public IDictionary<string, object> CreateGoodsReceivedNote(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, true, InvoicingDocumentSpec.GoodsReceivedNote());
    }

    public IDictionary<string, object> UpdateGoodsReceivedNote(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.GoodsReceivedNote());
    }

    public IDictionary<string, object> CreatePurchaseInvoice(IDictionary<string, object> command)
    {
        return BuildInvoicingDocument(command, true, InvoicingDocumentSpec.PurchaseInvoice());
    }

    public IDictionary<string, object> UpdatePurchaseInvoice(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.PurchaseInvoice());
    }

    public IDictionary<string, object> CreatePurchaseReturn(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, () => BuildInvoicingDocument(command, true, spec));
    }
}
