/*
 * Builds debtor and creditor statement outputs, and PDF exports of GL documents, by driving SDK
 * types that are loaded by name and called through reflection. BuildArapStatementData is the
 * shared step for statements: it turns payload options into a criteria object, runs Inquire on a
 * report object and returns the resulting DataSet and metadata in a StatementReportData. That data
 * is then returned as a data-set result, rendered to an HTML file, or handed to
 * ReportTool.ExportReportByName for PDF. The PDF paths follow one order: create the output folder,
 * make sure a built-in template is available, export using fallback report names, confirm the file
 * exists, then describe it in a result dictionary with AddPdfArtifact.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Returns statement data only, with pdfAvailable set to false; passing true selects the debtor
    /// report types, filter and input keys in BuildArapStatementData.
    /// </summary>
    public IDictionary<string, object> BuildDebtorStatementReport(IDictionary<string, object> command)
    {
        return BuildArapStatementReport(command, true);
    }

    /// <summary>
    /// Creditor counterpart of BuildDebtorStatementReport; passing false switches every type name,
    /// filter key and result label to the creditor variants.
    /// </summary>
    public IDictionary<string, object> BuildCreditorStatementReport(IDictionary<string, object> command)
    {
        return BuildArapStatementReport(command, false);
    }

    /// <summary>
    /// Writes a self-contained HTML statement to disk and returns its path, size and the criteria
    /// that were used; the statement data is queried fresh on each call.
    /// </summary>
    public IDictionary<string, object> BuildStatementReportHtml(IDictionary<string, object> command)
    {
        IDictionary<string, object> payload = PayloadOrCommand(command);
        // Only trimming and lower-casing happen here, so "Supplier " maps to creditor while
        // "creditor_statement" is not one of the four creditor spellings and falls through to
        // debtor; the PDF path also turns underscores and spaces into hyphens.
        string document = Optional(payload, "document", "debtor-statement").Trim().ToLowerInvariant();
        // Debtor is the default: any value other than the four creditor or supplier spellings,
        // including a missing one, gives a debtor statement.
        bool debtor = document != "creditor-statement"
            && document != "creditor"
            && document != "supplier-statement"
            && document != "supplier";
        StatementReportData data = BuildArapStatementData(command, debtor);
        // 2000 serves both as the default text and as the fallback handed to ParseOptionalInt, and
        // the result is passed on as the row limit for the HTML renderer.
        int maxRows = ParseOptionalInt(Optional(payload, "maxRows", "2000"), 2000);
        string title = debtor ? "Debtor Statement" : "Creditor Statement";
        string html = BuildStatementReportHtmlDocument(title, data, maxRows);
        // Without "out", the file name is derived from the chosen side, for example
        // "creditor-statement-report.html", and goes through DefaultReportPath and then
        // ResolveOutputPath.
        string outPath = ResolveOutputPath(Optional(payload, "out", DefaultReportPath((debtor ? "debtor" : "creditor") + "-statement-report.html")));
        string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        // GetDirectoryName gives null for a root path, and CreateDirectory throws on null or empty
        // input, so the call only happens when there is a folder to create.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Encoding.UTF8 writes a byte-order mark, so the "bytes" value read back below includes
        // those three preamble bytes.
        File.WriteAllText(outPath, html, Encoding.UTF8);
        string fullOutPath = Path.GetFullPath(outPath);
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "statementReportHtml" },
            { "type", "statement-report-html" },
            { "format", "html" },
            { "engine", "telronex-sdk" },
            { "document", debtor ? "debtor-statement" : "creditor-statement" },
            { "fromDate", data.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "toDate", data.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "partyCode", data.PartyCode },
            { "statementType", data.StatementType },
            { "zeroBalanceMethod", data.ZeroBalanceMethod },
            { "bytes", new FileInfo(fullOutPath).Length },
            { "out", fullOutPath },
            { "tables", StatementTableSummary(data.DataSet) }
        };
    }

    /// <summary>
    /// Underscores and spaces become hyphens before the comparison, so "Creditor Statement" and
    /// "supplier_statement" both resolve to creditor; the normalised value is rebuilt for each of
    /// the four checks.
    /// </summary>
    public IDictionary<string, object> ExportArapStatementTelroNexPdf(IDictionary<string, object> command)
    {
        IDictionary<string, object> payload = PayloadOrCommand(command);
        string document = Optional(payload, "document", "debtor-statement");
        bool debtor = document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-") != "creditor-statement"
            && document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-") != "creditor"
            && document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-") != "supplier-statement"
            && document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-") != "supplier";
        return ExportStatementTelroNexPdf(command, debtor);
    }

    /// <summary>
    /// Queries the statement data first, because its ReportDataSource is what the report layout
    /// binds to, and then exports it as a PDF through the static ReportTool.ExportReportByName
    /// found by reflection.
    /// </summary>
    private IDictionary<string, object> ExportStatementTelroNexPdf(IDictionary<string, object> command, bool debtor)
    {
        StatementReportData data = BuildArapStatementData(command, debtor);
        string outPath = ResolveOutputPath(Optional(PayloadOrCommand(command), "out", DefaultReportPath(data.Document + "-telronex.pdf")));
        string requestedReportName = Optional(PayloadOrCommand(command), "reportName", "");
        Type reportToolType = TelroNexAssemblyLoader.RequireType("TelroNex.Report.ReportTool");
        MethodInfo export = reportToolType.GetMethod("ExportReportByName", BindingFlags.Public | BindingFlags.Static);
        if (export == null) throw new MissingMethodException(reportToolType.FullName, "ExportReportByName");
        // Arguments are chosen by position: index 3 must be a type with a public parameterless
        // constructor for the print option and index 6 the export format type, so a signature with
        // fewer than seven parameters fails here with an index error.
        ParameterInfo[] parameters = export.GetParameters();
        object printOption = Activator.CreateInstance(parameters[3].ParameterType);
        object exportFormat = CreatePdfExportFormat(parameters[6].ParameterType);
        string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string reportDocumentType = debtor ? "Debtor Statement" : "Creditor Statement";
        // Fallback names are given longest period first, so the 12-month layout is tried before
        // the 6-month one when no requested or stored name is usable.
        string[] statementReportFallbackNames = debtor
            ? new[] { "Debtor Statement - 12 Months", "Debtor Statement - 6 Months" }
            : new[] { "Creditor Statement - 12 Months", "Creditor Statement - 6 Months" };
        // Runs before the export so that a template for this report type can be found under the
        // requested name or one of the fallbacks.
        EnsureBuiltInReportTemplateAvailable(new TelroNexDocumentReportSpec
        {
            Document = data.Document,
            ReportTypeName = debtor
                ? "TelroNex.ARAP.DebtorStatement.DebtorStatementReport"
                : "TelroNex.ARAP.CreditorStatement.CreditorStatementReport",
            ReportDocumentType = reportDocumentType,
            FallbackReportNames = statementReportFallbackNames
        }, requestedReportName);
        // Returns the report name the export actually used, which can differ from
        // requestedReportName when the helper moves on to stored names or fallbacks.
        string reportName = ExportTelroNexStatementReportWithFallbackNames(
            export,
            data.ReportDataSource,
            printOption,
            data,
            reportDocumentType,
            outPath,
            exportFormat,
            requestedReportName,
            LoadTelroNexReportNames(reportDocumentType),
            statementReportFallbackNames);

        string fullOutPath = Path.GetFullPath(outPath);
        // A missing file is treated as failure even if the export raised no exception, so callers
        // never get ok=true without a file on disk.
        if (!File.Exists(fullOutPath))
        {
            throw new InvalidOperationException("TelroNex statement PDF export did not create a file: " + fullOutPath);
        }

        IDictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "arapStatementTelroNexPdf" },
            { "engine", "telronex" },
            { "format", "pdf" },
            { "document", data.Document },
            { "partyCode", data.PartyCode },
            { "fromDate", data.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "toDate", data.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "statementType", data.StatementType },
            { "zeroBalanceMethod", data.ZeroBalanceMethod },
            { "reportName", reportName },
            { "reportType", reportDocumentType },
            { "bytes", new FileInfo(fullOutPath).Length },
            { "out", fullOutPath },
            { "tables", StatementTableSummary(data.DataSet) }
        };
        // Adds artifact details for the PDF to the same result dictionary that is returned, keyed
        // by document and party code.
        AddPdfArtifact(result, fullOutPath, data.Document, data.PartyCode);
        return result;
    }

    /// <summary>
    /// The document value is tried as a cash-book style spec first, then as a journal-entry spec;
    /// if neither matches, a blocked result is returned instead of an exception.
    /// </summary>
    public IDictionary<string, object> ExportGLDocumentTelroNexPdf(IDictionary<string, object> command)
    {
        string requestedDocument = Optional(command, "document", "cash-book");
        string docNo = Required(command, "docNo");
        GLCashBookPdfSpec cashBookSpec;
        if (!GLCashBookPdfSpec.TryFor(requestedDocument, docNo, out cashBookSpec))
        {
            ArapDocumentPdfSpec journalSpec = ArapDocumentPdfSpec.ForJournalEntry(requestedDocument);
            if (journalSpec == null)
            {
                // Returned as a normal result so the caller can show the supported document names.
                return ReportPdfBlocked("gl-document-telronex-pdf", requestedDocument, "Unsupported GL PDF document request.", "Use payment-voucher, official-receipt, cash-book, or journal-entry.");
            }

            // Journal entries take the generic ReportTool path and report a different result name
            // from the cash-book branch.
            return ExportReportToolDocumentPdf(command, journalSpec, DefaultReportPath(journalSpec.Document + "-telronex.pdf"), "glJournalDocumentTelroNexPdf");
        }

        // Options in this branch are read from command directly rather than through
        // PayloadOrCommand.
        string outPath = ResolveOutputPath(Optional(command, "out", DefaultReportPath(cashBookSpec.Document + "-telronex.pdf")));
        string requestedReportName = Optional(command, "reportName", "");
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookReportCommand");
        Type criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookReportCriteria");
        // A constructor taking the exact runtime type of dbSetting is preferred; the parameterless
        // one is the fallback, and only when both are missing does the call fail.
        ConstructorInfo dbSettingConstructor = criteriaType.GetConstructor(
            BindingFlags.Public | BindingFlags.Instance,
            null,
            new Type[] { dbSetting.GetType() },
            null) ?? criteriaType.GetConstructor(Type.EmptyTypes);
        if (dbSettingConstructor == null) throw new MissingMethodException(criteriaType.FullName, ".ctor()");
        // The parameter count shows which of the two constructors was found, so the matching
        // argument list is passed.
        object criteria = dbSettingConstructor.GetParameters().Length == 1
            ? Invoke(dbSettingConstructor, new object[] { dbSetting })
            : Invoke(dbSettingConstructor, new object[0]);
        // SetPropertyIfExists leaves the criteria unchanged when a property is absent, while
        // ParseEnum is still called on the spec names first.
        SetPropertyIfExists(criteria, "ReportTypeOption", ParseEnum("TelroNex.GL.CashBook.ReportTypePrintingOption", cashBookSpec.ReportTypeOptionName));
        SetPropertyIfExists(criteria, "VoucherTypeOption", ParseEnum("TelroNex.GL.CashBook.VoucherType", cashBookSpec.VoucherTypeName));
        // The lookup uses the runtime types of session and criteriaType, so Create must declare
        // exactly those parameter types.
        MethodInfo create = commandType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { session.GetType(), criteriaType }, null);
        if (create == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession,CashBookReportCriteria)");
        object command2 = Invoke(create, null, new object[] { session, criteria });
        MethodInfo export = FindCashBookExportByReportNameMethod(commandType);
        object printOption = CreatePdfExportFormat(export.GetParameters()[3].ParameterType);
        // Enum.Parse is case-sensitive here and throws ArgumentException when the spec name is not
        // a member of CashBookType.
        object cashBookType = Enum.Parse(TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookType"), cashBookSpec.CashBookTypeName);
        string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Removing an earlier file means the existence check after the export can only pass for a
        // file written by this call.
        if (File.Exists(outPath))
        {
            File.Delete(outPath);
        }

        EnsureBuiltInReportTemplateAvailable(new TelroNexDocumentReportSpec
        {
            Document = cashBookSpec.Document,
            ReportTypeName = commandType.FullName,
            ReportDocumentType = cashBookSpec.ReportDocumentType,
            FallbackReportNames = cashBookSpec.FallbackReportNames
        }, requestedReportName);
        // Receives the command object built by Create together with the cash book type and docNo;
        // the name it returns is the one reported in the result.
        string reportName = ExportTelroNexCashBookReportWithFallbackNames(
            export,
            command2,
            cashBookType,
            docNo,
            outPath,
            printOption,
            requestedReportName,
            LoadTelroNexReportNames(cashBookSpec.ReportDocumentType),
            cashBookSpec.FallbackReportNames);

        string fullOutPath = Path.GetFullPath(outPath);
        if (!File.Exists(fullOutPath))
        {
            throw new InvalidOperationException("TelroNex cash book report export did not create a file: " + fullOutPath);
        }

        IDictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "glCashBookDocumentTelroNexPdf" },
            { "engine", "telronex" },
            { "format", "pdf" },
            { "document", cashBookSpec.Document },
            { "docNo", docNo },
            { "reportName", reportName },
            { "bytes", new FileInfo(fullOutPath).Length },
            { "out", fullOutPath }
        };
        AddPdfArtifact(result, fullOutPath, cashBookSpec.Document, docNo);
        return result;
    }

    /// <summary>
    /// Shared PDF path for specs that ReportTool can export: it resolves a numeric document key,
    /// builds the report object, gets a data source for that key, and exports it with the same
    /// template and fallback handling as the statement path.
    /// </summary>
    private IDictionary<string, object> ExportReportToolDocumentPdf(
        IDictionary<string, object> command,
        ArapDocumentPdfSpec spec,
        string defaultPath,
        string resultName)
    {
        // The spec decides whether the key is found through the report command type or through a
        // lookup in the spec's table; docNo is then read only to be echoed back in the result.
        long docKey = spec.ResolveDocKeyByCommand ? ResolveDocumentKeyByCommand(command, spec.ReportTypeName) : ResolveDocumentKey(command, spec.TableName);
        string docNo = Optional(command, "docNo", "");
        string outPath = ResolveOutputPath(Optional(command, "out", defaultPath));
        string requestedReportName = Optional(command, "reportName", "");
        Type reportType = TelroNexAssemblyLoader.RequireType(spec.ReportTypeName);
        object report;
        // Some report types are built by CreateTelroNexCommand, the others by a static
        // Create(UserSession) found by reflection.
        if (spec.CreateWithDbSetting)
        {
            report = CreateTelroNexCommand(reportType);
        }
        else
        {
            MethodInfo create = reportType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { session.GetType() }, null);
            if (create == null) throw new MissingMethodException(reportType.FullName, "Create(UserSession)");
            report = Invoke(create, null, new object[] { session });
        }
        // EnableChecking is switched off only when the report type has that property.
        SetPropertyIfExists(report, "EnableChecking", false);
        // UseListingDataSource picks between a listing-style and a single-document data source;
        // the same flag sets the "dataSource" label in the result.
        object dataSource = CreateReportToolDataSource(reportType, report, docKey, spec.UseListingDataSource);

        Type reportToolType = TelroNexAssemblyLoader.RequireType("TelroNex.Report.ReportTool");
        MethodInfo export = reportToolType.GetMethod("ExportReportByName", BindingFlags.Public | BindingFlags.Static);
        if (export == null) throw new MissingMethodException(reportToolType.FullName, "ExportReportByName");
        ParameterInfo[] parameters = export.GetParameters();
        object printOption = Activator.CreateInstance(parameters[3].ParameterType);
        object exportFormat = CreatePdfExportFormat(parameters[6].ParameterType);
        string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        EnsureBuiltInReportTemplateAvailable(new TelroNexDocumentReportSpec
        {
            Document = spec.Document,
            ReportTypeName = spec.ReportTypeName,
            ReportDocumentType = spec.ReportDocumentType,
            FallbackReportNames = spec.FallbackReportNames
        }, requestedReportName);
        string reportName = ExportTelroNexReportToolWithFallbackNames(
            export,
            dataSource,
            printOption,
            spec,
            docKey,
            outPath,
            exportFormat,
            requestedReportName,
            LoadTelroNexReportNames(spec.ReportDocumentType),
            spec.FallbackReportNames);

        string fullOutPath = Path.GetFullPath(outPath);
        if (!File.Exists(fullOutPath))
        {
            throw new InvalidOperationException("TelroNex report export did not create a file: " + fullOutPath);
        }

        IDictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", resultName },
            { "engine", "telronex" },
            { "format", "pdf" },
            { "document", spec.Document },
            { "docNo", docNo },
            { "docKey", docKey },
            { "reportName", reportName },
            { "reportType", spec.ReportDocumentType },
            { "dataSource", spec.UseListingDataSource ? "document-listing" : "document" },
            { "bytes", new FileInfo(fullOutPath).Length },
            { "out", fullOutPath }
        };
        AddPdfArtifact(result, fullOutPath, spec.Document, docNo);
        return result;
    }

    /// <summary>
    /// Returns the statement tables with metadata and no PDF; pdfAvailable is always false and
    /// pdfStatus carries a fixed explanation.
    /// </summary>
    private IDictionary<string, object> BuildArapStatementReport(IDictionary<string, object> command, bool debtor)
    {
        StatementReportData data = BuildArapStatementData(command, debtor);
        IDictionary<string, object> payload = DataSetResult(debtor ? "debtorStatement" : "creditorStatement", data.DataSet);
        payload["engine"] = "telronex-sdk";
        payload["document"] = debtor ? "debtor-statement" : "creditor-statement";
        payload["fromDate"] = data.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        payload["toDate"] = data.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        payload["partyCode"] = data.PartyCode;
        payload["statementType"] = data.StatementType;
        payload["zeroBalanceMethod"] = data.ZeroBalanceMethod;
        payload["pdfAvailable"] = false;
        payload["pdfStatus"] = "blocked until non-interactive TelroNex statement report layout path is proven";
        return payload;
    }

    /// <summary>
    /// Turns payload options into SDK criteria, runs the statement inquiry and gathers the
    /// resulting DataSet, the raw data source and the effective option values that the output
    /// builders need.
    /// </summary>
    private StatementReportData BuildArapStatementData(IDictionary<string, object> command, bool debtor)
    {
        IDictionary<string, object> payload = PayloadOrCommand(command);
        string reportAssembly = debtor ? "TelroNex.ARAP.DebtorStatement.DebtorStatement" : "TelroNex.ARAP.CreditorStatement.CreditorStatement";
        string criteriaAssembly = debtor ? "TelroNex.ARAP.DebtorStatement.DebtorStatementCriteria" : "TelroNex.ARAP.CreditorStatement.CreditorStatementCriteria";
        string typeAssembly = debtor ? "TelroNex.ARAP.DebtorStatementStringID" : "TelroNex.ARAP.CreditorStatementStringID";
        string criteriaParty = debtor ? "DebtorFilter" : "CreditorFilter";
        // Debtor and creditor accept different alias keys for the party code, and an empty default
        // leaves the statement without a party filter.
        string partyCode = OptionalAnyReport(payload, debtor ? new[] { "debtorCode", "accNo", "accountNo", "customerCode" } : new[] { "creditorCode", "accNo", "accountNo", "supplierCode" }, "");
        // Defaults cover the month up to today; AddMonths(-1) moves to the last valid day when the
        // previous month is shorter, for example day 31 becomes 30 or 28.
        DateTime fromDate = ParseDate(OptionalAnyReport(payload, new[] { "fromDate", "startDate" }, DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(OptionalAnyReport(payload, new[] { "toDate", "endDate", "asOfDate" }, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        // The name returned here is fed to Enum.Parse on the StringID type, so StatementTypeName
        // must return an exact member name for the chosen side.
        string statementType = StatementTypeName(OptionalAnyReport(payload, new[] { "statementType", "statementMode" }, debtor ? "DebtorDefault" : "CreditorDefault"), debtor);
        string zeroBalanceMethod = StatementZeroBalanceName(OptionalAnyReport(payload, new[] { "zeroBalanceMethod", "zeroBalance", "includeZeroBalance" }, "IncludeWithActiveTransactionOnly"));

        Type reportType = TelroNexAssemblyLoader.RequireType(reportAssembly);
        Type criteriaType = TelroNexAssemblyLoader.RequireType(criteriaAssembly);
        Type stringIdType = TelroNexAssemblyLoader.RequireType(typeAssembly);
        Type zeroBalanceType = TelroNexAssemblyLoader.RequireType("TelroNex.ARAP.StatementZeroBalanceOption");
        MethodInfo create = reportType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new[] { session.GetType() }, null);
        if (create == null) throw new MissingMethodException(reportType.FullName, "Create(UserSession)");
        object report = Invoke(create, null, new object[] { session });

        // criteriaType must have a public parameterless constructor, and the four SetProperty
        // calls that follow require their properties to exist.
        object criteria = Activator.CreateInstance(criteriaType);
        SetProperty(criteria, "FromDate", fromDate);
        SetProperty(criteria, "ToDate", toDate);
        SetProperty(criteria, "StatementType", Enum.Parse(stringIdType, statementType));
        SetProperty(criteria, "ZeroBalanceMethod", Enum.Parse(zeroBalanceType, zeroBalanceMethod));
        // These flags default to true and ShowInLocalCurrency defaults to false; each one is
        // skipped when the criteria type does not expose it.
        SetPropertyIfExists(criteria, "IsIncludeZeroAmountTransaction", OptionalBoolReport(payload, "includeZeroAmountTransaction", true));
        SetPropertyIfExists(criteria, "IsNormalStatement", OptionalBoolReport(payload, "normalStatement", true));
        SetPropertyIfExists(criteria, "ShowPaidTransaction", OptionalBoolReport(payload, "showPaidTransaction", true));
        SetPropertyIfExists(criteria, "ShowGroupCompany", OptionalBoolReport(payload, "showGroupCompany", true));
        SetPropertyIfExists(criteria, "ShowSubCompany", OptionalBoolReport(payload, "showSubCompany", true));
        SetPropertyIfExists(criteria, "ShowInLocalCurrency", OptionalBoolReport(payload, "showInLocalCurrency", false));
        // A blank or whitespace party code applies no party filter, so the inquiry is not narrowed
        // to one account.
        if (!string.IsNullOrWhiteSpace(partyCode))
        {
            SetReportFilterByOne(criteria, criteriaParty, partyCode);
        }

        // Inquire has to run before GetReportDataSource or the result properties are read, since
        // those are read from the same report object afterwards.
        MethodInfo inquire = reportType.GetMethod("Inquire", BindingFlags.Public | BindingFlags.Instance, null, new[] { criteriaType }, null);
        if (inquire == null) throw new MissingMethodException(reportType.FullName, "Inquire(criteria)");
        Invoke(inquire, report, new object[] { criteria });
        MethodInfo getReportDataSource = reportType.GetMethod("GetReportDataSource", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        // GetReportDataSource is optional; without it, or when its result is not a DataSet, the
        // side-specific result property is read instead.
        object reportDataSource = getReportDataSource == null ? null : Invoke(getReportDataSource, report, null);
        DataSet dataSet = reportDataSource as DataSet;
        if (dataSet == null)
        {
            // The property name differs by side: ResultDataSet for debtors and
            // CreditorStatementDataSet for creditors.
            dataSet = GetProperty(report, debtor ? "ResultDataSet" : "CreditorStatementDataSet") as DataSet;
        }

        // ReportDataSource keeps the raw object from GetReportDataSource when there is one and
        // otherwise uses the DataSet, which is null when neither source yielded one.
        return new StatementReportData
        {
            DataSet = dataSet,
            FromDate = fromDate,
            ToDate = toDate,
            PartyCode = partyCode,
            StatementType = statementType,
            ZeroBalanceMethod = zeroBalanceMethod,
            IsDebtor = debtor,
            Document = debtor ? "debtor-statement" : "creditor-statement",
            ReportDataSource = reportDataSource ?? dataSet
        };
    }
}
