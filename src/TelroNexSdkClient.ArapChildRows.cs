/*
 * Writes ARAP master branch and contact child rows into an entity's in-memory DataTables, and
 * reflects over loaded entities to build JSON-ready detail results; it also saves stock items.
 * Child rows come either from "branches"/"contacts" object lists or from flat numbered keys
 * branch1 to branch12 and contact1 to contact12, which are folded into row dictionaries first.
 * ApplyArapMasterChildRows records one ArapMasterChildWrite per requested row, and
 * VerifyArapMasterChildRows later checks that list against an entity. Command lookups try an exact
 * key first and then a case-insensitive match. SaveItem follows the same write, save, reload and
 * verify sequence for items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Upserts branch rows keyed by BranchCode, then contact rows keyed by Name, into the entity's
    /// tables in memory only; nothing is saved here. The returned list holds every requested row in
    /// that order, failures included, so VerifyArapMasterChildRows can report on each one.
    /// </summary>
    private static IList<ArapMasterChildWrite> ApplyArapMasterChildRows(object entity, IDictionary<string, object> command, string accNo)
    {
        List<ArapMasterChildWrite> writes = new List<ArapMasterChildWrite>();
        DataTable branchTable = GetProperty(entity, "BranchTable") as DataTable;
        foreach (IDictionary<string, object> branch in ArapMasterBranchRows(command))
        {
            // A missing table does not throw: each requested branch gets its own failure entry
            // with a reason, so the report still covers every row.
            if (branchTable == null)
            {
                writes.Add(new ArapMasterChildWrite("branches", "", "", false, "BranchTable not exposed by TelroNex DLL."));
                continue;
            }
            string branchCode = ObjectText(branch, "branchCode", "code");
            if (String.IsNullOrWhiteSpace(branchCode))
            {
                writes.Add(new ArapMasterChildWrite("branches", "", "", false, "branchCode is required."));
                continue;
            }
            // Existing rows are updated in place. Otherwise NewRow gives a row that is Detached
            // until Rows.Add, which is what the next line uses to tell new from existing.
            DataRow row = FindRowByText(branchTable, new[] { "BranchCode" }, branchCode) ?? branchTable.NewRow();
            bool added = row.RowState == DataRowState.Detached;
            SetTableValue(row, "AccNo", accNo);
            SetTableValue(row, "BranchCode", branchCode);
            // SetRowValueIfPresent skips empty text, so a field left out of the command keeps its
            // current value on an update.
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
            // IsActive is always written. Only false-like text gives "F"; a missing or blank value
            // gives "T", so an update that omits isActive sets the branch active again.
            SetTableValue(row, "IsActive", IsFalseText(ObjectText(branch, "isActive")) ? "F" : "T");
            SetTableValue(row, "LastUpdate", 0);
            // New rows get -1 as a long; existing rows write back their own AutoKey, passed again
            // through the column-type conversion.
            SetTableValue(row, "AutoKey", added ? (object)-1L : row["AutoKey"]);
            // The row is added only after every column is set; a row that was found already
            // belongs to the table.
            if (added) branchTable.Rows.Add(row);
            // The value recorded here is the branch name, but verification checks only that a row
            // with this BranchCode exists.
            writes.Add(new ArapMasterChildWrite("branches", branchCode, ObjectText(branch, "branchName", "name"), true, ""));
        }

        DataTable contactTable = GetProperty(entity, "ContactTable") as DataTable;
        foreach (IDictionary<string, object> contact in ArapMasterContactRows(command))
        {
            if (contactTable == null)
            {
                writes.Add(new ArapMasterChildWrite("contacts", "", "", false, "ContactTable not exposed by TelroNex DLL."));
                continue;
            }
            string name = ObjectText(contact, "name", "contactName", "contact");
            if (String.IsNullOrWhiteSpace(name))
            {
                writes.Add(new ArapMasterChildWrite("contacts", "", "", false, "contact name is required."));
                continue;
            }
            // Contacts have no code, so the name is the match key: a name that matches an existing
            // row updates that row.
            DataRow row = FindRowByText(contactTable, new[] { "Name" }, name) ?? contactTable.NewRow();
            bool added = row.RowState == DataRowState.Detached;
            SetTableValue(row, "AccNo", accNo);
            SetTableValue(row, "Name", name);
            SetRowValueIfPresent(row, contact, "Department", "department");
            SetRowValueIfPresent(row, contact, "Title", "title", "designation");
            SetRowValueIfPresent(row, contact, "MobilePhone", "mobilePhone", "mobile", "phone");
            SetRowValueIfPresent(row, contact, "DirectPhone", "directPhone", "phone1");
            SetRowValueIfPresent(row, contact, "DirectFax", "directFax", "fax");
            SetRowValueIfPresent(row, contact, "EmailAddress", "emailAddress", "email");
            SetRowValueIfPresent(row, contact, "IMAddress", "imAddress");
            SetRowValueIfPresent(row, contact, "Note", "note", "remark");
            SetRowValueIfPresent(row, contact, "OpeningBonusPoint", "openingBonusPoint");
            // Same rule as IsActive: only false-like text clears the flag, and a missing value
            // sets it to "T".
            SetTableValue(row, "IncludeInContactInfo", IsFalseText(ObjectText(contact, "includeInContactInfo")) ? "F" : "T");
            SetTableValue(row, "LastUpdate", 0);
            SetTableValue(row, "AutoKey", added ? (object)-1L : row["AutoKey"]);
            if (added) contactTable.Rows.Add(row);
            // The email is recorded as the entry's value; verification checks only that a row with
            // this Name exists.
            writes.Add(new ArapMasterChildWrite("contacts", name, ObjectText(contact, "emailAddress", "email"), true, ""));
        }
        return writes;
    }

    /// <summary>
    /// Lazy iterator: list entries come first, then numbered slots 1 to 12. A slot counts only if
    /// one of six indicator keys has non-blank text, so branch3Address2 on its own does not produce
    /// a row.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> ArapMasterBranchRows(IDictionary<string, object> command)
    {
        foreach (IDictionary<string, object> row in CommandObjectList(command, "branches"))
        {
            yield return row;
        }
        for (int index = 1; index <= 12; index++)
        {
            string prefix = "branch" + index;
            if (!HasArapCommandAny(command, prefix + "Code", prefix + "Name", prefix + "Address1", prefix + "Attention", prefix + "PhoneNumber", prefix + "EmailAddress"))
            {
                continue;
            }
            Dictionary<string, object> row = new Dictionary<string, object>();
            // Keys match the names ApplyArapMasterChildRows reads. Missing values become "", which
            // SetRowValueIfPresent skips, and a slot with no Code ends up as a "branchCode is
            // required." failure.
            row["branchCode"] = FirstArapCommandText(command, prefix + "Code");
            row["branchName"] = FirstArapCommandText(command, prefix + "Name");
            row["address1"] = FirstArapCommandText(command, prefix + "Address1");
            row["address2"] = FirstArapCommandText(command, prefix + "Address2");
            row["address3"] = FirstArapCommandText(command, prefix + "Address3");
            row["address4"] = FirstArapCommandText(command, prefix + "Address4");
            row["postCode"] = FirstArapCommandText(command, prefix + "PostCode");
            // When both keys are given, the first one wins: branch1Attention is used before
            // branch1Contact.
            row["contact"] = FirstArapCommandText(command, prefix + "Attention", prefix + "Contact");
            row["phone1"] = FirstArapCommandText(command, prefix + "PhoneNumber", prefix + "Phone1");
            row["phone2"] = FirstArapCommandText(command, prefix + "Phone2");
            row["fax1"] = FirstArapCommandText(command, prefix + "FaxNumber", prefix + "Fax1");
            row["fax2"] = FirstArapCommandText(command, prefix + "Fax2");
            row["areaCode"] = FirstArapCommandText(command, prefix + "Area", prefix + "AreaCode");
            row["salesAgent"] = FirstArapCommandText(command, prefix + "SalesAgent");
            row["purchaseAgent"] = FirstArapCommandText(command, prefix + "PurchaseAgent");
            row["emailAddress"] = FirstArapCommandText(command, prefix + "EmailAddress");
            row["mobile"] = FirstArapCommandText(command, prefix + "MobilePhone1", prefix + "Mobile");
            row["taxEntityID"] = FirstArapCommandText(command, prefix + "TaxEntityID", prefix + "SSTRegNo");
            // A slot with no Active key defaults to active.
            row["isActive"] = ParseBoolText(FirstArapCommandText(command, prefix + "Active"), true);
            yield return row;
        }
    }

    /// <summary>
    /// Same two-source pattern as ArapMasterBranchRows, using contact-prefixed keys and its own six
    /// indicator keys.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> ArapMasterContactRows(IDictionary<string, object> command)
    {
        foreach (IDictionary<string, object> row in CommandObjectList(command, "contacts"))
        {
            yield return row;
        }
        for (int index = 1; index <= 12; index++)
        {
            string prefix = "contact" + index;
            if (!HasArapCommandAny(command, prefix + "Name", prefix + "EmailAddress", prefix + "Department", prefix + "Title", prefix + "MobilePhone", prefix + "DirectPhone"))
            {
                continue;
            }
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["name"] = FirstArapCommandText(command, prefix + "Name");
            row["department"] = FirstArapCommandText(command, prefix + "Department");
            row["title"] = FirstArapCommandText(command, prefix + "Title");
            row["mobilePhone"] = FirstArapCommandText(command, prefix + "MobilePhone");
            row["directPhone"] = FirstArapCommandText(command, prefix + "DirectPhone");
            row["directFax"] = FirstArapCommandText(command, prefix + "DirectFax");
            row["emailAddress"] = FirstArapCommandText(command, prefix + "EmailAddress");
            row["imAddress"] = FirstArapCommandText(command, prefix + "IMAddress");
            // Remark is checked before Note, so the Remark text wins when both are given.
            row["note"] = FirstArapCommandText(command, prefix + "Remark", prefix + "Note");
            row["openingBonusPoint"] = FirstArapCommandText(command, prefix + "OpeningBonusPoint");
            row["includeInContactInfo"] = ParseBoolText(FirstArapCommandText(command, prefix + "IncludeInContactInfo"), true);
            yield return row;
        }
    }

    /// <summary>
    /// Returns true at the first key with non-blank text; an empty key list returns false.
    /// </summary>
    private static bool HasArapCommandAny(IDictionary<string, object> command, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (!String.IsNullOrWhiteSpace(FirstArapCommandText(command, key))) return true;
        }
        return false;
    }

    /// <summary>
    /// For each key in order: exact lookup, then a case-insensitive scan. Null and whitespace-only
    /// values are skipped so later keys still get a chance. Example: with {"Branch1Code":"HQ"} and
    /// key "branch1Code", the exact lookup misses, the scan matches, and "HQ" is returned. Returns
    /// "" when nothing qualifies.
    /// </summary>
    private static string FirstArapCommandText(IDictionary<string, object> command, params string[] keys)
    {
        if (keys == null) return "";
        foreach (string key in keys)
        {
            if (String.IsNullOrEmpty(key)) continue;
            object value;
            if (command.TryGetValue(key, out value) && value != null)
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!String.IsNullOrWhiteSpace(text)) return text;
            }
            foreach (KeyValuePair<string, object> item in command)
            {
                if (!String.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase) || item.Value == null) continue;
                string text = Convert.ToString(item.Value, CultureInfo.InvariantCulture);
                if (!String.IsNullOrWhiteSpace(text)) return text;
            }
        }
        return "";
    }

    /// <summary>
    /// Like FirstArapCommandText, but blank results are replaced by the caller's fallback.
    /// </summary>
    private static string FirstArapCommandTextOrDefault(IDictionary<string, object> command, string fallback, params string[] keys)
    {
        string value = FirstArapCommandText(command, keys);
        return String.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// Checks each write against the entity passed in. Entries not attempted always count as
    /// failed. UDF entries compare the stored value, while branch and contact entries pass as soon
    /// as a row with the key exists. "ok" is true only when nothing failed, so an empty list is ok.
    /// </summary>
    private static IDictionary<string, object> VerifyArapMasterChildRows(object entity, IList<ArapMasterChildWrite> writes)
    {
        List<object> verified = new List<object>();
        List<object> failed = new List<object>();
        DataTable branches = GetProperty(entity, "BranchTable") as DataTable;
        DataTable contacts = GetProperty(entity, "ContactTable") as DataTable;
        foreach (ArapMasterChildWrite write in writes)
        {
            if (!write.Attempted)
            {
                failed.Add(write.ToResult(false));
                continue;
            }
            if (write.Kind == "userDefinedFields")
            {
                string value = GetUdfValue(entity, write.Key);
                bool found = ValuesMatch(write.Value, value);
                if (found) verified.Add(write.ToResult(true)); else failed.Add(write.ToResult(false));
                continue;
            }
            // Any kind other than "branches" is looked up in the contact table by Name.
            DataTable table = write.Kind == "branches" ? branches : contacts;
            string keyColumn = write.Kind == "branches" ? "BranchCode" : "Name";
            bool rowFound = table != null && FindRowByText(table, new[] { keyColumn }, write.Key) != null;
            if (rowFound) verified.Add(write.ToResult(true)); else failed.Add(write.ToResult(false));
        }
        return new Dictionary<string, object> {
            { "ok", failed.Count == 0 },
            { "verified", verified },
            { "failed", failed }
        };
    }

    /// <summary>
    /// Unlike FirstArapCommandText, this stops at the first non-null value even when it is empty.
    /// Example: {"branchName":"", "name":"X"} with keys branchName, name returns "", not "X".
    /// </summary>
    private static string ObjectText(IDictionary<string, object> row, params string[] keys)
    {
        foreach (string key in keys)
        {
            object value;
            if (row.TryGetValue(key, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, object> item in row)
            {
                if (!String.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase) || item.Value == null) continue;
                return Convert.ToString(item.Value, CultureInfo.InvariantCulture);
            }
        }
        return "";
    }

    /// <summary>
    /// False-like means false, f, no or n in any case, or "0", after trimming. Blank text is not
    /// false, which is why missing flags default to true in callers.
    /// </summary>
    private static bool IsFalseText(string value)
    {
        if (String.IsNullOrWhiteSpace(value)) return false;
        string normalized = value.Trim();
        return String.Equals(normalized, "false", StringComparison.OrdinalIgnoreCase)
            || String.Equals(normalized, "f", StringComparison.OrdinalIgnoreCase)
            || String.Equals(normalized, "no", StringComparison.OrdinalIgnoreCase)
            || String.Equals(normalized, "n", StringComparison.OrdinalIgnoreCase)
            || normalized == "0";
    }

    /// <summary>
    /// Only null or empty text is skipped; whitespace-only text is still written.
    /// </summary>
    private static void SetRowValueIfPresent(DataRow row, IDictionary<string, object> source, string columnName, params string[] keys)
    {
        string value = ObjectText(source, keys);
        if (!String.IsNullOrEmpty(value)) SetTableValue(row, columnName, value);
    }

    /// <summary>
    /// Columns the table lacks are ignored without error, so optional fields such as TaxEntityID do
    /// nothing when the column is absent. Null becomes DBNull; other values are converted to the
    /// column's type.
    /// </summary>
    private static void SetTableValue(DataRow row, string columnName, object value)
    {
        if (!row.Table.Columns.Contains(columnName)) return;
        DataColumn column = row.Table.Columns[columnName];
        if (value == null)
        {
            row[columnName] = DBNull.Value;
            return;
        }
        row[columnName] = ConvertForProperty(column.DataType, value);
    }

    /// <summary>
    /// The account number is the first present key from commandKeys. The getter must be a public
    /// instance method taking one string. A missing getter or a null entity throws instead of
    /// returning an empty result.
    /// </summary>
    private IDictionary<string, object> LoadArapMasterDetail(IDictionary<string, object> command, string resultName, string dataAccessType, string getMethodName, string[] commandKeys, string source)
    {
        object access = CreateDataAccess(dataAccessType);
        string accNo = RequiredAny(command, commandKeys);
        MethodInfo method = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
        object entity = Invoke(method, access, new object[] { accNo });
        if (entity == null) throw new InvalidOperationException(resultName + " was not found: " + accNo);
        return EntityDetailResult(resultName, entity, "accNo", accNo, source, DetailMaxTableRows(command));
    }


    /// <summary>
    /// Returns 0 when includeTableData is false, so columns are reported with no rows. An explicit
    /// limit of zero or less becomes -1, meaning all rows, and the default is 100. Example:
    /// maxRows=0 gives -1, and tableRows=25 gives 25.
    /// </summary>
    private static int DetailMaxTableRows(IDictionary<string, object> command)
    {
        bool includeTable = ParseBool(Optional(command, "includeTableData", "true"), true);
        if (!includeTable) return 0;
        if (Has(command, "maxTableRows") || Has(command, "tableRows") || Has(command, "maxRows"))
        {
            int requested = OptionalInt(command, new[] { "maxTableRows", "tableRows", "maxRows" }, 100);
            return requested <= 0 ? -1 : requested;
        }
        return 100;
    }

    /// <summary>
    /// The key field is read back from the entity's ItemCode (for itemCode) or AccNo property, and
    /// falls back to the requested key when that property is absent or null.
    /// </summary>
    private static IDictionary<string, object> EntityDetailResult(string name, object entity, string keyName, string requestedKey, string source, int maxTableRows)
    {
        IDictionary<string, object> fields = EntitySimpleFields(entity);
        IDictionary<string, object> tables = EntityTables(entity, maxTableRows);
        IDictionary<string, object> objectTypes = EntityNestedObjectTypes(entity);
        Dictionary<string, object> result = new Dictionary<string, object> {
            { "ok", true },
            { "name", name },
            { keyName, EntityFieldText(fields, keyName == "itemCode" ? "ItemCode" : "AccNo", requestedKey) },
            { "companyName", EntityFieldText(fields, "CompanyName", "") },
            { "description", EntityFieldText(fields, "Description", "") },
            { "fieldCount", fields.Count },
            { "tableCount", tables.Count },
            { "objectCount", objectTypes.Count },
            { "maxTableRows", maxTableRows },
            { "source", source },
            { "fields", fields },
            { "tables", tables },
            { "nestedObjects", objectTypes }
        };
        return result;
    }

    private static string EntityFieldText(IDictionary<string, object> fields, string key, string fallback)
    {
        object value;
        return fields.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
    }

    /// <summary>
    /// Getters that throw are skipped. Null and DBNull values are kept, so an unset property still
    /// appears. Values that are not simple are left to EntityTables or EntityNestedObjectTypes.
    /// </summary>
    private static IDictionary<string, object> EntitySimpleFields(object entity)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        if (entity == null) return result;
        foreach (PropertyInfo property in entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            object value;
            try { value = property.GetValue(entity, null); }
            catch { continue; }
            if (value == null || value == DBNull.Value || IsSimpleJsonValue(value))
            {
                result[property.Name] = JsonValue(value);
            }
        }
        return result;
    }

    /// <summary>
    /// A DataTable property is reported under its own name; a DataSet becomes a map from each inner
    /// TableName to its details.
    /// </summary>
    private static IDictionary<string, object> EntityTables(object entity, int maxRows)
    {
        Dictionary<string, object> tables = new Dictionary<string, object>();
        if (entity == null) return tables;
        foreach (PropertyInfo property in entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            object value;
            try { value = property.GetValue(entity, null); }
            catch { continue; }
            DataTable table = value as DataTable;
            if (table != null)
            {
                tables[property.Name] = EntityTableDetail(table, maxRows);
                continue;
            }
            DataSet set = value as DataSet;
            if (set != null)
            {
                Dictionary<string, object> setInfo = new Dictionary<string, object>();
                foreach (DataTable nested in set.Tables)
                {
                    setInfo[nested.TableName] = EntityTableDetail(nested, maxRows);
                }
                tables[property.Name] = setInfo;
            }
        }
        return tables;
    }

    private static IDictionary<string, object> EntityTableDetail(DataTable table, int maxRows)
    {
        int totalRows = table == null ? 0 : table.Rows.Count;
        // -1 returns every row; any other limit is clamped to the range 0 to total. Example: 250
        // rows with a limit of 100 returns 100 rows, truncated true; with -1 it returns 250,
        // truncated false.
        int returnedRows = table == null ? 0 : (maxRows == -1 ? totalRows : Math.Min(totalRows, Math.Max(0, maxRows)));
        return new Dictionary<string, object> {
            { "rows", totalRows },
            { "returnedRows", returnedRows },
            { "truncated", totalRows > returnedRows },
            { "columns", TableColumns(table) },
            { "data", TableRows(table, returnedRows) }
        };
    }

    /// <summary>
    /// Covers the properties the other two reflections leave out, reporting only the runtime type
    /// name and not the value.
    /// </summary>
    private static IDictionary<string, object> EntityNestedObjectTypes(object entity)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        if (entity == null) return result;
        foreach (PropertyInfo property in entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            object value;
            try { value = property.GetValue(entity, null); }
            catch { continue; }
            if (value == null || value == DBNull.Value || IsSimpleJsonValue(value) || value is DataTable || value is DataSet) continue;
            result[property.Name] = value.GetType().FullName;
        }
        return result;
    }

    /// <summary>
    /// An update loads the item in "Edit" mode and fails if it is missing. A new item starts from a
    /// template item, "00004" unless templateItemCode is given, then takes the requested code.
    /// </summary>
    private IDictionary<string, object> SaveItem(IDictionary<string, object> command, bool update)
    {
        object access = CreateDataAccess("TelroNex.Stock.Item.ItemDataAccess");
        string itemCode = Required(command, "itemCode");
        object entity;
        if (update)
        {
            entity = LoadItemEntity(access, itemCode, "Edit");
            if (entity == null) throw new InvalidOperationException("item was not found: " + itemCode);
        }
        else
        {
            entity = NewItemFromTemplateOrBlank(access, Optional(command, "templateItemCode", "00004"));
            SetProperty(entity, "ItemCode", itemCode);
            // Clears tables copied from the template so the template's child rows are not carried
            // into the new item.
            ClearCopiedNewItemTables(entity);
        }

        SetPropertyIfCommandValue(entity, "Description", command, "description");
        SetPropertyIfCommandValue(entity, "Desc2", command, "desc2");
        SetPropertyIfCommandValue(entity, "FurtherDescription", command, "furtherDescription");
        if (!update)
        {
            // New items default the base UOM to "SET", and the sales, purchase and report UOMs
            // default to the base UOM.
            string baseUom = Optional(command, "baseUom", "SET");
            SetProperty(entity, "BaseUom", baseUom);
            SetProperty(entity, "SalesUom", Optional(command, "salesUom", baseUom));
            SetProperty(entity, "PurchaseUom", Optional(command, "purchaseUom", baseUom));
            SetProperty(entity, "ReportUom", Optional(command, "reportUom", baseUom));
            EnsureItemBaseUom(entity, baseUom);
        }
        else
        {
            // On update, each UOM changes only when the command supplies it.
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
        NativeFieldWriteReport nativeFieldWrites = ApplyNativeMasterFields(entity, command);
        ApplyExtraItemUoms(entity, command);
        if (!update)
        {
            // For new items the UOM properties are set again after the native fields and extra
            // UOMs are applied, so the command values or defaults are what gets saved.
            string baseUom = Optional(command, "baseUom", "SET");
            SetProperty(entity, "BaseUom", baseUom);
            SetProperty(entity, "SalesUom", Optional(command, "salesUom", baseUom));
            SetProperty(entity, "PurchaseUom", Optional(command, "purchaseUom", baseUom));
            SetProperty(entity, "ReportUom", Optional(command, "reportUom", baseUom));
        }
        ApplyItemBatchRows(entity, command);
        // The UDF writes are appended to this same list, so one verification pass covers child
        // rows and UDFs.
        IList<ItemChildWrite> childWrites = ApplyItemChildRows(entity, command, itemCode);
        ApplyUdfWrites(entity, command, childWrites, "userDefinedFields");

        // SaveData is resolved on the entity's runtime type and a string, which receives
        // config.User.
        MethodInfo saveMethod = access.GetType().GetMethod("SaveData", BindingFlags.Instance | BindingFlags.Public, null, new[] { entity.GetType(), typeof(string) }, null);
        if (saveMethod == null) throw new MissingMethodException(access.GetType().FullName, "SaveData(ItemEntity,string)");
        object result = Invoke(saveMethod, access, new object[] { entity, config.User });
        // Reloading in "View" mode means verification reads what TelroNex stored, not the edited
        // in-memory entity.
        object verifyView = LoadItemEntity(access, itemCode, "View");
        IDictionary<string, object> childVerification = VerifyItemChildRows(verifyView, childWrites);
        // "ok" reflects only the child-row check; "saved" is true whenever SaveData returned
        // without throwing.
        bool childOk = (bool)childVerification["ok"];
        Dictionary<string, object> save = new Dictionary<string, object> {
            { "ok", childOk },
            { "name", "item" },
            { "saved", true },
            { "updated", update },
            { "message", childOk ? "Saved and requested item child rows verified." : "Saved, but one or more requested item child rows did not persist in TelroNex read-back." },
            { "itemCode", GetPropertyText(verifyView, "ItemCode") },
            { "description", GetPropertyText(verifyView, "Description") },
            { "baseUom", GetPropertyText(verifyView, "BaseUom") },
            { "uomCount", GetPropertyText(verifyView, "UomCount") },
            { "saveResultType", result == null ? "" : result.GetType().FullName },
            { "writeVerification", new Dictionary<string, object> { { "childRows", childVerification } } }
        };
        AddNativeFieldWriteResult(save, nativeFieldWrites, verifyView);
        return save;
    }
}
