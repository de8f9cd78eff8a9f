/*
 * Turns command dictionaries into calls on TelroNex SDK types that are loaded by name and driven
 * through reflection, and returns each outcome as a string-keyed result dictionary. Each public
 * stock or tax maintenance entry point first resolves a spec from the command type and rejects the
 * call unless that spec names this command for the same slot (list, get, create or update). Reads
 * then load a table, find a row, or fetch an entity. Writes create or fetch an entity, copy
 * command values into its DataRow and save it. Tax table reads can fall back through a list of SQL
 * queries, and guarded tax writes return an ok=false result without touching the SDK.
 * Manufacturing stock documents are built in a fixed order: header, details, recalculation, then
 * an optional save.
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
    /// A blank or missing autoUpdateMethod leaves the entity untouched, and so does a missing or
    /// read-only property. Enum.Parse ignores case, so "MANUAL" and "manual" parse to the same
    /// member. It also accepts numeric text, and it throws ArgumentException for an unknown name or
    /// when the property type is not an enum.
    /// </summary>
    private static void ApplyItemBomAutoUpdateMethod(object entity, IDictionary<string, object> command)
    {
        var raw = Optional(command, "autoUpdateMethod", "");
        if (string.IsNullOrWhiteSpace(raw)) return;
        var prop = entity.GetType().GetProperty("ItemBomAutoUpdateMethod", BindingFlags.Instance | BindingFlags.Public);
        if (prop == null || !prop.CanWrite) return;
        var enumType = prop.PropertyType;
        prop.SetValue(entity, Enum.Parse(enumType, raw, true), null);
    }

    /// <summary>
    /// Qty defaults to "1" when the command has no qty. The optional header fields are set only
    /// when the command carries them. spec.CostPropertyName lets each document type receive "cost"
    /// under its own property name.
    /// </summary>
    private IDictionary<string, object> BuildManufacturingStockDocument(IDictionary<string, object> command, bool save, ManufacturingStockDocumentSpec spec)
    {
        var document = CreateStockDocument(spec.CommandTypeName);
        SetCommonStockHeader(document, command);
        SetProperty(document, "ItemCode", Required(command, "itemCode"));
        SetProperty(document, "Location", Required(command, "location"));
        SetProperty(document, "Qty", ParseDecimal(Optional(command, "qty", "1")));
        SetPropertyIfCommandValue(document, "BatchNo", command, "batchNo");
        SetPropertyIfCommandValue(document, "ProjNo", command, "projNo");
        SetPropertyIfCommandValue(document, "DeptNo", command, "deptNo");
        SetPropertyIfCommandValue(document, "IsMultilevel", command, "isMultilevel");
        SetPropertyIfCommandValue(document, spec.CostPropertyName, command, "cost");
        SetPropertyIfCommandValue(document, "ItemCost", command, "itemCost");
        SetPropertyIfCommandValue(document, "CostOptions", command, "costOptions");
        // The native-field outcome is kept and reported against the final document by
        // AddNativeFieldWriteResult once save or validation has run.
        var nativeFields = ApplyNativeMasterFields(document, command);

        // Detail lines are added before the recalculation calls below, so the unit costs and
        // subtotals they compute include every line.
        AddManufacturingStockCreateDetails(document, command);
        InvokeNoArgIfExists(document, "UpdateDetailUnitCost");
        InvokeNoArgIfExists(document, "UpdateSubTotal");
        InvokeNoArgIfExists(document, "RecalcAll");

        // With save false, the document is still built and recalculated but never saved. The
        // result name then gets a "Validation" suffix, so a ResultName of "X" is reported as
        // "XValidation".
        if (save) InvokeNoArg(document, "Save");
        var result = StockDocumentResult(save ? spec.ResultName : spec.ResultName + "Validation", document, save);
        AddNativeFieldWriteResult(result, nativeFields, document);
        return result;
    }

    /// <summary>
    /// detailCount is the package's own DetailCount property as text, while detailRows counts the
    /// rows of the table from FindDetailTable (0 when none is found). The two are reported side by
    /// side and need not agree.
    /// </summary>
    private IDictionary<string, object> ItemPackageResult(string name, object package, bool saved)
    {
        var detail = FindDetailTable(package);
        var result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "saved", saved },
            { "packageCode", GetPropertyText(package, "PackageCode") },
            { "docKey", GetPropertyText(package, "DocKey") },
            { "description", GetPropertyText(package, "Description") },
            { "unitPrice", GetPropertyText(package, "UnitPrice") },
            { "netTotal", GetPropertyText(package, "NetTotal") },
            { "detailCount", GetPropertyText(package, "DetailCount") },
            { "detailRows", detail == null ? 0 : detail.Rows.Count }
        };
        // The first-line fields and the line items both come from the same detail table that
        // detailRows counts.
        AddFirstLineFields(result, detail);
        AddLineItems(result, detail);
        return result;
    }

    private IDictionary<string, object> ItemBomResult(string name, object entity, bool saved)
    {
        // If SubItemBomTable is missing or is not a DataTable, the cast yields null and detailRows
        // is 0.
        var detail = GetProperty(entity, "SubItemBomTable") as DataTable;
        var result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "saved", saved },
            { "itemCode", GetPropertyText(entity, "ItemCode") },
            { "description", GetPropertyText(entity, "Description") },
            { "assemblyCost", GetPropertyText(entity, "AssemblyCost") },
            { "finishGoodCost", GetPropertyText(entity, "FinishGoodCost") },
            { "detailCount", GetPropertyText(entity, "DetailCount") },
            { "detailRows", detail == null ? 0 : detail.Rows.Count }
        };
        AddFirstLineFields(result, detail);
        AddLineItems(result, detail);
        return result;
    }

    /// <summary>
    /// Looks up the command type by name and creates a command. It prefers AddNew(bool), called
    /// with true, and falls back to a parameterless AddNew. If neither overload exists it throws
    /// MissingMethodException.
    /// </summary>
    private object CreateStockDocument(string commandTypeName)
    {
        var commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        var command = CreateTelroNexCommand(commandType);
        var addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null)
                     ?? commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        // The parameter count tells which of the two overloads was found, so the call passes the
        // argument only to the bool overload.
        return addNew.GetParameters().Length == 1 ? Invoke(addNew, command, new object[] { true }) : Invoke(addNew, command, null);
    }

    /// <summary>
    /// Only a public parameterless AddDetail is accepted. The new detail object it returns is
    /// passed back to the caller to fill in.
    /// </summary>
    private object AddStockDetail(object document)
    {
        var addDetail = document.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(document.GetType().FullName, "AddDetail()");
        return Invoke(addDetail, document, null);
    }

    private void SetCommonStockHeader(object document, IDictionary<string, object> command)
    {
        // A missing docDate becomes today's date: it is formatted as invariant yyyy-MM-dd text and
        // then parsed by ParseDate like any supplied value.
        SetProperty(document, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        // The remaining header fields are written only when the command supplies them, so document
        // defaults stay in place otherwise.
        SetPropertyIfCommandValue(document, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(document, "Description", command, "description");
        SetPropertyIfCommandValue(document, "Note", command, "note");
        SetPropertyIfCommandValue(document, "RefDocNo", command, "refDocNo");
        SetPropertyIfCommandValue(document, "Remark1", command, "remark1");
        SetPropertyIfCommandValue(document, "Remark2", command, "remark2");
        SetPropertyIfCommandValue(document, "Remark3", command, "remark3");
        SetPropertyIfCommandValue(document, "Remark4", command, "remark4");
    }

    public IDictionary<string, object> ListStockMaintenance(string commandType)
    {
        // One spec can serve several command names. The equality check ensures that, for example,
        // the spec's get command routed here is rejected as an unsupported list command.
        var spec = StockMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.ListCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Stock Maintenance list command: " + commandType);
        }

        var command = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        var load = command.GetType().GetMethod("LoadBrowseTable", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (load == null) throw new MissingMethodException(command.GetType().FullName, "LoadBrowseTable()");
        // If LoadBrowseTable returns something other than a DataTable, TableResult receives null.
        return TableResult(spec.ResultName, Invoke(load, command, null) as DataTable);
    }

    public IDictionary<string, object> GetStockMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = StockMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.GetCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Stock Maintenance get command: " + commandType);
        }

        // The code is taken from the first of spec.CodeCommandNames that RequiredAny finds in the
        // command.
        var code = RequiredAny(command, spec.CodeCommandNames);
        var maintenanceCommand = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        // The lookup must be a public instance method taking a single string. A null entity from
        // it is reported as not found, along with the code.
        var get = maintenanceCommand.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        if (get == null) throw new MissingMethodException(maintenanceCommand.GetType().FullName, spec.GetMethodName + "(string)");

        var entity = Invoke(get, maintenanceCommand, new object[] { code });
        if (entity == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        // If the entity has no Row and its table is empty, StockMaintenanceRow appends a blank
        // row, so data then holds empty column values.
        var row = StockMaintenanceRow(entity, spec);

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

    public IDictionary<string, object> CreateStockMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = StockMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.CreateCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Stock Maintenance create command: " + commandType);
        }

        // Create and update share SaveStockMaintenance and differ only in the update flag.
        return SaveStockMaintenance(spec, command, false);
    }

    public IDictionary<string, object> UpdateStockMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = StockMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.UpdateCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Stock Maintenance update command: " + commandType);
        }

        return SaveStockMaintenance(spec, command, true);
    }

    /// <summary>
    /// Update fetches the existing entity by code through GetMethodName(string). Create calls the
    /// parameterless NewMethodName. Either way the command values are then written into the
    /// entity's row and it is saved.
    /// </summary>
    private IDictionary<string, object> SaveStockMaintenance(StockMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        var maintenanceCommand = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        var code = RequiredAny(command, spec.CodeCommandNames);
        object entity;
        if (update)
        {
            var get = maintenanceCommand.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (get == null) throw new MissingMethodException(maintenanceCommand.GetType().FullName, spec.GetMethodName + "(string)");
            entity = Invoke(get, maintenanceCommand, new object[] { code });
            if (entity == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        else
        {
            var newMethod = maintenanceCommand.GetType().GetMethod(spec.NewMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (newMethod == null) throw new MissingMethodException(maintenanceCommand.GetType().FullName, spec.NewMethodName + "()");
            entity = Invoke(newMethod, maintenanceCommand, null);
        }

        // Defaults are loaded before the row is read and written, so any value the command
        // supplies overrides the default.
        if (!update && spec.LoadDefaultsMethodName.Length > 0)
        {
            InvokeNoArgIfExists(entity, spec.LoadDefaultsMethodName);
        }

        var row = StockMaintenanceRow(entity, spec);
        // The code column is written only on create, so an update never changes a record's key.
        if (!update) SetGeneralMaintenanceColumn(row, spec.CodeColumnName, code);
        foreach (var field in spec.Fields)
        {
            object value;
            // A field is written only when the command carries one of its names, so fields the
            // command leaves out keep their loaded or default values.
            if (TryCommandValue(command, field.CommandNames, out value))
            {
                SetGeneralMaintenanceColumn(row, field.ColumnName, value);
            }
        }

        // The save method is looked up by name alone. Only a one-parameter overload on the command
        // receives the entity; otherwise the entity's own parameterless Save is called.
        var save = maintenanceCommand.GetType().GetMethod(spec.SaveMethodName, BindingFlags.Instance | BindingFlags.Public);
        if (save != null && save.GetParameters().Length == 1)
        {
            Invoke(save, maintenanceCommand, new object[] { entity });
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
            { "data", RowObject(row) }
        };
    }

    /// <summary>
    /// Prefers the entity's Row property. Without it, the method takes the first row of the
    /// DataTable named by spec.TablePropertyName, appending and returning a new row when that table
    /// is empty. It throws MissingMemberException when neither source exists.
    /// </summary>
    private static DataRow StockMaintenanceRow(object entity, StockMaintenanceSpec spec)
    {
        var row = GetProperty(entity, "Row") as DataRow;
        if (row != null) return row;
        var table = GetProperty(entity, spec.TablePropertyName) as DataTable;
        if (table == null) throw new MissingMemberException(entity.GetType().FullName, spec.TablePropertyName);
        if (table.Rows.Count > 0) return table.Rows[0];
        row = table.NewRow();
        table.Rows.Add(row);
        return row;
    }

    public IDictionary<string, object> ListTaxMaintenance(string commandType)
    {
        var spec = TaxMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.ListCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Tax list command: " + commandType);
        }

        // The source from the spec is added after TableResult builds the result, so callers can
        // see where the rows came from.
        var table = LoadTaxMaintenanceTable(spec);
        var data = TableResult(spec.ResultName, table);
        data["source"] = spec.Source;
        return data;
    }

    public IDictionary<string, object> GetTaxMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = TaxMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.GetCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Tax get command: " + commandType);
        }

        // The full table is loaded on every get, and the code is matched through
        // spec.LookupColumns; no matching row throws with the code.
        var code = RequiredAny(command, spec.CodeCommandNames);
        var table = LoadTaxMaintenanceTable(spec);
        var row = FindRowByText(table, spec.LookupColumns, code);
        if (row == null)
        {
            throw new InvalidOperationException(spec.ResultName + " was not found: " + code);
        }

        // Only the matched row is returned, wrapped as a one-row table under ResultName plus
        // "Detail".
        var detail = TableResult(spec.ResultName + "Detail", SingleRowTable(table, row));
        detail["code"] = code;
        detail["codeField"] = spec.CodeColumnName;
        detail["source"] = spec.Source;
        return detail;
    }

    public IDictionary<string, object> CreateTaxMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = TaxMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.CreateCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Tax create command: " + commandType);
        }

        // A guarded spec returns the blocked result before any TelroNex command is created, so the
        // command values are never read.
        if (spec.Guarded)
        {
            return GuardedTaxMaintenanceBlocked(commandType, spec, "create");
        }

        return SaveTaxMaintenance(spec, command, false);
    }

    public IDictionary<string, object> UpdateTaxMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = TaxMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.UpdateCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported Tax update command: " + commandType);
        }

        if (spec.Guarded)
        {
            // Same guard as create, reported with the action word "edit" instead of "create".
            return GuardedTaxMaintenanceBlocked(commandType, spec, "edit");
        }

        return SaveTaxMaintenance(spec, command, true);
    }

    /// <summary>
    /// Reads the GSTSetting table ordered by GSTSettingName. If that read fails, the fallbacks end
    /// at TaxSetting rows whose TaxName contains "GST".
    /// </summary>
    public IDictionary<string, object> ReadGstSettings()
    {
        return ReadTaxSettings("gstSettings", "GSTSetting", "GSTSettingName", "GST");
    }

    public IDictionary<string, object> ReadSstSettings()
    {
        return ReadTaxSettings("sstSettings", "SSTSetting", "SSTSettingName", "SST");
    }

    /// <summary>
    /// Always returns ok=false with editBlocked and a fixed reason. No SDK call or database write
    /// is made.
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

    public IDictionary<string, object> ListGstProcessors()
    {
        // The source text is the command type name joined with the load method name, so it shows
        // which SDK call produced the table.
        return TableResultWithSource(
            "gstProcessors",
            LoadProcessorTable("TelroNex.Tax.MalaysiaGST.GSTProcessor.GSTProcessorCommand", "LoadGSTProcessorTable"),
            "TelroNex.Tax.MalaysiaGST.GSTProcessor.GSTProcessorCommand.LoadGSTProcessorTable");
    }

    public IDictionary<string, object> ListSstProcessors()
    {
        return TableResultWithSource(
            "sstProcessors",
            LoadProcessorTable("TelroNex.Tax.MalaysiaGST.SSTProcessor.SSTProcessorCommand", "LoadSSTProcessorTable"),
            "TelroNex.Tax.MalaysiaGST.SSTProcessor.SSTProcessorCommand.LoadSSTProcessorTable");
    }

    public IDictionary<string, object> GetGstProcessor(IDictionary<string, object> command)
    {
        // The command type and view method name are passed to ViewProcessor together with the
        // caller's command dictionary.
        return ViewProcessor("gstProcessor", "TelroNex.Tax.MalaysiaGST.GSTProcessor.GSTProcessorCommand", "ViewGSTProcessor", command);
    }

    public IDictionary<string, object> GetSstProcessor(IDictionary<string, object> command)
    {
        return ViewProcessor("sstProcessor", "TelroNex.Tax.MalaysiaGST.SSTProcessor.SSTProcessorCommand", "ViewSSTProcessor", command);
    }

    /// <summary>
    /// The flags come from the command prefix, compared without regard to case. "create-x" sets
    /// only createBlocked, "Update-x" sets only editBlocked, and any other prefix leaves both
    /// false.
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

    private IDictionary<string, object> ReadTaxSettings(string name, string tableName, string orderColumn, string settingNameFilter)
    {
        // The queries are tried in order: the dedicated table ordered, the same table unordered,
        // TaxSetting rows whose TaxName contains the filter, then all TaxSetting rows. The first
        // query that does not throw wins, even if it returns no rows.
        var table = QueryFirstAvailableTaxTable(new[] {
            "SELECT * FROM " + tableName + " ORDER BY " + orderColumn,
            "SELECT * FROM " + tableName,
            "SELECT * FROM TaxSetting WHERE TaxName LIKE '%" + settingNameFilter + "%' ORDER BY TaxName",
            "SELECT * FROM TaxSetting ORDER BY TaxName"
        });
        // The source names tableName whichever candidate actually answered.
        return TableResultWithSource(name, table, "TelroNex DBSetting.GetDataTable read-only lookup: " + tableName);
    }

    private IDictionary<string, object> TableResultWithSource(string name, DataTable table, string source)
    {
        // Setting source after TableResult adds it or overwrites any source key already present.
        var result = TableResult(name, table);
        result["source"] = source;
        return result;
    }

    private DataTable LoadTaxMaintenanceTable(TaxMaintenanceSpec spec)
    {
        // A spec with a command type is read only through the SDK, and errors from that path are
        // not retried with the SQL candidates.
        if (!String.IsNullOrEmpty(spec.CommandTypeName))
        {
            var command = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
            var method = command.GetType().GetMethod(spec.LoadMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (method == null) throw new MissingMethodException(command.GetType().FullName, spec.LoadMethodName + "()");
            return Invoke(method, command, null) as DataTable;
        }

        // Specs without a command type read through SQL, so a failed read yields the
        // taxUnavailable message table instead of throwing.
        return QueryFirstAvailableTaxTable(spec.ReadSqlCandidates);
    }

    private IDictionary<string, object> SaveTaxMaintenance(TaxMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        // Tax entities are keyed by an integer ID and created by name, so they take a separate
        // save path.
        if (spec.CommandTypeName == "TelroNex.Tax.TaxEntityMaintenance.TaxEntityCommand")
        {
            return SaveTaxEntityMaintenance(spec, command, update);
        }

        var maintenanceCommand = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        var code = RequiredAny(command, spec.CodeCommandNames);
        object entity;
        if (update)
        {
            var get = maintenanceCommand.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (get == null) throw new MissingMethodException(maintenanceCommand.GetType().FullName, spec.GetMethodName + "(string)");
            entity = Invoke(get, maintenanceCommand, new object[] { code });
            if (entity == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        else
        {
            var newMethod = maintenanceCommand.GetType().GetMethod(spec.NewMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (newMethod == null) throw new MissingMethodException(maintenanceCommand.GetType().FullName, spec.NewMethodName + "()");
            entity = Invoke(newMethod, maintenanceCommand, null);
        }

        // The row lookup follows the same Row, then first-row, then new-row order as the stock
        // maintenance path.
        var row = TaxEntityRow(entity, spec);
        if (!update) SetGeneralMaintenanceColumn(row, spec.CodeColumnName, code);
        foreach (var field in spec.Fields)
        {
            object value;
            if (TryCommandValue(command, field.CommandNames, out value))
            {
                SetGeneralMaintenanceColumn(row, field.ColumnName, value);
            }
        }

        // As in the stock path, a one-parameter save on the command receives the entity; otherwise
        // the entity's parameterless Save is used.
        var save = maintenanceCommand.GetType().GetMethod(spec.SaveMethodName, BindingFlags.Instance | BindingFlags.Public);
        if (save != null && save.GetParameters().Length == 1)
        {
            Invoke(save, maintenanceCommand, new object[] { entity });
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
    /// Update reads the code from taxEntityID, taxEntityId, id or code and looks the entity up
    /// through GetMethodName(int). Create reads it from name, companyName or code and writes it to
    /// the Name column. Saving always goes through the entity's own parameterless Save.
    /// </summary>
    private IDictionary<string, object> SaveTaxEntityMaintenance(TaxMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        var maintenanceCommand = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        object entity;
        string code;
        if (update)
        {
            code = RequiredAny(command, new[] { "taxEntityID", "taxEntityId", "id", "code" });
            int taxEntityId;
            // NumberStyles.Integer with the invariant culture accepts " 42 " and "-7" but rejects
            // "4.2" and "1,000". A non-numeric value fails here, before any TelroNex call is
            // made.
            if (!int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out taxEntityId))
            {
                throw new InvalidOperationException("Tax Entity update requires numeric taxEntityID/id: " + code);
            }
            // The lookup must take an int, so it is given the parsed value and never the raw text.
            var get = maintenanceCommand.GetType().GetMethod(spec.GetMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
            if (get == null) throw new MissingMethodException(maintenanceCommand.GetType().FullName, spec.GetMethodName + "(int)");
            entity = Invoke(get, maintenanceCommand, new object[] { taxEntityId });
            if (entity == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        else
        {
            code = RequiredAny(command, new[] { "name", "companyName", "code" });
            var newMethod = maintenanceCommand.GetType().GetMethod(spec.NewMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (newMethod == null) throw new MissingMethodException(maintenanceCommand.GetType().FullName, spec.NewMethodName + "()");
            entity = Invoke(newMethod, maintenanceCommand, null);
        }

        var row = TaxEntityRow(entity, spec);
        if (!update)
        {
            // On create the supplied code is a name, not an ID; it goes into the Name column and
            // TaxEntityID is left to the entity.
            SetGeneralMaintenanceColumn(row, "Name", code);
        }
        foreach (var field in spec.Fields)
        {
            object value;
            if (TryCommandValue(command, field.CommandNames, out value))
            {
                SetGeneralMaintenanceColumn(row, field.ColumnName, value);
            }
        }

        // spec.SaveMethodName is not consulted on this path; the entity saves itself.
        InvokeNoArg(entity, "Save");
        // The row is read again after Save so the reported data and ID reflect the entity as it
        // stands after saving.
        row = TaxEntityRow(entity, spec);
        // The reported code is the row's TaxEntityID when that column exists, even on create, and
        // the input code otherwise. A DBNull cell converts to an empty string.
        var savedCode = row.Table.Columns.Contains("TaxEntityID") ? Convert.ToString(row["TaxEntityID"], CultureInfo.InvariantCulture) : code;
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", spec.ResultName },
            { "saved", true },
            { "updated", update },
            { "code", savedCode },
            { "codeField", "TaxEntityID" },
            { "source", spec.Source },
            { "data", RowObject(row) }
        };
    }

    /// <summary>
    /// Same lookup order as StockMaintenanceRow, driven by the tax spec's TablePropertyName: Row
    /// first, then the table's first row, then a newly appended row.
    /// </summary>
    private static DataRow TaxEntityRow(object entity, TaxMaintenanceSpec spec)
    {
        var row = GetProperty(entity, "Row") as DataRow;
        if (row != null) return row;
        var table = GetProperty(entity, spec.TablePropertyName) as DataTable;
        if (table == null) throw new MissingMemberException(entity.GetType().FullName, spec.TablePropertyName);
        if (table.Rows.Count > 0) return table.Rows[0];
        row = table.NewRow();
        table.Rows.Add(row);
        return row;
    }

    /// <summary>
    /// Returns the first candidate's table that QueryDataTable loads without throwing, recording
    /// the exception type and message for each failure.
    /// </summary>
    private DataTable QueryFirstAvailableTaxTable(string[] sqlCandidates)
    {
        var errors = new List<string>();
        foreach (var sql in sqlCandidates)
        {
            try
            {
                return QueryDataTable(sql);
            }
            catch (Exception exception)
            {
                errors.Add(exception.GetType().Name + ": " + exception.Message);
            }
        }

        // When every query fails, a one-row taxUnavailable table with a Message column is returned
        // instead of throwing. With three failures the message reads "Tried 3 read-only queries."
        // followed by the errors joined by " | ". An empty candidate list gives "Tried 0" with no
        // errors.
        return new DataTable("taxUnavailable")
        {
            Columns = { { "Message", typeof(string) } },
            Rows = { new object[] { "TelroNex tax table/read path is unavailable. Tried " + sqlCandidates.Length.ToString(CultureInfo.InvariantCulture) + " read-only queries. " + String.Join(" | ", errors.ToArray()) } }
        };
    }

    /// <summary>
    /// Creates the processor command and calls its public parameterless load method. A missing
    /// method throws MissingMethodException, and a non-DataTable return becomes null.
    /// </summary>
    private DataTable LoadProcessorTable(string commandTypeName, string methodName)
    {
        var command = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(commandTypeName));
        var method = command.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(command.GetType().FullName, methodName + "()");
        return Invoke(method, command, null) as DataTable;
    }
}
