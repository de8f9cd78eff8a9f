/*
 * Answers catalog-driven read requests for named data sources. ReadOntologySource checks the
 * request (source type, page size, date period and targeting), then dispatches by the catalog
 * entry's adapter kind to a native reader. It then normalizes the rows, filters them by period and
 * target, pages them by afterKey, and returns one envelope with coverage counts and warnings. The
 * catalog comes from BuildOntologySources and records each type's module, adapter kind, native
 * command and whether a date period is mandatory. Any exception along the way is caught and
 * returned as a failure envelope with the same keys, so callers always read one shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Entry point that returns a result dictionary instead of throwing. The locals set before the
    /// try block are defaults, so a failure at any stage still fills the failure envelope. Each
    /// later stage overwrites them once it succeeds.
    /// </summary>
    public IDictionary<string, object> ReadOntologySource(IDictionary<string, object> command)
    {
        // The timestamp is taken once in round-trip ("o") format, so the success and failure
        // envelopes report the same observation time for one call.
        string observedAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // The name is trimmed and lowercased before lookup. The catalog uses an ordinal comparer
        // and all of its keys are lowercase, so " Debtors " resolves to "debtors".
        string sourceType = OntologyCommandText(command, "sourceType").Trim().ToLowerInvariant();
        string sourceMethod = "ontology-source-catalog";
        string module = "";
        IDictionary<string, object> period = EmptyOntologyPeriod();
        // Falls back to the default page size so that a failure before OntologyPageSize runs still
        // reports a page size.
        int pageSize = 500;
        try
        {
            if (string.IsNullOrEmpty(sourceType))
            {
                throw new ArgumentException("sourceType is required. Available source types: " + OntologySourceTypeList());
            }

            OntologySourceDefinition source;
            if (!OntologySources.TryGetValue(sourceType, out source))
            {
                throw new ArgumentException("Unknown sourceType '" + sourceType + "'. Available source types: " + OntologySourceTypeList());
            }
            sourceMethod = source.SourceMethod;
            module = source.Module;
            period = new Dictionary<string, object> { { "dateFrom", OntologyCommandText(command, "dateFrom") }, { "dateTo", OntologyCommandText(command, "dateTo") }, { "required", source.PeriodRequired }, { "applied", false } };
            pageSize = OntologyPageSize(command);
            DateTime? dateFrom;
            DateTime? dateTo;
            // For a source with PeriodRequired, this throws unless both bounds are present and
            // valid. That is what makes the later dateFrom.Value and dateTo.Value reads safe.
            ParseOntologyPeriod(command, source.PeriodRequired, out dateFrom, out dateTo);
            period = OntologyPeriod(source.PeriodRequired, dateFrom, dateTo);
            // Runs after date parsing, so a request with both bad dates and a bad target reports
            // the date error first.
            ValidateOntologyTargetScope(sourceType, command);

            List<object> warnings = new List<object>();
            if (!source.PeriodRequired && (dateFrom.HasValue || dateTo.HasValue))
            {
                warnings.Add("Date bounds are recorded but are not applied to this non-transactional source.");
            }

            // The native reader receives a copy of the command with normalized date aliases and a
            // fixed row cap, not the caller's raw dictionary.
            IDictionary<string, object> nativeCommand = OntologyNativeCommand(command, dateFrom, dateTo);
            IDictionary<string, object> result = ReadOntologyNativeSource(source, nativeCommand);
            if (result == null) throw new InvalidOperationException(source.SourceMethod + " returned no result envelope.");
            object okObject;
            // Only an explicit boolean false counts as failure. A missing "ok" key, or a
            // non-boolean value, lets processing continue as a success.
            if (result.TryGetValue("ok", out okObject) && okObject is bool && !(bool)okObject)
            {
                AddOntologyWarnings(warnings, result);
                // Ensures a failed read never comes back with an empty warnings list.
                if (warnings.Count == 0) warnings.Add(source.SourceMethod + " reported an unsuccessful read.");
                return OntologyFailureEnvelope(sourceType, module, period, sourceMethod, observedAtUtc, pageSize, warnings);
            }
            AddOntologyWarnings(warnings, result);

            // nativeRows keeps the raw count for coverage, while normalizedRows is filtered in
            // later steps.
            List<IDictionary<string, object>> nativeRows = ExtractOntologyRows(result);
            List<IDictionary<string, object>> normalizedRows = NormalizeOntologyRows(sourceType, nativeRows);
            int excludedRows = 0;
            int invalidRows = 0;
            // Only period-required sources are filtered by date. Rows that fall outside the bounds
            // count as excluded. Rows that have no usable canonical date count separately as
            // invalid and also produce a warning.
            if (source.PeriodRequired)
            {
                normalizedRows = FilterOntologyPeriod(normalizedRows, dateFrom.Value, dateTo.Value, out excludedRows, out invalidRows);
                if (invalidRows > 0) warnings.Add(invalidRows.ToString(CultureInfo.InvariantCulture) + " row(s) without a canonical date were excluded.");
            }
            // Target filtering runs after period filtering and before paging. eligibleRows and the
            // page boundaries therefore reflect both filters.
            normalizedRows = FilterOntologyTargetScope(sourceType, command, normalizedRows);

            bool nativeTruncated = OntologyBool(result, "truncated");
            string skippedDocuments = OntologyResultText(result, "skippedDocuments");
            if (nativeTruncated) warnings.Add("The existing SDK-safe source read reported truncated native rows.");
            if (!string.IsNullOrWhiteSpace(skippedDocuments)) warnings.Add("Unavailable native document sources were skipped: " + skippedDocuments + ".");

            string afterKey = OntologyCommandText(command, "afterKey");
            bool ontologyPageApplied = OntologyBool(result, "ontologyPageApplied");
            // Some native adapters page their rows themselves and set ontologyPageApplied. In that
            // case the rows already form the page, so slicing starts at 0. Otherwise
            // OntologyPageStart finds the position after the caller's afterKey among the
            // normalized rows.
            int start = ontologyPageApplied ? 0 : OntologyPageStart(normalizedRows, afterKey);
            // Math.Max guards against a start index past the end, which would otherwise give a
            // negative count.
            int eligibleRemaining = Math.Max(0, normalizedRows.Count - start);
            int count = Math.Min(pageSize, eligibleRemaining);
            object[] pageRows = new object[count];
            for (int i = 0; i < count; i++) pageRows[i] = normalizedRows[start + i];
            // Example: 1200 eligible rows, pageSize 500, and an afterKey that yields start 500.
            // count is min(500, 700) = 500, and 500 + 500 < 1200, so hasMore is true. When the
            // adapter paged itself, its own ontologyHasMore flag is used instead.
            bool hasMore = ontologyPageApplied ? OntologyBool(result, "ontologyHasMore") : start + count < normalizedRows.Count;
            // nextKey is the canonical key of the last returned row, and the caller passes it back
            // as afterKey. It stays empty when there are no more rows or the page is empty, so an
            // empty nextKey tells the caller the read has ended.
            string nextKey = hasMore && count > 0 ? OntologyCanonicalText((IDictionary<string, object>)pageRows[count - 1], "key") : "";
            bool partial = nativeTruncated || invalidRows > 0 || !string.IsNullOrWhiteSpace(skippedDocuments) || warnings.Count > 0;
            // The counts read as a funnel: nativeRows come from the adapter, eligibleRows remain
            // after normalization and filtering, and returnedRows are this page. excludedRows and
            // invalidDateRows come only from the period filter.
            IDictionary<string, object> coverage = new Dictionary<string, object>
            {
                { "status", partial ? "partial" : "complete" },
                { "module", source.Module },
                { "catalogSourceType", source.SourceType },
                { "nativeRows", nativeRows.Count },
                { "eligibleRows", normalizedRows.Count },
                { "returnedRows", pageRows.Length },
                { "excludedRows", excludedRows },
                { "invalidDateRows", invalidRows },
                { "pageSize", pageSize },
                { "afterKey", afterKey },
                { "periodRequired", source.PeriodRequired },
                { "periodApplied", source.PeriodRequired },
                { "nativeTruncated", nativeTruncated }
            };
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "companyId", config.CompanyId },
                { "sourceType", sourceType },
                { "period", period },
                { "rows", pageRows },
                { "nextKey", nextKey },
                { "hasMore", hasMore },
                { "coverage", coverage },
                { "sourceMethod", sourceMethod },
                { "observedAtUtc", observedAtUtc },
                { "warnings", warnings.ToArray() }
            };
        }
        catch (Exception exception)
        {
            // Validation errors, native failures and unexpected exceptions all end here. The
            // exception message becomes the only warning, and the envelope uses whichever of
            // module, period and page size had been resolved before the failure.
            return OntologyFailureEnvelope(sourceType, module, period, sourceMethod, observedAtUtc, pageSize, new List<object> { exception.Message });
        }
    }

    /// <summary>
    /// Defines the fixed catalog of 18 source types. Each entry gives a module label, an adapter
    /// kind (master, detail, gl, tax or special) that ReadOntologyNativeSource dispatches on, the
    /// native command, whether dates are mandatory, and a descriptive source-method string that is
    /// echoed back to callers. Seven entries require a period: the five detail sources, journal
    /// entries and e-Invoice statuses.
    /// </summary>
    private static IDictionary<string, OntologySourceDefinition> BuildOntologySources()
    {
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

    /// <summary>
    /// Uses Dictionary.Add, so a duplicated sourceType throws ArgumentException while the catalog
    /// is being built and does not silently replace the earlier entry.
    /// </summary>
    private static void AddOntologySource(IDictionary<string, OntologySourceDefinition> sources, string sourceType, string module, string kind, string nativeCommand, bool periodRequired, string sourceMethod)
    {
        sources.Add(sourceType, new OntologySourceDefinition(sourceType, module, kind, nativeCommand, periodRequired, sourceMethod));
    }

    /// <summary>
    /// Produces the sorted, comma-separated list of catalog keys used in the "sourceType is
    /// required" and "Unknown sourceType" error messages, so the order stays stable between calls.
    /// </summary>
    private static string OntologySourceTypeList()
    {
        List<string> names = new List<string>(OntologySources.Keys);
        names.Sort(StringComparer.Ordinal);
        return string.Join(", ", names.ToArray());
    }

    /// <summary>
    /// A blank value gives 500. Otherwise the value must parse as an invariant integer between 1
    /// and MaxOntologyPageSize, so "0", "-5" and "abc" all throw ArgumentOutOfRangeException.
    /// </summary>
    private static int OntologyPageSize(IDictionary<string, object> command)
    {
        string raw = OntologyCommandText(command, "pageSize");
        if (string.IsNullOrWhiteSpace(raw)) return 500;
        int value;
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 1 || value > MaxOntologyPageSize)
        {
            throw new ArgumentOutOfRangeException("pageSize", "pageSize must be an integer from 1 through 1000.");
        }
        return value;
    }

    /// <summary>
    /// The two bounds must both be present or both be absent. For non-transactional sources both
    /// may be absent, and the outputs stay null. Bounds on the same day are accepted, because the
    /// check rejects only a start strictly after the end.
    /// </summary>
    private static void ParseOntologyPeriod(IDictionary<string, object> command, bool required, out DateTime? dateFrom, out DateTime? dateTo)
    {
        dateFrom = ParseOntologyDateBound(OntologyCommandText(command, "dateFrom"), "dateFrom", required);
        dateTo = ParseOntologyDateBound(OntologyCommandText(command, "dateTo"), "dateTo", required);
        if (dateFrom.HasValue != dateTo.HasValue) throw new ArgumentException("dateFrom and dateTo must be supplied together.");
        if (dateFrom.HasValue && dateFrom.Value.Date > dateTo.Value.Date) throw new ArgumentException("dateFrom must be on or before dateTo.");
    }

    /// <summary>
    /// The format is strict: after trimming, the text must match yyyy-MM-dd exactly, so a value
    /// that includes a time or uses a different separator is rejected. The result keeps only the
    /// date component.
    /// </summary>
    private static DateTime? ParseOntologyDateBound(string text, string name, bool required)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            if (required) throw new ArgumentException(name + " is required for transactional ontology sources.");
            return null;
        }
        DateTime parsed;
        if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        {
            throw new ArgumentException(name + " must use invariant yyyy-MM-dd format.");
        }
        return parsed.Date;
    }

    /// <summary>
    /// The copy uses an ordinal case-insensitive comparer, so caller keys that differ only in case
    /// collapse to one, and the last one wins. The nested payload is copied as a single value and
    /// is not flattened.
    /// </summary>
    private static IDictionary<string, object> OntologyNativeCommand(IDictionary<string, object> command, DateTime? dateFrom, DateTime? dateTo)
    {
        Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (command != null) foreach (KeyValuePair<string, object> pair in command) values[pair.Key] = pair.Value;
        if (dateFrom.HasValue)
        {
            // Both the dateFrom and fromDate spellings are written, so native readers that expect
            // either name receive the same normalized date.
            string text = dateFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            values["dateFrom"] = text;
            values["fromDate"] = text;
        }
        if (dateTo.HasValue)
        {
            string text = dateTo.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            values["dateTo"] = text;
            values["toDate"] = text;
        }
        // The caller's own limit and maxRows are overwritten with 500, so native reads are capped
        // no matter what the request asked for. ReadOntologyGlSource removes these two keys again
        // for the chart-of-accounts read.
        values["limit"] = "500";
        values["maxRows"] = "500";
        return values;
    }

    /// <summary>
    /// Looks in the top level of the command first, then in a nested "payload" dictionary. Any
    /// non-null top-level value wins, even an empty string, which hides the payload value. Missing
    /// keys, null values and a null command all give "".
    /// </summary>
    private static string OntologyCommandText(IDictionary<string, object> command, string name)
    {
        if (command == null) return "";
        object value;
        if (command.TryGetValue(name, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        object payload;
        IDictionary<string, object> payloadObject = command.TryGetValue("payload", out payload) ? payload as IDictionary<string, object> : null;
        if (payloadObject != null && payloadObject.TryGetValue(name, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return "";
    }

    /// <summary>
    /// Accepts a real boolean or text that bool.TryParse understands, such as "true" or "False".
    /// Any other value, a missing key or null reads as false.
    /// </summary>
    private static bool OntologyBool(IDictionary<string, object> result, string name)
    {
        object value;
        if (!result.TryGetValue(name, out value) || value == null) return false;
        if (value is bool) return (bool)value;
        bool parsed;
        return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) && parsed;
    }

    private static string OntologyResultText(IDictionary<string, object> result, string name)
    {
        object value;
        return result.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";
    }

    private static void AddOntologyWarnings(ICollection<object> warnings, IDictionary<string, object> result)
    {
        object value;
        // A string is checked first because a string is also an IEnumerable of characters and
        // would otherwise become one warning per character. Blank entries are dropped in both the
        // single and the list case.
        if (!result.TryGetValue("warnings", out value) || value == null) return;
        string text = value as string;
        if (text != null) { if (!string.IsNullOrWhiteSpace(text)) warnings.Add(text); return; }
        IEnumerable list = value as IEnumerable;
        if (list == null) return;
        foreach (object item in list)
        {
            string warning = Convert.ToString(item, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(warning)) warnings.Add(warning);
        }
    }

    /// <summary>
    /// Returns the same keys as the success envelope, with ok false, no rows, coverage status
    /// "unavailable" and zeroed counts. config, period and sourceMethod fall back to defaults when
    /// they are null.
    /// </summary>
    private IDictionary<string, object> OntologyFailureEnvelope(string sourceType, string module, IDictionary<string, object> period, string sourceMethod, string observedAtUtc, int pageSize, IList<object> warnings)
    {
        // The period flags are read back from the period dictionary so that the coverage matches
        // whichever period version existed when the failure happened.
        bool periodRequired = OntologyPeriodFlag(period, "required");
        bool periodApplied = OntologyPeriodFlag(period, "applied");
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "companyId", config == null ? "" : config.CompanyId },
            { "sourceType", sourceType ?? "" },
            { "period", period ?? EmptyOntologyPeriod() },
            { "rows", new object[0] },
            { "nextKey", "" },
            { "hasMore", false },
            { "coverage", new Dictionary<string, object> { { "status", "unavailable" }, { "module", module ?? "" }, { "catalogSourceType", sourceType ?? "" }, { "nativeRows", 0 }, { "eligibleRows", 0 }, { "returnedRows", 0 }, { "excludedRows", 0 }, { "pageSize", pageSize }, { "afterKey", "" }, { "periodRequired", periodRequired }, { "periodApplied", periodApplied }, { "nativeTruncated", false } } },
            { "sourceMethod", sourceMethod ?? "ontology-source-catalog" },
            { "observedAtUtc", observedAtUtc },
            { "warnings", ToOntologyObjectArray(warnings) }
        };
    }

    private static bool OntologyPeriodFlag(IDictionary<string, object> period, string name)
    {
        object value;
        return period != null && period.TryGetValue(name, out value) && value is bool && (bool)value;
    }

    /// <summary>
    /// Copies into a new array, and a null input gives an empty array, so the envelope always holds
    /// a real warnings array.
    /// </summary>
    private static object[] ToOntologyObjectArray(IEnumerable<object> values)
    {
        List<object> copy = new List<object>();
        if (values != null) copy.AddRange(values);
        return copy.ToArray();
    }

    private static IDictionary<string, object> EmptyOntologyPeriod()
    {
        return new Dictionary<string, object> { { "dateFrom", "" }, { "dateTo", "" }, { "required", false }, { "applied", false } };
    }

    /// <summary>
    /// "applied" is true only for period-required sources that have both bounds. After
    /// ParseOntologyPeriod succeeds, that means every period-required source.
    /// </summary>
    private static IDictionary<string, object> OntologyPeriod(bool required, DateTime? dateFrom, DateTime? dateTo)
    {
        return new Dictionary<string, object>
        {
            { "dateFrom", dateFrom.HasValue ? dateFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
            { "dateTo", dateTo.HasValue ? dateTo.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
            { "required", required },
            { "applied", required && dateFrom.HasValue && dateTo.HasValue }
        };
    }

    /// <summary>
    /// The four invoice-line commands go to the invoice-line reader. Any other detail command, in
    /// this catalog only the stock movement lines, goes to ReadDocumentDetailLines. A catalog kind
    /// that nothing here handles throws InvalidOperationException, which ReadOntologySource turns
    /// into a failure envelope.
    /// </summary>
    private IDictionary<string, object> ReadOntologyNativeSource(OntologySourceDefinition source, IDictionary<string, object> command)
    {
        if (source.Kind == "master") return ReadOntologyMasterSource(source.NativeCommand, command);
        if (source.Kind == "detail")
        {
            if (source.NativeCommand == "read-sales-invoice-lines" || source.NativeCommand == "read-purchase-invoice-lines" || source.NativeCommand == "read-ar-invoice-lines" || source.NativeCommand == "read-ap-invoice-lines")
            {
                return ReadOntologySdkInvoiceLines(source.NativeCommand, command);
            }
            return ReadDocumentDetailLines(source.NativeCommand, command);
        }
        if (source.Kind == "gl") return ReadOntologyGlSource(source.NativeCommand, command);
        if (source.Kind == "tax") return ReadOntologyTaxSource(source.NativeCommand, command);
        if (source.Kind == "special") return ReadOntologySpecialSource(source.NativeCommand, command);
        throw new InvalidOperationException("Ontology source catalog has unsupported adapter kind: " + source.Kind);
    }

    private IDictionary<string, object> ReadOntologyMasterSource(string nativeCommand, IDictionary<string, object> command)
    {
        if (nativeCommand == "read-debtors") return ReadDebtors();
        if (nativeCommand == "read-creditors") return ReadCreditors();
        if (nativeCommand == "read-items-all") return ReadOntologyItems(command);
        if (nativeCommand == "read-locations") return ReadLocations();
        if (nativeCommand == "read-payment-methods") return ReadPaymentMethods();
        if (nativeCommand == "list-general-currencies" || nativeCommand == "list-general-projects") return ListGeneralMaintenance(nativeCommand);
        throw new InvalidOperationException("Unsupported ontology master source method: " + nativeCommand);
    }

    private IDictionary<string, object> ReadOntologyGlSource(string nativeCommand, IDictionary<string, object> command)
    {
        if (nativeCommand == "read-chart-accounts")
        {
            // Works on a case-insensitive copy, so removing limit and maxRows does not change the
            // shared native command. As a result the chart of accounts is read without the 500-row
            // cap.
            Dictionary<string, object> chartCommand = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
            chartCommand.Remove("limit");
            chartCommand.Remove("maxRows");
            return ReadChartAccounts(chartCommand);
        }
        if (nativeCommand == "list-journal-entries") return ListJournalEntries(command);
        throw new InvalidOperationException("Unsupported ontology GL source method: " + nativeCommand);
    }

    private IDictionary<string, object> ReadOntologyTaxSource(string nativeCommand, IDictionary<string, object> command)
    {
        if (nativeCommand == "list-tax-types") return ListTaxMaintenance(nativeCommand);
        if (nativeCommand == "einvoice.status.list") return ListEInvoiceSubmissionStatus(command);
        throw new InvalidOperationException("Unsupported ontology tax/e-Invoice source method: " + nativeCommand);
    }

    private IDictionary<string, object> ReadOntologySpecialSource(string nativeCommand, IDictionary<string, object> command)
    {
        if (nativeCommand == "list-bom-items") return ListBomItems();
        if (nativeCommand == "read-document-linkage") return ReadOntologyDocumentLinkage(command);
        throw new InvalidOperationException("Unsupported ontology special source method: " + nativeCommand);
    }

    /// <summary>
    /// Resolves the item reader through reflection, in this order: ReadAllItems taking a command
    /// dictionary, then ReadItems taking a command dictionary, then a parameterless ReadItems. Only
    /// the parameterless variant is called without the command.
    /// </summary>
    private IDictionary<string, object> ReadOntologyItems(IDictionary<string, object> command)
    {
        Type[] commandArguments = new Type[] { typeof(IDictionary<string, object>) };
        MethodInfo method = GetType().GetMethod("ReadAllItems", BindingFlags.Instance | BindingFlags.Public, null, commandArguments, null)
            ?? GetType().GetMethod("ReadItems", BindingFlags.Instance | BindingFlags.Public, null, commandArguments, null);
        object[] invokeArguments;
        if (method != null) invokeArguments = new object[] { command };
        else
        {
            method = GetType().GetMethod("ReadItems", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            invokeArguments = new object[0];
        }
        if (method == null) throw new MissingMethodException(GetType().FullName, "ReadAllItems(IDictionary) or ReadItems");
        try
        {
            IDictionary<string, object> result = method.Invoke(this, invokeArguments) as IDictionary<string, object>;
            if (result == null) throw new InvalidOperationException(method.Name + " returned no read result.");
            return result;
        }
        catch (TargetInvocationException exception)
        {
            if (exception.InnerException != null) throw exception.InnerException;
            throw;
        }
    }

    /// <summary>
    /// Accepts several alias keys for the document type and number. The type is lowercased with
    /// hyphens, underscores and spaces removed, so "Sales-Invoice", "sales_invoice" and "sales
    /// invoice" all become "salesinvoice".
    /// </summary>
    private IDictionary<string, object> ReadOntologyDocumentLinkage(IDictionary<string, object> command)
    {
        string document = OntologyFirstCommandText(command, "document", "docType", "targetDocument");
        string docNo = OntologyFirstCommandText(command, "docNo", "targetDocNo");
        if (string.IsNullOrWhiteSpace(document)) throw new ArgumentException("document is required for document-linkage.");
        if (string.IsNullOrWhiteSpace(docNo)) throw new ArgumentException("docNo is required for document-linkage.");
        string type = document.Trim().ToLowerInvariant().Replace("-", "").Replace("_", "").Replace(" ", "");
        IDictionary<string, object> native;
        if (type == "salesinvoice" || type == "invoice") native = GetSalesInvoice(command);
        else if (type == "salesorder") native = GetSalesOrder(command);
        else if (type == "deliveryorder" || type == "do") native = GetDeliveryOrder(command);
        else if (type == "cashsale") native = GetCashSale(command);
        else if (type == "quotation") native = GetQuotation(command);
        else if (type == "advancedquotation") native = GetAdvancedQuotation(command);
        else if (type == "salescreditnote") native = GetSalesCreditNote(command);
        else if (type == "salesdebitnote") native = GetSalesDebitNote(command);
        else if (type == "purchaseorder") native = GetPurchaseOrder(command);
        else if (type == "goodsreceivednote" || type == "grn") native = GetGoodsReceivedNote(command);
        else if (type == "purchaseinvoice") native = GetPurchaseInvoice(command);
        else if (type == "purchasereturn") native = GetPurchaseReturn(command);
        else if (type == "cashpurchase") native = GetCashPurchase(command);
        else throw new ArgumentException("Unsupported document-linkage document '" + document + "'. Supported documents: sales-invoice, sales-order, delivery-order, cash-sale, quotation, advanced-quotation, sales-credit-note, sales-debit-note, purchase-order, goods-received-note, purchase-invoice, purchase-return, cash-purchase.");
        // The rows come from the document's "lines" value only when IsOntologyRowCollection
        // accepts it. Otherwise the result carries an empty row array rather than failing.
        object rows; if (!native.TryGetValue("lines", out rows) || !IsOntologyRowCollection(rows)) rows = new object[0];
        // A document result without an "ok" key counts as successful. When "ok" is present, it is
        // read through OntologyBool.
        Dictionary<string, object> result = new Dictionary<string, object> { { "ok", !native.ContainsKey("ok") || OntologyBool(native, "ok") }, { "name", "documentLinkage" }, { "document", document.Trim() }, { "docNo", OntologyResultText(native, "docNo") }, { "docKey", OntologyResultText(native, "docKey") }, { "viewMode", OntologyResultText(native, "viewMode") }, { "rows", rows } };
        List<object> warnings = new List<object>();
        AddOntologyWarnings(warnings, native);
        string viewWarning = OntologyResultText(native, "viewWarning");
        // A view warning is kept both as a separate field and in the warnings list, so it also
        // marks the final ontology result as partial.
        if (!string.IsNullOrWhiteSpace(viewWarning)) { warnings.Add(viewWarning); result["viewWarning"] = viewWarning; }
        result["warnings"] = warnings.ToArray();
        // The key is copied only when the native result has it, so a missing "truncated" key stays
        // missing and OntologyBool later reads it as false.
        CopyOntologyResultValue(native, result, "truncated");
        return result;
    }

    /// <summary>
    /// Returns the first alias whose value is not blank. For example, when "document" is empty,
    /// "docType" is tried next.
    /// </summary>
    private static string OntologyFirstCommandText(IDictionary<string, object> command, params string[] names)
    {
        foreach (string name in names) { string text = OntologyCommandText(command, name); if (!string.IsNullOrWhiteSpace(text)) return text; }
        return "";
    }

    private static void CopyOntologyResultValue(IDictionary<string, object> source, IDictionary<string, object> target, string name)
    {
        object value; if (source.TryGetValue(name, out value)) target[name] = value;
    }

    /// <summary>
    /// Takes its flags in a fixed order: transactional, entity, item, document, and whether a
    /// document is required. Because they are positional booleans, getting the order wrong changes
    /// the capability without any compile error.
    /// </summary>
    private static OntologyTargetCapability Cap(bool transactional, bool entity, bool item, bool document, bool documentRequired)
    {
        return new OntologyTargetCapability(transactional, entity, item, document, documentRequired);
    }

    /// <summary>
    /// Checks run only when refreshScope is "targeted", in any letter case. They run in a fixed
    /// order: workflow targeting is always rejected, then document and docNo must come together,
    /// then each target type must be allowed for the source. Finally, sources that need a document
    /// must have one. Non-transactional sources that do not need a document must name an entityId
    /// or itemCode.
    /// </summary>
    private static void ValidateOntologyTargetScope(string sourceType, IDictionary<string, object> command)
    {
        if (!string.Equals(OntologyCommandText(command, "refreshScope"), "targeted", StringComparison.OrdinalIgnoreCase)) return;
        // The indexer is used because sourceType has already been resolved against the catalog by
        // the time this runs.
        OntologyTargetCapability cap = OntologyTargetCapabilities[sourceType];
        string entityId = OntologyCommandText(command, "entityId");
        string itemCode = OntologyCommandText(command, "itemCode");
        // Only the plain "document" and "docNo" keys are read here, not the docType or
        // targetDocument aliases that the linkage reader also accepts.
        string document = OntologyCommandText(command, "document");
        string docNo = OntologyCommandText(command, "docNo");
        string workflow = OntologyCommandText(command, "workflow");
        // A document target counts as present when either part is given. The next check then
        // rejects a request that has only one of the two.
        bool hasDocument = !string.IsNullOrWhiteSpace(document) || !string.IsNullOrWhiteSpace(docNo);
        if (!string.IsNullOrWhiteSpace(workflow)) throw new ArgumentException("workflow targeting is not supported by " + sourceType + ".");
        if (hasDocument && (string.IsNullOrWhiteSpace(document) || string.IsNullOrWhiteSpace(docNo))) throw new ArgumentException("document and docNo must be supplied together.");
        if (!string.IsNullOrWhiteSpace(entityId) && !cap.Entity) throw new ArgumentException("entityId targeting is not supported by " + sourceType + ".");
        if (!string.IsNullOrWhiteSpace(itemCode) && !cap.Item) throw new ArgumentException("itemCode targeting is not supported by " + sourceType + ".");
        if (hasDocument && !cap.Document) throw new ArgumentException("document targeting is not supported by " + sourceType + ".");
        if (cap.DocumentRequired && !hasDocument) throw new ArgumentException(sourceType + " requires document and docNo.");
        if (!cap.Transactional && !cap.DocumentRequired && string.IsNullOrWhiteSpace(entityId) && string.IsNullOrWhiteSpace(itemCode)) throw new ArgumentException("Targeted source " + sourceType + " requires a stable entity/code target.");
    }
}
