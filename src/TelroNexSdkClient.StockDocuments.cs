/*
 * Builds stock documents, item packages and item BOMs from a loosely typed command dictionary,
 * working on library types found by reflection, and either saves them or only builds them for a
 * validation result. Each Build method resolves a command or data-access type, creates a new
 * document, copies header values from the command and applies native master fields. It then adds
 * detail lines through a per-document line-defaults callback, runs the document's own
 * recalculation methods when present, and calls Save only when save is true. When nothing is
 * saved, the result name gets a "Validation" suffix. The line helpers merge header values into
 * each entry of a "lines" or "items" array, so a line inherits header keys and can override them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Fills one manufacturing stock detail from a line dictionary, reading each property under
    /// several alias keys; item code is mandatory and every other text property is written only
    /// when a non-empty value is found.
    /// </summary>
    private void ApplyManufacturingStockDetailDefaults(object detail, IDictionary<string, object> line)
    {
        SetProperty(detail, "ItemCode", RequiredLineOrCommand(line, "detailItemCode", "itemCode", "stockItemCode"));
        // The fallback argument is evaluated first, so a non-blank "location" must be present in
        // the line even when "detailLocation" is supplied to override it.
        SetProperty(detail, "Location", LineOptional(line, RequiredLineOrCommand(line, "location"), "detailLocation", "location"));
        SetOptionalLineProperty(detail, "BatchNo", line, "detailBatchNo", "batchNo");
        SetOptionalLineProperty(detail, "Description", line, "lineDescription", "description");
        SetOptionalLineProperty(detail, "Desc2", line, "lineDescription2", "description2", "desc2");
        SetOptionalLineProperty(detail, "FurtherDescription", line, "furtherDescription");
        SetOptionalLineProperty(detail, "ProjNo", line, "detailProjNo", "projNo", "projectNo");
        SetOptionalLineProperty(detail, "DeptNo", line, "detailDeptNo", "deptNo", "departmentNo");
        SetOptionalLineProperty(detail, "IsBOMItem", line, "isBomItem", "isBOMItem");

        // Qty falls back to 1 and itemCost to 0 when the line gives neither alias; both feed the
        // SubTotalCost product below.
        decimal qty = LineDecimalWithFallback(line, "1", "detailQty", "qty");
        decimal itemCost = LineDecimalWithFallback(line, "0", "detailItemCost", "itemCost");
        SetProperty(detail, "Qty", qty);
        // ItemCost is written only when the line supplies it, as its string value; the parsed
        // itemCost is used only for the subtotal.
        SetOptionalLineProperty(detail, "ItemCost", line, "detailItemCost", "itemCost");
        SetOptionalLineProperty(detail, "Rate", line, "detailRate", "rate");
        SetOptionalLineProperty(detail, "OverHeadCost", line, "overHeadCost", "overheadCost");
        SetOptionalLineProperty(detail, "CostFraction", line, "costFraction");
        // Example: qty 3 and itemCost 2.50 give SubTotalCost 7.50; with neither key the result is
        // 1 * 0 = 0.
        SetPropertyIfExists(detail, "SubTotalCost", qty * itemCost);
    }

    /// <summary>
    /// Looks up the names with an empty default and throws, naming the first alias, when the result
    /// is null, empty or whitespace only.
    /// </summary>
    private static string RequiredLineOrCommand(IDictionary<string, object> line, params string[] names)
    {
        string value = LineOptional(line, "", names);
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Missing stock line value: " + names[0]);
        return value;
    }

    /// <summary>
    /// Turns the fallback text into a decimal when no alias is found, so a default such as "1" goes
    /// through the same ParseDecimal path as supplied values.
    /// </summary>
    private static decimal LineDecimalWithFallback(IDictionary<string, object> line, string fallback, params string[] names)
    {
        return ParseDecimal(LineOptional(line, fallback, names));
    }

    /// <summary>
    /// An empty or missing value leaves the target property untouched instead of clearing it;
    /// SetPropertyIfExists also skips targets that lack the property.
    /// </summary>
    private static void SetOptionalLineProperty(object target, string propertyName, IDictionary<string, object> line, params string[] names)
    {
        string value = LineOptional(line, "", names);
        if (!string.IsNullOrEmpty(value)) SetPropertyIfExists(target, propertyName, value);
    }

    /// <summary>
    /// Turns a command into one dictionary per detail line, each holding the header keys overlaid
    /// by that line's own keys. Example: header {location: "HQ"} with lines [{itemCode: "A"},
    /// {itemCode: "B", location: "W2"}] gives [{location: HQ, itemCode: A}, {location: W2,
    /// itemCode: B}].
    /// </summary>
    private static List<IDictionary<string, object>> StockCreateLinesWithHeaderDefaults(IDictionary<string, object> command, bool includeHeaderItemCode)
    {
        List<IDictionary<string, object>> rawLines = StockDetailLineObjects(command);
        // With no "lines" or "items" key, the command itself, not a copy, is the single line; an
        // empty array instead yields an empty list.
        if (rawLines == null) return new List<IDictionary<string, object>> { command };

        List<IDictionary<string, object>> normalized = new List<IDictionary<string, object>>();
        foreach (IDictionary<string, object> line in rawLines)
        {
            // The copy uses case-insensitive keys so line keys replace header keys that differ
            // only in case; header keys that differ from each other only in case make this
            // constructor throw.
            Dictionary<string, object> merged = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
            // The line arrays are dropped so a merged line does not carry the whole array along
            // with it.
            merged.Remove("lines");
            merged.Remove("items");
            // When header item codes are excluded, a line that gives no item code of its own
            // cannot pick one up from the header.
            if (!includeHeaderItemCode)
            {
                merged.Remove("itemCode");
                merged.Remove("stockItemCode");
            }
            // Line values are copied last, so they win over any header value under the same key.
            foreach (KeyValuePair<string, object> pair in line) merged[pair.Key] = pair.Value;
            normalized.Add(merged);
        }
        return normalized;
    }

    /// <summary>
    /// Returns null when neither key exists, so callers can tell "no array" apart from an empty
    /// one.
    /// </summary>
    private static List<IDictionary<string, object>> StockDetailLineObjects(IDictionary<string, object> command)
    {
        object value;
        // "lines" is checked first; when it exists, "items" is ignored.
        if (!command.TryGetValue("lines", out value) && !command.TryGetValue("items", out value)) return null;
        // A string is itself IEnumerable of characters, so it is rejected explicitly before the
        // generic enumerable check.
        if (value is string) throw new FormatException("Stock detail lines must be an array.");
        IEnumerable values = value as IEnumerable;
        // A null value or any non-enumerable value also fails here.
        if (values == null) throw new FormatException("Stock detail lines must be an array.");

        List<IDictionary<string, object>> lines = new List<IDictionary<string, object>>();
        foreach (object item in values)
        {
            IDictionary<string, object> line = item as IDictionary<string, object>;
            // Null entries and non-dictionary entries fail the whole call rather than being
            // skipped.
            if (line == null) throw new FormatException("Each stock detail line must be an object.");
            lines.Add(line);
        }
        return lines;
    }
    /// <summary>
    /// Creates a stock adjustment document, fills its header and lines, and saves it only when save
    /// is true; otherwise the built document is only reported.
    /// </summary>
    private IDictionary<string, object> BuildStockAdjustment(IDictionary<string, object> command, bool save)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockAdjustment.StockAdjustmentCommand");
        object adjustmentCommand = CreateTelroNexCommand(commandType);
        // The AddNew(bool) overload is preferred and called with true; the parameterless overload
        // is the fallback, and having neither throws.
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null) ??
            commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        object adjustment = addNew.GetParameters().Length == 1 ? Invoke(addNew, adjustmentCommand, new object[] { true }) : Invoke(addNew, adjustmentCommand);

        // Without "docDate", today's date is formatted as invariant yyyy-MM-dd text, so both paths
        // go through the same ParseDate call.
        SetProperty(adjustment, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(adjustment, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(adjustment, "Description", command, "description");
        SetPropertyIfCommandValue(adjustment, "Note", command, "note");
        SetPropertyIfCommandValue(adjustment, "RefDocNo", command, "refDocNo");
        // Native master fields are applied after the named header properties, before lines are
        // added.
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(adjustment, command);
        AddStockCreateDetails(adjustment, command, ApplyStockAdjustmentLineDefaults);
        // Totals are recomputed after all lines exist and before Save, so the saved document holds
        // the updated totals.
        InvokeNoArgIfExists(adjustment, "UpdateSubTotal");
        InvokeNoArgIfExists(adjustment, "RecalcAll");
        if (save) InvokeNoArg(adjustment, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockAdjustment" : "stockAdjustmentValidation", adjustment, save);
        AddNativeFieldWriteResult(result, nativeReport, adjustment);
        return result;
    }

    /// <summary>
    /// Builds any simple stock document described by spec, in the same steps as the adjustment plus
    /// Remark1 and Remark2; its lines use the adjustment line defaults.
    /// </summary>
    private IDictionary<string, object> BuildSimpleStockDocument(IDictionary<string, object> command, bool save, StockDocumentSpec spec)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object docCommand = CreateTelroNexCommand(commandType);
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null) ??
            commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        object doc = addNew.GetParameters().Length == 1 ? Invoke(addNew, docCommand, new object[] { true }) : Invoke(addNew, docCommand);

        SetProperty(doc, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(doc, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(doc, "Description", command, "description");
        SetPropertyIfCommandValue(doc, "Note", command, "note");
        SetPropertyIfCommandValue(doc, "RefDocNo", command, "refDocNo");
        SetPropertyIfCommandValue(doc, "Remark1", command, "remark1");
        SetPropertyIfCommandValue(doc, "Remark2", command, "remark2");
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(doc, command);
        AddStockCreateDetails(doc, command, ApplyStockAdjustmentLineDefaults);
        InvokeNoArgIfExists(doc, "UpdateSubTotal");
        InvokeNoArgIfExists(doc, "RecalcAll");
        if (save) InvokeNoArg(doc, "Save");

        // The result name comes from spec, with "Validation" appended when the document is not
        // saved.
        IDictionary<string, object> result = StockDocumentResult(save ? spec.ResultName : spec.ResultName + "Validation", doc, save);
        AddNativeFieldWriteResult(result, nativeReport, doc);
        return result;
    }

    /// <summary>
    /// Builds a stock transfer between two locations, with the same AddNew, header, detail and
    /// recalculation steps as the adjustment.
    /// </summary>
    private IDictionary<string, object> BuildStockTransfer(IDictionary<string, object> command, bool save)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockTransfer.StockTransferCommand");
        object transferCommand = CreateTelroNexCommand(commandType);
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null) ??
            commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        object transfer = addNew.GetParameters().Length == 1 ? Invoke(addNew, transferCommand, new object[] { true }) : Invoke(addNew, transferCommand);

        SetProperty(transfer, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        // Both locations are read with Required, unlike the optional header fields that follow.
        SetProperty(transfer, "FromLocation", Required(command, "fromLocation"));
        SetProperty(transfer, "ToLocation", Required(command, "toLocation"));
        SetPropertyIfCommandValue(transfer, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(transfer, "Description", command, "description");
        SetPropertyIfCommandValue(transfer, "Note", command, "note");
        SetPropertyIfCommandValue(transfer, "RefDocNo", command, "refDocNo");
        SetPropertyIfCommandValue(transfer, "Reason", command, "reason");
        SetPropertyIfCommandValue(transfer, "AuthorisedBy", command, "authorisedBy");
        SetPropertyIfCommandValue(transfer, "Ref", command, "ref");
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(transfer, command);
        // Lines use the transfer-specific defaults callback rather than the adjustment one.
        AddStockCreateDetails(transfer, command, ApplyStockTransferLineDefaults);
        InvokeNoArgIfExists(transfer, "UpdateSubTotal");
        InvokeNoArgIfExists(transfer, "RecalcAll");
        if (save) InvokeNoArg(transfer, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockTransfer" : "stockTransferValidation", transfer, save);
        AddNativeFieldWriteResult(result, nativeReport, transfer);
        return result;
    }

    /// <summary>
    /// Builds a stock UOM conversion; besides the common header fields it can link a source
    /// document through fromDocNo and fromDocType.
    /// </summary>
    private IDictionary<string, object> BuildStockUomConversion(IDictionary<string, object> command, bool save)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.StockUOMConversion.StockUOMConversionCommand");
        object conversionCommand = CreateTelroNexCommand(commandType);
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null) ??
            commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        object conversion = addNew.GetParameters().Length == 1 ? Invoke(addNew, conversionCommand, new object[] { true }) : Invoke(addNew, conversionCommand);

        SetProperty(conversion, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(conversion, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(conversion, "Description", command, "description");
        SetPropertyIfCommandValue(conversion, "Note", command, "note");
        SetPropertyIfCommandValue(conversion, "FromDocNo", command, "fromDocNo");
        SetPropertyIfCommandValue(conversion, "FromDocType", command, "fromDocType");
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(conversion, command);
        AddStockCreateDetails(conversion, command, ApplyStockUomConversionLineDefaults);
        InvokeNoArgIfExists(conversion, "UpdateSubTotal");
        InvokeNoArgIfExists(conversion, "RecalcAll");
        if (save) InvokeNoArg(conversion, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockUomConversion" : "stockUomConversionValidation", conversion, save);
        AddNativeFieldWriteResult(result, nativeReport, conversion);
        return result;
    }

    /// <summary>
    /// Adds serial number records to a detail, first from a list of single serials and then from an
    /// optional from/to range; both can be applied to the same detail.
    /// </summary>
    private static void ApplySerialNumberTransactionRecords(object detail, IDictionary<string, object> command, string listCommandName, string fromCommandName, string toCommandName)
    {
        MethodInfo addSerial = detail.GetType().GetMethod("AddSerialNumberTransactionRecord", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        MethodInfo addRange = detail.GetType().GetMethod("AddSerialNumberTransactionRecord", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(string) }, null);
        // When the detail type has neither overload, the call returns without error even if
        // serials were supplied.
        if (addSerial == null && addRange == null) return;

        // The list is read under the given key or "serialNo"/"SerialNo"; the single-serial
        // overload is checked only once a serial is found, so an empty list never throws.
        foreach (string serialNo in ParseSerialNumbers(LineOptional(command, "", listCommandName, "serialNo", "SerialNo")))
        {
            if (addSerial == null) throw new MissingMethodException(detail.GetType().FullName, "AddSerialNumberTransactionRecord(string)");
            Invoke(addSerial, detail, serialNo);
        }

        string fromSerial = LineOptional(command, "", fromCommandName, "SerialNoFrom");
        string toSerial = LineOptional(command, "", toCommandName, "SerialNoTo");
        // Both range ends blank means no range; exactly one blank end is an error.
        if (string.IsNullOrWhiteSpace(fromSerial) && string.IsNullOrWhiteSpace(toSerial)) return;
        if (string.IsNullOrWhiteSpace(fromSerial) || string.IsNullOrWhiteSpace(toSerial))
            throw new InvalidOperationException("Both " + fromCommandName + " and " + toCommandName + " are required for serial number range input.");
        if (addRange == null) throw new MissingMethodException(detail.GetType().FullName, "AddSerialNumberTransactionRecord(string,string)");
        // The range ends are trimmed before the call, while list entries are trimmed by
        // ParseSerialNumbers.
        Invoke(addRange, detail, fromSerial.Trim(), toSerial.Trim());
    }

    /// <summary>
    /// Splits on CR, LF, comma and semicolon, trims each piece and drops empty pieces. Example: "
    /// A1 , ;A2\nA3" gives "A1", "A2", "A3". Duplicates are kept, and the sequence is evaluated
    /// lazily by the caller's loop.
    /// </summary>
    private static IEnumerable<string> ParseSerialNumbers(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new string[0];
        return value
            .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0);
    }

    /// <summary>
    /// Builds a stock take for one required location, with an optional stock balance date.
    /// </summary>
    private IDictionary<string, object> BuildStockTake(IDictionary<string, object> command, bool save)
    {
        object stockTake = CreateStockDocument("TelroNex.Stock.StockTake.StockTakeCommand");
        SetCommonStockHeader(stockTake, command);
        SetProperty(stockTake, "Location", Required(command, "location"));
        SetPropertyIfCommandValue(stockTake, "StockBalanceDate", command, "stockBalanceDate");
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(stockTake, command);
        AddStockCreateDetails(stockTake, command, ApplyStockTakeLineDefaults);
        // Here RecalcAll runs before UpdateSubTotal, the reverse of the other stock documents.
        InvokeNoArgIfExists(stockTake, "RecalcAll");
        InvokeNoArgIfExists(stockTake, "UpdateSubTotal");
        if (save) InvokeNoArg(stockTake, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockTake" : "stockTakeValidation", stockTake, save);
        AddNativeFieldWriteResult(result, nativeReport, stockTake);
        return result;
    }

    /// <summary>
    /// Builds a stock write-off with only the common header; its lines use the adjustment line
    /// defaults.
    /// </summary>
    private IDictionary<string, object> BuildStockWriteOff(IDictionary<string, object> command, bool save)
    {
        object writeOff = CreateStockDocument("TelroNex.Stock.StockWriteOff.StockWriteOffCommand");
        SetCommonStockHeader(writeOff, command);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(writeOff, command);
        AddStockCreateDetails(writeOff, command, ApplyStockAdjustmentLineDefaults);
        InvokeNoArgIfExists(writeOff, "UpdateSubTotal");
        InvokeNoArgIfExists(writeOff, "RecalcAll");
        if (save) InvokeNoArg(writeOff, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockWriteOff" : "stockWriteOffValidation", writeOff, save);
        AddNativeFieldWriteResult(result, nativeReport, writeOff);
        return result;
    }

    /// <summary>
    /// Builds a stock cost update; after the lines are added, FillBlankNewCost runs when present,
    /// and no subtotal or recalculation methods are called.
    /// </summary>
    private IDictionary<string, object> BuildStockUpdateCost(IDictionary<string, object> command, bool save)
    {
        object updateCost = CreateStockDocument("TelroNex.Stock.StockUpdateCost.StockUpdateCostCommand");
        SetCommonStockHeader(updateCost, command);
        SetPropertyIfCommandValue(updateCost, "UpdateRealCost", command, "updateRealCost");
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(updateCost, command);
        AddStockCreateDetails(updateCost, command, ApplyStockUpdateCostLineDefaults);
        InvokeNoArgIfExists(updateCost, "FillBlankNewCost");
        if (save) InvokeNoArg(updateCost, "Save");

        IDictionary<string, object> result = StockDocumentResult(save ? "stockUpdateCost" : "stockUpdateCostValidation", updateCost, save);
        AddNativeFieldWriteResult(result, nativeReport, updateCost);
        return result;
    }

    /// <summary>
    /// Builds an item package with exactly one detail line, taken from the flat command keys rather
    /// than a lines array.
    /// </summary>
    private IDictionary<string, object> BuildItemPackage(IDictionary<string, object> command, bool save)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.ItemPackage.ItemPackageCommand");
        object itemPackageCommand = CreateTelroNexCommand(commandType);
        // Only the parameterless AddNew is accepted for packages.
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        object package = Invoke(addNew, itemPackageCommand);

        SetProperty(package, "PackageCode", Required(command, "packageCode"));
        SetProperty(package, "Description", Required(command, "description"));
        SetPropertyIfCommandValue(package, "BarCode", command, "barCode");
        SetPropertyIfCommandValue(package, "UnitPrice", command, "unitPrice");
        SetPropertyIfCommandValue(package, "IsActive", command, "isActive");
        SetPropertyIfCommandValue(package, "LimitedQty", command, "limitedQty");
        SetPropertyIfCommandValue(package, "AllowDuplicateItemCode", command, "allowDuplicateItemCode");
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(package, command);

        object detail = AddStockDetail(package);
        SetProperty(detail, "ItemCode", Required(command, "itemCode"));
        SetPropertyIfCommandValue(detail, "Description", command, "lineDescription");
        SetPropertyIfCommandValue(detail, "Desc2", command, "lineDescription2");
        SetPropertyIfCommandValue(detail, "FurtherDescription", command, "furtherDescription");
        SetPropertyIfCommandValue(detail, "UOM", command, "uom");
        // Qty defaults to 1 when "qty" is missing.
        SetProperty(detail, "Qty", ParseDecimal(Optional(command, "qty", "1")));
        // The detail's UnitPrice comes from "lineUnitPrice", kept apart from the header
        // "unitPrice" used above.
        SetPropertyIfCommandValue(detail, "UnitPrice", command, "lineUnitPrice");
        SetPropertyIfCommandValue(detail, "PurchasePrice", command, "purchasePrice");
        SetPropertyIfCommandValue(detail, "TaxCode", command, "taxCode");
        SetPropertyIfCommandValue(detail, "PurchaseTaxCode", command, "purchaseTaxCode");
        // The subtotal recomputes qty times lineUnitPrice, with price defaulting to 0. Example:
        // qty 2 and lineUnitPrice 15 give 30; no price gives 0.
        SetPropertyIfExists(detail, "SubTotal", ParseDecimal(Optional(command, "qty", "1")) * ParseDecimal(Optional(command, "lineUnitPrice", "0")));
        ApplyNativeDetailFields(detail, command);
        // EndEdit is mandatory and runs before RegenerateAll and Save, so the detail edit is
        // committed before the package regenerates.
        InvokeNoArg(detail, "EndEdit");
        InvokeNoArgIfExists(package, "RegenerateAll");
        if (save) InvokeNoArg(package, "Save");

        IDictionary<string, object> result = ItemPackageResult(save ? "itemPackage" : "itemPackageValidation", package, save);
        AddNativeFieldWriteResult(result, nativeReport, package);
        return result;
    }

    /// <summary>
    /// Loads an item BOM in New or Edit mode, sets its header and one detail line, recomputes BOM
    /// cost and saves through the data access only when save is true.
    /// </summary>
    private IDictionary<string, object> BuildItemBom(IDictionary<string, object> command, bool save, bool update)
    {
        object dataAccess = CreateDataAccess("TelroNex.Stock.Item.ItemBomDataAccess");
        // LoadData is found by name alone, and its second parameter's own type is used to parse
        // the entry action below.
        MethodInfo loadData = dataAccess.GetType().GetMethod("LoadData", BindingFlags.Instance | BindingFlags.Public);
        if (loadData == null) throw new MissingMethodException(dataAccess.GetType().FullName, "LoadData(string,ItemBomEntryAction)");
        // "Edit" is chosen when update is true, "New" otherwise; the names must exist in that enum
        // or Enum.Parse throws.
        object entryAction = Enum.Parse(loadData.GetParameters()[1].ParameterType, update ? "Edit" : "New");
        object entity = Invoke(loadData, dataAccess, Required(command, "itemCode"), entryAction);
        // A null entity from LoadData stops the build, and the message includes the requested item
        // code.
        if (entity == null) throw new InvalidOperationException("Unable to load Item BOM entity: " + Required(command, "itemCode"));

        SetProperty(entity, "ItemCode", Required(command, "itemCode"));
        SetPropertyIfCommandValue(entity, "Description", command, "description");
        SetPropertyIfCommandValue(entity, "AssemblyCost", command, "assemblyCost");
        SetPropertyIfCommandValue(entity, "FinishGoodCost", command, "finishGoodCost");
        ApplyItemBomAutoUpdateMethod(entity, command);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(entity, command);

        // In update mode the detail for subItemCode is reused when found; otherwise a new detail
        // is appended.
        object detail = GetOrCreateItemBomDetail(entity, command, update);
        // The parent item code is copied onto the detail only when the detail type has that
        // property.
        SetPropertyIfExists(detail, "ItemCode", Required(command, "itemCode"));
        SetProperty(detail, "SubItemCode", Required(command, "subItemCode"));
        SetProperty(detail, "Qty", ParseDecimal(Optional(command, "qty", "1")));
        SetPropertyIfCommandValue(detail, "Description", command, "lineDescription");
        SetPropertyIfCommandValue(detail, "Desc2", command, "lineDescription2");
        SetPropertyIfCommandValue(detail, "OverheadCost", command, "overheadCost");
        ApplyNativeDetailFields(detail, command);

        // BOM cost is recomputed after the detail is filled, so validation results include the new
        // line's effect.
        InvokeNoArgIfExists(entity, "UpdateBOMCost");
        if (save)
        {
            // SaveData is looked up with the entity's runtime type as the parameter type, so the
            // overload must accept exactly that type.
            MethodInfo saveData = dataAccess.GetType().GetMethod("SaveData", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { entity.GetType() }, null);
            if (saveData == null) throw new MissingMethodException(dataAccess.GetType().FullName, "SaveData(ItemBomEntity)");
            Invoke(saveData, dataAccess, entity);
        }

        IDictionary<string, object> result = ItemBomResult(save ? "itemBom" : "itemBomValidation", entity, save);
        AddNativeFieldWriteResult(result, nativeReport, entity);
        return result;
    }

    /// <summary>
    /// Returns the first detail whose lookup by subItemCode matches in update mode; otherwise, or
    /// when no match or no GetDetail method exists, it creates a new one.
    /// </summary>
    private object GetOrCreateItemBomDetail(object entity, IDictionary<string, object> command, bool update)
    {
        if (update)
        {
            MethodInfo getDetail = entity.GetType().GetMethod("GetDetail", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
            if (getDetail != null)
            {
                // GetDetail's result is used only when it is an array; an empty array or a
                // non-array result falls through to NewDetail.
                Array matches = Invoke(getDetail, entity, Required(command, "subItemCode")) as Array;
                if (matches != null && matches.Length > 0) return matches.GetValue(0);
            }
        }

        // Create mode always appends a new detail, so repeating the same sub-item adds another
        // line instead of replacing one.
        MethodInfo newDetail = entity.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newDetail == null) throw new MissingMethodException(entity.GetType().FullName, "NewDetail()");
        return Invoke(newDetail, entity);
    }

}
