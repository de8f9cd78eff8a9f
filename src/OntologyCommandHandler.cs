/*
 * Answers dictionary-shaped commands against one company's ontology store. TryExecute accepts only
 * names from a fixed command set, rejects any explicit company ID other than the one the handler
 * was built for, and then routes the command to the refresh callback, the recommendation engine,
 * the action engine or the read queries. Reads turn the command's filters into a store query, run
 * it on one or more named tables, and wrap the rows in a shared envelope with paging, freshness
 * and averaged confidence and coverage. Arguments may sit at the top level of the command or
 * inside a nested "payload" dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Bound to a single company ID and store for its whole lifetime; each command is checked against
/// that ID before any work is done.
/// </summary>
internal sealed class OntologyCommandHandler
{
    private readonly string companyId;
    private readonly OntologyStore store;
    /// <summary>
    /// Receives the whole command, and its result keys are merged into the reply. It may be null,
    /// in which case only the refresh command fails.
    /// </summary>
    private readonly Func<IDictionary<string, object>, IDictionary<string, object>> refresh;
    /// <summary>
    /// Falls back to DateTime.UtcNow when no clock is given; UtcNow() rejects any value whose Kind
    /// is not Utc.
    /// </summary>
    private readonly Func<DateTime> clock;
    /// <summary>
    /// Stays null when no action context is supplied, so the four action commands get the guarded
    /// reply instead.
    /// </summary>
    private readonly OntologyActionEngine actionEngine;

    /// <summary>
    /// Chains with a null action context, so handlers built this way never run recommended actions.
    /// </summary>
    public OntologyCommandHandler(string companyId, OntologyStore store,
        Func<IDictionary<string, object>, IDictionary<string, object>> refresh,
        Func<DateTime> clock)
        : this(companyId, store, refresh, clock, null)
    {
    }

    public OntologyCommandHandler(string companyId, OntologyStore store,
        Func<IDictionary<string, object>, IDictionary<string, object>> refresh,
        Func<DateTime> clock, OntologyActionContext actionContext)
    {
        if (string.IsNullOrWhiteSpace(companyId)) throw new ArgumentException("Company ID is required.", "companyId");
        if (store == null) throw new ArgumentNullException("store");
        this.companyId = companyId;
        this.store = store;
        this.refresh = refresh;
        this.clock = clock ?? (() => DateTime.UtcNow);
        // The caller's context is changed in place: its Store is always replaced with this
        // handler's store, while its Clock is filled only when unset, so the engine shares the
        // handler's data and time source.
        if (actionContext != null)
        {
            actionContext.Store = store;
            if (actionContext.Clock == null) actionContext.Clock = this.clock;
            actionEngine = new OntologyActionEngine(actionContext);
        }
    }

    public static bool IsCommand(string type)
    {
        // The set uses ordinal comparison, so the input is trimmed and lowercased first; "
        // Read-GL-Intelligence " matches.
        return !string.IsNullOrWhiteSpace(type) && Commands.Contains(type.Trim().ToLowerInvariant());
    }

    public bool TryExecute(IDictionary<string, object> command, out IDictionary<string, object> result)
    {
        result = null;
        // Returning false rather than throwing for null or unknown commands lets the caller offer
        // the command to other handlers.
        if (command == null) return false;
        var type = Text(command, "type", "").Trim().ToLowerInvariant();
        if (!IsCommand(type)) return false;
        // A command without companyId defaults to this handler's own ID, so only an explicit,
        // case-sensitive mismatch throws.
        var requested = Text(command, "companyId", companyId);
        if (!string.Equals(requested, companyId, StringComparison.Ordinal))
            throw new InvalidOperationException("Ontology command company does not match the opened company store.");

        if (type == "refresh-company-ontology")
        {
            if (refresh == null) throw new InvalidOperationException("Ontology refresh is not configured.");
            // Envelope still reads the command's limit, so an out-of-range limit makes even a
            // refresh throw before the callback's keys are merged.
            var refreshResult = refresh(command) ?? new Dictionary<string, object>();
            result = Envelope(type, new List<IDictionary<string, object>>(), command);
            foreach (var pair in refreshResult) result[pair.Key] = pair.Value;
            // These four keys are written after the merge, so the callback cannot override them;
            // sourceReadPerformed is true only on this path.
            result["localOnly"] = true;
            result["companyId"] = companyId;
            result["commandType"] = type;
            result["sourceReadPerformed"] = true;
            return true;
        }
        // Any command that passed IsCommand and is not a refresh, recommendation or action command
        // falls through to Read.
        if (type == "record-recommendation-decision") result = RecordDecision(type, command);
        else if (type == "record-recommendation-outcome") result = RecordOutcome(type, command);
        else if (type == "prepare-recommended-action" || type == "approve-recommended-action" ||
                 type == "execute-recommended-action" || type == "read-recommended-action-result")
            result = Action(type, command);
        else result = Read(type, command);
        return true;
    }

    private IDictionary<string, object> Read(string type, IDictionary<string, object> command)
    {
        // One query is built per request; each branch adds keys to it and reuses it for secondary
        // tables, which are attached without paging.
        var query = QueryParameters(command);
        if (type == "read-ontology-status")
        {
            var result = Envelope(type, new List<IDictionary<string, object>>(), command);
            result["result"] = store.Status();
            return result;
        }
        if (type == "read-ontology-coverage")
        {
            // Coverage returns the data-quality rows as the page and the overall store status
            // beside them.
            var rows = store.Query("data-quality-results", query);
            var result = Envelope(type, rows, command);
            result["result"] = store.Status();
            return result;
        }
        if (type == "read-company-business-model")
        {
            var rows = store.Query("entities", query);
            var result = Envelope(type, rows, command);
            result["relationships"] = store.Query("relationships", query);
            result["metrics"] = store.Query("metrics", query);
            return result;
        }
        if (type == "read-company-workflow-model")
        {
            var rows = store.Query("workflow-cases", query);
            var result = Envelope(type, rows, command);
            result["documentLinks"] = store.Query("document-links", query);
            return result;
        }
        if (type == "read-company-dimension-usage") return Envelope(type, store.Query("entities", query), command);
        if (type == "read-business-overview")
        {
            // Overwrites the limit+1 look-ahead with 500 for this read. The envelope still trims
            // metrics to the command's limit (default 100), so with 500 matches it returns 100
            // rows and hasMore; findings and recommendations come back with up to 500 rows each,
            // untrimmed.
            query["limit"] = 500;
            var rows = store.Query("metrics", query);
            var result = Envelope(type, rows, command);
            result["findings"] = store.Query("findings", query);
            result["recommendations"] = store.Query("recommendations", query);
            return result;
        }
        if (type == "read-tax-compliance-intelligence")
            return Envelope(type, QueryMetricFamilies(query, "tax.", "gst.", "sst.", "einvoice."), command);
        if (type == "read-workflow-intelligence") return Envelope(type, store.Query("workflow-cases", query), command);
        if (type == "list-business-findings") return Envelope(type, store.Query("findings", query), command);
        if (type == "get-business-finding")
        {
            // The ID filter is required here; ok is true only when exactly one finding matches,
            // and evidence is expanded from the first row.
            query["findingId"] = RequiredText(command, "findingId");
            var rows = store.Query("findings", query);
            var result = Envelope(type, rows, command);
            result["result"] = rows.FirstOrDefault();
            result["evidence"] = ExpandEvidence(rows.FirstOrDefault());
            result["ok"] = rows.Count == 1;
            return result;
        }
        if (type == "list-business-recommendations") return Envelope(type, store.Query("recommendations", query), command);
        if (type == "get-business-recommendation")
        {
            // Same rules as the finding lookup: a required ID, ok only for exactly one match, and
            // evidence taken from the first row.
            query["recommendationId"] = RequiredText(command, "recommendationId");
            var rows = store.Query("recommendations", query);
            var result = Envelope(type, rows, command);
            result["result"] = rows.FirstOrDefault();
            result["evidence"] = ExpandEvidence(rows.FirstOrDefault());
            result["ok"] = rows.Count == 1;
            return result;
        }

        string prefix;
        // Every command still unhandled at this point has a prefix entry; item and inventory both
        // map to "item.", so they return the same metric family.
        if (DomainPrefixes.TryGetValue(type, out prefix)) query["metricPrefix"] = prefix;
        return Envelope(type, store.Query("metrics", query), command);
    }

    /// <summary>
    /// Each prefix is queried with its own copy of the query, so each family can return up to
    /// limit+1 rows; with four prefixes and limit 100 that is up to 404 rows, which the envelope
    /// cuts to 100 with hasMore set.
    /// </summary>
    private IList<IDictionary<string, object>> QueryMetricFamilies(IDictionary<string, object> query,
        params string[] prefixes)
    {
        List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();
        foreach (var prefix in prefixes)
        {
            var familyQuery = new Dictionary<string, object>(query, StringComparer.OrdinalIgnoreCase);
            familyQuery["metricPrefix"] = prefix;
            rows.AddRange(store.Query("metrics", familyQuery));
        }
        // Sorts by period end and then by metric code as ordinal strings; a row missing either
        // field sorts as an empty string, which puts it first.
        return rows.OrderBy(row => Convert.ToString(row.ContainsKey("period_end_utc") ? row["period_end_utc"] : "",
            CultureInfo.InvariantCulture), StringComparer.Ordinal)
            .ThenBy(row => Convert.ToString(row.ContainsKey("metric_code") ? row["metric_code"] : "",
                CultureInfo.InvariantCulture), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Builds a fresh recommendation engine on the shared store and clock. ID, decision and actor
    /// are required and trimmed, reason is optional, and the recommendation is read back afterwards
    /// so the reply shows its stored state.
    /// </summary>
    private IDictionary<string, object> RecordDecision(string type, IDictionary<string, object> command)
    {
        var context = new OntologyRecommendationContext { Store = store, Clock = clock };
        var engine = new OntologyRecommendationEngine(context);
        var id = RequiredText(command, "recommendationId");
        engine.RecordDecision(id, RequiredText(command, "decision"), RequiredText(command, "actor"),
            Text(command, "reason", ""));
        var query = QueryParameters(command);
        query["recommendationId"] = id;
        var rows = store.Query("recommendations", query);
        return Envelope(type, rows, command);
    }

    /// <summary>
    /// The metric value is placed into the context's OutcomeMetrics before the engine is built; the
    /// outcome is measured at UtcNow(), which throws if the clock is not UTC.
    /// </summary>
    private IDictionary<string, object> RecordOutcome(string type, IDictionary<string, object> command)
    {
        var context = new OntologyRecommendationContext { Store = store, Clock = clock };
        var metric = RequiredText(command, "metricCode");
        // The value must parse as an invariant-culture decimal, or an ArgumentException is thrown
        // before any recording happens.
        context.OutcomeMetrics[metric] = DecimalValue(command, "value");
        var engine = new OntologyRecommendationEngine(context);
        var id = RequiredText(command, "recommendationId");
        engine.MeasureOutcome(id, UtcNow());
        var query = QueryParameters(command);
        query["recommendationId"] = id;
        return Envelope(type, store.Query("recommendations", query), command);
    }

    /// <summary>
    /// Returns a fixed refusal with ok false and requiresApproval true; no engine is called and
    /// nothing is stored.
    /// </summary>
    private IDictionary<string, object> GuardedAction(string type, IDictionary<string, object> command)
    {
        var result = Envelope(type, new List<IDictionary<string,object>>(), command);
        result["ok"] = false;
        result["status"] = "guarded";
        result["requiresApproval"] = true;
        result["message"] = "Controlled action proposals are enabled only after Task 13 validation, approval, execution, and read-back controls are installed.";
        return result;
    }

    private IDictionary<string, object> Action(string type, IDictionary<string, object> command)
    {
        if (actionEngine == null) return GuardedAction(type, command);
        if (type == "prepare-recommended-action") return actionEngine.Prepare(command);
        if (type == "approve-recommended-action") return actionEngine.Approve(command);
        if (type == "execute-recommended-action") return actionEngine.Execute(command);
        // read-recommended-action-result is the only action type left by this point.
        return actionEngine.ReadResult(command);
    }

    private IDictionary<string, object> Envelope(string type, IList<IDictionary<string, object>> rows,
        IDictionary<string, object> command)
    {
        // The command's limit is 1–500 (default 100); with no command the limit covers all rows.
        // Rows are expected to carry one extra look-ahead row, so 101 rows at limit 100 gives
        // hasMore true and 100 returned.
        var limit = command == null ? Math.Max(1, rows.Count) : BoundedInt(command, "limit", 100, 1, 500);
        var hasMore = rows.Count > limit;
        var returned = rows.Take(limit).ToList();
        var status = store.RefreshStatus();
        // Confidence and coverage are averaged over every fetched row, including the look-ahead
        // row that is not returned.
        var confidence = Average(rows, "confidence");
        var coverage = Average(rows, "coverage");
        // Freshness is the refresh status's "status" value, or "never-run" when the status has
        // none.
        var freshness = Convert.ToString(status.ContainsKey("status") ? status["status"] : "never-run",
            CultureInfo.InvariantCulture);
        // A coverage of 0 with rows present triggers the warning whether no row carried a numeric
        // coverage or the clamped average really was 0.
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            { "ok", true },
            { "localOnly", true },
            { "companyId", companyId },
            { "commandType", type },
            { "sourceReadPerformed", false },
            { "refreshedAtUtc", RefreshTime(status) },
            { "freshness", freshness },
            { "coverage", coverage },
            { "confidence", confidence },
            { "evidenceStatus", returned.Count == 0 ? "unavailable" : "cached" },
            { "rows", returned },
            { "paging", new Dictionary<string, object> { { "limit", limit }, { "returned", returned.Count }, { "hasMore", hasMore } } },
            { "warnings", coverage == 0d && returned.Count > 0
                ? new List<string> { "These cached rows do not publish an aggregate coverage value." }
                : new List<string>() },
            { "missingInputs", returned.Count == 0
                ? new List<string> { "No cached ontology rows matched the request." }
                : new List<string>() }
        };
    }

    /// <summary>
    /// Keys are case-insensitive. The limit is one more than requested so Envelope can detect a
    /// further page, and filters are copied only when their text form is non-empty.
    /// </summary>
    private IDictionary<string, object> QueryParameters(IDictionary<string, object> command)
    {
        var query = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "limit", BoundedInt(command, "limit", 100, 1, 500) + 1 }
        };
        foreach (var key in new[] { "entityType", "canonicalCode", "predicate", "sourceEntityId",
            "targetEntityId", "linkType", "sourceDocumentId", "targetDocumentId", "eventType", "entityId",
            "metricCode", "entityScope", "checkCode", "status", "workflowType", "state", "severity" })
        {
            object value;
            if (TryValue(command, key, out value) && value != null &&
                Convert.ToString(value, CultureInfo.InvariantCulture).Length > 0) query[key] = value;
        }
        foreach (var key in new[] { "fromUtc", "toUtc", "afterUtc" })
        {
            object value;
            // Time bounds are normalised to UTC; a value that cannot be parsed throws instead of
            // being dropped.
            if (TryValue(command, key, out value) && value != null) query[key] = ParseUtc(value, key);
        }
        return query;
    }

    private IList<IDictionary<string, object>> ExpandEvidence(IDictionary<string, object> row)
    {
        var expanded = new List<IDictionary<string,object>>();
        object raw;
        // Rows without evidence_ids_json, or with a null value there, yield an empty list rather
        // than an error.
        if (row == null || !row.TryGetValue("evidence_ids_json", out raw) || raw == null) return expanded;
        // Wrapping the raw value as the "value" member lets the object parser read a bare JSON
        // array; anything that does not come back as a list yields no evidence.
        var values = SimpleJsonParser.ParseObjectValues("{\"value\":" +
            Convert.ToString(raw, CultureInfo.InvariantCulture) + "}");
        object listValue;
        var ids = values.TryGetValue("value", out listValue) ? listValue as IEnumerable<object> : null;
        if (ids == null) return expanded;
        // IDs are converted to text, blanks dropped, duplicates removed and sorted ordinally, so
        // the evidence order is stable.
        foreach (var id in ids.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture))
            .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal)
            .OrderBy(value => value, StringComparer.Ordinal))
        {
            // Each ID is looked up with limit 1; an ID with no stored evidence is skipped without
            // a warning.
            var rows = store.Query("evidence", new Dictionary<string, object> { { "evidenceId", id }, { "limit", 1 } });
            if (rows.Count > 0) expanded.Add(rows[0]);
        }
        return expanded;
    }

    private DateTime UtcNow()
    {
        var value = clock();
        // Rejects Local and Unspecified values rather than converting them, so outcome times are
        // always recorded in UTC.
        if (value.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Ontology command clock must return UTC.");
        return value;
    }

    private static string RefreshTime(IDictionary<string, object> status)
    {
        object value;
        // Returns null when the status has no completedUtc.
        return status != null && status.TryGetValue("completedUtc", out value) && value != null
            ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Values that do not parse as invariant-culture doubles are skipped; no values gives 0. The
    /// mean is clamped to 0–1, so 0.5 and 1.9 average to 1.2 and report 1.
    /// </summary>
    private static double Average(IList<IDictionary<string, object>> rows, string field)
    {
        var values = new List<double>();
        foreach (var row in rows)
        {
            object value;
            double parsed;
            if (row.TryGetValue(field, out value) && value != null && double.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float,
                CultureInfo.InvariantCulture, out parsed)) values.Add(parsed);
        }
        return values.Count == 0 ? 0d : Math.Max(0d, Math.Min(1d, values.Average()));
    }

    /// <summary>
    /// A missing or null key gives the fallback, but a present value that is not an integer or lies
    /// outside min–max throws instead of being clamped: a limit of "0" or "501" fails, while "250"
    /// passes.
    /// </summary>
    private static int BoundedInt(IDictionary<string, object> values, string key, int fallback, int min, int max)
    {
        object value;
        if (!TryValue(values, key, out value) || value == null) return fallback;
        int result;
        if (!int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out result) || result < min || result > max)
            throw new ArgumentException(key + " must be from " + min + " through " + max + ".");
        return result;
    }

    private static DateTime ParseUtc(object value, string key)
    {
        // DateTime values skip the text parsing; everything else is trimmed invariant-culture
        // text.
        string raw = value is DateTime ? "" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        DateTime dateOnly;
        if (raw.Length > 0 && DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out dateOnly))
        {
            var day = DateTime.SpecifyKind(dateOnly.Date, DateTimeKind.Utc);
            // A bare yyyy-MM-dd date becomes UTC midnight; for toUtc it becomes the last tick of
            // that day, so the whole day is included.
            return key == "toUtc" ? day.AddDays(1).AddTicks(-1) : day;
        }
        DateTime parsed;
        if (value is DateTime) parsed = (DateTime)value;
        else if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            throw new ArgumentException(key + " must be an ISO-8601 date/time.");
        // Text without an offset parses as Unspecified, and ToUniversalTime treats that as local
        // time before converting.
        return parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
    }

    private static decimal DecimalValue(IDictionary<string, object> values, string key)
    {
        object value;
        decimal result;
        // Missing, null and unparsable values all raise the same error, so a zero value must be
        // sent explicitly.
        if (!TryValue(values, key, out value) || value == null || !decimal.TryParse(
            Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number,
            CultureInfo.InvariantCulture, out result)) throw new ArgumentException(key + " must be a decimal number.");
        return result;
    }

    private static string RequiredText(IDictionary<string, object> values, string key)
    {
        // Values are trimmed, so whitespace-only text counts as missing.
        var result = Text(values, key, "").Trim();
        if (result.Length == 0) throw new ArgumentException(key + " is required.");
        return result;
    }

    private static string Text(IDictionary<string, object> values, string key, string fallback)
    {
        object value;
        // The value is not trimmed here; non-string values are formatted with the invariant
        // culture.
        return TryValue(values, key, out value) && value != null
            ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
    }

    private static bool TryValue(IDictionary<string, object> values, string key, out object value)
    {
        // A top-level key wins even when its value is null, in which case the payload is never
        // consulted.
        if (values.TryGetValue(key, out value)) return true;
        object payload;
        // Payload is searched only when it is an IDictionary<string, object>; any other type is
        // ignored.
        var nested = values.TryGetValue("payload", out payload) ? payload as IDictionary<string,object> : null;
        if (nested != null && nested.TryGetValue(key, out value)) return true;
        value = null;
        return false;
    }

    /// <summary>
    /// Maps domain read commands to the metric-code prefix used as the metricPrefix filter in Read.
    /// </summary>
    private static readonly IDictionary<string, string> DomainPrefixes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "read-supplier-intelligence", "supplier." }, { "read-customer-intelligence", "customer." },
        { "read-item-intelligence", "item." }, { "read-bom-intelligence", "bom." },
        { "read-inventory-intelligence", "item." }, { "read-sales-intelligence", "sales." },
        { "read-purchase-intelligence", "purchase." }, { "read-ar-intelligence", "ar." },
        { "read-ap-intelligence", "ap." }, { "read-cashflow-intelligence", "cash." },
        { "read-gl-intelligence", "gl." }, { "read-project-intelligence", "project." },
        { "read-tax-compliance-intelligence", "tax." }
    };

    /// <summary>
    /// Ordinal and lowercase-only, which is why IsCommand normalises its input before looking it
    /// up.
    /// </summary>
    private static readonly ISet<string> Commands = new HashSet<string>(new[]
    {
        "read-ontology-status", "refresh-company-ontology", "read-ontology-coverage",
        "read-company-business-model", "read-company-workflow-model", "read-company-dimension-usage",
        "read-business-overview", "read-supplier-intelligence", "read-customer-intelligence",
        "read-item-intelligence", "read-bom-intelligence", "read-inventory-intelligence",
        "read-sales-intelligence", "read-purchase-intelligence", "read-ar-intelligence",
        "read-ap-intelligence", "read-cashflow-intelligence", "read-gl-intelligence",
        "read-project-intelligence", "read-tax-compliance-intelligence", "read-workflow-intelligence",
        "list-business-findings", "get-business-finding", "list-business-recommendations",
        "get-business-recommendation", "record-recommendation-decision", "record-recommendation-outcome",
        "prepare-recommended-action", "approve-recommended-action", "execute-recommended-action",
        "read-recommended-action-result"
    }, StringComparer.Ordinal);
}
