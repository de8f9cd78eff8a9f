/*
 * Creates, patches and lists stock documents by calling an SDK document object through reflection,
 * so members are found by name and exact parameter types at run time. Detail patches take a
 * lowercased detailMode and find existing lines either by numeric dtlKey or by a one-based line
 * number. Create paths add one detail per command line: a per-type defaults routine runs first,
 * then the generic value copier. The listing path falls back to a direct read-only SQL query when
 * the normal listing call throws.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Tries the normal listing first. Any exception from it sends control to a direct query
    /// through dbSetting's public GetDataTable(string,bool,object[]), found by exact signature. The
    /// first exception is not rethrown. If that method is absent, a MissingMethodException naming
    /// it is thrown instead. A result built this way is tagged listingMode = "readOnlyFallback" so
    /// callers can tell the two paths apart.
    /// </summary>
    private IDictionary<string, object> LoadStockCommandListingWithReadOnlyFallback(
        string name,
        string commandTypeName,
        string tableName)
    {
        try
        {
            return LoadStockCommandListing(name, commandTypeName);
        }
        catch
        {
            MethodInfo getDataTable = dbSetting.GetType().GetMethod(
                "GetDataTable",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(string), typeof(bool), typeof(object[]) },
                null);
            if (getDataTable == null)
            {
                throw new MissingMethodException(
                    dbSetting.GetType().FullName,
                    "GetDataTable(string,bool,object[])");
            }

            // TOP 100 is SQL Server syntax. DocNo breaks ties between documents on the same
            // DocDate, so the newest 100 come back in a stable order. Only the table name comes
            // from the caller, and it is bracket-quoted.
            string query = "SELECT TOP 100 DocNo, DocDate FROM "
                + QuoteSqlTableName(tableName)
                + " ORDER BY DocDate DESC, DocNo DESC";
            IDictionary<string, object> result = TableResult(
                name,
                Invoke(getDataTable, dbSetting, new object[] { query, false, new object[0] }) as System.Data.DataTable);
            result["listingMode"] = "readOnlyFallback";
            return result;
        }
    }

    /// <summary>
    /// Splits on every dot, even inside brackets, then trims spaces and outer brackets from each
    /// part, doubles any remaining ']' and wraps the part in brackets. "dbo.StockAdj" gives
    /// "[dbo].[StockAdj]", and " Item]X " gives "[Item]]X]". Null or empty input is returned as is.
    /// </summary>
    private static string QuoteSqlTableName(string tableName)
    {
        if (String.IsNullOrEmpty(tableName))
        {
            return tableName;
        }

        return String.Join(
            ".",
            tableName.Split('.').Select(part => "[" + part.Trim().Trim('[', ']').Replace("]", "]]") + "]"));
    }

    /// <summary>
    /// Pairs eleven document header properties with camel-case command keys. Property names are
    /// matched on the document's runtime type.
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
    /// Returns a summary of mode, requested and changed. When the mode is not given, it defaults to
    /// "update" if StockDetailLineObjects found lines and "none" if it returned null. Trimming and
    /// lowercasing let " Replace " select replace. A null or empty line list gives the "none"
    /// summary whatever mode was asked for.
    /// </summary>
    private IDictionary<string, object> ApplyStockDetailPatch(object document, IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> detailLines = StockDetailLineObjects(command);
        string detailMode = Optional(command, "detailMode", detailLines == null ? "none" : "update")
            .Trim().ToLowerInvariant();
        if (detailMode == "none" || detailLines == null || detailLines.Count == 0)
        {
            return new Dictionary<string, object>
            {
                { "mode", "none" },
                { "requested", false },
                { "changed", 0 }
            };
        }

        // Counts lines processed, not values that actually differed.
        int changed = 0;
        if (detailMode == "replace")
        {
            // Clearing must come before adding, or replace would behave like append. An empty list
            // never gets here, so replace cannot clear the details without adding any.
            InvokeNoArg(document, "ClearDetails");
            foreach (IDictionary<string, object> line in detailLines)
            {
                object detail = AddStockDetail(document);
                ApplyStockDetailValues(detail, line);
                changed++;
            }
        }
        else if (detailMode == "append" || detailMode == "add")
        {
            foreach (IDictionary<string, object> line in detailLines)
            {
                object detail = AddStockDetail(document);
                ApplyStockDetailValues(detail, line);
                changed++;
            }
        }
        else if (detailMode == "update" || detailMode == "edit")
        {
            foreach (IDictionary<string, object> line in detailLines)
            {
                // EditStockDetail finds the existing detail by key or position. The same copier
                // used for new lines then overwrites only the fields the line supplies.
                object detail = EditStockDetail(document, line);
                ApplyStockDetailValues(detail, line);
                changed++;
            }
        }
        else if (detailMode == "delete" || detailMode == "remove")
        {
            // Highest positions are deleted first so earlier deletions do not shift later ones.
            foreach (IDictionary<string, object> line in detailLines.OrderByDescending(StockDetailLinePosition))
            {
                // Each line is matched by its own dtlKey when DeleteDetail(long) exists, otherwise
                // by line number.
                DeleteStockDetail(document, line);
                changed++;
            }
        }
        else
        {
            // Reached before any detail is touched, so an unknown mode leaves the details
            // unchanged.
            throw new InvalidOperationException("Unsupported stock detailMode: " + detailMode);
        }

        return new Dictionary<string, object>
        {
            { "mode", detailMode },
            { "requested", true },
            { "changed", changed }
        };
    }

    /// <summary>
    /// Looks up by key first. A dtlKey that parses as an invariant-culture integer tries
    /// GetDetailByDtlKey(long) and then EditDetail(long). A missing or non-numeric key, or neither
    /// method existing, falls through to position.
    /// </summary>
    private object EditStockDetail(object document, IDictionary<string, object> line)
    {
        string dtlKeyText = LineOptional(line, "", "dtlKey", "DtlKey");
        long dtlKey;
        if (long.TryParse(dtlKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out dtlKey))
        {
            MethodInfo getByKey = document.GetType().GetMethod(
                "GetDetailByDtlKey",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(long) },
                null);
            if (getByKey != null)
            {
                return Invoke(getByKey, document, new object[] { dtlKey });
            }

            MethodInfo editByKey = document.GetType().GetMethod(
                "EditDetail",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(long) },
                null);
            if (editByKey != null)
            {
                return Invoke(editByKey, document, new object[] { dtlKey });
            }
        }

        // Line numbers are one-based and below 1 become 1. The decimal is truncated by the cast,
        // so 2.9 becomes 2. A value outside the int range throws OverflowException.
        int lineNo = Math.Max(1, (int)LineDecimal(line, "lineNo", "line"));
        MethodInfo edit = document.GetType().GetMethod(
            "EditDetail",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(int) },
            null);
        if (edit == null)
        {
            throw new MissingMethodException(document.GetType().FullName, "EditDetail(int)");
        }
        // Converts to the zero-based index EditDetail(int) expects: lineNo 3 edits index 2.
        return Invoke(edit, document, new object[] { lineNo - 1 });
    }

    /// <summary>
    /// Sort key for deletes. A missing or unparsable lineNo makes TryParse leave 0, so such lines
    /// sort after every numbered line in descending order.
    /// </summary>
    private decimal StockDetailLinePosition(IDictionary<string, object> line)
    {
        decimal lineNo;
        decimal.TryParse(LineOptional(line, "0", "lineNo", "line"), NumberStyles.Number, CultureInfo.InvariantCulture, out lineNo);
        return lineNo;
    }

    /// <summary>
    /// Works like EditStockDetail, but the key path has only DeleteDetail(long). Without it, even
    /// keyed lines are deleted by position.
    /// </summary>
    private void DeleteStockDetail(object document, IDictionary<string, object> line)
    {
        string dtlKeyText = LineOptional(line, "", "dtlKey", "DtlKey");
        long dtlKey;
        if (long.TryParse(dtlKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out dtlKey))
        {
            MethodInfo deleteByKey = document.GetType().GetMethod(
                "DeleteDetail",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(long) },
                null);
            if (deleteByKey != null)
            {
                Invoke(deleteByKey, document, new object[] { dtlKey });
                return;
            }
        }

        // Same clamping and one-based to zero-based conversion as in EditStockDetail: lineNo 1 or
        // less deletes index 0.
        int lineNo = Math.Max(1, (int)LineDecimal(line, "lineNo", "line"));
        MethodInfo delete = document.GetType().GetMethod(
            "DeleteDetail",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { typeof(int) },
            null);
        if (delete == null)
        {
            throw new MissingMethodException(document.GetType().FullName, "DeleteDetail(int)");
        }
        Invoke(delete, document, new object[] { lineNo - 1 });
    }

    /// <summary>
    /// Maps each detail property to one or more accepted line keys, so callers can use either
    /// spelling. Shared by create, append, replace and update. ApplyNativeDetailFields runs last,
    /// so anything it sets follows these mappings.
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
        ApplyNativeDetailFields(detail, line);
    }

    /// <summary>
    /// The applyDefaults argument is one of the per-type Apply*LineDefaults methods, which match
    /// this Action signature. Defaults run before ApplyStockDetailValues, so a property both of
    /// them set keeps the later value. Serial numbers are attached next, and EndEdit, when the
    /// detail type has one, is called last for each line.
    /// </summary>
    private void AddStockCreateDetails(
        object document,
        IDictionary<string, object> command,
        Action<object, IDictionary<string, object>> applyDefaults)
    {
        foreach (IDictionary<string, object> line in StockCreateLinesWithHeaderDefaults(command, true))
        {
            object detail = AddStockDetail(document);
            applyDefaults(detail, line);
            ApplyStockDetailValues(detail, line);
            ApplySerialNumberTransactionRecords(detail, line, "serialNumbers", "serialNoFrom", "serialNoTo");
            InvokeNoArgIfExists(detail, "EndEdit");
        }
    }

    /// <summary>
    /// ItemCode must be resolvable. Qty defaults to 1 and UnitCost to 0. SubTotal is qty × unitCost
    /// and is set only where the property exists: qty 3 at 2.50 gives 7.50.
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
    /// Same as the adjustment defaults except that Location is not set here. Location, FromLocation
    /// and ToLocation come only from ApplyStockDetailValues afterwards.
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
    /// Item, location and both UOMs must be resolvable. Both quantities default to 1, so a bare
    /// line converts one unit into one unit.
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
    /// DiffQty is physical minus book balance, and SubTotal prices that difference. Bal 10,
    /// physical 7 and cost 4 give DiffQty -3 and SubTotal -12. All three inputs default to 0.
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
    /// Old and new cost both default to 0 when the line gives none.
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
    /// Passing false selects the manufacturing variant of line building. The serial-number step
    /// used by AddStockCreateDetails is not run here.
    /// </summary>
    private void AddManufacturingStockCreateDetails(
        object document,
        IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = StockCreateLinesWithHeaderDefaults(command, false);
        // A single line that is the command object itself, with no detailItemCode, means no detail
        // lines were supplied. In that case no detail is added, rather than one built from header
        // fields.
        if (lines.Count == 1
            && Object.ReferenceEquals(lines[0], command)
            && String.IsNullOrEmpty(Optional(command, "detailItemCode", "")))
        {
            return;
        }

        foreach (IDictionary<string, object> line in lines)
        {
            object detail = AddStockDetail(document);
            ApplyManufacturingStockDetailDefaults(detail, line);
            ApplyStockDetailValues(detail, line);
            InvokeNoArgIfExists(detail, "EndEdit");
        }
    }
}
