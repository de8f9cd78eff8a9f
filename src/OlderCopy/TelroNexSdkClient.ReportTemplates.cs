/*
 * Builds a printable HTML sales report from a DataTable and supplies helpers for exporting
 * documents through an accounting SDK reached by reflection. The report path filters rows with
 * IncludeReportRow, reads cells through FirstText and FirstDecimal, and escapes every cell with
 * Html. Command dictionaries are read with the Optional helpers, and free-form document names are
 * normalized to lowercase hyphenated keys before being mapped to report types or SQL filter text.
 * Template bootstrap lists existing report names, finds a built-in template through the Header.xml
 * index of a zip archive, and inserts it into the Report table only when absent. The export
 * helpers try a deduplicated list of report names in order and return the first one that produces
 * an output file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Renders a complete standalone HTML page. Every row that passes the date filter counts toward
    /// the document count and grand total, but only the first maxRows of them get a table row, and
    /// maxRows of zero or less means no limit. With maxRows 50 and 80 matching rows, the page shows
    /// 50 rows, reports 80 documents, and totals all 80 amounts.
    /// </summary>
    private static string BuildSalesReportHtmlDocument(
        string title,
        DataTable table,
        Boolean hasFromDate,
        DateTime fromDate,
        Boolean hasToDate,
        DateTime toDate,
        int maxRows)
    {
        // These three counters feed the summary boxes, the truncation note and the footer, so they
        // must be updated in the order used below: matched and total before the row limit is
        // checked.
        decimal grandTotal = 0m;
        int matchedRows = 0;
        int renderedRows = 0;
        StringBuilder rows = new StringBuilder();

        // A null table yields a page with zero counts and the empty-period placeholder row.
        if (table != null)
        {
            foreach (DataRow source in table.Rows)
            {
                if (!IncludeReportRow(source, table, hasFromDate, fromDate, hasToDate, toDate))
                {
                    continue;
                }

                matchedRows++;
                // The amount comes from the first of these columns that exists and parses. A
                // DBNull FinalTotal converts to an empty string, fails to parse, and lets a
                // NetTotal of "120.50" supply 120.50.
                decimal amount = FirstDecimal(source, table, "FinalTotal", "NetTotal", "Total");
                grandTotal += amount;

                // Rows past the limit still add to matchedRows and grandTotal above and are only
                // left out of the table body.
                if (maxRows > 0 && renderedRows >= maxRows)
                {
                    continue;
                }

                renderedRows++;
                rows.Append("<tr>");
                rows.Append("<td>").Append(Html(FirstText(source, table, "DocNo"))).Append("</td>");
                rows.Append("<td>").Append(Html(FormatDate(FirstText(source, table, "DocDate")))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(source, table, "DebtorCode", "AccNo"))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(source, table, "DebtorName", "CompanyName"))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(source, table, "Description"))).Append("</td>");
                // Invariant N2 always uses a comma group separator and a dot with two decimals, so
                // 1234.5 renders as 1,234.50 whatever the machine culture.
                rows.Append("<td class=\"num\">").Append(Html(amount.ToString("N2", CultureInfo.InvariantCulture))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(source, table, "Cancelled"))).Append("</td>");
                rows.Append("</tr>");
            }
        }

        // A missing bound is shown as a word, so a report with only an end date reads "Start to
        // yyyy-MM-dd".
        string period = (hasFromDate ? fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "Start") + " to " + (hasToDate ? toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "End");
        StringBuilder html = new StringBuilder();
        html.AppendLine("<!doctype html>");
        html.AppendLine("<html lang=\"en\">");
        html.AppendLine("<head>");
        html.AppendLine("<meta charset=\"utf-8\">");
        html.AppendLine("<title>" + Html(title) + "</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;margin:28px;color:#111827;background:#fff}");
        html.AppendLine("header{border-bottom:2px solid #111827;padding-bottom:14px;margin-bottom:18px}");
        html.AppendLine("h1{font-size:24px;margin:0 0 6px 0;font-weight:700}");
        html.AppendLine(".meta{font-size:12px;color:#4b5563;display:flex;gap:18px;flex-wrap:wrap}");
        html.AppendLine(".summary{display:flex;gap:12px;margin:18px 0}");
        html.AppendLine(".metric{border:1px solid #d1d5db;padding:10px 12px;min-width:150px}");
        html.AppendLine(".label{font-size:11px;color:#6b7280;text-transform:uppercase}");
        html.AppendLine(".value{font-size:18px;font-weight:700;margin-top:3px}");
        html.AppendLine(".note{border:1px solid #f59e0b;background:#fffbeb;padding:10px 12px;margin:0 0 16px 0;font-size:12px}");
        html.AppendLine("table{width:100%;border-collapse:collapse;font-size:12px}");
        html.AppendLine("th{background:#f3f4f6;text-align:left;border:1px solid #d1d5db;padding:7px}");
        html.AppendLine("td{border:1px solid #e5e7eb;padding:7px;vertical-align:top}");
        html.AppendLine(".num{text-align:right;font-variant-numeric:tabular-nums}");
        html.AppendLine("tfoot td{font-weight:700;background:#f9fafb}");
        html.AppendLine("@media print{body{margin:12mm}.summary{break-inside:avoid}table{page-break-inside:auto}tr{page-break-inside:avoid}}");
        html.AppendLine("</style>");
        html.AppendLine("</head>");
        html.AppendLine("<body>");
        html.AppendLine("<header>");
        html.AppendLine("<h1>" + Html(title) + "</h1>");
        // The generated stamp uses local machine time at render, so two renders of the same data
        // differ in this line.
        html.AppendLine("<div class=\"meta\"><span>Source: TelroNex Accounting 2.2 SDK</span><span>Company: " + Html("") + "</span><span>Period: " + Html(period) + "</span><span>Generated: " + Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "</span></div>");
        html.AppendLine("</header>");
        html.AppendLine("<section class=\"summary\">");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Documents</div><div class=\"value\">" + matchedRows.ToString(CultureInfo.InvariantCulture) + "</div></div>");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Rows Shown</div><div class=\"value\">" + renderedRows.ToString(CultureInfo.InvariantCulture) + "</div></div>");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Total</div><div class=\"value\">" + Html(grandTotal.ToString("N2", CultureInfo.InvariantCulture)) + "</div></div>");
        html.AppendLine("</section>");
        // The note appears only when rows were actually dropped. Exactly maxRows matches shows
        // every row and no note.
        if (maxRows > 0 && matchedRows > maxRows)
        {
            html.AppendLine("<div class=\"note\">This report matched " + matchedRows.ToString(CultureInfo.InvariantCulture) + " documents. Showing first " + maxRows.ToString(CultureInfo.InvariantCulture) + " rows for readable PDF output. Increase maxRows or narrow the date range for full detail.</div>");
        }
        html.AppendLine("<table>");
        html.AppendLine("<thead><tr><th>Doc No</th><th>Date</th><th>Debtor</th><th>Name</th><th>Description</th><th class=\"num\">Amount</th><th>Cancelled</th></tr></thead>");
        html.AppendLine("<tbody>");
        // Row markup was built without line breaks and is inserted as one block inside tbody.
        html.Append(rows.ToString());
        // The placeholder spans all seven header columns and appears only when no row passed the
        // filter.
        if (matchedRows == 0)
        {
            html.AppendLine("<tr><td colspan=\"7\">No sales documents found for this period.</td></tr>");
        }
        html.AppendLine("</tbody>");
        // The label spans the first five columns so the total lines up under the Amount column,
        // with an empty Cancelled cell after it.
        html.AppendLine("<tfoot><tr><td colspan=\"5\">Grand Total</td><td class=\"num\">" + Html(grandTotal.ToString("N2", CultureInfo.InvariantCulture)) + "</td><td></td></tr></tfoot>");
        html.AppendLine("</table>");
        html.AppendLine("</body>");
        html.AppendLine("</html>");
        return html.ToString();
    }

    /// <summary>
    /// Applies the same filter as the report builder, so for the same arguments the result equals
    /// its Documents figure. A null table counts as zero.
    /// </summary>
    private static int CountIncludedRows(
        DataTable table,
        Boolean hasFromDate,
        DateTime fromDate,
        Boolean hasToDate,
        DateTime toDate)
    {
        if (table == null)
        {
            return 0;
        }

        int count = 0;
        foreach (DataRow row in table.Rows)
        {
            if (IncludeReportRow(row, table, hasFromDate, fromDate, hasToDate, toDate))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Keeps a row unless it has a readable DocDate outside the requested range. Both bounds are
    /// inclusive and compared on the date part only, so a document dated on toDate at 23:59 is
    /// kept.
    /// </summary>
    private static bool IncludeReportRow(
        DataRow row,
        DataTable table,
        Boolean hasFromDate,
        DateTime fromDate,
        Boolean hasToDate,
        DateTime toDate)
    {
        // Tables without a DocDate column cannot be filtered by date, so every row passes.
        if (!table.Columns.Contains("DocDate"))
        {
            return true;
        }

        DateTime docDate;
        // DBNull or unparseable dates become an empty or unreadable string, and such rows are
        // included rather than dropped.
        if (!DateTime.TryParse(Convert.ToString(row["DocDate"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out docDate))
        {
            return true;
        }

        if (hasFromDate && docDate.Date < fromDate.Date) return false;
        if (hasToDate && docDate.Date > toDate.Date) return false;
        return true;
    }

    /// <summary>
    /// Returns the value of the first column that exists, even when it is empty. If DebtorCode
    /// exists but is blank, the result is an empty string and AccNo is not consulted, unlike
    /// FirstDecimal, which moves on when parsing fails.
    /// </summary>
    private static string FirstText(DataRow row, DataTable table, params string[] columns)
    {
        foreach (string name in columns)
        {
            if (table.Columns.Contains(name))
            {
                return Convert.ToString(row[name]);
            }
        }

        // None of the named columns exist in the table.
        return "";
    }

    /// <summary>
    /// Walks the columns in order, skipping absent ones and ones whose text does not parse as a
    /// decimal. NumberStyles.Any accepts signs, thousands separators and currency symbols, and 0 is
    /// returned when nothing parses.
    /// </summary>
    private static decimal FirstDecimal(DataRow row, DataTable table, params string[] columns)
    {
        foreach (string name in columns)
        {
            if (!table.Columns.Contains(name))
            {
                continue;
            }

            decimal value;
            if (decimal.TryParse(Convert.ToString(row[name]), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
        }

        return 0m;
    }

    /// <summary>
    /// Dates that parse are shown as yyyy-MM-dd. Anything else, including an empty string, is
    /// returned unchanged so the raw text still appears in the cell.
    /// </summary>
    private static string FormatDate(string value)
    {
        DateTime date;
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// The ampersand must be replaced first, otherwise the entities added for the other characters
    /// would have their own ampersands escaped again. Null becomes an empty string.
    /// </summary>
    private static string Html(string value)
    {
        if (value == null) return "";
        return value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");
    }

    /// <summary>
    /// Accepts only integer text with optional sign and surrounding whitespace under the invariant
    /// culture. Anything else, including null, yields fallback.
    /// </summary>
    private static int ParseOptionalInt(string value, int fallback)
    {
        int parsed;
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Uses -1 as the fallback when none of the keys is usable.
    /// </summary>
    private static int OptionalInt(IDictionary<string, object> command, string[] keys)
    {
        return OptionalInt(command, keys, -1);
    }

    /// <summary>
    /// The first key that is present decides the result. With keys maxRows and limit, a maxRows
    /// value of "abc" returns fallback even if limit holds "10".
    /// </summary>
    private static int OptionalInt(IDictionary<string, object> command, string[] keys, int fallback)
    {
        if (command == null || keys == null)
        {
            return fallback;
        }

        foreach (string key in keys)
        {
            if (Has(command, key))
            {
                return ParseOptionalInt(Convert.ToString(command[key]), fallback);
            }
        }

        return fallback;
    }

    /// <summary>
    /// Unlike OptionalInt, keys whose value is null, empty or whitespace are skipped, so a later
    /// key can still supply the value.
    /// </summary>
    private static string OptionalAnyReport(IDictionary<string, object> command, string[] keys, string fallback)
    {
        if (command == null || keys == null)
        {
            return fallback;
        }

        foreach (string key in keys)
        {
            if (!Has(command, key) || command[key] == null)
            {
                continue;
            }

            string value = Convert.ToString(command[key], CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return fallback;
    }

    /// <summary>
    /// bool.TryParse accepts only true or false text, ignoring case and surrounding whitespace.
    /// Values such as yes or 1 fall back.
    /// </summary>
    private static bool OptionalBoolReport(IDictionary<string, object> command, string key, bool fallback)
    {
        if (command == null || !Has(command, key) || command[key] == null)
        {
            return fallback;
        }

        bool value;
        return bool.TryParse(Convert.ToString(command[key], CultureInfo.InvariantCulture), out value) ? value : fallback;
    }

    /// <summary>
    /// Normalizes case, underscores and spaces before matching, so "Open Item" and "open_item" both
    /// become open-item and map to OpenItemOnly. Null, empty or unknown text picks the debtor or
    /// creditor default.
    /// </summary>
    private static string StatementTypeName(string value, bool debtor)
    {
        string normalized = (value ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        if (normalized == "open-item" || normalized == "openitem" || normalized == "open-item-only" || normalized == "openitemonly") return "OpenItemOnly";
        if (normalized == "balance-bf" || normalized == "balancebf" || normalized == "balance-b/f" || normalized == "b/f") return "BalanceBF";
        return debtor ? "DebtorDefault" : "CreditorDefault";
    }

    /// <summary>
    /// Anything that is not a recognized yes or no word, including null and empty text, maps to
    /// IncludeWithActiveTransactionOnly.
    /// </summary>
    private static string StatementZeroBalanceName(string value)
    {
        string normalized = (value ?? "").Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        if (normalized == "false" || normalized == "no" || normalized == "exclude") return "Exclude";
        if (normalized == "true" || normalized == "yes" || normalized == "include") return "Include";
        return "IncludeWithActiveTransactionOnly";
    }

    /// <summary>
    /// Finds a public instance property on the criteria object by name and calls its ByOne(string)
    /// method with value. A missing or unreadable property is ignored without error.
    /// </summary>
    private static void SetReportFilterByOne(object criteria, string propertyName, string value)
    {
        PropertyInfo property = criteria.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property == null || !property.CanRead)
        {
            return;
        }

        // When the filter is unset, a new instance of the property type is created with its
        // parameterless constructor and stored back on criteria if the property can be written.
        object filter = property.GetValue(criteria, null);
        if (filter == null)
        {
            filter = Activator.CreateInstance(property.PropertyType);
            if (property.CanWrite)
            {
                property.SetValue(criteria, filter, null);
            }
        }

        // The lookup requires exactly one string parameter, so ByOne overloads with other
        // signatures are not used.
        MethodInfo byOne = filter.GetType().GetMethod("ByOne", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (byOne == null)
        {
            throw new MissingMethodException(filter.GetType().FullName, "ByOne(string)");
        }
        Invoke(byOne, filter, new object[] { value });
    }

    /// <summary>
    /// Picks the four-parameter ExportByReportName overload by checking for string at positions 0,
    /// 1 and 3. Position 2, the export format, is left unchecked so no compile-time reference to
    /// its type is needed.
    /// </summary>
    private static MethodInfo FindExportByReportNameMethod(Type reportType)
    {
        foreach (MethodInfo candidate in reportType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (candidate.Name != "ExportByReportName")
            {
                continue;
            }

            ParameterInfo[] parameters = candidate.GetParameters();
            if (parameters.Length == 4 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(string) && parameters[3].ParameterType == typeof(string))
            {
                return candidate;
            }
        }

        throw new MissingMethodException(reportType.FullName, "ExportByReportName(string,string,ExportFormat,string)");
    }

    /// <summary>
    /// Matches the five-parameter overload. Its first parameter type is compared by full name
    /// string, and position 3, the export format, is not checked.
    /// </summary>
    private static MethodInfo FindCashBookExportByReportNameMethod(Type reportType)
    {
        foreach (MethodInfo candidate in reportType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (candidate.Name != "ExportByReportName")
            {
                continue;
            }

            ParameterInfo[] parameters = candidate.GetParameters();
            if (parameters.Length == 5 && parameters[0].ParameterType.FullName == "TelroNex.GL.CashBook.CashBookType" && parameters[1].ParameterType == typeof(string) && parameters[2].ParameterType == typeof(string) && parameters[4].ParameterType == typeof(string))
            {
                return candidate;
            }
        }

        throw new MissingMethodException(reportType.FullName, "ExportByReportName(CashBookType,string,string,ExportFormat,string)");
    }

    /// <summary>
    /// Returns the first enum member whose name contains pdf in any case, in the order
    /// Enum.GetNames gives. The substring test alone already covers the two exact-name tests before
    /// it.
    /// </summary>
    private static object CreatePdfExportFormat(Type exportFormatType)
    {
        if (!exportFormatType.IsEnum)
        {
            throw new InvalidOperationException("TelroNex export format type is not an enum: " + exportFormatType.FullName);
        }

        foreach (string name in Enum.GetNames(exportFormatType))
        {
            if (string.Equals(name, "Pdf", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "PDF", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOf("Pdf", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Enum.Parse(exportFormatType, name);
            }
        }

        throw new InvalidOperationException("TelroNex export format enum does not expose a PDF value: " + exportFormatType.FullName);
    }

    /// <summary>
    /// Default report names come first, up to 20, then saved report names, up to 100, each ordered
    /// by AutoKey. Duplicates are dropped, and a failing query contributes nothing instead of
    /// throwing.
    /// </summary>
    private List<string> LoadTelroNexReportNames(string reportDocumentType)
    {
        List<string> names = new List<string>();
        AddReportNames(names, "SELECT TOP 20 ReportName FROM DefaultReport WHERE ReportType = '" + Sql(reportDocumentType) + "' ORDER BY AutoKey");
        AddReportNames(names, "SELECT TOP 100 ReportName FROM Report WHERE ReportType = '" + Sql(reportDocumentType) + "' ORDER BY AutoKey");
        return names;
    }

    /// <summary>
    /// Returns a WHERE-clause fragment without the WHERE keyword, or an empty string when the
    /// command names nothing. An exact reportType takes precedence over reportTypeLike, which takes
    /// precedence over document.
    /// </summary>
    private static string TelroNexReportTemplateFilter(IDictionary<string, object> command)
    {
        string exactReportType = Optional(command, "reportType", "");
        if (!string.IsNullOrWhiteSpace(exactReportType))
        {
            return "ReportType = '" + Sql(exactReportType) + "'";
        }

        string like = Optional(command, "reportTypeLike", "");
        if (!string.IsNullOrWhiteSpace(like))
        {
            return "ReportType LIKE '%" + Sql(like) + "%'";
        }

        string document = Optional(command, "document", "");
        if (string.IsNullOrWhiteSpace(document))
        {
            return "";
        }

        string normalized = document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        // Debtor and creditor statement aliases produce the same filter, matching any report type
        // that contains Statement.
        if (normalized == "statement" || normalized == "debtor-statement" || normalized == "customer-statement" || normalized == "ar-statement")
        {
            return "ReportType LIKE '%Statement%'";
        }
        if (normalized == "creditor-statement" || normalized == "supplier-statement" || normalized == "ap-statement")
        {
            return "ReportType LIKE '%Statement%'";
        }

        // Known document aliases get an exact match. Anything else becomes a LIKE on the trimmed
        // original text, so "Packing List" yields a match on report types containing Packing List.
        string mapped = ReportTypeForDocument(normalized);
        if (!string.IsNullOrWhiteSpace(mapped))
        {
            return "ReportType = '" + Sql(mapped) + "'";
        }

        return "ReportType LIKE '%" + Sql(document.Trim()) + "%'";
    }

    /// <summary>
    /// Expects text already normalized to lowercase hyphenated form, so "Sales Order" must arrive
    /// as sales-order. Unknown keys return an empty string, which callers treat as no mapping.
    /// </summary>
    private static string ReportTypeForDocument(string normalized)
    {
        if (normalized == "invoice" || normalized == "sales-invoice" || normalized == "iv") return "Invoice Document";
        if (normalized == "sales-order" || normalized == "so") return "Sales Order Document";
        if (normalized == "delivery-order" || normalized == "do") return "Delivery Order Document";
        if (normalized == "cash-sale" || normalized == "cs") return "Cash Sale Document";
        if (normalized == "quotation" || normalized == "qt") return "Quotation Document";
        if (normalized == "advanced-quotation" || normalized == "aq") return "Advanced Quotation Document";
        if (normalized == "sales-credit-note" || normalized == "credit-note" || normalized == "cn") return "Credit Note Document";
        if (normalized == "sales-debit-note" || normalized == "debit-note" || normalized == "dn") return "Debit Note Document";
        if (normalized == "purchase-order" || normalized == "po") return "Purchase Order Document";
        if (normalized == "goods-received-note" || normalized == "grn") return "Goods Received Note Document";
        if (normalized == "purchase-invoice" || normalized == "pi") return "Purchase Invoice Document";
        if (normalized == "purchase-return" || normalized == "pr") return "Purchase Return Document";
        if (normalized == "cash-purchase" || normalized == "cp") return "Cash Purchase Document";
        if (normalized == "stock-adjustment") return "Stock Adjustment Document";
        if (normalized == "stock-receive") return "Stock Receive Document";
        if (normalized == "stock-issue") return "Stock Issue Document";
        if (normalized == "stock-transfer") return "Stock Transfer Document";
        if (normalized == "stock-take") return "Stock Take Document";
        if (normalized == "stock-write-off") return "Stock Write Off Document";
        if (normalized == "stock-uom-conversion") return "Stock UOM Conversion Document";
        if (normalized == "stock-update-cost") return "Stock Update Cost Document";
        if (normalized == "payment-voucher" || normalized == "cash-payment" || normalized == "pv") return "Payment Voucher";
        if (normalized == "official-receipt" || normalized == "cash-receipt" || normalized == "or") return "Official Receipt";
        if (normalized == "journal-entry" || normalized == "journal-voucher" || normalized == "jv") return "Journal Entry Document";
        if (normalized == "ar-invoice") return "AR Invoice Listing";
        if (normalized == "ap-invoice") return "AP Invoice Listing";
        if (normalized == "ar-payment") return "AR Payment Listing";
        if (normalized == "ap-payment") return "AP Payment Listing";
        return "";
    }

    /// <summary>
    /// Looks up GetDataTable(string, bool, object[]) on dbSetting by reflection on each call. Any
    /// exception, a missing method, or a result without a ReportName column leaves names unchanged,
    /// and names already in the list, compared case-sensitively, are skipped.
    /// </summary>
    private void AddReportNames(List<string> names, string sql)
    {
        try
        {
            MethodInfo getDataTable = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(bool), typeof(object[]) }, null);
            if (getDataTable == null) return;
            DataTable table = Invoke(getDataTable, dbSetting, new object[] { sql, false, new object[0] }) as DataTable;
            if (table == null || !table.Columns.Contains("ReportName")) return;
            foreach (DataRow row in table.Rows)
            {
                string name = Convert.ToString(row["ReportName"]);
                if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name))
                {
                    names.Add(name);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Installs templates for the requested name only when it is not already listed, then tries
    /// every fallback name for the document type. Each insert checks again for an existing entry,
    /// so repeated calls do not add duplicates.
    /// </summary>
    private void EnsureBuiltInReportTemplateAvailable(TelroNexDocumentReportSpec spec, string requestedReportName)
    {
        List<string> existing = LoadTelroNexReportNames(spec.ReportDocumentType);
        byte[] template;
        if (!string.IsNullOrWhiteSpace(requestedReportName) && !existing.Contains(requestedReportName) && TryLoadBuiltInReportTemplate(spec.ReportDocumentType, requestedReportName, out template))
        {
            InsertReportTemplateIfMissing(requestedReportName, spec.ReportDocumentType, template);
        }

        foreach (string fallbackName in spec.FallbackReportNames)
        {
            byte[] fallbackTemplate;
            if (TryLoadBuiltInReportTemplate(spec.ReportDocumentType, fallbackName, out fallbackTemplate))
            {
                InsertReportTemplateIfMissing(fallbackName, spec.ReportDocumentType, fallbackTemplate);
            }
        }
    }

    /// <summary>
    /// Searches the archive in the install path first, then the one in its ms-MY subfolder.
    /// Archives that are missing, lack Header.xml, or have no matching or present entry are
    /// skipped, and the first entry found ends the search.
    /// </summary>
    private static bool TryLoadBuiltInReportTemplate(string reportType, string reportName, out byte[] template)
    {
        template = null;
        string installPath = TelroNexAssemblyLoader.TelroNexInstallPath;
        string[] candidates = new string[] {
            Path.Combine(installPath, "report.dat"),
            Path.Combine(installPath, "ms-MY", "report.dat")
        };

        foreach (string candidate in candidates)
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(candidate))
            {
                System.IO.Compression.ZipArchiveEntry headerEntry = archive.GetEntry("Header.xml");
                if (headerEntry == null)
                {
                    continue;
                }

                string headerText;
                using (StreamReader reader = new StreamReader(headerEntry.Open(), Encoding.UTF8, true))
                {
                    headerText = reader.ReadToEnd();
                }

                string fileName = FindBuiltInReportFileName(headerText, reportType, reportName);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                System.IO.Compression.ZipArchiveEntry entry = archive.GetEntry(fileName);
                if (entry == null)
                {
                    continue;
                }

                using (Stream stream = entry.Open())
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    template = memory.ToArray();
                    // The search ends here even when the entry is empty, returning false without
                    // checking the second archive.
                    return template.Length > 0;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The pattern requires ReportName, ReportType, Attributes and Filename in that order inside
    /// each Report element. Attributes may be self-closing or have content, and lazy groups stop at
    /// the first closing tag. Name and type are compared ignoring case after entity decoding, and
    /// the first match wins.
    /// </summary>
    private static string FindBuiltInReportFileName(string headerText, string reportType, string reportName)
    {
        MatchCollection pairs = Regex.Matches(
            headerText,
            "<Report>\\s*<ReportName>(.*?)</ReportName>\\s*<ReportType>(.*?)</ReportType>\\s*<Attributes(?:\\s*/\\s*>|[^>]*>.*?</Attributes>)\\s*<Filename>(.*?)</Filename>\\s*</Report>",
            RegexOptions.Singleline);

        foreach (Match pair in pairs)
        {
            string name = DecodeXml(pair.Groups[1].Value);
            string type = DecodeXml(pair.Groups[2].Value);
            if (string.Equals(name, reportName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(type, reportType, StringComparison.OrdinalIgnoreCase))
            {
                return DecodeXml(pair.Groups[3].Value);
            }
        }

        return "";
    }

    /// <summary>
    /// The report list is reloaded before connecting, and the SQL statement checks again for the
    /// same name and type, so an existing template is never overwritten.
    /// </summary>
    private void InsertReportTemplateIfMissing(string reportName, string reportType, byte[] template)
    {
        List<string> existing = LoadTelroNexReportNames(reportType);
        if (existing.Contains(reportName))
        {
            return;
        }

        // The connection string is read from dbSetting by property name, and a blank value stops
        // the bootstrap with an exception instead of attempting a connection.
        string connectionString = Convert.ToString(GetProperty(dbSetting, "ConnectionString"));
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("TelroNex DBSetting did not expose a connection string for report template bootstrap.");
        }

        using (SqlConnection conn = new SqlConnection(connectionString))
        using (SqlCommand cmd = conn.CreateCommand())
        {
            cmd.CommandTimeout = 30;
            cmd.CommandText = "IF NOT EXISTS (SELECT 1 FROM Report WHERE ReportName = @ReportName AND ReportType = @ReportType) INSERT INTO Report (ReportName, ReportType, ReportTemplate, Guid) VALUES (@ReportName, @ReportType, @ReportTemplate, @Guid)";
            cmd.Parameters.Add("@ReportName", SqlDbType.NVarChar, 200).Value = reportName;
            cmd.Parameters.Add("@ReportType", SqlDbType.NVarChar, 200).Value = reportType;
            // The parameter size is set to the template length so the full byte array is sent.
            // Each inserted row gets a fresh Guid.
            cmd.Parameters.Add("@ReportTemplate", SqlDbType.VarBinary, template.Length).Value = template;
            cmd.Parameters.Add("@Guid", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
            conn.Open();
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reverses only the five predefined XML entities. Numeric character references are left as
    /// they are.
    /// </summary>
    private static string DecodeXml(string value)
    {
        return (value ?? "")
            .Replace("&amp;", "&")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&apos;", "'");
    }

    /// <summary>
    /// Tries report names in order: requested name, then account book names, then fallbacks,
    /// skipping duplicates case-sensitively. Returns the first name whose export leaves a file at
    /// outPath.
    /// </summary>
    private static string ExportTelroNexReportWithFallbackNames(
        MethodInfo export,
        object report,
        string docNo,
        string outPath,
        object exportFormat,
        string requestedReportName,
        IEnumerable<string> accountBookReportNames,
        IEnumerable<string> fallbackReportNames)
    {
        List<string> candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedReportName)) candidates.Add(requestedReportName);
        foreach (string name in accountBookReportNames)
        {
            if (!string.IsNullOrWhiteSpace(name) && !candidates.Contains(name)) candidates.Add(name);
        }
        foreach (string candidate in fallbackReportNames)
        {
            if (!candidates.Contains(candidate)) candidates.Add(candidate);
        }

        Exception lastError = null;
        foreach (string candidate in candidates)
        {
            try
            {
                // Removing any earlier file first means a file present after the call was written
                // by this attempt, not left over from a previous one.
                if (File.Exists(outPath)) File.Delete(outPath);
                // The argument order, docNo, outPath, exportFormat, name, matches the
                // four-parameter overload found by FindExportByReportNameMethod.
                Invoke(export, report, new object[] { docNo, outPath, exportFormat, candidate });
                // A call that returns without writing a file is not an error here, so the loop
                // simply moves on to the next name.
                if (File.Exists(outPath)) return candidate;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // Reached when no candidate produced a file. The inner exception is the last one thrown,
        // or null if every attempt returned without writing.
        throw new InvalidOperationException("Unable to export TelroNex report using known report names. Last error: " + (lastError == null ? "" : lastError.Message), lastError);
    }

    /// <summary>
    /// This follows the same rules as ExportTelroNexReportWithFallbackNames. The only difference
    /// is that cashBookType goes first in the argument list, matching the five-parameter overload.
    /// </summary>
    private static string ExportTelroNexCashBookReportWithFallbackNames(
        MethodInfo export,
        object report,
        object cashBookType,
        string docNo,
        string outPath,
        object exportFormat,
        string requestedReportName,
        IEnumerable<string> accountBookReportNames,
        IEnumerable<string> fallbackReportNames)
    {
        // The candidate list is built the same way as in the four-parameter version: requested
        // name, then account book names, then fallbacks.
        List<string> candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedReportName)) candidates.Add(requestedReportName);
        foreach (string name in accountBookReportNames)
        {
            if (!string.IsNullOrWhiteSpace(name) && !candidates.Contains(name)) candidates.Add(name);
        }
        foreach (string candidate in fallbackReportNames)
        {
            if (!candidates.Contains(candidate)) candidates.Add(candidate);
        }

        Exception lastError = null;
        foreach (string candidate in candidates)
        {
            try
            {
                // Deleting the old output before each attempt makes the existence check below
                // specific to this candidate.
                if (File.Exists(outPath)) File.Delete(outPath);
                // The argument order matches the overload selected by
                // FindCashBookExportByReportNameMethod.
                Invoke(export, report, new object[] { cashBookType, docNo, outPath, exportFormat, candidate });
                if (File.Exists(outPath)) return candidate;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }

        // The inner exception is null when no attempt threw but none wrote a file.
        throw new InvalidOperationException("Unable to export TelroNex cash book report using known report names. Last error: " + (lastError == null ? "" : lastError.Message), lastError);
    }
}
