/*
 * Checks ontology refresh requests, turns them into a normalized refresh context, and converts the
 * resume cursor to and from its stored text form. Validate runs ValidateSyntax first, which needs
 * no store. It then checks the company against the store, lower-cases the source names and removes
 * duplicates, and applies the per-source scope rules in ValidateScope. Finally it fills in page
 * size and overlap defaults and converts AsOfUtc to UTC. Source names are trimmed and lower-cased,
 * then matched by ordinal comparison against fixed sets. The cursor is written as a pipe-separated
 * "v2" string, and Decode also reads an older eight-part "v1" layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Holds date-only period bounds; either bound may be null, and OntologyRefreshCursor.Matches
/// compares the cursor against them.
/// </summary>
internal sealed class OntologyRefreshPeriod
{
    public readonly DateTime? Start;
    public readonly DateTime? End;
    public OntologyRefreshPeriod(DateTime? start, DateTime? end)
    {
        // Dropping the time of day lets Matches compare whole days, so a start at 14:30 becomes
        // midnight of the same day.
        Start = start.HasValue ? start.Value.Date : (DateTime?)null;
        End = end.HasValue ? end.Value.Date : (DateTime?)null;
    }
}

internal static class OntologyRefreshPlanner
{
    /// <summary>
    /// Sources that need a DateFrom/DateTo range when targeted; IsTransactional exposes this set.
    /// </summary>
    private static readonly HashSet<string> Transactional = new HashSet<string>(StringComparer.Ordinal)
    { "sales-invoice-lines","purchase-invoice-lines","ar-invoice-lines","ap-invoice-lines","stock-movement-lines","journal-entries","einvoice-statuses" };
    /// <summary>
    /// Every accepted source name, including document-linkage, which Defaults leaves out because
    /// ValidateScope rejects it outside a targeted refresh, and a targeted refresh never uses
    /// Defaults.
    /// </summary>
    private static readonly HashSet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    { "debtors","creditors","items","locations","currencies","payment-methods","projects","sales-invoice-lines","purchase-invoice-lines","ar-invoice-lines","ap-invoice-lines","stock-movement-lines","gl-accounts","journal-entries","tax-types","einvoice-statuses","bom-items","document-linkage" };
    /// <summary>
    /// Used when SourceTypes is null or empty; DefaultSources hands out a copy.
    /// </summary>
    private static readonly string[] Defaults = new[]
    { "debtors","creditors","items","locations","currencies","payment-methods","projects","sales-invoice-lines","purchase-invoice-lines","ar-invoice-lines","ap-invoice-lines","stock-movement-lines","gl-accounts","journal-entries","tax-types","einvoice-statuses","bom-items" };
    /// <summary>
    /// Consulted only in the transactional branch of ValidateScope, so stock-movement-lines and
    /// einvoice-statuses reject an EntityId.
    /// </summary>
    private static readonly HashSet<string> EntityTargets = new HashSet<string>(StringComparer.Ordinal)
    { "debtors","creditors","items","locations","currencies","payment-methods","projects","sales-invoice-lines","purchase-invoice-lines","ar-invoice-lines","ap-invoice-lines","gl-accounts","journal-entries","tax-types","bom-items" };
    /// <summary>
    /// Allows ItemCode targeting; items and bom-items are the only non-transactional members.
    /// </summary>
    private static readonly HashSet<string> ItemTargets = new HashSet<string>(StringComparer.Ordinal)
    { "items","bom-items","sales-invoice-lines","purchase-invoice-lines","stock-movement-lines" };
    /// <summary>
    /// Transactional sources that accept DocumentType/DocumentNo targeting.
    /// </summary>
    private static readonly HashSet<string> DocumentTargets = new HashSet<string>(StringComparer.Ordinal)
    { "sales-invoice-lines","purchase-invoice-lines","ar-invoice-lines","ap-invoice-lines","stock-movement-lines","journal-entries","einvoice-statuses","document-linkage" };
    /// <summary>
    /// Used when PageSize is zero; the accepted range is 1 through 1000.
    /// </summary>
    public const int DefaultPageSize = 500;
    /// <summary>
    /// Used when OverlapDays is zero; the accepted range is 1 through 31.
    /// </summary>
    public const int DefaultOverlapDays = 3;

    public static bool IsTransactional(string sourceType) { return Transactional.Contains(sourceType); }
    public static bool IsKnown(string sourceType) { return Known.Contains(sourceType); }
    /// <summary>
    /// Cloning keeps callers from changing the shared array.
    /// </summary>
    public static string[] DefaultSources() { return (string[])Defaults.Clone(); }

    /// <summary>
    /// Calling ValidateSyntax first makes a null request throw ArgumentNullException before any
    /// field is read; a request that passes it can still fail here on CompanyId or a store
    /// mismatch.
    /// </summary>
    public static OntologyRefreshContext Validate(OntologyStore store, OntologyRefreshRequest request)
    {
        ValidateSyntax(request);
        string companyId = (request.CompanyId ?? "").Trim();
        if (companyId.Length == 0) throw new ArgumentException("CompanyId is required.", "request");
        // The company must match the store's company, ignoring case.
        if (!string.Equals(companyId, store.CompanyId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refresh company does not match the company-scoped ontology store.");
        // A missing RefreshType means daily; " Targeted " normalizes to "targeted".
        string refreshType = (request.RefreshType ?? "daily").Trim().ToLowerInvariant();
        if (refreshType != "initial" && refreshType != "daily" && refreshType != "targeted")
            throw new ArgumentException("RefreshType must be initial, daily, or targeted.", "request");
        if (request.DateFrom.HasValue != request.DateTo.HasValue)
            throw new ArgumentException("DateFrom and DateTo must be supplied together.", "request");
        if (request.DateFrom.HasValue && request.DateFrom.Value.Date > request.DateTo.Value.Date)
            throw new ArgumentException("DateFrom must be on or before DateTo.", "request");

        var sources = new List<string>();
        // Duplicates are removed after normalizing, so "Items" and "items" yield one entry, kept
        // in first-seen order.
        foreach (string raw in request.SourceTypes != null && request.SourceTypes.Count > 0 ? request.SourceTypes : Defaults)
        {
            string source = (raw ?? "").Trim().ToLowerInvariant();
            if (!Known.Contains(source)) throw new ArgumentException("Unknown ontology source type: " + source + ".", "request");
            if (!sources.Contains(source)) sources.Add(source);
        }
        // Needed because an empty list would otherwise fall back to Defaults.
        if (refreshType == "targeted" && (request.SourceTypes == null || request.SourceTypes.Count == 0))
            throw new ArgumentException("Targeted refresh requires explicit SourceTypes.", "request");
        foreach (string source in sources) ValidateScope(source, refreshType, request);
        // ValidateSyntax has already rejected negatives, so in practice only zero becomes 500.
        int pageSize = request.PageSize <= 0 ? DefaultPageSize : request.PageSize;
        if (pageSize < 1 || pageSize > 1000) throw new ArgumentOutOfRangeException("request", "PageSize must be from 1 through 1000.");
        int overlap = request.OverlapDays <= 0 ? DefaultOverlapDays : request.OverlapDays;
        if (overlap < 1 || overlap > 31) throw new ArgumentOutOfRangeException("request", "OverlapDays must be from 1 through 31.");
        // An unset (default) AsOfUtc means the current time.
        DateTime asOfUtc = request.AsOfUtc == default(DateTime) ? DateTime.UtcNow : request.AsOfUtc;
        // ToUniversalTime treats Local and Unspecified values as local time.
        asOfUtc = asOfUtc.Kind == DateTimeKind.Utc ? asOfUtc : asOfUtc.ToUniversalTime();
        return new OntologyRefreshContext(request, refreshType, sources, asOfUtc, pageSize, overlap);
    }

    /// <summary>
    /// Checks that need no store; unlike Validate it checks each raw entry without removing
    /// duplicates, ignores CompanyId, and accepts zero PageSize and OverlapDays, which mean the
    /// defaults.
    /// </summary>
    public static void ValidateSyntax(OntologyRefreshRequest request)
    {
        if (request == null) throw new ArgumentNullException("request");
        string refreshType = (request.RefreshType ?? "daily").Trim().ToLowerInvariant();
        if (refreshType != "initial" && refreshType != "daily" && refreshType != "targeted")
            throw new ArgumentException("RefreshType must be initial, daily, or targeted.", "request");
        if (request.DateFrom.HasValue != request.DateTo.HasValue)
            throw new ArgumentException("DateFrom and DateTo must be supplied together.", "request");
        if (request.DateFrom.HasValue && request.DateFrom.Value.Date > request.DateTo.Value.Date)
            throw new ArgumentException("DateFrom must be on or before DateTo.", "request");
        IEnumerable<string> sources = request.SourceTypes != null && request.SourceTypes.Count > 0 ? request.SourceTypes : Defaults;
        foreach (string raw in sources)
        {
            string source = (raw ?? "").Trim().ToLowerInvariant();
            if (!Known.Contains(source)) throw new ArgumentException("Unknown ontology source type: " + source + ".", "request");
            ValidateScope(source, refreshType, request);
        }
        if (refreshType == "targeted" && (request.SourceTypes == null || request.SourceTypes.Count == 0))
            throw new ArgumentException("Targeted refresh requires explicit SourceTypes.", "request");
        if (request.PageSize < 0 || request.PageSize > 1000)
            throw new ArgumentOutOfRangeException("request", "PageSize must be from 1 through 1000.");
        if (request.OverlapDays < 0 || request.OverlapDays > 31)
            throw new ArgumentOutOfRangeException("request", "OverlapDays must be from 1 through 31.");
    }

    /// <summary>
    /// Outside a targeted refresh the only rule is that document-linkage is rejected; targeted
    /// refreshes must narrow each source by a date range, an entity, an item or a document, as that
    /// source allows.
    /// </summary>
    public static void ValidateScope(string source, string refreshType, OntologyRefreshRequest request)
    {
        if (refreshType != "targeted")
        {
            if (source == "document-linkage") throw new ArgumentException("document-linkage is available only to a targeted document refresh.", "request");
            return;
        }
        if (!string.IsNullOrWhiteSpace(request.Workflow)) throw new ArgumentException("Workflow targeting is not supported by ontology sources.", "request");
        // The request counts as document-targeted if either field is set; the next check then
        // requires both.
        bool document = !string.IsNullOrWhiteSpace(request.DocumentType) || !string.IsNullOrWhiteSpace(request.DocumentNo);
        if (document && (string.IsNullOrWhiteSpace(request.DocumentType) || string.IsNullOrWhiteSpace(request.DocumentNo)))
            throw new ArgumentException("DocumentType and DocumentNo must be supplied together.", "request");
        if (source == "document-linkage")
        {
            if (string.IsNullOrWhiteSpace(request.DocumentType) || string.IsNullOrWhiteSpace(request.DocumentNo))
                throw new ArgumentException("document-linkage requires DocumentType and DocumentNo.", "request");
            // DateFrom stands for the whole range here, since the callers check that it is paired
            // with DateTo before this runs.
            if (request.DateFrom.HasValue || !string.IsNullOrWhiteSpace(request.EntityId) || !string.IsNullOrWhiteSpace(request.ItemCode))
                throw new ArgumentException("document-linkage supports only document type and document number targeting.", "request");
            return;
        }
        // Transactional sources need a date range, and any EntityId, ItemCode or document target
        // must be allowed for the source; for example, a targeted stock-movement-lines request
        // with an EntityId throws.
        if (Transactional.Contains(source))
        {
            if (!request.DateFrom.HasValue) throw new ArgumentException("Targeted transactional sources require DateFrom and DateTo.", "request");
            if (!string.IsNullOrWhiteSpace(request.EntityId) && !EntityTargets.Contains(source)) throw new ArgumentException("Entity targeting is not supported for source " + source + ".", "request");
            if (!string.IsNullOrWhiteSpace(request.ItemCode) && !ItemTargets.Contains(source)) throw new ArgumentException("Item targeting is not supported for source " + source + ".", "request");
            if (document && !DocumentTargets.Contains(source)) throw new ArgumentException("Document targeting is not supported for source " + source + ".", "request");
        }
        else
        {
            // For master-data sources a date range alone is too broad; it must come with an
            // EntityId or ItemCode.
            if (request.DateFrom.HasValue && string.IsNullOrWhiteSpace(request.EntityId) && string.IsNullOrWhiteSpace(request.ItemCode))
                throw new ArgumentException("Date-only targeting is not supported for non-transactional source " + source + ".", "request");
            // items and bom-items may be targeted by ItemCode alone; every other non-transactional
            // source needs EntityId, so debtors with only an ItemCode fails on the ItemTargets
            // check.
            bool itemCodeIsSelfTarget = (source == "items" || source == "bom-items") && !string.IsNullOrWhiteSpace(request.ItemCode);
            if (!string.IsNullOrWhiteSpace(request.ItemCode) && !ItemTargets.Contains(source)) throw new ArgumentException("Item targeting is not supported for source " + source + ".", "request");
            if (!itemCodeIsSelfTarget && string.IsNullOrWhiteSpace(request.EntityId)) throw new ArgumentException("Targeted source " + source + " requires a stable entity/code target.", "request");
            if (document) throw new ArgumentException("Document targeting is not supported for non-transactional source " + source + ".", "request");
        }
    }

    /// <summary>
    /// Invariant culture keeps the yyyy-MM-dd text the same whatever the thread culture is.
    /// </summary>
    public static string DateText(DateTime value) { return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Null becomes an empty string, which the cursor's Date method reads back as null.
    /// </summary>
    public static string DateText(DateTime? value) { return value.HasValue ? DateText(value.Value) : ""; }
    /// <summary>
    /// Throws FormatException unless the text is exactly yyyy-MM-dd.
    /// </summary>
    public static DateTime ParseDate(string value)
    {
        return DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None);
    }
}

/// <summary>
/// Resume state for a refresh run, stored as text through Encode and read back through Decode.
/// </summary>
internal sealed class OntologyRefreshCursor
{
    public string RefreshType;
    public DateTime? PeriodStart;
    public DateTime? PeriodEnd;
    public string AfterKey;
    public bool Complete;
    public bool HistoryExhausted;
    public string WatermarkDate;
    public string GenerationId;
    public bool Promoted;
    public bool Partial;
    /// <summary>
    /// Nullable equality treats two nulls as equal; both sides hold date-only values, so days are
    /// compared.
    /// </summary>
    public bool Matches(OntologyRefreshPeriod period)
    {
        return PeriodStart == period.Start && PeriodEnd == period.End;
    }
    /// <summary>
    /// Writes the "v2" tag plus ten key=value fields; free-text fields are escaped so that a '|' or
    /// '=' inside a value cannot change how Decode splits the text.
    /// </summary>
    public string Encode()
    {
        return string.Join("|", new[]{ "v2", "refreshType=" + Uri.EscapeDataString(RefreshType ?? ""),
            "periodStart=" + OntologyRefreshPlanner.DateText(PeriodStart), "periodEnd=" + OntologyRefreshPlanner.DateText(PeriodEnd),
            "afterKey=" + Uri.EscapeDataString(AfterKey ?? ""), "complete=" + (Complete ? "1" : "0"),
            "historyExhausted=" + (HistoryExhausted ? "1" : "0"), "watermarkDate=" + (WatermarkDate ?? ""),
            "generationId=" + Uri.EscapeDataString(GenerationId ?? ""), "promoted=" + (Promoted ? "1" : "0"),
            "partial=" + (Partial ? "1" : "0") });
    }
    public static OntologyRefreshCursor Decode(string value)
    {
        // Null input becomes one empty part, which fails the v2 check below and throws.
        var parts = (value ?? "").Split('|');
        if (parts.Length > 0 && parts[0] == "v1") return DecodeV1(parts);
        // Eleven parts means the tag plus the ten fields written by Encode.
        if (parts.Length != 11 || parts[0] != "v2") throw new InvalidOperationException("Unsupported ontology refresh watermark state.");
        // A missing key makes the dictionary indexer throw KeyNotFoundException.
        IDictionary<string,string> f = Fields(parts);
        return new OntologyRefreshCursor { RefreshType = Uri.UnescapeDataString(f["refreshType"]),
            PeriodStart = Date(f["periodStart"]), PeriodEnd = Date(f["periodEnd"]),
            AfterKey = Uri.UnescapeDataString(f["afterKey"]), Complete = f["complete"] == "1",
            HistoryExhausted = f["historyExhausted"] == "1", WatermarkDate = f["watermarkDate"],
            GenerationId = Uri.UnescapeDataString(f["generationId"]), Promoted = f["promoted"] == "1",
            Partial = f["partial"] == "1" };
    }
    /// <summary>
    /// Eight parts means the tag plus seven fields; v1 has no generationId or partial, so
    /// GenerationId stays null, Partial stays false, and Promoted is set to true.
    /// </summary>
    private static OntologyRefreshCursor DecodeV1(string[] parts)
    {
        if (parts.Length != 8) throw new InvalidOperationException("Invalid ontology refresh watermark state.");
        IDictionary<string,string> f = Fields(parts);
        return new OntologyRefreshCursor { RefreshType = Uri.UnescapeDataString(f["refreshType"]),
            PeriodStart = Date(f["periodStart"]), PeriodEnd = Date(f["periodEnd"]),
            AfterKey = Uri.UnescapeDataString(f["afterKey"]), Complete = f["complete"] == "1",
            HistoryExhausted = f["historyExhausted"] == "1", WatermarkDate = f["watermarkDate"], Promoted = true };
    }
    /// <summary>
    /// Splits each part after the tag at its first '='; a missing '=' (-1) or an empty key (0)
    /// throws, and a repeated key keeps its last value.
    /// </summary>
    private static IDictionary<string,string> Fields(string[] parts)
    {
        var f = new Dictionary<string,string>(StringComparer.Ordinal);
        for (int i = 1; i < parts.Length; i++)
        {
            int e = parts[i].IndexOf('=');
            if (e <= 0) throw new InvalidOperationException("Invalid ontology refresh watermark state.");
            f[parts[i].Substring(0, e)] = parts[i].Substring(e + 1);
        }
        return f;
    }
    /// <summary>
    /// An empty field means no date; anything else must parse as yyyy-MM-dd.
    /// </summary>
    private static DateTime? Date(string value) { return value.Length == 0 ? (DateTime?)null : OntologyRefreshPlanner.ParseDate(value); }
}
