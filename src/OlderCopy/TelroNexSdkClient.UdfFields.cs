/*
 * Exposes a set of SDK-backed commands that take a string-keyed command dictionary and return a
 * string-keyed result dictionary, usually carrying "ok", "name" and an "sdkPath" that names the
 * SDK call used. Every SDK type and member is found by name through reflection at run time, so a
 * missing type or method surfaces as an exception when the command runs rather than at build time.
 * The UDF commands open either a UDFDA data-access object or a UDFTable bound to the client's
 * dbSetting. Saving a field loads the table, resolves the type, adds or finds the definition, sets
 * its properties, saves, then reloads the table to read the result back. The nested classes are
 * specs and small holders: lookup tables that map AR/AP command kinds to SDK type and method
 * names, and a bank-reconciliation row selector that matches DataRows by several optional keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Loads a single entity by its numeric key through a named SDK command type and method, and
    /// returns it as a detail result. The caller supplies the SDK type and method names, so the
    /// same path serves any command class that exposes a public instance method taking one long.
    /// </summary>
    private IDictionary<string, object> ViewProcessor(
        string name,
        string commandTypeName,
        string methodName,
        IDictionary<string, object> command)
    {
        // The key may arrive under any of four aliases, so callers of different processor kinds
        // can share this method.
        string processorKey = RequiredAny(command, "key", "processorKey", "gstKey", "sstKey");
        long key;
        // NumberStyles.Integer accepts a leading sign and surrounding whitespace but no thousands
        // separators or decimals, so " 12 " parses while "1,200" and "12.0" are rejected.
        if (!long.TryParse(processorKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
        {
            throw new InvalidOperationException("Processor key must be a number: " + processorKey);
        }

        object sdkCommand = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(commandTypeName));
        // The lookup asks for exactly one long parameter, so an overload that takes int or string
        // will not be matched.
        MethodInfo method = sdkCommand.GetType().GetMethod(
            methodName,
            BindingFlags.Public | BindingFlags.Instance,
            null,
            new[] { typeof(long) },
            null);
        if (method == null) throw new MissingMethodException(sdkCommand.GetType().FullName, methodName + "(long)");

        object entity = Invoke(method, sdkCommand, key);
        // A null return is reported as not found rather than passed on as an empty detail result.
        if (entity == null) throw new InvalidOperationException(name + " was not found: " + processorKey);
        // The result echoes the key string as the caller sent it, not the parsed long, so " 12 "
        // comes back with its spaces.
        return EntityDetailResult(
            name,
            entity,
            "key",
            processorKey,
            commandTypeName + "." + methodName,
            DetailMaxTableRows(command));
    }

    /// <summary>
    /// Builds a refusal result for a guarded tax maintenance operation. Only the operation value
    /// "create" yields the createBlocked flag; every other value, including null, yields
    /// editBlocked.
    /// </summary>
    private static IDictionary<string, object> GuardedTaxMaintenanceBlocked(string commandType, TaxMaintenanceSpec spec, string operation)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "name", spec.ResultName },
            { "type", commandType },
            { operation == "create" ? "createBlocked" : "editBlocked", true },
            { "reason", spec.GuardReason }
        };
    }

    /// <summary>
    /// Returns the UDF table names as invariant-culture strings. If GetTableNames returns null, a
    /// single string or anything that is not enumerable, the list comes back empty with count 0
    /// instead of throwing.
    /// </summary>
    public IDictionary<string, object> ListUdfTables(IDictionary<string, object> command)
    {
        object udfda = CreateUdfDataAccess();
        MethodInfo getTableNames = udfda.GetType().GetMethod("GetTableNames", BindingFlags.Public | BindingFlags.Instance);
        if (getTableNames == null) throw new MissingMethodException(udfda.GetType().FullName, "GetTableNames()");

        object names = Invoke(getTableNames, udfda);
        List<object> values = new List<object>();
        IEnumerable enumerable = names as IEnumerable;
        // A string is itself IEnumerable, so without this check a single name would be split into
        // one entry per character.
        if (enumerable != null && !(names is string))
        {
            foreach (object value in enumerable)
            {
                // Convert.ToString turns a null element into an empty string, so null names stay
                // in the list as blanks.
                values.Add(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "udfTables" },
            { "count", values.Count },
            { "tables", values.ToArray() },
            { "sdkPath", "TelroNex.UDF.Data.UDFDA.GetTableNames()" }
        };
    }

    /// <summary>
    /// Lists UDF definitions for one table when a table name is given, or for every table returned
    /// by ListUdfTables when none is given.
    /// </summary>
    public IDictionary<string, object> ListUdfDefinitions(IDictionary<string, object> command)
    {
        string tableName = Optional(command, "tableName", "");
        // "tableName" wins over the "table" alias; the alias is only consulted when the first is
        // missing or blank.
        if (string.IsNullOrWhiteSpace(tableName)) tableName = Optional(command, "table", "");
        object udfda = CreateUdfDataAccess();
        MethodInfo getUdf = udfda.GetType().GetMethod("GetUDF", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
        if (getUdf == null) throw new MissingMethodException(udfda.GetType().FullName, "GetUDF(string)");

        if (!string.IsNullOrWhiteSpace(tableName))
        {
            // The as-cast makes any non-DataTable return arrive as null, which TableResult then
            // receives.
            DataTable table = Invoke(getUdf, udfda, tableName) as DataTable;
            IDictionary<string, object> result = TableResult("udfDefinitions", table, -1);
            result["tableName"] = tableName;
            result["sdkPath"] = "TelroNex.UDF.Data.UDFDA.GetUDF(tableName)";
            return result;
        }

        // The all-tables path opens its own table list and then makes one GetUDF call per table,
        // so the cost grows with the number of UDF tables.
        object[] tables = ListUdfTables(command)["tables"] as object[];
        List<object> definitions = new List<object>();
        foreach (object rawTable in tables ?? new object[0])
        {
            string currentTable = Convert.ToString(rawTable, CultureInfo.InvariantCulture);
            DataTable table = Invoke(getUdf, udfda, currentTable) as DataTable;
            definitions.Add(new Dictionary<string, object>
            {
                { "tableName", currentTable },
                { "rows", table == null ? 0 : table.Rows.Count },
                { "columns", TableColumns(table) },
                { "data", TableRows(table, table == null ? 0 : table.Rows.Count) }
            });
        }

        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "udfDefinitions" },
            { "tableCount", definitions.Count },
            { "definitions", definitions.ToArray() },
            { "sdkPath", "TelroNex.UDF.Data.UDFDA.GetUDF(tableName)" }
        };
    }

    /// <summary>
    /// Create and update share SaveUdfField; the flag only changes how an existing or missing field
    /// is handled and the result name.
    /// </summary>
    public IDictionary<string, object> CreateUdfField(IDictionary<string, object> command)
    {
        return SaveUdfField(command, false);
    }

    public IDictionary<string, object> UpdateUdfField(IDictionary<string, object> command)
    {
        return SaveUdfField(command, true);
    }

    /// <summary>
    /// Adds or edits one UDF field on a table, then saves and reloads the table to confirm it.
    /// Defaults: caption falls back to the field name, type to fieldType, then typeName, then
    /// udfType, then "Text", and size to size, then textSize, then "50".
    /// </summary>
    private IDictionary<string, object> SaveUdfField(IDictionary<string, object> command, bool update)
    {
        string tableName = RequiredAny(command, "tableName", "table");
        // Field names are stored without the UDF_ prefix, so "UDF_Colour" and "Colour" refer to
        // the same field; the result's actualColumn adds the prefix back.
        string fieldName = NormalizeUdfFieldName(RequiredAny(command, "fieldName", "name"));
        string caption = Optional(command, "caption", fieldName);
        string typeName = Optional(command, "fieldType", Optional(command, "typeName", Optional(command, "udfType", "Text")));
        string size = Optional(command, "size", Optional(command, "textSize", "50"));

        Type udfTableType = TelroNexAssemblyLoader.RequireType("TelroNex.UDF.UDFTable");
        Type udfTypeType = TelroNexAssemblyLoader.RequireType("TelroNex.UDF.UDFType");
        // The table object is bound to this client's dbSetting; the UDFTable constructor must
        // accept (string, dbSetting's type) or CreateInstance throws.
        object udfTable = Activator.CreateInstance(udfTableType, tableName, dbSetting);
        // An unrecognised typeName fails. Only a blank typeName or the default Text falls through
        // to the first fixed candidate the enum accepts. The result still echoes the requested
        // typeName, not the type actually used.
        object fieldType = ParseUdfType(udfTypeType, typeName);
        object definition = GetUdfDefinitionObject(udfTable, fieldName);
        // Whether the field exists is decided before any change, and that first answer is what the
        // result reports as alreadyExists.
        bool alreadyExists = definition != null;

        // A create request for a field that already exists skips Add and carries on as an edit,
        // setting caption, description and size and saving, so a repeated create does not fail.
        if (!update && !alreadyExists)
        {
            MethodInfo add = udfTableType.GetMethod(
                "Add",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(string), udfTypeType, typeof(string) },
                null);
            if (add == null) throw new MissingMethodException(udfTableType.FullName, "Add(string,UDFType,string)");
            Invoke(add, udfTable, fieldName, fieldType, caption);
            // The definition is looked up again after Add because Add's return value is not used;
            // if the lookup still finds nothing, the property step below is skipped and the table
            // is saved as it is.
            definition = GetUdfDefinitionObject(udfTable, fieldName);
        }
        else if (update && !alreadyExists)
        {
            throw new InvalidOperationException("UDF field does not exist: " + tableName + "." + fieldName);
        }

        if (definition != null)
        {
            SetPropertyIfExists(definition, "Caption", caption);
            // Description defaults to the caption, so a caption change without a description also
            // rewrites the description.
            SetPropertyIfExists(definition, "Description", Optional(command, "description", caption));
            int textSize;
            // The size is applied only when it parses as a positive integer; "0", "-5" or "abc"
            // leave the size untouched, though the result still echoes the raw size text.
            if (int.TryParse(size, NumberStyles.Integer, CultureInfo.InvariantCulture, out textSize) && textSize > 0)
            {
                // The size sits on a nested TextProperties object; when the definition has no such
                // object, nothing is set and no error is raised.
                SetNestedPropertyIfExists(definition, "TextProperties", "Size", textSize);
            }
        }

        MethodInfo save = udfTableType.GetMethod("Save", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (save == null) throw new MissingMethodException(udfTableType.FullName, "Save()");
        Invoke(save, udfTable);

        // A fresh UDFTable is opened after Save so that definitionType shows what was persisted,
        // not the in-memory object; an empty definitionType means the field was not found on
        // reload.
        object saved = Activator.CreateInstance(udfTableType, tableName, dbSetting);
        object savedDefinition = GetUdfDefinitionObject(saved, fieldName);

        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", update ? "udfFieldUpdate" : "udfField" },
            { "saved", true },
            { "updated", update },
            { "alreadyExists", alreadyExists },
            { "tableName", tableName },
            { "fieldName", fieldName },
            { "actualColumn", "UDF_" + fieldName },
            { "caption", caption },
            { "fieldType", typeName },
            { "size", size },
            { "definitionType", savedDefinition == null ? "" : savedDefinition.GetType().FullName },
            { "sdkPath", "TelroNex.UDF.UDFTable(tableName, DBSetting).Add/Save" }
        };
    }

    /// <summary>
    /// Creates the UDFDA data-access object through its static Create method. The parameter type
    /// must match the runtime type of dbSetting exactly, so an overload declared on a base type or
    /// an interface is not found.
    /// </summary>
    private object CreateUdfDataAccess()
    {
        Type type = TelroNexAssemblyLoader.RequireType("TelroNex.UDF.Data.UDFDA");
        MethodInfo create = type.GetMethod(
            "Create",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { dbSetting.GetType() },
            null);
        if (create == null) throw new MissingMethodException(type.FullName, "Create(DBSetting)");
        return Invoke(create, null, dbSetting);
    }

    /// <summary>
    /// Trims the name and removes one leading UDF_ prefix in any letter case. For example "
    /// udf_Amount " becomes "Amount" and "UDF_UDF_X" becomes "UDF_X", while "UDF_" alone becomes
    /// empty and is rejected.
    /// </summary>
    private static string NormalizeUdfFieldName(string value)
    {
        string fieldName = (value ?? "").Trim();
        if (fieldName.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase))
        {
            fieldName = fieldName.Substring("UDF_".Length);
        }

        if (fieldName.Length == 0) throw new InvalidOperationException("UDF fieldName is required.");
        return fieldName;
    }

    /// <summary>
    /// Resolves a type name to a member of the SDK's UDF type enum, ignoring case. Candidates are
    /// tried in order: the caller's name, then the fixed list.
    /// </summary>
    private static object ParseUdfType(Type udfTypeType, string typeName)
    {
        // Trace: "memo" parses on the first try. For "", the blank entry is skipped and "Text" is
        // tried next. For "Foo", the first parse fails, the loop breaks and the method throws.
        // Enum.Parse also accepts a numeric string such as "3".
        string[] candidates = { typeName, "Text", "String", "Char", "Memo", "Integer", "Decimal", "Date", "Boolean" };
        foreach (string candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            try
            {
                return Enum.Parse(udfTypeType, candidate, true);
            }
            catch
            {
                // Only a blank typeName or the default Text may fall back to the fixed candidates.
                if (!string.IsNullOrWhiteSpace(typeName) && !string.Equals(typeName, "Text", StringComparison.OrdinalIgnoreCase)) break;
            }
        }

        throw new InvalidOperationException("Unsupported TelroNex UDF type: " + typeName);
    }

    /// <summary>
    /// Reads a definition through the table's public string indexer, which reflection exposes under
    /// the name "Item". It returns null when there is no readable indexer or when the getter
    /// throws, so a missing field and a failing lookup look the same to callers.
    /// </summary>
    private static object GetUdfDefinitionObject(object udfTable, string fieldName)
    {
        PropertyInfo item = udfTable.GetType().GetProperty(
            "Item",
            BindingFlags.Public | BindingFlags.Instance,
            null,
            null,
            new[] { typeof(string) },
            null);
        if (item == null || !item.CanRead) return null;
        try
        {
            // Exceptions thrown inside the getter reach this code wrapped by reflection, and the
            // bare catch absorbs them whatever their type.
            return item.GetValue(udfTable, new object[] { fieldName });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sets a property one level down, such as TextProperties.Size. A null intermediate object is
    /// skipped silently instead of raising an error.
    /// </summary>
    private static void SetNestedPropertyIfExists(object target, string objectPropertyName, string valuePropertyName, object value)
    {
        object nested = GetProperty(target, objectPropertyName);
        if (nested == null) return;
        SetPropertyIfExists(nested, valuePropertyName, value);
    }

    /// <summary>
    /// A plain mutable holder whose public fields are set and read directly by its users.
    /// </summary>
    private sealed class AccessRightUpdateResult
    {
        public bool Updated;
        public int Rows;
        public int AdminRows;
    }

    /// <summary>
    /// A plain mutable holder; none of its fields are set here.
    /// </summary>
    private sealed class RegistrationResult
    {
        public bool Registered;
        public string Path;
        public string BackupPath;
    }

    /// <summary>
    /// Maps an AR/AP mutation command type to the SDK data-access type and the names of its cancel
    /// and delete methods. Instances come only from ForCommandType, since the constructor is
    /// private.
    /// </summary>
    private sealed class ArapMutationSpec
    {
        public readonly string Type;
        public readonly string ResultName;
        public readonly string DataAccessType;
        public readonly string CancelMethod;
        public readonly string DeleteMethod;

        ArapMutationSpec(string type, string resultName, string dataAccessType, string cancelMethod, string deleteMethod)
        {
            Type = type;
            ResultName = resultName;
            DataAccessType = dataAccessType;
            CancelMethod = cancelMethod;
            DeleteMethod = deleteMethod;
        }

        public static ArapMutationSpec ForCommandType(string commandType, string prefix)
        {
            // The prefix is stripped without regard to case, and raw keeps the caller's casing.
            // For example "X-AR-Invoice" with prefix "x-" gives raw "AR-Invoice", which matches
            // "ar-invoice" below and is stored as Type unchanged.
            string raw = (commandType ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? commandType.Substring(prefix.Length)
                : commandType;
            switch ((raw ?? "").ToLowerInvariant())
            {
                case "ar-invoice":
                    return new ArapMutationSpec(raw, "arInvoice", "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess", "CancelARInvoice", "DeleteARInvoice");
                case "ap-invoice":
                    return new ArapMutationSpec(raw, "apInvoice", "TelroNex.ARAP.APInvoice.APInvoiceDataAccess", "CancelAPInvoice", "DeleteAPInvoice");
                case "ar-payment":
                    return new ArapMutationSpec(raw, "arPayment", "TelroNex.ARAP.ARPayment.ARPaymentDataAccess", "CancelARPayment", "DeleteARPayment");
                case "ap-payment":
                    return new ArapMutationSpec(raw, "apPayment", "TelroNex.ARAP.APPayment.APPaymentDataAccess", "CancelAPPayment", "DeleteAPPayment");
                case "ar-refund":
                    return new ArapMutationSpec(raw, "arRefund", "TelroNex.ARAP.ARRefund.ARRefundDataAccess", "CancelARRefund", "DeleteARRefund");
                case "ap-refund":
                    return new ArapMutationSpec(raw, "apRefund", "TelroNex.ARAP.APRefund.APRefundDataAccess", "CancelAPRefund", "DeleteAPRefund");
                case "ar-credit-note":
                    return new ArapMutationSpec(raw, "arCreditNote", "TelroNex.ARAP.ARCN.ARCNDataAccess", "CancelARCN", "DeleteARCN");
                case "ar-debit-note":
                    return new ArapMutationSpec(raw, "arDebitNote", "TelroNex.ARAP.ARDN.ARDNDataAccess", "CancelARDN", "DeleteARDN");
                case "ap-credit-note":
                    return new ArapMutationSpec(raw, "apCreditNote", "TelroNex.ARAP.APCN.APCNDataAccess", "CancelAPCN", "DeleteAPCN");
                case "ap-debit-note":
                    return new ArapMutationSpec(raw, "apDebitNote", "TelroNex.ARAP.APDN.APDNDataAccess", "CancelAPDN", "DeleteAPDN");
                case "arap-contra":
                    return new ArapMutationSpec(raw, "arapContra", "TelroNex.ARAP.Contra.ContraDataAccess", "CancelContra", "DeleteContra");
                // An unknown command, or a null one when the prefix does not match, ends here, and
                // the message shows the full command type including its prefix.
                default:
                    throw new InvalidOperationException("Unsupported AR/AP mutation command: " + commandType);
            }
        }
    }

    /// <summary>
    /// Holds an account number together with a note of where it came from. The number is trimmed
    /// and blank values become "", while Source keeps its own spacing unless it is blank.
    /// </summary>
    private sealed class PostingAccountFallback
    {
        public PostingAccountFallback(string accNo, string source)
        {
            AccNo = string.IsNullOrWhiteSpace(accNo) ? "" : accNo.Trim();
            Source = string.IsNullOrWhiteSpace(source) ? "" : source;
        }

        public string AccNo { get; private set; }
        public string Source { get; private set; }
    }

    /// <summary>
    /// Names the SDK members one AR/AP credit or debit note kind uses: the data-access type, its
    /// new, save and update methods, and the party, document-number and detail-table properties
    /// with their command keys.
    /// </summary>
    private sealed class ArapNoteSpec
    {
        public string DataAccessType;
        public string NewMethod;
        public string SaveMethod;
        public string UpdateMethod;
        public string PartyProperty;
        public string PartyCommandName;
        public string ExternalDocProperty;
        public string ExternalDocCommandName;
        public string SourceInvoiceProperty;
        public string SourceInvoiceCommandName;
        public string DetailTableProperty;
        public string ResultName;
        public bool IsAP;
        public bool RequiresClassification;

        /// <summary>
        /// Three kinds are matched explicitly; any other value, including APDebitNote, gets the AP
        /// debit note spec built at the end.
        /// </summary>
        public static ArapNoteSpec For(ArapNoteKind kind)
        {
            if (kind == ArapNoteKind.ARCreditNote)
            {
                // AR notes use DebtorCode and TaxDocNo and require a classification; AP notes use
                // CreditorCode and supplier document numbers and do not.
                return new ArapNoteSpec
                {
                    DataAccessType = "TelroNex.ARAP.ARCN.ARCNDataAccess",
                    NewMethod = "NewARCN",
                    SaveMethod = "SaveARCN",
                    UpdateMethod = "UpdateCreditNote",
                    PartyProperty = "DebtorCode",
                    PartyCommandName = "debtorCode",
                    ExternalDocProperty = "TaxDocNo",
                    ExternalDocCommandName = "taxDocNo",
                    SourceInvoiceProperty = "OurInvoiceNo",
                    SourceInvoiceCommandName = "ourInvoiceNo",
                    DetailTableProperty = "ARCNDTLTable",
                    ResultName = "arCreditNote",
                    IsAP = false,
                    RequiresClassification = true
                };
            }

            if (kind == ArapNoteKind.ARDebitNote)
            {
                return new ArapNoteSpec
                {
                    DataAccessType = "TelroNex.ARAP.ARDN.ARDNDataAccess",
                    NewMethod = "NewARDN",
                    SaveMethod = "SaveARDN",
                    UpdateMethod = "UpdateDN",
                    PartyProperty = "DebtorCode",
                    PartyCommandName = "debtorCode",
                    ExternalDocProperty = "TaxDocNo",
                    ExternalDocCommandName = "taxDocNo",
                    SourceInvoiceProperty = "OurInvoiceNo",
                    SourceInvoiceCommandName = "ourInvoiceNo",
                    DetailTableProperty = "ARDNDTLTable",
                    ResultName = "arDebitNote",
                    IsAP = false,
                    RequiresClassification = true
                };
            }

            if (kind == ArapNoteKind.APCreditNote)
            {
                return new ArapNoteSpec
                {
                    DataAccessType = "TelroNex.ARAP.APCN.APCNDataAccess",
                    NewMethod = "NewAPCN",
                    SaveMethod = "SaveAPCN",
                    UpdateMethod = "UpdateCreditNote",
                    PartyProperty = "CreditorCode",
                    PartyCommandName = "creditorCode",
                    ExternalDocProperty = "SupplierCNNo",
                    ExternalDocCommandName = "supplierCreditNoteNo",
                    SourceInvoiceProperty = "SupplierInvoiceNo",
                    SourceInvoiceCommandName = "supplierInvoiceNo",
                    DetailTableProperty = "APCNDTLTable",
                    ResultName = "apCreditNote",
                    IsAP = true,
                    RequiresClassification = false
                };
            }

            return new ArapNoteSpec
            {
                DataAccessType = "TelroNex.ARAP.APDN.APDNDataAccess",
                NewMethod = "NewAPDN",
                SaveMethod = "SaveAPDN",
                UpdateMethod = "UpdateDN",
                PartyProperty = "CreditorCode",
                PartyCommandName = "creditorCode",
                ExternalDocProperty = "SupplierDNNo",
                ExternalDocCommandName = "supplierDebitNoteNo",
                SourceInvoiceProperty = "SupplierInvoiceNo",
                SourceInvoiceCommandName = "supplierInvoiceNo",
                DetailTableProperty = "APDNDTLTable",
                ResultName = "apDebitNote",
                IsAP = true,
                RequiresClassification = false
            };
        }
    }

    /// <summary>
    /// An immutable bundle naming the module, document, master and detail tables, and the party
    /// column for one kind of document line.
    /// </summary>
    private sealed class DetailLineSource
    {
        public readonly string Module;
        public readonly string Document;
        public readonly string MasterTable;
        public readonly string DetailTable;
        public readonly string PartyColumn;

        public DetailLineSource(string module, string document, string masterTable, string detailTable, string partyColumn)
        {
            Module = module;
            Document = document;
            MasterTable = masterTable;
            DetailTable = detailTable;
            PartyColumn = partyColumn;
        }
    }

    /// <summary>
    /// Selects bank reconciliation rows by up to six optional criteria. A row matches only if every
    /// non-blank criterion matches and at least one criterion was given.
    /// </summary>
    private sealed class BankReconSelection
    {
        public string BankTransKey;
        public string SourceType;
        public string SourceKey;
        public string DtlKey;
        public string DocNo;
        public string LineNo;
        public string Display;

        /// <summary>
        /// Builds a selection by BankTransKey alone, without the blank check that From applies; a
        /// blank key gives the Display "BankTransKey=" and a selection that matches no row.
        /// </summary>
        public static BankReconSelection FromBankTransKey(string bankTransKey)
        {
            string value = (bankTransKey ?? "").Trim();
            return new BankReconSelection
            {
                BankTransKey = value,
                Display = "BankTransKey=" + value
            };
        }

        /// <summary>
        /// Reads each criterion under a camelCase key and then a PascalCase key, trims it, and
        /// treats whitespace-only values as absent. It throws when all six criteria are blank.
        /// </summary>
        public static BankReconSelection From(IDictionary<string, object> values)
        {
            BankReconSelection selection = new BankReconSelection
            {
                BankTransKey = SelectionValue(values, "bankTransKey", "BankTransKey"),
                SourceType = SelectionValue(values, "sourceType", "SourceType"),
                SourceKey = SelectionValue(values, "sourceKey", "SourceKey"),
                DtlKey = SelectionValue(values, "dtlKey", "DtlKey"),
                DocNo = SelectionValue(values, "docNo", "DocNo"),
                LineNo = SelectionValue(values, "lineNo", "LineNo")
            };
            if (string.IsNullOrWhiteSpace(selection.BankTransKey)
                && string.IsNullOrWhiteSpace(selection.SourceType)
                && string.IsNullOrWhiteSpace(selection.SourceKey)
                && string.IsNullOrWhiteSpace(selection.DtlKey)
                && string.IsNullOrWhiteSpace(selection.DocNo)
                && string.IsNullOrWhiteSpace(selection.LineNo))
            {
                throw new FormatException("Each clearedRows item must include bankTransKey, sourceType/sourceKey/dtlKey, docNo, or lineNo.");
            }

            // Example: BankTransKey "42" and DocNo "OR-1" give the Display
            // "BankTransKey=42/DocNo=OR-1".
            selection.Display = selection.BuildDisplay();
            return selection;
        }

        /// <summary>
        /// Checks the criteria in a fixed order and stops at the first mismatch. matchedAny stays
        /// false only when every criterion is blank, so an empty selection never matches any row.
        /// </summary>
        public bool Matches(DataRow row)
        {
            bool matchedAny = false;
            if (!MatchesValue(row, "BankTransKey", BankTransKey, ref matchedAny)) return false;
            if (!MatchesValue(row, "SourceType", SourceType, ref matchedAny)) return false;
            if (!MatchesValue(row, "SourceKey", SourceKey, ref matchedAny)) return false;
            if (!MatchesValue(row, "DtlKey", DtlKey, ref matchedAny)) return false;
            if (!MatchesValue(row, "DocNo", DocNo, ref matchedAny)) return false;
            // lineNo is not read from a column: MatchesValue works it out from the row's position
            // in its table.
            if (!MatchesValue(row, "lineNo", LineNo, ref matchedAny)) return false;
            return matchedAny;
        }

        string BuildDisplay()
        {
            List<string> parts = new List<string>();
            AddPart(parts, "BankTransKey", BankTransKey);
            AddPart(parts, "SourceType", SourceType);
            AddPart(parts, "SourceKey", SourceKey);
            AddPart(parts, "DtlKey", DtlKey);
            AddPart(parts, "DocNo", DocNo);
            AddPart(parts, "lineNo", LineNo);
            return string.Join("/", parts.ToArray());
        }

        static void AddPart(List<string> parts, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value)) parts.Add(name + "=" + value);
        }

        /// <summary>
        /// Returns the first key whose value is present, not null and not blank, trimmed; it
        /// returns "" when none qualifies.
        /// </summary>
        static string SelectionValue(IDictionary<string, object> values, params string[] keys)
        {
            foreach (string key in keys)
            {
                object value;
                if (values.TryGetValue(key, out value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)))
                {
                    return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// A blank expected value counts as a pass and does not set matchedAny. Comparison is
        /// trimmed and case-insensitive, and a column missing from the table is compared as "", so
        /// any non-blank expected value fails against it.
        /// </summary>
        static bool MatchesValue(DataRow row, string columnName, string expected, ref bool matchedAny)
        {
            if (string.IsNullOrWhiteSpace(expected)) return true;
            string actual = "";
            if (string.Equals(columnName, "lineNo", StringComparison.OrdinalIgnoreCase))
            {
                // Line numbers start at 1: the first row of the table is lineNo "1". The row must
                // belong to a table for this lookup to work.
                actual = Convert.ToString(row.Table.Rows.IndexOf(row) + 1, CultureInfo.InvariantCulture);
            }
            else if (row.Table.Columns.Contains(columnName))
            {
                actual = Convert.ToString(row[columnName], CultureInfo.InvariantCulture);
            }

            bool matched = string.Equals((actual ?? "").Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
            if (matched) matchedAny = true;
            return matched;
        }
    }

    /// <summary>
    /// Holds a count, a payment total and a row array, fixed once constructed.
    /// </summary>
    private sealed class BankReconSelectionSummary
    {
        public BankReconSelectionSummary(int count, decimal paymentTotal, object[] rows)
        {
            Count = count;
            PaymentTotal = paymentTotal;
            Rows = rows;
        }

        public int Count { get; private set; }
        public decimal PaymentTotal { get; private set; }
        public object[] Rows { get; private set; }
    }

    private sealed partial class ReceiptPaymentBankCashSelection
    {
        /// <summary>
        /// Stores the given arrays by reference, so later changes the caller makes to those arrays
        /// show through these properties.
        /// </summary>
        public ReceiptPaymentBankCashSelection(
            string[,] selection,
            string selectionLayout,
            string[,] alternateSelection,
            string alternateSelectionLayout,
            object[] accountNos,
            string summary)
        {
            Selection = selection;
            SelectionLayout = selectionLayout;
            AlternateSelection = alternateSelection;
            AlternateSelectionLayout = alternateSelectionLayout;
            AccountNos = accountNos;
            Summary = summary;
        }

        public string[,] Selection { get; private set; }
        public string SelectionLayout { get; private set; }
        public string[,] AlternateSelection { get; private set; }
        public string AlternateSelectionLayout { get; private set; }
    }
}
