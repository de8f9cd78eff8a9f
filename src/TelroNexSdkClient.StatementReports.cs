/*
 * Builds debtor and creditor statement data and exports statements, cash book documents and other
 * GL or report-tool documents to PDF, reaching the TelroNex assembly only through reflection. Each
 * PDF path follows the same order: resolve the output path, find the export method, build a PDF
 * format object from that method's parameter types, create the target directory, make sure a
 * built-in template is available, export with fallback report names, then check that the file
 * exists and return a result dictionary with a PDF artifact attached. Both statement paths get
 * their data from BuildArapStatementData, which creates the statement command from the shared
 * session, fills the criteria from the payload, runs Inquire and picks up the resulting data set.
 * ExportGLDocumentTelroNexPdf sends cash book kinds down its own path and journal-entry kinds to
 * ExportReportToolDocumentPdf.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Writes a debtor statement when debtor is true and a creditor statement otherwise. The "out"
    /// and "reportName" values come from PayloadOrCommand rather than the raw command. The default
    /// file name is the document plus "-telronex.pdf", for example "debtor-statement-telronex.pdf",
    /// passed through DefaultReportPath.
    /// </summary>
    private IDictionary<string, object> ExportStatementTelroNexPdf(IDictionary<string, object> command, bool debtor) {
        StatementReportData data = BuildArapStatementData(command, debtor);
        string output = ResolveOutputPath(Optional(PayloadOrCommand(command), "out", DefaultReportPath(data.Document + "-telronex.pdf")));
        string reportName = Optional(PayloadOrCommand(command), "reportName", "");
        Type reportToolType = TelroNexAssemblyLoader.RequireType("TelroNex.Report.ReportTool");
        MethodInfo exportByName = reportToolType.GetMethod("ExportReportByName", BindingFlags.Static | BindingFlags.Public);
        if (exportByName == null) throw new MissingMethodException(reportToolType.FullName, "ExportReportByName");
        ParameterInfo[] parameters = exportByName.GetParameters();
        // Parameters are taken by position. ExportReportByName must have at least seven
        // parameters. The fourth must be a printer-setting type that can be built with no
        // arguments, and the seventh must be the export format type; otherwise these lines throw.
        object printerSetting = Activator.CreateInstance(parameters[3].ParameterType);
        object format = CreatePdfExportFormat(parameters[6].ParameterType);
        // GetDirectoryName can return null or empty for a root path, so the directory is only
        // created when a name comes back.
        string directory = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }
        string reportDocumentType = debtor ? "Debtor Statement" : "Creditor Statement";
        // The same fallback names go to the template check and to the export helper, so both work
        // from one list.
        string[] fallbackReportNames = debtor
            ? new string[] { "Debtor Statement - 12 Months", "Debtor Statement - 6 Months" }
            : new string[] { "Creditor Statement - 12 Months", "Creditor Statement - 6 Months" };
        // Runs before the export so that a template exists for the report document type; the
        // requested reportName is passed along with the spec.
        EnsureBuiltInReportTemplateAvailable(new TelroNexDocumentReportSpec {
            Document = data.Document,
            ReportTypeName = debtor ? "TelroNex.ARAP.DebtorStatement.DebtorStatementReport" : "TelroNex.ARAP.CreditorStatement.CreditorStatementReport",
            ReportDocumentType = reportDocumentType,
            FallbackReportNames = fallbackReportNames
        }, reportName);
        // The returned name is the report actually used. It goes into the result as "reportName",
        // so callers can see which fallback was used when one was needed.
        string exportedReportName = ExportTelroNexStatementReportWithFallbackNames(
            exportByName,
            data.ReportDataSource,
            printerSetting,
            data,
            reportDocumentType,
            output,
            format,
            reportName,
            LoadTelroNexReportNames(reportDocumentType),
            fallbackReportNames);
        string fullOutput = Path.GetFullPath(output);
        // An export can return without writing anything. Checking for the file here turns that
        // silent outcome into an exception instead of a result that claims success.
        if (!File.Exists(fullOutput)) {
            throw new InvalidOperationException("TelroNex statement PDF export did not create a file: " + fullOutput);
        }
        // Dates are written as invariant yyyy-MM-dd, "bytes" is the size of the file on disk, and
        // "tables" summarises the statement data set.
        Dictionary<string, object> result = new Dictionary<string, object> {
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
            { "reportName", exportedReportName },
            { "reportType", reportDocumentType },
            { "bytes", new FileInfo(fullOutput).Length },
            { "out", fullOutput },
            { "tables", StatementTableSummary(data.DataSet) }
        };
        AddPdfArtifact(result, fullOutput, data.Document, data.PartyCode);
        return result;
    }

    /// <summary>
    /// "document" defaults to "cash-book" and docNo is required. GLCashBookPdfSpec.TryFor decides
    /// whether this is a cash book kind; otherwise a journal-entry spec is tried.
    /// </summary>
    public IDictionary<string, object> ExportGLDocumentTelroNexPdf(IDictionary<string, object> command) {
        string document = Optional(command, "document", "cash-book");
        string docNo = Required(command, "docNo");
        GLCashBookPdfSpec cashBook;
        if (!GLCashBookPdfSpec.TryFor(document, docNo, out cashBook)) {
            ArapDocumentPdfSpec journalDocument = ArapDocumentPdfSpec.ForJournalEntry(document);
            if (journalDocument == null) {
                // An unknown document kind gives a blocked result instead of an exception, and the
                // message lists the accepted kinds.
                return ReportPdfBlocked(
                    "gl-document-telronex-pdf",
                    document,
                    "Unsupported GL PDF document request.",
                    "Use payment-voucher, official-receipt, cash-book, or journal-entry.");
            }
            // Journal-entry documents reuse the generic report-tool export with a journal-specific
            // result name.
            return ExportReportToolDocumentPdf(
                command,
                journalDocument,
                DefaultReportPath(journalDocument.Document + "-telronex.pdf"),
                "glJournalDocumentTelroNexPdf");
        }

        string output = ResolveOutputPath(Optional(command, "out", DefaultReportPath(cashBook.Document + "-telronex.pdf")));
        string reportName = Optional(command, "reportName", "");
        // criteriaType holds the cash book command type, which supplies Create and the export
        // method. wrapperType holds the criteria type, which is the one constructed below.
        Type criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookReportCommand");
        Type wrapperType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookReportCriteria");
        ConstructorInfo ctor = wrapperType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, new Type[] { dbSetting.GetType() }, null)
            ?? wrapperType.GetConstructor(Type.EmptyTypes);
        if (ctor == null) throw new MissingMethodException(wrapperType.FullName, ".ctor()");
        object criteria = ctor.GetParameters().Length == 1 ? Invoke(ctor, dbSetting) : Invoke(ctor);
        // Both enum values are parsed from names held in the cash book spec. They are only set
        // when the criteria type has such a property.
        SetPropertyIfExists(criteria, "ReportTypeOption", ParseEnum("TelroNex.GL.CashBook.ReportTypePrintingOption", cashBook.ReportTypeOptionName));
        SetPropertyIfExists(criteria, "VoucherTypeOption", ParseEnum("TelroNex.GL.CashBook.VoucherType", cashBook.VoucherTypeName));
        // The lookup needs an exact Create(session type, criteria type) overload, matched on
        // runtime types.
        MethodInfo createFromSession = criteriaType.GetMethod(
            "Create",
            BindingFlags.Static | BindingFlags.Public,
            null,
            new Type[] { session.GetType(), wrapperType },
            null);
        if (createFromSession == null) throw new MissingMethodException(criteriaType.FullName, "Create(UserSession,CashBookReportCriteria)");
        object command2 = Invoke(createFromSession, null, session, criteria);
        MethodInfo exportByName = FindCashBookExportByReportNameMethod(criteriaType);
        // Here the format type is read from the fourth parameter of the cash book export method,
        // not the seventh as in the ReportTool paths.
        object format = CreatePdfExportFormat(exportByName.GetParameters()[3].ParameterType);
        // Enum.Parse throws if the spec's cash book type name is not defined on the enum.
        object cashBookType = Enum.Parse(TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookType"), cashBook.CashBookTypeName);
        string directory = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }
        // Removing any existing file first means the existence check after the export cannot pass
        // because of a file left by an earlier run.
        if (File.Exists(output)) {
            File.Delete(output);
        }
        EnsureBuiltInReportTemplateAvailable(new TelroNexDocumentReportSpec {
            Document = cashBook.Document,
            ReportTypeName = criteriaType.FullName,
            ReportDocumentType = cashBook.ReportDocumentType,
            FallbackReportNames = cashBook.FallbackReportNames
        }, reportName);
        // Unlike the ReportTool paths, this export is driven by the command object, the cash book
        // type and docNo, not by a separate data source.
        string exportedReportName = ExportTelroNexCashBookReportWithFallbackNames(
            exportByName,
            command2,
            cashBookType,
            docNo,
            output,
            format,
            reportName,
            LoadTelroNexReportNames(cashBook.ReportDocumentType),
            cashBook.FallbackReportNames);
        string fullOutput = Path.GetFullPath(output);
        if (!File.Exists(fullOutput)) {
            throw new InvalidOperationException("TelroNex cash book report export did not create a file: " + fullOutput);
        }

        Dictionary<string, object> result = new Dictionary<string, object> {
            { "ok", true },
            { "name", "glCashBookDocumentTelroNexPdf" },
            { "engine", "telronex" },
            { "format", "pdf" },
            { "document", cashBook.Document },
            { "docNo", docNo },
            { "reportName", exportedReportName },
            { "bytes", new FileInfo(fullOutput).Length },
            { "out", fullOutput }
        };
        AddPdfArtifact(result, fullOutput, cashBook.Document, docNo);
        return result;
    }

    /// <summary>
    /// Generic document export driven by an ArapDocumentPdfSpec. docKey is resolved through the
    /// command type when spec.ResolveDocKeyByCommand is set, and through the spec's table name
    /// otherwise.
    /// </summary>
    private IDictionary<string, object> ExportReportToolDocumentPdf(
        IDictionary<string, object> command,
        ArapDocumentPdfSpec spec,
        string defaultPath,
        string resultName) {
        long docKey = spec.ResolveDocKeyByCommand
            ? ResolveDocumentKeyByCommand(command, spec.ReportTypeName)
            : ResolveDocumentKey(command, spec.TableName);
        // docNo is optional here and can be empty. It is only echoed in the result and the
        // artifact; the export itself is keyed by docKey.
        string docNo = Optional(command, "docNo", "");
        string output = ResolveOutputPath(Optional(command, "out", defaultPath));
        string reportName = Optional(command, "reportName", "");

        Type reportType = TelroNexAssemblyLoader.RequireType(spec.ReportTypeName);
        object reportCommand;
        // Specs flagged CreateWithDbSetting build the command through CreateTelroNexCommand. All
        // others need a static Create(UserSession) on the report type.
        if (spec.CreateWithDbSetting) {
            reportCommand = CreateTelroNexCommand(reportType);
        } else {
            MethodInfo createFromSession = reportType.GetMethod(
                "Create",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new Type[] { session.GetType() },
                null);
            if (createFromSession == null) throw new MissingMethodException(reportType.FullName, "Create(UserSession)");
            reportCommand = Invoke(createFromSession, null, session);
        }
        // Sets EnableChecking to false only when the command exposes that property.
        SetPropertyIfExists(reportCommand, "EnableChecking", false);
        // spec.UseListingDataSource chooses a listing or a single-document data source for docKey.
        // The same flag sets the "dataSource" value in the result.
        object dataSource = CreateReportToolDataSource(reportType, reportCommand, docKey, spec.UseListingDataSource);
        Type reportToolType = TelroNexAssemblyLoader.RequireType("TelroNex.Report.ReportTool");
        MethodInfo exportByName = reportToolType.GetMethod("ExportReportByName", BindingFlags.Static | BindingFlags.Public);
        if (exportByName == null) throw new MissingMethodException(reportToolType.FullName, "ExportReportByName");
        ParameterInfo[] parameters = exportByName.GetParameters();
        object printerSetting = Activator.CreateInstance(parameters[3].ParameterType);
        object format = CreatePdfExportFormat(parameters[6].ParameterType);
        string directory = Path.GetDirectoryName(Path.GetFullPath(output));
        if (!string.IsNullOrEmpty(directory)) {
            Directory.CreateDirectory(directory);
        }

        EnsureBuiltInReportTemplateAvailable(new TelroNexDocumentReportSpec {
            Document = spec.Document,
            ReportTypeName = spec.ReportTypeName,
            ReportDocumentType = spec.ReportDocumentType,
            FallbackReportNames = spec.FallbackReportNames
        }, reportName);
        string exportedReportName = ExportTelroNexReportToolWithFallbackNames(
            exportByName,
            dataSource,
            printerSetting,
            spec,
            docKey,
            output,
            format,
            reportName,
            LoadTelroNexReportNames(spec.ReportDocumentType),
            spec.FallbackReportNames);
        string fullOutput = Path.GetFullPath(output);
        if (!File.Exists(fullOutput)) {
            throw new InvalidOperationException("TelroNex report export did not create a file: " + fullOutput);
        }

        // Unlike the statement result, this one carries docKey and the data source kind, so
        // callers can tell which record and shape were exported.
        Dictionary<string, object> result = new Dictionary<string, object> {
            { "ok", true },
            { "name", resultName },
            { "engine", "telronex" },
            { "format", "pdf" },
            { "document", spec.Document },
            { "docNo", docNo },
            { "docKey", docKey },
            { "reportName", exportedReportName },
            { "reportType", spec.ReportDocumentType },
            { "dataSource", spec.UseListingDataSource ? "document-listing" : "document" },
            { "bytes", new FileInfo(fullOutput).Length },
            { "out", fullOutput }
        };
        AddPdfArtifact(result, fullOutput, spec.Document, docNo);
        return result;
    }

    /// <summary>
    /// Returns the statement rows as a data set result without writing any file. It shares
    /// BuildArapStatementData with the PDF export, so both honour the same payload keys and
    /// defaults.
    /// </summary>
    private IDictionary<string, object> BuildArapStatementReport(IDictionary<string, object> command, bool debtor) {
        StatementReportData report = BuildArapStatementData(command, debtor);
        IDictionary<string, object> result = DataSetResult(debtor ? "debtorStatement" : "creditorStatement", report.DataSet);
        // The engine label "telronex-sdk" sets this data-only result apart from the "telronex"
        // label used by the PDF results.
        result["engine"] = "telronex-sdk";
        result["document"] = debtor ? "debtor-statement" : "creditor-statement";
        result["fromDate"] = report.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["toDate"] = report.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        result["partyCode"] = report.PartyCode;
        result["statementType"] = report.StatementType;
        result["zeroBalanceMethod"] = report.ZeroBalanceMethod;
        // This path never reports a PDF. ExportStatementTelroNexPdf is the one that writes the
        // file.
        result["pdfAvailable"] = false;
        result["pdfStatus"] = "blocked until non-interactive TelroNex statement report layout path is proven";
        return result;
    }

    /// <summary>
    /// Turns payload values into statement criteria, runs the inquiry and returns the data along
    /// with the resolved options. Type names, filter field and default names all switch on debtor.
    /// </summary>
    private StatementReportData BuildArapStatementData(IDictionary<string, object> command, bool debtor) {
        IDictionary<string, object> payload = PayloadOrCommand(command);
        string commandTypeName = debtor
            ? "TelroNex.ARAP.DebtorStatement.DebtorStatement"
            : "TelroNex.ARAP.CreditorStatement.CreditorStatement";
        string criteriaTypeName = debtor
            ? "TelroNex.ARAP.DebtorStatement.DebtorStatementCriteria"
            : "TelroNex.ARAP.CreditorStatement.CreditorStatementCriteria";
        string statementTypeEnumName = debtor
            ? "TelroNex.ARAP.DebtorStatementStringID"
            : "TelroNex.ARAP.CreditorStatementStringID";
        string filterField = debtor ? "DebtorFilter" : "CreditorFilter";
        // The party code can arrive under several alternative keys, with the debtor and creditor
        // lists each ending in their own customer or supplier key. Empty is the default.
        string partyCode = OptionalAnyReport(
            payload,
            debtor
                ? new[] { "debtorCode", "accNo", "accountNo", "customerCode" }
                : new[] { "creditorCode", "accNo", "accountNo", "supplierCode" },
            "");
        // The default range runs from one month before today to today. AddMonths clamps to the
        // last valid day, so a run on the 31st after a 30-day month starts the range on the 30th.
        DateTime fromDate = ParseDate(OptionalAnyReport(
            payload,
            new[] { "fromDate", "startDate" },
            DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(OptionalAnyReport(
            payload,
            new[] { "toDate", "endDate", "asOfDate" },
            DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        string statementType = StatementTypeName(
            OptionalAnyReport(payload, new[] { "statementType", "statementMode" }, debtor ? "DebtorDefault" : "CreditorDefault"),
            debtor);
        string zeroBalanceMethod = StatementZeroBalanceName(
            OptionalAnyReport(payload, new[] { "zeroBalanceMethod", "zeroBalance", "includeZeroBalance" }, "IncludeWithActiveTransactionOnly"));

        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        Type criteriaType = TelroNexAssemblyLoader.RequireType(criteriaTypeName);
        Type statementTypeEnumType = TelroNexAssemblyLoader.RequireType(statementTypeEnumName);
        Type zeroBalanceEnumType = TelroNexAssemblyLoader.RequireType("TelroNex.ARAP.StatementZeroBalanceOption");
        // The command must be created from the shared session through a static
        // Create(UserSession).
        MethodInfo createCommand = commandType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new Type[] { session.GetType() }, null);
        if (createCommand == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession)");
        object reportCommand = Invoke(createCommand, null, session);

        // The criteria type needs a parameterless constructor. SetProperty is used for the four
        // required fields, and SetPropertyIfExists for flags the criteria type may not have.
        object criteria = Activator.CreateInstance(criteriaType);
        SetProperty(criteria, "FromDate", fromDate);
        SetProperty(criteria, "ToDate", toDate);
        SetProperty(criteria, "StatementType", Enum.Parse(statementTypeEnumType, statementType));
        SetProperty(criteria, "ZeroBalanceMethod", Enum.Parse(zeroBalanceEnumType, zeroBalanceMethod));
        // Every optional flag defaults to true except showInLocalCurrency, which defaults to
        // false.
        SetPropertyIfExists(criteria, "IsIncludeZeroAmountTransaction", OptionalBoolReport(payload, "includeZeroAmountTransaction", true));
        SetPropertyIfExists(criteria, "IsNormalStatement", OptionalBoolReport(payload, "normalStatement", true));
        SetPropertyIfExists(criteria, "ShowPaidTransaction", OptionalBoolReport(payload, "showPaidTransaction", true));
        SetPropertyIfExists(criteria, "ShowGroupCompany", OptionalBoolReport(payload, "showGroupCompany", true));
        SetPropertyIfExists(criteria, "ShowSubCompany", OptionalBoolReport(payload, "showSubCompany", true));
        SetPropertyIfExists(criteria, "ShowInLocalCurrency", OptionalBoolReport(payload, "showInLocalCurrency", false));
        // A blank or whitespace party code leaves the debtor or creditor filter untouched.
        if (!string.IsNullOrWhiteSpace(partyCode)) {
            SetReportFilterByOne(criteria, filterField, partyCode);
        }

        // Inquire must run before the data source is read, because it is the step that fills the
        // command with statement results.
        MethodInfo inquire = commandType.GetMethod("Inquire", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { criteriaType }, null);
        if (inquire == null) throw new MissingMethodException(commandType.FullName, "Inquire(criteria)");
        Invoke(inquire, reportCommand, criteria);

        // GetReportDataSource is optional. When it is missing or does not return a DataSet, the
        // data set is read from ResultDataSet for debtors or CreditorStatementDataSet for
        // creditors.
        MethodInfo getReportDataSource = commandType.GetMethod("GetReportDataSource", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        object reportDataSource = getReportDataSource == null ? null : Invoke(getReportDataSource, reportCommand);
        DataSet ds = reportDataSource as DataSet;
        if (ds == null) {
            ds = GetProperty(reportCommand, debtor ? "ResultDataSet" : "CreditorStatementDataSet") as DataSet;
        }
        // ReportDataSource keeps the object from GetReportDataSource even when it is not a
        // DataSet, and falls back to ds only when that call gave null. DataSet can itself be null
        // if neither source gave one.
        return new StatementReportData {
            DataSet = ds,
            FromDate = fromDate,
            ToDate = toDate,
            PartyCode = partyCode,
            StatementType = statementType,
            ZeroBalanceMethod = zeroBalanceMethod,
            IsDebtor = debtor,
            Document = debtor ? "debtor-statement" : "creditor-statement",
            ReportDataSource = reportDataSource ?? ds
        };
    }
}
