/*
 * Exposes the client's invoicing operations for sales and purchase documents: listing, viewing,
 * validating, creating and header updates, plus an item-sales-by-customer summary and helpers for
 * exporting report PDFs. Most public methods forward to shared helpers, passing either a
 * collection or document name with a reflected command type name, or an InvoicingDocumentSpec
 * factory result. Calls for sales credit notes, sales debit notes, purchase returns and cash
 * purchases are often wrapped as delegates in WithInvoicingProbeBlock. The export helpers build an
 * ordered list of report names and try each one until the reflected export method leaves a file at
 * the output path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Builds a report-info object through reflection for a single document export. The constructor
    /// receives the report name, two empty strings and the document key as a culture-invariant
    /// string. DocKey, DocType taken from the spec, and empty print-count table and key names are
    /// then applied through SetPropertyIfExists.
    /// </summary>
    private object CreateReportInfo(string reportName, ArapDocumentPdfSpec spec, long docKey)
    {
        Type reportInfoType = TelroNexAssemblyLoader.RequireType("TelroNex.Report.ReportInfo");
        // The argument list must match a four-argument ReportInfo constructor; if none matches,
        // Activator.CreateInstance throws.
        object reportInfo = Activator.CreateInstance(reportInfoType, reportName, "", "", docKey.ToString(CultureInfo.InvariantCulture));
        SetPropertyIfExists(reportInfo, "DocKey", docKey);
        SetPropertyIfExists(reportInfo, "DocType", spec.ReportDocumentType);
        SetPropertyIfExists(reportInfo, "UpdatePrintCountTableName", "");
        SetPropertyIfExists(reportInfo, "UpdatePrintCountPrimaryKeyName", "");
        return reportInfo;
    }
    /// <summary>
    /// Tries candidate report names in priority order and returns the first name whose export
    /// produced the output file. The order is the requested name if it is not blank, then
    /// account-book names, then fallback names, each added only once. For example, requested "A",
    /// account-book ["A", "B", ""] and fallback ["B", "C"] give the attempt order ["A", "B", "C"].
    /// </summary>
    private string ExportTelroNexReportToolWithFallbackNames(MethodInfo export, object dataSource, object reportOption, ArapDocumentPdfSpec spec, long docKey, string outPath, object exportFormat, string requestedReportName, IEnumerable<string> accountBookReportNames, IEnumerable<string> fallbackReportNames)
    {
        List<string> names = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedReportName))
        {
            names.Add(requestedReportName);
        }
        foreach (string reportName in accountBookReportNames)
        {
            // Blank account-book names are skipped, and names already queued are not repeated, so
            // the first position keeps its priority.
            if (!string.IsNullOrWhiteSpace(reportName) && !names.Contains(reportName))
            {
                names.Add(reportName);
            }
        }
        foreach (string reportName in fallbackReportNames)
        {
            // Fallback names are only checked for duplicates here, not for blank values.
            if (!names.Contains(reportName))
            {
                names.Add(reportName);
            }
        }
        // Holds the most recent failure so the final exception can report it; it stays null if
        // every attempt ran without throwing but wrote no file.
        Exception lastError = null;
        foreach (string reportName in names)
        {
            try
            {
                // Any existing output is removed before each attempt, so a file found afterwards
                // can only come from this attempt and not from an earlier name or run.
                if (File.Exists(outPath))
                {
                    File.Delete(outPath);
                }
                object reportInfo = CreateReportInfo(reportName, spec, docKey);
                // A null target means the export method is called as a static method. The argument
                // order must match its parameters, and the client's session field is passed third.
                Invoke(export, null, new object[] { reportName, dataSource, session, reportOption, reportInfo, outPath, exportFormat });
                // An export that returns normally but writes no file does not count as success;
                // the loop moves on without recording an error.
                if (File.Exists(outPath))
                {
                    return reportName;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }
        // This is reached when every candidate failed or the name list was empty. The last
        // exception, if there was one, becomes the inner exception, and its message is appended.
        throw new InvalidOperationException("Unable to export TelroNex report using known report names. Last error: " + (lastError == null ? "" : lastError.Message), lastError);
    }
    /// <summary>
    /// Works like the single-document export, with the same name ordering, the same stale-file
    /// deletion and the same file-exists success test, but builds each report-info object from
    /// statement data and a report type string.
    /// </summary>
    private string ExportTelroNexStatementReportWithFallbackNames(MethodInfo export, object dataSource, object reportOption, StatementReportData statement, string reportType, string outPath, object exportFormat, string requestedReportName, IEnumerable<string> accountBookReportNames, IEnumerable<string> fallbackReportNames)
    {
        List<string> names = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedReportName))
        {
            names.Add(requestedReportName);
        }
        foreach (string reportName in accountBookReportNames)
        {
            if (!string.IsNullOrWhiteSpace(reportName) && !names.Contains(reportName))
            {
                names.Add(reportName);
            }
        }
        foreach (string reportName in fallbackReportNames)
        {
            if (!names.Contains(reportName))
            {
                names.Add(reportName);
            }
        }
        Exception lastError = null;
        foreach (string reportName in names)
        {
            try
            {
                if (File.Exists(outPath))
                {
                    File.Delete(outPath);
                }
                // A fresh report-info object is built for each candidate, because the report name
                // is one of its constructor arguments.
                object reportInfo = CreateStatementReportInfo(reportName, statement, reportType);
                Invoke(export, null, new object[] { reportName, dataSource, session, reportOption, reportInfo, outPath, exportFormat });
                if (File.Exists(outPath))
                {
                    return reportName;
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }
        // This is reached when every candidate failed or the name list was empty. The last
        // exception, if any, is kept as the inner exception.
        throw new InvalidOperationException("Unable to export TelroNex statement report using known report names. Last error: " + (lastError == null ? "" : lastError.Message), lastError);
    }
    /// <summary>
    /// Creates the statement's report-info object. The fourth constructor argument is the party
    /// code, with null replaced by an empty string. DocType is set to the raw report type, and
    /// CriteriaText becomes the date range written as "yyyy-MM-dd to yyyy-MM-dd" in invariant
    /// culture.
    /// </summary>
    private object CreateStatementReportInfo(string reportName, StatementReportData statement, string reportType)
    {
        Type reportInfoType = TelroNexAssemblyLoader.RequireType("TelroNex.Report.ReportInfo");
        object reportInfo = Activator.CreateInstance(reportInfoType, reportName, "", "", statement.PartyCode ?? "");
        SetPropertyIfExists(reportInfo, "DocType", reportType);
        SetPropertyIfExists(reportInfo, "CriteriaText", statement.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " to " + statement.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        SetPropertyIfExists(reportInfo, "UpdatePrintCountTableName", "");
        SetPropertyIfExists(reportInfo, "UpdatePrintCountPrimaryKeyName", "");
        return reportInfo;
    }
    /// <summary>
    /// Builds a failure result with ok false and printBlocked true, echoing the type, reason and
    /// suggested action. A null document becomes an empty string.
    /// </summary>
    private static IDictionary<string, object> ReportPdfBlocked(string type, string document, string reason, string suggestedAction)
    {
        return new Dictionary<string, object>() { { "ok", false }, { "printBlocked", true }, { "type", type }, { "document", document ?? "" }, { "reason", reason }, { "suggestedAction", suggestedAction } };
    }
    /// <summary>
    /// Maps a sales document alias to its canonical name. The input is trimmed, lower-cased with
    /// invariant rules, and underscores and spaces become hyphens. For example, " Sales_Invoice"
    /// becomes "sales-invoice", which maps to "invoice". Null, empty or unknown input ends in an
    /// exception that quotes the original text.
    /// </summary>
    private static string NormalizeSalesDocument(string document)
    {
        string value = (document ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        if (value == "sales-invoice" || value == "invoice")
            return "invoice";
        if (value == "sales-order" || value == "so")
            return "sales-order";
        if (value == "delivery-order" || value == "do")
            return "delivery-order";
        if (value == "cash-sale" || value == "cash-sales" || value == "cs")
            return "cash-sale";
        if (value == "quotation" || value == "quote" || value == "qt")
            return "quotation";
        if (value == "advanced-quotation" || value == "advance-quotation" || value == "aq")
            return "advanced-quotation";
        if (value == "sales-credit-note" || value == "credit-note" || value == "cn")
            return "sales-credit-note";
        if (value == "sales-debit-note" || value == "debit-note" || value == "dn")
            return "sales-debit-note";
        throw new InvalidOperationException("Unsupported sales document for TelroNex PDF export: " + document);
    }
    /// <summary>
    /// Maps a purchase document alias in the same way as the sales version. Note that the bare
    /// alias "invoice" maps to "purchase-invoice" here but to "invoice" in the sales normalizer, so
    /// the caller's choice of normalizer decides its meaning. For example, "GRN" becomes "grn",
    /// which maps to "goods-received-note".
    /// </summary>
    private static string NormalizePurchaseDocument(string document)
    {
        string value = (document ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        if (value == "purchase-order" || value == "po")
            return "purchase-order";
        if (value == "goods-received-note" || value == "goods-receive-note" || value == "grn")
            return "goods-received-note";
        if (value == "purchase-invoice" || value == "invoice" || value == "pi")
            return "purchase-invoice";
        if (value == "purchase-return" || value == "purchase-returns" || value == "pr")
            return "purchase-return";
        if (value == "cash-purchase" || value == "cash-purchases" || value == "cp")
            return "cash-purchase";
        throw new InvalidOperationException("Unsupported purchase document for TelroNex PDF export: " + document);
    }
    /// <summary>
    /// Only doubles single quotes and treats null as empty; the caller must add the surrounding
    /// quotes itself. For example, O'Neil becomes O''Neil.
    /// </summary>
    private static string Sql(string value)
    {
        return (value ?? "").Replace("'", "''");
    }
    /// <summary>
    /// Each list method passes a plural collection name and the full command type name, together
    /// with the caller's command, to the shared listing loader.
    /// </summary>
    public IDictionary<string, object> ListSalesInvoices(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing("salesInvoices", "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand", command);
    }
    /// <summary>
    /// Summarises how much of one item each customer bought, combining sales invoices and cash
    /// sales. The result is built as one SQL string and returned as a table together with the
    /// echoed criteria. The item code is required. Dates are read from the first alias key that is
    /// present.
    /// </summary>
    public IDictionary<string, object> ReadItemSalesByCustomer(IDictionary<string, object> command)
    {
        string itemCode = Required(command, "itemCode");
        string rawFromDate = FirstCommandText(command, new[] { "fromDate", "dateFrom", "startDate" });
        string rawToDate = FirstCommandText(command, new[] { "toDate", "dateTo", "endDate" });
        DateTime today = DateTime.Today;
        // With no from date, the range starts on 1 January of the current year; with no to date,
        // it ends today.
        DateTime fromDate = string.IsNullOrWhiteSpace(rawFromDate) ? new DateTime(today.Year, 1, 1) : ParseDate(rawFromDate);
        DateTime toDate = string.IsNullOrWhiteSpace(rawToDate) ? today : ParseDate(rawToDate);
        int limit = InvoicingListingLimit(command);
        // Both sources default to included: a missing key falls back to the text "true", and
        // unparseable text falls back to true.
        bool includeCashSales = ParseBool(Optional(command, "includeCashSales", "true"), true);
        bool includeInvoices = ParseBool(Optional(command, "includeInvoices", "true"), true);
        // Excluding both sources is rejected before any SQL is built, so the UNION below always
        // has at least one branch.
        if (!includeCashSales && !includeInvoices)
        {
            throw new InvalidOperationException("At least one source must be included: includeInvoices or includeCashSales.");
        }
        List<string> selects = new List<string>();
        if (includeInvoices)
        {
            selects.Add(ItemSalesSourceSql("sales-invoice", "IV", "IVDTL", itemCode, fromDate, toDate));
        }
        if (includeCashSales)
        {
            selects.Add(ItemSalesSourceSql("cash-sale", "CS", "CSDTL", itemCode, fromDate, toDate));
        }
        // Builds one UNION ALL branch per source, groups by debtor and item, and returns at most
        // limit rows, ordered by quantity, then amount, then debtor code. Documents are counted by
        // the key DocumentType:DocKey, so an invoice and a cash sale that share a DocKey count as
        // two documents. The LEFT JOIN keeps debtor codes that have no Debtor row, with an empty
        // CompanyName.
        string sql = "\nSELECT TOP " + limit.ToString(CultureInfo.InvariantCulture) + "\n    sales.DebtorCode,\n    ISNULL(MAX(debtor.CompanyName), '') AS CompanyName,\n    sales.ItemCode,\n    ISNULL(MAX(sales.ItemDescription), '') AS ItemDescription,\n    SUM(sales.Qty) AS TotalQty,\n    SUM(sales.Amount) AS TotalAmount,\n    COUNT(DISTINCT sales.DocumentType + ':' + CONVERT(varchar(50), sales.DocKey)) AS DocumentCount,\n    MIN(sales.DocDate) AS FirstDocDate,\n    MAX(sales.DocDate) AS LastDocDate\nFROM (\n" + string.Join("\nUNION ALL\n", selects.ToArray()) + "\n) sales\nLEFT JOIN Debtor debtor ON debtor.AccNo = sales.DebtorCode\nGROUP BY sales.DebtorCode, sales.ItemCode\nORDER BY SUM(sales.Qty) DESC, SUM(sales.Amount) DESC, sales.DebtorCode";
        IDictionary<string, object> result = TableResult("itemSalesByCustomer", QueryDataTable(sql), -1);
        result["itemCode"] = itemCode;
        result["fromDate"] = fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["toDate"] = toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // This lists the sources that were queried, such as "sales-invoice,cash-sale" when both
        // are included. The last branch can only mean cash sales alone, because excluding both
        // sources threw earlier.
        result["sources"] = string.Join(",", includeInvoices ? (includeCashSales ? new[] { "sales-invoice", "cash-sale" } : new[] { "sales-invoice" }) : new[] { "cash-sale" });
        result["sort"] = "TotalQty desc, TotalAmount desc";
        return result;
    }
    public IDictionary<string, object> ListSalesOrders(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing("salesOrders", "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand", command);
    }
    public IDictionary<string, object> ListDeliveryOrders(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing("deliveryOrders", "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand", command);
    }
    public IDictionary<string, object> ListCashSales(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing("cashSales", "TelroNex.Invoicing.Sales.CashSale.CashSaleCommand", command);
    }
    public IDictionary<string, object> ListQuotations(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing("quotations", "TelroNex.Invoicing.Sales.Quotation.QuotationCommand", command);
    }
    /// <summary>
    /// Advanced quotations take no command and use their own listing loader.
    /// </summary>
    public IDictionary<string, object> ListAdvancedQuotations()
    {
        return LoadAdvancedQuotationListing();
    }
    /// <summary>
    /// The listing is handed to WithInvoicingProbeBlock as a delegate rather than as a result, so
    /// it runs only when that helper invokes it. Here the two-argument loader is used, with the
    /// spec's collection and command type names and no command.
    /// </summary>
    public IDictionary<string, object> ListSalesCreditNotes()
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return LoadInvoicingCommandListing(spec.CollectionName, spec.CommandTypeName);
        });
    }
    public IDictionary<string, object> ListSalesDebitNotes()
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return LoadInvoicingCommandListing(spec.CollectionName, spec.CommandTypeName);
        });
    }
    public IDictionary<string, object> ListPurchaseOrders(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing("purchaseOrders", "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand", command);
    }
    public IDictionary<string, object> ListGoodsReceivedNotes(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing("goodsReceivedNotes", "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand", command);
    }
    public IDictionary<string, object> ListPurchaseInvoices(IDictionary<string, object> command)
    {
        return LoadInvoicingCommandListing("purchaseInvoices", "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand", command);
    }
    public IDictionary<string, object> ListPurchaseReturns()
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return LoadInvoicingCommandListing(spec.CollectionName, spec.CommandTypeName);
        });
    }
    public IDictionary<string, object> ListCashPurchases()
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return LoadInvoicingCommandListing(spec.CollectionName, spec.CommandTypeName);
        });
    }
    /// <summary>
    /// Each get method passes a singular document name and the command type name, together with the
    /// caller's command, to ViewInvoicingDocument.
    /// </summary>
    public IDictionary<string, object> GetSalesInvoice(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("salesInvoice", "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand", command);
    }
    public IDictionary<string, object> GetSalesOrder(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("salesOrder", "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand", command);
    }
    public IDictionary<string, object> GetDeliveryOrder(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("deliveryOrder", "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand", command);
    }
    public IDictionary<string, object> GetCashSale(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("cashSale", "TelroNex.Invoicing.Sales.CashSale.CashSaleCommand", command);
    }
    public IDictionary<string, object> GetQuotation(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("quotation", "TelroNex.Invoicing.Sales.Quotation.QuotationCommand", command);
    }
    public IDictionary<string, object> GetAdvancedQuotation(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("advancedQuotation", "TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand", command);
    }
    /// <summary>
    /// The view runs inside WithInvoicingProbeBlock, and the document name and command type come
    /// from the spec instead of literals.
    /// </summary>
    public IDictionary<string, object> GetSalesCreditNote(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return ViewInvoicingDocument(spec.Document, spec.CommandTypeName, command);
        });
    }
    public IDictionary<string, object> GetSalesDebitNote(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return ViewInvoicingDocument(spec.Document, spec.CommandTypeName, command);
        });
    }
    public IDictionary<string, object> GetPurchaseOrder(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("purchaseOrder", "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand", command);
    }
    public IDictionary<string, object> GetGoodsReceivedNote(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("goodsReceivedNote", "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand", command);
    }
    public IDictionary<string, object> GetPurchaseInvoice(IDictionary<string, object> command)
    {
        return ViewInvoicingDocument("purchaseInvoice", "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand", command);
    }
    public IDictionary<string, object> GetPurchaseReturn(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return ViewInvoicingDocument(spec.Document, spec.CommandTypeName, command);
        });
    }
    public IDictionary<string, object> GetCashPurchase(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return ViewInvoicingDocument(spec.Document, spec.CommandTypeName, command);
        });
    }
    /// <summary>
    /// Produces one UNION branch for the given master and detail tables. The date range includes
    /// both ends, compared against yyyy-MM-dd literals, and rows with Cancelled set to 'T' are
    /// excluded. The detail item code is right-trimmed and compared to the trimmed requested code.
    /// Null Qty and SubTotal count as 0 and are cast to decimal(18,4) and decimal(18,2). The table
    /// names are concatenated without quoting, so they are only ever passed as the fixed names
    /// shown in the caller.
    /// </summary>
    private static string ItemSalesSourceSql(string documentType, string masterTable, string detailTable, string itemCode, DateTime fromDate, DateTime toDate)
    {
        return "\n    SELECT\n        " + SqlLiteral(documentType) + " AS DocumentType,\n        master.DocKey,\n        master.DocNo,\n        master.DocDate,\n        master.DebtorCode,\n        RTRIM(detail.ItemCode) AS ItemCode,\n        detail.Description AS ItemDescription,\n        CAST(ISNULL(detail.Qty, 0) AS decimal(18, 4)) AS Qty,\n        CAST(ISNULL(detail.SubTotal, 0) AS decimal(18, 2)) AS Amount\n    FROM " + masterTable + " master\n    INNER JOIN " + detailTable + " detail ON detail.DocKey = master.DocKey\n    WHERE master.DocDate >= " + SqlLiteral(fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + "\n      AND master.DocDate <= " + SqlLiteral(toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + "\n      AND (master.Cancelled IS NULL OR master.Cancelled <> 'T')\n      AND RTRIM(detail.ItemCode) = " + SqlLiteral(itemCode.Trim());
    }
    /// <summary>
    /// Wraps the escaped value in single quotes to make a T-SQL string literal. For example, O'Neil
    /// becomes 'O''Neil', and null becomes ''.
    /// </summary>
    private static string SqlLiteral(string value)
    {
        return "'" + (value ?? "").Replace("'", "''") + "'";
    }
    /// <summary>
    /// Validation passes false as the builder flag, whereas the create methods pass true for the
    /// same builders. Sales invoices are validated through BuildSalesInvoice rather than the
    /// generic spec-driven builder.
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
    /// <summary>
    /// Validation for this document kind runs inside WithInvoicingProbeBlock, with the spec
    /// captured by the delegate.
    /// </summary>
    public IDictionary<string, object> ValidateSalesCreditNote(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return BuildInvoicingDocument(command, false, spec);
        });
    }
    public IDictionary<string, object> ValidateSalesDebitNote(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return BuildInvoicingDocument(command, false, spec);
        });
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
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return BuildInvoicingDocument(command, false, spec);
        });
    }
    public IDictionary<string, object> ValidateCashPurchase(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return BuildInvoicingDocument(command, false, spec);
        });
    }
    /// <summary>
    /// Creation reuses the validation builder with the flag set to true and the same spec factory.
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
    /// Creation of credit notes is deferred into WithInvoicingProbeBlock, just like their listing,
    /// viewing and validation.
    /// </summary>
    public IDictionary<string, object> CreateSalesCreditNote(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return BuildInvoicingDocument(command, true, spec);
        });
    }
    /// <summary>
    /// This update calls UpdateInvoicingHeaderDocument directly, without the
    /// WithInvoicingProbeBlock wrapper that the create, get, list and validate calls for this
    /// document use.
    /// </summary>
    public IDictionary<string, object> UpdateSalesCreditNote(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.SalesCreditNote());
    }
    public IDictionary<string, object> CreateSalesDebitNote(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return BuildInvoicingDocument(command, true, spec);
        });
    }
    public IDictionary<string, object> UpdateSalesDebitNote(IDictionary<string, object> command)
    {
        // Debit-note updates also bypass WithInvoicingProbeBlock, unlike the create call just
        // above.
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
    /// <summary>
    /// The purchase-return create call runs inside WithInvoicingProbeBlock, while the
    /// purchase-return update below is called directly.
    /// </summary>
    public IDictionary<string, object> CreatePurchaseReturn(IDictionary<string, object> command)
    {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, delegate()
        {
            return BuildInvoicingDocument(command, true, spec);
        });
    }
    public IDictionary<string, object> UpdatePurchaseReturn(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.PurchaseReturn());
    }
}
