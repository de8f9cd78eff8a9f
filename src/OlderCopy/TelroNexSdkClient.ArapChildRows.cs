/*
 * Writes branch and contact rows from a command dictionary into an account entity's DataTables,
 * checks those writes against a reloaded entity, builds a JSON-ready detail view of an account
 * entity by reflection, and saves stock items. ApplyArapMasterChildRows returns one
 * ArapMasterChildWrite per requested row, and VerifyArapMasterChildRows later looks each record's
 * key up in the reloaded tables. Command values are read through ObjectText or
 * FirstArapCommandText, which try an exact key and then a case-insensitive match. The detail path
 * sorts an entity's public properties into simple fields, tables and other objects. SaveItem loads
 * or creates an item, applies fields and child rows, saves, reloads and verifies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Upserts rows in place without saving. A branch is matched by BranchCode and a contact by
    /// Name. An unmatched request gets a fresh NewRow that is added to the table only after its
    /// values are set. Every requested row yields exactly one write record, marked not attempted
    /// with a reason when the table is absent or the key is blank.
    /// </summary>
    private static IList<ArapMasterChildWrite> ApplyArapMasterChildRows(object entity, IDictionary<string, object> command, string accNo)
    {
        var writes = new List<ArapMasterChildWrite>();

        // A missing or non-DataTable BranchTable turns each branch request into a failed record
        // instead of throwing, so contact rows are still processed.
        var branchTable = GetProperty(entity, "BranchTable") as DataTable;
        foreach (var branch in ArapMasterBranchRows(command))
        {
            if (branchTable == null)
            {
                writes.Add(new ArapMasterChildWrite("branches", "", "", false, "BranchTable not exposed by TelroNex DLL."));
                continue;
            }

            // The code is required because it is the match key here and again in
            // VerifyArapMasterChildRows.
            var branchCode = ObjectText(branch, "branchCode", "code");
            if (string.IsNullOrWhiteSpace(branchCode))
            {
                writes.Add(new ArapMasterChildWrite("branches", "", "", false, "branchCode is required."));
                continue;
            }

            // A row found by its code is reused. Otherwise NewRow returns a Detached row, and that
            // Detached state is how isNew is decided.
            var row = FindRowByText(branchTable, new[] { "BranchCode" }, branchCode) ?? branchTable.NewRow();
            var isNew = row.RowState == DataRowState.Detached;
            SetTableValue(row, "AccNo", accNo);
            SetTableValue(row, "BranchCode", branchCode);
            // Columns are only overwritten when the command supplies non-empty text, so updating
            // an existing branch keeps the fields the command omits.
            SetRowValueIfPresent(row, branch, "BranchName", "branchName", "name");
            SetRowValueIfPresent(row, branch, "Address1", "address1");
            SetRowValueIfPresent(row, branch, "Address2", "address2");
            SetRowValueIfPresent(row, branch, "Address3", "address3");
            SetRowValueIfPresent(row, branch, "Address4", "address4");
            SetRowValueIfPresent(row, branch, "PostCode", "postCode", "postcode");
            SetRowValueIfPresent(row, branch, "Contact", "contact", "attention");
            SetRowValueIfPresent(row, branch, "Phone1", "phone1", "phone");
            SetRowValueIfPresent(row, branch, "Phone2", "phone2");
            SetRowValueIfPresent(row, branch, "Fax1", "fax1", "fax");
            SetRowValueIfPresent(row, branch, "Fax2", "fax2");
            SetRowValueIfPresent(row, branch, "AreaCode", "areaCode", "area");
            SetRowValueIfPresent(row, branch, "SalesAgent", "salesAgent");
            SetRowValueIfPresent(row, branch, "PurchaseAgent", "purchaseAgent");
            SetRowValueIfPresent(row, branch, "EmailAddress", "emailAddress", "email");
            SetRowValueIfPresent(row, branch, "Mobile", "mobile", "mobilePhone");
            SetRowValueIfPresent(row, branch, "TaxEntityID", "taxEntityID", "taxEntityId");
            // An absent isActive reads as "", which IsFalseText does not treat as false. So "no"
            // gives "F", while a missing value gives "T" even on an existing inactive row.
            SetTableValue(row, "IsActive", IsFalseText(ObjectText(branch, "isActive")) ? "F" : "T");
            SetTableValue(row, "LastUpdate", 0);
            // New rows get AutoKey -1. Existing rows have their own AutoKey written back, which
            // SetTableValue converts to the column type.
            SetTableValue(row, "AutoKey", isNew ? -1L : row["AutoKey"]);
            if (isNew) branchTable.Rows.Add(row);
            // Key holds the branch code that verification searches for. Value holds the branch
            // name text.
            writes.Add(new ArapMasterChildWrite("branches", branchCode, ObjectText(branch, "branchName", "name"), true, ""));
        }

        var contactTable = GetProperty(entity, "ContactTable") as DataTable;
        foreach (var contact in ArapMasterContactRows(command))
        {
            if (contactTable == null)
            {
                writes.Add(new ArapMasterChildWrite("contacts", "", "", false, "ContactTable not exposed by TelroNex DLL."));
                continue;
            }

            // The name is the match key, taken from the first of name, contactName or contact that
            // is present.
            var name = ObjectText(contact, "name", "contactName", "contact");
            if (string.IsNullOrWhiteSpace(name))
            {
                writes.Add(new ArapMasterChildWrite("contacts", "", "", false, "contact name is required."));
                continue;
            }

            var row = FindRowByText(contactTable, new[] { "Name" }, name) ?? contactTable.NewRow();
            var isNew = row.RowState == DataRowState.Detached;
            SetTableValue(row, "AccNo", accNo);
            SetTableValue(row, "Name", name);
            SetRowValueIfPresent(row, contact, "Department", "department");
            SetRowValueIfPresent(row, contact, "Title", "title", "designation");
            // Keys are tried in order. A contact given only "phone" fills MobilePhone, and
            // "phone1" fills DirectPhone.
            SetRowValueIfPresent(row, contact, "MobilePhone", "mobilePhone", "mobile", "phone");
            SetRowValueIfPresent(row, contact, "DirectPhone", "directPhone", "phone1");
            SetRowValueIfPresent(row, contact, "DirectFax", "directFax", "fax");
            SetRowValueIfPresent(row, contact, "EmailAddress", "emailAddress", "email");
            SetRowValueIfPresent(row, contact, "IMAddress", "imAddress");
            SetRowValueIfPresent(row, contact, "Note", "note", "remark");
            SetRowValueIfPresent(row, contact, "OpeningBonusPoint", "openingBonusPoint");
            SetTableValue(row, "IncludeInContactInfo", IsFalseText(ObjectText(contact, "includeInContactInfo")) ? "F" : "T");
            SetTableValue(row, "LastUpdate", 0);
            SetTableValue(row, "AutoKey", isNew ? -1L : row["AutoKey"]);
            if (isNew) contactTable.Rows.Add(row);
            // For contacts, the record's Value holds the email text rather than a name.
            writes.Add(new ArapMasterChildWrite("contacts", name, ObjectText(contact, "emailAddress", "email"), true, ""));
        }

        return writes;
    }

    /// <summary>
    /// Yields the "branches" list and then the "branchRows" list, so a command carrying both gets
    /// both processed in that order.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> ArapMasterBranchRows(IDictionary<string, object> command)
    {
        foreach (var item in CommandObjectList(command, "branches")) yield return item;
        foreach (var item in CommandObjectList(command, "branchRows")) yield return item;
    }

    /// <summary>
    /// Contact requests can arrive under any of three keys, and all three lists are concatenated.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> ArapMasterContactRows(IDictionary<string, object> command)
    {
        foreach (var item in CommandObjectList(command, "contacts")) yield return item;
        foreach (var item in CommandObjectList(command, "contactPersons")) yield return item;
        foreach (var item in CommandObjectList(command, "contactRows")) yield return item;
    }

    /// <summary>
    /// Returns true as soon as one key resolves to non-blank text. An empty key list returns false.
    /// </summary>
    private static bool HasArapCommandAny(IDictionary<string, object> command, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(FirstArapCommandText(command, key))) return true;
        }

        return false;
    }

    /// <summary>
    /// For each key in turn, tries an exact lookup and then a case-insensitive scan. Values whose
    /// text is blank are skipped, so the next key gets a chance. Example: with {"AccNo":"C1"} and
    /// key "accNo", the exact lookup misses and the scan returns "C1". Null or empty keys are
    /// ignored.
    /// </summary>
    private static string FirstArapCommandText(IDictionary<string, object> command, params string[] keys)
    {
        if (keys == null) return "";
        foreach (var key in keys)
        {
            if (string.IsNullOrEmpty(key)) continue;
            object value;
            if (command.TryGetValue(key, out value) && value != null)
            {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
            foreach (var pair in command)
            {
                if (!string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase) || pair.Value == null) continue;
                var text = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
        }

        return "";
    }

    /// <summary>
    /// Whitespace-only text counts as missing, so the fallback is returned.
    /// </summary>
    private static string FirstArapCommandTextOrDefault(IDictionary<string, object> command, string fallback, params string[] keys)
    {
        var text = FirstArapCommandText(command, keys);
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Expects an entity reloaded after saving. Records that were not attempted always fail.
    /// userDefinedFields records compare the value read back with the requested value. Other
    /// records only need a row with the same key to exist. ok is true when nothing failed, so an
    /// empty write list also gives ok true.
    /// </summary>
    private static IDictionary<string, object> VerifyArapMasterChildRows(object entity, IList<ArapMasterChildWrite> writes)
    {
        var verified = new List<object>();
        var failed = new List<object>();
        var branchTable = GetProperty(entity, "BranchTable") as DataTable;
        var contactTable = GetProperty(entity, "ContactTable") as DataTable;
        foreach (var write in writes)
        {
            if (!write.Attempted)
            {
                failed.Add(write.ToResult(false));
                continue;
            }

            // These records are not created in this file's methods, but they share the same
            // verification list.
            if (write.Kind == "userDefinedFields")
            {
                var actualValue = GetUdfValue(entity, write.Key);
                var ok = ValuesMatch(write.Value, actualValue);
                if (ok) verified.Add(write.ToResult(true)); else failed.Add(write.ToResult(false));
                continue;
            }

            // Any kind other than "branches" is checked in ContactTable by Name.
            var table = write.Kind == "branches" ? branchTable : contactTable;
            var matchColumn = write.Kind == "branches" ? "BranchCode" : "Name";
            // Only the key's presence is checked. Column values written earlier are not compared.
            var exists = table != null && FindRowByText(table, new[] { matchColumn }, write.Key) != null;
            if (exists) verified.Add(write.ToResult(true)); else failed.Add(write.ToResult(false));
        }

        return new Dictionary<string, object>
        {
            { "ok", failed.Count == 0 },
            { "verified", verified },
            { "failed", failed }
        };
    }

    /// <summary>
    /// Looks the key up by exact match only, unlike ObjectText. Values that are not enumerable, and
    /// items that are not IDictionary&lt;string, object&gt;, are silently dropped. A string value
    /// enumerates characters, so it yields nothing.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> CommandObjectList(IDictionary<string, object> command, string key)
    {
        object value;
        if (!command.TryGetValue(key, out value) || value == null) yield break;
        var list = value as IEnumerable;
        if (list == null) yield break;
        foreach (var item in list)
        {
            var row = item as IDictionary<string, object>;
            if (row != null) yield return row;
        }
    }

    /// <summary>
    /// Returns the first key whose value is non-null, even when its text is empty. With
    /// {"branchName":"", "name":"X"} and keys branchName and name, the result is "", so "X" is
    /// never reached. Each key gets a case-insensitive scan before the next key is tried.
    /// </summary>
    private static string ObjectText(IDictionary<string, object> row, params string[] keys)
    {
        object value;
        foreach (var key in keys)
        {
            if (row.TryGetValue(key, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture);
            foreach (var pair in row)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase) && pair.Value != null)
                    return Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
            }
        }

        return "";
    }

    /// <summary>
    /// Trims, then accepts false, f, no or n in any case, or "0". Null or blank input is not false.
    /// </summary>
    private static bool IsFalseText(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        return string.Equals(text, "false", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "f", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "no", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(text, "n", StringComparison.OrdinalIgnoreCase) ||
            text == "0";
    }

    /// <summary>
    /// Uses IsNullOrEmpty, so whitespace-only text is still written while empty text leaves the
    /// column unchanged.
    /// </summary>
    private static void SetRowValueIfPresent(DataRow row, IDictionary<string, object> source, string columnName, params string[] keys)
    {
        var value = ObjectText(source, keys);
        if (!string.IsNullOrEmpty(value))
        {
            SetTableValue(row, columnName, value);
        }
    }

    private static void SetTableValue(DataRow row, string columnName, object value)
    {
        // Columns the table lacks are silently ignored, so one mapping works across tables with
        // fewer columns.
        if (!row.Table.Columns.Contains(columnName)) return;
        var column = row.Table.Columns[columnName];
        if (value == null)
        {
            row[columnName] = DBNull.Value;
            return;
        }

        // Non-null values are converted to the column's DataType by ConvertForProperty. Null
        // becomes DBNull.
        row[columnName] = ConvertForProperty(column.DataType, value);
    }

    /// <summary>
    /// Creates the data access object by type name and reads the account number from the first
    /// matching command key. It then invokes a public instance method taking one string. A missing
    /// method and a null entity both throw before any result is built.
    /// </summary>
    private IDictionary<string, object> LoadArapMasterDetail(
        IDictionary<string, object> command,
        string resultName,
        string dataAccessType,
        string getMethodName,
        string[] commandKeys,
        string source)
    {
        var access = CreateDataAccess(dataAccessType);
        var accNo = RequiredAny(command, commandKeys);
        var method = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
        var entity = Invoke(method, access, new object[] { accNo });
        if (entity == null) throw new InvalidOperationException(resultName + " was not found: " + accNo);
        return EntityDetailResult(resultName, entity, "accNo", accNo, source, DetailMaxTableRows(command));
    }

    /// <summary>
    /// Returns 0 when includeTableData is false. If any row-limit key is present, that value is
    /// used with 100 as its fallback, and zero or negative values become -1, meaning all rows.
    /// Example: maxRows=0 gives -1, and no limit key gives 100.
    /// </summary>
    private static int DetailMaxTableRows(IDictionary<string, object> command)
    {
        var includeTables = ParseBool(Optional(command, "includeTableData", "true"), true);
        if (!includeTables) return 0;
        if (Has(command, "maxTableRows") || Has(command, "tableRows") || Has(command, "maxRows"))
        {
            var configured = OptionalInt(command, new[] { "maxTableRows", "tableRows", "maxRows" }, 100);
            return configured <= 0 ? -1 : configured;
        }

        return 100;
    }

    /// <summary>
    /// The key field shows the entity's ItemCode when keyName is "itemCode" and AccNo otherwise. It
    /// falls back to the requested key when that property is absent or null.
    /// </summary>
    private static IDictionary<string, object> EntityDetailResult(
        string name,
        object entity,
        string keyName,
        string requestedKey,
        string source,
        int maxTableRows)
    {
        var fields = EntitySimpleFields(entity);
        var tables = EntityTables(entity, maxTableRows);
        var nested = EntityNestedObjectTypes(entity);
        var result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { keyName, EntityFieldText(fields, keyName == "itemCode" ? "ItemCode" : "AccNo", requestedKey) },
            { "companyName", EntityFieldText(fields, "CompanyName", "") },
            { "description", EntityFieldText(fields, "Description", "") },
            { "fieldCount", fields.Count },
            { "tableCount", tables.Count },
            { "objectCount", nested.Count },
            { "maxTableRows", maxTableRows },
            { "source", source },
            { "fields", fields },
            { "tables", tables },
            { "nestedObjects", nested }
        };
        return result;
    }

    private static string EntityFieldText(IDictionary<string, object> fields, string key, string fallback)
    {
        object value;
        return fields.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
    }

    /// <summary>
    /// Reads every readable, non-indexed public property and skips getters that throw. Only null,
    /// DBNull and simple values are kept, converted by JsonValue. Tables and other objects are left
    /// to EntityTables and EntityNestedObjectTypes.
    /// </summary>
    private static IDictionary<string, object> EntitySimpleFields(object entity)
    {
        var result = new Dictionary<string, object>();
        if (entity == null) return result;
        foreach (var property in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            object value;
            try
            {
                value = property.GetValue(entity, null);
            }
            catch
            {
                continue;
            }
            if (value == null || value == DBNull.Value || IsSimpleJsonValue(value))
            {
                result[property.Name] = JsonValue(value);
            }
        }
        return result;
    }

    private static IDictionary<string, object> EntityTables(object entity, int maxRows)
    {
        var result = new Dictionary<string, object>();
        if (entity == null) return result;
        foreach (var property in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            object value;
            try
            {
                value = property.GetValue(entity, null);
            }
            catch
            {
                continue;
            }
            // A DataTable property becomes one detail entry. A DataSet becomes a nested dictionary
            // keyed by each table's TableName.
            var table = value as DataTable;
            if (table != null)
            {
                result[property.Name] = EntityTableDetail(table, maxRows);
                continue;
            }
            var dataSet = value as DataSet;
            if (dataSet != null)
            {
                var tables = new Dictionary<string, object>();
                foreach (DataTable childTable in dataSet.Tables)
                {
                    tables[childTable.TableName] = EntityTableDetail(childTable, maxRows);
                }
                result[property.Name] = tables;
            }
        }
        return result;
    }

    private static IDictionary<string, object> EntityTableDetail(DataTable table, int maxRows)
    {
        var rows = table == null ? 0 : table.Rows.Count;
        // Example: 250 rows with maxRows 100 returns 100 rows with truncated true. maxRows -1
        // returns all 250. maxRows 0 returns no data but still lists columns. A null table gives
        // 0.
        var returned = table == null ? 0 : maxRows == -1 ? rows : Math.Min(rows, Math.Max(0, maxRows));
        return new Dictionary<string, object>
        {
            { "rows", rows },
            { "returnedRows", returned },
            { "truncated", rows > returned },
            { "columns", TableColumns(table) },
            { "data", TableRows(table, returned) }
        };
    }

    /// <summary>
    /// Records only the runtime type name of each remaining property value, without reading inside
    /// it.
    /// </summary>
    private static IDictionary<string, object> EntityNestedObjectTypes(object entity)
    {
        var result = new Dictionary<string, object>();
        if (entity == null) return result;
        foreach (var property in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            object value;
            try
            {
                value = property.GetValue(entity, null);
            }
            catch
            {
                continue;
            }
            if (value == null || value == DBNull.Value || IsSimpleJsonValue(value) || value is DataTable || value is DataSet) continue;
            result[property.Name] = value.GetType().FullName;
        }
        return result;
    }

    /// <summary>
    /// Saves an item through SaveData, then reloads it in View mode to report fields and verify
    /// child rows. The result's ok reflects that verification, while saved is true whenever
    /// SaveData returned without throwing.
    /// </summary>
    private IDictionary<string, object> SaveItem(IDictionary<string, object> command, bool update)
    {
        var access = CreateDataAccess("TelroNex.Stock.Item.ItemDataAccess");
        var itemCode = Required(command, "itemCode");
        object entity;
        if (update)
        {
            // For an update, a missing item throws before anything is changed.
            entity = LoadItemEntity(access, itemCode, "Edit");
            if (entity == null) throw new InvalidOperationException("item was not found: " + itemCode);
        }
        else
        {
            // New items start from the given template code or a fixed default code. ItemCode is
            // then overwritten and ClearCopiedNewItemTables runs before any command values are
            // applied.
            var templateItemCode = Optional(command, "templateItemCode", "00004");
            entity = NewItemFromTemplateOrBlank(access, templateItemCode);
            SetProperty(entity, "ItemCode", itemCode);
            ClearCopiedNewItemTables(entity);
        }

        SetPropertyIfCommandValue(entity, "Description", command, "description");
        SetPropertyIfCommandValue(entity, "Desc2", command, "desc2");
        SetPropertyIfCommandValue(entity, "FurtherDescription", command, "furtherDescription");
        if (!update)
        {
            // On create, all four UOMs default to baseUom, which itself has a fixed default. For
            // example, baseUom "PCS" without salesUom gives SalesUom "PCS".
            var uom = Optional(command, "baseUom", "SET");
            SetProperty(entity, "BaseUom", uom);
            SetProperty(entity, "SalesUom", Optional(command, "salesUom", uom));
            SetProperty(entity, "PurchaseUom", Optional(command, "purchaseUom", uom));
            SetProperty(entity, "ReportUom", Optional(command, "reportUom", uom));
            EnsureItemBaseUom(entity, uom);
        }
        else
        {
            // On update, only the UOMs the command supplies are changed.
            SetPropertyIfCommandValue(entity, "BaseUom", command, "baseUom");
            SetPropertyIfCommandValue(entity, "SalesUom", command, "salesUom");
            SetPropertyIfCommandValue(entity, "PurchaseUom", command, "purchaseUom");
            SetPropertyIfCommandValue(entity, "ReportUom", command, "reportUom");
        }
        SetPropertyIfCommandValue(entity, "ItemGroup", command, "itemGroup");
        SetPropertyIfCommandValue(entity, "ItemType", command, "itemType");
        SetPropertyIfCommandValue(entity, "TaxCode", command, "taxCode");
        SetPropertyIfCommandValue(entity, "PurchaseTaxCode", command, "purchaseTaxCode");
        SetPropertyIfCommandValue(entity, "IsSalesItem", command, "isSalesItem");
        SetPropertyIfCommandValue(entity, "IsPurchaseItem", command, "isPurchaseItem");
        SetPropertyIfCommandValue(entity, "StockControl", command, "stockControl");
        SetPropertyIfCommandValue(entity, "HasBatchNo", command, "hasBatchNo");
        SetPropertyIfCommandValue(entity, "HasSerialNo", command, "hasSerialNo");
        SetPropertyIfCommandValue(entity, "SNFormatName", command, "snFormatName");
        SetPropertyIfCommandValue(entity, "IsActive", command, "isActive");
        var nativeFieldReport = ApplyNativeMasterFields(entity, command);
        ApplyExtraItemUoms(entity, command);
        // The same UOM values are assigned again after native fields and extra UOMs are applied,
        // so these four properties end with the command's values whatever those steps set.
        if (!update)
        {
            var uom = Optional(command, "baseUom", "SET");
            SetProperty(entity, "BaseUom", uom);
            SetProperty(entity, "SalesUom", Optional(command, "salesUom", uom));
            SetProperty(entity, "PurchaseUom", Optional(command, "purchaseUom", uom));
            SetProperty(entity, "ReportUom", Optional(command, "reportUom", uom));
        }
        ApplyItemBatchRows(entity, command);
        var childWrites = ApplyItemChildRows(entity, command, itemCode);
        ApplyUdfWrites(entity, command, childWrites, "userDefinedFields");
        // The lookup needs an overload taking the entity's exact runtime type and a string. The
        // configured user is passed as that string.
        var method = access.GetType().GetMethod("SaveData", BindingFlags.Instance | BindingFlags.Public, null, new[] { entity.GetType(), typeof(string) }, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, "SaveData(ItemEntity,string)");
        var saveResult = Invoke(method, access, new object[] { entity, config.User });
        // Verification and the reported fields come from this reloaded entity, not from the one
        // that was saved.
        var refreshed = LoadItemEntity(access, itemCode, "View");
        var writeVerification = VerifyItemChildRows(refreshed, childWrites);
        var verified = (bool)writeVerification["ok"];
        var result = new Dictionary<string, object>
        {
            { "ok", verified },
            { "name", "item" },
            { "saved", true },
            { "updated", update },
            { "message", verified ? "Saved and requested item child rows verified." : "Saved, but one or more requested item child rows did not persist in TelroNex read-back." },
            { "itemCode", GetPropertyText(refreshed, "ItemCode") },
            { "description", GetPropertyText(refreshed, "Description") },
            { "baseUom", GetPropertyText(refreshed, "BaseUom") },
            { "uomCount", GetPropertyText(refreshed, "UomCount") },
            { "saveResultType", saveResult == null ? "" : saveResult.GetType().FullName },
            { "writeVerification", new Dictionary<string, object> { { "childRows", writeVerification } } }
        };
        AddNativeFieldWriteResult(result, nativeFieldReport, refreshed);
        return result;
    }
}
