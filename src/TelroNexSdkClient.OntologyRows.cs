/*
 * Turns rows read from a native accounting source into one uniform row shape and serves them one
 * page at a time. ReadOntologySource checks the command and looks up the source definition. It
 * reads the native rows, then passes them through NormalizeOntologyRows, an optional period
 * filter, a target-scope filter and key-based paging, and wraps the result with coverage counts
 * and warnings. Normalization keeps every native column and adds canonical fields, each taken from
 * the first populated column in an ordered alias list. Each row also gets a stable key, and rows
 * are sorted by that key so that afterKey paging resumes right after the last row returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Converts native rows into the ontology source contract. The original
    /// native columns are retained alongside the canonical fields, and each
    /// row receives a stable key and a source reference.
    /// </summary>
    private static List<IDictionary<string, object>> NormalizeOntologyRows(string sourceType, IList<IDictionary<string, object>> nativeRows)
    {
        List<IDictionary<string, object>> normalized = new List<IDictionary<string, object>>();
        foreach (IDictionary<string, object> nativeRow in nativeRows)
        {
            // Starts from a copy of every native column under an ordinal comparer, so the native
            // values survive unchanged next to the canonical fields.
            Dictionary<string, object> output = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> pair in nativeRow) output[pair.Key] = pair.Value;

            // Each Add call stores the first alias, in list order, that holds a non-null,
            // non-blank value, matched case-insensitively. For example, a row with no Code column
            // but with AccNo "400" and ItemCode "X" gets code "400".
            Dictionary<string, object> canonical = new Dictionary<string, object>(StringComparer.Ordinal);
            AddOntologyCanonicalText(canonical, nativeRow, "code", "Code", "AccNo", "ItemCode", "Location", "PaymentMethod", "CurrencyCode", "Currency", "ProjNo", "ProjectNo", "TaxCode", "DocNo");
            // One native column can feed several canonical fields: a row with only Description
            // gets both name and description from it.
            AddOntologyCanonicalText(canonical, nativeRow, "name", "Name", "CompanyName", "Description", "Desc");
            AddOntologyCanonicalText(canonical, nativeRow, "description", "Description", "Desc", "Desc2");
            AddOntologyCanonicalText(canonical, nativeRow, "accountNo", "AccNo", "AccountNo", "GLAccNo");
            AddOntologyCanonicalText(canonical, nativeRow, "itemCode", "ItemCode", "StockItemCode");
            AddOntologyCanonicalText(canonical, nativeRow, "customerCode", "DebtorCode", "CustomerCode");
            AddOntologyCanonicalText(canonical, nativeRow, "supplierCode", "CreditorCode", "SupplierCode");
            AddOntologyCanonicalText(canonical, nativeRow, "projectCode", "ProjNo", "ProjectNo", "ProjectCode");
            AddOntologyCanonicalText(canonical, nativeRow, "locationCode", "Location", "FromLocation", "ToLocation");
            AddOntologyCanonicalText(canonical, nativeRow, "taxCode", "TaxCode", "TaxType");
            AddOntologyCanonicalText(canonical, nativeRow, "uom", "UOM", "BaseUOM", "SalesUOM", "PurchaseUOM", "FromUOM");
            AddOntologyCanonicalText(canonical, nativeRow, "currency", "CurrencyCode", "Currency", "CurrencyID");
            // Numbers are stored as invariant-culture strings, not decimals. A decimal 12.50 keeps
            // its scale and becomes "12.50".
            AddOntologyCanonicalDecimal(canonical, nativeRow, "quantity", "Qty", "Quantity", "FromQty", "PaymentQty");
            AddOntologyCanonicalDecimal(canonical, nativeRow, "unitPrice", "UnitPrice", "Price");
            AddOntologyCanonicalDecimal(canonical, nativeRow, "unitCost", "UnitCost", "Cost");
            // Alias order sets the priority here: a journal row carrying both TotalDR and TotalCR
            // gets its amount from TotalDR.
            AddOntologyCanonicalDecimal(canonical, nativeRow, "amount", "Amount", "NetTotal", "LocalNetTotal", "SubTotal", "PaymentAmt", "TotalDR", "TotalCR");
            AddOntologyCanonicalDecimal(canonical, nativeRow, "taxAmount", "Tax", "TaxAmount");
            AddOntologyCanonicalDecimal(canonical, nativeRow, "taxRate", "TaxRate");
            AddOntologyCanonicalDate(canonical, nativeRow);
            AddOntologyCanonicalStatus(canonical, nativeRow);
            // Both the reference and the key are built from the native row, not from the canonical
            // fields. OntologyBaseKey throws when no identity column is populated, which aborts
            // normalization of the whole batch.
            canonical["sourceReference"] = OntologySourceReference(sourceType, nativeRow);
            canonical["key"] = OntologyBaseKey(sourceType, nativeRow);
            output["canonical"] = canonical;
            // Canonical fields are also copied to the top level, unless a native column with the
            // same name exists in any letter case. So a native "Description" column keeps its own
            // value at the top level, and the canonical one stays reachable under "canonical".
            foreach (KeyValuePair<string, object> pair in canonical)
            {
                if (!ContainsOntologyKey(output, pair.Key)) output[pair.Key] = pair.Value;
            }
            normalized.Add(output);
        }
        // Sorting by key gives the fixed order that afterKey paging depends on. Any ties are
        // caught by the duplicate check below.
        normalized.Sort(delegate(IDictionary<string, object> left, IDictionary<string, object> right)
        {
            return string.CompareOrdinal(OntologyCanonicalText(left, "key"), OntologyCanonicalText(right, "key"));
        });
        // After the sort, equal keys sit next to each other, so comparing neighbours finds every
        // duplicate. One duplicate fails the whole read.
        for (int index = 1; index < normalized.Count; index++)
        {
            string previous = OntologyCanonicalText(normalized[index - 1], "key");
            string current = OntologyCanonicalText(normalized[index], "key");
            if (string.Equals(previous, current, StringComparison.Ordinal))
                throw new InvalidOperationException("Ontology source rows contain duplicate stable native identity '" + current + "'.");
        }
        return normalized;
    }

    /// <summary>
    /// Keeps the rows whose canonical date falls within the period. Rows whose
    /// date is absent or invalid are excluded and counted separately.
    /// </summary>
    private static List<IDictionary<string, object>> FilterOntologyPeriod(IList<IDictionary<string, object>> rows, DateTime dateFrom, DateTime dateTo, out int excludedRows, out int invalidDateRows)
    {
        // Compares only the calendar day, inclusive at both ends. A row dated on dateTo is kept
        // even if dateTo carries a time of day.
        List<IDictionary<string, object>> filtered = new List<IDictionary<string, object>>();
        excludedRows = 0;
        invalidDateRows = 0;
        foreach (IDictionary<string, object> row in rows)
        {
            DateTime date;
            // The canonical date is a "yyyy-MM-dd" string. If it is missing, the value is null,
            // which converts to empty text and fails parsing.
            if (!TryOntologyDate(OntologyCanonicalValue(row, "date"), out date))
            {
                // A row without a valid date is counted in both totals, so excludedRows is never
                // less than invalidDateRows.
                excludedRows++;
                invalidDateRows++;
                continue;
            }
            if (date.Date >= dateFrom.Date && date.Date <= dateTo.Date) filtered.Add(row);
            else excludedRows++;
        }
        return filtered;
    }

    /// <summary>
    /// Returns the zero-based start of the page that follows the row with the
    /// given key, or the first row when no key is given.
    /// </summary>
    private static int OntologyPageStart(IList<IDictionary<string, object>> rows, string afterKey)
    {
        // A null or empty afterKey starts the page at the first row.
        if (string.IsNullOrEmpty(afterKey)) return 0;
        for (int index = 0; index < rows.Count; index++)
        {
            // Returns the index after the match. If afterKey is the last row's key, the start
            // equals Count and the page is empty.
            if (string.Equals(OntologyCanonicalText(rows[index], "key"), afterKey, StringComparison.Ordinal)) return index + 1;
        }
        // A key that is not in the filtered, sorted set raises an error instead of skipping ahead.
        // ReadOntologySource turns it into a failure envelope.
        throw new ArgumentException("afterKey was not found in the stable source page set: " + afterKey);
    }

    private static void AddOntologyCanonicalText(IDictionary<string, object> target, IDictionary<string, object> source, string canonicalName, params string[] nativeNames)
    {
        object value;
        if (!TryOntologyValue(source, nativeNames, out value)) return;
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        // TryOntologyValue already skips blank strings; this check also drops non-string values
        // whose text is blank. When no alias matches, the canonical field stays absent rather than
        // being set to null.
        if (!string.IsNullOrWhiteSpace(text)) target[canonicalName] = text.Trim();
    }

    private static void AddOntologyCanonicalDecimal(IDictionary<string, object> target, IDictionary<string, object> source, string canonicalName, params string[] nativeNames)
    {
        object value;
        if (!TryOntologyValue(source, nativeNames, out value)) return;
        decimal number;
        // Decimals are kept as they are and built-in integer or floating types are converted.
        // Anything else is parsed as invariant text with NumberStyles.Number, so "1,234.50"
        // becomes 1234.50. Text that cannot be parsed leaves the field unset.
        if (value is decimal) number = (decimal)value;
        else if (value is byte || value is short || value is int || value is long || value is float || value is double)
        {
            number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
        else if (!decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out number)) return;
        target[canonicalName] = number.ToString(CultureInfo.InvariantCulture);
    }

    private static void AddOntologyCanonicalDate(IDictionary<string, object> target, IDictionary<string, object> source)
    {
        object value;
        // Only the first populated alias is tried. If DocDate holds text that cannot be parsed,
        // the method does not fall back to Date, and the row gets no canonical date.
        if (!TryOntologyValue(source, new string[] { "DocDate", "Date", "TransactionDate", "SubmissionDate", "SubmittedAt", "CreatedDate", "CreatedAt" }, out value)) return;
        DateTime date;
        if (TryOntologyDate(value, out date)) target["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private static bool TryOntologyDate(object value, out DateTime date)
    {
        // DateTime values are truncated to the day. Parsed strings keep the clock time as written,
        // and an offset in the text does not convert them to local time.
        if (value is DateTime) { date = ((DateTime)value).Date; return true; }
        // A non-DateTime value must match one of these exact formats after its outer whitespace is
        // allowed for. Date-only text yields midnight, and a space in place of the "T" fails.
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        string[] formats = new string[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "o" };
        DateTimeOffset parsed;
        bool ok = DateTimeOffset.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out parsed);
        date = ok ? parsed.DateTime : default(DateTime);
        return ok;
    }

    /// <summary>
    /// Uses an explicit status field when one is populated. Otherwise common
    /// native boolean lifecycle flags provide a conservative interpretation:
    /// explicit cancellation beats active/inactive flags. Exact native values
    /// remain present in every normalized row.
    /// </summary>
    private static void AddOntologyCanonicalStatus(IDictionary<string, object> target, IDictionary<string, object> source)
    {
        object value;
        string text;
        bool flag;
        // The explicit status columns are checked in priority order. The first non-blank one wins,
        // and the return skips every flag below.
        if (TryOntologyValue(source, new string[] { "Status", "DocStatus", "DocumentStatus", "EInvoiceStatus", "SubmissionStatus", "ApprovalStatus", "WorkflowStatus", "State" }, out value))
        {
            text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(text)) { target["status"] = NormalizeOntologyStatus(text); return; }
        }
        // Lifecycle flags are tried in this order: cancelled if true, void if true, discontinued
        // if true, then IsActive, then Inactive. A flag that does not read as a boolean lets the
        // check move on. If no flag is set, no status is stored.
        if (TryOntologyValue(source, new string[] { "Cancelled", "Canceled" }, out value) && TryOntologyBoolean(value, out flag) && flag) target["status"] = "cancelled";
        else if (TryOntologyValue(source, new string[] { "IsVoid", "Void", "Voided" }, out value) && TryOntologyBoolean(value, out flag) && flag) target["status"] = "void";
        else if (TryOntologyValue(source, new string[] { "Discontinued" }, out value) && TryOntologyBoolean(value, out flag) && flag) target["status"] = "discontinued";
        else if (TryOntologyValue(source, new string[] { "IsActive" }, out value) && TryOntologyBoolean(value, out flag)) target["status"] = flag ? "active" : "inactive";
        else if (TryOntologyValue(source, new string[] { "Inactive", "InActive", "IsInactive" }, out value) && TryOntologyBoolean(value, out flag)) target["status"] = flag ? "inactive" : "active";
        else if (TryOntologyValue(source, new string[] { "Cancelled", "Canceled" }, out value) && TryOntologyBoolean(value, out flag)) target["status"] = flag ? "cancelled" : "active";
    }

    /// <summary>
    /// Lower-cases the text, keeps only letters and digits, and turns each run of other characters
    /// between them into a single hyphen. Leading and trailing runs are dropped. For example, "
    /// Pending  Approval!" becomes "pending-approval". Text made only of punctuation gives an empty
    /// string, and that empty string is still stored as the status.
    /// </summary>
    private static string NormalizeOntologyStatus(string value)
    {
        StringBuilder output = new StringBuilder();
        bool separator = false;
        string text = (value ?? "").Trim().ToLowerInvariant();
        for (int index = 0; index < text.Length; index++)
        {
            char ch = text[index];
            if (char.IsLetterOrDigit(ch))
            {
                if (separator && output.Length > 0) output.Append('-');
                output.Append(ch);
                separator = false;
            }
            else separator = output.Length > 0;
        }
        return output.ToString();
    }

    private static bool TryOntologyBoolean(object value, out bool result)
    {
        if (value is bool) { result = (bool)value; return true; }
        string text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
        // Text is matched case-insensitively against T, Y, yes and true. An integer 1 converts to
        // "1" and also counts as true.
        if (string.Equals(text, "T", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "Y", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1") { result = true; return true; }
        if (string.Equals(text, "F", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "N", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "no", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase) || text == "0") { result = false; return true; }
        // Any other value, such as 2 or "maybe", is reported as not a boolean, so the calling
        // status branch is skipped.
        result = false;
        return false;
    }

    private static IDictionary<string, object> OntologySourceReference(string sourceType, IDictionary<string, object> row)
    {
        // sourceType is always present. The other reference fields appear only when populated, and
        // they are trimmed but not escaped, unlike the same values in the key.
        Dictionary<string, object> reference = new Dictionary<string, object>(StringComparer.Ordinal) { { "sourceType", sourceType } };
        AddOntologyReference(reference, row, "documentType", "Document", "DocType", "MasterTable");
        AddOntologyReference(reference, row, "documentNo", "DocNo", "DocumentNo");
        AddOntologyReference(reference, row, "documentKey", "DocKey");
        AddOntologyReference(reference, row, "detailKey", "DtlKey", "DetailKey");
        AddOntologyReference(reference, row, "lineNo", "LineNo", "Seq", "Numbering");
        AddOntologyReference(reference, row, "nativeReference", "Ref", "RefNo", "Source", "SourceKey", "SupplierInvoiceNo");
        return reference;
    }

    private static void AddOntologyReference(IDictionary<string, object> reference, IDictionary<string, object> row, string canonicalName, params string[] nativeNames)
    {
        object value;
        if (!TryOntologyValue(row, nativeNames, out value)) return;
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(text)) reference[canonicalName] = text.Trim();
    }

    /// <summary>
    /// The key is the escaped sourceType followed by "name=value" parts, joined with "|". Document,
    /// detail and line parts are all included when present. A code is used only if none of those
    /// exists, and a native id only if no code exists either. For example, sourceType "x" with
    /// DocKey 15 and DtlKey 42 gives "x|docKey=15|detailKey=42".
    /// </summary>
    private static string OntologyBaseKey(string sourceType, IDictionary<string, object> row)
    {
        List<string> parts = new List<string> { EscapeOntologyKey(sourceType) };
        AddOntologyKeyPart(parts, row, "docKey", "DocKey");
        AddOntologyKeyPart(parts, row, "detailKey", "DtlKey", "DetailKey");
        AddOntologyKeyPart(parts, row, "lineNo", "LineNo", "Seq", "Numbering");
        if (parts.Count == 1) AddOntologyKeyPart(parts, row, "code", "Code", "AccNo", "ItemCode", "Location", "PaymentMethod", "CurrencyCode", "Currency", "ProjNo", "ProjectNo", "TaxCode", "DocNo", "PackageCode");
        if (parts.Count == 1) AddOntologyKeyPart(parts, row, "nativeId", "NativeId", "NativeID", "ID", "Id", "UUID", "SubmissionUID", "SubmissionUUID", "Guid", "PK", "MasterKey", "Key");
        // Still holding only the sourceType means no identity was found. The exception aborts the
        // whole batch.
        if (parts.Count == 1) throw new InvalidOperationException("Ontology source row for '" + sourceType + "' has no recognized stable native identity.");
        return string.Join("|", parts.ToArray());
    }

    private static void AddOntologyKeyPart(ICollection<string> parts, IDictionary<string, object> row, string name, params string[] nativeNames)
    {
        object value;
        if (!TryOntologyValue(row, nativeNames, out value)) return;
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(text)) parts.Add(name + "=" + EscapeOntologyKey(text.Trim()));
    }

    private static string EscapeOntologyKey(string value)
    {
        // "%" is replaced first so that the escapes added afterwards are not escaped again; doing
        // "|" first would turn "%7C" into "%257C". For example, "50%|off" becomes "50%25%7Coff",
        // so a value can never add a fake "|" part.
        return (value ?? "").Replace("%", "%25").Replace("|", "%7C").Replace("#", "%23");
    }

    private static bool TryOntologyValue(IDictionary<string, object> row, string[] names, out object value)
    {
        // The outer loop runs over the alias names, so alias order sets the priority, not column
        // order. Null, DBNull and blank strings are skipped, so the search goes on to the next
        // matching column or the next alias.
        foreach (string name in names)
        {
            foreach (KeyValuePair<string, object> pair in row)
            {
                if (!string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) continue;
                if (pair.Value != null && pair.Value != DBNull.Value)
                {
                    string text = pair.Value as string;
                    if (text != null && string.IsNullOrWhiteSpace(text)) continue;
                    value = pair.Value;
                    return true;
                }
            }
        }
        value = null;
        return false;
    }

    private static object OntologyRowValue(IDictionary<string, object> row, string name)
    {
        object value;
        // An exact lookup using the row dictionary's own comparer; a missing name gives null.
        return row.TryGetValue(name, out value) ? value : null;
    }

    private static object OntologyCanonicalValue(IDictionary<string, object> row, string name)
    {
        object value;
        // The nested canonical dictionary is read first, with the top-level entry as fallback, so
        // rows without a "canonical" entry still resolve.
        IDictionary<string, object> canonical = row.TryGetValue("canonical", out value) ? value as IDictionary<string, object> : null;
        if (canonical != null && canonical.TryGetValue(name, out value)) return value;
        return OntologyRowValue(row, name);
    }

    private static string OntologyCanonicalText(IDictionary<string, object> row, string name)
    {
        // A missing value becomes "" rather than null, so ordinal sorting and comparison never
        // meet a null.
        return Convert.ToString(OntologyCanonicalValue(row, name), CultureInfo.InvariantCulture) ?? "";
    }

    private static bool ContainsOntologyKey(IDictionary<string, object> row, string name)
    {
        // Case-insensitive, unlike the ordinal output dictionary, so flattening never adds a field
        // that differs only in letter case from a native column.
        foreach (string key in row.Keys) { if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return true; }
        return false;
    }

    /// <summary>
    /// Reads one page of normalized ontology source rows for the requested
    /// source type, together with period, coverage and warning details.
    /// </summary>
    public IDictionary<string, object> ReadOntologySource(IDictionary<string, object> command)
    {
        // Captured before any work as a UTC round-trip timestamp, and reported on success and
        // failure alike.
        string observedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // The trimmed, lower-cased type is used for the lookup, as the key prefix and as the
        // returned sourceType.
        string requestedType = OntologyCommandText(command, "sourceType").Trim().ToLowerInvariant();
        // These defaults let the failure envelope carry values even when an error occurs before
        // the source is resolved. Period is replaced step by step, so a failure while parsing the
        // dates still reports the raw dateFrom and dateTo text.
        string sourceMethod = "ontology-source-catalog";
        string module = "";
        IDictionary<string, object> period = EmptyOntologyPeriod();
        int pageSize = 500;
        try
        {
            if (string.IsNullOrEmpty(requestedType)) throw new ArgumentException("sourceType is required. Available source types: " + OntologySourceTypeList());
            OntologySourceDefinition source;
            if (!OntologySources.TryGetValue(requestedType, out source)) throw new ArgumentException("Unknown sourceType '" + requestedType + "'. Available source types: " + OntologySourceTypeList());
            sourceMethod = source.SourceMethod;
            module = source.Module;
            period = new Dictionary<string, object>
            {
                { "dateFrom", OntologyCommandText(command, "dateFrom") },
                { "dateTo", OntologyCommandText(command, "dateTo") },
                { "required", source.PeriodRequired },
                { "applied", false }
            };
            pageSize = OntologyPageSize(command);
            DateTime? dateFrom;
            DateTime? dateTo;
            ParseOntologyPeriod(command, source.PeriodRequired, out dateFrom, out dateTo);
            period = OntologyPeriod(source.PeriodRequired, dateFrom, dateTo);
            ValidateOntologyTargetScope(requestedType, command);
            List<object> warnings = new List<object>();
            // Sources without a required period keep their date bounds only for the record. This
            // warning alone makes coverage "partial".
            if (!source.PeriodRequired && (dateFrom.HasValue || dateTo.HasValue)) warnings.Add("Date bounds are recorded but are not applied to this non-transactional source.");

            IDictionary<string, object> read = ReadOntologyNativeSource(source, OntologyNativeCommand(command, dateFrom, dateTo));
            // A missing envelope is thrown so the catch below reports it as a failure.
            if (read == null) throw new InvalidOperationException(source.SourceMethod + " returned no result envelope.");
            object readOk;
            // Only an explicit boolean false counts as a failed read. A missing or non-boolean
            // "ok" is treated as success.
            if (read.TryGetValue("ok", out readOk) && readOk is bool && !(bool)readOk)
            {
                AddOntologyWarnings(warnings, read);
                // Makes sure the failure envelope always carries at least one warning.
                if (warnings.Count == 0) warnings.Add(source.SourceMethod + " reported an unsuccessful read.");
                return OntologyFailureEnvelope(requestedType, module, period, sourceMethod, observedAt, pageSize, warnings);
            }
            AddOntologyWarnings(warnings, read);
            List<IDictionary<string, object>> nativeRows = ExtractOntologyRows(read);
            List<IDictionary<string, object>> normalizedRows = NormalizeOntologyRows(requestedType, nativeRows);
            int excludedRows = 0;
            int invalidDateRows = 0;
            // Period filtering runs after normalization so that it uses the canonical date. The
            // dates are read only for sources that require a period.
            if (source.PeriodRequired)
            {
                normalizedRows = FilterOntologyPeriod(normalizedRows, dateFrom.Value, dateTo.Value, out excludedRows, out invalidDateRows);
                if (invalidDateRows > 0) warnings.Add(invalidDateRows.ToString(CultureInfo.InvariantCulture) + " row(s) without a canonical date were excluded.");
            }
            // Scope filtering comes after the period filter. eligibleRows counts the rows left
            // after both.
            normalizedRows = FilterOntologyTargetScope(requestedType, command, normalizedRows);
            bool nativeTruncated = OntologyBool(read, "truncated");
            string skippedDocuments = OntologyResultText(read, "skippedDocuments");
            if (nativeTruncated) warnings.Add("The existing SDK-safe source read reported truncated native rows.");
            if (!string.IsNullOrWhiteSpace(skippedDocuments)) warnings.Add("Unavailable native document sources were skipped: " + skippedDocuments + ".");
            string afterKey = OntologyCommandText(command, "afterKey");
            // If the native read already applied the paging, its rows are taken from the start and
            // hasMore comes from the read. Otherwise afterKey is located in the sorted list here.
            bool readApplied = OntologyBool(read, "ontologyPageApplied");
            int start = readApplied ? 0 : OntologyPageStart(normalizedRows, afterKey);
            int available = Math.Max(0, normalizedRows.Count - start);
            // For example, with 1200 eligible rows, a pageSize of 500 and an afterKey at index
            // 999, start is 1000, 200 rows are returned, hasMore is false and nextKey is "".
            int returnCount = Math.Min(pageSize, available);
            object[] rows = new object[returnCount];
            for (int index = 0; index < returnCount; index++) rows[index] = normalizedRows[start + index];
            bool hasMore = readApplied ? OntologyBool(read, "ontologyHasMore") : start + returnCount < normalizedRows.Count;
            // nextKey is the last returned row's key and is meant to be sent back as afterKey. It
            // is empty when there is nothing more.
            string nextKey = hasMore && returnCount > 0 ? OntologyCanonicalText((IDictionary<string, object>)rows[returnCount - 1], "key") : "";
            // Truncation, invalid dates and skipped documents each add a warning, so any collected
            // warning, including the date-bounds note, marks coverage "partial".
            bool partial = nativeTruncated || invalidDateRows > 0 || !string.IsNullOrWhiteSpace(skippedDocuments) || warnings.Count > 0;
            Dictionary<string, object> coverage = new Dictionary<string, object>
            {
                { "status", partial ? "partial" : "complete" },
                { "module", source.Module },
                { "catalogSourceType", source.SourceType },
                { "nativeRows", nativeRows.Count },
                { "eligibleRows", normalizedRows.Count },
                { "returnedRows", rows.Length },
                { "excludedRows", excludedRows },
                { "invalidDateRows", invalidDateRows },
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
                { "sourceType", requestedType },
                { "period", period },
                { "rows", rows },
                { "nextKey", nextKey },
                { "hasMore", hasMore },
                { "coverage", coverage },
                { "sourceMethod", sourceMethod },
                { "observedAtUtc", observedAt },
                { "warnings", warnings.ToArray() }
            };
        }
        catch (Exception error)
        {
            // The exception's message becomes the only warning. Module, period and sourceMethod
            // hold whatever values had been set when the failure happened.
            return OntologyFailureEnvelope(requestedType, module, period, sourceMethod, observedAt, pageSize, new List<object> { error.Message });
        }
    }
}
