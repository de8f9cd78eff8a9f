/*
 * Builds HTML account statements from a statement DataSet and exports TelroNex documents to PDF by
 * reflecting over types from the loaded SDK assemblies. The statement renderer reads a Master, a
 * Detail and a debtor or creditor aging table and writes one self-contained HTML page with totals,
 * an optional row cap and an aging summary. The PDF export creates a report tool for the current
 * session, finds its export-by-report-name method, clears the target file, and passes the
 * requested, loaded and fallback report names to a helper that does the export. The written file
 * is then checked, read back, hashed and embedded as base64 in the result dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.IO.Pipes;
using System.Security.Principal;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Returns the full HTML text and writes no file. A maxRows of zero or less means no cap.
    /// Totals are summed over every detail row, even rows the cap hides, so the footer always
    /// covers the whole period.
    /// </summary>
    private static string BuildStatementReportHtmlDocument(string title, StatementReportData statement, int maxRows)
    {
        DataSet dataSet = statement.DataSet;
        // A null DataSet, or a missing table name, leaves these tables null, and every later
        // section checks for that before reading.
        DataTable master = dataSet == null ? null : dataSet.Tables["Master"];
        DataTable detail = dataSet == null ? null : dataSet.Tables["Detail"];
        // IsDebtor chooses both the aging table read here and the party code column used in the
        // detail rows.
        DataTable agingMaster = dataSet == null ? null : dataSet.Tables[statement.IsDebtor ? "DebtorAgingMaster" : "CreditorAgingMaster"];
        string partyCodeColumn = statement.IsDebtor ? "DebtorCode" : "CreditorCode";
        string accountNoColumn = "AccNo";
        DataRow masterRow = master != null && master.Rows.Count > 0 ? master.Rows[0] : null;
        // Without a master row the header shows the statement's PartyCode and a blank company
        // name.
        string accountNo = masterRow != null
            ? FirstText(masterRow, master, accountNoColumn)
            : statement.PartyCode;
        string companyName = masterRow != null
            ? FirstText(masterRow, master, "CompanyName")
            : "";
        // The balance comes from the master row, not from the last detail row, and feeds both the
        // summary card and the table footer.
        decimal balance = masterRow != null
            ? FirstDecimal(masterRow, master, "Balance")
            : 0M;
        decimal totalDebit = 0M;
        decimal totalCredit = 0M;
        // Counts every detail row, not just the rendered ones, so the Transactions card and the
        // truncation note show the true total.
        int rowCount = detail == null ? 0 : detail.Rows.Count;
        int exportedRows = 0;
        StringBuilder rows = new StringBuilder();
        if (detail != null)
        {
            foreach (DataRow row in detail.Rows)
            {
                // Totals build up before the cap check. With 120 rows and maxRows 50, rows 51 to
                // 120 are skipped but still summed.
                totalDebit += FirstDecimal(row, detail, "Debit");
                totalCredit += FirstDecimal(row, detail, "Credit");
                if (maxRows > 0 && exportedRows >= maxRows)
                {
                    continue;
                }
                exportedRows++;
                rows.Append("<tr>");
                // Each text cell goes through Html before it is appended, so values from the table
                // cannot break the markup.
                rows.Append("<td>").Append(Html(FormatDate(FirstText(row, detail, "DocDate", "DocDate2")))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(row, detail, "DocNo"))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(row, detail, "DocTypeString", "DocType"))).Append("</td>");
                // The column named by partyCodeColumn comes first, then its Group-prefixed form,
                // for example DebtorCode then GroupDebtorCode.
                rows.Append("<td>").Append(Html(FirstText(row, detail, partyCodeColumn, "Group" + partyCodeColumn))).Append("</td>");
                rows.Append("<td>").Append(Html(FirstText(row, detail, "Description", "RefNo2", "SupplierDocNo"))).Append("</td>");
                // N2 with the invariant culture gives comma grouping and two decimals, so 1234.5
                // prints as 1,234.50 on any machine locale.
                rows.Append("<td class=\"num\">").Append(Html(FirstDecimal(row, detail, "Debit").ToString("N2", CultureInfo.InvariantCulture))).Append("</td>");
                rows.Append("<td class=\"num\">").Append(Html(FirstDecimal(row, detail, "Credit").ToString("N2", CultureInfo.InvariantCulture))).Append("</td>");
                rows.Append("<td class=\"num\">").Append(Html(FirstDecimal(row, detail, "Balance").ToString("N2", CultureInfo.InvariantCulture))).Append("</td>");
                rows.Append("</tr>");
            }
        }
        StringBuilder aging = new StringBuilder();
        if (agingMaster != null && agingMaster.Rows.Count > 0)
        {
            DataRow agingRow = agingMaster.Rows[0];
            // Buckets are listed in this fixed order and only when the column exists, and each
            // label is the raw column name.
            foreach (string col in new string[] { "Aging0", "Aging1", "Aging2", "Aging3", "Aging4", "Aging5", "Aging6", "TotalOverDue", "Balance" })
            {
                if (!agingMaster.Columns.Contains(col)) continue;
                aging.Append("<tr><td>").Append(Html(col)).Append("</td><td class=\"num\">")
                    .Append(Html(FirstDecimal(agingRow, agingMaster, col).ToString("N2", CultureInfo.InvariantCulture)))
                    .Append("</td></tr>");
            }
        }
        StringBuilder html = new StringBuilder();
        html.AppendLine("<!doctype html>");
        html.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\"><title>" + Html(title) + "</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;margin:28px;color:#111827;background:#fff}");
        html.AppendLine("header{border-bottom:2px solid #0f766e;padding-bottom:14px;margin-bottom:18px}");
        html.AppendLine("h1{font-size:24px;margin:0 0 6px 0;font-weight:700;color:#0f172a}");
        html.AppendLine("h2{font-size:15px;margin:22px 0 8px 0}");
        html.AppendLine(".meta{font-size:12px;color:#4b5563;display:flex;gap:18px;flex-wrap:wrap}");
        html.AppendLine(".summary{display:flex;gap:12px;margin:18px 0;flex-wrap:wrap}");
        html.AppendLine(".metric{border:1px solid #d1d5db;padding:10px 12px;min-width:150px}");
        html.AppendLine(".label{font-size:11px;color:#6b7280;text-transform:uppercase}");
        html.AppendLine(".value{font-size:18px;font-weight:700;margin-top:3px}");
        html.AppendLine(".party{border:1px solid #d1d5db;background:#f8fafc;padding:12px;margin-bottom:14px}");
        html.AppendLine(".note{border:1px solid #f59e0b;background:#fffbeb;padding:10px 12px;margin:0 0 16px 0;font-size:12px}");
        html.AppendLine("table{width:100%;border-collapse:collapse;font-size:12px;margin-bottom:16px}");
        html.AppendLine("th{background:#f3f4f6;text-align:left;border:1px solid #d1d5db;padding:7px}");
        html.AppendLine("td{border:1px solid #e5e7eb;padding:7px;vertical-align:top}");
        html.AppendLine(".num{text-align:right;font-variant-numeric:tabular-nums}");
        html.AppendLine("tfoot td{font-weight:700;background:#f9fafb}");
        html.AppendLine("@media print{body{margin:12mm}.summary,.party{break-inside:avoid}table{page-break-inside:auto}tr{page-break-inside:avoid}}");
        html.AppendLine("</style></head><body>");
        html.AppendLine("<header><h1>" + Html(title) + "</h1>");
        // The generated time uses the local clock, while the period dates come from the statement,
        // all in ISO-like invariant formats.
        html.AppendLine("<div class=\"meta\"><span>Source: TelroNex Accounting 2.2 SDK statement inquiry</span><span>Period: " + Html(statement.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + " to " + Html(statement.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + "</span><span>Generated: " + Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + "</span></div></header>");
        html.AppendLine("<section class=\"party\"><strong>" + Html(accountNo) + "</strong><br>" + Html(companyName) + "</section>");
        html.AppendLine("<section class=\"summary\">");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Transactions</div><div class=\"value\">" + rowCount.ToString(CultureInfo.InvariantCulture) + "</div></div>");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Debit</div><div class=\"value\">" + Html(totalDebit.ToString("N2", CultureInfo.InvariantCulture)) + "</div></div>");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Credit</div><div class=\"value\">" + Html(totalCredit.ToString("N2", CultureInfo.InvariantCulture)) + "</div></div>");
        html.AppendLine("<div class=\"metric\"><div class=\"label\">Balance</div><div class=\"value\">" + Html(balance.ToString("N2", CultureInfo.InvariantCulture)) + "</div></div>");
        html.AppendLine("</section>");
        // The note appears only when the cap actually hides rows. With 40 rows and maxRows 50
        // nothing is shown.
        if (maxRows > 0 && rowCount > maxRows)
        {
            html.AppendLine("<div class=\"note\">This statement has " + rowCount.ToString(CultureInfo.InvariantCulture) + " transaction rows. Showing first " + maxRows.ToString(CultureInfo.InvariantCulture) + " rows. Increase maxRows or narrow the date range for full detail.</div>");
        }
        html.AppendLine("<h2>Statement Details</h2><table><thead><tr><th>Date</th><th>Doc No</th><th>Type</th><th>Account</th><th>Description</th><th class=\"num\">Debit</th><th class=\"num\">Credit</th><th class=\"num\">Balance</th></tr></thead><tbody>");
        html.Append(rows.ToString());
        // The placeholder row spans all eight header columns, so the table keeps its width when it
        // is empty.
        if (rowCount == 0)
        {
            html.AppendLine("<tr><td colspan=\"8\">No statement transactions found for this period.</td></tr>");
        }
        // The five text columns merge into the Total label. The footer balance is the master
        // balance, not a sum of the detail balances.
        html.AppendLine("</tbody><tfoot><tr><td colspan=\"5\">Total</td><td class=\"num\">" + Html(totalDebit.ToString("N2", CultureInfo.InvariantCulture)) + "</td><td class=\"num\">" + Html(totalCredit.ToString("N2", CultureInfo.InvariantCulture)) + "</td><td class=\"num\">" + Html(balance.ToString("N2", CultureInfo.InvariantCulture)) + "</td></tr></tfoot></table>");
        // The aging section is left out when there is no aging table, no aging row, or none of the
        // listed columns.
        if (aging.Length > 0)
        {
            html.AppendLine("<h2>Aging Summary</h2><table><thead><tr><th>Bucket</th><th class=\"num\">Amount</th></tr></thead><tbody>");
            html.Append(aging.ToString());
            html.AppendLine("</tbody></table>");
        }
        html.AppendLine("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Produces one name-and-row-count dictionary per table in collection order, and an empty array
    /// when there is no DataSet.
    /// </summary>
    private static object[] StatementTableSummary(DataSet dataSet)
    {
        if (dataSet == null) return new object[0];
        List<object> output = new List<object>();
        foreach (DataTable table in dataSet.Tables)
        {
            output.Add(new Dictionary<string, object>
            {
                { "name", table.TableName },
                { "rows", table.Rows.Count }
            });
        }
        return output.ToArray();
    }

    /// <summary>
    /// Returns the nested payload map when the command has one and it is dictionary-shaped.
    /// Otherwise it returns the command itself, which may be null.
    /// </summary>
    private static IDictionary<string, object> PayloadOrCommand(IDictionary<string, object> command)
    {
        object payload;
        if (command != null && command.TryGetValue("payload", out payload))
        {
            IDictionary<string, object> payloadMap = payload as IDictionary<string, object>;
            if (payloadMap != null)
            {
                return payloadMap;
            }
        }
        return command;
    }

    /// <summary>
    /// A docKey that parses as an integer wins and no query runs. Otherwise the key is looked up by
    /// docNo in the given table.
    /// </summary>
    private long ResolveDocumentKey(IDictionary<string, object> command, string tableName)
    {
        string docKeyText = Optional(command, "docKey", "");
        long docKey;
        if (!string.IsNullOrWhiteSpace(docKeyText) && long.TryParse(docKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKey))
        {
            return docKey;
        }
        string docNo = Required(command, "docNo");
        // ORDER BY DocKey DESC with TOP 1 picks the highest key when several rows share the same
        // DocNo.
        DataTable table = QueryDataTable("SELECT TOP 1 DocKey FROM " + tableName + " WHERE DocNo = '" + Sql(docNo) + "' ORDER BY DocKey DESC");
        if (table == null || table.Rows.Count == 0)
        {
            // An empty or null result raises an error naming both the table and the document
            // number.
            throw new InvalidOperationException("Document was not found for PDF export: " + tableName + " " + docNo);
        }
        return Convert.ToInt64(table.Rows[0]["DocKey"], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Works like ResolveDocumentKey but gets the document through a TelroNex command object
    /// instead of a SQL query.
    /// </summary>
    private long ResolveDocumentKeyByCommand(IDictionary<string, object> command, string commandTypeName)
    {
        string docKeyText = Optional(command, "docKey", "");
        long docKey;
        if (!string.IsNullOrWhiteSpace(docKeyText) && long.TryParse(docKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKey))
        {
            return docKey;
        }
        string docNo = Required(command, "docNo");
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object telronexCommand = CreateTelroNexCommand(commandType);
        // The command type and instance are both passed to ViewDocument, which returns null when
        // nothing matches docNo.
        object doc = ViewDocument(commandType, telronexCommand, docNo);
        if (doc == null)
        {
            throw new InvalidOperationException("TelroNex document was not found for PDF export: " + docNo);
        }
        string docKeyValue = GetPropertyText(doc, "DocKey");
        // A DocKey property that is missing, blank or non-numeric raises an error instead of
        // returning zero.
        if (string.IsNullOrWhiteSpace(docKeyValue) || !long.TryParse(docKeyValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKey))
        {
            throw new InvalidOperationException("TelroNex document did not expose DocKey for PDF export: " + docNo);
        }
        return docKey;
    }

    /// <summary>
    /// Chooses a data source method by reflection. In listing mode the key goes as a string,
    /// otherwise as a long, and any criteria argument is a fresh default instance.
    /// </summary>
    private object CreateReportToolDataSource(Type reportCommandType, object reportCommand, long docKey, bool useListingDataSource)
    {
        if (useListingDataSource)
        {
            MethodInfo listingMethod = null;
            MethodInfo[] listingMethods = reportCommandType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < listingMethods.Length; i++)
            {
                MethodInfo candidate = listingMethods[i];
                if (candidate.Name != "GetDocumentListingReportDataSource")
                {
                    continue;
                }
                ParameterInfo[] candidateParams = candidate.GetParameters();
                // Accepts the first public overload with two parameters whose first is a string.
                // The second parameter's type is then used as the criteria type.
                if (candidateParams.Length == 2 && candidateParams[0].ParameterType == typeof(string))
                {
                    listingMethod = candidate;
                    break;
                }
            }
            if (listingMethod == null) throw new MissingMethodException(reportCommandType.FullName, "GetDocumentListingReportDataSource(string,criteria)");
            // Activator.CreateInstance needs a public parameterless constructor on the criteria
            // type and throws if there is none.
            object listingCriteria = Activator.CreateInstance(listingMethod.GetParameters()[1].ParameterType);
            return Invoke(listingMethod, reportCommand, new object[] { docKey.ToString(CultureInfo.InvariantCulture), listingCriteria });
        }
        // The exact single-long overload is tried first. The two-argument criteria overload is
        // searched for only if that is absent.
        MethodInfo method = reportCommandType.GetMethod("GetReportDataSource", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(long) }, null);
        if (method != null)
        {
            return Invoke(method, reportCommand, new object[] { docKey });
        }
        MethodInfo[] methods = reportCommandType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
        for (int i = 0; i < methods.Length; i++)
        {
            MethodInfo candidate = methods[i];
            if (candidate.Name != "GetReportDataSource")
            {
                continue;
            }
            ParameterInfo[] candidateParams = candidate.GetParameters();
            if (candidateParams.Length == 2 && candidateParams[0].ParameterType == typeof(long))
            {
                method = candidate;
                break;
            }
        }
        // Thrown only when neither the single-long overload nor a two-parameter overload starting
        // with long exists.
        if (method == null) throw new MissingMethodException(reportCommandType.FullName, "GetReportDataSource(Int64[,criteria])");
        object criteria = Activator.CreateInstance(method.GetParameters()[1].ParameterType);
        return Invoke(method, reportCommand, new object[] { docKey, criteria });
    }

    /// <summary>
    /// Creates the report tool, prepares the output file, exports through the report-name helper,
    /// then confirms a file was written before building the result.
    /// </summary>
    private IDictionary<string, object> ExportDocumentTelroNexPdf(IDictionary<string, object> command, TelroNexDocumentReportSpec spec, string defaultPath, string resultName)
    {
        string docNo = Required(command, "docNo");
        string fullPath = ResolveOutputPath(Optional(command, "out", defaultPath));
        string requestedReportName = Optional(command, "reportName", "");
        Type reportToolType = TelroNexAssemblyLoader.RequireType(spec.ReportTypeName);
        // Create is matched on the runtime type of the current session, so a subclass session
        // needs a Create overload for that exact type.
        MethodInfo createMethod = reportToolType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { session.GetType() }, null);
        if (createMethod == null) throw new MissingMethodException(reportToolType.FullName, "Create(UserSession)");
        object reportTool = Invoke(createMethod, null, new object[] { session });
        // EnableChecking is turned off only where the report tool exposes that property.
        SetPropertyIfExists(reportTool, "EnableChecking", false);

        MethodInfo exportMethod = FindExportByReportNameMethod(reportToolType);
        // The format object is built for the export method's third parameter type, so it always
        // matches the SDK signature that was found.
        object pdfFormat = CreatePdfExportFormat(exportMethod.GetParameters()[2].ParameterType);
        string directory = Path.GetDirectoryName(Path.GetFullPath(fullPath));
        if (!string.IsNullOrEmpty(directory))
        {
            // The output directory is created up front, so a new nested path under the output root
            // does not fail during export.
            Directory.CreateDirectory(directory);
        }
        if (File.Exists(fullPath))
        {
            // Deleting any earlier file means the File.Exists check after the export proves that
            // this export wrote the file.
            File.Delete(fullPath);
        }
        // The template check runs before the export, with the same requested name that the
        // fallback helper tries.
        EnsureBuiltInReportTemplateAvailable(spec, requestedReportName);
        string reportName = ExportTelroNexReportWithFallbackNames(
            exportMethod,
            reportTool,
            docNo,
            fullPath,
            pdfFormat,
            requestedReportName,
            LoadTelroNexReportNames(spec.ReportDocumentType),
            spec.FallbackReportNames);

        string exportedPath = Path.GetFullPath(fullPath);
        if (!File.Exists(exportedPath))
        {
            // Checked because the export call can return without writing anything, and the
            // artifact step below reads this path.
            throw new InvalidOperationException("TelroNex report export did not create a file: " + exportedPath);
        }
        // reportName holds the name the helper returned, which may be a fallback rather than the
        // requested one.
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", resultName },
            { "engine", "telronex" },
            { "format", "pdf" },
            { "document", spec.Document },
            { "docNo", docNo },
            { "reportName", reportName },
            { "bytes", new FileInfo(exportedPath).Length },
            { "out", exportedPath }
        };
        AddPdfArtifact(result, exportedPath, spec.Document, docNo);
        return result;
    }

    /// <summary>
    /// Reads the whole PDF into memory and adds its size, its SHA-256 and its base64 text, which is
    /// about four thirds the file size.
    /// </summary>
    private static void AddPdfArtifact(IDictionary<string, object> result, string fullPath, string document, string docNo)
    {
        byte[] bytes = System.IO.File.ReadAllBytes(fullPath);
        result["artifact"] = new Dictionary<string, object>
        {
            { "kind", "pdf" },
            { "contentType", "application/pdf" },
            { "fileName", SafeArtifactFileName(document, docNo, ".pdf") },
            { "bytes", bytes.Length },
            { "sha256", Sha256Hex(bytes) },
            { "base64", Convert.ToBase64String(bytes) }
        };
    }

    /// <summary>
    /// Turns document and docNo into a portable file name. For example "Sales Invoice" with
    /// "INV/001" becomes Sales-Invoice-INV-001.pdf.
    /// </summary>
    private static string SafeArtifactFileName(string document, string docNo, string extension)
    {
        string stem = (string.IsNullOrWhiteSpace(document) ? "telronex-document" : document) + "-" + (string.IsNullOrWhiteSpace(docNo) ? "document" : docNo);
        // Each run of disallowed characters becomes one hyphen, then leading and trailing hyphens,
        // dots and underscores are trimmed.
        stem = System.Text.RegularExpressions.Regex.Replace(stem, "[^A-Za-z0-9._-]+", "-").Trim('-', '.', '_');
        // Needed when every character was stripped, as with a document "***" and docNo "###",
        // which reduce to "---" and then trim to empty.
        if (string.IsNullOrWhiteSpace(stem)) stem = "telronex-document";
        return stem + extension;
    }

    /// <summary>
    /// Returns the SHA-256 digest as 64 lowercase hex characters, two per byte.
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
    {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(bytes);
            System.Text.StringBuilder builder = new System.Text.StringBuilder(hash.Length * 2);
            foreach (byte value in hash) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }
    }

    /// <summary>
    /// Points two levels above the application base directory, and GetFullPath folds the ".."
    /// segments into an absolute path.
    /// </summary>
    private static string DefaultReportPath(string fileName)
    {
        string directoryRelative = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "..",
            "..",
            "outputs",
            "telronex-connector",
            "reports",
            fileName);
        return Path.GetFullPath(directoryRelative);
    }

    /// <summary>
    /// Rooted paths are only normalized. Relative ones resolve against the configured base
    /// directory, or the application base directory when that setting is blank.
    /// </summary>
    private string ResolveOutputPath(string path)
    {
        if (Path.IsPathRooted(path))
        {
            return Path.GetFullPath(path);
        }
        string baseDirectory = string.IsNullOrWhiteSpace(config.BaseDirectory)
            ? AppDomain.CurrentDomain.BaseDirectory
            : config.BaseDirectory;
        return Path.GetFullPath(Path.Combine(baseDirectory, path));
    }
}
