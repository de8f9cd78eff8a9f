/*
 * Reads invoice lines for one command type as key-ordered pages, along one of two paths the spec
 * selects. Invoicing documents are listed by their master rows, filtered by inclusive date range
 * and optional document number, sorted by DocKey, and then expanded in batches of 250 keys through
 * an SDK report whose detail rows are joined to their masters. AR and AP documents come from a
 * single master-detail query that is filtered in memory. Both paths sort lines ordinally by their
 * base key, resume just after the line whose key equals afterKey, and gather up to pageSize plus
 * one rows so they can report whether more remain. The last helpers pull a list of row
 * dictionaries out of a loosely shaped result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

sealed partial class TelroNexSdkClient
{
    public IDictionary<string, object> ReadOntologySdkInvoiceLines(string commandType, IDictionary<string, object> command)
    {
        // The date bounds keep only the date part and are inclusive, so dateFrom equal to dateTo
        // selects a single day.
        OntologyInvoiceSpec spec = OntologyInvoiceSpec.For(commandType);
        int pageSize = OntologyPageSize(command);
        string sourceType = OntologyCommandText(command, "sourceType");
        string afterKey = OntologyCommandText(command, "afterKey");
        DateTime dateFrom = ParseDate(OntologyCommandText(command, "dateFrom")).Date;
        DateTime dateTo = ParseDate(OntologyCommandText(command, "dateTo")).Date;
        if (!spec.Invoicing)
        {
            return ReadOntologyArapInvoiceLines(spec, command, sourceType, afterKey, dateFrom, dateTo, pageSize);
        }

        Type reportType = TelroNexAssemblyLoader.RequireType(spec.TypeName);
        object commandEntity = CreateInvoicingCommand(reportType);
        MethodInfo load = reportType.GetMethod("LoadAllMasterData", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(bool) }, null)
            ?? throw new MissingMethodException(reportType.FullName, "LoadAllMasterData(string,bool)");
        // Only these columns are requested; the second argument is passed as false.
        DataTable masters = Invoke(load, commandEntity, "DocKey,DocNo,DocDate," + spec.PartyColumn + ",Cancelled", false) as DataTable;
        RequireOntologyInvoiceMasterColumns(masters, spec);
        var filtered = new List<DataRow>();
        foreach (DataRow row in masters.Rows)
        {
            DateTime date;
            // Rows whose DocDate cannot be read as a date are dropped as well as those outside the
            // range.
            if (!TryOntologyDate(row["DocDate"], out date) || date.Date < dateFrom || date.Date > dateTo)
            {
                continue;
            }
            string requestedDocNo = OntologyCommandText(command, "docNo");
            // The document number must match the whole value, ignoring case.
            if (!string.IsNullOrWhiteSpace(requestedDocNo) && !string.Equals(Convert.ToString(row["DocNo"], CultureInfo.InvariantCulture), requestedDocNo, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            filtered.Add(row);
        }
        // Ordinal string order, not numeric order, so "100" sorts before "99"; the page cursor
        // below depends on this same order.
        filtered.Sort(delegate (DataRow left, DataRow right)
        {
            return string.CompareOrdinal(Convert.ToString(left["DocKey"], CultureInfo.InvariantCulture), Convert.ToString(right["DocKey"], CultureInfo.InvariantCulture));
        });
        // The master count before filtering is passed along so the result can show both the raw
        // and the eligible totals.
        return ReadOntologyInvoicingReportPage(spec, command, sourceType, afterKey, pageSize, masters.Rows.Count, filtered);
    }

    private IDictionary<string, object> ReadOntologyInvoicingReportPage(OntologyInvoiceSpec spec, IDictionary<string, object> command, string sourceType, string afterKey, int pageSize, int sdkMasterRows, IList<DataRow> masterRows)
    {
        var output = new List<object>();
        // afterKey is a key of the form name=value|..., and only its docKey part is used to skip
        // whole documents.
        string afterDocKey = OntologyKeyPart(afterKey, "docKey");
        bool seenAfter = string.IsNullOrEmpty(afterKey);
        int cursor = 0;
        if (!seenAfter && !string.IsNullOrEmpty(afterDocKey))
        {
            // Moves to the first master whose DocKey is not below the one in afterKey, so
            // documents that sort before it are never loaded from the report.
            while (cursor < masterRows.Count && string.CompareOrdinal(Convert.ToString(masterRows[cursor]["DocKey"], CultureInfo.InvariantCulture), afterDocKey) < 0)
            {
                cursor++;
            }
        }
        // Continues while output has at most pageSize rows, so one extra row can be collected; for
        // example, 600 eligible masters are read as batches of 250, 250 and 100 until that extra
        // row appears.
        for (int offset = cursor; offset < masterRows.Count && output.Count <= pageSize; offset += 250)
        {
            int batchSize = Math.Min(250, masterRows.Count - offset);
            long[] docKeys = new long[batchSize];
            for (int index = 0; index < batchSize; index++)
            {
                docKeys[index] = Convert.ToInt64(masterRows[offset + index]["DocKey"], CultureInfo.InvariantCulture);
            }
            foreach (IDictionary<string, object> row in LoadOntologyInvoicingReportRows(spec, sourceType, command, docKeys))
            {
                string baseKey = OntologyBaseKey(sourceType, row);
                // Rows up to and including the one whose base key equals afterKey are skipped; the
                // next row starts the page.
                if (!seenAfter)
                {
                    if (string.Equals(baseKey, afterKey, StringComparison.Ordinal))
                    {
                        seenAfter = true;
                    }
                    continue;
                }
                output.Add(row);
                if (output.Count > pageSize)
                {
                    break;
                }
            }
        }
        // A non-empty afterKey that never matched throws, rather than returning an empty page.
        if (!seenAfter)
        {
            throw new ArgumentException("afterKey was not found in the SDK invoice source: " + afterKey);
        }
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "rows", output.ToArray() },
            { "ontologyPageApplied", true },
            { "ontologyHasMore", output.Count > pageSize },
            { "sdkMasterRows", sdkMasterRows },
            { "sdkEligibleMasterRows", masterRows.Count },
            { "source", spec.SourceMethod }
        };
    }

    /// <summary>
    /// Each call creates a new report object for the session and reads only the given document
    /// keys.
    /// </summary>
    private List<IDictionary<string, object>> LoadOntologyInvoicingReportRows(OntologyInvoiceSpec spec, string sourceType, IDictionary<string, object> command, long[] docKeys)
    {
        Type reportType = TelroNexAssemblyLoader.RequireType(spec.ReportTypeName);
        MethodInfo create = reportType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { session.GetType() }, null)
            ?? throw new MissingMethodException(reportType.FullName, "Create(UserSession)");
        object data = Invoke(create, null, session);
        MethodInfo read = null;
        // The two-argument GetReportDataSource taking long[] is chosen by shape, because its
        // second parameter type is known only at run time.
        foreach (MethodInfo method in reportType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (method.Name == "GetReportDataSource" && parameters.Length == 2 && parameters[0].ParameterType == typeof(long[]))
            {
                read = method;
                break;
            }
        }
        if (read == null)
        {
            throw new MissingMethodException(reportType.FullName, "GetReportDataSource(long[],criteria)");
        }
        // The criteria object is built with its parameterless constructor and left with its
        // default values.
        object criteria = Activator.CreateInstance(read.GetParameters()[1].ParameterType);
        DataSet dataSet = Invoke(read, data, docKeys, criteria) as DataSet;
        if (dataSet == null)
        {
            throw new InvalidOperationException(spec.ReportTypeName + " returned no SDK report DataSet.");
        }
        DataTable masterRows = FindOntologyReportTable(dataSet, true);
        DataTable detailRows = FindOntologyReportTable(dataSet, false);
        if (masterRows == null || detailRows == null)
        {
            throw new InvalidOperationException(spec.ReportTypeName + " omitted SDK master/detail report tables.");
        }
        // Masters are keyed by DocKey text; if two rows share a key, the later one wins.
        var masters = new Dictionary<string, DataRow>(StringComparer.Ordinal);
        foreach (DataRow master in masterRows.Rows)
        {
            masters[Convert.ToString(master["DocKey"], CultureInfo.InvariantCulture)] = master;
        }
        var rows = new List<IDictionary<string, object>>();
        foreach (DataRow detail in detailRows.Rows)
        {
            string docKey = Convert.ToString(detail["DocKey"], CultureInfo.InvariantCulture);
            DataRow master;
            // Detail lines whose DocKey has no master in the DataSet are dropped.
            if (!masters.TryGetValue(docKey, out master))
            {
                continue;
            }
            var combined = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in detailRows.Columns)
            {
                // Detail values win. DBNull becomes an empty string, and the dictionary ignores
                // case when matching names.
                combined[column.ColumnName] = detail[column] == DBNull.Value ? "" : detail[column];
            }
            foreach (DataColumn column in masterRows.Columns)
            {
                // A master column fills in only where the detail lacks that name or holds blank
                // text.
                if (!combined.ContainsKey(column.ColumnName) || string.IsNullOrWhiteSpace(Convert.ToString(combined[column.ColumnName], CultureInfo.InvariantCulture)))
                {
                    combined[column.ColumnName] = master[column] == DBNull.Value ? "" : master[column];
                }
            }
            combined["Module"] = spec.Module;
            combined["Document"] = spec.Document;
            combined["MasterTable"] = spec.MasterTable;
            combined["DetailTable"] = spec.DetailTable;
            if (OntologyInvoiceTargetMatches(sourceType, command, combined))
            {
                rows.Add(combined);
            }
        }
        // Sorted by the same base key that afterKey is compared against, so the order within each
        // batch matches the paging order.
        rows.Sort(delegate (IDictionary<string, object> left, IDictionary<string, object> right)
        {
            return string.CompareOrdinal(OntologyBaseKey(sourceType, left), OntologyBaseKey(sourceType, right));
        });
        return rows;
    }

    /// <summary>
    /// The master table has DocKey, DocNo and DocDate but no DtlKey. Any table with DocKey and
    /// DtlKey counts as detail, and the first matching table in DataSet order is taken.
    /// </summary>
    private static DataTable FindOntologyReportTable(DataSet dataSet, bool master)
    {
        foreach (DataTable table in dataSet.Tables)
        {
            bool hasMaster = table.Columns.Contains("DocKey") && table.Columns.Contains("DocNo") && table.Columns.Contains("DocDate");
            bool hasDetail = table.Columns.Contains("DocKey") && table.Columns.Contains("DtlKey");
            if (master ? (hasMaster && !hasDetail) : hasDetail)
            {
                return table;
            }
        }
        return null;
    }

    private IDictionary<string, object> ReadOntologyArapInvoiceLines(OntologyInvoiceSpec spec, IDictionary<string, object> command, string sourceType, string afterKey, DateTime dateFrom, DateTime dateTo, int pageSize)
    {
        object access = CreateDataAccess(spec.TypeName);
        // Every "Data" in the load method name is replaced, so for example "LoadData" becomes
        // "LoadMasterDetailData".
        string methodName = spec.LoadMethod.Replace("Data", "MasterDetailData");
        MethodInfo load = access.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string[]), typeof(string), typeof(string), TelroNexAssemblyLoader.RequireType("TelroNex.SearchFilter.SearchCriteria") }, null)
            ?? throw new MissingMethodException(access.GetType().FullName, methodName + "(string[],string,string,SearchCriteria)");
        // Each result row is one detail line carrying its header fields; the header description is
        // aliased to HeaderDescription so it does not clash with the line's Description.
        var selectedColumns = new List<string>
        {
            "M.DocKey AS DocKey",
            "M.DocNo AS DocNo",
            "M.DocDate AS DocDate",
            "M." + spec.PartyColumn + " AS " + spec.PartyColumn,
            "M.Cancelled AS Cancelled",
            "M.Description AS HeaderDescription",
            "M.CurrencyCode AS CurrencyCode",
            "D.DtlKey AS DtlKey",
            "D.Seq",
            "D.AccNo AS AccNo",
            "D.Description AS Description",
            "D.ProjNo AS ProjNo",
            "D.DeptNo AS DeptNo",
            "D.TaxCode AS TaxCode",
            "D.TaxRate AS TaxRate",
            "D.Tax AS Tax",
            "D.Amount AS Amount",
            "D.NetAmount AS NetAmount",
            "D.SubTotal AS SubTotal"
        };
        // Only AP documents also select the supplier invoice number.
        if (spec.Module == "AP")
        {
            selectedColumns.Add("M.SupplierInvoiceNo AS SupplierInvoiceNo");
        }
        // "M" and "D" are the master and detail aliases used in the column list above. No search
        // criteria are passed, so every row is loaded and filtered below.
        DataTable raw = Invoke(load, access, selectedColumns.ToArray(), "M", "D", null) as DataTable;
        if (raw == null)
        {
            throw new InvalidOperationException(spec.SourceMethod + " returned no SDK master-detail table.");
        }
        var filtered = new List<IDictionary<string, object>>();
        // Unlike the invoicing path, this reads the document number once, before the loop.
        string requestedDocNo = OntologyCommandText(command, "docNo");
        foreach (DataRow row in raw.Rows)
        {
            DateTime date;
            if (!TryOntologyDate(row["DocDate"], out date) || date.Date < dateFrom || date.Date > dateTo)
            {
                continue;
            }
            if (!string.IsNullOrWhiteSpace(requestedDocNo) && !string.Equals(Convert.ToString(row["DocNo"], CultureInfo.InvariantCulture), requestedDocNo, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var mapped = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in raw.Columns)
            {
                // DBNull becomes an empty string, so later key building and filtering see text
                // rather than DBNull.
                mapped[column.ColumnName] = row[column] == DBNull.Value ? "" : row[column];
            }
            mapped["Module"] = spec.Module;
            mapped["Document"] = spec.Document;
            mapped["MasterTable"] = spec.MasterTable;
            mapped["DetailTable"] = spec.DetailTable;
            if (OntologyInvoiceTargetMatches(sourceType, command, mapped))
            {
                filtered.Add(mapped);
            }
        }
        filtered.Sort(delegate (IDictionary<string, object> left, IDictionary<string, object> right)
        {
            return string.CompareOrdinal(OntologyBaseKey(sourceType, left), OntologyBaseKey(sourceType, right));
        });

        var output = new List<object>();
        // The same cursor rule as the invoicing page applies, but all filtered rows are already in
        // memory, so no batching is needed.
        bool seenAfter = string.IsNullOrEmpty(afterKey);
        foreach (IDictionary<string, object> row in filtered)
        {
            string baseKey = OntologyBaseKey(sourceType, row);
            if (!seenAfter)
            {
                if (string.Equals(baseKey, afterKey, StringComparison.Ordinal))
                {
                    seenAfter = true;
                }
                continue;
            }
            output.Add(row);
            if (output.Count > pageSize)
            {
                break;
            }
        }
        if (!seenAfter)
        {
            throw new ArgumentException("afterKey was not found in the SDK invoice source: " + afterKey);
        }
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "rows", output.ToArray() },
            { "ontologyPageApplied", true },
            { "ontologyHasMore", output.Count > pageSize },
            { "sdkMasterDetailRows", raw.Rows.Count },
            { "source", spec.SourceMethod }
        };
    }

    /// <summary>
    /// Only the three key columns are checked; the party and Cancelled columns are not.
    /// </summary>
    private static void RequireOntologyInvoiceMasterColumns(DataTable masters, OntologyInvoiceSpec spec)
    {
        if (masters == null)
        {
            throw new InvalidOperationException(spec.SourceMethod + " returned no SDK master table.");
        }
        foreach (string column in new[] { "DocKey", "DocNo", "DocDate" })
        {
            if (!masters.Columns.Contains(column))
            {
                throw new InvalidOperationException(spec.SourceMethod + " omitted required SDK master column " + column + ".");
            }
        }
    }

    /// <summary>
    /// When refreshScope is anything other than "targeted", compared without case, every row
    /// passes.
    /// </summary>
    private static bool OntologyInvoiceTargetMatches(string sourceType, IDictionary<string, object> command, IDictionary<string, object> row)
    {
        if (!string.Equals(OntologyCommandText(command, "refreshScope"), "targeted", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The row is normalized alone and then passed through the target-scope filter, so it is
        // kept only if that filter keeps it.
        List<IDictionary<string, object>> one = NormalizeOntologyRows(sourceType, new[] { row });
        return FilterOntologyTargetScope(sourceType, command, one).Count == 1;
    }

    /// <summary>
    /// For "docKey=42|dtlKey=7" and name "docKey", the result is "42"; a missing part gives an
    /// empty string.
    /// </summary>
    private static string OntologyKeyPart(string key, string name)
    {
        foreach (string raw in (key ?? "").Split('|'))
        {
            string prefix = name + "=";
            if (raw.StartsWith(prefix, StringComparison.Ordinal))
            {
                // %25 is replaced last, so "%2523" becomes "%23" and not "#".
                return raw.Substring(prefix.Length).Replace("%23", "#").Replace("%7C", "|").Replace("%25", "%");
            }
        }
        return "";
    }

    /// <summary>
    /// Looks under rows, data and details in that order, then under any other key in ordinal order;
    /// when nothing qualifies, an empty list is returned.
    /// </summary>
    private static List<IDictionary<string, object>> ExtractOntologyRows(IDictionary<string, object> result)
    {
        object value;
        if (result.TryGetValue("rows", out value) && IsOntologyRowCollection(value))
        {
            return OntologyRows(value);
        }
        if (result.TryGetValue("data", out value) && IsOntologyRowCollection(value))
        {
            return OntologyRows(value);
        }
        if (result.TryGetValue("details", out value) && IsOntologyRowCollection(value))
        {
            return OntologyRows(value);
        }
        var keys = new List<string>(result.Keys);
        keys.Sort(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            value = result[key];
            if (IsOntologyRowCollection(value))
            {
                return OntologyRows(value);
            }
        }
        return new List<IDictionary<string, object>>();
    }

    private static bool IsOntologyRowCollection(object value)
    {
        // Strings and dictionaries are enumerable too, but they are excluded so that text or a
        // single record is not taken for a list of rows.
        return value != null && !(value is string) && !(value is IDictionary) && value is IEnumerable;
    }

    /// <summary>
    /// Elements that are not string-keyed dictionaries are silently dropped.
    /// </summary>
    private static List<IDictionary<string, object>> OntologyRows(object value)
    {
        var rows = new List<IDictionary<string, object>>();
        foreach (object row in (IEnumerable)value)
        {
            IDictionary<string, object> dictionary = row as IDictionary<string, object>;
            if (dictionary != null)
            {
                rows.Add(dictionary);
            }
        }
        return rows;
    }
}
