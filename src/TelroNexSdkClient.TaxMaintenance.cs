/*
 * Creates, reads and saves stock documents, stock maintenance records and tax maintenance records,
 * and reads GST/SST settings and processor tables, all by reflection on types that
 * TelroNexAssemblyLoader.RequireType resolves by name and CreateTelroNexCommand instantiates. Each
 * public maintenance entry point looks up a spec by its command string and then requires that
 * string to fill the spec's slot for that operation (list, get, create or update), so the spec
 * decides type, method and column names. Every operation returns a string-keyed dictionary with
 * "ok" and "name" plus its payload. Tax reads try SQL candidates in turn and return a one-row
 * message table when all fail. Guarded specs and the GST/SST settings and processor write entry
 * points return ok=false dictionaries and touch no data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Collections;
using System.Reflection;
using System.IO.Compression;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Does nothing when "autoUpdateMethod" is blank or the entity has no writable public instance
    /// property of that name. Enum.Parse runs with ignoreCase true, so "manual" and "Manual" pick
    /// the same member. A name that matches no member throws ArgumentException, as does a property
    /// type that is not an enum.
    /// </summary>
    private static void ApplyItemBomAutoUpdateMethod(object entity, IDictionary<string, object> command)
    {
        string value = Optional(command, "autoUpdateMethod", "");
        if (string.IsNullOrWhiteSpace(value)) return;
        PropertyInfo property = entity.GetType().GetProperty("ItemBomAutoUpdateMethod", BindingFlags.Public | BindingFlags.Instance);
        if (property == null || !property.CanWrite) return;
        property.SetValue(entity, Enum.Parse(property.PropertyType, value, true), null);
    }

    /// <summary>
    /// Builds a new stock document of spec.CommandTypeName and saves it only when save is true.
    /// Otherwise the result name gets a "Validation" suffix, so a ResultName of "x" becomes
    /// "xValidation". The header and master fields are written before the detail lines are added,
    /// and the recalculation calls come after the lines so that costs and totals include them.
    /// </summary>
    private IDictionary<string, object> BuildManufacturingStockDocument(
        IDictionary<string, object> command,
        bool save,
        ManufacturingStockDocumentSpec spec)
    {
        object document = CreateStockDocument(spec.CommandTypeName);
        SetCommonStockHeader(document, command);
        SetProperty(document, "ItemCode", Required(command, "itemCode"));
        SetProperty(document, "Location", Required(command, "location"));
        // An absent "qty" defaults to the text "1", which ParseDecimal turns into 1.
        SetProperty(document, "Qty", ParseDecimal(Optional(command, "qty", "1")));
        SetPropertyIfCommandValue(document, "BatchNo", command, "batchNo");
        SetPropertyIfCommandValue(document, "ProjNo", command, "projNo");
        SetPropertyIfCommandValue(document, "DeptNo", command, "deptNo");
        SetPropertyIfCommandValue(document, "IsMultilevel", command, "isMultilevel");
        // The spec supplies the property name, so the same "cost" command key lands on a different
        // property for each document type.
        SetPropertyIfCommandValue(document, spec.CostPropertyName, command, "cost");
        SetPropertyIfCommandValue(document, "ItemCost", command, "itemCost");
        SetPropertyIfCommandValue(document, "CostOptions", command, "costOptions");
        // Captured here and reported later through AddNativeFieldWriteResult, once the document
        // has been recalculated and possibly saved.
        NativeFieldWriteReport nativeFieldWrites = ApplyNativeMasterFields(document, command);
        AddManufacturingStockCreateDetails(document, command);
        // The order matters: per-line unit costs are refreshed first, then the subtotal, then the
        // full recalculation.
        InvokeNoArgIfExists(document, "UpdateDetailUnitCost");
        InvokeNoArgIfExists(document, "UpdateSubTotal");
        InvokeNoArgIfExists(document, "RecalcAll");
        if (save) InvokeNoArg(document, "Save");
        IDictionary<string, object> result = StockDocumentResult(save ? spec.ResultName : spec.ResultName + "Validation", document, save);
        AddNativeFieldWriteResult(result, nativeFieldWrites, document);
        return result;
    }

    /// <summary>
    /// detailCount is the package's own DetailCount property as text, while detailRows counts the
    /// rows in the table that FindDetailTable finds (0 when it finds none). The two can therefore
    /// disagree.
    /// </summary>
    private IDictionary<string, object> ItemPackageResult(string name, object package, bool saved)
    {
        DataTable details = FindDetailTable(package);
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true }, { "name", name }, { "saved", saved },
            { "packageCode", GetPropertyText(package, "PackageCode") },
            { "docKey", GetPropertyText(package, "DocKey") },
            { "description", GetPropertyText(package, "Description") },
            { "unitPrice", GetPropertyText(package, "UnitPrice") },
            { "netTotal", GetPropertyText(package, "NetTotal") },
            { "detailCount", GetPropertyText(package, "DetailCount") },
            { "detailRows", details == null ? 0 : details.Rows.Count }
        };
        // The detail table may be null here; these helpers receive it as it is.
        AddFirstLineFields(result, details);
        AddLineItems(result, details);
        return result;
    }

    /// <summary>
    /// Same result shape as ItemPackageResult, but the detail rows come from the SubItemBomTable
    /// property. The "as" cast gives null when that property is missing or is not a DataTable, and
    /// detailRows then reports 0.
    /// </summary>
    private IDictionary<string, object> ItemBomResult(string name, object entity, bool saved)
    {
        DataTable details = GetProperty(entity, "SubItemBomTable") as DataTable;
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true }, { "name", name }, { "saved", saved },
            { "itemCode", GetPropertyText(entity, "ItemCode") },
            { "description", GetPropertyText(entity, "Description") },
            { "assemblyCost", GetPropertyText(entity, "AssemblyCost") },
            { "finishGoodCost", GetPropertyText(entity, "FinishGoodCost") },
            { "detailCount", GetPropertyText(entity, "DetailCount") },
            { "detailRows", details == null ? 0 : details.Rows.Count }
        };
        AddFirstLineFields(result, details);
        AddLineItems(result, details);
        return result;
    }

    /// <summary>
    /// Prefers the AddNew(bool) overload and passes true to it, falling back to a parameterless
    /// AddNew. Throws MissingMethodException when the command type has neither, and returns
    /// whatever AddNew produced as the new document.
    /// </summary>
    private object CreateStockDocument(string commandTypeName)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object command = CreateTelroNexCommand(commandType);
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null)
            ?? commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        return addNew.GetParameters().Length == 1
            ? Invoke(addNew, command, new object[] { true })
            : Invoke(addNew, command, null);
    }

    /// <summary>
    /// Calls the document's parameterless public AddDetail and returns the detail object it
    /// creates. Throws MissingMethodException when the document type has no such method.
    /// </summary>
    private object AddStockDetail(object document)
    {
        MethodInfo addDetail = document.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(document.GetType().FullName, "AddDetail()");
        return Invoke(addDetail, document, null);
    }

    private void SetCommonStockHeader(object document, IDictionary<string, object> command)
    {
        // With no "docDate" the default is today formatted as invariant yyyy-MM-dd text, so it
        // goes through the same ParseDate path as a supplied date.
        SetProperty(document, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(document, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(document, "Description", command, "description");
        SetPropertyIfCommandValue(document, "Note", command, "note");
        SetPropertyIfCommandValue(document, "RefDocNo", command, "refDocNo");
        SetPropertyIfCommandValue(document, "Remark1", command, "remark1");
        SetPropertyIfCommandValue(document, "Remark2", command, "remark2");
        SetPropertyIfCommandValue(document, "Remark3", command, "remark3");
        SetPropertyIfCommandValue(document, "Remark4", command, "remark4");
    }

    /// <summary>
    /// The second check rejects a command string that resolves to a spec through its get, create or
    /// update name, so only the list name can list. The "as" cast passes null to TableResult when
    /// LoadBrowseTable returns something other than a DataTable.
    /// </summary>
    public IDictionary<string, object> ListStockMaintenance(string commandType)
    {
        StockMaintenanceSpec spec = StockMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.ListCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Stock Maintenance list command: " + commandType);
        }
        object command = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        MethodInfo loadBrowse = command.GetType().GetMethod("LoadBrowseTable", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (loadBrowse == null) throw new MissingMethodException(command.GetType().FullName, "LoadBrowseTable()");
        return TableResult(spec.ResultName, Invoke(loadBrowse, command, null) as DataTable);
    }

    /// <summary>
    /// The code comes from the first of spec.CodeCommandNames that RequiredAny accepts. The lookup
    /// runs on a fresh command object through the spec's Get method taking one string. A null
    /// entity throws, with the result name and the code in the message.
    /// </summary>
    public IDictionary<string, object> GetStockMaintenance(string commandType, IDictionary<string, object> command)
    {
        StockMaintenanceSpec spec = StockMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.GetCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Stock Maintenance get command: " + commandType);
        }
        string code = RequiredAny(command, spec.CodeCommandNames);
        object value = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        MethodInfo getMethod = value.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (getMethod == null) throw new MissingMethodException(value.GetType().FullName, spec.GetMethodName + "(string)");
        object entity = Invoke(getMethod, value, new object[] { code });
        if (entity == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        // The returned "data" is the entity's backing row, and "codeField" names the column that
        // holds the code.
        DataRow row = StockMaintenanceRow(entity, spec);
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", spec.ResultName },
            { "code", code },
            { "codeField", spec.CodeColumnName },
            { "data", RowObject(row) },
            { "source", spec.CommandTypeName }
        };
    }

    /// <summary>
    /// Differs from UpdateStockMaintenance only in which spec slot must match and in passing
    /// update=false.
    /// </summary>
    public IDictionary<string, object> CreateStockMaintenance(string commandType, IDictionary<string, object> command)
    {
        StockMaintenanceSpec spec = StockMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.CreateCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Stock Maintenance create command: " + commandType);
        }
        return SaveStockMaintenance(spec, command, false);
    }

    public IDictionary<string, object> UpdateStockMaintenance(string commandType, IDictionary<string, object> command)
    {
        StockMaintenanceSpec spec = StockMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.UpdateCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Stock Maintenance update command: " + commandType);
        }
        return SaveStockMaintenance(spec, command, true);
    }

    /// <summary>
    /// The update branch loads the existing record by code; the create branch calls the spec's
    /// parameterless New method. Afterwards both paths write only the mapped fields present in the
    /// command, then save. Fields the command leaves out keep their loaded or default values, so an
    /// update is partial.
    /// </summary>
    private IDictionary<string, object> SaveStockMaintenance(StockMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        object value = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        string code = RequiredAny(command, spec.CodeCommandNames);
        object entity;
        if (update)
        {
            MethodInfo getMethod = value.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
            if (getMethod == null) throw new MissingMethodException(value.GetType().FullName, spec.GetMethodName + "(string)");
            entity = Invoke(getMethod, value, new object[] { code });
            if (entity == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        else
        {
            MethodInfo newMethod = value.GetType().GetMethod(spec.NewMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (newMethod == null) throw new MissingMethodException(value.GetType().FullName, spec.NewMethodName + "()");
            entity = Invoke(newMethod, value, null);
        }
        // Defaults load only on create and before any command value is written, so supplied values
        // override them. An empty LoadDefaultsMethodName skips this step.
        if (!update && spec.LoadDefaultsMethodName.Length > 0)
        {
            InvokeNoArgIfExists(entity, spec.LoadDefaultsMethodName);
        }
        DataRow row = StockMaintenanceRow(entity, spec);
        // The code column is written only on create. On update the stored code keeps its case and
        // spacing.
        if (!update) SetGeneralMaintenanceColumn(row, spec.CodeColumnName, code);
        // A field is written only when TryCommandValue finds one of its command names. When
        // several names map to one field, the command name that wins is whichever TryCommandValue
        // picks.
        foreach (StockMaintenanceFieldSpec field in spec.Fields)
        {
            object fieldValue;
            if (TryCommandValue(command, field.CommandNames, out fieldValue))
            {
                SetGeneralMaintenanceColumn(row, field.ColumnName, fieldValue);
            }
        }
        // A one-parameter save method on the command object receives the entity. If there is none,
        // or it has a different arity, the entity's own Save is called instead.
        MethodInfo saveWithRow = value.GetType().GetMethod(spec.SaveMethodName, BindingFlags.Instance | BindingFlags.Public);
        if (saveWithRow != null && saveWithRow.GetParameters().Length == 1)
        {
            Invoke(saveWithRow, value, new object[] { entity });
        }
        else
        {
            InvokeNoArg(entity, "Save");
        }
        // Unlike the tax save results, this dictionary carries no "source" key.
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

    /// <summary>
    /// Resolves the entity's backing row: the Row property if it is a DataRow, otherwise the first
    /// row of the spec's table property. An empty table gets a new row added, so callers always get
    /// a row attached to that table. Throws MissingMemberException when neither source exists.
    /// </summary>
    private static DataRow StockMaintenanceRow(object entity, StockMaintenanceSpec spec)
    {
        DataRow row = GetProperty(entity, "Row") as DataRow;
        if (row != null) return row;
        DataTable table = GetProperty(entity, spec.TablePropertyName) as DataTable;
        if (table == null) throw new MissingMemberException(entity.GetType().FullName, spec.TablePropertyName);
        if (table.Rows.Count > 0) return table.Rows[0];
        row = table.NewRow();
        table.Rows.Add(row);
        return row;
    }

    public IDictionary<string, object> ListTaxMaintenance(string commandType)
    {
        TaxMaintenanceSpec spec = TaxMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.ListCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Tax list command: " + commandType);
        }
        // The table comes from a command load method or from SQL fallbacks, depending on the spec,
        // and "source" records which spec path applies.
        DataTable table = LoadTaxMaintenanceTable(spec);
        IDictionary<string, object> result = TableResult(spec.ResultName, table);
        result["source"] = spec.Source;
        return result;
    }

    /// <summary>
    /// Loads the whole table and then searches the spec's LookupColumns for the code through
    /// FindRowByText, so any of those columns can match. The result is named with a "Detail" suffix
    /// and holds a single-row copy built by SingleRowTable.
    /// </summary>
    public IDictionary<string, object> GetTaxMaintenance(string commandType, IDictionary<string, object> command)
    {
        TaxMaintenanceSpec spec = TaxMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.GetCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Tax get command: " + commandType);
        }
        string code = RequiredAny(command, spec.CodeCommandNames);
        DataTable table = LoadTaxMaintenanceTable(spec);
        DataRow row = FindRowByText(table, spec.LookupColumns, code);
        if (row == null)
        {
            throw new InvalidOperationException(spec.ResultName + " was not found: " + code);
        }
        IDictionary<string, object> result = TableResult(spec.ResultName + "Detail", SingleRowTable(table, row));
        result["code"] = code;
        result["codeField"] = spec.CodeColumnName;
        result["source"] = spec.Source;
        return result;
    }

    public IDictionary<string, object> CreateTaxMaintenance(string commandType, IDictionary<string, object> command)
    {
        TaxMaintenanceSpec spec = TaxMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.CreateCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Tax create command: " + commandType);
        }
        // A guarded spec returns the blocked dictionary before the command is read, so no code is
        // required and nothing is loaded or written.
        if (spec.Guarded)
        {
            return GuardedTaxMaintenanceBlocked(commandType, spec, "create");
        }
        return SaveTaxMaintenance(spec, command, false);
    }

    public IDictionary<string, object> UpdateTaxMaintenance(string commandType, IDictionary<string, object> command)
    {
        TaxMaintenanceSpec spec = TaxMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.UpdateCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Tax update command: " + commandType);
        }
        // Same guard as on create, reported with the word "edit".
        if (spec.Guarded)
        {
            return GuardedTaxMaintenanceBlocked(commandType, spec, "edit");
        }
        return SaveTaxMaintenance(spec, command, true);
    }

    public IDictionary<string, object> ReadGstSettings()
    {
        // The arguments are the result name, the settings table, its ordering column and the
        // TaxName filter used by the fallback queries.
        return ReadTaxSettings("gstSettings", "GSTSetting", "GSTSettingName", "GST");
    }

    public IDictionary<string, object> ReadSstSettings()
    {
        return ReadTaxSettings("sstSettings", "SSTSetting", "SSTSettingName", "SST");
    }

    /// <summary>
    /// Always returns ok=false with editBlocked and a fixed reason. It reads and writes nothing.
    /// </summary>
    public IDictionary<string, object> GuardedTaxSettingsUpdateBlocked(string commandType)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "name", commandType },
            { "editBlocked", true },
            { "reason", "GST/SST settings affect tax compliance. The API command is exposed, but update remains guarded until the exact TelroNex setting save workflow is proven for this account book." }
        };
    }

    /// <summary>
    /// The source string repeats the command type and method that LoadProcessorTable calls, so
    /// callers can see where the rows came from.
    /// </summary>
    public IDictionary<string, object> ListGstProcessors()
    {
        return TableResultWithSource(
            "gstProcessors",
            LoadProcessorTable(
                "TelroNex.Tax.MalaysiaGST.GSTProcessor.GSTProcessorCommand",
                "LoadGSTProcessorTable"),
            "TelroNex.Tax.MalaysiaGST.GSTProcessor.GSTProcessorCommand.LoadGSTProcessorTable");
    }

    public IDictionary<string, object> ListSstProcessors()
    {
        return TableResultWithSource(
            "sstProcessors",
            LoadProcessorTable(
                "TelroNex.Tax.MalaysiaGST.SSTProcessor.SSTProcessorCommand",
                "LoadSSTProcessorTable"),
            "TelroNex.Tax.MalaysiaGST.SSTProcessor.SSTProcessorCommand.LoadSSTProcessorTable");
    }

    /// <summary>
    /// Delegates to ViewProcessor with the GST command type and view method name; SST differs only
    /// in these names.
    /// </summary>
    public IDictionary<string, object> GetGstProcessor(IDictionary<string, object> command)
    {
        return ViewProcessor(
            "gstProcessor",
            "TelroNex.Tax.MalaysiaGST.GSTProcessor.GSTProcessorCommand",
            "ViewGSTProcessor",
            command);
    }

    public IDictionary<string, object> GetSstProcessor(IDictionary<string, object> command)
    {
        return ViewProcessor(
            "sstProcessor",
            "TelroNex.Tax.MalaysiaGST.SSTProcessor.SSTProcessorCommand",
            "ViewSSTProcessor",
            command);
    }

    /// <summary>
    /// The flags come from a case-insensitive prefix test: "Create-gst-processor" gives
    /// createBlocked true and editBlocked false. A command with neither "create-" nor "update-"
    /// gets both flags false but is still reported as blocked.
    /// </summary>
    public IDictionary<string, object> GuardedTaxComplianceWriteBlocked(string commandType)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "name", commandType },
            { "taxComplianceBlocked", true },
            { "createBlocked", commandType.StartsWith("create-", StringComparison.OrdinalIgnoreCase) },
            { "editBlocked", commandType.StartsWith("update-", StringComparison.OrdinalIgnoreCase) },
            { "reason", "GST/SST processor and payment write commands are exposed for the full Tax API surface, but remain guarded until fresh-account-book proof confirms the exact TelroNex SDK workflow, generated journals, audit trail, and recovery behavior." }
        };
    }

    private IDictionary<string, object> ReadTaxSettings(
        string name,
        string tableName,
        string orderColumn,
        string settingNameFilter)
    {
        // The candidates run in order: the dedicated table sorted, the same table unsorted,
        // TaxSetting rows whose TaxName contains the filter, then all of TaxSetting. The first
        // query that does not throw wins even when it returns no rows, so an empty dedicated table
        // stops the chain. The SQL is built by string concatenation from the arguments.
        DataTable table = QueryFirstAvailableTaxTable(new string[]
        {
            "SELECT * FROM " + tableName + " ORDER BY " + orderColumn,
            "SELECT * FROM " + tableName,
            "SELECT * FROM TaxSetting WHERE TaxName LIKE '%" + settingNameFilter + "%' ORDER BY TaxName",
            "SELECT * FROM TaxSetting ORDER BY TaxName"
        });
        // The source text always names tableName, even when a TaxSetting fallback or the
        // unavailable-message table supplied the rows.
        return TableResultWithSource(name, table, "TelroNex DBSetting.GetDataTable read-only lookup: " + tableName);
    }

    private IDictionary<string, object> TableResultWithSource(string name, DataTable table, string source)
    {
        IDictionary<string, object> result = TableResult(name, table);
        result["source"] = source;
        return result;
    }

    /// <summary>
    /// A spec with a command type uses that type's parameterless load method and throws when the
    /// method is missing. A spec without one goes through the SQL candidates, which do not throw
    /// and fall back to a message table instead.
    /// </summary>
    private DataTable LoadTaxMaintenanceTable(TaxMaintenanceSpec spec)
    {
        if (!String.IsNullOrEmpty(spec.CommandTypeName))
        {
            object value = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
            MethodInfo loadMethod = value.GetType().GetMethod(spec.LoadMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (loadMethod == null) throw new MissingMethodException(value.GetType().FullName, spec.LoadMethodName + "()");
            return Invoke(loadMethod, value, null) as DataTable;
        }
        return QueryFirstAvailableTaxTable(spec.ReadSqlCandidates);
    }

    private IDictionary<string, object> SaveTaxMaintenance(TaxMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        // Tax entities are keyed by a numeric ID and a Name column rather than a code column, so
        // they take a separate save path.
        if (spec.CommandTypeName == "TelroNex.Tax.TaxEntityMaintenance.TaxEntityCommand")
        {
            return SaveTaxEntityMaintenance(spec, command, update);
        }

        // Follows the same steps as SaveStockMaintenance except that there is no load-defaults
        // step. The result also adds "source".
        object value = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        string code = RequiredAny(command, spec.CodeCommandNames);
        object entity;
        if (update)
        {
            MethodInfo getMethod = value.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
            if (getMethod == null) throw new MissingMethodException(value.GetType().FullName, spec.GetMethodName + "(string)");
            entity = Invoke(getMethod, value, new object[] { code });
            if (entity == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        else
        {
            MethodInfo newMethod = value.GetType().GetMethod(spec.NewMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (newMethod == null) throw new MissingMethodException(value.GetType().FullName, spec.NewMethodName + "()");
            entity = Invoke(newMethod, value, null);
        }
        DataRow row = TaxEntityRow(entity, spec);
        // The code column is set only on create, as in SaveStockMaintenance.
        if (!update) SetGeneralMaintenanceColumn(row, spec.CodeColumnName, code);
        foreach (GeneralMaintenanceFieldSpec field in spec.Fields)
        {
            object fieldValue;
            if (TryCommandValue(command, field.CommandNames, out fieldValue))
            {
                SetGeneralMaintenanceColumn(row, field.ColumnName, fieldValue);
            }
        }
        // Falls back to the entity's own Save unless the command object has a save method with
        // exactly one parameter.
        MethodInfo saveWithRow = value.GetType().GetMethod(spec.SaveMethodName, BindingFlags.Instance | BindingFlags.Public);
        if (saveWithRow != null && saveWithRow.GetParameters().Length == 1)
        {
            Invoke(saveWithRow, value, new object[] { entity });
        }
        else
        {
            InvokeNoArg(entity, "Save");
        }
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", spec.ResultName },
            { "saved", true },
            { "updated", update },
            { "code", code },
            { "codeField", spec.CodeColumnName },
            { "source", spec.Source },
            { "data", RowObject(row) }
        };
    }

    /// <summary>
    /// On update the key must parse as a 32-bit integer with NumberStyles.Integer under the
    /// invariant culture, so " 42 " and "+42" become 42 while "4.2" or "abc" throws
    /// InvalidOperationException. The parsed value goes to the spec's Get method taking an int. On
    /// create the first of name, companyName or code becomes the Name column.
    /// </summary>
    private IDictionary<string, object> SaveTaxEntityMaintenance(TaxMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        object value = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        object entity;
        string code;
        if (update)
        {
            code = RequiredAny(command, new string[] { "taxEntityID", "taxEntityId", "id", "code" });
            int taxEntityId;
            if (!Int32.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out taxEntityId))
            {
                throw new InvalidOperationException("Tax Entity update requires numeric taxEntityID/id: " + code);
            }
            MethodInfo getMethod = value.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int) }, null);
            if (getMethod == null) throw new MissingMethodException(value.GetType().FullName, spec.GetMethodName + "(int)");
            entity = Invoke(getMethod, value, new object[] { taxEntityId });
            if (entity == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        else
        {
            code = RequiredAny(command, new string[] { "name", "companyName", "code" });
            MethodInfo newMethod = value.GetType().GetMethod(spec.NewMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (newMethod == null) throw new MissingMethodException(value.GetType().FullName, spec.NewMethodName + "()");
            entity = Invoke(newMethod, value, null);
        }
        DataRow row = TaxEntityRow(entity, spec);
        if (!update)
        {
            SetGeneralMaintenanceColumn(row, "Name", code);
        }
        foreach (GeneralMaintenanceFieldSpec field in spec.Fields)
        {
            object fieldValue;
            if (TryCommandValue(command, field.CommandNames, out fieldValue))
            {
                SetGeneralMaintenanceColumn(row, field.ColumnName, fieldValue);
            }
        }
        // Tax entities always save through the entity's own Save, never through a save method on
        // the command object.
        InvokeNoArg(entity, "Save");
        // The row is fetched again after Save so that an ID assigned on save can be read back.
        row = TaxEntityRow(entity, spec);
        // The returned code is the TaxEntityID column text when that column exists. A create with
        // name "Main" therefore reports the ID rather than "Main"; without the column the input
        // code is returned unchanged.
        string returnedCode = row.Table.Columns.Contains("TaxEntityID")
            ? Convert.ToString(row["TaxEntityID"], CultureInfo.InvariantCulture)
            : code;
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", spec.ResultName },
            { "saved", true },
            { "updated", update },
            { "code", returnedCode },
            { "codeField", "TaxEntityID" },
            { "source", spec.Source },
            { "data", RowObject(row) }
        };
    }

    /// <summary>
    /// Same row resolution as StockMaintenanceRow, but it takes the table property name from a
    /// TaxMaintenanceSpec.
    /// </summary>
    private static DataRow TaxEntityRow(object entity, TaxMaintenanceSpec spec)
    {
        DataRow row = GetProperty(entity, "Row") as DataRow;
        if (row != null) return row;
        DataTable table = GetProperty(entity, spec.TablePropertyName) as DataTable;
        if (table == null) throw new MissingMemberException(entity.GetType().FullName, spec.TablePropertyName);
        if (table.Rows.Count > 0) return table.Rows[0];
        row = table.NewRow();
        table.Rows.Add(row);
        return row;
    }

    /// <summary>
    /// Each candidate runs in turn and the first one that does not throw is returned. Every
    /// exception is caught and recorded as "TypeName: message". When all candidates fail, the
    /// caller gets a one-column table named taxUnavailable holding a single message instead of an
    /// exception.
    /// </summary>
    private DataTable QueryFirstAvailableTaxTable(string[] sqlCandidates)
    {
        List<string> errors = new List<string>();
        foreach (string sql in sqlCandidates)
        {
            try
            {
                return QueryDataTable(sql);
            }
            catch (Exception ex)
            {
                errors.Add(ex.GetType().Name + ": " + ex.Message);
            }
        }
        DataTable unavailable = new DataTable("taxUnavailable");
        unavailable.Columns.Add("Message", typeof(string));
        // With four failing candidates the message reads "Tried 4 read-only queries." followed by
        // the four errors joined by " | ". An empty candidate array gives "Tried 0" and no errors.
        unavailable.Rows.Add(
            "TelroNex tax table/read path is unavailable. Tried " +
            sqlCandidates.Length.ToString(CultureInfo.InvariantCulture) +
            " read-only queries. " +
            String.Join(" | ", errors.ToArray()));
        return unavailable;
    }

    /// <summary>
    /// Calls the named parameterless public method on a fresh command instance and throws
    /// MissingMethodException when it is missing. The "as" cast yields null for a non-DataTable
    /// return, and that null is what TableResultWithSource receives.
    /// </summary>
    private DataTable LoadProcessorTable(string commandTypeName, string methodName)
    {
        object value = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(commandTypeName));
        MethodInfo loadMethod = value.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (loadMethod == null) throw new MissingMethodException(value.GetType().FullName, methodName + "()");
        return Invoke(loadMethod, value, null) as DataTable;
    }
}
