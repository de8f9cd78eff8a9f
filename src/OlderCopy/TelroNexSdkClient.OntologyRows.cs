/*
 * Turns native rows from one source into rows that also carry a nested "canonical" dictionary of
 * normalized text, number, date and status fields, plus a source reference and a stable identity
 * key. The rows are then sorted by that key, and duplicate keys are rejected.
 * NormalizeOntologyRows copies each row and fills the canonical fields through the Add helpers.
 * Each helper reads through TryOntologyValue, where the first listed native name with a non-blank
 * value wins. FilterOntologyPeriod and OntologyPageStart later read "date" and "key" through
 * OntologyCanonicalValue. Paging by afterKey only works against the same sorted set that produced
 * that key.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Builds the normalized, key-sorted row set for one source type. It throws if any row lacks an
    /// identity or if two rows share a key, so callers never get a partial list.
    /// </summary>
    private static List<IDictionary<string, object>> NormalizeOntologyRows(string sourceType, IList<IDictionary<string, object>> nativeRows)
    {
        var rows = new List<IDictionary<string, object>>();
        foreach (var nativeRow in nativeRows)
        {
            // The copy uses an ordinal comparer, whatever comparer the native dictionary had, so
            // later exact lookups on these rows are case-sensitive.
            var row = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var item in nativeRow) row[item.Key] = item.Value;
            var canonical = new Dictionary<string, object>(StringComparer.Ordinal);
            // Native names are tried in the order given, so "Code" beats "AccNo". For example, a
            // row with only AccNo "4000" and Description "Sales" gets code "4000", accountNo
            // "4000", name "Sales" and description "Sales".
            AddOntologyCanonicalText(canonical, nativeRow, "code", "Code", "AccNo", "ItemCode", "Location", "PaymentMethod", "CurrencyCode", "Currency", "ProjNo", "ProjectNo", "TaxCode", "DocNo");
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
            AddOntologyCanonicalDecimal(canonical, nativeRow, "quantity", "Qty", "Quantity", "FromQty", "PaymentQty");
            AddOntologyCanonicalDecimal(canonical, nativeRow, "unitPrice", "UnitPrice", "Price");
            AddOntologyCanonicalDecimal(canonical, nativeRow, "unitCost", "UnitCost", "Cost");
            // Only the first present column counts: a row holding both NetTotal and TotalDR gets
            // its amount from NetTotal.
            AddOntologyCanonicalDecimal(canonical, nativeRow, "amount", "Amount", "NetTotal", "LocalNetTotal", "SubTotal", "PaymentAmt", "TotalDR", "TotalCR");
            AddOntologyCanonicalDecimal(canonical, nativeRow, "taxAmount", "Tax", "TaxAmount");
            AddOntologyCanonicalDecimal(canonical, nativeRow, "taxRate", "TaxRate");
            AddOntologyCanonicalDate(canonical, nativeRow);
            AddOntologyCanonicalStatus(canonical, nativeRow);
            canonical["sourceReference"] = OntologySourceReference(sourceType, nativeRow);
            // OntologyBaseKey throws when no identity column is found, which ends normalization
            // for the whole input.
            canonical["key"] = OntologyBaseKey(sourceType, nativeRow);
            row["canonical"] = canonical;
            // Canonical values are lifted to the top level only where no column with the same name
            // exists, compared case-insensitively. A native "Status" therefore blocks a top-level
            // "status", but the value stays reachable under "canonical".
            foreach (var item in canonical)
            {
                if (!ContainsOntologyKey(row, item.Key)) row[item.Key] = item.Value;
            }
            rows.Add(row);
        }
        // An ordinal sort keeps the order independent of culture and places any duplicate keys
        // next to each other.
        rows.Sort(delegate(IDictionary<string, object> left, IDictionary<string, object> right)
        {
            return String.CompareOrdinal(OntologyCanonicalText(left, "key"), OntologyCanonicalText(right, "key"));
        });
        // Because of the sort, one pass over neighbouring rows is enough to find every duplicate
        // key.
        for (var index = 1; index < rows.Count; index++)
        {
            var previousKey = OntologyCanonicalText(rows[index - 1], "key");
            var currentKey = OntologyCanonicalText(rows[index], "key");
            if (String.Equals(previousKey, currentKey, StringComparison.Ordinal))
                throw new InvalidOperationException("Ontology source rows contain duplicate stable native identity '" + currentKey + "'.");
        }
        return rows;
    }

    /// <summary>
    /// Keeps rows whose canonical date falls between the two bounds by calendar day, with both ends
    /// included, and keeps their input order. A row with no parseable date adds to both counters,
    /// so excludedRows is always at least invalidDateRows.
    /// </summary>
    private static List<IDictionary<string, object>> FilterOntologyPeriod(IList<IDictionary<string, object>> rows, DateTime dateFrom, DateTime dateTo, out int excludedRows, out int invalidDateRows)
    {
        var filtered = new List<IDictionary<string, object>>();
        excludedRows = 0;
        invalidDateRows = 0;
        DateTime documentDate;
        foreach (var row in rows)
        {
            // The canonical date is the "yyyy-MM-dd" text built during normalization. A row whose
            // date column was missing or unparseable has no such text, unless it has a top-level
            // "date", and is counted as invalid.
            if (!TryOntologyDate(OntologyCanonicalValue(row, "date"), out documentDate))
            {
                excludedRows++;
                invalidDateRows++;
                continue;
            }
            // Times are dropped from the row date and from both bounds, so a bound with a late
            // clock time still includes the whole of that day.
            if (documentDate.Date >= dateFrom.Date && documentDate.Date <= dateTo.Date) filtered.Add(row);
            else excludedRows++;
        }
        return filtered;
    }

    /// <summary>
    /// Returns the index just after the row whose key equals afterKey, or 0 when there is no
    /// afterKey. If afterKey is the last row, the result equals rows.Count and the page is empty. A
    /// key missing from this set, for example because the set changed between calls, throws instead
    /// of restarting.
    /// </summary>
    private static int OntologyPageStart(IList<IDictionary<string, object>> rows, string afterKey)
    {
        if (String.IsNullOrEmpty(afterKey)) return 0;
        for (var index = 0; index < rows.Count; index++)
        {
            if (String.Equals(OntologyCanonicalText(rows[index], "key"), afterKey, StringComparison.Ordinal)) return index + 1;
        }
        throw new ArgumentException("afterKey was not found in the stable source page set: " + afterKey);
    }

    /// <summary>
    /// Stores the trimmed text form under canonicalName. A value whose text is blank leaves the
    /// field unset.
    /// </summary>
    private static void AddOntologyCanonicalText(IDictionary<string, object> target, IDictionary<string, object> source, string canonicalName, params string[] nativeNames)
    {
        object value;
        if (!TryOntologyValue(source, nativeNames, out value)) return;
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        if (!String.IsNullOrWhiteSpace(text)) target[canonicalName] = text.Trim();
    }

    /// <summary>
    /// Stores numbers as invariant-culture strings, not as decimals. A double 12.5 becomes "12.5",
    /// and the string "1,234.50" parses under NumberStyles.Number to "1234.50", keeping its scale.
    /// Text that does not parse leaves the field unset. A float or double outside decimal's range
    /// makes Convert.ToDecimal throw.
    /// </summary>
    private static void AddOntologyCanonicalDecimal(IDictionary<string, object> target, IDictionary<string, object> source, string canonicalName, params string[] nativeNames)
    {
        object value;
        if (!TryOntologyValue(source, nativeNames, out value)) return;
        decimal number;
        if (value is decimal)
        {
            number = (decimal)value;
        }
        else if (value is byte || value is short || value is int || value is long || value is float || value is double)
        {
            number = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (!Decimal.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out number))
        {
            return;
        }
        target[canonicalName] = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Only the first non-blank date column is tried. If it does not parse, later columns are not
    /// consulted, "date" stays unset and the row later counts as invalid in FilterOntologyPeriod.
    /// </summary>
    private static void AddOntologyCanonicalDate(IDictionary<string, object> target, IDictionary<string, object> source)
    {
        object value;
        if (!TryOntologyValue(source, new string[] { "DocDate", "Date", "TransactionDate", "SubmissionDate", "SubmittedAt", "CreatedDate", "CreatedAt" }, out value)) return;
        DateTime date;
        if (TryOntologyDate(value, out date)) target["date"] = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool TryOntologyDate(object value, out DateTime date)
    {
        // A DateTime value is cut to midnight. Strings must match one of the ISO-style formats
        // below, and keep the clock time as written: an offset does not convert them to local time.
        if (value is DateTime) { date = ((DateTime)value).Date; return true; }
        // A null value gives null text here, and TryParseExact then fails without throwing.
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        var formats = new string[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "o" };
        DateTimeOffset parsed;
        var ok = DateTimeOffset.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out parsed);
        // For strings this keeps the time of day. AddOntologyCanonicalDate keeps only the
        // "yyyy-MM-dd" part, so a value written late on some day with any offset stays on that
        // written day.
        date = ok ? parsed.DateTime : default(DateTime);
        return ok;
    }

    /// <summary>
    /// Any non-blank text status wins. Otherwise boolean flags are checked in priority order: a
    /// true cancelled flag, then void, then discontinued, then IsActive, then an inactive flag, and
    /// last a cancelled flag that is false, which gives "active". Flags whose values
    /// TryOntologyBoolean cannot read skip their branch, so a row may end up with no status.
    /// </summary>
    private static void AddOntologyCanonicalStatus(IDictionary<string, object> target, IDictionary<string, object> source)
    {
        object value;
        if (TryOntologyValue(source, new string[] { "Status", "DocStatus", "DocumentStatus", "EInvoiceStatus", "SubmissionStatus", "ApprovalStatus", "WorkflowStatus", "State" }, out value))
        {
            var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            // TryOntologyValue already skips blank strings, so this check catches non-string
            // values whose text form is blank.
            if (!String.IsNullOrWhiteSpace(text))
            {
                target["status"] = NormalizeOntologyStatus(text);
                return;
            }
        }
        bool flag;
        if (TryOntologyValue(source, new string[] { "Cancelled", "Canceled" }, out value) && TryOntologyBoolean(value, out flag) && flag)
        {
            target["status"] = "cancelled";
        }
        else if (TryOntologyValue(source, new string[] { "IsVoid", "Void", "Voided" }, out value) && TryOntologyBoolean(value, out flag) && flag)
        {
            target["status"] = "void";
        }
        else if (TryOntologyValue(source, new string[] { "Discontinued" }, out value) && TryOntologyBoolean(value, out flag) && flag)
        {
            target["status"] = "discontinued";
        }
        else if (TryOntologyValue(source, new string[] { "IsActive" }, out value) && TryOntologyBoolean(value, out flag))
        {
            target["status"] = flag ? "active" : "inactive";
        }
        else if (TryOntologyValue(source, new string[] { "Inactive", "InActive", "IsInactive" }, out value) && TryOntologyBoolean(value, out flag))
        {
            target["status"] = flag ? "inactive" : "active";
        }
        else if (TryOntologyValue(source, new string[] { "Cancelled", "Canceled" }, out value) && TryOntologyBoolean(value, out flag))
        {
            target["status"] = flag ? "cancelled" : "active";
        }
    }

    /// <summary>
    /// Lowercases the value and joins its letter and digit runs with single hyphens. For example, "
    /// Pending Approval / L2 " becomes "pending-approval-l2". Text with no letters or digits gives
    /// "", which is still stored as the status.
    /// </summary>
    private static string NormalizeOntologyStatus(string value)
    {
        var text = new StringBuilder();
        bool pendingSeparator = false;
        var lowered = (value ?? "").Trim().ToLowerInvariant();
        for (var index = 0; index < lowered.Length; index++)
        {
            var character = lowered[index];
            if (Char.IsLetterOrDigit(character))
            {
                // A separator is written only just before the next letter or digit, so trailing
                // punctuation never produces a hyphen.
                if (pendingSeparator && text.Length > 0) text.Append('-');
                text.Append(character);
                pendingSeparator = false;
                continue;
            }
            // A separator can only be pending once something has been written, which drops leading
            // punctuation.
            pendingSeparator = text.Length > 0;
        }
        return text.ToString();
    }

    /// <summary>
    /// Accepts a real bool or the trimmed tokens T/Y/yes/true/1 and F/N/no/false/0, with letters
    /// matched case-insensitively. Anything else, such as "2", returns false, and callers treat the
    /// flag as absent.
    /// </summary>
    private static bool TryOntologyBoolean(object value, out bool result)
    {
        if (value is bool) { result = (bool)value; return true; }
        var text = (Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
        if (String.Equals(text, "T", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "Y", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "yes", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            result = true;
            return true;
        }
        if (String.Equals(text, "F", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "N", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "no", StringComparison.OrdinalIgnoreCase) || String.Equals(text, "false", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            result = false;
            return true;
        }
        result = false;
        return false;
    }

    /// <summary>
    /// "sourceType" is always set, even when it is null. The other reference fields appear only
    /// when their columns hold non-blank text.
    /// </summary>
    private static IDictionary<string, object> OntologySourceReference(string sourceType, IDictionary<string, object> row)
    {
        var reference = new Dictionary<string, object>(StringComparer.Ordinal) { { "sourceType", sourceType } };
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
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        if (!String.IsNullOrWhiteSpace(text)) reference[canonicalName] = text.Trim();
    }

    /// <summary>
    /// Builds "sourceType|name=value|..." from document, detail and line keys. A code is used only
    /// when none of those exist, and a native id only when there is no code either. For example,
    /// DocKey 101 and DtlKey 7 under "SI" give "SI|docKey=101|detailKey=7".
    /// </summary>
    private static string OntologyBaseKey(string sourceType, IDictionary<string, object> row)
    {
        var parts = new List<string> { EscapeOntologyKey(sourceType) };
        AddOntologyKeyPart(parts, row, "docKey", "DocKey");
        AddOntologyKeyPart(parts, row, "detailKey", "DtlKey", "DetailKey");
        AddOntologyKeyPart(parts, row, "lineNo", "LineNo", "Seq", "Numbering");
        if (parts.Count == 1) AddOntologyKeyPart(parts, row, "code", "Code", "AccNo", "ItemCode", "Location", "PaymentMethod", "CurrencyCode", "Currency", "ProjNo", "ProjectNo", "TaxCode", "DocNo", "PackageCode");
        if (parts.Count == 1) AddOntologyKeyPart(parts, row, "nativeId", "NativeId", "NativeID", "ID", "Id", "UUID", "SubmissionUID", "SubmissionUUID", "Guid", "PK", "MasterKey", "Key");
        // Only the source type part is present, so no identity column had non-blank text.
        if (parts.Count == 1) throw new InvalidOperationException("Ontology source row for '" + sourceType + "' has no recognized stable native identity.");
        return String.Join("|", parts.ToArray());
    }

    private static void AddOntologyKeyPart(ICollection<string> parts, IDictionary<string, object> row, string name, params string[] nativeNames)
    {
        object value;
        if (!TryOntologyValue(row, nativeNames, out value)) return;
        var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        if (!String.IsNullOrWhiteSpace(text)) parts.Add(name + "=" + EscapeOntologyKey(text.Trim()));
    }

    /// <summary>
    /// "%" is replaced first so that a literal "%7C" in the data becomes "%257C" and cannot be read
    /// as an escaped pipe. After escaping, "|" occurs only as the separator between key parts.
    /// </summary>
    private static string EscapeOntologyKey(string value)
    {
        return (value ?? "").Replace("%", "%25").Replace("|", "%7C").Replace("#", "%23");
    }

    /// <summary>
    /// The outer loop runs over names, so the order of the names list decides priority, not the
    /// column order. Matching ignores case. Null, DBNull and whitespace-only strings are skipped,
    /// and the search moves on to the next name. If a row has keys that differ only in case, the
    /// one enumerated first wins.
    /// </summary>
    private static bool TryOntologyValue(IDictionary<string, object> row, string[] names, out object value)
    {
        foreach (var name in names)
        {
            foreach (var item in row)
            {
                if (!String.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase) || item.Value == null || item.Value == DBNull.Value) continue;
                var text = item.Value as string;
                if (text != null && String.IsNullOrWhiteSpace(text)) continue;
                value = item.Value;
                return true;
            }
        }
        value = null;
        return false;
    }

    /// <summary>
    /// This is an exact lookup under the row's own comparer, which is ordinal for rows built by
    /// NormalizeOntologyRows.
    /// </summary>
    private static object OntologyRowValue(IDictionary<string, object> row, string name)
    {
        object value;
        return row.TryGetValue(name, out value) ? value : null;
    }

    /// <summary>
    /// The nested "canonical" dictionary is preferred. Only when it is missing or lacks the name
    /// does this fall back to a top-level column with exactly that name.
    /// </summary>
    private static object OntologyCanonicalValue(IDictionary<string, object> row, string name)
    {
        object canonicalValue;
        var canonical = row.TryGetValue("canonical", out canonicalValue) ? canonicalValue as IDictionary<string, object> : null;
        object value;
        if (canonical != null && canonical.TryGetValue(name, out value)) return value;
        return OntologyRowValue(row, name);
    }

    private static string OntologyCanonicalText(IDictionary<string, object> row, string name)
    {
        // A missing value becomes "", so callers comparing keys or dates never see null.
        return Convert.ToString(OntologyCanonicalValue(row, name), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Unlike OntologyRowValue, this scans every key and ignores case, so it can detect a native
    /// column that differs from a canonical name only in case.
    /// </summary>
    private static bool ContainsOntologyKey(IDictionary<string, object> row, string name)
    {
        foreach (var key in row.Keys)
        {
            if (String.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
