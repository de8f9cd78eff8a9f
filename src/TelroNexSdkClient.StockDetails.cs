/*
 * Reads, patches and builds the detail lines of stock documents through reflection on the
 * document, detail and `dbSetting` objects, so none of their types are referenced at compile time.
 * Listing calls go through the normal listing path first and fall back to a direct top-100 query.
 * Patches copy header fields, then add, replace, edit or delete detail lines according to
 * `detailMode`. When a document is created, each line gets a new detail. A per-document-type
 * defaults delegate fills it first, then `ApplyStockDetailValues` overlays explicit values, then
 * `EndEdit` runs where the detail has it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Any exception from `LoadStockCommandListing` is discarded and replaced by a direct query. A
    /// fallback failure, such as a missing `GetDataTable` or a rejected table name, surfaces
    /// instead of the first error.
    /// </summary>
    private IDictionary<string, object> LoadStockCommandListingWithReadOnlyFallback(string name, string commandTypeName, string tableName)
    {
        try
        {
            return LoadStockCommandListing(name, commandTypeName);
        }
        catch
        {
            // The exact signature `(string, bool, object[])` is required. A `GetDataTable`
            // overload with other parameter types is not matched and ends in
            // `MissingMethodException`.
            MethodInfo getData = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(bool), typeof(object[]) }, null);
            if (getData == null)
                throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
            // The table name is concatenated into the SQL text, so only letters, digits,
            // underscores and dots are accepted. For example, `dbo.StockAdj` passes while `Stock
            // Adj` (space) throws `ArgumentException`.
            if (string.IsNullOrEmpty(tableName) || !tableName.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.'))
                throw new ArgumentException("Invalid table name.", "tableName");
            // `DocNo` descending breaks ties between documents sharing a `DocDate`, so the 100
            // rows come out in a stable newest-first order.
            string sql = "SELECT TOP 100 DocNo, DocDate FROM " + tableName + " ORDER BY DocDate DESC, DocNo DESC";
            // An empty parameter array is passed because the SQL has no placeholders. If the
            // invoke returns something other than a `DataTable`, the `as` cast hands `TableResult`
            // a null.
            var result = TableResult(name, Invoke(getData, dbSetting, new object[] { sql, false, new object[0] }) as DataTable);
            // Tags the result so callers can tell a fallback listing from the normal one.
            result["listingMode"] = "readOnlyFallback";
            return result;
        }
    }

    /// <summary>
    /// Each call pairs a PascalCase document property with its camelCase command key. The fields
    /// are independent of one another, so adding a header field means adding one more call here.
    /// </summary>
    private void ApplyStockDocumentHeaderPatch(object document, IDictionary<string, object> command)
    {
        SetPropertyIfCommandValueIfExists(document, "DocDate", command, "docDate");
        SetPropertyIfCommandValueIfExists(document, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(document, "Note", command, "note");
        SetPropertyIfCommandValueIfExists(document, "RefDocNo", command, "refDocNo");
        SetPropertyIfCommandValueIfExists(document, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(document, "Reason", command, "reason");
        SetPropertyIfCommandValueIfExists(document, "AuthorisedBy", command, "authorisedBy");
        SetPropertyIfCommandValueIfExists(document, "Remark1", command, "remark1");
        SetPropertyIfCommandValueIfExists(document, "Remark2", command, "remark2");
        SetPropertyIfCommandValueIfExists(document, "Remark3", command, "remark3");
        SetPropertyIfCommandValueIfExists(document, "Remark4", command, "remark4");
    }

    /// <summary>
    /// Returns a summary with `mode`, `requested` and `changed`. `changed` counts lines processed,
    /// not properties that actually differed.
    /// </summary>
    private IDictionary<string, object> ApplyStockDetailPatch(object document, IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = StockDetailLineObjects(command);
        // Without an explicit `detailMode`, supplied lines mean `update` and no lines mean `none`.
        // The value is trimmed and lower-cased, so " Replace " selects replace.
        string mode = Optional(command, "detailMode", lines == null ? "none" : "update").Trim().ToLowerInvariant();
        // Any mode with a null or empty line list returns early. For instance, `replace` with zero
        // lines leaves the existing details untouched instead of clearing them.
        if (mode == "none" || lines == null || lines.Count == 0)
            return new Dictionary<string, object>() { { "mode", "none" }, { "requested", false }, { "changed", 0 } };
        int changed = 0;
        if (mode == "replace")
        {
            // Every existing detail is removed before the new lines are added, so the document
            // ends with exactly the supplied lines.
            InvokeNoArg(document, "ClearDetails");
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = AddStockDetail(document);
                ApplyStockDetailValues(detail, line);
                changed++;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            // Existing details are kept and each supplied line becomes a new detail after them.
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = AddStockDetail(document);
                ApplyStockDetailValues(detail, line);
                changed++;
            }
        }
        else if (mode == "update" || mode == "edit")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                // Each line must identify an existing detail by `dtlKey` or `lineNo`; only the
                // keys present in the line are overlaid onto it.
                object detail = EditStockDetail(document, line);
                ApplyStockDetailValues(detail, line);
                changed++;
            }
        }
        else if (mode == "delete" || mode == "remove")
        {
            foreach (IDictionary<string, object> line in lines.OrderByDescending(l => LineDecimal(l, "lineNo", "line")))
            {
                DeleteStockDetail(document, line);
                changed++;
            }
        }
        else
        {
            // Unrecognised modes are rejected after normalisation, before any detail is touched.
            throw new InvalidOperationException("Unsupported stock detailMode: " + mode);
        }
        return new Dictionary<string, object>() { { "mode", mode }, { "requested", true }, { "changed", changed } };
    }

    /// <summary>
    /// A `dtlKey` that parses as an invariant-culture integer is tried first, via
    /// `GetDetailByDtlKey(long)` and then `EditDetail(long)`. If neither exists or the key doesn't
    /// parse, the 1-based `lineNo` becomes a zero-based `EditDetail(int)` index, so `lineNo` 3
    /// edits index 2.
    /// </summary>
    private object EditStockDetail(object document, IDictionary<string, object> line)
    {
        IDictionary<string, object> values = line;
        string text = "";
        long key;
        if (long.TryParse(LineOptional(values, text, "dtlKey", "DtlKey"), NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
        {
            MethodInfo byKey = document.GetType().GetMethod("GetDetailByDtlKey", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(long) }, null);
            if (byKey != null)
                return Invoke(byKey, document, new object[] { key });
            MethodInfo edit = document.GetType().GetMethod("EditDetail", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(long) }, null);
            if (edit != null)
                return Invoke(edit, document, new object[] { key });
        }
        // The cast truncates, so 2.9 becomes 2. Zero or negative values clamp to 1, which targets
        // the first detail.
        int lineNo = Math.Max(1, (int)LineDecimal(line, "lineNo", "line"));
        MethodInfo byIndex = document.GetType().GetMethod("EditDetail", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int) }, null);
        if (byIndex == null)
            throw new MissingMethodException(document.GetType().FullName, "EditDetail(int)");
        return Invoke(byIndex, document, new object[] { lineNo - 1 });
    }

    /// <summary>
    /// Follows the same order as `EditStockDetail`: `DeleteDetail(long)` when a key parses and that
    /// overload exists, otherwise the zero-based index from `lineNo`.
    /// </summary>
    private void DeleteStockDetail(object document, IDictionary<string, object> line)
    {
        IDictionary<string, object> values = line;
        string text = "";
        long key;
        if (long.TryParse(LineOptional(values, text, "dtlKey", "DtlKey"), NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
        {
            MethodInfo byKey = document.GetType().GetMethod("DeleteDetail", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(long) }, null);
            if (byKey != null)
            {
                Invoke(byKey, document, new object[] { key });
                return;
            }
        }
        // Same clamp and truncation as in `EditStockDetail`, so a line with neither usable key
        // deletes the first detail.
        int lineNo = Math.Max(1, (int)LineDecimal(line, "lineNo", "line"));
        MethodInfo byIndex = document.GetType().GetMethod("DeleteDetail", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(int) }, null);
        if (byIndex == null)
            throw new MissingMethodException(document.GetType().FullName, "DeleteDetail(int)");
        Invoke(byIndex, document, new object[] { lineNo - 1 });
    }

    /// <summary>
    /// Static and shared by the patch and create paths. Each property accepts several alias keys.
    /// In the create path it runs after the defaults, so an explicit key such as `subTotal`
    /// replaces the computed default.
    /// </summary>
    private static void ApplyStockDetailValues(object detail, IDictionary<string, object> line)
    {
        SetPropertyIfLineValueIfExists(detail, "ItemCode", line, "itemCode", "stockItemCode", "ItemCode");
        SetPropertyIfLineValueIfExists(detail, "Location", line, "location", "Location");
        SetPropertyIfLineValueIfExists(detail, "ToLocation", line, "toLocation", "ToLocation");
        SetPropertyIfLineValueIfExists(detail, "FromLocation", line, "fromLocation", "FromLocation");
        SetPropertyIfLineValueIfExists(detail, "UOM", line, "uom", "UOM");
        SetPropertyIfLineValueIfExists(detail, "FromUOM", line, "fromUom", "fromUOM");
        SetPropertyIfLineValueIfExists(detail, "ToUOM", line, "toUom", "toUOM");
        SetPropertyIfLineValueIfExists(detail, "BatchNo", line, "batchNo", "BatchNo");
        SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription");
        SetPropertyIfLineValueIfExists(detail, "Desc2", line, "description2", "lineDescription2", "desc2");
        SetPropertyIfLineValueIfExists(detail, "FurtherDescription", line, "furtherDescription");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo");
        SetPropertyIfLineValueIfExists(detail, "Qty", line, "qty", "Qty");
        SetPropertyIfLineValueIfExists(detail, "FromQty", line, "fromQty");
        SetPropertyIfLineValueIfExists(detail, "ToQty", line, "toQty");
        SetPropertyIfLineValueIfExists(detail, "BalQty", line, "balQty");
        SetPropertyIfLineValueIfExists(detail, "PhysicalQty", line, "physicalQty");
        SetPropertyIfLineValueIfExists(detail, "UnitCost", line, "unitCost", "UnitCost");
        SetPropertyIfLineValueIfExists(detail, "OldCost", line, "oldCost");
        SetPropertyIfLineValueIfExists(detail, "NewCost", line, "newCost");
        SetPropertyIfLineValueIfExists(detail, "ItemCost", line, "itemCost");
        SetPropertyIfLineValueIfExists(detail, "Rate", line, "rate");
        SetPropertyIfLineValueIfExists(detail, "OverHeadCost", line, "overHeadCost", "overheadCost");
        SetPropertyIfLineValueIfExists(detail, "SubTotal", line, "subTotal");
        SetPropertyIfLineValueIfExists(detail, "SubTotalCost", line, "subTotalCost");
        SetPropertyIfLineValueIfExists(detail, "Remarks", line, "remarks");
        SetPropertyIfLineValueIfExists(detail, "Remark", line, "remark");
        SetPropertyIfLineValueIfExists(detail, "Shelf", line, "shelf");
        SetPropertyIfLineValueIfExists(detail, "IsBOMItem", line, "isBomItem", "isBOMItem");
        // Runs after the named fields, as the last step of the overlay.
        ApplyNativeDetailFields(detail, line);
    }

    /// <summary>
    /// The defaults delegate picks the document type's required and computed fields. The order per
    /// line is defaults, then explicit values, then serial-number records, then `EndEdit`.
    /// </summary>
    private void AddStockCreateDetails(object document, IDictionary<string, object> command, Action<object, IDictionary<string, object>> applyDefaults)
    {
        List<IDictionary<string, object>> lines = StockCreateLinesWithHeaderDefaults(command, true);
        foreach (IDictionary<string, object> line in lines)
        {
            object detail = AddStockDetail(document);
            applyDefaults(detail, line);
            ApplyStockDetailValues(detail, line);
            ApplySerialNumberTransactionRecords(detail, line, "serialNumbers", "serialNoFrom", "serialNoTo");
            // `EndEdit` is only called on detail types that expose it.
            InvokeNoArgIfExists(detail, "EndEdit");
        }
    }

    /// <summary>
    /// `itemCode` is required. `Qty` defaults to 1 and `UnitCost` to 0, so `SubTotal` is 3 × 12.50
    /// = 37.50 for qty 3 at cost 12.50, and 0 when no cost is given.
    /// </summary>
    private void ApplyStockAdjustmentLineDefaults(object detail, IDictionary<string, object> line)
    {
        SetProperty(detail, "ItemCode", RequiredLineOrCommand(line, "itemCode", "stockItemCode", "ItemCode"));
        SetOptionalLineProperty(detail, "UOM", line, "uom", "UOM");
        SetOptionalLineProperty(detail, "Location", line, "location", "Location");
        SetOptionalLineProperty(detail, "BatchNo", line, "batchNo", "BatchNo");
        SetOptionalLineProperty(detail, "Description", line, "lineDescription", "description");
        SetOptionalLineProperty(detail, "ProjNo", line, "projNo", "projectNo");
        SetOptionalLineProperty(detail, "DeptNo", line, "deptNo", "departmentNo");
        decimal qty = LineDecimalWithFallback(line, "1", "qty", "Qty");
        decimal unitCost = LineDecimalWithFallback(line, "0", "unitCost", "UnitCost");
        SetProperty(detail, "Qty", qty);
        SetProperty(detail, "UnitCost", unitCost);
        SetPropertyIfExists(detail, "SubTotal", qty * unitCost);
    }

    /// <summary>
    /// Same as the adjustment defaults but without `Location`. Any location keys on the line are
    /// applied later by `ApplyStockDetailValues`.
    /// </summary>
    private void ApplyStockTransferLineDefaults(object detail, IDictionary<string, object> line)
    {
        SetProperty(detail, "ItemCode", RequiredLineOrCommand(line, "itemCode", "stockItemCode", "ItemCode"));
        SetOptionalLineProperty(detail, "UOM", line, "uom", "UOM");
        SetOptionalLineProperty(detail, "BatchNo", line, "batchNo", "BatchNo");
        SetOptionalLineProperty(detail, "Description", line, "lineDescription", "description");
        SetOptionalLineProperty(detail, "ProjNo", line, "projNo", "projectNo");
        SetOptionalLineProperty(detail, "DeptNo", line, "deptNo", "departmentNo");
        decimal qty = LineDecimalWithFallback(line, "1", "qty", "Qty");
        decimal unitCost = LineDecimalWithFallback(line, "0", "unitCost", "UnitCost");
        SetProperty(detail, "Qty", qty);
        SetProperty(detail, "UnitCost", unitCost);
        SetPropertyIfExists(detail, "SubTotal", qty * unitCost);
    }

    /// <summary>
    /// Item, location and both UOMs are required, and each side's quantity defaults to 1. An
    /// omitted quantity therefore converts one unit to one unit.
    /// </summary>
    private void ApplyStockUomConversionLineDefaults(object detail, IDictionary<string, object> line)
    {
        SetProperty(detail, "ItemCode", RequiredLineOrCommand(line, "itemCode", "stockItemCode"));
        SetProperty(detail, "Location", RequiredLineOrCommand(line, "location"));
        SetProperty(detail, "FromUOM", RequiredLineOrCommand(line, "fromUom", "fromUOM"));
        SetProperty(detail, "FromQty", LineDecimalWithFallback(line, "1", "fromQty"));
        SetProperty(detail, "ToUOM", RequiredLineOrCommand(line, "toUom", "toUOM"));
        SetProperty(detail, "ToQty", LineDecimalWithFallback(line, "1", "toQty"));
        SetOptionalLineProperty(detail, "BatchNo", line, "batchNo");
        SetOptionalLineProperty(detail, "Description", line, "lineDescription", "description");
        SetOptionalLineProperty(detail, "Desc2", line, "lineDescription2", "description2", "desc2");
        SetOptionalLineProperty(detail, "ProjNo", line, "projNo", "projectNo");
        SetOptionalLineProperty(detail, "DeptNo", line, "deptNo", "departmentNo");
    }

    /// <summary>
    /// `DiffQty` is physical minus book balance. With `balQty` 10, `physicalQty` 7 and `unitCost`
    /// 4, the difference is -3 and `SubTotal` is -12; a surplus gives a positive value.
    /// </summary>
    private void ApplyStockTakeLineDefaults(object detail, IDictionary<string, object> line)
    {
        SetProperty(detail, "ItemCode", RequiredLineOrCommand(line, "itemCode", "stockItemCode"));
        SetOptionalLineProperty(detail, "UOM", line, "uom");
        SetOptionalLineProperty(detail, "BatchNo", line, "batchNo");
        SetOptionalLineProperty(detail, "Description", line, "lineDescription", "description");
        SetOptionalLineProperty(detail, "Desc2", line, "lineDescription2", "description2", "desc2");
        SetOptionalLineProperty(detail, "FurtherDescription", line, "furtherDescription");
        SetOptionalLineProperty(detail, "Remarks", line, "remarks");
        SetOptionalLineProperty(detail, "Shelf", line, "shelf");
        decimal balQty = LineDecimalWithFallback(line, "0", "balQty");
        decimal physicalQty = LineDecimalWithFallback(line, "0", "physicalQty");
        decimal unitCost = LineDecimalWithFallback(line, "0", "unitCost");
        SetProperty(detail, "BalQty", balQty);
        SetProperty(detail, "PhysicalQty", physicalQty);
        SetPropertyIfExists(detail, "DiffQty", physicalQty - balQty);
        SetProperty(detail, "UnitCost", unitCost);
        SetPropertyIfExists(detail, "SubTotal", (physicalQty - balQty) * unitCost);
    }

    /// <summary>
    /// A cost key that is not supplied becomes 0 rather than being left unset.
    /// </summary>
    private void ApplyStockUpdateCostLineDefaults(object detail, IDictionary<string, object> line)
    {
        SetProperty(detail, "ItemCode", RequiredLineOrCommand(line, "itemCode", "stockItemCode"));
        SetOptionalLineProperty(detail, "UOM", line, "uom");
        SetOptionalLineProperty(detail, "Description", line, "lineDescription", "description");
        SetOptionalLineProperty(detail, "Desc2", line, "lineDescription2", "description2", "desc2");
        SetProperty(detail, "OldCost", LineDecimalWithFallback(line, "0", "oldCost"));
        SetProperty(detail, "NewCost", LineDecimalWithFallback(line, "0", "newCost"));
    }

    /// <summary>
    /// A header-only command yields a single line that is the command object itself. Without
    /// `detailItemCode`, no detail is added in that case.
    /// </summary>
    private void AddManufacturingStockCreateDetails(object document, IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = StockCreateLinesWithHeaderDefaults(command, false);
        if (lines.Count == 1 && object.ReferenceEquals(lines[0], command) && string.IsNullOrEmpty(Optional(command, "detailItemCode", "")))
            return;
        foreach (IDictionary<string, object> line in lines)
        {
            object detail = AddStockDetail(document);
            // Manufacturing defaults replace the per-type delegate used by
            // `AddStockCreateDetails`, and no serial-number records are applied here.
            ApplyManufacturingStockDetailDefaults(detail, line);
            ApplyStockDetailValues(detail, line);
            InvokeNoArgIfExists(detail, "EndEdit");
        }
    }
}
