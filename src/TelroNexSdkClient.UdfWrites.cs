/*
 * Turns command dictionaries into writes on an entity loaded through reflection, then reads those
 * writes back to check them. An item's opening-balance, bill-of-materials and replacement tables
 * get new or updated rows, and user-defined fields go through the entity's UDF indexer or onto
 * UDF_ columns of a DataRow. Each write appends an ItemChildWrite or ArapMasterChildWrite record.
 * VerifyItemChildRows later looks each record up on the same entity and sorts it into verified or
 * failed. SaveGeneralMaintenance creates or fetches a maintenance record by code, fills its row
 * and saves it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Appends one opening-balance row per entry in the command's "openingBalances" list. It never
    /// looks for an existing row, so sending the same location twice adds two rows.
    /// </summary>
    static void ApplyItemOpeningBalanceRows(object item, IDictionary<string, object> command, IList<ItemChildWrite> writes, string itemCode)
    {
        DataTable table = GetProperty(item, "ItemOpeningBalance") as DataTable;
        // Without the table, every requested group still gets a failed record, so the caller sees
        // one failure per row it asked for instead of silence.
        if (table == null)
        {
            foreach (IDictionary<string, object> group in CommandObjectList(command, "openingBalances"))
                writes.Add(new ItemChildWrite("openingBalances", "ItemOpeningBalance", "Location", "", "", "", false, "ItemOpeningBalance not exposed by TelroNex DLL."));
            return;
        }

        // An entry without a location is recorded as not attempted and skipped, while the
        // remaining entries are still processed.
        foreach (IDictionary<string, object> group in CommandObjectList(command, "openingBalances"))
        {
            string location = ObjectText(group, "location");
            if (string.IsNullOrWhiteSpace(location))
            {
                writes.Add(new ItemChildWrite("openingBalances", "ItemOpeningBalance", "Location", "", "", "", false, "location is required."));
                continue;
            }

            // Each row gets a fresh temporary key, a new Guid, Seq fixed at 1 and LastUpdate 0.
            // Quantity, cost, project, department, batch and date are set only when one of the
            // listed command keys supplies them, as SetRowValueIfPresent resolves them.
            DataRow row = table.NewRow();
            SetTableValue(row, "ItemOpeningKey", NewItemTemporaryKey());
            SetTableValue(row, "ItemCode", itemCode);
            SetTableValue(row, "UOM", ObjectText(group, "uom", "UOM"));
            SetTableValue(row, "Location", location);
            SetRowValueIfPresent(row, group, "BatchNo", "batchNo");
            SetTableValue(row, "Seq", 1);
            SetRowValueIfPresent(row, group, "Qty", "qty");
            SetRowValueIfPresent(row, group, "Cost", "cost", "unitCost");
            SetTableValue(row, "LastUpdate", 0);
            SetTableValue(row, "Guid", Guid.NewGuid());
            SetRowValueIfPresent(row, group, "ProjNo", "project", "projNo", "projectNo");
            SetRowValueIfPresent(row, group, "DeptNo", "department", "deptNo");
            SetRowValueIfPresent(row, group, "DocDate", "docDate");
            table.Rows.Add(row);
            // The record is keyed on the location so VerifyItemChildRows can later find the row by
            // its Location column.
            writes.Add(new ItemChildWrite("openingBalances", "ItemOpeningBalance", "Location", location, "Location", location, true, ""));
        }
    }

    /// <summary>
    /// Upserts bill-of-materials rows keyed on SubItemCode. An existing row with that component
    /// code is updated in place, and otherwise a new row is built. The component code may arrive as
    /// subItemCode, componentItemCode or itemCode.
    /// </summary>
    static void ApplyItemBomChildRows(object item, IDictionary<string, object> command, IList<ItemChildWrite> writes, string itemCode)
    {
        DataTable table = GetProperty(item, "ItemBOMTable") as DataTable;
        if (table == null)
        {
            foreach (IDictionary<string, object> group in CommandObjectList(command, "bomRows"))
                writes.Add(new ItemChildWrite("bomRows", "ItemBOMTable", "SubItemCode", "", "", "", false, "ItemBOMTable not exposed by TelroNex DLL."));
            return;
        }
        foreach (IDictionary<string, object> group in CommandObjectList(command, "bomRows"))
        {
            string child = ObjectText(group, "subItemCode", "componentItemCode", "itemCode");
            if (string.IsNullOrWhiteSpace(child)) { writes.Add(new ItemChildWrite("bomRows", "ItemBOMTable", "SubItemCode", "", "", "", false, "subItemCode is required.")); continue; }
            // table.NewRow() yields a Detached row until Rows.Add is called. That state is how an
            // existing row is told apart from a new one in the next line.
            DataRow row = FindRowByText(table, new[] { "SubItemCode" }, child) ?? table.NewRow();
            bool isNew = row.RowState == DataRowState.Detached;
            // Only new rows get a temporary ItemBOMKey, so an existing row keeps its stored key.
            // Rows.Add runs only for new rows, because adding a row that is already attached would
            // throw.
            if (isNew) SetTableValue(row, "ItemBOMKey", NewItemTemporaryKey());
            SetTableValue(row, "ItemCode", itemCode);
            SetTableValue(row, "SubItemCode", child);
            SetRowValueIfPresent(row, group, "Qty", "qty");
            SetRowValueIfPresent(row, group, "OverheadCost", "overheadCost");
            SetRowValueIfPresent(row, group, "Seq", "seq");
            SetRowValueIfPresent(row, group, "CostFraction", "costFraction");
            SetRowValueIfPresent(row, group, "ItemSubCodeDesc", "description", "itemSubCodeDesc");
            if (isNew) table.Rows.Add(row);
            writes.Add(new ItemChildWrite("bomRows", "ItemBOMTable", "SubItemCode", child, "SubItemCode", child, true, ""));
        }
    }

    /// <summary>
    /// Upserts replacement-item rows keyed on ReplacementItemCode, in the same way as the BOM rows.
    /// The degree and note fields accept alternative command keys.
    /// </summary>
    static void ApplyItemReplacementRows(object item, IDictionary<string, object> command, IList<ItemChildWrite> writes, string itemCode)
    {
        DataTable table = GetProperty(item, "ItemReplacementTable") as DataTable;
        if (table == null)
        {
            foreach (IDictionary<string, object> group in CommandObjectList(command, "replacements"))
                writes.Add(new ItemChildWrite("replacements", "ItemReplacementTable", "ReplacementItemCode", "", "", "", false, "ItemReplacementTable not exposed by TelroNex DLL."));
            return;
        }
        foreach (IDictionary<string, object> group in CommandObjectList(command, "replacements"))
        {
            string replacement = ObjectText(group, "replacementItemCode", "itemCode");
            if (string.IsNullOrWhiteSpace(replacement)) { writes.Add(new ItemChildWrite("replacements", "ItemReplacementTable", "ReplacementItemCode", "", "", "", false, "replacementItemCode is required.")); continue; }
            DataRow row = FindRowByText(table, new[] { "ReplacementItemCode" }, replacement) ?? table.NewRow();
            bool isNew = row.RowState == DataRowState.Detached;
            SetTableValue(row, "ItemCode", itemCode);
            SetTableValue(row, "ReplacementItemCode", replacement);
            SetRowValueIfPresent(row, group, "ReplacementDegree", "replacementDegree", "degree");
            SetRowValueIfPresent(row, group, "Note", "note", "remark");
            // A new row gets AutoKey -1 before it is attached. Existing rows keep their stored
            // AutoKey.
            if (isNew) { SetTableValue(row, "AutoKey", -1L); table.Rows.Add(row); }
            writes.Add(new ItemChildWrite("replacements", "ItemReplacementTable", "ReplacementItemCode", replacement, "ReplacementItemCode", replacement, true, ""));
        }
    }

    /// <summary>
    /// Hands out temporary row keys from the shared itemTemporaryKeySeed. Each call returns one
    /// less than the previous value: if the seed is -5, the call stores and returns -6.
    /// </summary>
    static long NewItemTemporaryKey()
    {
        // The lock makes the decrement and read one step, so concurrent callers never receive the
        // same key.
        lock (ItemTemporaryKeyLock)
        {
            itemTemporaryKeySeed--;
            return itemTemporaryKeySeed;
        }
    }

    /// <summary>
    /// Checks each recorded write against the entity's current state. It returns "ok" (true when
    /// nothing failed, including an empty list), "verified" and "failed", each list holding
    /// write.ToResult output with the value actually read.
    /// </summary>
    static IDictionary<string, object> VerifyItemChildRows(object item, IList<ItemChildWrite> writes)
    {
        var verified = new List<object>();
        var failed = new List<object>();
        foreach (var write in writes)
        {
            // A write that was never attempted always fails, with an empty actual value.
            if (!write.Attempted) { failed.Add(write.ToResult(false, "")); continue; }
            // Entity-level UDF writes are read back through the UDF indexer. Kinds such as
            // "x.userDefinedFields" from AddDataRowUdfVerifications do not match here and go to
            // the table path below.
            if (write.Kind == "userDefinedFields")
            {
                string actualText = GetUdfValue(item, write.Key);
                bool valueMatches = ValuesMatch(write.ExpectedValue, actualText);
                if (valueMatches) verified.Add(write.ToResult(true, actualText));
                else failed.Add(write.ToResult(false, actualText));
                continue;
            }

            DataTable table = GetProperty(item, write.TableName) as DataTable;
            DataRow row = table == null ? null : FindRowByText(table, new[] { write.KeyColumn }, write.Key);
            string actual = "";
            bool matches = row != null;
            // When the write has no verify column, or the table lacks that column, finding the
            // keyed row alone counts as success.
            if (matches && !String.IsNullOrEmpty(write.VerifyColumn) && table.Columns.Contains(write.VerifyColumn))
            {
                actual = Convert.ToString(row[write.VerifyColumn], CultureInfo.InvariantCulture);
                matches = ValuesMatch(write.ExpectedValue, actual);
            }
            if (matches) verified.Add(write.ToResult(true, actual));
            else failed.Add(write.ToResult(false, actual));
        }
        return new Dictionary<string, object>
        {
            { "ok", failed.Count == 0 },
            { "verified", verified },
            { "failed", failed }
        };
    }

    /// <summary>
    /// Compares an expected and an actual value as text. An empty or null expected value matches
    /// anything.
    /// </summary>
    static bool ValuesMatch(string expected, string actual)
    {
        if (String.IsNullOrEmpty(expected)) return true;
        decimal expectedNumber;
        decimal actualNumber;
        // When both sides parse as invariant-culture decimals they are compared numerically:
        // "1.50" matches "1.5", and with NumberStyles.Any "1,000" matches "1000".
        if (decimal.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out expectedNumber) &&
            decimal.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out actualNumber))
        {
            return expectedNumber == actualNumber;
        }
        // Otherwise the text is compared ordinally without regard to case, so "Red" matches "RED".
        return String.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records item UDF writes taken from command[commandKey]. A missing or null key records
    /// nothing, and a value that is not an object records a single failed entry for the key itself.
    /// </summary>
    static void ApplyUdfWrites(object entity, IDictionary<string, object> command, IList<ItemChildWrite> writes, string commandKey)
    {
        object value;
        if (!command.TryGetValue(commandKey, out value) || value == null) return;
        IDictionary<string, object> fields = value as IDictionary<string, object>;
        if (fields == null)
        {
            writes.Add(new ItemChildWrite("userDefinedFields", "UDF", "Field", commandKey, "", "", false, "userDefinedFields must be an object."));
            return;
        }
        // The recorder delegate adapts ApplyUdfWritesCore's callback into ItemChildWrite records
        // of kind "userDefinedFields", the kind VerifyItemChildRows reads back through the UDF
        // indexer.
        ApplyUdfWritesCore(entity, fields, delegate(string field, string expected, bool attempted, string message) {
            writes.Add(new ItemChildWrite("userDefinedFields", "UDF", "Field", field, "", expected, attempted, message));
        });
    }

    /// <summary>
    /// The same flow as the item overload, but it records ArapMasterChildWrite entries instead.
    /// </summary>
    static void ApplyUdfWrites(object entity, IDictionary<string, object> command, IList<ArapMasterChildWrite> writes, string commandKey)
    {
        object value;
        if (!command.TryGetValue(commandKey, out value) || value == null) return;
        IDictionary<string, object> fields = value as IDictionary<string, object>;
        if (fields == null)
        {
            writes.Add(new ArapMasterChildWrite("userDefinedFields", commandKey, "", false, "userDefinedFields must be an object."));
            return;
        }
        ApplyUdfWritesCore(entity, fields, delegate(string field, string expected, bool attempted, string message) {
            writes.Add(new ArapMasterChildWrite("userDefinedFields", field, expected, attempted, message));
        });
    }

    /// <summary>
    /// Writes each field through the entity's UDF object and calls the recorder exactly once per
    /// field in every branch. That one-call-per-field rule is what lets callers count failures per
    /// field.
    /// </summary>
    static void ApplyUdfWritesCore(object entity, IDictionary<string, object> fields, UdfWriteRecorder recorder)
    {
        object udf = GetProperty(entity, "UDF");
        if (udf == null)
        {
            foreach (var pair in fields)
                recorder(pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture), false, "UDF property not exposed by TelroNex DLL.");
            return;
        }
        // "Item" is the reflection name of a C# indexer. The field name is passed as the index
        // argument, so the write behaves like udf[field] = value.
        PropertyInfo indexer = udf.GetType().GetProperty("Item", BindingFlags.Instance | BindingFlags.Public);
        if (indexer == null || !indexer.CanWrite)
        {
            foreach (var pair in fields)
                recorder(pair.Key, Convert.ToString(pair.Value, CultureInfo.InvariantCulture), false, "UDF indexer is not writable.");
            return;
        }
        foreach (var pair in fields)
        {
            string expected = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
            // A failure on one field is recorded and the loop moves on, so later fields are still
            // written.
            try { indexer.SetValue(udf, pair.Value, new object[] { pair.Key }); recorder(pair.Key, expected, true, ""); }
            catch (Exception ex) { recorder(pair.Key, expected, false, ExceptionRootMessage(ex)); }
        }
    }

    /// <summary>
    /// A throwing variant for callers that must not continue on UDF errors. Every field is
    /// attempted first, then one exception lists all failures. Fields written before a failure stay
    /// written.
    /// </summary>
    static void ApplyObjectUdfValuesOrThrow(object entity, IDictionary<string, object> source, string context)
    {
        object value;
        if (!source.TryGetValue("userDefinedFields", out value) || value == null) return;
        IDictionary<string, object> fields = value as IDictionary<string, object>;
        if (fields == null)
            throw new InvalidOperationException(context + " userDefinedFields must be an object.");

        var failures = new List<string>();
        ApplyUdfWritesCore(entity, fields, delegate(string field, string expected, bool attempted, string message) {
            if (!attempted) failures.Add(field + ": " + message);
        });
        if (failures.Count > 0)
            throw new InvalidOperationException(context + " UDF write failed: " + String.Join("; ", failures.ToArray()));
    }

    /// <summary>
    /// Writes UDF values straight onto DataRow columns named with a UDF_ prefix. A non-object
    /// userDefinedFields value is ignored silently here, unlike in ApplyObjectUdfValuesOrThrow.
    /// </summary>
    static void ApplyDataRowUdfValues(DataRow row, IDictionary<string, object> source)
    {
        object value;
        if (!source.TryGetValue("userDefinedFields", out value) || value == null) return;
        IDictionary<string, object> fields = value as IDictionary<string, object>;
        if (fields == null) return;
        foreach (var pair in fields)
        {
            // "Color" becomes "UDF_Color", while "udf_Color" is kept as given because the prefix
            // test ignores case.
            string column = pair.Key.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase) ? pair.Key : ("UDF_" + pair.Key);
            SetTableValue(row, column, pair.Value);
        }
    }

    /// <summary>
    /// Records verifications for values written by ApplyDataRowUdfValues without writing anything
    /// itself. It uses the same UDF_ column naming, so verification reads the same columns.
    /// </summary>
    static void AddDataRowUdfVerifications(IList<ItemChildWrite> writes, string kind, string tableName, string keyColumn, string key, IDictionary<string, object> source)
    {
        object value;
        if (!source.TryGetValue("userDefinedFields", out value) || value == null) return;
        IDictionary<string, object> fields = value as IDictionary<string, object>;
        if (fields == null) return;
        foreach (var pair in fields)
        {
            string column = pair.Key.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase) ? pair.Key : ("UDF_" + pair.Key);
            string expected = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
            // Suffixing the kind keeps these records off VerifyItemChildRows' indexer path. They
            // are checked as a table row found by keyColumn and key, comparing the UDF_ column.
            writes.Add(new ItemChildWrite(kind + ".userDefinedFields", tableName, keyColumn, key, column, expected, true, ""));
        }
    }

    /// <summary>
    /// Reads one UDF value as invariant-culture text. A missing UDF object, an unreadable indexer
    /// or any exception during the read gives "", which ValuesMatch treats as a mismatch unless the
    /// expected value is also empty.
    /// </summary>
    static string GetUdfValue(object entity, string fieldName)
    {
        object udf = GetProperty(entity, "UDF");
        if (udf == null) return "";
        PropertyInfo indexer = udf.GetType().GetProperty("Item", BindingFlags.Instance | BindingFlags.Public);
        if (indexer == null || !indexer.CanRead) return "";
        try
        {
            object value = indexer.GetValue(udf, new object[] { fieldName });
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Echoes back the current values of exactly the UDF keys the request named. The dictionary
    /// ignores case, so keys differing only by case collapse into one entry.
    /// </summary>
    static void AddRequestedUdfValues(IDictionary<string, object> result, object entity, IDictionary<string, object> source)
    {
        object value;
        if (!source.TryGetValue("userDefinedFields", out value) || value == null) return;
        IDictionary<string, object> fields = value as IDictionary<string, object>;
        if (fields == null) return;
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in fields)
            values[pair.Key] = GetUdfValue(entity, pair.Key);
        result["userDefinedFields"] = values;
    }

    /// <summary>
    /// Adds every UDF defined for tableName to the result, but only when the command asks for it.
    /// </summary>
    void AddIncludedUdfValues(IDictionary<string, object> result, object entity, string tableName, IDictionary<string, object> command)
    {
        // The first of these flags present in the command decides the result, even if a later one
        // is also present. When none is present the default is false.
        bool include = CommandBool(command, false, "includeUdf", "includeUDF", "includeUserDefinedFields", "includeUserDefined");
        if (!include) return;
        // With no table name the response still carries both keys, empty, so the reply has the
        // same shape.
        if (String.IsNullOrWhiteSpace(tableName))
        {
            result["userDefinedFields"] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            result["userDefinedFieldTable"] = "";
            return;
        }
        string[] fieldNames = UdfFieldNames(tableName);
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fieldNames)
            values[field] = GetUdfValue(entity, field);
        result["userDefinedFieldTable"] = tableName;
        result["userDefinedFields"] = values;
    }

    /// <summary>
    /// Lists field names from the data-access object's GetUDF(tableName) table. A missing method, a
    /// non-table result or any exception gives an empty array.
    /// </summary>
    string[] UdfFieldNames(string tableName)
    {
        try
        {
            object da = CreateUdfDataAccess();
            MethodInfo getUdf = da.GetType().GetMethod("GetUDF", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (getUdf == null) return new string[0];
            DataTable udf = Invoke(getUdf, da, new object[] { tableName }) as DataTable;
            if (udf == null) return new string[0];
            var names = new List<string>();
            foreach (DataRow row in udf.Rows)
            {
                // Each definition row may name the field under any of these columns. The name is
                // stripped of a UDF_ prefix and added only once, ignoring case.
                string name = FirstTableValue(row, udf, "FieldName", "Name", "Field", "ColumnName", "UDFName");
                name = NormalizeUdfFieldNameForRead(name);
                if (!String.IsNullOrWhiteSpace(name) && !ContainsIgnoreCase(names, name))
                    names.Add(name);
            }
            return names.ToArray();
        }
        catch { return new string[0]; }
    }

    /// <summary>
    /// "  UDF_Color " becomes "Color", and null becomes "", so names read from definitions match
    /// the keys used with the indexer.
    /// </summary>
    static string NormalizeUdfFieldNameForRead(string fieldName)
    {
        fieldName = (fieldName ?? "").Trim();
        return fieldName.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase) ? fieldName.Substring(4) : fieldName;
    }

    /// <summary>
    /// Parses the first listed key found in the command as a boolean, with fallback used both as
    /// the default text and as the parse fallback. A null command or no matching key returns
    /// fallback.
    /// </summary>
    static bool CommandBool(IDictionary<string, object> command, bool fallback, params string[] keys)
    {
        foreach (string key in keys)
            if (command != null && command.ContainsKey(key)) return ParseBool(Optional(command, key, fallback ? "true" : "false"), fallback);
        return fallback;
    }

    static bool ContainsIgnoreCase(IEnumerable<string> values, string target)
    {
        foreach (string value in values)
            if (String.Equals(value, target, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Reflection wraps exceptions from invoked members, so the innermost message is usually the
    /// meaningful one.
    /// </summary>
    static string ExceptionRootMessage(Exception ex)
    {
        Exception root = ex;
        while (root.InnerException != null)
            root = root.InnerException;
        return root.Message;
    }

    /// <summary>
    /// Builds the maintenance command object for a spec. Project specs use the static
    /// Create(ProjectType, session) factory with the "Project" enum value, and all others use the
    /// general command factory.
    /// </summary>
    object CreateGeneralMaintenanceCommand(GeneralMaintenanceSpec spec)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        if (spec.IsProject)
        {
            Type projectType = TelroNexAssemblyLoader.RequireType("TelroNex.GeneralMaint.Project.ProjectType");
            MethodInfo create = commandType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new[] { projectType, session.GetType() }, null);
            if (create == null) throw new MissingMethodException(commandType.FullName, "Create(ProjectType,UserSession)");
            return Invoke(create, null, new object[] { Enum.Parse(projectType, "Project"), session });
        }
        return CreateTelroNexCommand(commandType);
    }

    /// <summary>
    /// Creates or updates one general-maintenance record identified by a required code. Update
    /// fetches the existing record and throws when it is absent, while create makes a new one. The
    /// row is then filled and the record saved.
    /// </summary>
    IDictionary<string, object> SaveGeneralMaintenance(GeneralMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        // Table-style maintenance takes a separate path and never reaches the code below.
        if (spec.IsTableMaintenance)
            return SaveGeneralMaintenanceTable(spec, command, update);

        object maintenance = CreateGeneralMaintenanceCommand(spec);
        string code = RequiredAny(command, spec.CodeCommandNames);
        object item;
        if (update)
        {
            MethodInfo getItem = maintenance.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (getItem == null) throw new MissingMethodException(maintenance.GetType().FullName, spec.GetMethodName + "(string)");
            item = Invoke(getItem, maintenance, new object[] { code });
            if (item == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        else if (spec.IsProject)
        {
            Type levelType = TelroNexAssemblyLoader.RequireType("TelroNex.GeneralMaint.Project.ProjectLevel");
            MethodInfo newItem = maintenance.GetType().GetMethod(spec.NewMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { levelType, typeof(string) }, null);
            if (newItem == null) throw new MissingMethodException(maintenance.GetType().FullName, spec.NewMethodName + "(ProjectLevel,string)");
            string parentProjectNo = OptionalAny(command, new[] { "parentProjectNo", "parentProjNo", "parentCode" }, "");
            // A new project is created at level "Top" when no parent project number is given, and
            // at "Sub" under that parent otherwise.
            item = Invoke(newItem, maintenance, new object[] { Enum.Parse(levelType, String.IsNullOrEmpty(parentProjectNo) ? "Top" : "Sub"), parentProjectNo });
        }
        else
        {
            MethodInfo newItem = maintenance.GetType().GetMethod(spec.NewMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (newItem == null) throw new MissingMethodException(maintenance.GetType().FullName, spec.NewMethodName + "()");
            item = Invoke(newItem, maintenance, null);
        }

        DataRow row = GeneralMaintenanceRow(item, spec);
        // A new record's code column is set before the optional fields, so any field that maps to
        // the same column overwrites it. On update the stored code keeps its case and spacing.
        if (!update) SetGeneralMaintenanceColumn(row, spec.CodeColumnName, code);
        foreach (GeneralMaintenanceFieldSpec field in spec.Fields)
        {
            object value;
            if (TryCommandValue(command, field.CommandNames, out value))
                SetGeneralMaintenanceColumn(row, field.ColumnName, value);
        }
        // Defaults run after the command fields, then UDF columns and native master fields, so
        // each of these steps sees the values set before it.
        ApplyGeneralMaintenanceDefaults(spec, row, update);
        ApplyDataRowUdfValues(row, command);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(item, command);
        // If the spec's save method takes exactly one parameter, the item is passed to it.
        // Otherwise the item saves itself through a parameterless Save.
        MethodInfo saveWithItem = maintenance.GetType().GetMethod(spec.SaveMethodName, BindingFlags.Instance | BindingFlags.Public);
        if (saveWithItem != null && saveWithItem.GetParameters().Length == 1)
        {
            Invoke(saveWithItem, maintenance, new object[] { item });
        }
        else
        {
            InvokeNoArg(item, "Save");
        }
        // The response reports success once the save call returns, with the row's final values,
        // including defaults, under "data".
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", spec.ResultName },
            { "saved", true },
            { "updated", update },
            { "code", code },
            { "codeField", spec.CodeColumnName },
            { "data", RowObject(row) }
        };
    }
}
