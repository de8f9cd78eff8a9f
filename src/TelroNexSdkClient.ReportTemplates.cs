/*
 * Builds a printable HTML sales report from a DataTable and supports exporting document reports
 * through the accounting SDK by reflection. For the HTML report, rows are filtered by an optional
 * date range, counted and totalled, and rendered up to a row cap; small helpers read loosely named
 * columns and command options. For SDK exports, report names are read from the database, and
 * missing built-in templates are copied from a zip archive in the install folder into the Report
 * table. Export is then retried over a list of candidate names until a file appears at the output
 * path. SDK methods are found by name and parameter shape, so this code does not reference the SDK
 * types directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Renders a complete HTML page in one pass over the table. Every row inside the date range is
    /// counted and added to the total, while maxRows above zero caps only the rows that are
    /// rendered. For example, 250 matching rows with maxRows 100 give Documents 250, Rows Shown
    /// 100, a total over all 250 rows and a truncation note. A null table yields the header, zero
    /// metrics and the empty-state row.
    /// </summary>
    private static string BuildSalesReportHtmlDocument(
        string title,
        DataTable table,
        bool hasFromDate,
        DateTime fromDate,
        bool hasToDate,
        DateTime toDate,
        int maxRows)
    {
        decimal total = 0m;
        int includedRows = 0;
        int renderedRows = 0;
        StringBuilder rows = new StringBuilder();

        if (table != null)
        {
            foreach (DataRow row in table.Rows)
            {
                // Rows outside the date range add nothing to the count or the total.
                if (!IncludeReportRow(row, table, hasFromDate, fromDate, hasToDate, toDate)) continue;
                includedRows++;
                // The amount comes from the first of FinalTotal, NetTotal and Total whose value
                // parses, or 0 when none does.
                decimal amount = FirstDecimal(row, table, "FinalTotal", "NetTotal", "Total");
                total += amount;
                // This uses continue rather than break, so rows past the cap still count toward
                // includedRows and total. A maxRows of 0 or less means no cap.
                if (maxRows > 0 && renderedRows >= maxRows) continue;
                renderedRows++;
                rows.Append("<tr>");
                // Every cell goes through Html, and a column that is absent from the table renders
                // as an empty cell.
                rows.Append("<td>").Append(Html(FirstText(row, table, "DocNo"))).Append("</td>");
                rows.Append("<td>").Append(Html(FormatDate(FirstText(row, table, "DocDate")))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(row, table, "DebtorCode", "AccNo"))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(row, table, "DebtorName", "CompanyName"))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(row, table, "Description"))).Append("</td>");
                // N2 with the invariant culture gives comma thousands separators and two decimals,
                // so 1234.5 renders as "1,234.50".
                rows.Append("<td class=\"num\">").Append(Html(amount.ToString("N2", CultureInfo.InvariantCulture))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(row, table, "Cancelled"))).Append("</td>");
                rows.Append("</tr>");
            }
        }

        // A missing bound shows as Start or End. With only a to-date set, this reads "Start to "
        // followed by that date in yyyy-MM-dd.
        string period = (hasFromDate ? fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "Start")
            + " to "
            + (hasToDate ? toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "End");

        StringBuilder html = new StringBuilder();
        html.AppendLine("<!doctype html>");
        html.AppendLine("<html lang=\"en\">");
        html.AppendLine("<head>");
        html.AppendLine("<meta charset=\"utf-8\">");
        html.AppendLine("<title>" + Html(title) + "</title>");
        // The stylesheet is inlined so the page renders on its own. The print rules keep table
        // rows and the summary from splitting across pages.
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
        // The Generated stamp uses local time at the moment of rendering, not a time taken from
        // the data.
        html.AppendLine("<div class=\"meta\"><span>Source: TelroNex Accounting 2.2 SDK</span><span>Company: " + Html("") + "</span><span>Period: " + Html(period) + "</span><span>Generated: " + Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "</span></div>");
        html.AppendLine("</header>");
        html.AppendLine("<section class=\"summary\">");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Documents</div><div class=\"value\">" + includedRows.ToString(CultureInfo.InvariantCulture) + "</div></div>");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Rows Shown</div><div class=\"value\">" + renderedRows.ToString(CultureInfo.InvariantCulture) + "</div></div>");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Total</div><div class=\"value\">" + Html(total.ToString("N2", CultureInfo.InvariantCulture)) + "</div></div>");
        html.AppendLine("</section>");
        // The note appears only when the cap actually hid rows. When includedRows equals maxRows,
        // no note is shown.
        if (maxRows > 0 && includedRows > maxRows)
        {
            html.AppendLine("<div class=\"note\">This report matched " + includedRows.ToString(CultureInfo.InvariantCulture) + " documents. Showing first " + maxRows.ToString(CultureInfo.InvariantCulture) + " rows for readable PDF output. Increase maxRows or narrow the date range for full detail.</div>");
        }
        html.AppendLine("<table>");
        html.AppendLine("<thead><tr><th>Doc No</th><th>Date</th><th>Debtor</th><th>Name</th><th>Description</th><th class=\"num\">Amount</th><th>Cancelled</th></tr></thead>");
        html.AppendLine("<tbody>");
        // The rows built in the loop above are placed inside tbody here.
        html.Append(rows.ToString());
        // This tests includedRows rather than renderedRows, so the empty-state row appears only
        // when nothing matched the period.
        if (includedRows == 0)
        {
            html.AppendLine("<tr><td colspan=\"7\">No sales documents found for this period.</td></tr>");
        }
        html.AppendLine("</tbody>");
        // colspan 5 puts the grand total under Amount, the sixth of the seven columns.
        html.AppendLine("<tfoot><tr><td colspan=\"5\">Grand Total</td><td class=\"num\">" + Html(total.ToString("N2", CultureInfo.InvariantCulture)) + "</td><td></td></tr></tfoot>");
        html.AppendLine("</table>");
        html.AppendLine("</body>");
        html.AppendLine("</html>");
        return html.ToString();
    }

    /// <summary>
    /// Applies the same filter as the report builder, so the result matches the Documents metric. A
    /// null table gives 0.
    /// </summary>
    private static int CountIncludedRows(DataTable table, bool hasFromDate, DateTime fromDate, bool hasToDate, DateTime toDate)
    {
        if (table == null) return 0;
        int count = 0;
        foreach (DataRow row in table.Rows)
        {
            if (IncludeReportRow(row, table, hasFromDate, fromDate, hasToDate, toDate)) count++;
        }
        return count;
    }

    /// <summary>
    /// A row is kept unless its DocDate parses and falls outside the bounds. A table without
    /// DocDate, a DBNull value or unparseable text keeps the row. Only the date parts are compared
    /// and both bounds are inclusive, so a row timed late on the to-date is still kept.
    /// </summary>
    private static bool IncludeReportRow(DataRow row, DataTable table, bool hasFromDate, DateTime fromDate, bool hasToDate, DateTime toDate)
    {
        if (!table.Columns.Contains("DocDate")) return true;
        DateTime docDate;
        if (!DateTime.TryParse(Convert.ToString(row["DocDate"], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out docDate)) return true;
        if (hasFromDate && docDate.Date < fromDate.Date) return false;
        if (hasToDate && docDate.Date > toDate.Date) return false;
        return true;
    }

    /// <summary>
    /// Returns the value of the first listed column that exists, even when that value is empty;
    /// later columns are not tried. For example, if DebtorCode exists but is blank, the result is
    /// "" even when AccNo holds a value. DBNull converts to "".
    /// </summary>
    private static string FirstText(DataRow row, DataTable table, params string[] columns)
    {
        foreach (string column in columns)
        {
            if (table.Columns.Contains(column)) return Convert.ToString(row[column], CultureInfo.InvariantCulture);
        }
        return "";
    }

    /// <summary>
    /// Unlike FirstText, this skips to the next column when a value does not parse.
    /// NumberStyles.Any also accepts thousands separators, currency symbols and parentheses. For
    /// example, FinalTotal as DBNull and NetTotal as "1,200.00" give 1200.
    /// </summary>
    private static decimal FirstDecimal(DataRow row, DataTable table, params string[] columns)
    {
        foreach (string column in columns)
        {
            if (!table.Columns.Contains(column)) continue;
            decimal value;
            if (decimal.TryParse(Convert.ToString(row[column], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return value;
        }
        return 0m;
    }

    /// <summary>
    /// Parseable values are reduced to yyyy-MM-dd and lose their time. Any other text is returned
    /// unchanged, so odd values still appear in the cell.
    /// </summary>
    private static string FormatDate(string value)
    {
        DateTime parsed;
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
            ? parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// The ampersand is replaced first, so the entities produced by the later replacements are not
    /// escaped a second time. Null becomes "".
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
    /// Returns the fallback for null, empty, non-integer or out-of-range text.
    /// </summary>
    private static int ParseOptionalInt(string value, int fallback)
    {
        int parsed;
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Uses -1 as the fallback when no key yields an integer.
    /// </summary>
    private static int OptionalInt(IDictionary<string, object> command, string[] keys)
    {
        return OptionalInt(command, keys, -1);
    }

    /// <summary>
    /// Only the first key present is used. If its value does not parse, the fallback is returned
    /// without trying later keys.
    /// </summary>
    private static int OptionalInt(IDictionary<string, object> command, string[] keys, int fallback)
    {
        if (command == null || keys == null) return fallback;
        foreach (string key in keys)
        {
            if (!Has(command, key)) continue;
            return ParseOptionalInt(Convert.ToString(command[key]), fallback);
        }
        return fallback;
    }

    /// <summary>
    /// Unlike OptionalInt, a key whose value is null or whitespace is skipped and the next key is
    /// tried. The first non-blank value wins.
    /// </summary>
    private static string OptionalAnyReport(IDictionary<string, object> command, string[] keys, string fallback)
    {
        if (command == null || keys == null) return fallback;
        foreach (string key in keys)
        {
            if (Has(command, key) && command[key] != null)
            {
                string value = Convert.ToString(command[key], CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
        }
        return fallback;
    }

    /// <summary>
    /// bool.TryParse accepts only "true" or "false", in any case. Values such as "1" or "yes" give
    /// the fallback.
    /// </summary>
    private static bool OptionalBoolReport(IDictionary<string, object> command, string key, bool fallback)
    {
        if (command == null || !Has(command, key) || command[key] == null) return fallback;
        bool parsed;
        return bool.TryParse(Convert.ToString(command[key], CultureInfo.InvariantCulture), out parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Lowercases the value and turns underscores and spaces into hyphens, so "Open Item" becomes
    /// "open-item" and maps to OpenItemOnly. Empty or unrecognised input gives the debtor or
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
    /// Uses the same normalisation as StatementTypeName. Empty or unrecognised input gives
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
    /// Reads a public instance property of the criteria object. When that property is null, a new
    /// instance of its type is made with the parameterless constructor. ByOne(string) is then
    /// called on it. A missing or unreadable property returns quietly, but a filter type without
    /// ByOne(string) throws MissingMethodException.
    /// </summary>
    private static void SetReportFilterByOne(object criteria, string propertyName, string value)
    {
        PropertyInfo property = criteria.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property == null || !property.CanRead) return;
        object filter = property.GetValue(criteria, null);
        if (filter == null)
        {
            filter = Activator.CreateInstance(property.PropertyType);
            if (property.CanWrite) property.SetValue(criteria, filter, null);
        }
        MethodInfo byOne = filter.GetType().GetMethod("ByOne", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (byOne == null) throw new MissingMethodException(filter.GetType().FullName, "ByOne(string)");
        Invoke(byOne, filter, new object[] { value });
    }

    /// <summary>
    /// Matches by name and by four parameters with string at positions 0, 1 and 3. Position 2, the
    /// export format in the exception text, is not type-checked. The first overload of this shape
    /// that reflection returns is used, and the caller must pass arguments in that order.
    /// </summary>
    private static MethodInfo FindExportByReportNameMethod(Type reportType)
    {
        foreach (MethodInfo method in reportType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (method.Name != "ExportByReportName") continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 4) continue;
            if (parameters[0].ParameterType != typeof(string)) continue;
            if (parameters[1].ParameterType != typeof(string)) continue;
            if (parameters[3].ParameterType != typeof(string)) continue;
            return method;
        }
        throw new MissingMethodException(reportType.FullName, "ExportByReportName(string,string,ExportFormat,string)");
    }

    /// <summary>
    /// This is the cash book form with five parameters. The first parameter is matched by the full
    /// name of its type as a string, so no reference to that type is needed here.
    /// </summary>
    private static MethodInfo FindCashBookExportByReportNameMethod(Type reportType)
    {
        foreach (MethodInfo method in reportType.GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            if (method.Name != "ExportByReportName") continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 5) continue;
            if (parameters[0].ParameterType.FullName != "TelroNex.GL.CashBook.CashBookType") continue;
            if (parameters[1].ParameterType != typeof(string)) continue;
            if (parameters[2].ParameterType != typeof(string)) continue;
            if (parameters[4].ParameterType != typeof(string)) continue;
            return method;
        }
        throw new MissingMethodException(reportType.FullName, "ExportByReportName(CashBookType,string,string,ExportFormat,string)");
    }

    /// <summary>
    /// Returns the first member of the enum, in Enum.GetNames order, whose name contains pdf in any
    /// case. It throws when the type is not an enum or when no member name matches.
    /// </summary>
    private static object CreatePdfExportFormat(Type exportFormatType)
    {
        if (!exportFormatType.IsEnum)
        {
            throw new InvalidOperationException("TelroNex export format type is not an enum: " + exportFormatType.FullName);
        }

        foreach (string name in Enum.GetNames(exportFormatType))
        {
            if (string.Equals(name, "Pdf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "PDF", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("Pdf", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Enum.Parse(exportFormatType, name);
            }
        }

        throw new InvalidOperationException("TelroNex export format enum does not expose a PDF value: " + exportFormatType.FullName);
    }

    /// <summary>
    /// Collects up to 20 default names and then up to 100 user names for the report type, each
    /// ordered by AutoKey. Defaults come first and duplicates are dropped.
    /// </summary>
    private List<string> LoadTelroNexReportNames(string reportDocumentType)
    {
        List<string> names = new List<string>();
        AddReportNames(names, "SELECT TOP 20 ReportName FROM DefaultReport WHERE ReportType = '" + Sql(reportDocumentType) + "' ORDER BY AutoKey");
        AddReportNames(names, "SELECT TOP 100 ReportName FROM Report WHERE ReportType = '" + Sql(reportDocumentType) + "' ORDER BY AutoKey");
        return names;
    }

    /// <summary>
    /// Returns a WHERE fragment, or "" for no filter. Precedence is reportType (exact match), then
    /// reportTypeLike (substring), then a document alias. For example, document "Sales_Order"
    /// normalises to "sales-order" and gives ReportType = 'Sales Order Document'. An unknown value
    /// such as "Aging" gives a LIKE on '%Aging%'.
    /// </summary>
    private static string TelroNexReportTemplateFilter(IDictionary<string, object> command)
    {
        string reportType = Optional(command, "reportType", "");
        if (!string.IsNullOrWhiteSpace(reportType)) return "ReportType = '" + Sql(reportType) + "'";

        string reportTypeLike = Optional(command, "reportTypeLike", "");
        if (!string.IsNullOrWhiteSpace(reportTypeLike)) return "ReportType LIKE '%" + Sql(reportTypeLike) + "%'";

        string document = Optional(command, "document", "");
        if (string.IsNullOrWhiteSpace(document)) return "";

        string normalized = document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        // Debtor and creditor statement aliases both resolve to the same substring filter on
        // Statement.
        if (normalized == "statement" || normalized == "debtor-statement" || normalized == "customer-statement" || normalized == "ar-statement")
        {
            return "ReportType LIKE '%Statement%'";
        }
        if (normalized == "creditor-statement" || normalized == "supplier-statement" || normalized == "ap-statement")
        {
            return "ReportType LIKE '%Statement%'";
        }

        string exactReportType = ReportTypeForDocument(normalized);
        if (!string.IsNullOrWhiteSpace(exactReportType)) return "ReportType = '" + Sql(exactReportType) + "'";

        // The trimmed original text is used here, not the normalised form, so its case and spaces
        // are kept in the LIKE pattern.
        return "ReportType LIKE '%" + Sql(document.Trim()) + "%'";
    }

    /// <summary>
    /// Expects input already lowercased and hyphenated. It returns "" when the alias is not known.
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
    /// Looks up GetDataTable(string, bool, object[]) on dbSetting by reflection and runs the query
    /// through it. A missing method or a failed query leaves the list as it was, although names
    /// added before a failure stay in it. Duplicates are checked case-sensitively.
    /// </summary>
    private void AddReportNames(List<string> names, string sql)
    {
        try
        {
            MethodInfo getDataTable = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(bool), typeof(object[]) }, null);
            if (getDataTable == null) return;
            DataTable data = Invoke(getDataTable, dbSetting, new object[] { sql, false, new object[] { } }) as DataTable;
            // A result without a ReportName column adds nothing.
            if (data == null || !data.Columns.Contains("ReportName")) return;
            foreach (DataRow row in data.Rows)
            {
                string reportName = Convert.ToString(row["ReportName"]);
                if (!string.IsNullOrWhiteSpace(reportName) && !names.Contains(reportName)) names.Add(reportName);
            }
        }
        catch
        {
            // Report discovery is best-effort only.
        }
    }

    /// <summary>
    /// Seeds the requested name first, but only when it is not already listed and the archive holds
    /// it. Each fallback name is then attempted; InsertReportTemplateIfMissing repeats the
    /// existence check for those. An archive that exists but cannot be opened throws from here.
    /// </summary>
    private void EnsureBuiltInReportTemplateAvailable(TelroNexDocumentReportSpec spec, string requestedReportName)
    {
        List<string> existing = LoadTelroNexReportNames(spec.ReportDocumentType);

        // The requested name is compared case-sensitively against the names read from the
        // database.
        if (!string.IsNullOrWhiteSpace(requestedReportName) && !existing.Contains(requestedReportName))
        {
            byte[] requestedTemplate;
            if (TryLoadBuiltInReportTemplate(spec.ReportDocumentType, requestedReportName, out requestedTemplate))
            {
                InsertReportTemplateIfMissing(requestedReportName, spec.ReportDocumentType, requestedTemplate);
            }
        }

        foreach (string fallbackName in spec.FallbackReportNames)
        {
            byte[] template;
            if (TryLoadBuiltInReportTemplate(spec.ReportDocumentType, fallbackName, out template))
            {
                InsertReportTemplateIfMissing(fallbackName, spec.ReportDocumentType, template);
            }
        }
    }

    /// <summary>
    /// Searches report.dat in the install folder first and then in its culture subfolder. The first
    /// archive whose Header.xml lists the name and type, and that contains the named entry,
    /// supplies the bytes.
    /// </summary>
    private static bool TryLoadBuiltInReportTemplate(string reportType, string reportName, out byte[] template)
    {
        template = null;
        string installPath = TelroNexAssemblyLoader.TelroNexInstallPath;
        string[] candidates = new string[]
        {
            Path.Combine(installPath, "report.dat"),
            Path.Combine(installPath, "ms-MY", "report.dat")
        };

        foreach (string candidate in candidates)
        {
            if (!File.Exists(candidate)) continue;
            // The using block closes the archive even when a continue skips to the next candidate.
            using (ZipArchive archive = ZipFile.OpenRead(candidate))
            {
                ZipArchiveEntry header = archive.GetEntry("Header.xml");
                if (header == null) continue;
                string headerText;
                // Reads the header as UTF-8, and a byte-order mark is honoured when present.
                using (StreamReader reader = new StreamReader(header.Open(), Encoding.UTF8, true)) headerText = reader.ReadToEnd();
                string filename = FindBuiltInReportFileName(headerText, reportType, reportName);
                if (string.IsNullOrWhiteSpace(filename)) continue;
                ZipArchiveEntry report = archive.GetEntry(filename);
                if (report == null) continue;
                using (Stream stream = report.Open())
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    template = memory.ToArray();
                    // Returns at this point even for a zero-length entry, giving false without
                    // trying the second archive.
                    return template.Length > 0;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Finds entries with a regular expression instead of an XML parser. Each entry must list
    /// ReportName, ReportType, Attributes (self-closing or with content) and Filename in that
    /// order; entries in another order or with other elements are not matched. Singleline lets
    /// values span lines. Name and type are compared ignoring case, and the decoded Filename is
    /// returned.
    /// </summary>
    private static string FindBuiltInReportFileName(string headerText, string reportType, string reportName)
    {
        MatchCollection matches = Regex.Matches(
            headerText,
            @"<Report>\s*<ReportName>(.*?)</ReportName>\s*<ReportType>(.*?)</ReportType>\s*<Attributes(?:\s*/\s*>|[^>]*>.*?</Attributes>)\s*<Filename>(.*?)</Filename>\s*</Report>",
            RegexOptions.Singleline);
        foreach (Match match in matches)
        {
            string itemName = DecodeXml(match.Groups[1].Value);
            string itemType = DecodeXml(match.Groups[2].Value);
            if (string.Equals(itemName, reportName, StringComparison.OrdinalIgnoreCase) && string.Equals(itemType, reportType, StringComparison.OrdinalIgnoreCase))
            {
                return DecodeXml(match.Groups[3].Value);
            }
        }
        return "";
    }

    /// <summary>
    /// Re-reads the listed names before inserting. The SQL statement repeats the check itself with
    /// IF NOT EXISTS on both name and type, and all values are sent as typed parameters.
    /// </summary>
    private void InsertReportTemplateIfMissing(string reportName, string reportType, byte[] template)
    {
        List<string> existing = LoadTelroNexReportNames(reportType);
        if (existing.Contains(reportName)) return;

        // The connection string is read from the ConnectionString property of dbSetting. An empty
        // value throws before any connection is made.
        string connectionString = Convert.ToString(GetProperty(dbSetting, "ConnectionString"));
        if (string.IsNullOrWhiteSpace(connectionString)) throw new InvalidOperationException("TelroNex DBSetting did not expose a connection string for report template bootstrap.");

        using (SqlConnection connection = new SqlConnection(connectionString))
        using (SqlCommand command = connection.CreateCommand())
        {
            command.CommandTimeout = 30;
            command.CommandText = "IF NOT EXISTS (SELECT 1 FROM Report WHERE ReportName = @ReportName AND ReportType = @ReportType) INSERT INTO Report (ReportName, ReportType, ReportTemplate, Guid) VALUES (@ReportName, @ReportType, @ReportTemplate, @Guid)";
            command.Parameters.Add("@ReportName", SqlDbType.NVarChar, 200).Value = reportName;
            command.Parameters.Add("@ReportType", SqlDbType.NVarChar, 200).Value = reportType;
            // The parameter size is set to the template length so the whole byte array is sent.
            command.Parameters.Add("@ReportTemplate", SqlDbType.VarBinary, template.Length).Value = template;
            // Each inserted row gets a fresh Guid.
            command.Parameters.Add("@Guid", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
            connection.Open();
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reverses the five predefined XML entities. Numeric character references pass through
    /// unchanged.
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
    /// Candidate order is the requested name, then account book names, then fallback names, with
    /// duplicates dropped. Blank account book names are skipped. Success means a file exists at
    /// outPath after the call. An export that returns without writing a file moves on to the next
    /// name, just as one that throws does. The name that worked is returned.
    /// </summary>
    private static string ExportTelroNexReportWithFallbackNames(MethodInfo export, object report, string docNo, string outPath, object exportFormat, string requestedReportName, IEnumerable<string> accountBookReportNames, IEnumerable<string> fallbackReportNames)
    {
        List<string> candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedReportName)) candidates.Add(requestedReportName);
        foreach (string name in accountBookReportNames)
        {
            if (!string.IsNullOrWhiteSpace(name) && !candidates.Contains(name)) candidates.Add(name);
        }
        foreach (string name in fallbackReportNames)
        {
            if (!candidates.Contains(name)) candidates.Add(name);
        }

        Exception lastError = null;
        foreach (string candidate in candidates)
        {
            try
            {
                // The old output is deleted before each attempt so that a leftover file cannot
                // pass as success.
                if (File.Exists(outPath)) File.Delete(outPath);
                Invoke(export, report, new object[] { docNo, outPath, exportFormat, candidate });
                if (File.Exists(outPath)) return candidate;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }
        // lastError is null when the candidate list is empty or when every attempt finished
        // without throwing but wrote no file.
        throw new InvalidOperationException("Unable to export TelroNex report using known report names. Last error: " + (lastError == null ? "" : lastError.Message), lastError);
    }

    /// <summary>
    /// Works the same way as the document version, except the cash book type is passed as the
    /// leading argument. This matches the shape found by FindCashBookExportByReportNameMethod.
    /// </summary>
    private static string ExportTelroNexCashBookReportWithFallbackNames(MethodInfo export, object report, object cashBookType, string docNo, string outPath, object exportFormat, string requestedReportName, IEnumerable<string> accountBookReportNames, IEnumerable<string> fallbackReportNames)
    {
        List<string> candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(requestedReportName)) candidates.Add(requestedReportName);
        foreach (string name in accountBookReportNames)
        {
            if (!string.IsNullOrWhiteSpace(name) && !candidates.Contains(name)) candidates.Add(name);
        }
        foreach (string name in fallbackReportNames)
        {
            if (!candidates.Contains(name)) candidates.Add(name);
        }

        Exception lastError = null;
        foreach (string candidate in candidates)
        {
            try
            {
                if (File.Exists(outPath)) File.Delete(outPath);
                // The argument order must match the five-parameter overload: cash book type,
                // document number, path, format, report name.
                Invoke(export, report, new object[] { cashBookType, docNo, outPath, exportFormat, candidate });
                if (File.Exists(outPath)) return candidate;
            }
            catch (Exception ex)
            {
                lastError = ex;
            }
        }
        throw new InvalidOperationException("Unable to export TelroNex cash book report using known report names. Last error: " + (lastError == null ? "" : lastError.Message), lastError);
    }
}
