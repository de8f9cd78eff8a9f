/*
 * Keeps a fixed catalog of ontology source types and turns caller commands into native reads whose
 * results come back as plain dictionaries. Each catalog entry records a module, an adapter kind, a
 * native command and whether a date period is required. Routing by kind and native command reaches
 * the existing read and list methods, and the item and document-linkage sources get extra
 * adaptation. Helpers read command values, falling back from top-level keys to a nested "payload"
 * dictionary. They also check page size, period and targeted-refresh arguments, filter rows to a
 * target, and build the period, failure and linkage result shapes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient {
  /// <summary>
  /// Builds the catalog with 18 entries, seven of which require a period: the five detail sources,
  /// journal-entries and einvoice-statuses. Routing uses only the kind and native command, and the
  /// last argument is descriptive text that is stored but never invoked here.
  /// </summary>
  private static IDictionary<string, OntologySourceDefinition> BuildOntologySources() {
    // The ordinal comparer makes catalog lookups case-sensitive, so "Debtors" does not find the
    // "debtors" entry.
    Dictionary<string, OntologySourceDefinition> sources = new Dictionary<string, OntologySourceDefinition>(StringComparer.Ordinal);
    AddOntologySource(sources, "debtors", "Master Data", "master", "read-debtors", false, "TelroNexSdkClient.ReadDebtors");
    AddOntologySource(sources, "creditors", "Master Data", "master", "read-creditors", false, "TelroNexSdkClient.ReadCreditors");
    AddOntologySource(sources, "items", "Stock", "master", "read-items-all", false, "TelroNexSdkClient.ReadAllItems/ReadItems (read compatibility)");
    AddOntologySource(sources, "locations", "Stock", "master", "read-locations", false, "TelroNexSdkClient.ReadLocations");
    AddOntologySource(sources, "currencies", "General Ledger", "master", "list-general-currencies", false, "TelroNexSdkClient.ListGeneralMaintenance(list-general-currencies)");
    AddOntologySource(sources, "payment-methods", "AR/AP", "master", "read-payment-methods", false, "TelroNexSdkClient.ReadPaymentMethods");
    AddOntologySource(sources, "projects", "Project", "master", "list-general-projects", false, "TelroNexSdkClient.ListGeneralMaintenance(list-general-projects)");
    AddOntologySource(sources, "sales-invoice-lines", "Sales", "detail", "read-sales-invoice-lines", true, "TelroNex SDK InvoiceCommand.LoadAllMasterData + InvoiceListingReport.GetReportDataSource");
    AddOntologySource(sources, "purchase-invoice-lines", "Purchase", "detail", "read-purchase-invoice-lines", true, "TelroNex SDK PurchaseInvoiceCommand.LoadAllMasterData + PurchaseInvoiceListingReport.GetReportDataSource");
    AddOntologySource(sources, "ar-invoice-lines", "AR", "detail", "read-ar-invoice-lines", true, "TelroNex SDK ARInvoiceDataAccess.LoadARInvoiceMasterDetailData");
    AddOntologySource(sources, "ap-invoice-lines", "AP", "detail", "read-ap-invoice-lines", true, "TelroNex SDK APInvoiceDataAccess.LoadAPInvoiceMasterDetailData");
    AddOntologySource(sources, "stock-movement-lines", "Stock", "detail", "read-stock-detail-lines", true, "TelroNexSdkClient.ReadDocumentDetailLines(read-stock-detail-lines)");
    AddOntologySource(sources, "gl-accounts", "General Ledger", "gl", "read-chart-accounts", false, "TelroNexSdkClient.ReadChartAccounts");
    AddOntologySource(sources, "journal-entries", "General Ledger", "gl", "list-journal-entries", true, "TelroNexSdkClient.ListJournalEntries");
    AddOntologySource(sources, "tax-types", "Tax", "tax", "list-tax-types", false, "TelroNexSdkClient.ListTaxMaintenance(list-tax-types)");
    AddOntologySource(sources, "einvoice-statuses", "e-Invoice", "tax", "einvoice.status.list", true, "TelroNexSdkClient.ListEInvoiceSubmissionStatus");
    AddOntologySource(sources, "bom-items", "BOM", "special", "list-bom-items", false, "TelroNexSdkClient.ListBomItems");
    AddOntologySource(sources, "document-linkage", "Linked Documents", "special", "read-document-linkage", false, "TelroNexSdkClient.Get* document read");
    return sources;
  }
  private static void AddOntologySource(IDictionary<string, OntologySourceDefinition> sources, string sourceType, string module, string kind, string nativeCommand, bool periodRequired, string sourceMethod) {
    // Dictionary.Add throws ArgumentException on a repeated source type, so a duplicate catalog
    // key fails while the catalog is being built rather than silently replacing the earlier entry.
    sources.Add(sourceType, new OntologySourceDefinition(sourceType, module, kind, nativeCommand, periodRequired, sourceMethod));
  }
  /// <summary>
  /// Produces a stable, readable list of the catalog keys, for example starting "ap-invoice-lines,
  /// ar-invoice-lines, bom-items".
  /// </summary>
  private static string OntologySourceTypeList() {
    List<string> sourceTypes = new List<string>(OntologySources.Keys);
    // Ordinal sorting makes the output independent of the current culture, so the same catalog
    // always gives the same text.
    sourceTypes.Sort(StringComparer.Ordinal);
    return string.Join(", ", sourceTypes.ToArray());
  }
  /// <summary>
  /// Reads pageSize from the command or its payload. A blank or missing value means 500.
  /// </summary>
  private static int OntologyPageSize(IDictionary<string, object> command) {
    string text = OntologyCommandText(command, "pageSize");
    if (string.IsNullOrWhiteSpace(text)) return 500;
    int pageSize;
    // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 250 " gives 250.
    // Zero, negative numbers, decimals such as "12.5" and anything above MaxOntologyPageSize
    // throw.
    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out pageSize) || pageSize < 1 || pageSize > MaxOntologyPageSize) {
      throw new ArgumentOutOfRangeException("pageSize", "pageSize must be an integer from 1 through 1000.");
    }
    return pageSize;
  }
  /// <summary>
  /// Parses both bounds independently, then checks them as a pair. With required true, a missing
  /// bound throws inside ParseOntologyDateBound before the pairing check. With required false, both
  /// bounds must be present or both absent.
  /// </summary>
  private static void ParseOntologyPeriod(IDictionary<string, object> command, bool required, out DateTime? dateFrom, out DateTime? dateTo) {
    dateFrom = ParseOntologyDateBound(OntologyCommandText(command, "dateFrom"), "dateFrom", required);
    dateTo = ParseOntologyDateBound(OntologyCommandText(command, "dateTo"), "dateTo", required);
    if (dateFrom.HasValue != dateTo.HasValue) {
      throw new ArgumentException("dateFrom and dateTo must be supplied together.");
    }
    // Compares whole days, so equal dates are accepted and give a one-day period.
    if (dateFrom.HasValue && dateFrom.Value.Date > dateTo.Value.Date) {
      throw new ArgumentException("dateFrom must be on or before dateTo.");
    }
  }
  /// <summary>
  /// Returns null for a blank optional bound and throws for a blank required one. The name argument
  /// appears only in the error messages.
  /// </summary>
  private static DateTime? ParseOntologyDateBound(string text, string name, bool required) {
    if (string.IsNullOrWhiteSpace(text)) {
      if (required) throw new ArgumentException(name + " is required for transactional ontology sources.");
      return null;
    }
    DateTime parsed;
    // The exact pattern needs a four-digit year and two-digit month and day after trimming, so a
    // single-digit month or a time suffix is rejected.
    if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) {
      throw new ArgumentException(name + " must use invariant yyyy-MM-dd format.");
    }
    // Returns midnight of the parsed day, so later comparisons and formatting ignore any time of
    // day.
    return parsed.Date;
  }
  /// <summary>
  /// Builds a case-insensitive copy of the command for native readers. If the command holds keys
  /// that differ only in case, the later one in enumeration order wins. A null command yields only
  /// the keys added below.
  /// </summary>
  private static IDictionary<string, object> OntologyNativeCommand(IDictionary<string, object> command, DateTime? dateFrom, DateTime? dateTo) {
    Dictionary<string, object> native = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    if (command != null) {
      foreach (KeyValuePair<string, object> pair in command) native[pair.Key] = pair.Value;
    }
    if (dateFrom.HasValue) {
      // Each bound is written under two key names, re-formatted as yyyy-MM-dd, so readers that
      // expect either naming see the same day. Any caller value under those names, in any casing,
      // is replaced.
      string text = dateFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      native["dateFrom"] = text;
      native["fromDate"] = text;
    }
    if (dateTo.HasValue) {
      string text = dateTo.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
      native["dateTo"] = text;
      native["toDate"] = text;
    }
    // These row caps are fixed strings that overwrite caller values and do not follow the parsed
    // pageSize.
    native["limit"] = "500";
    native["maxRows"] = "500";
    return native;
  }
  /// <summary>
  /// Looks up a command value by name and returns "" rather than null. A top-level non-null value
  /// wins. Otherwise the value is taken from a nested "payload" entry, but only when that entry is
  /// an IDictionary&lt;string, object&gt;. For example, {payload: {pageSize: 200}} gives "200". Key
  /// matching follows the comparer of whichever dictionary is passed in.
  /// </summary>
  private static string OntologyCommandText(IDictionary<string, object> command, string name) {
    if (command == null) return "";
    object value;
    if (command.TryGetValue(name, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    object payloadValue;
    IDictionary<string, object> payload = command.TryGetValue("payload", out payloadValue) ? payloadValue as IDictionary<string, object> : null;
    if (payload != null && payload.TryGetValue(name, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    return "";
  }
  /// <summary>
  /// Gives false when the value is missing or null. A boxed bool is used as is, and other values
  /// are parsed as text, so "True" and "false" work but "1" or "yes" give false.
  /// </summary>
  private static bool OntologyBool(IDictionary<string, object> result, string name) {
    object value;
    if (!result.TryGetValue(name, out value) || value == null) return false;
    if (value is bool) return (bool)value;
    bool parsed;
    return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) && parsed;
  }
  /// <summary>
  /// Absent and null values both become "", so callers can treat "" as "no value".
  /// </summary>
  private static string OntologyResultText(IDictionary<string, object> result, string name) {
    object value;
    return result.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
  }
  /// <summary>
  /// Appends warnings from a result's "warnings" entry, whether that entry is one string or a
  /// collection.
  /// </summary>
  private static void AddOntologyWarnings(ICollection<object> warnings, IDictionary<string, object> result) {
    object value;
    if (!result.TryGetValue("warnings", out value) || value == null) return;
    // The string check must come before the IEnumerable check, because a string is itself
    // enumerable and would otherwise be added one character at a time.
    string text = value as string;
    if (text != null) {
      if (!string.IsNullOrWhiteSpace(text)) warnings.Add(text);
      return;
    }
    IEnumerable values = value as IEnumerable;
    if (values == null) return;
    // Each element is converted to text, and null or blank items are skipped. A value that is
    // neither a string nor enumerable adds nothing.
    foreach (object item in values) {
      string warning = Convert.ToString(item, CultureInfo.InvariantCulture);
      if (!string.IsNullOrWhiteSpace(warning)) warnings.Add(warning);
    }
  }
  /// <summary>
  /// Produces the same top-level shape as a successful read, with ok false, no rows, no next key
  /// and coverage status "unavailable" with all counts zero. This lets consumers handle failure
  /// without a separate schema.
  /// </summary>
  private IDictionary<string, object> OntologyFailureEnvelope(string sourceType, string module, IDictionary<string, object> period, string sourceMethod, string observedAtUtc, int pageSize, IList<object> warnings) {
    // The required and applied flags are read back from the period dictionary. A null period
    // leaves both false, and the envelope then carries an empty period.
    bool periodRequired = OntologyPeriodFlag(period, "required");
    bool periodApplied = OntologyPeriodFlag(period, "applied");
    return new Dictionary<string, object> {
      { "ok", false },
      { "companyId", config == null ? "" : config.CompanyId },
      { "sourceType", sourceType ?? "" },
      { "period", period ?? EmptyOntologyPeriod() },
      { "rows", new object[0] },
      { "nextKey", "" },
      { "hasMore", false },
      { "coverage", new Dictionary<string, object> {
          { "status", "unavailable" },
          { "module", module ?? "" },
          { "catalogSourceType", sourceType ?? "" },
          { "nativeRows", 0 },
          { "eligibleRows", 0 },
          { "returnedRows", 0 },
          { "excludedRows", 0 },
          { "pageSize", pageSize },
          { "afterKey", "" },
          { "periodRequired", periodRequired },
          { "periodApplied", periodApplied },
          { "nativeTruncated", false }
        } },
      { "sourceMethod", sourceMethod ?? "ontology-source-catalog" },
      { "observedAtUtc", observedAtUtc },
      { "warnings", ToOntologyObjectArray(warnings) }
    };
  }
  /// <summary>
  /// Unlike OntologyBool, only a boxed bool true counts, so a string "true" in the period gives
  /// false.
  /// </summary>
  private static bool OntologyPeriodFlag(IDictionary<string, object> period, string name) {
    object value;
    return period != null && period.TryGetValue(name, out value) && value is bool && (bool)value;
  }
  /// <summary>
  /// Copies into a new array, so later changes to the caller's list do not reach the envelope. A
  /// null sequence gives an empty array.
  /// </summary>
  private static object[] ToOntologyObjectArray(IEnumerable<object> values) {
    List<object> items = new List<object>();
    if (values != null) items.AddRange(values);
    return items.ToArray();
  }
  /// <summary>
  /// Has the same four keys as OntologyPeriod, with blank dates and both flags false, so a missing
  /// period still has a predictable shape.
  /// </summary>
  private static IDictionary<string, object> EmptyOntologyPeriod() {
    return new Dictionary<string, object> {
      { "dateFrom", "" },
      { "dateTo", "" },
      { "required", false },
      { "applied", false }
    };
  }
  /// <summary>
  /// Describes the period used for a read. A missing bound is written as "".
  /// </summary>
  private static IDictionary<string, object> OntologyPeriod(bool required, DateTime? dateFrom, DateTime? dateTo) {
    return new Dictionary<string, object> {
      { "dateFrom", dateFrom.HasValue ? dateFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
      { "dateTo", dateTo.HasValue ? dateTo.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
      { "required", required },
      { "applied", required && dateFrom.HasValue && dateTo.HasValue }
    };
  }
  /// <summary>
  /// Dispatches on the catalog kind using ordinal string equality, and covers each kind the catalog
  /// uses: master, detail, gl, tax and special.
  /// </summary>
  private IDictionary<string, object> ReadOntologyNativeSource(OntologySourceDefinition source, IDictionary<string, object> command) {
    if (source.Kind == "master") return ReadOntologyMasterSource(source.NativeCommand, command);
    if (source.Kind == "detail") {
      // The four invoice-line commands go to the SDK invoice-line adapter. Any other detail
      // command, such as the stock lines, goes to the generic document detail reader.
      if (source.NativeCommand == "read-sales-invoice-lines" || source.NativeCommand == "read-purchase-invoice-lines" || source.NativeCommand == "read-ar-invoice-lines" || source.NativeCommand == "read-ap-invoice-lines") return ReadOntologySdkInvoiceLines(source.NativeCommand, command);
      return ReadDocumentDetailLines(source.NativeCommand, command);
    }
    if (source.Kind == "gl") return ReadOntologyGlSource(source.NativeCommand, command);
    if (source.Kind == "tax") return ReadOntologyTaxSource(source.NativeCommand, command);
    if (source.Kind == "special") return ReadOntologySpecialSource(source.NativeCommand, command);
    throw new InvalidOperationException("Ontology source catalog has unsupported adapter kind: " + source.Kind);
  }
  /// <summary>
  /// Only the items source receives the command. The other master reads take no arguments, so
  /// command values such as dates or targets do not reach them.
  /// </summary>
  private IDictionary<string, object> ReadOntologyMasterSource(string nativeCommand, IDictionary<string, object> command) {
    if (nativeCommand == "read-debtors") return ReadDebtors();
    if (nativeCommand == "read-creditors") return ReadCreditors();
    if (nativeCommand == "read-items-all") return ReadOntologyItems(command);
    if (nativeCommand == "read-locations") return ReadLocations();
    if (nativeCommand == "read-payment-methods") return ReadPaymentMethods();
    if (nativeCommand == "list-general-currencies" || nativeCommand == "list-general-projects") return ListGeneralMaintenance(nativeCommand);
    throw new InvalidOperationException("Unsupported ontology master source method: " + nativeCommand);
  }
  private IDictionary<string, object> ReadOntologyGlSource(string nativeCommand, IDictionary<string, object> command) {
    if (nativeCommand == "read-chart-accounts") {
      // Copies the command case-insensitively and removes limit and maxRows, so the fixed caps
      // OntologyNativeCommand writes are not passed to the chart-of-accounts read.
      Dictionary<string, object> native = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
      native.Remove("limit");
      native.Remove("maxRows");
      return ReadChartAccounts(native);
    }
    if (nativeCommand == "list-journal-entries") return ListJournalEntries(command);
    throw new InvalidOperationException("Unsupported ontology GL source method: " + nativeCommand);
  }
  private IDictionary<string, object> ReadOntologyTaxSource(string nativeCommand, IDictionary<string, object> command) {
    if (nativeCommand == "list-tax-types") return ListTaxMaintenance(nativeCommand);
    if (nativeCommand == "einvoice.status.list") return ListEInvoiceSubmissionStatus(command);
    throw new InvalidOperationException("Unsupported ontology tax/e-Invoice source method: " + nativeCommand);
  }
  private IDictionary<string, object> ReadOntologySpecialSource(string nativeCommand, IDictionary<string, object> command) {
    if (nativeCommand == "list-bom-items") return ListBomItems();
    if (nativeCommand == "read-document-linkage") return ReadOntologyDocumentLinkage(command);
    throw new InvalidOperationException("Unsupported ontology special source method: " + nativeCommand);
  }
  /// <summary>
  /// Finds the item reader through reflection on the runtime type. It tries a public
  /// ReadAllItems(IDictionary&lt;string, object&gt;) first, then ReadItems with the same parameter,
  /// then a parameterless ReadItems. The command is passed only to the overloads that take it.
  /// </summary>
  private IDictionary<string, object> ReadOntologyItems(IDictionary<string, object> command) {
    Type[] commandOverload = new Type[] { typeof(IDictionary<string, object>) };
    MethodInfo method = GetType().GetMethod("ReadAllItems", BindingFlags.Public | BindingFlags.Instance, null, commandOverload, null) ?? GetType().GetMethod("ReadItems", BindingFlags.Public | BindingFlags.Instance, null, commandOverload, null);
    object[] args;
    if (method != null) {
      args = new object[] { command };
    } else {
      method = GetType().GetMethod("ReadItems", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
      args = new object[0];
    }
    // Fails with MissingMethodException when none of the three overloads exists.
    if (method == null) throw new MissingMethodException(GetType().FullName, "ReadAllItems(IDictionary) or ReadItems");
    try {
      // A null or non-dictionary return is treated as an error rather than an empty result.
      IDictionary<string, object> result = method.Invoke(this, args) as IDictionary<string, object>;
      if (result == null) throw new InvalidOperationException(method.Name + " returned no read result.");
      return result;
    } catch (TargetInvocationException ex) {
      // Reflection wraps exceptions thrown by the invoked method, so the inner exception is
      // rethrown and callers see the reader's own exception type.
      if (ex.InnerException != null) throw ex.InnerException;
      throw;
    }
  }
  /// <summary>
  /// Reads a single document and presents its lines as rows. The document type and number are taken
  /// from the first non-blank of several alias keys.
  /// </summary>
  private IDictionary<string, object> ReadOntologyDocumentLinkage(IDictionary<string, object> command) {
    string document = OntologyFirstCommandText(command, "document", "docType", "targetDocument");
    string docNo = OntologyFirstCommandText(command, "docNo", "targetDocNo");
    if (string.IsNullOrWhiteSpace(document)) throw new ArgumentException("document is required for document-linkage.");
    if (string.IsNullOrWhiteSpace(docNo)) throw new ArgumentException("docNo is required for document-linkage.");
    // Normalizes the document name, so "Sales-Invoice", "sales_invoice" and "SALES INVOICE" all
    // become "salesinvoice". The short aliases "invoice", "do" and "grn" are also accepted.
    string normalized = document.Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
    IDictionary<string, object> result;
    if (normalized == "salesinvoice" || normalized == "invoice") result = GetSalesInvoice(command);
    else if (normalized == "salesorder") result = GetSalesOrder(command);
    else if (normalized == "deliveryorder" || normalized == "do") result = GetDeliveryOrder(command);
    else if (normalized == "cashsale") result = GetCashSale(command);
    else if (normalized == "quotation") result = GetQuotation(command);
    else if (normalized == "advancedquotation") result = GetAdvancedQuotation(command);
    else if (normalized == "salescreditnote") result = GetSalesCreditNote(command);
    else if (normalized == "salesdebitnote") result = GetSalesDebitNote(command);
    else if (normalized == "purchaseorder") result = GetPurchaseOrder(command);
    else if (normalized == "goodsreceivednote" || normalized == "grn") result = GetGoodsReceivedNote(command);
    else if (normalized == "purchaseinvoice") result = GetPurchaseInvoice(command);
    else if (normalized == "purchasereturn") result = GetPurchaseReturn(command);
    else if (normalized == "cashpurchase") result = GetCashPurchase(command);
    else throw new ArgumentException("Unsupported document-linkage document '" + document + "'. Supported documents: sales-invoice, sales-order, delivery-order, cash-sale, quotation, advanced-quotation, sales-credit-note, sales-debit-note, purchase-order, goods-received-note, purchase-invoice, purchase-return, cash-purchase.");
    object linesValue;
    // Missing lines, or lines that IsOntologyRowCollection rejects, become an empty row array, so
    // rows is always present.
    if (!result.TryGetValue("lines", out linesValue) || !IsOntologyRowCollection(linesValue)) linesValue = new object[0];
    // ok is true when the result has no "ok" key, and otherwise follows OntologyBool. The echoed
    // document is the caller's trimmed spelling, while docNo, docKey and viewMode come from the
    // result, not the command.
    Dictionary<string, object> output = new Dictionary<string, object> { { "ok", !result.ContainsKey("ok") || OntologyBool(result, "ok") }, { "name", "documentLinkage" }, { "document", document.Trim() }, { "docNo", OntologyResultText(result, "docNo") }, { "docKey", OntologyResultText(result, "docKey") }, { "viewMode", OntologyResultText(result, "viewMode") }, { "rows", linesValue } };
    List<object> warnings = new List<object>();
    AddOntologyWarnings(warnings, result);
    // A non-blank viewWarning is reported twice: in the warnings list and under its own key.
    string viewWarning = OntologyResultText(result, "viewWarning");
    if (!string.IsNullOrWhiteSpace(viewWarning)) {
      warnings.Add(viewWarning);
      output["viewWarning"] = viewWarning;
    }
    output["warnings"] = warnings.ToArray();
    // truncated is copied only when the result has that key, including when its value is null.
    CopyOntologyResultValue(result, output, "truncated");
    return output;
  }
  /// <summary>
  /// Tries each name in order through OntologyCommandText, and each name falls back to the payload
  /// before the next name is tried. So a payload "document" beats a top-level "docType".
  /// </summary>
  private static string OntologyFirstCommandText(IDictionary<string, object> command, params string[] names) {
    foreach (string name in names) {
      string value = OntologyCommandText(command, name);
      if (!string.IsNullOrWhiteSpace(value)) return value;
    }
    return "";
  }
  private static void CopyOntologyResultValue(IDictionary<string, object> source, IDictionary<string, object> target, string name) {
    object value;
    // Copies the entry only when the key exists, leaving the target without the key otherwise.
    if (source.TryGetValue(name, out value)) target[name] = value;
  }
  /// <summary>
  /// The positional flags are, in order: transactional, entity, item, document and
  /// documentRequired.
  /// </summary>
  private static OntologyTargetCapability Cap(bool transactional, bool entity, bool item, bool document, bool documentRequired) {
    return new OntologyTargetCapability(transactional, entity, item, document, documentRequired);
  }
  /// <summary>
  /// Applies only when refreshScope equals "targeted", ignoring case. Any other value, including
  /// blank, skips every check.
  /// </summary>
  private static void ValidateOntologyTargetScope(string sourceType, IDictionary<string, object> command) {
    if (!string.Equals(OntologyCommandText(command, "refreshScope"), "targeted", StringComparison.OrdinalIgnoreCase)) return;
    OntologyTargetCapability capability = OntologyTargetCapabilities[sourceType];
    string entityId = OntologyCommandText(command, "entityId");
    string itemCode = OntologyCommandText(command, "itemCode");
    string document = OntologyCommandText(command, "document");
    string docNo = OntologyCommandText(command, "docNo");
    string workflow = OntologyCommandText(command, "workflow");
    bool documentScoped = !string.IsNullOrWhiteSpace(document) || !string.IsNullOrWhiteSpace(docNo);
    // The checks run in a fixed order. Workflow targeting is always rejected, document and docNo
    // must come as a pair, and each kind of target must be allowed by the source's capability.
    if (!string.IsNullOrWhiteSpace(workflow)) throw new ArgumentException("workflow targeting is not supported by " + sourceType + ".");
    if (documentScoped && (string.IsNullOrWhiteSpace(document) || string.IsNullOrWhiteSpace(docNo))) throw new ArgumentException("document and docNo must be supplied together.");
    if (!string.IsNullOrWhiteSpace(entityId) && !capability.Entity) throw new ArgumentException("entityId targeting is not supported by " + sourceType + ".");
    if (!string.IsNullOrWhiteSpace(itemCode) && !capability.Item) throw new ArgumentException("itemCode targeting is not supported by " + sourceType + ".");
    if (documentScoped && !capability.Document) throw new ArgumentException("document targeting is not supported by " + sourceType + ".");
    // A document-required source must receive a document pair.
    if (capability.DocumentRequired && !documentScoped) throw new ArgumentException(sourceType + " requires document and docNo.");
    // Non-transactional sources that do not require a document must be given an entityId or
    // itemCode. Transactional sources may be targeted with no key at all.
    if (!capability.Transactional && !capability.DocumentRequired && string.IsNullOrWhiteSpace(entityId) && string.IsNullOrWhiteSpace(itemCode)) throw new ArgumentException("Targeted source " + sourceType + " requires a stable entity/code target.");
  }
  /// <summary>
  /// Outside targeted refresh, and for document-linkage, returns a new list with all the rows.
  /// Otherwise a row is kept only if it matches every target that was supplied. Targets are
  /// compared case-insensitively and are not trimmed.
  /// </summary>
  private static List<IDictionary<string, object>> FilterOntologyTargetScope(string sourceType, IDictionary<string, object> command, IList<IDictionary<string, object>> rows) {
    if (!string.Equals(OntologyCommandText(command, "refreshScope"), "targeted", StringComparison.OrdinalIgnoreCase) || sourceType == "document-linkage") return new List<IDictionary<string, object>>(rows);
    string entityId = OntologyCommandText(command, "entityId");
    string itemCode = OntologyCommandText(command, "itemCode");
    string document = OntologyCommandText(command, "document");
    string docNo = OntologyCommandText(command, "docNo");
    List<IDictionary<string, object>> filtered = new List<IDictionary<string, object>>();
    foreach (IDictionary<string, object> row in rows) {
      // Each target kind checks its own set of canonical field names: entityId is checked against
      // several key and code fields, itemCode against itemCode and code, and docNo against code
      // and documentNo.
      if (!string.IsNullOrWhiteSpace(entityId) && !MatchesOntologyTarget(row, entityId, "key", "code", "accountNo", "customerCode", "supplierCode", "projectCode", "locationCode")) continue;
      if (!string.IsNullOrWhiteSpace(itemCode) && !MatchesOntologyTarget(row, itemCode, "itemCode", "code")) continue;
      if (!string.IsNullOrWhiteSpace(docNo) && !MatchesOntologyTarget(row, docNo, "code", "documentNo")) continue;
      if (!string.IsNullOrWhiteSpace(document) && !OntologyDocumentTypeMatches(sourceType, row, document)) continue;
      filtered.Add(row);
    }
    return filtered;
  }
  /// <summary>
  /// Checks the named canonical fields first. If none match, it falls back to a fixed list of raw
  /// field names, and that list is the same for every kind of target.
  /// </summary>
  private static bool MatchesOntologyTarget(IDictionary<string, object> row, string expected, params string[] canonicalNames) {
    foreach (string canonical in canonicalNames) {
      if (string.Equals(OntologyCanonicalText(row, canonical), expected, StringComparison.OrdinalIgnoreCase)) return true;
    }
    object value;
    return TryOntologyValue(row, new string[] { "DocNo", "DocumentNo", "ItemCode", "Code", "AccNo", "DebtorCode", "CreditorCode" }, out value) && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), expected, StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// For source types ending in "-lines" the suffix is removed, so "sales-invoice-lines" matches
  /// the document "sales-invoice" for every row. Other source types give "", which never equals the
  /// non-blank document passed in.
  /// </summary>
  private static bool OntologyDocumentTypeMatches(string sourceType, IDictionary<string, object> row, string expected) {
    string sourceDerived = sourceType.EndsWith("-lines", StringComparison.Ordinal) ? sourceType.Substring(0, sourceType.Length - "-lines".Length) : "";
    if (string.Equals(sourceDerived, expected, StringComparison.OrdinalIgnoreCase)) return true;
    object canonicalValue;
    IDictionary<string, object> canonical = row.TryGetValue("canonical", out canonicalValue) ? canonicalValue as IDictionary<string, object> : null;
    object referenceValue;
    IDictionary<string, object> reference = canonical != null && canonical.TryGetValue("sourceReference", out referenceValue) ? referenceValue as IDictionary<string, object> : null;
    // Otherwise compares the row's canonical.sourceReference.documentType, ignoring case but
    // without the separator normalization used for document linkage.
    return reference != null && string.Equals(OntologyCommandText(reference, "documentType"), expected, StringComparison.OrdinalIgnoreCase);
  }
}
