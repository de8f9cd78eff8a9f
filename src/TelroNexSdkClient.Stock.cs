/*
 * Runs TelroNex stock and manufacturing operations through reflection. Types are resolved by full
 * name, command objects are created, and methods are looked up by exact signature and invoked,
 * with a Missing*Exception thrown when a member is absent. Data sets and tables that come back are
 * wrapped into result dictionaries. Stock balance merges top-level and payload options, fills a
 * criteria object and runs Inquire, then filters rows again in memory by item code and location.
 * Validate entry points pass false and Create entry points pass true to shared builders. Update,
 * void and delete pick a command type from a prefixed command-type string and act on one document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Runs the balance inquiry in three reflective steps: the static Create(DBSetting) factory,
    /// found by the runtime type of dbSetting, builds the command; Inquire runs it with the filled
    /// criteria; ResultDataSet is read afterwards. Item and location filters are applied twice,
    /// once through criteria properties and once by row matching. Neither step depends on the
    /// TelroNex criteria honouring every property name.
    /// </summary>
    public IDictionary<string, object> StockBalance(IDictionary<string, object> command)
    {
        // Options are built first because the criteria setup, the row filter, the row limit and
        // the echoed fields all read the same merged, case-insensitive dictionary.
        IDictionary<string, object> options = StockBalanceOptions(command);
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockBalanceByLocation.StockBalanceByLocation");
        Type criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockBalanceByLocation.StockBalanceByLocationCriteria");
        object criteria = CreateCriteria(criteriaType);
        SetStockBalanceCriteria(criteria, options);

        MethodInfo createMethod = commandType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { dbSetting.GetType() }, null);
        if (createMethod == null) throw new MissingMethodException(commandType.FullName, "Create(DBSetting)");
        object stockBalance = Invoke(createMethod, null, dbSetting);
        MethodInfo inquireMethod = commandType.GetMethod("Inquire", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { criteriaType }, null);
        if (inquireMethod == null) throw new MissingMethodException(commandType.FullName, "Inquire(StockBalanceByLocationCriteria)");
        Invoke(inquireMethod, stockBalance, criteria);

        PropertyInfo resultDataSetProperty = commandType.GetProperty("ResultDataSet", BindingFlags.Instance | BindingFlags.Public);
        if (resultDataSetProperty == null) throw new MissingMemberException(commandType.FullName, "ResultDataSet");
        // The "as" cast yields null when the property holds something other than a DataSet, and
        // FilterStockBalanceDataSet passes that null through unchanged.
        DataSet dataSet = resultDataSetProperty.GetValue(stockBalance, null) as DataSet;
        DataSet filteredDataSet = FilterStockBalanceDataSet(dataSet, options);
        // The row cap comes from maxRows, limit, take or top and defaults to 500.
        IDictionary<string, object> result = DataSetResult("stockBalance", filteredDataSet, StockBalanceMaxRows(options));
        result["source"] = "TelroNex.Stock.StockBalanceByLocation.StockBalanceByLocation";
        // The filter values are echoed so the caller can see which filter produced the rows. The
        // inner lookup is the fallback when the first key yields nothing.
        result["itemCode"] = Optional(options, "itemCode", Optional(options, "ItemCode", ""));
        result["location"] = Optional(options, "location", Optional(options, "Location", ""));
        result["note"] = "Returns TelroNex stock balance by location. Use itemCode and/or location to filter; data contains the first non-empty result table and tables contains all table summaries.";
        return result;
    }

    /// <summary>
    /// Merges command keys with the keys of a nested "payload" dictionary; top-level keys win.
    /// Example: {itemCode:"A", payload:{itemCode:"B", location:"MAIN"}} gives itemCode "A" and
    /// location "MAIN". The "payload" entry itself stays in the result. A null command gives an
    /// empty case-insensitive dictionary.
    /// </summary>
    private static IDictionary<string, object> StockBalanceOptions(IDictionary<string, object> command)
    {
        if (command == null) return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Copying into an OrdinalIgnoreCase dictionary throws ArgumentException if the command
        // holds two keys that differ only in case.
        Dictionary<string, object> options = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
        if (command.ContainsKey("payload"))
        {
            // A payload that is not an IDictionary<string, object> is ignored rather than
            // rejected.
            IDictionary<string, object> payload = command["payload"] as IDictionary<string, object>;
            if (payload != null)
            {
                foreach (KeyValuePair<string, object> item in payload)
                {
                    // Because the comparer ignores case, a payload key "ITEMCODE" does not replace
                    // an existing "itemCode". Within the payload, the first of several case
                    // variants is kept.
                    if (!options.ContainsKey(item.Key)) options[item.Key] = item.Value;
                }
            }
        }

        return options;
    }

    private static int StockBalanceMaxRows(IDictionary<string, object> command)
    {
        return OptionalInt(command, new string[] { "maxRows", "limit", "take", "top" }, 500);
    }

    /// <summary>
    /// Each property is set only if the criteria type has it, so unknown names are skipped
    /// silently. Location and UOM columns are always shown, batches are hidden and active items are
    /// always printed. The three flags read alias keys and default to false. "includeInactiveItem"
    /// is an alias for both IncludeNonTransactionItem and PrintInactiveItem, so one key can switch
    /// on both.
    /// </summary>
    private static void SetStockBalanceCriteria(object criteria, IDictionary<string, object> command)
    {
        SetPropertyIfExists(criteria, "LocationVisible", true);
        SetPropertyIfExists(criteria, "UOMVisible", true);
        SetPropertyIfExists(criteria, "BatchVisible", false);
        SetPropertyIfExists(criteria, "IncludeZeroBalance", ParseBool(FirstCommandText(command, "includeZeroBalance", "showZeroBalance"), false));
        SetPropertyIfExists(criteria, "IncludeNonTransactionItem", ParseBool(FirstCommandText(command, "includeNonTransactionItem", "includeInactiveItem"), false));
        SetPropertyIfExists(criteria, "PrintActiveItem", true);
        SetPropertyIfExists(criteria, "PrintInactiveItem", ParseBool(FirstCommandText(command, "includeInactiveItem", "printInactiveItem"), false));

        string itemCode = Optional(command, "itemCode", Optional(command, "ItemCode", ""));
        string location = Optional(command, "location", Optional(command, "Location", ""));
        // The single item code is written to every bound name the criteria might use, so a from/to
        // range collapses to exactly that code. With an empty code, nothing is written and the
        // criteria defaults stay in place.
        foreach (string field in new string[] { "ItemCode", "FromItemCode", "ToItemCode", "ItemCodeFrom", "ItemCodeTo" })
        {
            if (!string.IsNullOrEmpty(itemCode)) SetPropertyIfExists(criteria, field, itemCode);
        }

        // Location gets the same treatment: every name variant present receives the one value, or
        // none does when the location is empty.
        foreach (string field in new string[] { "Location", "FromLocation", "ToLocation", "LocationFrom", "LocationTo" })
        {
            if (!string.IsNullOrEmpty(location)) SetPropertyIfExists(criteria, field, location);
        }
    }

    /// <summary>
    /// Returns the same instance when no filter is given. Otherwise it returns a new DataSet with
    /// the original name, holding one filtered copy of each table in the original order. Relations
    /// and constraints between tables are not carried over because only the tables are rebuilt.
    /// </summary>
    private static DataSet FilterStockBalanceDataSet(DataSet dataSet, IDictionary<string, object> command)
    {
        if (dataSet == null) return null;
        string itemCode = Optional(command, "itemCode", Optional(command, "ItemCode", ""));
        string location = Optional(command, "location", Optional(command, "Location", ""));
        if (string.IsNullOrEmpty(itemCode) && string.IsNullOrEmpty(location)) return dataSet;

        DataSet filtered = new DataSet(dataSet.DataSetName);
        foreach (DataTable table in dataSet.Tables)
        {
            // Each filtered table comes from Clone and belongs to no DataSet, so adding it here
            // does not conflict with the source set.
            filtered.Tables.Add(FilterStockBalanceTable(table, itemCode, location));
        }
        return filtered;
    }

    /// <summary>
    /// Clone copies the schema without rows, and ImportRow copies each kept row with its values and
    /// row state. A row is kept only if it passes every filter that is set. A table with none of
    /// the candidate columns loses all its rows once that filter is set, because RowMatchesAny
    /// returns false.
    /// </summary>
    private static DataTable FilterStockBalanceTable(DataTable table, string itemCode, string location)
    {
        if (table == null) return null;

        DataTable filtered = table.Clone();
        foreach (DataRow row in table.Rows)
        {
            // "Code" is the last fallback for item code. In a table without ItemCode or "Item
            // Code" columns, a generic Code column is compared instead.
            if (!string.IsNullOrEmpty(itemCode) && !RowMatchesAny(row, table, itemCode, "ItemCode", "Item Code", "Code")) continue;
            if (!string.IsNullOrEmpty(location) && !RowMatchesAny(row, table, location, "Location", "LocationCode", "LocCode", "Loc")) continue;
            filtered.ImportRow(row);
        }
        return filtered;
    }

    /// <summary>
    /// Checks the named columns in order and returns true at the first exact, case-insensitive
    /// match. Columns missing from the table are skipped. Convert.ToString turns DBNull into an
    /// empty string, which matches nothing because callers only pass non-empty values. Example:
    /// "a100" matches "A100" but not "A100 " or "A1000".
    /// </summary>
    private static bool RowMatchesAny(DataRow row, DataTable table, string expected, params string[] columnNames)
    {
        foreach (string columnName in columnNames)
        {
            if (!table.Columns.Contains(columnName)) continue;
            if (string.Equals(Convert.ToString(row[columnName]), expected, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Fills movement criteria with a date range and fixed display flags, builds the form helper
    /// from the session's runtime type, and calls Inquire(DateTime, DateTime). Only table and row
    /// counts are returned, not the rows themselves. No item or location filter is applied here.
    /// </summary>
    public IDictionary<string, object> ReadStockMovement(IDictionary<string, object> command)
    {
        Type helperType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockMovement.StockMovementFormHelper");
        Type criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockMovement.StockMovementCriteria");
        object criteria = CreateCriteria(criteriaType);

        // A missing date defaults to today's date as text, so supplied and default values both go
        // through ParseDate. The range ends up as today to today when both are absent.
        DateTime fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        DateTime toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        // The criteria receive the dates as yyyy-MM-dd invariant strings, while Inquire below
        // receives the parsed DateTime values.
        SetPropertyIfExists(criteria, "FromDate", fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        SetPropertyIfExists(criteria, "ToDate", toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        SetPropertyIfExists(criteria, "LocationVisible", true);
        SetPropertyIfExists(criteria, "UOMVisible", true);
        SetPropertyIfExists(criteria, "BatchVisible", false);
        SetPropertyIfExists(criteria, "IncludeZeroBalance", false);
        SetPropertyIfExists(criteria, "IncludeNonTransactionItem", false);
        SetPropertyIfExists(criteria, "PrintActiveItem", true);
        SetPropertyIfExists(criteria, "PrintInactiveItem", false);

        ConstructorInfo constructor = helperType.GetConstructor(new Type[] { session.GetType() });
        if (constructor == null) throw new MissingMethodException(helperType.FullName, ".ctor(UserSession)");
        object helper = Invoke(constructor, session);
        // Criteria are attached to the helper before Inquire, which itself takes only the two
        // dates.
        SetProperty(helper, "Criteria", criteria);
        MethodInfo inquireMethod = helperType.GetMethod("Inquire", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(DateTime), typeof(DateTime) }, null);
        if (inquireMethod == null) throw new MissingMethodException(helperType.FullName, "Inquire(DateTime,DateTime)");
        Invoke(inquireMethod, helper, fromDate, toDate);
        // The data set is read from a member named dsStockMovement after Inquire. A null or
        // non-DataSet value reports zero tables and zero rows.
        DataSet dataSet = GetProperty(helper, "dsStockMovement") as DataSet;

        return new Dictionary<string, object> {
            { "ok", true },
            { "name", "stockMovement" },
            { "fromDate", fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
            { "toDate", toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
            { "tables", dataSet == null ? 0 : dataSet.Tables.Count },
            { "rows", dataSet == null ? 0 : TotalRows(dataSet) }
        };
    }

    /// <summary>
    /// Each document listing uses the default column list DocNo,DocDate and differs only in result
    /// name and command type.
    /// </summary>
    public IDictionary<string, object> ListStockAdjustments()
    {
        return LoadStockCommandListing("stockAdjustments", "TelroNex.Stock.StockAdjustment.StockAdjustmentCommand");
    }

    public IDictionary<string, object> ListStockReceives()
    {
        return LoadStockCommandListing("stockReceives", "TelroNex.Stock.StockReceive.StockReceiveCommand");
    }

    public IDictionary<string, object> ListStockIssues()
    {
        return LoadStockCommandListing("stockIssues", "TelroNex.Stock.StockIssue.StockIssueCommand");
    }

    public IDictionary<string, object> ListStockTransfers()
    {
        return LoadStockCommandListing("stockTransfers", "TelroNex.Stock.StockTransfer.StockTransferCommand");
    }

    public IDictionary<string, object> ListStockUomConversions()
    {
        return LoadStockCommandListing("stockUomConversions", "TelroNex.Stock.StockUOMConversion.StockUOMConversionCommand");
    }

    public IDictionary<string, object> ListStockTakes()
    {
        return LoadStockCommandListing("stockTakes", "TelroNex.Stock.StockTake.StockTakeCommand");
    }

    public IDictionary<string, object> ListStockWriteOffs()
    {
        return LoadStockCommandListing("stockWriteOffs", "TelroNex.Stock.StockWriteOff.StockWriteOffCommand");
    }

    public IDictionary<string, object> ListStockUpdateCosts()
    {
        return LoadStockCommandListing("stockUpdateCosts", "TelroNex.Stock.StockUpdateCost.StockUpdateCostCommand");
    }

    /// <summary>
    /// Item packages are loaded into a DataTable created here. LoadAllMasterData fills the table
    /// passed in, using the column list PackageCode,Description, and that same table is returned.
    /// </summary>
    public IDictionary<string, object> ListItemPackages()
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.ItemPackage.ItemPackageCommand");
        object command = CreateTelroNexCommand(commandType);
        MethodInfo method = commandType.GetMethod("LoadAllMasterData", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(DataTable), typeof(bool) }, null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "LoadAllMasterData(string,DataTable,bool)");
        DataTable table = new DataTable("itemPackages");
        Invoke(method, command, "PackageCode,Description", table, false);
        return TableResult("itemPackages", table);
    }

    /// <summary>
    /// LoadAllBOMItems returns its own table. Anything other than a DataTable becomes null before
    /// TableResult.
    /// </summary>
    public IDictionary<string, object> ListBomItems()
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand");
        object command = CreateTelroNexCommand(commandType);
        MethodInfo method = commandType.GetMethod("LoadAllBOMItems", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "LoadAllBOMItems()");
        return TableResult("bomItems", Invoke(method, command) as DataTable);
    }

    /// <summary>
    /// LoadData is looked up by name only, so more than one public overload with that name makes
    /// GetMethod throw AmbiguousMatchException. A null result becomes InvalidOperationException
    /// naming the item code.
    /// </summary>
    public IDictionary<string, object> GetItemBom(IDictionary<string, object> command)
    {
        object dataAccess = CreateDataAccess("TelroNex.Stock.Item.ItemBomDataAccess");
        MethodInfo loadData = dataAccess.GetType().GetMethod("LoadData", BindingFlags.Instance | BindingFlags.Public);
        if (loadData == null) throw new MissingMethodException(dataAccess.GetType().FullName, "LoadData(string,ItemBomEntryAction)");
        // The enum type is taken from LoadData's second parameter, so "Edit" is parsed against
        // whatever enum that method declares. Enum.Parse throws ArgumentException if it has no
        // Edit member.
        object editAction = Enum.Parse(loadData.GetParameters()[1].ParameterType, "Edit");
        object data = Invoke(loadData, dataAccess, Required(command, "itemCode"), editAction);
        if (data == null) throw new InvalidOperationException("Item BOM was not found: " + Required(command, "itemCode"));
        return ItemBomResult("itemBom", data, true);
    }

    /// <summary>
    /// The three manufacturing listings use the fallback loader, each with its own third argument.
    /// </summary>
    public IDictionary<string, object> ListStockAssemblies()
    {
        return LoadStockCommandListingWithReadOnlyFallback("stockAssemblies", "TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand", "ASM");
    }

    public IDictionary<string, object> ListStockAssemblyOrders()
    {
        return LoadStockCommandListingWithReadOnlyFallback("stockAssemblyOrders", "TelroNex.Manufacturing.StockAssemblyOrder.StockAssemblyOrderCommand", "ASMOrder");
    }

    public IDictionary<string, object> ListStockDisassemblies()
    {
        return LoadStockCommandListingWithReadOnlyFallback("stockDisassemblies", "TelroNex.Manufacturing.StockDisassembly.StockDisassemblyCommand", "StockDisassembly");
    }

    /// <summary>
    /// Document views delegate to ViewStockDocument with a result name and a command type. The
    /// document to load is identified from the command dictionary.
    /// </summary>
    public IDictionary<string, object> GetStockAdjustment(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockAdjustment", "TelroNex.Stock.StockAdjustment.StockAdjustmentCommand", command);
    }

    public IDictionary<string, object> GetStockReceive(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockReceive", "TelroNex.Stock.StockReceive.StockReceiveCommand", command);
    }

    public IDictionary<string, object> GetStockIssue(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockIssue", "TelroNex.Stock.StockIssue.StockIssueCommand", command);
    }

    public IDictionary<string, object> GetStockTransfer(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockTransfer", "TelroNex.Stock.StockTransfer.StockTransferCommand", command);
    }

    public IDictionary<string, object> GetStockUomConversion(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockUomConversion", "TelroNex.Stock.StockUOMConversion.StockUOMConversionCommand", command);
    }

    public IDictionary<string, object> GetStockTake(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockTake", "TelroNex.Stock.StockTake.StockTakeCommand", command);
    }

    public IDictionary<string, object> GetStockWriteOff(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockWriteOff", "TelroNex.Stock.StockWriteOff.StockWriteOffCommand", command);
    }

    public IDictionary<string, object> GetStockUpdateCost(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockUpdateCost", "TelroNex.Stock.StockUpdateCost.StockUpdateCostCommand", command);
    }

    /// <summary>
    /// Item packages are viewed through View(string) with the required packageCode. A null return
    /// becomes InvalidOperationException.
    /// </summary>
    public IDictionary<string, object> GetItemPackage(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.ItemPackage.ItemPackageCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        MethodInfo viewMethod = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (viewMethod == null) throw new MissingMethodException(commandType.FullName, "View(string)");
        object packageData = Invoke(viewMethod, telroNexCommand, Required(command, "packageCode"));
        if (packageData == null) throw new InvalidOperationException("TelroNex item package was not found: " + Required(command, "packageCode"));
        return ItemPackageResult("itemPackage", packageData, true);
    }

    public IDictionary<string, object> GetStockAssembly(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockAssembly", "TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand", command);
    }

    public IDictionary<string, object> GetStockAssemblyOrder(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockAssemblyOrder", "TelroNex.Manufacturing.StockAssemblyOrder.StockAssemblyOrderCommand", command);
    }

    public IDictionary<string, object> GetStockDisassembly(IDictionary<string, object> command)
    {
        return ViewStockDocument("stockDisassembly", "TelroNex.Manufacturing.StockDisassembly.StockDisassemblyCommand", command);
    }

    /// <summary>
    /// Validate entry points call the same builders as the matching Create entry points, passing
    /// false instead of true as the second argument.
    /// </summary>
    public IDictionary<string, object> ValidateStockAdjustment(IDictionary<string, object> command)
    {
        return BuildStockAdjustment(command, false);
    }

    public IDictionary<string, object> ValidateStockReceive(IDictionary<string, object> command)
    {
        return BuildSimpleStockDocument(command, false, StockDocumentSpec.Receive());
    }

    public IDictionary<string, object> ValidateStockIssue(IDictionary<string, object> command)
    {
        return BuildSimpleStockDocument(command, false, StockDocumentSpec.Issue());
    }

    public IDictionary<string, object> ValidateStockTransfer(IDictionary<string, object> command)
    {
        return BuildStockTransfer(command, false);
    }

    public IDictionary<string, object> ValidateStockUomConversion(IDictionary<string, object> command)
    {
        return BuildStockUomConversion(command, false);
    }

    public IDictionary<string, object> ValidateStockTake(IDictionary<string, object> command)
    {
        return BuildStockTake(command, false);
    }

    public IDictionary<string, object> ValidateStockWriteOff(IDictionary<string, object> command)
    {
        return BuildStockWriteOff(command, false);
    }

    public IDictionary<string, object> ValidateStockUpdateCost(IDictionary<string, object> command)
    {
        return BuildStockUpdateCost(command, false);
    }

    public IDictionary<string, object> ValidateItemPackage(IDictionary<string, object> command)
    {
        return BuildItemPackage(command, false);
    }

    /// <summary>
    /// UpdateItemBom is the only caller that passes true as the third argument of BuildItemBom.
    /// </summary>
    public IDictionary<string, object> ValidateItemBom(IDictionary<string, object> command)
    {
        return BuildItemBom(command, false, false);
    }

    public IDictionary<string, object> ValidateStockAssembly(IDictionary<string, object> command)
    {
        return BuildManufacturingStockDocument(command, false, ManufacturingStockDocumentSpec.Assembly());
    }

    public IDictionary<string, object> ValidateStockAssemblyOrder(IDictionary<string, object> command)
    {
        return BuildManufacturingStockDocument(command, false, ManufacturingStockDocumentSpec.AssemblyOrder());
    }

    public IDictionary<string, object> ValidateStockDisassembly(IDictionary<string, object> command)
    {
        return BuildManufacturingStockDocument(command, false, ManufacturingStockDocumentSpec.Disassembly());
    }

    public IDictionary<string, object> CreateStockAdjustment(IDictionary<string, object> command)
    {
        return BuildStockAdjustment(command, true);
    }

    public IDictionary<string, object> CreateStockReceive(IDictionary<string, object> command)
    {
        return BuildSimpleStockDocument(command, true, StockDocumentSpec.Receive());
    }

    public IDictionary<string, object> CreateStockIssue(IDictionary<string, object> command)
    {
        return BuildSimpleStockDocument(command, true, StockDocumentSpec.Issue());
    }

    public IDictionary<string, object> CreateStockTransfer(IDictionary<string, object> command)
    {
        return BuildStockTransfer(command, true);
    }

    public IDictionary<string, object> CreateStockUomConversion(IDictionary<string, object> command)
    {
        return BuildStockUomConversion(command, true);
    }

    public IDictionary<string, object> CreateStockTake(IDictionary<string, object> command)
    {
        return BuildStockTake(command, true);
    }

    public IDictionary<string, object> CreateStockWriteOff(IDictionary<string, object> command)
    {
        return BuildStockWriteOff(command, true);
    }

    public IDictionary<string, object> CreateStockUpdateCost(IDictionary<string, object> command)
    {
        return BuildStockUpdateCost(command, true);
    }

    public IDictionary<string, object> CreateItemPackage(IDictionary<string, object> command)
    {
        return BuildItemPackage(command, true);
    }

    public IDictionary<string, object> CreateItemBom(IDictionary<string, object> command)
    {
        return BuildItemBom(command, true, false);
    }

    public IDictionary<string, object> UpdateItemBom(IDictionary<string, object> command)
    {
        return BuildItemBom(command, true, true);
    }

    public IDictionary<string, object> CreateStockAssembly(IDictionary<string, object> command)
    {
        return BuildManufacturingStockDocument(command, true, ManufacturingStockDocumentSpec.Assembly());
    }

    public IDictionary<string, object> CreateStockAssemblyOrder(IDictionary<string, object> command)
    {
        return BuildManufacturingStockDocument(command, true, ManufacturingStockDocumentSpec.AssemblyOrder());
    }

    public IDictionary<string, object> CreateStockDisassembly(IDictionary<string, object> command)
    {
        return BuildManufacturingStockDocument(command, true, ManufacturingStockDocumentSpec.Disassembly());
    }

    /// <summary>
    /// Resolves the command type from a string checked against the "update-" prefix and opens the
    /// existing document by the required docNo. Header patch, native fields and detail patch are
    /// applied to that one document, and Save runs once after all three. The result is built from
    /// the same document after saving and adds the native field report and the detail-edit summary.
    /// </summary>
    public IDictionary<string, object> UpdateStockDocument(string commandType, IDictionary<string, object> command)
    {
        StockWriteOperationSpec spec = StockWriteOperationSpec.ForCommandType(commandType, "update-");
        Type telroNexCommandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object telroNexCommand = CreateTelroNexCommand(telroNexCommandType);
        object document = EditStockDocument(telroNexCommand, Required(command, "docNo"));

        ApplyStockDocumentHeaderPatch(document, command);
        NativeFieldWriteReport nativeFieldWrites = ApplyNativeMasterFields(document, command);
        IDictionary<string, object> detailEdit = ApplyStockDetailPatch(document, command);
        InvokeNoArg(document, "Save");

        IDictionary<string, object> result = StockDocumentResult(spec.ResultName, document, true);
        AddNativeFieldWriteResult(result, nativeFieldWrites, document);
        result["operation"] = "edit";
        result["operationUsed"] = "Edit+Save";
        result["detailEdit"] = detailEdit;
        return result;
    }

    /// <summary>
    /// Cancels a document through CancelDocument, identified by docNo or docKey, with the reason
    /// defaulting to empty. The result echoes the request values; nothing is read back from
    /// TelroNex.
    /// </summary>
    public IDictionary<string, object> VoidStockDocument(string commandType, IDictionary<string, object> command)
    {
        StockWriteOperationSpec spec = StockWriteOperationSpec.ForCommandType(commandType, "void-");
        Type telroNexCommandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object telroNexCommand = CreateTelroNexCommand(telroNexCommandType);
        InvokeStockCommandByDocNoOrDocKey(telroNexCommand, "CancelDocument", command, Optional(command, "reason", ""));
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", spec.ResultName },
            { "operation", "void" },
            { "operationUsed", "CancelDocument" },
            { "docNo", Optional(command, "docNo", "") },
            { "docKey", Optional(command, "docKey", "") },
            { "reason", Optional(command, "reason", "") }
        };
    }

    /// <summary>
    /// Deletes by docNo or docKey, always passing an empty reason. The result still echoes any
    /// "reason" from the request, which was not sent to Delete.
    /// </summary>
    public IDictionary<string, object> DeleteStockDocument(string commandType, IDictionary<string, object> command)
    {
        StockWriteOperationSpec spec = StockWriteOperationSpec.ForCommandType(commandType, "delete-");
        Type telroNexCommandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object telroNexCommand = CreateTelroNexCommand(telroNexCommandType);
        InvokeStockCommandByDocNoOrDocKey(telroNexCommand, "Delete", command, "");
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", spec.ResultName },
            { "operation", "delete" },
            { "operationUsed", "Delete" },
            { "docNo", Optional(command, "docNo", "") },
            { "docKey", Optional(command, "docKey", "") },
            { "reason", Optional(command, "reason", "") }
        };
    }

    /// <summary>
    /// Two-argument listings use the column list DocNo,DocDate.
    /// </summary>
    private IDictionary<string, object> LoadStockCommandListing(string name, string commandTypeName)
    {
        return LoadStockCommandListing(name, commandTypeName, "DocNo,DocDate");
    }

    /// <summary>
    /// InquireAllMaster takes a comma-separated column list and fills the command's
    /// DataTableAllMaster member, which is read only after the call returns. A null or
    /// non-DataTable value is passed on to TableResult as null.
    /// </summary>
    private IDictionary<string, object> LoadStockCommandListing(string name, string commandTypeName, string columnSql)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object command = CreateTelroNexCommand(commandType);
        MethodInfo method = commandType.GetMethod("InquireAllMaster", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "InquireAllMaster(string)");
        Invoke(method, command, columnSql);
        return TableResult(name, GetProperty(command, "DataTableAllMaster") as DataTable);
    }
}
