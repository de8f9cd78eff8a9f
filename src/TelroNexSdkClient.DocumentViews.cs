/*
 * Reads TelroNex documents by reflection and turns them into string-keyed result dictionaries, and
 * holds the reflective helpers that create SDK commands, search criteria, journal lines and detail
 * edits. The view methods build an SDK command through its static Create(session, dbSetting) and
 * load one document by number. They then add header text, first-line fields, line items and
 * data-table counts to a single result, and the invoicing view falls back to scanning
 * LoadAllMasterData when any step throws. Journal helpers check the caller's lines and write each
 * one as an AddDetail/EndEdit pair. Detail edit and delete helpers prefer a detail key over a
 * one-based line number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Header values are read as text by property name, and detailRows is the row count of the
    /// detail table, or 0 when none is found. Any failure inside the try, including the not-found
    /// throw, goes to the master-data fallback, and the first message is kept under viewWarning.
    /// Failures while resolving the type, creating the command or reading docNo happen before the
    /// try and propagate unchanged.
    /// </summary>
    private IDictionary<string, object> ViewInvoicingDocument(string name, string commandTypeName, IDictionary<string, object> command) {
        var commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        var sdkCommand = CreateInvoicingCommand(commandType);
        var docNo = Required(command, "docNo");
        try {
            var document = ViewDocument(commandType, sdkCommand, docNo);
            // Throwing here instead of returning sends the not-found case through the catch below,
            // so a document that ViewDocument cannot load still gets a master-data lookup.
            if (document == null) {
                throw new InvalidOperationException("TelroNex document was not found: " + docNo);
            }
            // The table is found once and then shared by detailRows, the first-line fields and the
            // line items, so all three describe the same table. It may be null, and it is passed
            // on as null.
            var table = FindDetailTable(document);
            var result = new Dictionary<string, object>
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
                { "detailRows", table == null ? 0 : table.Rows.Count }
            };
            AddFirstLineFields(result, table);
            AddLineItems(result, table);
            AddIncludedUdfValues(result, document, InvoicingDocumentUdfTableName(name), command);
            AddDataTableCounts(result, document);
            return result;
        } catch (Exception error) {
            // The fallback reuses the same command object. If the fallback also throws, its
            // exception leaves this method and the first error's message is not reported.
            var result = LoadInvoicingMasterDataFallback(name, commandType, sdkCommand, docNo);
            result["viewWarning"] = error.Message;
            return result;
        }
    }

    /// <summary>
    /// LoadAllMasterData("*", false) is found by its exact (string, bool) signature, and every
    /// returned row is scanned. The first row whose DocNo equals docNo, ignoring case, becomes the
    /// result. Only header fields come back: detailRows is 0, lines is empty, and taxEntityID and
    /// cancelled are not present, unlike the document view. Columns the table lacks become empty
    /// strings through TableValue.
    /// </summary>
    private IDictionary<string, object> LoadInvoicingMasterDataFallback(string name, Type commandType, object sdkCommand, string docNo) {
        var loadMethod = commandType.GetMethod("LoadAllMasterData", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool) }, null);
        if (loadMethod == null) throw new MissingMethodException(commandType.FullName, "LoadAllMasterData(string,bool)");
        var table = Invoke(loadMethod, sdkCommand, new object[] { "*", false }) as DataTable;
        if (table == null) {
            throw new InvalidOperationException("TelroNex did not return master data for " + name + ".");
        }
        foreach (DataRow row in table.Rows) {
            // The column check runs for each row, so a table with no DocNo column matches nothing
            // and ends in the not-found throw. For example, docNo "inv-001" matches a row holding
            // "INV-001".
            if (table.Columns.Contains("DocNo") && string.Equals(Convert.ToString(row["DocNo"]), docNo, StringComparison.OrdinalIgnoreCase)) {
                return new Dictionary<string, object> {
                    { "ok", true },
                    { "name", name },
                    { "viewMode", "masterDataFallback" },
                    { "docNo", Convert.ToString(row["DocNo"]) },
                    { "docKey", TableValue(row, table, "DocKey") },
                    { "docDate", TableValue(row, table, "DocDate") },
                    { "debtorCode", TableValue(row, table, "DebtorCode") },
                    { "creditorCode", TableValue(row, table, "CreditorCode") },
                    { "description", TableValue(row, table, "Description") },
                    { "ref", TableValue(row, table, "Ref") },
                    { "finalTotal", TableValue(row, table, "FinalTotal") },
                    { "netTotal", TableValue(row, table, "NetTotal") },
                    { "total", TableValue(row, table, "Total") },
                    { "detailRows", 0 },
                    { "lines", new object[0] }
                };
            }
        }
        // Reached when the table has no rows or no row's DocNo matches.
        throw new InvalidOperationException("TelroNex document was not found in master data: " + docNo);
    }

    /// <summary>
    /// Unlike the invoicing view, there is no catch here, so a missing document or any reflection
    /// failure propagates to the caller. StockDocumentResult builds the header with saved set to
    /// true. No UDF values are added for stock documents.
    /// </summary>
    private IDictionary<string, object> ViewStockDocument(string name, string commandTypeName, IDictionary<string, object> command) {
        var commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        var sdkCommand = CreateTelroNexCommand(commandType);
        var docNo = Required(command, "docNo");
        var document = ViewDocument(commandType, sdkCommand, docNo);
        if (document == null) {
            throw new InvalidOperationException("TelroNex stock document was not found: " + docNo);
        }
        var detail = FindDetailTable(document);
        var result = StockDocumentResult(name, document, true);
        AddFirstLineFields(result, detail);
        AddLineItems(result, detail);
        AddDataTableCounts(result, document);
        return result;
    }

    /// <summary>
    /// An absent column gives "", so callers can ask for columns that some tables lack without
    /// checking first. A DBNull cell in a present column also gives "", because Convert.ToString
    /// returns an empty string for DBNull.
    /// </summary>
    private static string TableValue(DataRow row, DataTable table, string columnName) {
        return table.Columns.Contains(columnName) ? Convert.ToString(row[columnName]) : "";
    }

    /// <summary>
    /// Names are tried in the order given, and the first non-empty value wins. For example, with
    /// ("Qty", "Quantity"), a table without Qty and a Quantity cell of "5" gives "5". If every name
    /// is missing or empty, the result is "".
    /// </summary>
    private static string FirstTableValue(DataRow row, DataTable table, params string[] columnNames) {
        foreach (var columnName in columnNames) {
            var value = TableValue(row, table, columnName);
            if (!string.IsNullOrEmpty(value)) {
                return value;
            }
        }
        return "";
    }

    /// <summary>
    /// True only when the key exists and its text is not null, empty or whitespace, so a value of "
    /// " counts as absent.
    /// </summary>
    private static bool Has(IDictionary<string, object> command, string key) {
        object value;
        return command.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(Convert.ToString(value));
    }

    /// <summary>
    /// Header values are read as text by property name. detailCount is the document's own
    /// DetailCount property, while detailRows counts the rows of the detail table found here, so
    /// the two come from different sources. The saved flag is stored exactly as passed.
    /// </summary>
    private static IDictionary<string, object> StockDocumentResult(string name, object document, bool saved) {
        var table = FindDetailTable(document);
        var result = new Dictionary<string, object>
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
            { "detailRows", table == null ? 0 : table.Rows.Count }
        };
        AddFirstLineFields(result, table);
        AddLineItems(result, table);
        return result;
    }

    /// <summary>
    /// Looks up a public static Create whose parameters match the runtime types of session and
    /// dbSetting. If there is no such overload, a MissingMethodException names the expected
    /// signature. The object Create returns is the SDK command used by the view methods.
    /// </summary>
    private object CreateInvoicingCommand(Type commandType) {
        var create = commandType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new[] { session.GetType(), dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession,DBSetting)");
        return Invoke(create, null, new[] { session, dbSetting });
    }

    /// <summary>
    /// Performs the same lookup and call as CreateInvoicingCommand; the stock view uses this
    /// method.
    /// </summary>
    private object CreateTelroNexCommand(Type commandType) {
        var create = commandType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new[] { session.GetType(), dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession,DBSetting)");
        return Invoke(create, null, new[] { session, dbSetting });
    }

    /// <summary>
    /// Calls dbSetting.GetDataTable(sql, false, empty args) by reflection. The result is cast with
    /// as, so a return value that is not a DataTable comes back as null instead of throwing.
    /// </summary>
    private DataTable QueryDataTable(string sql) {
        var getDataTable = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (getDataTable == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        return Invoke(getDataTable, dbSetting, new object[] { sql, false, new object[0] }) as DataTable;
    }

    /// <summary>
    /// Same as QueryDataTable(sql), but binds args to the ? placeholders of sql in order.
    /// </summary>
    private DataTable QueryDataTable(string sql, object[] args) {
        var getDataTable = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (getDataTable == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        // Only the third argument differs from the one-argument overload; args is handed on
        // exactly as given.
        return Invoke(getDataTable, dbSetting, new object[] { sql, false, args }) as DataTable;
    }

    /// <summary>
    /// Works in two modes. With a lines array, every line is checked and written, and then the
    /// totals are compared. The balance check runs only after all lines have been added, so an
    /// unbalanced entry throws with its details already on the journal object. Without lines, one
    /// debit line and one credit line are written for a single amount. For example, lines A debit
    /// 100, B credit 60 and C credit 40 total 100 against 100 and pass.
    /// </summary>
    private void AddJournalEntryDetails(object journal, IDictionary<string, object> command) {
        var lines = JournalLineObjects(command);
        if (lines != null) {
            // One line, or an empty array, throws before any detail is added.
            if (lines.Count < 2) {
                throw new InvalidOperationException("Journal entry lines must contain at least two lines.");
            }
            decimal totalDebit = 0;
            decimal totalCredit = 0;
            for (var index = 0; index < lines.Count; index += 1) {
                var line = lines[index];
                var accNo = LineRequired(line, "accNo", "accountNo");
                var dr = LineDecimal(line, "debit", "dr", "debitAmount");
                var cr = LineDecimal(line, "credit", "cr", "creditAmount");
                // Each line must be non-negative and have exactly one side non-zero. Debit 50 with
                // credit 0 passes, debit 50 with credit 5 throws "both", and 0 with 0 throws.
                // index + 1 makes the line number in the messages one-based.
                if (dr < 0 || cr < 0) {
                    throw new InvalidOperationException("Journal entry line " + (index + 1).ToString(CultureInfo.InvariantCulture) + " cannot use negative debit or credit.");
                }
                if (dr != 0 && cr != 0) {
                    throw new InvalidOperationException("Journal entry line " + (index + 1).ToString(CultureInfo.InvariantCulture) + " cannot have both debit and credit.");
                }
                if (dr == 0 && cr == 0) {
                    throw new InvalidOperationException("Journal entry line " + (index + 1).ToString(CultureInfo.InvariantCulture) + " must have debit or credit.");
                }
                totalDebit += dr;
                totalCredit += cr;
                AddJournalEntryDetail(journal, accNo, LineOptional(line, "", "description", "lineDescription"), dr, cr, line);
            }
            // Decimal equality compares values rather than scale, so totals of 100.00 and 100
            // count as balanced.
            if (totalDebit != totalCredit) {
                throw new InvalidOperationException("Journal entry is not balanced. Total debit " + totalDebit.ToString(CultureInfo.InvariantCulture) + " does not equal total credit " + totalCredit.ToString(CultureInfo.InvariantCulture) + ".");
            }
            return;
        }

        // amount defaults to "1". The same amount goes to the debit line and the credit line, so
        // the pair balances by construction, and both lines share lineDescription.
        var amount = ParseDecimal(Optional(command, "amount", "1"));
        AddJournalEntryDetail(journal, Required(command, "debitAccNo"), Optional(command, "lineDescription", ""), amount, 0, null);
        AddJournalEntryDetail(journal, Required(command, "creditAccNo"), Optional(command, "lineDescription", ""), 0, amount, null);
    }

    /// <summary>
    /// Each detail is created by the parameterless AddDetail, filled in, and closed with EndEdit.
    /// AccNo is written with SetProperty, which throws when that property is missing. Description,
    /// DR and CR are written only when they are non-empty or non-zero, so the unused side keeps the
    /// detail's own default. Optional fields are applied only for array lines; in two-account mode
    /// line is null and they are skipped.
    /// </summary>
    private void AddJournalEntryDetail(object journal, string accNo, string description, decimal dr, decimal cr, IDictionary<string, object> line) {
        var addDetail = journal.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(journal.GetType().FullName, "AddDetail()");
        var detail = Invoke(addDetail, journal, null);
        SetProperty(detail, "AccNo", accNo);
        if (!string.IsNullOrEmpty(description)) {
            SetProperty(detail, "Description", description);
        }
        if (dr != 0) {
            SetProperty(detail, "DR", dr);
        }
        if (cr != 0) {
            SetProperty(detail, "CR", cr);
        }
        if (line != null) {
            // Each of these is written only when the line has a non-empty value under one of its
            // aliases and the detail has a writable property of that name; otherwise it is skipped
            // without error.
            SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo");
            SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo");
            SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode");
            SetPropertyIfLineValueIfExists(detail, "TaxableAmt", line, "taxableAmt", "taxableAmount");
            // Receives the whole line, so values nested under its fields and nativeFields maps are
            // gathered there as well as its top-level keys.
            ApplyNativeDetailFields(detail, line);
        }
        // EndEdit runs last so that every property above is set before the detail is closed.
        InvokeNoArg(detail, "EndEdit");
    }

    /// <summary>
    /// A null result means there is no lines key or its value is null, and that selects the
    /// two-account mode. A string is rejected before the IEnumerable check because a string is
    /// itself enumerable, as characters. Every element must be an IDictionary&lt;string,
    /// object&gt;, or the whole list is refused.
    /// </summary>
    private static List<IDictionary<string, object>> JournalLineObjects(IDictionary<string, object> command) {
        object value;
        if (!command.TryGetValue("lines", out value) || value == null) {
            return null;
        }
        if (value is string) {
            throw new FormatException("Journal entry lines must be an array.");
        }
        var enumerable = value as IEnumerable;
        if (enumerable == null) {
            throw new FormatException("Journal entry lines must be an array.");
        }
        var result = new List<IDictionary<string, object>>();
        foreach (var item in enumerable) {
            var line = item as IDictionary<string, object>;
            if (line == null) {
                throw new FormatException("Each journal entry line must be an object.");
            }
            result.Add(line);
        }
        return result;
    }

    /// <summary>
    /// A value that is only whitespace counts as missing, and the message names the first alias.
    /// For example, {accountNo: "1000"} resolves through the second alias to "1000".
    /// </summary>
    private static string LineRequired(IDictionary<string, object> line, params string[] names) {
        var value = LineOptional(line, "", names);
        if (string.IsNullOrWhiteSpace(value)) {
            throw new InvalidOperationException("Missing journal entry line value: " + names[0]);
        }
        return value;
    }

    /// <summary>
    /// The first alias whose key exists with a non-null value wins, even when that value is an
    /// empty string. So {accNo: "", accountNo: "1000"} returns "", and LineRequired then throws.
    /// Invariant culture makes a number such as 12.5 come back as "12.5" whatever the machine's
    /// culture is.
    /// </summary>
    private static string LineOptional(IDictionary<string, object> line, string fallback, params string[] names) {
        foreach (var name in names) {
            object value;
            if (line.TryGetValue(name, out value) && value != null) {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
        return fallback;
    }

    /// <summary>
    /// A missing or blank value gives 0. Any other text goes to ParseDecimal.
    /// </summary>
    private static decimal LineDecimal(IDictionary<string, object> line, params string[] names) {
        var value = LineOptional(line, "", names);
        return string.IsNullOrWhiteSpace(value) ? 0 : ParseDecimal(value);
    }

    /// <summary>
    /// Unlike LineOptional, an alias with a blank value is skipped and the search goes on to the
    /// next alias.
    /// </summary>
    private static bool HasLine(IDictionary<string, object> line, params string[] names) {
        foreach (var name in names) {
            object value;
            if (line.TryGetValue(name, out value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture))) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When dtlKey parses as a long, GetDetailByDtlKey(long) is tried first and then
    /// EditDetail(long). If neither exists, the line-number path is used. The line number is
    /// one-based, clamped to at least 1 and turned into a zero-based index. For example, lineNo 3
    /// calls EditDetail(2), a missing lineNo becomes 0, then 1, then index 0, and 2.9 truncates to
    /// 2.
    /// </summary>
    private object EditGenericDetail(object document, IDictionary<string, object> line, string detailName) {
        long detailKey;
        if (long.TryParse(LineOptional(line, "", "dtlKey", "DtlKey", "detailKey"), NumberStyles.Integer, CultureInfo.InvariantCulture, out detailKey)) {
            var typedEdit = document.GetType().GetMethod("GetDetailByDtlKey", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (typedEdit != null) return Invoke(typedEdit, document, new object[] { detailKey });
            var generatedEdit = document.GetType().GetMethod("EditDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (generatedEdit != null) return Invoke(generatedEdit, document, new object[] { detailKey });
        }
        var lineNo = Math.Max(1, (int)LineDecimal(line, "lineNo", "line", "rowNo", "index"));
        var editMethod = document.GetType().GetMethod("EditDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
        if (editMethod == null) throw new MissingMethodException(document.GetType().FullName, "EditDetail(int) for " + detailName);
        return Invoke(editMethod, document, new object[] { lineNo - 1 });
    }

    /// <summary>
    /// Orders lines for DeleteGenericDetail from the highest line number down, so deleting one line
    /// does not shift the lines still to come. A line without a number counts as 0.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> InDeleteOrder(IEnumerable<IDictionary<string, object>> lines) {
        // OrderByDescending is a stable sort, so lines with equal numbers keep their input order.
        // For example, lines numbered 1, 4 and 2 are deleted in the order 4, 2, 1.
        return lines.OrderByDescending(line => LineDecimal(line, "lineNo", "line", "rowNo", "index"));
    }

    /// <summary>
    /// When dtlKey parses as a long and DeleteDetail(long) exists, that overload is used and
    /// nothing else runs. Otherwise the line number is clamped and shifted exactly as in
    /// EditGenericDetail, so lineNo 1 deletes index 0.
    /// </summary>
    private void DeleteGenericDetail(object document, IDictionary<string, object> line, string detailName) {
        long detailKey;
        if (long.TryParse(LineOptional(line, "", "dtlKey", "DtlKey", "detailKey"), NumberStyles.Integer, CultureInfo.InvariantCulture, out detailKey)) {
            var typedDelete = document.GetType().GetMethod("DeleteDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (typedDelete != null) {
                Invoke(typedDelete, document, new object[] { detailKey });
                return;
            }
        }
        var lineNo = Math.Max(1, (int)LineDecimal(line, "lineNo", "line", "rowNo", "index"));
        var deleteMethod = document.GetType().GetMethod("DeleteDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
        if (deleteMethod == null) throw new MissingMethodException(document.GetType().FullName, "DeleteDetail(int) for " + detailName);
        Invoke(deleteMethod, document, new object[] { lineNo - 1 });
    }

    /// <summary>
    /// Only the first name that has a public parameterless instance method is called. If none
    /// matches, the exception lists every name, for example "A() or B()".
    /// </summary>
    private void InvokeAnyNoArg(object target, params string[] methodNames) {
        foreach (var methodName in methodNames) {
            var method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (method != null) {
                Invoke(method, target, null);
                return;
            }
        }
        throw new MissingMethodException(target.GetType().FullName, string.Join("() or ", methodNames) + "()");
    }

    private static IDictionary<string, object> DetailPatchResult(string mode, bool requested, int changed) {
        return new Dictionary<string, object> { { "mode", mode }, { "requested", requested }, { "changed", changed } };
    }

    /// <summary>
    /// Does nothing when the value is empty or the property is missing or read-only. Otherwise the
    /// text is converted to the property's type by ConvertForProperty before it is assigned.
    /// </summary>
    private static void SetPropertyIfLineValueIfExists(object target, string propertyName, IDictionary<string, object> line, params string[] commandNames) {
        var value = LineOptional(line, "", commandNames);
        if (string.IsNullOrEmpty(value)) return;
        var property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property != null && property.CanWrite) {
            property.SetValue(target, ConvertForProperty(property.PropertyType, value), null);
        }
    }

    /// <summary>
    /// Needs a constructor that takes dbSetting's runtime type. The defaults then set FromDate to
    /// today, include both active and inactive items, and turn advanced options and criteria
    /// display off. Each default is applied only if SetPropertyIfExists finds a writable property
    /// of a fitting type.
    /// </summary>
    private object CreateCriteria(Type criteriaType) {
        var ctor = criteriaType.GetConstructor(new[] { dbSetting.GetType() });
        if (ctor == null) throw new MissingMethodException(criteriaType.FullName, ".ctor(DBSetting)");
        var criteria = Invoke(ctor, new object[] { dbSetting });
        SetPropertyIfExists(criteria, "DBSetting", dbSetting);
        SetPropertyIfExists(criteria, "FromDate", DateTime.Today);
        SetPropertyIfExists(criteria, "ActiveItem", true);
        SetPropertyIfExists(criteria, "InactiveItem", true);
        SetPropertyIfExists(criteria, "AdvancedOptions", false);
        SetPropertyIfExists(criteria, "IsShowCriteria", false);
        return criteria;
    }

    /// <summary>
    /// Either BuildSQL shape may be present, and each is used when found. SQL from either one is
    /// taken only while the command text is still empty, so the first non-empty SQL wins.
    /// Parameters from the list variant are cloned into the command unless a parameter with the
    /// same name is already there, so the command does not share parameter objects with that list.
    /// FromDate and ToDate are filled in last in both paths.
    /// </summary>
    private static void PrepareSearchCriteriaCommand(object criteria, SqlCommand command) {
        if (criteria == null || command == null) return;
        var buildSql = criteria.GetType().GetMethod(
            "BuildSQL",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(List<SqlParameter>) },
            null);
        if (buildSql != null) {
            var parameters = new List<SqlParameter>();
            var candidateSql = Convert.ToString(Invoke(buildSql, criteria, new object[] { parameters }));
            if (!string.IsNullOrWhiteSpace(candidateSql) && string.IsNullOrWhiteSpace(command.CommandText)) {
                command.CommandText = candidateSql;
            }
            foreach (var parameter in parameters) {
                if (!command.Parameters.Contains(parameter.ParameterName)) {
                    command.Parameters.Add((SqlParameter)((ICloneable)parameter).Clone());
                }
            }
        }

        var buildSqlWithIDbCommand = criteria.GetType().GetMethod(
            "BuildSQL",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(IDbCommand) },
            null);
        if (buildSqlWithIDbCommand == null) {
            EnsureCriteriaDateParameters(criteria, command);
            return;
        }
        var sqlText = Convert.ToString(Invoke(buildSqlWithIDbCommand, criteria, new object[] { command }));
        if (!string.IsNullOrWhiteSpace(sqlText) && string.IsNullOrWhiteSpace(command.CommandText)) {
            command.CommandText = sqlText;
        }
        EnsureCriteriaDateParameters(criteria, command);
    }

    private static void EnsureCriteriaDateParameters(object criteria, SqlCommand command) {
        AddDateParameterIfMissing(criteria, command, "FromDate", "@FromDate");
        AddDateParameterIfMissing(criteria, command, "ToDate", "@ToDate");
    }

    /// <summary>
    /// Skips the parameter when it already exists, when the property is missing or unreadable, or
    /// when its value is not a DateTime. A nullable DateTime that holds a value boxes to DateTime
    /// and is added; a null one is skipped.
    /// </summary>
    private static void AddDateParameterIfMissing(object criteria, SqlCommand command, string propertyName, string parameterName) {
        if (criteria == null || command == null || command.Parameters.Contains(parameterName)) {
            return;
        }
        var property = criteria.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property == null || !property.CanRead) {
            return;
        }
        var value = property.GetValue(criteria, null);
        if (value is DateTime) {
            command.Parameters.Add(parameterName, SqlDbType.DateTime).Value = (DateTime)value;
        }
    }

    /// <summary>
    /// No conversion is done: a non-null value is written only if it is already an instance of the
    /// property type, and otherwise it is skipped without error. Null passes the type test.
    /// </summary>
    private static void SetPropertyIfExists(object target, string name, object value) {
        var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property != null && property.CanWrite && (value == null || property.PropertyType.IsInstanceOfType(value))) {
            property.SetValue(target, value, null);
        }
    }

    /// <summary>
    /// An empty value is skipped. Otherwise the value goes through the strict SetProperty, so a
    /// missing or read-only property throws, unlike SetPropertyIfCommandValueIfExists.
    /// </summary>
    private static void SetPropertyIfCommandValue(object target, string propertyName, IDictionary<string, object> command, string commandName) {
        var value = Optional(command, commandName, "");
        if (!string.IsNullOrEmpty(value)) {
            SetProperty(target, propertyName, value);
        }
    }

    /// <summary>
    /// This is the lenient form: an empty value, a missing property and a read-only property are
    /// all skipped without error.
    /// </summary>
    private static void SetPropertyIfCommandValueIfExists(object target, string propertyName, IDictionary<string, object> command, string commandName) {
        var value = Optional(command, commandName, "");
        if (string.IsNullOrEmpty(value)) return;
        var property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (property != null && property.CanWrite) {
            property.SetValue(target, ConvertForProperty(property.PropertyType, value), null);
        }
    }

    /// <summary>
    /// A missing or read-only property throws MissingMemberException. The value is converted to the
    /// property's type by ConvertForProperty before it is assigned.
    /// </summary>
    private static void SetProperty(object target, string name, object value) {
        var property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property == null || !property.CanWrite) {
            throw new MissingMemberException(target.GetType().FullName, name);
        }
        property.SetValue(target, ConvertForProperty(property.PropertyType, value), null);
    }

    /// <summary>
    /// The command is first reduced to its native master fields by NativePayloadNormalizer, and the
    /// engine's write report is returned to the caller.
    /// </summary>
    private static NativeFieldWriteReport ApplyNativeMasterFields(object target, IDictionary<string, object> command) {
        return new NativeFieldEngine().ApplyMaster(target, NativePayloadNormalizer.NativeMasterFields(command));
    }

    /// <summary>
    /// Five sources are gathered into one case-insensitive dictionary, in this order: the line
    /// itself, its fields map, its nativeFields map, and that map's Detail and Details entries. A
    /// source counts only if it is an IDictionary&lt;string, object&gt;; otherwise null is passed
    /// for it. The out variable fieldsObject is reused for the Detail and Details lookups.
    /// </summary>
    private static NativeFieldWriteReport ApplyNativeDetailFields(object target, IDictionary<string, object> fields) {
        var detailFields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        CopyNativeDetailFields(detailFields, fields);
        object fieldsObject;
        var nestedFields = fields != null && fields.TryGetValue("fields", out fieldsObject) ? fieldsObject as IDictionary<string, object> : null;
        CopyNativeDetailFields(detailFields, nestedFields);
        object nativeFieldsObject;
        var nativeFields = fields != null && fields.TryGetValue("nativeFields", out nativeFieldsObject) ? nativeFieldsObject as IDictionary<string, object> : null;
        CopyNativeDetailFields(detailFields, nativeFields);
        var detailMap = nativeFields != null && nativeFields.TryGetValue("Detail", out fieldsObject) ? fieldsObject as IDictionary<string, object> : null;
        CopyNativeDetailFields(detailFields, detailMap);
        var detailsMap = nativeFields != null && nativeFields.TryGetValue("Details", out fieldsObject) ? fieldsObject as IDictionary<string, object> : null;
        CopyNativeDetailFields(detailFields, detailsMap);
        return new NativeFieldEngine().ApplyDetail(target, detailFields);
    }
}
