/*
 * Applies item child data from a command dictionary onto a stock item object that is reached only
 * through reflection. Members are looked up by name and signature, and a MissingMethodException is
 * thrown when a needed one is absent. ApplyItemChildRows handles the uoms and subCodes lists
 * itself. It then hands price books, customer and supplier prices, opening balances, BOM and
 * replacement rows to helpers, all sharing one list of ItemChildWrite records. That list holds one
 * result per input row, including failure records for rows that could not be applied. Other
 * methods create an item from a template or blank, clear copied child tables, add batches and make
 * sure UOMs exist.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Reads the numbered keys uom2 through uom10 (uom1 is not read here) and adds each non-empty
    /// code that the item does not already have. For example, uom2 = BOX and rate2 = 12 leads to
    /// NewUom("BOX", 12). If the item has no GetUomByName method, every code is treated as missing
    /// and added.
    /// </summary>
    private static void ApplyExtraItemUoms(object item, IDictionary<string, object> command)
    {
        for (var i = 2; i <= 10; i++)
        {
            var code = Optional(command, $"uom{i}", "");
            if (string.IsNullOrEmpty(code)) continue;

            // A missing rate{i} defaults to 1, so uom3 without rate3 gets rate 1.
            var rate = ParseDecimal(Optional(command, $"rate{i}", "1"));
            var getUom = item.GetType().GetMethod("GetUomByName", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            var uom = getUom == null ? null : Invoke(getUom, item, code);
            if (uom != null) continue;

            var add = item.GetType().GetMethod("NewUom", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(decimal) }, null);
            // The NewUom lookup is only reached when a UOM must be added, so an item without
            // NewUom fails only if a new code is actually needed.
            if (add == null) throw new MissingMethodException(item.GetType().FullName, "NewUom(string,decimal)");
            Invoke(add, item, code, rate);
        }
    }

    /// <summary>
    /// Same lookup-then-add pattern as ApplyExtraItemUoms, but for one base UOM with its rate fixed
    /// at 1. Nothing happens if the item already has it.
    /// </summary>
    private static void EnsureItemBaseUom(object item, string baseUom)
    {
        var getUom = item.GetType().GetMethod("GetUomByName", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        var existingUom = getUom == null ? null : Invoke(getUom, item, baseUom);
        if (existingUom != null) return;

        var newUom = item.GetType().GetMethod("NewUom", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(decimal) }, null);
        if (newUom == null) throw new MissingMethodException(item.GetType().FullName, "NewUom(string,decimal)");
        Invoke(newUom, item, baseUom, 1m);
    }

    /// <summary>
    /// With a template code, loads that item with the View action and returns CopyToNewItem(true).
    /// A missing copy method or any exception while loading or copying falls through to a blank
    /// item from NewItem(). Without a template code, NewItem() is used directly.
    /// </summary>
    private object NewItemFromTemplateOrBlank(object access, string templateItemCode)
    {
        if (!string.IsNullOrEmpty(templateItemCode))
        {
            try
            {
                var templateItem = LoadItemEntity(access, templateItemCode, "View");
                var copy = templateItem.GetType().GetMethod("CopyToNewItem", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null);
                if (copy != null) return Invoke(copy, templateItem, true)!;
            }
            catch
            {
                // Fall back to a blank item if the template is unavailable or copy is not exposed.
            }
        }

        var newItem = access.GetType().GetMethod("NewItem", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newItem == null) throw new MissingMethodException(access.GetType().FullName, "NewItem()");
        return Invoke(newItem, access)!;
    }

    private static void ClearCopiedNewItemTables(object entity)
    {
        // Child tables whose rows would otherwise come along with an item copied from a template.
        var tableNames = new[]
        {
            "ItemUomTable",
            "ItemSubCodeTable",
            "ItemBOMTable",
            "ItemBatchTable",
            "ItemOpeningBalance",
            "ItemCustomerPrice",
            "ItemSupplierPrice",
            "ItemPriceBook"
        };

        for (var i = 0; i < tableNames.Length; i++)
        {
            var name = tableNames[i];
            try
            {
                // A name that is missing or is not a DataTable is skipped. A failing read is
                // swallowed by the catch, so one bad table does not stop the rest.
                if (GetProperty(entity, name) is DataTable table)
                {
                    table.Rows.Clear();
                }
            }
            catch
            {
                // Skip a table that cannot be read.
            }
        }
    }

    /// <summary>
    /// The action is parsed with Enum.Parse, which matches member names case-sensitively and throws
    /// ArgumentException for an unknown name.
    /// </summary>
    private object LoadItemEntity(object access, string itemCode, string actionName)
    {
        var enumType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.Item.ItemEntryAction");
        var action = Enum.Parse(enumType, actionName);
        var loadItem = access.GetType().GetMethod("LoadItem", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), enumType }, null);
        if (loadItem == null) throw new MissingMethodException(access.GetType().FullName, "LoadItem(string,ItemEntryAction)");
        return Invoke(loadItem, access, itemCode, action)!;
    }

    /// <summary>
    /// Adds at most one batch per call, named by batchNo. A blank batchNo does nothing.
    /// </summary>
    private static void ApplyItemBatchRows(object item, IDictionary<string, object> command)
    {
        var batchNo = Optional(command, "batchNo", "");
        if (string.IsNullOrWhiteSpace(batchNo)) return;

        // The duplicate check runs only when the table is exposed and has a BatchNo column.
        // Otherwise a new batch is always created.
        if (GetProperty(item, "ItemBatchTable") is DataTable table && table.Columns.Contains("BatchNo"))
        {
            foreach (DataRow row in table.Rows)
            {
                // Matching ignores case, so batchNo b01 finds an existing B01 and no second batch
                // is added.
                if (string.Equals(Convert.ToString(row["BatchNo"]), batchNo, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        var newBatch = item.GetType().GetMethod("NewItemBatch", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newBatch == null) throw new MissingMethodException(item.GetType().FullName, "NewItemBatch()");
        var batch = Invoke(newBatch, item)!;
        SetProperty(batch, "BatchNo", batchNo);
        SetPropertyIfCommandValue(batch, "Description", command, "batchDescription");
        SetPropertyIfCommandValue(batch, "ManufacturedDate", command, "batchManufacturedDate");
        SetPropertyIfCommandValue(batch, "ExpiryDate", command, "batchExpiryDate");
        SetPropertyIfCommandValue(batch, "LastSaleDate", command, "batchLastSaleDate");
    }

    /// <summary>
    /// Returns one ItemChildWrite per input row plus any UDF verification records. Failures are
    /// recorded and the loop moves on rather than throwing, except when NewUom is missing.
    /// </summary>
    private static IList<ItemChildWrite> ApplyItemChildRows(object item, IDictionary<string, object> command, string itemCode)
    {
        var writes = new List<ItemChildWrite>();
        var uomTable = GetProperty(item, "ItemUomTable") as DataTable;
        foreach (var row in CommandObjectList(command, "uoms"))
        {
            // With no UOM table, every uoms row gets its own failure record instead of the whole
            // list being skipped.
            if (uomTable == null)
            {
                writes.Add(new ItemChildWrite("uoms", "", "", "", false, "ItemUomTable not exposed by TelroNex DLL.")); continue;
            }

            var uom = ObjectText(row, "uom", "UOM");
            if (string.IsNullOrWhiteSpace(uom))
            {
                writes.Add(new ItemChildWrite("uoms", "", "", "", false, "uom is required.")); continue;
            }

            var uomRow = FindRowByText(uomTable, new[] { "UOM" }, uom);
            if (uomRow == null)
            {
                var rateText = ObjectText(row, "rate");
                // A blank or absent rate creates the UOM with rate 1.
                var rate = string.IsNullOrWhiteSpace(rateText) ? 1m : ParseDecimal(rateText);
                var newUom = item.GetType().GetMethod("NewUom", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(decimal) }, null);
                if (newUom == null) throw new MissingMethodException(item.GetType().FullName, "NewUom(string,decimal)");
                Invoke(newUom, item, uom, rate);
                // The table is read again before searching, so the lookup sees the row NewUom just
                // added even if the property now returns a different table.
                uomTable = GetProperty(item, "ItemUomTable") as DataTable;
                uomRow = FindRowByText(uomTable!, new[] { "UOM" }, uom);
            }
            if (uomRow == null)
            {
                writes.Add(new ItemChildWrite("uoms", uom, "", "", false, "TelroNex DLL did not create/find the UOM row.")); continue;
            }

            // Rate is written here as well, so an existing UOM row's rate is updated from the
            // command. A new row gets it both through NewUom and here.
            SetRowValueIfPresent(uomRow, row, "Rate", "rate");
            SetRowValueIfPresent(uomRow, row, "Shelf", "shelf");
            SetRowValueIfPresent(uomRow, row, "Price", "price", "sellingPrice");
            SetRowValueIfPresent(uomRow, row, "Cost", "cost", "purchasePrice");
            SetRowValueIfPresent(uomRow, row, "MinSalePrice", "minSalePrice", "minimumSellingPrice");
            SetRowValueIfPresent(uomRow, row, "MaxSalePrice", "maxSalePrice", "maximumSellingPrice");
            SetRowValueIfPresent(uomRow, row, "MinPurchasePrice", "minPurchasePrice");
            SetRowValueIfPresent(uomRow, row, "MaxPurchasePrice", "maxPurchasePrice");
            SetRowValueIfPresent(uomRow, row, "NormalLevel", "normalLevel");
            SetRowValueIfPresent(uomRow, row, "ReOLevel", "reorderLevel", "reOLevel");
            SetRowValueIfPresent(uomRow, row, "ReOQty", "reorderQty", "reOQty");
            SetRowValueIfPresent(uomRow, row, "BarCode", "barCode", "barcode");
            SetRowValueIfPresent(uomRow, row, "Price2", "price2");
            SetRowValueIfPresent(uomRow, row, "Price3", "price3");
            SetRowValueIfPresent(uomRow, row, "Price4", "price4");
            SetRowValueIfPresent(uomRow, row, "Price5", "price5");
            SetRowValueIfPresent(uomRow, row, "Price6", "price6");
            SetRowValueIfPresent(uomRow, row, "Weight", "weight");
            SetRowValueIfPresent(uomRow, row, "WeightUOM", "weightUom", "weightUOM");
            SetRowValueIfPresent(uomRow, row, "Measurement", "measurement");
            ApplyDataRowUdfValues(uomRow, row);
            // LastUpdate is reset to 0 on every UOM row this loop writes.
            SetTableValue(uomRow, "LastUpdate", 0);
            var writtenFieldName = "";
            var writtenFieldValue = "";
            // The reported field is the first non-blank of BarCode, Price, Cost, Rate, in that
            // order. A row with price 5 and rate 12 but no barcode reports Price = 5. If all are
            // blank, an empty name and value are still reported as success.
            var candidateFields = new[]
            {
                new[] { "BarCode", ObjectText(row, "barCode", "barcode") },
                new[] { "Price", ObjectText(row, "price", "sellingPrice") },
                new[] { "Cost", ObjectText(row, "cost", "purchasePrice") },
                new[] { "Rate", ObjectText(row, "rate") }
            };
            foreach (var candidate in candidateFields)
            {
                if (!string.IsNullOrWhiteSpace(candidate[1]))
                {
                    writtenFieldName = candidate[0];
                    writtenFieldValue = candidate[1];
                    break;
                }
            }
            writes.Add(new ItemChildWrite("uoms", uom, writtenFieldName, writtenFieldValue, true, ""));
            // Adds extra records for the row's UDF values, keyed by its UOM in ItemUomTable.
            AddDataRowUdfVerifications(writes, "uoms", "ItemUomTable", "UOM", uom, row);
        }

        var subCodeTable = GetProperty(item, "ItemSubCodeTable") as DataTable;
        foreach (var row in CommandObjectList(command, "subCodes"))
        {
            if (subCodeTable == null)
            {
                writes.Add(new ItemChildWrite("subCodes", "", "", "", false, "ItemSubCodeTable not exposed by TelroNex DLL.")); continue;
            }
            var subCode = ObjectText(row, "subCode", "code");
            if (string.IsNullOrWhiteSpace(subCode))
            {
                writes.Add(new ItemChildWrite("subCodes", "", "", "", false, "subCode is required.")); continue;
            }

            var existing = FindRowByText(subCodeTable, new[] { "SubCode" }, subCode);
            // NewRow gives a Detached row until Rows.Add, while a found row is already attached.
            // That state is what tells a new sub code from an update.
            var subCodeRow = existing ?? subCodeTable.NewRow();
            var isNew = subCodeRow.RowState == DataRowState.Detached;
            SetTableValue(subCodeRow, "ItemCode", itemCode);
            SetTableValue(subCodeRow, "SubCode", subCode);
            SetRowValueIfPresent(subCodeRow, row, "UOM", "uom", "UOM");
            if (isNew)
            {
                // AutoKey -1 and a fresh Guid are set only on new rows, so existing rows keep
                // their identifiers.
                SetTableValue(subCodeRow, "AutoKey", -1L);
                SetTableValue(subCodeRow, "Guid", Guid.NewGuid());
                // The row is added only after its values are set.
                subCodeTable.Rows.Add(subCodeRow);
            }
            writes.Add(new ItemChildWrite("subCodes", subCode, "SubCode", subCode, true, ""));
        }

        // Price books are written without a currency. Customer and supplier prices also get a
        // CurrencyCode.
        ApplyItemPriceChildRows(item, command, writes, itemCode, "priceBooks", "ItemPriceBook", false);
        ApplyItemPriceChildRows(item, command, writes, itemCode, "customerPrices", "ItemCustomerPrice", true);
        ApplyItemPriceChildRows(item, command, writes, itemCode, "supplierPrices", "ItemSupplierPrice", true);
        ApplyItemOpeningBalanceRows(item, command, writes, itemCode);
        ApplyItemBomChildRows(item, command, writes, itemCode);
        ApplyItemReplacementRows(item, command, writes, itemCode);
        return writes;
    }

    /// <summary>
    /// Upserts price rows in the named table, matched on Ref. It records one result per input row,
    /// or a failure per row when the table is not exposed.
    /// </summary>
    private static void ApplyItemPriceChildRows(
        object item,
        IDictionary<string, object> command,
        IList<ItemChildWrite> writes,
        string itemCode,
        string commandKey,
        string tableName,
        bool requiresCurrency)
    {
        var table = GetProperty(item, tableName) as DataTable;

        foreach (var row in CommandObjectList(command, commandKey))
        {
            if (table == null)
            {
                writes.Add(new ItemChildWrite(commandKey, tableName, "Ref", "", "", "", false, tableName + " not exposed by TelroNex DLL.")); continue;
            }

            var @ref = ObjectText(row, "ref", "reference");
            if (string.IsNullOrWhiteSpace(@ref))
            {
                // Without a ref, one is built as commandKey-ticks. If ticks T is already taken,
                // T+1 is tried, and so on until unused. Generated refs from earlier rows in the
                // same call are avoided too, because new rows are added to the table before the
                // next row is read.
                var ticks = DateTime.UtcNow.Ticks;
                do
                {
                    @ref = commandKey + "-" + ticks.ToString(CultureInfo.InvariantCulture);
                    ticks++;
                }
                while (FindRowByText(table, new[] { "Ref" }, @ref) != null);
            }

            // A generated ref is always unused, so in that case this lookup always yields a new
            // row.
            var priceRow = FindRowByText(table, new[] { "Ref" }, @ref) ?? table.NewRow();
            var isNew = priceRow.RowState == DataRowState.Detached;
            // A new temporary key is written only for new rows. Existing rows keep their keys.
            if (isNew) SetTableValue(priceRow, "ItemPriceKey", NewItemTemporaryKey());
            SetTableValue(priceRow, "ItemCode", itemCode);
            SetTableValue(priceRow, "UOM", ObjectText(row, "uom", "UOM"));
            SetRowValueIfPresent(priceRow, row, "PriceCategory", "priceCategory");
            SetRowValueIfPresent(priceRow, row, "AccNo", "accNo", "debtorCode", "creditorCode");
            SetRowValueIfPresent(priceRow, row, "SuppCustItemCode", "suppCustItemCode", "customerItemCode", "supplierItemCode");
            SetTableValue(priceRow, "Ref", @ref);
            // Stores F only when IsFalseText accepts the useFixedPrice text. Any other text gives
            // T.
            SetTableValue(priceRow, "UseFixedPrice", IsFalseText(ObjectText(row, "useFixedPrice")) ? "F" : "T");
            // The price key feeds both FixedPrice and Price1, as a fallback after their own keys.
            SetRowValueIfPresent(priceRow, row, "FixedPrice", "fixedPrice", "price");
            SetRowValueIfPresent(priceRow, row, "FixedDetailDiscount", "fixedDetailDiscount", "discount");
            SetRowValueIfPresent(priceRow, row, "Qty1", "qty1");
            SetRowValueIfPresent(priceRow, row, "Price1", "price1", "price");
            SetRowValueIfPresent(priceRow, row, "DetailDiscount1", "detailDiscount1");
            SetRowValueIfPresent(priceRow, row, "Qty2", "qty2");
            SetRowValueIfPresent(priceRow, row, "Price2", "price2");
            SetRowValueIfPresent(priceRow, row, "DetailDiscount2", "detailDiscount2");
            SetRowValueIfPresent(priceRow, row, "Qty3", "qty3");
            SetRowValueIfPresent(priceRow, row, "Price3", "price3");
            SetRowValueIfPresent(priceRow, row, "DetailDiscount3", "detailDiscount3");
            SetRowValueIfPresent(priceRow, row, "Qty4", "qty4");
            SetRowValueIfPresent(priceRow, row, "Price4", "price4");
            SetRowValueIfPresent(priceRow, row, "DetailDiscount4", "detailDiscount4");
            SetRowValueIfPresent(priceRow, row, "FOCLevel", "focLevel");
            SetRowValueIfPresent(priceRow, row, "FOCQty", "focQty");
            SetRowValueIfPresent(priceRow, row, "BonusPointQty", "bonusPointQty");
            SetRowValueIfPresent(priceRow, row, "BonusPoint", "bonusPoint");
            SetTableValue(priceRow, "LastUpdate", 0);
            if (isNew) SetTableValue(priceRow, "Guid", Guid.NewGuid());
            if (requiresCurrency)
            {
                var currencyCode = ObjectText(row, "currencyCode", "currency");
                // A blank currency falls back to the fixed code MYR.
                SetTableValue(priceRow, "CurrencyCode", string.IsNullOrWhiteSpace(currencyCode) ? "MYR" : currencyCode);
            }
            // Only new rows are added, after every value is set. Found rows are already in the
            // table.
            if (isNew) table.Rows.Add(priceRow);
            writes.Add(new ItemChildWrite(commandKey, tableName, "Ref", @ref, "Ref", @ref, true, ""));
        }
    }
}
