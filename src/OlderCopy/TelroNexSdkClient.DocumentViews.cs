/*
 * Reads invoicing and stock documents from an SDK loaded at run time, entirely through reflection,
 * and flattens them into string-keyed dictionaries with an "ok" flag, header values, line items
 * and table counts. Command objects come from a static Create method fed the shared session and
 * dbSetting fields. Document reads, detail edits and deletes are found by method name and
 * parameter types, and a missing method raises MissingMethodException. Journal entries are built
 * either from a validated, balanced "lines" array or from one debit and one credit account. The
 * other helpers set properties by name and prepare search-criteria SQL commands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// The command and docNo are obtained before the try, so a missing type, a missing Create
    /// method or a missing docNo goes straight to the caller. Only failures while viewing or
    /// reading the document are caught. Any such exception, including the not-found one thrown
    /// below, is replaced by a master-data lookup whose result carries the original message as
    /// viewWarning.
    /// </summary>
    private IDictionary<string, object> ViewInvoicingDocument(string name, string commandTypeName, IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object sdkCommand = CreateInvoicingCommand(commandType);
        string docNo = Required(command, "docNo");
        try
        {
            // A null result is turned into an exception so that it also reaches the master-data
            // fallback in the catch below.
            object document = ViewDocument(commandType, sdkCommand, docNo);
            if (document == null)
            {
                throw new InvalidOperationException("TelroNex document was not found: " + docNo);
            }

            // When no detail table is found, detailRows reports 0.
            DataTable details = FindDetailTable(document);
            // viewMode "document" marks this full read. The "masterDataFallback" shape lacks
            // taxEntityID and cancelled and always has an empty lines array.
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                { "ok", true },
                { "name", name },
                { "viewMode", "document" },
                { "docNo", GetPropertyText(document, "DocNo") },
                { "docKey", GetPropertyText(document, "DocKey") },
                { "docDate", GetPropertyText(document, "DocDate") },
                { "debtorCode", GetPropertyText(document, "DebtorCode") },
                { "creditorCode", GetPropertyText(document, "CreditorCode") },
                { "taxEntityID", GetPropertyText(document, "TaxEntityID") },
                { "description", GetPropertyText(document, "Description") },
                { "ref", GetPropertyText(document, "Ref") },
                { "cancelled", GetPropertyText(document, "Cancelled") },
                { "finalTotal", GetPropertyText(document, "FinalTotal") },
                { "netTotal", GetPropertyText(document, "NetTotal") },
                { "total", GetPropertyText(document, "Total") },
                { "detailRows", details == null ? 0 : details.Rows.Count }
            };
            AddFirstLineFields(result, details);
            AddLineItems(result, details);
            // The UDF table name is derived from the document name, and the original command is
            // passed along with the document.
            AddIncludedUdfValues(result, document, InvoicingDocumentUdfTableName(name), command);
            AddDataTableCounts(result, document);
            return result;
        }
        catch (Exception ex)
        {
            // The fallback reuses the sdkCommand created before the failure rather than building a
            // new one.
            IDictionary<string, object> fallback = LoadInvoicingMasterDataFallback(name, commandType, sdkCommand, docNo);
            fallback["viewWarning"] = ex.Message;
            return fallback;
        }
    }

    /// <summary>
    /// Loads the whole master table with LoadAllMasterData("*", false) and scans it row by row for
    /// a DocNo equal to docNo, ignoring case; the first match wins. Columns the table lacks come
    /// back as empty strings through TableValue. Throws when the method is missing, when the call
    /// returns anything but a DataTable, or when no row matches, which includes an empty table.
    /// </summary>
    private IDictionary<string, object> LoadInvoicingMasterDataFallback(string name, Type commandType, object sdkCommand, string docNo)
    {
        MethodInfo loadAll = commandType.GetMethod("LoadAllMasterData", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool) }, null);
        if (loadAll == null) throw new MissingMethodException(commandType.FullName, "LoadAllMasterData(string,bool)");
        object masterObject = Invoke(loadAll, sdkCommand, new object[] { "*", false });
        DataTable master = masterObject as DataTable;
        if (master == null)
        {
            throw new InvalidOperationException("TelroNex did not return master data for " + name + ".");
        }

        foreach (DataRow row in master.Rows)
        {
            // Without a DocNo column no row can match, so the loop ends in the not-found
            // exception.
            if (!master.Columns.Contains("DocNo"))
            {
                continue;
            }
            // Convert.ToString turns a DBNull cell into an empty string, so such rows compare as
            // empty text.
            if (!string.Equals(Convert.ToString(row["DocNo"]), docNo, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The row's own DocNo is returned, so its letter case can differ from the requested
            // docNo.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "name", name },
                { "viewMode", "masterDataFallback" },
                { "docNo", Convert.ToString(row["DocNo"]) },
                { "docKey", TableValue(row, master, "DocKey") },
                { "docDate", TableValue(row, master, "DocDate") },
                { "debtorCode", TableValue(row, master, "DebtorCode") },
                { "creditorCode", TableValue(row, master, "CreditorCode") },
                { "description", TableValue(row, master, "Description") },
                { "ref", TableValue(row, master, "Ref") },
                { "finalTotal", TableValue(row, master, "FinalTotal") },
                { "netTotal", TableValue(row, master, "NetTotal") },
                { "total", TableValue(row, master, "Total") },
                { "detailRows", 0 },
                { "lines", new object[0] }
            };
        }

        throw new InvalidOperationException("TelroNex document was not found in master data: " + docNo);
    }

    /// <summary>
    /// Unlike the invoicing view, this has no fallback: a missing document or any failure goes to
    /// the caller. The header fields come from StockDocumentResult with saved set to true.
    /// </summary>
    private IDictionary<string, object> ViewStockDocument(string name, string commandTypeName, IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object sdkCommand = CreateTelroNexCommand(commandType);
        string docNo = Required(command, "docNo");
        object document = ViewDocument(commandType, sdkCommand, docNo);
        if (document == null)
        {
            throw new InvalidOperationException("TelroNex stock document was not found: " + docNo);
        }

        DataTable details = FindDetailTable(document);
        IDictionary<string, object> result = StockDocumentResult(name, document, true);
        AddFirstLineFields(result, details);
        AddLineItems(result, details);
        AddDataTableCounts(result, document);
        return result;
    }

    /// <summary>
    /// Returns an empty string when the column is absent. A DBNull cell also becomes empty through
    /// Convert.ToString.
    /// </summary>
    private static string TableValue(DataRow row, DataTable table, string columnName)
    {
        return table.Columns.Contains(columnName) ? Convert.ToString(row[columnName]) : "";
    }

    /// <summary>
    /// Tries the column names in order and returns the first non-empty value. For {"A","B"}, where
    /// A is missing and B holds "5", the result is "5". Returns empty when nothing matches or the
    /// array is empty.
    /// </summary>
    private static string FirstTableValue(DataRow row, DataTable table, string[] columnNames)
    {
        foreach (string columnName in columnNames)
        {
            string value = TableValue(row, table, columnName);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        return "";
    }

    /// <summary>
    /// True only when the key exists and its value, as text, is not null, empty or whitespace, so a
    /// value of "  " counts as absent.
    /// </summary>
    private static bool Has(IDictionary<string, object> command, string key)
    {
        object value;
        return command.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(Convert.ToString(value));
    }

    /// <summary>
    /// saved is copied into the result as given. detailCount is the document's own property, while
    /// detailRows counts the rows of the table found by FindDetailTable, so the two are separate
    /// figures.
    /// </summary>
    private static IDictionary<string, object> StockDocumentResult(string name, object document, bool saved)
    {
        DataTable details = FindDetailTable(document);
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "saved", saved },
            { "docNo", GetPropertyText(document, "DocNo") },
            { "docKey", GetPropertyText(document, "DocKey") },
            { "docDate", GetPropertyText(document, "DocDate") },
            { "description", GetPropertyText(document, "Description") },
            { "refDocNo", GetPropertyText(document, "RefDocNo") },
            { "itemCode", GetPropertyText(document, "ItemCode") },
            { "location", GetPropertyText(document, "Location") },
            { "qty", GetPropertyText(document, "Qty") },
            { "total", GetPropertyText(document, "Total") },
            { "detailCount", GetPropertyText(document, "DetailCount") },
            { "detailRows", details == null ? 0 : details.Rows.Count }
        };
        AddFirstLineFields(result, details);
        AddLineItems(result, details);
        return result;
    }

    /// <summary>
    /// Looks up a public static Create whose parameters exactly match the run-time types of the
    /// session and dbSetting fields, then calls it with those two objects. Both fields must be
    /// non-null, because GetType is called on each of them.
    /// </summary>
    private object CreateInvoicingCommand(Type commandType)
    {
        MethodInfo create = commandType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new[] { session.GetType(), dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession,DBSetting)");
        return Invoke(create, null, new[] { session, dbSetting });
    }

    /// <summary>
    /// Performs the same Create(session, dbSetting) lookup and call as CreateInvoicingCommand.
    /// </summary>
    private object CreateTelroNexCommand(Type commandType)
    {
        MethodInfo create = commandType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new[] { session.GetType(), dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession,DBSetting)");
        return Invoke(create, null, new[] { session, dbSetting });
    }

    /// <summary>
    /// Runs sql through dbSetting's GetDataTable(string, bool, object[]) with false and an empty
    /// argument array. The `as` cast yields null if the call returns anything other than a
    /// DataTable.
    /// </summary>
    private DataTable QueryDataTable(string sql)
    {
        MethodInfo getDataTable = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (getDataTable == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        return Invoke(getDataTable, dbSetting, new object[] { sql, false, new object[0] }) as DataTable;
    }

    /// <summary>
    /// With a "lines" array, each line becomes one detail after these checks: at least two lines,
    /// no negative amounts, exactly one non-zero side per line, and equal totals at the end.
    /// Details are added as each line passes, so a later failure throws after earlier details were
    /// already added to journal. Example: debit 100 against credits 60 and 40 balances at 100 each,
    /// while debit 100 against credit 90 throws the not-balanced error.
    /// </summary>
    private void AddJournalEntryDetails(object journal, IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = JournalLineObjects(command);
        if (lines != null)
        {
            if (lines.Count < 2)
            {
                throw new InvalidOperationException("Journal entry lines must contain at least two lines.");
            }

            decimal totalDebit = new decimal(0);
            decimal totalCredit = new decimal(0);
            for (int i = 0; i < lines.Count; i++)
            {
                IDictionary<string, object> line = lines[i];
                // accNo is required and is read from accNo or accountNo. Debit and credit each
                // accept three key spellings and become 0 when absent or blank.
                string accNo = LineRequired(line, "accNo", "accountNo");
                decimal debit = LineDecimal(line, "debit", "dr", "debitAmount");
                decimal credit = LineDecimal(line, "credit", "cr", "creditAmount");
                // Checks run in this order, so debit -5 with credit 5 reports the negative error,
                // not the both-sides one. Line numbers in the messages are 1-based.
                if (debit < new decimal(0) || credit < new decimal(0))
                {
                    throw new InvalidOperationException("Journal entry line " + (i + 1).ToString(CultureInfo.InvariantCulture) + " cannot use negative debit or credit.");
                }
                if (debit != new decimal(0) && credit != new decimal(0))
                {
                    throw new InvalidOperationException("Journal entry line " + (i + 1).ToString(CultureInfo.InvariantCulture) + " cannot have both debit and credit.");
                }
                if (debit == new decimal(0) && credit == new decimal(0))
                {
                    throw new InvalidOperationException("Journal entry line " + (i + 1).ToString(CultureInfo.InvariantCulture) + " must have debit or credit.");
                }

                totalDebit += debit;
                totalCredit += credit;
                // The description comes from description or lineDescription and is empty when
                // neither is present.
                AddJournalEntryDetail(journal, accNo, LineOptional(line, "", "description", "lineDescription"), debit, credit, line);
            }

            if (totalDebit != totalCredit)
            {
                throw new InvalidOperationException("Journal entry is not balanced. Total debit " + totalDebit.ToString(CultureInfo.InvariantCulture) + " does not equal total credit " + totalCredit.ToString(CultureInfo.InvariantCulture) + ".");
            }
            return;
        }

        // Without lines, a single amount (Optional's fallback here is "1") is debited to
        // debitAccNo and credited to creditAccNo. Because both sides use the same amount, the pair
        // balances.
        decimal amount = ParseDecimal(Optional(command, "amount", "1"));
        AddJournalEntryDetail(journal, Required(command, "debitAccNo"), Optional(command, "lineDescription", ""), amount, new decimal(0), null);
        AddJournalEntryDetail(journal, Required(command, "creditAccNo"), Optional(command, "lineDescription", ""), new decimal(0), amount, null);
    }

    /// <summary>
    /// Creates a detail through the journal's parameterless AddDetail and sets AccNo, which throws
    /// if that property is missing. Description, DR and CR are set only when non-empty or non-zero,
    /// so otherwise the detail keeps its own values. Project, department, tax and native fields are
    /// applied only for array lines, which pass a non-null line. EndEdit is invoked last, after
    /// every field write.
    /// </summary>
    private void AddJournalEntryDetail(object journal, string accNo, string description, decimal dr, decimal cr, IDictionary<string, object> line)
    {
        MethodInfo addDetail = journal.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(journal.GetType().FullName, "AddDetail()");
        object detail = Invoke(addDetail, journal, null);
        SetProperty(detail, "AccNo", accNo);
        if (!string.IsNullOrEmpty(description))
        {
            SetProperty(detail, "Description", description);
        }
        if (dr != new decimal(0))
        {
            SetProperty(detail, "DR", dr);
        }
        if (cr != new decimal(0))
        {
            SetProperty(detail, "CR", cr);
        }
        if (line != null)
        {
            SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo");
            SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo");
            SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode");
            SetPropertyIfLineValueIfExists(detail, "TaxableAmt", line, "taxableAmt", "taxableAmount");
            ApplyNativeDetailFields(detail, line);
        }
        InvokeNoArg(detail, "EndEdit");
    }

    /// <summary>
    /// Returns null when "lines" is missing or null; that null selects the two-account path in
    /// AddJournalEntryDetails. A string is rejected before the IEnumerable test, because a string
    /// is itself enumerable as characters. Every element must be an IDictionary&lt;string,
    /// object&gt;. An empty array yields an empty list, which the caller then rejects for having
    /// fewer than two lines.
    /// </summary>
    private static List<IDictionary<string, object>> JournalLineObjects(IDictionary<string, object> command)
    {
        object linesObject;
        if (!command.TryGetValue("lines", out linesObject) || linesObject == null)
        {
            return null;
        }
        if (linesObject is string)
        {
            throw new FormatException("Journal entry lines must be an array.");
        }

        IEnumerable lines = linesObject as IEnumerable;
        if (lines == null)
        {
            throw new FormatException("Journal entry lines must be an array.");
        }

        List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
        foreach (object value in lines)
        {
            IDictionary<string, object> line = value as IDictionary<string, object>;
            if (line == null)
            {
                throw new FormatException("Each journal entry line must be an object.");
            }
            result.Add(line);
        }
        return result;
    }

    /// <summary>
    /// Throws when every listed key is absent, null or whitespace-only text. The message names only
    /// the first key.
    /// </summary>
    private static string LineRequired(IDictionary<string, object> line, params string[] names)
    {
        string value = LineOptional(line, "", names);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("Missing journal entry line value: " + names[0]);
        }
        return value;
    }

    /// <summary>
    /// Returns the first key whose value is non-null, converted with the invariant culture, even if
    /// that text is empty; later keys are not tried then. Example: {debit: "", dr: 5} with
    /// ("debit","dr") gives "", so LineDecimal reads 0.
    /// </summary>
    private static string LineOptional(IDictionary<string, object> line, string fallback, params string[] names)
    {
        foreach (string name in names)
        {
            object value;
            if (line.TryGetValue(name, out value) && value != null)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
        return fallback;
    }

    /// <summary>
    /// Blank text becomes 0. Any other text goes to ParseDecimal, which decides what happens to
    /// unparseable input.
    /// </summary>
    private static decimal LineDecimal(IDictionary<string, object> line, params string[] names)
    {
        string text = LineOptional(line, "", names);
        return string.IsNullOrWhiteSpace(text) ? new decimal(0) : ParseDecimal(text);
    }

    /// <summary>
    /// Unlike LineOptional, this skips keys whose text is blank and keeps looking, so {debit: "",
    /// dr: 5} counts as present.
    /// </summary>
    private static bool HasLine(IDictionary<string, object> line, params string[] names)
    {
        foreach (string name in names)
        {
            object value;
            if (line.TryGetValue(name, out value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A dtlKey that parses as a long is tried first through GetDetailByDtlKey(long), then through
    /// EditDetail(long). If neither method exists, or the key is absent or does not parse, a
    /// 1-based line number is passed as a 0-based index to EditDetail(int). Returns whatever the
    /// SDK method returns.
    /// </summary>
    private object EditGenericDetail(object document, IDictionary<string, object> line, string detailName)
    {
        string dtlKeyText = LineOptional(line, "", "dtlKey", "DtlKey", "detailKey");
        long dtlKey;
        if (long.TryParse(dtlKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out dtlKey))
        {
            MethodInfo byKey = document.GetType().GetMethod("GetDetailByDtlKey", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (byKey != null)
            {
                return Invoke(byKey, document, new object[] { dtlKey });
            }
            MethodInfo editByKey = document.GetType().GetMethod("EditDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (editByKey != null)
            {
                return Invoke(editByKey, document, new object[] { dtlKey });
            }
        }

        // The line number is truncated to int and clamped to at least 1, so a missing, zero or
        // negative lineNo edits index 0. lineNo 3.9 gives 3 and index 2. Values beyond the int
        // range throw OverflowException from the cast.
        int lineNo = Math.Max(1, (int)LineDecimal(line, "lineNo", "line", "rowNo", "index"));
        MethodInfo editByLine = document.GetType().GetMethod("EditDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
        if (editByLine == null) throw new MissingMethodException(document.GetType().FullName, "EditDetail(int) for " + detailName);
        return Invoke(editByLine, document, new object[] { lineNo - 1 });
    }

    /// <summary>
    /// Orders lines for DeleteGenericDetail from the highest line number down, so deleting one line
    /// does not shift the lines still to come. A line without a number counts as 0.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> InDeleteOrder(IEnumerable<IDictionary<string, object>> lines)
    {
        // OrderByDescending is stable, so lines with equal numbers keep their input order. The
        // sequence is lazy and reads each number only when enumerated.
        return lines.OrderByDescending(line => LineDecimal(line, "lineNo", "line", "rowNo", "index"));
    }

    /// <summary>
    /// Deletes through DeleteDetail(long) when dtlKey parses and that overload exists. Otherwise it
    /// uses DeleteDetail(int) with the same clamped 1-based to 0-based conversion as
    /// EditGenericDetail.
    /// </summary>
    private void DeleteGenericDetail(object document, IDictionary<string, object> line, string detailName)
    {
        string dtlKeyText = LineOptional(line, "", "dtlKey", "DtlKey", "detailKey");
        long dtlKey;
        if (long.TryParse(dtlKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out dtlKey))
        {
            MethodInfo deleteByKey = document.GetType().GetMethod("DeleteDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (deleteByKey != null)
            {
                Invoke(deleteByKey, document, new object[] { dtlKey });
                return;
            }
        }

        int lineNo = Math.Max(1, (int)LineDecimal(line, "lineNo", "line", "rowNo", "index"));
        MethodInfo deleteByLine = document.GetType().GetMethod("DeleteDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
        if (deleteByLine == null) throw new MissingMethodException(document.GetType().FullName, "DeleteDetail(int) for " + detailName);
        Invoke(deleteByLine, document, new object[] { lineNo - 1 });
    }

    /// <summary>
    /// Calls only the first name, in order, that resolves to a public parameterless instance
    /// method. If none does, the exception lists every name; ("Save", "Update") reads "Save() or
    /// Update()".
    /// </summary>
    private void InvokeAnyNoArg(object target, params string[] methodNames)
    {
        foreach (string methodName in methodNames)
        {
            MethodInfo method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (method != null)
            {
                Invoke(method, target, null);
                return;
            }
        }
        throw new MissingMethodException(target.GetType().FullName, string.Join("() or ", methodNames) + "()");
    }

    /// <summary>
    /// Packs a detail patch summary: the mode, whether a change was requested, and how many details
    /// changed.
    /// </summary>
    private static IDictionary<string, object> DetailPatchResult(string mode, bool requested, int changed)
    {
        return new Dictionary<string, object>
        {
            { "mode", mode },
            { "requested", requested },
            { "changed", changed }
        };
    }

    /// <summary>
    /// Does nothing when the line text is empty or the property is missing or read-only. Otherwise
    /// the text is converted by ConvertForProperty to the property's type. Whitespace-only text is
    /// not empty and is passed on.
    /// </summary>
    private static void SetPropertyIfLineValueIfExists(object target, string propertyName, IDictionary<string, object> line, params string[] commandNames)
    {
        string text = LineOptional(line, "", commandNames);
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property != null && property.CanWrite)
        {
            property.SetValue(target, ConvertForProperty(property.PropertyType, text), null);
        }
    }

    /// <summary>
    /// Needs a public constructor that takes dbSetting's run-time type. Each default after that is
    /// set only where the property exists, is writable and accepts the value's type. FromDate
    /// defaults to today's local date, and both active and inactive items are included.
    /// </summary>
    private object CreateCriteria(Type criteriaType)
    {
        ConstructorInfo ctor = criteriaType.GetConstructor(new[] { dbSetting.GetType() });
        if (ctor == null) throw new MissingMethodException(criteriaType.FullName, ".ctor(DBSetting)");
        object criteria = Invoke(ctor, new[] { dbSetting });
        SetPropertyIfExists(criteria, "DBSetting", dbSetting);
        SetPropertyIfExists(criteria, "FromDate", DateTime.Today);
        SetPropertyIfExists(criteria, "ActiveItem", true);
        SetPropertyIfExists(criteria, "InactiveItem", true);
        SetPropertyIfExists(criteria, "AdvancedOptions", false);
        SetPropertyIfExists(criteria, "IsShowCriteria", false);
        return criteria;
    }

    private static void PrepareSearchCriteriaCommand(object criteria, SqlCommand command)
    {
        if (criteria == null || command == null)
        {
            return;
        }

        MethodInfo buildWithParameters = criteria.GetType().GetMethod("BuildSQL", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(List<SqlParameter>) }, null);
        if (buildWithParameters != null)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            string sql = Convert.ToString(Invoke(buildWithParameters, criteria, new object[] { parameters }));
            if (!string.IsNullOrWhiteSpace(sql) && string.IsNullOrWhiteSpace(command.CommandText))
            {
                command.CommandText = sql;
            }
            foreach (SqlParameter parameter in parameters)
            {
                if (!command.Parameters.Contains(parameter.ParameterName))
                {
                    // Clone is reached through ICloneable, which SqlParameter implements
                    // explicitly.
                    command.Parameters.Add((SqlParameter)((ICloneable)parameter).Clone());
                }
            }
        }

        MethodInfo buildWithCommand = criteria.GetType().GetMethod("BuildSQL", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(IDbCommand) }, null);
        if (buildWithCommand == null)
        {
            EnsureCriteriaDateParameters(criteria, command);
            return;
        }

        string commandSql = Convert.ToString(Invoke(buildWithCommand, criteria, new object[] { command }));
        if (!string.IsNullOrWhiteSpace(commandSql) && string.IsNullOrWhiteSpace(command.CommandText))
        {
            command.CommandText = commandSql;
        }
        EnsureCriteriaDateParameters(criteria, command);
    }

    private static void EnsureCriteriaDateParameters(object criteria, SqlCommand command)
    {
        AddDateParameterIfMissing(criteria, command, "FromDate", "@FromDate");
        AddDateParameterIfMissing(criteria, command, "ToDate", "@ToDate");
    }

    /// <summary>
    /// Adds a DateTime parameter from the named criteria property only when the command has no
    /// parameter of that name and the property is readable and holds a DateTime. A null or
    /// non-DateTime value adds nothing, and a same-named parameter added by BuildSQL is left alone.
    /// </summary>
    private static void AddDateParameterIfMissing(object criteria, SqlCommand command, string propertyName, string parameterName)
    {
        if (criteria == null || command == null || command.Parameters.Contains(parameterName))
        {
            return;
        }

        PropertyInfo property = criteria.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property == null || !property.CanRead)
        {
            return;
        }

        object value = property.GetValue(criteria, null);
        if (value is DateTime)
        {
            command.Parameters.Add(parameterName, SqlDbType.DateTime).Value = (DateTime)value;
        }
    }

    /// <summary>
    /// Silently skips a missing or read-only property and any value the property's type cannot
    /// hold. No conversion is done, so the string "true" offered to a bool property is ignored,
    /// while null is passed through as is.
    /// </summary>
    private static void SetPropertyIfExists(object target, string name, object value)
    {
        PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property != null && property.CanWrite && (value == null || property.PropertyType.IsInstanceOfType(value)))
        {
            property.SetValue(target, value, null);
        }
    }

    /// <summary>
    /// Unlike the IfExists variant, this goes through SetProperty, so a missing or read-only
    /// property throws MissingMemberException once the command value is non-empty.
    /// </summary>
    private static void SetPropertyIfCommandValue(object target, string propertyName, IDictionary<string, object> command, string commandName)
    {
        string text = Optional(command, commandName, "");
        if (!string.IsNullOrEmpty(text))
        {
            SetProperty(target, propertyName, text);
        }
    }

    /// <summary>
    /// Follows the same skip rules as SetPropertyIfLineValueIfExists, but reads a single command
    /// key through Optional.
    /// </summary>
    private static void SetPropertyIfCommandValueIfExists(object target, string propertyName, IDictionary<string, object> command, string commandName)
    {
        string text = Optional(command, commandName, "");
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property != null && property.CanWrite)
        {
            property.SetValue(target, ConvertForProperty(property.PropertyType, text), null);
        }
    }

    /// <summary>
    /// Throws MissingMemberException when the property is absent or read-only. Otherwise the value
    /// is converted with ConvertForProperty before it is assigned.
    /// </summary>
    private static void SetProperty(object target, string name, object value)
    {
        PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property == null || !property.CanWrite)
        {
            throw new MissingMemberException(target.GetType().FullName, name);
        }
        property.SetValue(target, ConvertForProperty(property.PropertyType, value), null);
    }

    /// <summary>
    /// Normalizes the command's master fields with NativePayloadNormalizer, hands them to a new
    /// NativeFieldEngine and returns its write report.
    /// </summary>
    private static NativeFieldWriteReport ApplyNativeMasterFields(object target, IDictionary<string, object> command)
    {
        return new NativeFieldEngine().ApplyMaster(target, NativePayloadNormalizer.NativeMasterFields(command));
    }

    /// <summary>
    /// Merges up to five layers, in this order, into one case-insensitive dictionary: the line
    /// itself, its "fields" object, its "nativeFields" object, and that object's "Detail" and
    /// "Details" entries. A missing layer, or one that is not an IDictionary&lt;string, object&gt;,
    /// such as a "Details" list, reaches CopyNativeDetailFields as null through the as cast.
    /// </summary>
    private static NativeFieldWriteReport ApplyNativeDetailFields(object target, IDictionary<string, object> fields)
    {
        Dictionary<string, object> flattened = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        CopyNativeDetailFields(flattened, fields);
        object childObject;
        IDictionary<string, object> nestedFields = fields != null && fields.TryGetValue("fields", out childObject) ? childObject as IDictionary<string, object> : null;
        CopyNativeDetailFields(flattened, nestedFields);
        IDictionary<string, object> nativeFields = fields != null && fields.TryGetValue("nativeFields", out childObject) ? childObject as IDictionary<string, object> : null;
        CopyNativeDetailFields(flattened, nativeFields);
        IDictionary<string, object> detail = nativeFields != null && nativeFields.TryGetValue("Detail", out childObject) ? childObject as IDictionary<string, object> : null;
        CopyNativeDetailFields(flattened, detail);
        IDictionary<string, object> detailList = nativeFields != null && nativeFields.TryGetValue("Details", out childObject) ? childObject as IDictionary<string, object> : null;
        CopyNativeDetailFields(flattened, detailList);
        return new NativeFieldEngine().ApplyDetail(target, flattened);
    }
}
