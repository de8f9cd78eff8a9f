/*
 * Builds stock documents, item packages and item BOMs in an external stock library from loosely
 * typed command dictionaries, using reflection throughout. Each builder follows the same path: it
 * creates the library's command or data-access object and gets a new entity from it. It then
 * copies header values, applies native master fields and adds detail lines through per-line
 * default callbacks. Next it calls any recalculation methods the entity exposes, and it saves only
 * when save is true. The returned result dictionary is named with a "Validation" suffix when
 * nothing was saved. Detail lines come from a "lines" or "items" array, and each line is merged
 * over the header so that line values win.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Xml.Linq;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Fills one manufacturing detail row from a merged line dictionary. Qty defaults to 1 and item
    /// cost defaults to 0, so SubTotalCost is always qty times cost. For example, qty "3" and
    /// itemCost "2.5" give 7.5, and a line with neither gives 1 × 0 = 0. ItemCost itself is written
    /// only when the line supplies it.
    /// </summary>
    private void ApplyManufacturingStockDetailDefaults(object detail, IDictionary<string, object> line)
    {
        SetProperty(detail, "ItemCode", RequiredLineOrCommand(line, "detailItemCode", "itemCode", "stockItemCode"));
        // The fallback argument is evaluated before the lookup, so a non-blank "location" must be
        // present even when "detailLocation" is given. Without it, RequiredLineOrCommand throws
        // first.
        SetProperty(detail, "Location", LineOptional(line, RequiredLineOrCommand(line, "location"), "detailLocation", "location"));
        SetOptionalLineProperty(detail, "BatchNo", line, "detailBatchNo", "batchNo");
        SetOptionalLineProperty(detail, "Description", line, "lineDescription", "description");
        SetOptionalLineProperty(detail, "Desc2", line, "lineDescription2", "description2", "desc2");
        SetOptionalLineProperty(detail, "FurtherDescription", line, "furtherDescription");
        SetOptionalLineProperty(detail, "ProjNo", line, "detailProjNo", "projNo", "projectNo");
        SetOptionalLineProperty(detail, "DeptNo", line, "detailDeptNo", "deptNo", "departmentNo");
        SetOptionalLineProperty(detail, "IsBOMItem", line, "isBomItem", "isBOMItem");
        // Qty and cost are parsed here, separately from the string properties below, because
        // SubTotalCost needs numeric values.
        decimal qty = LineDecimalWithFallback(line, "1", "detailQty", "qty");
        decimal itemCost = LineDecimalWithFallback(line, "0", "detailItemCost", "itemCost");
        SetProperty(detail, "Qty", qty);
        SetOptionalLineProperty(detail, "ItemCost", line, "detailItemCost", "itemCost");
        SetOptionalLineProperty(detail, "Rate", line, "detailRate", "rate");
        SetOptionalLineProperty(detail, "OverHeadCost", line, "overHeadCost", "overheadCost");
        SetOptionalLineProperty(detail, "CostFraction", line, "costFraction");
        SetPropertyIfExists(detail, "SubTotalCost", qty * itemCost);
    }

    /// <summary>
    /// Looks only in the given dictionary. Header values reach it because
    /// StockCreateLinesWithHeaderDefaults has already copied them into each line. A blank or
    /// whitespace-only value counts as missing, and the error message names only the first key
    /// tried.
    /// </summary>
    private static string RequiredLineOrCommand(IDictionary<string, object> line, params string[] names)
    {
        string value = LineOptional(line, "", names);
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("Missing stock line value: " + names[0]);
        return value;
    }

    /// <summary>
    /// The fallback is a string, so it goes through the same ParseDecimal path as supplied values.
    /// A missing key with fallback "1" yields 1m.
    /// </summary>
    private static decimal LineDecimalWithFallback(IDictionary<string, object> line, string fallback, params string[] names)
    {
        return ParseDecimal(LineOptional(line, fallback, names));
    }

    /// <summary>
    /// Skips only null or empty values. A whitespace-only value is still passed on, and
    /// SetPropertyIfExists then decides whether the target has that property.
    /// </summary>
    private static void SetOptionalLineProperty(object target, string propertyName, IDictionary<string, object> line, params string[] names)
    {
        string value = LineOptional(line, "", names);
        if (!string.IsNullOrEmpty(value))
            SetPropertyIfExists(target, propertyName, value);
    }

    /// <summary>
    /// Turns one command into per-line dictionaries. Each line's keys override a case-insensitive
    /// copy of the header. For example, header {location:"A", itemCode:"X", lines:[{itemCode:"Y"}]}
    /// becomes [{location:"A", itemCode:"Y"}]. An empty array yields an empty list, and no "lines"
    /// or "items" key yields the command itself as the single line.
    /// </summary>
    private static List<IDictionary<string, object>> StockCreateLinesWithHeaderDefaults(IDictionary<string, object> command, bool includeHeaderItemCode)
    {
        List<IDictionary<string, object>> lines = StockDetailLineObjects(command);
        // Without a line array the header is treated as a one-line document. The original
        // dictionary is returned, not a copy.
        if (lines == null)
            return new List<IDictionary<string, object>> { command };

        List<IDictionary<string, object>> expanded = new List<IDictionary<string, object>>();
        foreach (IDictionary<string, object> line in lines)
        {
            // Copying into an OrdinalIgnoreCase dictionary throws ArgumentException if the header
            // holds two keys differing only in case. It also lets a line's "ItemCode" replace a
            // header "itemCode".
            Dictionary<string, object> merged = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
            // The arrays are removed so that no merged line carries the whole line list back into
            // property mapping.
            merged.Remove("lines");
            merged.Remove("items");
            // When header item codes are excluded, a line that lacks its own code fails the
            // required item-code lookup instead of silently inheriting the header's.
            if (!includeHeaderItemCode)
            {
                merged.Remove("itemCode");
                merged.Remove("stockItemCode");
            }
            foreach (KeyValuePair<string, object> pair in line)
                merged[pair.Key] = pair.Value;
            expanded.Add(merged);
        }
        return expanded;
    }

    /// <summary>
    /// Returns null only when neither key exists. "lines" is checked before "items", so "items" is
    /// ignored whenever "lines" is present.
    /// </summary>
    private static List<IDictionary<string, object>> StockDetailLineObjects(IDictionary<string, object> command)
    {
        if (!command.TryGetValue("lines", out object linesValue) && !command.TryGetValue("items", out linesValue))
            return null;
        // A string is checked first because it is itself IEnumerable of char and would otherwise
        // pass the next test.
        if (linesValue is string)
            throw new FormatException("Stock detail lines must be an array.");
        if (!(linesValue is IEnumerable enumerable))
            throw new FormatException("Stock detail lines must be an array.");

        List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
        foreach (object item in enumerable)
        {
            // Every element must already be a string-keyed dictionary. The first element that is
            // not one stops the whole parse with FormatException.
            if (!(item is IDictionary<string, object> lineObject))
                throw new FormatException("Each stock detail line must be an object.");
            result.Add(lineObject);
        }
        return result;
    }

    /// <summary>
    /// Creates a stock adjustment and leaves it unsaved when save is false, so the same call serves
    /// both validation and creation.
    /// </summary>
    private IDictionary<string, object> BuildStockAdjustment(IDictionary<string, object> command, bool save)
    {
        Type type = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockAdjustment.StockAdjustmentCommand");
        object commandObject = CreateTelroNexCommand(type);
        // Prefers an AddNew(bool) overload and falls back to a parameterless one. If both are
        // absent, MissingMethodException is thrown.
        MethodInfo addNewMethod = type.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null)
            ?? type.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNewMethod == null)
            throw new MissingMethodException(type.FullName, "AddNew()");
        // When the bool overload is used it is always called with true.
        object adjustment = addNewMethod.GetParameters().Length == 1
            ? Invoke(addNewMethod, commandObject, new object[] { true })
            : Invoke(addNewMethod, commandObject);

        // The default date is today formatted as yyyy-MM-dd with the invariant culture. It then
        // goes through the same ParseDate as a supplied docDate, so both paths share one format.
        SetProperty(adjustment, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(adjustment, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(adjustment, "Description", command, "description");
        SetPropertyIfCommandValue(adjustment, "Note", command, "note");
        SetPropertyIfCommandValue(adjustment, "RefDocNo", command, "refDocNo");
        // Native master fields are applied after the named header properties and before any detail
        // lines exist.
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(adjustment, command);

        AddStockCreateDetails(adjustment, command, ApplyStockAdjustmentLineDefaults);
        // Totals are recalculated only after all details are added, and each call is skipped when
        // the entity lacks that method. Save, by contrast, must exist whenever save is true.
        InvokeNoArgIfExists(adjustment, "UpdateSubTotal");
        InvokeNoArgIfExists(adjustment, "RecalcAll");
        if (save)
            InvokeNoArg(adjustment, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockAdjustment" : "stockAdjustmentValidation", adjustment, save);
        AddNativeFieldWriteResult(result, nativeWrites, adjustment);
        return result;
    }

    /// <summary>
    /// Generic variant driven by spec: the command type and result name come from the spec. It also
    /// writes Remark1 and Remark2. Every spec uses the adjustment line defaults, whatever document
    /// type it names.
    /// </summary>
    private IDictionary<string, object> BuildSimpleStockDocument(IDictionary<string, object> command, bool save, StockDocumentSpec spec)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object commandObject = CreateTelroNexCommand(commandType);
        MethodInfo addNewMethod = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null)
            ?? commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNewMethod == null)
            throw new MissingMethodException(commandType.FullName, "AddNew()");
        object adjustment = addNewMethod.GetParameters().Length == 1
            ? Invoke(addNewMethod, commandObject, new object[] { true })
            : Invoke(addNewMethod, commandObject);

        SetProperty(adjustment, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(adjustment, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(adjustment, "Description", command, "description");
        SetPropertyIfCommandValue(adjustment, "Note", command, "note");
        SetPropertyIfCommandValue(adjustment, "RefDocNo", command, "refDocNo");
        SetPropertyIfCommandValue(adjustment, "Remark1", command, "remark1");
        SetPropertyIfCommandValue(adjustment, "Remark2", command, "remark2");
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(adjustment, command);

        AddStockCreateDetails(adjustment, command, ApplyStockAdjustmentLineDefaults);
        InvokeNoArgIfExists(adjustment, "UpdateSubTotal");
        InvokeNoArgIfExists(adjustment, "RecalcAll");
        if (save)
            InvokeNoArg(adjustment, "Save");

        // For example, a ResultName of "stockReceive" gives "stockReceive" when saving and
        // "stockReceiveValidation" otherwise.
        IDictionary<string, object> result = StockDocumentResult(save ? spec.ResultName : spec.ResultName + "Validation", adjustment, save);
        AddNativeFieldWriteResult(result, nativeWrites, adjustment);
        return result;
    }

    /// <summary>
    /// Same flow as the adjustment builder, except that both locations are required on the header
    /// and lines use the transfer defaults.
    /// </summary>
    private IDictionary<string, object> BuildStockTransfer(IDictionary<string, object> command, bool save)
    {
        Type type = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockTransfer.StockTransferCommand");
        object commandObject = CreateTelroNexCommand(type);
        MethodInfo addNewMethod = type.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null)
            ?? type.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNewMethod == null)
            throw new MissingMethodException(type.FullName, "AddNew()");
        object transfer = addNewMethod.GetParameters().Length == 1
            ? Invoke(addNewMethod, commandObject, new object[] { true })
            : Invoke(addNewMethod, commandObject);

        SetProperty(transfer, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        // Required fails before any detail is added, so a transfer without both locations never
        // reaches the line callbacks.
        SetProperty(transfer, "FromLocation", Required(command, "fromLocation"));
        SetProperty(transfer, "ToLocation", Required(command, "toLocation"));
        SetPropertyIfCommandValue(transfer, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(transfer, "Description", command, "description");
        SetPropertyIfCommandValue(transfer, "Note", command, "note");
        SetPropertyIfCommandValue(transfer, "RefDocNo", command, "refDocNo");
        SetPropertyIfCommandValue(transfer, "Reason", command, "reason");
        SetPropertyIfCommandValue(transfer, "AuthorisedBy", command, "authorisedBy");
        SetPropertyIfCommandValue(transfer, "Ref", command, "ref");
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(transfer, command);

        AddStockCreateDetails(transfer, command, ApplyStockTransferLineDefaults);
        InvokeNoArgIfExists(transfer, "UpdateSubTotal");
        InvokeNoArgIfExists(transfer, "RecalcAll");
        if (save)
            InvokeNoArg(transfer, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockTransfer" : "stockTransferValidation", transfer, save);
        AddNativeFieldWriteResult(result, nativeWrites, transfer);
        return result;
    }

    /// <summary>
    /// Builds a UOM conversion document. It can carry a source document number and type, and its
    /// lines use the conversion defaults.
    /// </summary>
    private IDictionary<string, object> BuildStockUomConversion(IDictionary<string, object> command, bool save)
    {
        Type type = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockUOMConversion.StockUOMConversionCommand");
        object commandObject = CreateTelroNexCommand(type);
        MethodInfo addNewMethod = type.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null)
            ?? type.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNewMethod == null)
            throw new MissingMethodException(type.FullName, "AddNew()");
        object conversion = addNewMethod.GetParameters().Length == 1
            ? Invoke(addNewMethod, commandObject, new object[] { true })
            : Invoke(addNewMethod, commandObject);

        SetProperty(conversion, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(conversion, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(conversion, "Description", command, "description");
        SetPropertyIfCommandValue(conversion, "Note", command, "note");
        SetPropertyIfCommandValue(conversion, "FromDocNo", command, "fromDocNo");
        SetPropertyIfCommandValue(conversion, "FromDocType", command, "fromDocType");
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(conversion, command);

        AddStockCreateDetails(conversion, command, ApplyStockUomConversionLineDefaults);
        InvokeNoArgIfExists(conversion, "UpdateSubTotal");
        InvokeNoArgIfExists(conversion, "RecalcAll");
        if (save)
            InvokeNoArg(conversion, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockUomConversion" : "stockUomConversionValidation", conversion, save);
        AddNativeFieldWriteResult(result, nativeWrites, conversion);
        return result;
    }

    /// <summary>
    /// Adds serial numbers to a detail from a list value, a from/to range, or both. Each value is
    /// looked up under the given key and then under the fixed fallback keys. If the detail exposes
    /// neither AddSerialNumberTransactionRecord overload, all serial input is ignored without
    /// error.
    /// </summary>
    private static void ApplySerialNumberTransactionRecords(object detail, IDictionary<string, object> command, string listCommandName, string fromCommandName, string toCommandName)
    {
        MethodInfo addOne = detail.GetType().GetMethod("AddSerialNumberTransactionRecord", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        MethodInfo addRange = detail.GetType().GetMethod("AddSerialNumberTransactionRecord", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(string) }, null);
        if (addOne == null && addRange == null)
            return;

        // Each listed serial is added one by one. A non-empty list throws when only the range
        // overload exists.
        foreach (string serialNo in ParseSerialNumbers(LineOptional(command, "", listCommandName, "serialNo", "SerialNo")))
        {
            if (addOne == null)
                throw new MissingMethodException(detail.GetType().FullName, "AddSerialNumberTransactionRecord(string)");
            Invoke(addOne, detail, serialNo);
        }

        string from = LineOptional(command, "", fromCommandName, "SerialNoFrom");
        string to = LineOptional(command, "", toCommandName, "SerialNoTo");
        // A range is used when either bound is present, but it needs both. For example, from
        // "S001" with no to throws InvalidOperationException.
        if (!string.IsNullOrWhiteSpace(from) || !string.IsNullOrWhiteSpace(to))
        {
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
                throw new InvalidOperationException("Both " + fromCommandName + " and " + toCommandName + " are required for serial number range input.");
            if (addRange == null)
                throw new MissingMethodException(detail.GetType().FullName, "AddSerialNumberTransactionRecord(string,string)");
            // Both bounds are trimmed before the call, so surrounding spaces never reach the
            // library.
            Invoke(addRange, detail, from.Trim(), to.Trim());
        }
    }

    /// <summary>
    /// Splits on commas, semicolons, tabs and line breaks, then trims each piece. For example, "A1,
    /// A2;;\nA3" yields A1, A2 and A3. The result is lazy, so splitting happens only when the
    /// caller enumerates it.
    /// </summary>
    private static IEnumerable<string> ParseSerialNumbers(string value)
    {
        foreach (string raw in value.Split(new[] { ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string serialNo = raw.Trim();
            // RemoveEmptyEntries drops only zero-length pieces. This check also drops pieces that
            // were only spaces, such as the middle of "A1, ,A2".
            if (serialNo.Length > 0)
                yield return serialNo;
        }
    }

    /// <summary>
    /// Stock take uses the shared document and header helpers, and it requires a location. Unlike
    /// the other builders it calls RecalcAll before UpdateSubTotal.
    /// </summary>
    private IDictionary<string, object> BuildStockTake(IDictionary<string, object> command, bool save)
    {
        object documentObject = CreateStockDocument("TelroNex.Stock.StockTake.StockTakeCommand");
        SetCommonStockHeader(documentObject, command);
        SetProperty(documentObject, "Location", Required(command, "location"));
        SetPropertyIfCommandValue(documentObject, "StockBalanceDate", command, "stockBalanceDate");
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(documentObject, command);
        AddStockCreateDetails(documentObject, command, ApplyStockTakeLineDefaults);
        InvokeNoArgIfExists(documentObject, "RecalcAll");
        InvokeNoArgIfExists(documentObject, "UpdateSubTotal");
        if (save)
            InvokeNoArg(documentObject, "Save");
        IDictionary<string, object> result = StockDocumentResult(save ? "stockTake" : "stockTakeValidation", documentObject, save);
        AddNativeFieldWriteResult(result, nativeWrites, documentObject);
        return result;
    }

    /// <summary>
    /// Write-off has no extra header fields and reuses the adjustment line defaults.
    /// </summary>
    private IDictionary<string, object> BuildStockWriteOff(IDictionary<string, object> command, bool save)
    {
        object documentObject = CreateStockDocument("TelroNex.Stock.StockWriteOff.StockWriteOffCommand");
        SetCommonStockHeader(documentObject, command);
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(documentObject, command);
        AddStockCreateDetails(documentObject, command, ApplyStockAdjustmentLineDefaults);
        InvokeNoArgIfExists(documentObject, "UpdateSubTotal");
        InvokeNoArgIfExists(documentObject, "RecalcAll");
        if (save)
            InvokeNoArg(documentObject, "Save");
        IDictionary<string, object> result = StockDocumentResult(save ? "stockWriteOff" : "stockWriteOffValidation", documentObject, save);
        AddNativeFieldWriteResult(result, nativeWrites, documentObject);
        return result;
    }

    /// <summary>
    /// Cost update runs FillBlankNewCost in place of the subtotal and recalculation calls, and only
    /// if that method exists.
    /// </summary>
    private IDictionary<string, object> BuildStockUpdateCost(IDictionary<string, object> command, bool save)
    {
        object documentObject = CreateStockDocument("TelroNex.Stock.StockUpdateCost.StockUpdateCostCommand");
        SetCommonStockHeader(documentObject, command);
        SetPropertyIfCommandValue(documentObject, "UpdateRealCost", command, "updateRealCost");
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(documentObject, command);
        AddStockCreateDetails(documentObject, command, ApplyStockUpdateCostLineDefaults);
        InvokeNoArgIfExists(documentObject, "FillBlankNewCost");
        if (save)
            InvokeNoArg(documentObject, "Save");
        IDictionary<string, object> result = StockDocumentResult(save ? "stockUpdateCost" : "stockUpdateCostValidation", documentObject, save);
        AddNativeFieldWriteResult(result, nativeWrites, documentObject);
        return result;
    }

    /// <summary>
    /// Builds an item package with exactly one detail, taken from the command's own keys rather
    /// than from a line array. Only a parameterless AddNew is accepted here.
    /// </summary>
    private IDictionary<string, object> BuildItemPackage(IDictionary<string, object> command, bool save)
    {
        Type type = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.ItemPackage.ItemPackageCommand");
        object commandObject = CreateTelroNexCommand(type);
        MethodInfo addNewMethod = type.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNewMethod == null)
            throw new MissingMethodException(type.FullName, "AddNew()");

        object package = Invoke(addNewMethod, commandObject);
        // PackageCode and Description are both required, and a missing one throws before any
        // detail is created.
        SetProperty(package, "PackageCode", Required(command, "packageCode"));
        SetProperty(package, "Description", Required(command, "description"));
        SetPropertyIfCommandValue(package, "BarCode", command, "barCode");
        SetPropertyIfCommandValue(package, "UnitPrice", command, "unitPrice");
        SetPropertyIfCommandValue(package, "IsActive", command, "isActive");
        SetPropertyIfCommandValue(package, "LimitedQty", command, "limitedQty");
        SetPropertyIfCommandValue(package, "AllowDuplicateItemCode", command, "allowDuplicateItemCode");
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(package, command);

        object detail = AddStockDetail(package);
        SetProperty(detail, "ItemCode", Required(command, "itemCode"));
        SetPropertyIfCommandValue(detail, "Description", command, "lineDescription");
        SetPropertyIfCommandValue(detail, "Desc2", command, "lineDescription2");
        SetPropertyIfCommandValue(detail, "FurtherDescription", command, "furtherDescription");
        SetPropertyIfCommandValue(detail, "UOM", command, "uom");
        // Qty defaults to 1 when absent.
        SetProperty(detail, "Qty", ParseDecimal(Optional(command, "qty", "1")));
        SetPropertyIfCommandValue(detail, "UnitPrice", command, "lineUnitPrice");
        SetPropertyIfCommandValue(detail, "PurchasePrice", command, "purchasePrice");
        SetPropertyIfCommandValue(detail, "TaxCode", command, "taxCode");
        SetPropertyIfCommandValue(detail, "PurchaseTaxCode", command, "purchaseTaxCode");
        // SubTotal is qty times line unit price, with the price defaulting to 0. For example, qty
        // "2" and lineUnitPrice "10" give 20, and a missing price gives 0.
        SetPropertyIfExists(detail, "SubTotal", ParseDecimal(Optional(command, "qty", "1")) * ParseDecimal(Optional(command, "lineUnitPrice", "0")));
        ApplyNativeDetailFields(detail, command);
        // EndEdit is mandatory and must run before RegenerateAll, so the detail is committed
        // before the package regenerates.
        InvokeNoArg(detail, "EndEdit");
        InvokeNoArgIfExists(package, "RegenerateAll");
        if (save)
            InvokeNoArg(package, "Save");

        IDictionary<string, object> result = ItemPackageResult(save ? "itemPackage" : "itemPackageValidation", package, save);
        AddNativeFieldWriteResult(result, nativeWrites, package);
        return result;
    }

    /// <summary>
    /// Loads or creates the BOM for itemCode through a data-access object, sets one detail row and,
    /// when saving, writes it back with SaveData. With update true the entity is opened for edit
    /// and an existing sub-item row is reused.
    /// </summary>
    private IDictionary<string, object> BuildItemBom(IDictionary<string, object> command, bool save, bool update)
    {
        object dataAccess = CreateDataAccess("TelroNex.Stock.Item.ItemBomDataAccess");
        // LoadData is looked up by name alone, so an overloaded LoadData would make GetMethod
        // throw AmbiguousMatchException.
        MethodInfo loadDataMethod = dataAccess.GetType().GetMethod("LoadData", BindingFlags.Instance | BindingFlags.Public);
        if (loadDataMethod == null)
            throw new MissingMethodException(dataAccess.GetType().FullName, "LoadData(string,ItemBomEntryAction)");
        // The action enum type is read from LoadData's second parameter and parsed by member name.
        // If "Edit" or "New" is missing from that enum, Enum.Parse throws.
        Type actionType = loadDataMethod.GetParameters()[1].ParameterType;
        object action = Enum.Parse(actionType, update ? "Edit" : "New");
        object bom = Invoke(loadDataMethod, dataAccess, Required(command, "itemCode"), action);
        if (bom == null)
            throw new InvalidOperationException("Unable to load Item BOM entity: " + Required(command, "itemCode"));

        SetProperty(bom, "ItemCode", Required(command, "itemCode"));
        SetPropertyIfCommandValue(bom, "Description", command, "description");
        SetPropertyIfCommandValue(bom, "AssemblyCost", command, "assemblyCost");
        SetPropertyIfCommandValue(bom, "FinishGoodCost", command, "finishGoodCost");
        ApplyItemBomAutoUpdateMethod(bom, command);
        NativeFieldWriteReport nativeWrites = ApplyNativeMasterFields(bom, command);

        object detail = GetOrCreateItemBomDetail(bom, command, update);
        // ItemCode is set on the detail only if the detail type has it, while SubItemCode is
        // required and always set.
        SetPropertyIfExists(detail, "ItemCode", Required(command, "itemCode"));
        SetProperty(detail, "SubItemCode", Required(command, "subItemCode"));
        SetProperty(detail, "Qty", ParseDecimal(Optional(command, "qty", "1")));
        SetPropertyIfCommandValue(detail, "Description", command, "lineDescription");
        SetPropertyIfCommandValue(detail, "Desc2", command, "lineDescription2");
        SetPropertyIfCommandValue(detail, "OverheadCost", command, "overheadCost");
        ApplyNativeDetailFields(detail, command);
        // The BOM cost update runs after the detail is filled so that it sees the new quantity and
        // overhead.
        InvokeNoArgIfExists(bom, "UpdateBOMCost");

        if (save)
        {
            // SaveData must accept the loaded entity's exact runtime type. Otherwise the lookup
            // returns null and MissingMethodException is thrown.
            MethodInfo saveMethod = dataAccess.GetType().GetMethod("SaveData", BindingFlags.Instance | BindingFlags.Public, null, new[] { bom.GetType() }, null);
            if (saveMethod == null)
                throw new MissingMethodException(dataAccess.GetType().FullName, "SaveData(ItemBomEntity)");
            Invoke(saveMethod, dataAccess, bom);
        }

        IDictionary<string, object> result = ItemBomResult(save ? "itemBom" : "itemBomValidation", bom, save);
        AddNativeFieldWriteResult(result, nativeWrites, bom);
        return result;
    }

    /// <summary>
    /// In update mode it returns the first row that GetDetail finds for subItemCode. If there is no
    /// match, or GetDetail does not exist, it falls through to NewDetail, so an update can add a
    /// new sub-item row.
    /// </summary>
    private object GetOrCreateItemBomDetail(object entity, IDictionary<string, object> command, bool update)
    {
        if (update)
        {
            MethodInfo getDetailMethod = entity.GetType().GetMethod("GetDetail", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (getDetailMethod != null)
            {
                Array details = Invoke(getDetailMethod, entity, Required(command, "subItemCode")) as Array;
                // Only the first match is edited. Any further rows with the same sub-item code
                // stay unchanged.
                if (details != null && details.Length > 0)
                    return details.GetValue(0);
            }
        }

        MethodInfo newDetailMethod = entity.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newDetailMethod == null)
            throw new MissingMethodException(entity.GetType().FullName, "NewDetail()");
        return Invoke(newDetailMethod, entity);
    }
}
