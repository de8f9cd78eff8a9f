/*
 * Exposes the client's stock and manufacturing operations by reaching types in the loaded TelroNex
 * assemblies through reflection: types are resolved by full name, methods by exact name and
 * parameter list, and a missing member raises MissingMethodException or MissingMemberException
 * before anything is invoked. Reads take one of a few shapes: a criteria object filled in and
 * passed to Inquire (stock balance, stock movement), an InquireAllMaster call whose
 * DataTableAllMaster property is read back, or a View or LoadData call by code. Each Validate and
 * Create pair calls the same builder and differs only in a boolean argument. Update, void and
 * delete take a command type string that StockWriteOperationSpec resolves. Stock balance is the
 * only read that filters rows locally, after the library has returned them.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Runs in a fixed order: merge options, build criteria, call the static Create(DBSetting)
    /// factory with the dbSetting field, run Inquire(criteria) on that instance, then read
    /// ResultDataSet. Only after that are the rows filtered here and wrapped. The factory is looked
    /// up with dbSetting's runtime type as its single parameter type.
    /// </summary>
    public IDictionary<string, object> StockBalance(IDictionary<string, object> command)
    {
        var options = StockBalanceOptions(command);
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockBalanceByLocation.StockBalanceByLocation");
        var criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockBalanceByLocation.StockBalanceByLocationCriteria");
        var criteria = CreateCriteria(criteriaType);
        SetStockBalanceCriteria(criteria, options);

        var createMethod = commandType.GetMethod(
            "Create",
            BindingFlags.Static | BindingFlags.Public,
            null,
            new[] { dbSetting.GetType() },
            null);
        if (createMethod == null) throw new MissingMethodException(commandType.FullName, "Create(DBSetting)");
        var stockBalance = Invoke(createMethod, null, dbSetting);

        var inquireMethod = commandType.GetMethod(
            "Inquire",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { criteriaType },
            null);
        if (inquireMethod == null) throw new MissingMethodException(commandType.FullName, "Inquire(StockBalanceByLocationCriteria)");
        Invoke(inquireMethod, stockBalance, criteria);

        var resultProperty = commandType.GetProperty("ResultDataSet", BindingFlags.Instance | BindingFlags.Public);
        if (resultProperty == null) throw new MissingMemberException(commandType.FullName, "ResultDataSet");
        // The as-cast yields null if ResultDataSet holds something other than a DataSet, and the
        // filter step passes null straight through.
        var dataSet = resultProperty.GetValue(stockBalance, null) as DataSet;
        var filteredDataSet = FilterStockBalanceDataSet(dataSet, options);

        // StockBalanceMaxRows reads the row cap from the merged options and uses 500 when none of
        // its keys is present.
        var result = DataSetResult("stockBalance", filteredDataSet, StockBalanceMaxRows(options));
        result["source"] = "TelroNex.Stock.StockBalanceByLocation.StockBalanceByLocation";
        // These echo the merged options, so an itemCode given only inside payload still shows up
        // in the result.
        result["itemCode"] = Optional(options, "itemCode", Optional(options, "ItemCode", ""));
        result["location"] = Optional(options, "location", Optional(options, "Location", ""));
        result["note"] = "Returns TelroNex stock balance by location. Use itemCode and/or location to filter; data contains the first non-empty result table and tables contains all table summaries.";
        return result;
    }

    /// <summary>
    /// Builds a case-insensitive copy of the command and adds payload entries only for keys the top
    /// level does not already have, so top-level values win. For example, {itemCode:"A",
    /// payload:{itemCode:"B", location:"L1"}} yields itemCode "A" and location "L1". A null command
    /// gives an empty dictionary. Top-level keys that differ only by case make the copy constructor
    /// throw ArgumentException.
    /// </summary>
    private static IDictionary<string, object> StockBalanceOptions(IDictionary<string, object> command)
    {
        if (command == null) return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var options = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
        if (command.ContainsKey("payload"))
        {
            // A payload that is not an IDictionary<string, object> becomes null through the
            // as-cast and is skipped without error.
            var payload = command["payload"] as IDictionary<string, object>;
            if (payload != null)
            {
                foreach (var kv in payload)
                {
                    if (!options.ContainsKey(kv.Key)) options[kv.Key] = kv.Value;
                }
            }
        }

        return options;
    }

    /// <summary>
    /// Offers the keys maxRows, limit, take and top to OptionalInt, with 500 as the default.
    /// </summary>
    private static int StockBalanceMaxRows(IDictionary<string, object> command)
    {
        return OptionalInt(command, new[] { "maxRows", "limit", "take", "top" }, 500);
    }

    /// <summary>
    /// The visibility flags are fixed: location and UOM are shown, batch is hidden, and active
    /// items are printed. The zero-balance, non-transaction and inactive flags are parsed from
    /// command text and default to false. includeInactiveItem is read for both
    /// IncludeNonTransactionItem (as its second alias) and PrintInactiveItem (as its first alias).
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

        // Both item code and location fall back to a second lookup and then to an empty string,
        // and an empty value means "no filter".
        var itemCode = Optional(command, "itemCode", Optional(command, "ItemCode", ""));
        var location = Optional(command, "location", Optional(command, "Location", ""));

        // The same item code goes into every single and range property, so a from/to range narrows
        // to that one code. An empty code leaves all of them untouched.
        foreach (var name in new[] { "ItemCode", "FromItemCode", "ToItemCode", "ItemCodeFrom", "ItemCodeTo" })
        {
            if (!String.IsNullOrEmpty(itemCode)) SetPropertyIfExists(criteria, name, itemCode);
        }

        foreach (var name in new[] { "Location", "FromLocation", "ToLocation", "LocationFrom", "LocationTo" })
        {
            if (!String.IsNullOrEmpty(location)) SetPropertyIfExists(criteria, name, location);
        }
    }

    /// <summary>
    /// Returns the very same DataSet when neither filter is set. Otherwise it returns a new DataSet
    /// with the same name, holding a filtered clone of each table. Only tables are added, so
    /// relations defined on the source DataSet do not carry over.
    /// </summary>
    private static DataSet FilterStockBalanceDataSet(DataSet dataSet, IDictionary<string, object> command)
    {
        if (dataSet == null) return null;
        var itemCode = Optional(command, "itemCode", Optional(command, "ItemCode", ""));
        var location = Optional(command, "location", Optional(command, "Location", ""));
        if (String.IsNullOrEmpty(itemCode) && String.IsNullOrEmpty(location)) return dataSet;

        var filtered = new DataSet(dataSet.DataSetName);
        foreach (DataTable table in dataSet.Tables)
        {
            // Each clone has no owning DataSet, so Tables.Add accepts it, and table names stay
            // unique because they come from the source set.
            filtered.Tables.Add(FilterStockBalanceTable(table, itemCode, location));
        }
        return filtered;
    }

    /// <summary>
    /// Clone copies the schema without rows, and ImportRow copies each surviving row with its
    /// values and row state. When both filters are set, a row must match both. For example, with
    /// itemCode "A1" and location "HQ", a row with ItemCode "a1" and Location "WH" is dropped.
    /// </summary>
    private static DataTable FilterStockBalanceTable(DataTable table, string itemCode, string location)
    {
        if (table == null) return null;
        var filtered = table.Clone();
        foreach (DataRow row in table.Rows)
        {
            // If a table has none of the candidate columns, RowMatchesAny returns false for every
            // row, so setting that filter empties the table rather than leaving it alone.
            if (!String.IsNullOrEmpty(itemCode) && !RowMatchesAny(row, table, itemCode, "ItemCode", "Item Code", "Code")) continue;
            if (!String.IsNullOrEmpty(location) && !RowMatchesAny(row, table, location, "Location", "LocationCode", "LocCode", "Loc")) continue;
            filtered.ImportRow(row);
        }

        return filtered;
    }

    /// <summary>
    /// Tries the columns in the order given and skips those the table lacks. The first present
    /// column whose text equals the expected value, ignoring case, counts as a match.
    /// </summary>
    private static bool RowMatchesAny(DataRow row, DataTable table, string expected, params string[] columnNames)
    {
        foreach (var columnName in columnNames)
        {
            if (!table.Columns.Contains(columnName)) continue;
            // Convert.ToString turns DBNull into an empty string, so a null cell never matches the
            // non-empty filter the callers pass. The comparison is exact apart from case, so "A1 "
            // does not equal "A1".
            if (String.Equals(Convert.ToString(row[columnName]), expected, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>
    /// Dates default to today as yyyy-MM-dd text and go through ParseDate. The criteria receive
    /// them back as invariant yyyy-MM-dd strings, while Inquire receives the DateTime values.
    /// Unlike StockBalance, every inclusion flag is fixed here. The result reports only table and
    /// row counts and carries no row data.
    /// </summary>
    public IDictionary<string, object> ReadStockMovement(IDictionary<string, object> command)
    {
        var helperType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockMovement.StockMovementFormHelper");
        var criteriaType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockMovement.StockMovementCriteria");
        var criteria = CreateCriteria(criteriaType);
        var fromDate = ParseDate(Optional(command, "fromDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        var toDate = ParseDate(Optional(command, "toDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        SetPropertyIfExists(criteria, "FromDate", fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        SetPropertyIfExists(criteria, "ToDate", toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        SetPropertyIfExists(criteria, "LocationVisible", true);
        SetPropertyIfExists(criteria, "UOMVisible", true);
        SetPropertyIfExists(criteria, "BatchVisible", false);
        SetPropertyIfExists(criteria, "IncludeZeroBalance", false);
        SetPropertyIfExists(criteria, "IncludeNonTransactionItem", false);
        SetPropertyIfExists(criteria, "PrintActiveItem", true);
        SetPropertyIfExists(criteria, "PrintInactiveItem", false);

        // The helper is built through a constructor whose one parameter has the session field's
        // runtime type, and session is passed as that argument.
        var ctor = helperType.GetConstructor(new[] { session.GetType() });
        if (ctor == null) throw new MissingMethodException(helperType.FullName, ".ctor(UserSession)");
        var helper = Invoke(ctor, session);
        // Criteria is assigned before Inquire, so the inquiry runs with the flags and dates set
        // above.
        SetProperty(helper, "Criteria", criteria);
        var inquire = helperType.GetMethod(
            "Inquire",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(DateTime), typeof(DateTime) },
            null);
        if (inquire == null) throw new MissingMethodException(helperType.FullName, "Inquire(DateTime,DateTime)");
        Invoke(inquire, helper, fromDate, toDate);
        // A null or non-DataSet dsStockMovement reports zero tables and zero rows instead of
        // calling TotalRows.
        var dataSet = GetProperty(helper, "dsStockMovement") as DataSet;
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "stockMovement" },
            { "fromDate", fromDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
            { "toDate", toDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
            { "tables", dataSet == null ? 0 : dataSet.Tables.Count },
            { "rows", dataSet == null ? 0 : TotalRows(dataSet) }
        };
    }

    /// <summary>
    /// This and the listings below resolve a command type and delegate to LoadStockCommandListing,
    /// which asks only for DocNo and DocDate columns.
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
    /// Unlike the InquireAllMaster listings, LoadAllMasterData fills a DataTable created here and
    /// passed in. The column list "PackageCode,Description" and false are passed as they stand, and
    /// the filled table is returned.
    /// </summary>
    public IDictionary<string, object> ListItemPackages()
    {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.ItemPackage.ItemPackageCommand");
        var command = CreateTelroNexCommand(commandType);
        var method = commandType.GetMethod(
            "LoadAllMasterData",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(string), typeof(DataTable), typeof(bool) },
            null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "LoadAllMasterData(string,DataTable,bool)");

        var dataTable = new DataTable("itemPackages");
        Invoke(method, command, "PackageCode,Description", dataTable, false);
        return TableResult("itemPackages", dataTable);
    }

    /// <summary>
    /// LoadAllBOMItems takes no arguments and returns the table itself. A result that is not a
    /// DataTable reaches TableResult as null.
    /// </summary>
    public IDictionary<string, object> ListBomItems()
    {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand");
        var command = CreateTelroNexCommand(commandType);
        var method = commandType.GetMethod(
            "LoadAllBOMItems",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            Type.EmptyTypes,
            null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "LoadAllBOMItems()");
        return TableResult("bomItems", Invoke(method, command) as DataTable);
    }

    /// <summary>
    /// LoadData is looked up by name alone, so more than one public overload would make GetMethod
    /// throw AmbiguousMatchException. The second parameter's type is read from the method and
    /// parsed as the enum member "Edit". Enum.Parse throws if that type is not an enum or has no
    /// such member. A null result becomes an InvalidOperationException naming the item code.
    /// </summary>
    public IDictionary<string, object> GetItemBom(IDictionary<string, object> command)
    {
        var dataAccess = CreateDataAccess("TelroNex.Stock.Item.ItemBomDataAccess");
        var method = dataAccess.GetType().GetMethod("LoadData", BindingFlags.Instance | BindingFlags.Public);
        if (method == null) throw new MissingMethodException(dataAccess.GetType().FullName, "LoadData(string,ItemBomEntryAction)");
        var editAction = Enum.Parse(method.GetParameters()[1].ParameterType, "Edit");
        var itemBom = Invoke(method, dataAccess, Required(command, "itemCode"), editAction);
        if (itemBom == null) throw new InvalidOperationException("Item BOM was not found: " + Required(command, "itemCode"));
        return ItemBomResult("itemBom", itemBom, true);
    }

    /// <summary>
    /// The assembly, assembly order and disassembly listings go through the fallback variant, each
    /// with its own extra name string.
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
    /// This and the other Get wrappers pass a result name and a command type name to
    /// ViewStockDocument along with the caller's command.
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
    /// Opens the package by the required packageCode through View(string). Whatever View returns,
    /// including null, is passed to ItemPackageResult without a check here.
    /// </summary>
    public IDictionary<string, object> GetItemPackage(IDictionary<string, object> command)
    {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.ItemPackage.ItemPackageCommand");
        var telroNexCommand = CreateTelroNexCommand(commandType);
        var method = commandType.GetMethod(
            "View",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(string) },
            null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "View(string)");
        var itemPackage = Invoke(method, telroNexCommand, Required(command, "packageCode"));
        return ItemPackageResult("itemPackage", itemPackage, true);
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
    /// Each Validate and Create method calls the same builder. The Validate ones pass false as the
    /// second argument, and the Create ones pass true.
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
    /// BuildItemBom's third argument is false here and in CreateItemBom, and true only in
    /// UpdateItemBom.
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

    /// <summary>
    /// Same builder and spec as ValidateStockAdjustment, with the flag set to true.
    /// </summary>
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

    /// <summary>
    /// The only caller that sets both BuildItemBom flags to true.
    /// </summary>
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
    /// The operation spec is resolved from commandType with the "update-" prefix. The document is
    /// opened for edit by its required docNo, then the header patch, native master fields and
    /// detail patch are applied in that order. Save is called once, after all three steps. If any
    /// step throws, Save is never reached. The native field report is folded into the result after
    /// saving, together with the document.
    /// </summary>
    public IDictionary<string, object> UpdateStockDocument(string commandType, IDictionary<string, object> command)
    {
        var spec = StockWriteOperationSpec.ForCommandType(commandType, "update-");
        var telroNexCommand = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        var document = EditStockDocument(telroNexCommand, Required(command, "docNo"));
        ApplyStockDocumentHeaderPatch(document, command);
        var nativeFieldReport = ApplyNativeMasterFields(document, command);
        var detailEdit = ApplyStockDetailPatch(document, command);
        // Save runs through InvokeNoArg on the document object itself, not on the command.
        InvokeNoArg(document, "Save");
        var result = StockDocumentResult(spec.ResultName, document, true);
        AddNativeFieldWriteResult(result, nativeFieldReport, document);
        result["operation"] = "edit";
        result["operationUsed"] = "Edit+Save";
        result["detailEdit"] = detailEdit;
        return result;
    }

    /// <summary>
    /// Cancels by docNo or docKey and passes reason, or an empty string, as the extra argument. The
    /// result echoes the inputs rather than reading anything back. ok is true whenever
    /// CancelDocument returns, and failures surface only as exceptions.
    /// </summary>
    public IDictionary<string, object> VoidStockDocument(string commandType, IDictionary<string, object> command)
    {
        var spec = StockWriteOperationSpec.ForCommandType(commandType, "void-");
        var telroNexCommand = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        InvokeStockCommandByDocNoOrDocKey(telroNexCommand, "CancelDocument", command, Optional(command, "reason", ""));
        return new Dictionary<string, object>
        {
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
    /// Passes an empty string as the extra argument to Delete. The result still echoes any reason
    /// from the command, even though it is not sent to Delete.
    /// </summary>
    public IDictionary<string, object> DeleteStockDocument(string commandType, IDictionary<string, object> command)
    {
        var spec = StockWriteOperationSpec.ForCommandType(commandType, "delete-");
        var telroNexCommand = CreateTelroNexCommand(TelroNexAssemblyLoader.RequireType(spec.CommandTypeName));
        InvokeStockCommandByDocNoOrDocKey(telroNexCommand, "Delete", command, "");
        return new Dictionary<string, object>
        {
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
    /// The default column list asks InquireAllMaster for just DocNo and DocDate.
    /// </summary>
    private IDictionary<string, object> LoadStockCommandListing(string name, string commandTypeName)
    {
        return LoadStockCommandListing(name, commandTypeName, "DocNo,DocDate");
    }

    /// <summary>
    /// InquireAllMaster(string) returns nothing that is used here. The rows are read afterwards
    /// from DataTableAllMaster, so that property must be read after the call. columnSql is passed
    /// through verbatim. A missing or non-DataTable property reaches TableResult as null.
    /// </summary>
    private IDictionary<string, object> LoadStockCommandListing(string name, string commandTypeName, string columnSql)
    {
        var commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        var command = CreateTelroNexCommand(commandType);
        var method = commandType.GetMethod(
            "InquireAllMaster",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(string) },
            null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "InquireAllMaster(string)");
        Invoke(method, command, columnSql);
        return TableResult(name, GetProperty(command, "DataTableAllMaster") as DataTable);
    }
}
