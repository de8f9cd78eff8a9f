/*
 * Builds item entities and fills their child tables from a command dictionary, reaching the item
 * API only through reflection on method and property names. A new item comes either from a
 * template copy or from the access object's NewItem, and ClearCopiedNewItemTables can empty the
 * child tables a copy carries. UOMs, batches, sub-codes and price rows are matched by their key
 * text and updated in place, or created when no match exists. A missing required method throws
 * MissingMethodException, while a missing child table becomes a failed ItemChildWrite. The
 * ItemChildWrite records collected here name the column and value to check for each command entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Reads the numbered keys uom2 through uomN, where N is IntelligenceSuggestionLimit. Blank
    /// names and UOMs that GetUomByName already finds are skipped, and the rest are created through
    /// NewUom. For example, {"uom2":"BOX","rate2":"12"} on an item without BOX calls NewUom("BOX",
    /// 12).
    /// </summary>
    private static void ApplyExtraItemUoms(object item, IDictionary<string, object> command)
    {
        // The index starts at 2, so a plain "uom" or "uom1" key is never read by this loop.
        for (int i = 2; i <= IntelligenceSuggestionLimit; i++)
        {
            string uom = Optional(command, "uom" + i, "");
            if (String.IsNullOrEmpty(uom))
            {
                continue;
            }

            // A missing rate falls back to 1, so "uom3" with no "rate3" is created with rate 1.
            decimal rate = ParseDecimal(Optional(command, "rate" + i, "1"));
            // If the item has no GetUomByName(string), the existence check is skipped and every
            // non-blank name goes to NewUom.
            MethodInfo getUom = item.GetType().GetMethod("GetUomByName", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (getUom != null && Invoke(getUom, item, uom) != null)
            {
                continue;
            }

            MethodInfo newUom = item.GetType().GetMethod("NewUom", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(decimal) }, null);
            // This throws only when a UOM actually needs creating, so an item that already has
            // every listed UOM never needs NewUom.
            if (newUom == null) throw new MissingMethodException(item.GetType().FullName, "NewUom(string,decimal)");
            Invoke(newUom, item, uom, rate);
        }
    }

    /// <summary>
    /// Same lookup-then-create pattern as the numbered UOMs, for one name with a fixed rate of 1.
    /// baseUom is passed through without a blank check.
    /// </summary>
    private static void EnsureItemBaseUom(object item, string baseUom)
    {
        MethodInfo getUom = item.GetType().GetMethod("GetUomByName", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        if ((getUom != null) && (Invoke(getUom, item, baseUom) != null)) { return; }

        MethodInfo newUom = item.GetType().GetMethod("NewUom", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(decimal) }, null);
        if (newUom == null) throw new MissingMethodException(item.GetType().FullName, "NewUom(string,decimal)");
        Invoke(newUom, item, baseUom, (decimal)1);
    }

    /// <summary>
    /// Any exception from loading the template or copying it is swallowed. A blank code, a failed
    /// load or a template type without CopyToNewItem(bool) all fall through to a blank NewItem()
    /// from the access object.
    /// </summary>
    private object NewItemFromTemplateOrBlank(object access, string templateItemCode)
    {
        if (!String.IsNullOrEmpty(templateItemCode))
        {
            try
            {
                // The template is loaded with the "View" action, which LoadItemEntity parses into
                // the runtime enum.
                object template = LoadItemEntity(access, templateItemCode, "View");
                MethodInfo copyToNewItem = template.GetType().GetMethod("CopyToNewItem", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null);
                if (copyToNewItem != null)
                {
                    object copied = Invoke(copyToNewItem, template, true);
                    return copied;
                }
            }
            catch
            {
            }
        }

        MethodInfo newItem = access.GetType().GetMethod("NewItem", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newItem == null) throw new MissingMethodException(access.GetType().FullName, "NewItem()");
        // A null argument array is passed because NewItem takes no parameters.
        return Invoke(newItem, access, null);
    }

    /// <summary>
    /// Each of the eight tables gets its own try block, so a missing property or a failing Clear on
    /// one table does not stop the rest. Rows.Clear removes the rows outright instead of marking
    /// them Deleted.
    /// </summary>
    private static void ClearCopiedNewItemTables(object entity)
    {
        string[] tableNames = new[]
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
        for (int i = 0; i < tableNames.Length; i++)
        {
            string tableName = tableNames[i];
            try
            {
                DataTable table = GetProperty(entity, tableName) as DataTable;
                if (table != null)
                {
                    table.Rows.Clear();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The ItemEntryAction enum is resolved by name at runtime. Enum.Parse is case-sensitive here
    /// and throws ArgumentException when actionName is not one of its members.
    /// </summary>
    private object LoadItemEntity(object access, string itemCode, string actionName)
    {
        Type actionType = TelroNexAssemblyLoader.RequireType("TelroNex.Stock.Item.ItemEntryAction");
        object action = Enum.Parse(actionType, actionName);
        MethodInfo loadItem = access.GetType().GetMethod("LoadItem", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), actionType }, null);
        if (loadItem == null) throw new MissingMethodException(access.GetType().FullName, "LoadItem(string,ItemEntryAction)");
        return Invoke(loadItem, access, itemCode, action);
    }

    /// <summary>
    /// Adds at most one batch row, named by batchNo, and does nothing when batchNo is blank. If the
    /// item exposes no ItemBatchTable, or that table has no BatchNo column, no duplicate check runs
    /// and a batch is always created.
    /// </summary>
    private static void ApplyItemBatchRows(object item, IDictionary<string, object> command)
    {
        string batchNo = Optional(command, "batchNo", "");
        if (String.IsNullOrWhiteSpace(batchNo)) { return; }

        DataTable batches = GetProperty(item, "ItemBatchTable") as DataTable;
        if (batches != null && batches.Columns.Contains("BatchNo"))
        {
            foreach (DataRow existing in batches.Rows)
            {
                // Convert.ToString turns DBNull into an empty string. Such a row can never match
                // here, because batchNo is known to be non-blank.
                if (String.Equals(Convert.ToString(existing["BatchNo"]), batchNo, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        MethodInfo newItemBatch = item.GetType().GetMethod("NewItemBatch", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newItemBatch == null) throw new MissingMethodException(item.GetType().FullName, "NewItemBatch()");
        object batch = Invoke(newItemBatch, item, null);
        SetProperty(batch, "BatchNo", batchNo);
        // The four optional batch fields are handed to SetPropertyIfCommandValue with their
        // command keys.
        SetPropertyIfCommandValue(batch, "Description", command, "batchDescription");
        SetPropertyIfCommandValue(batch, "ManufacturedDate", command, "batchManufacturedDate");
        SetPropertyIfCommandValue(batch, "ExpiryDate", command, "batchExpiryDate");
        SetPropertyIfCommandValue(batch, "LastSaleDate", command, "batchLastSaleDate");
    }

    /// <summary>
    /// Processes the "uoms" and "subCodes" lists here, then passes the same writes list to the
    /// price, opening balance, BOM and replacement handlers. Each handler appends its own records,
    /// and the combined list is returned.
    /// </summary>
    private static IList<ItemChildWrite> ApplyItemChildRows(object item, IDictionary<string, object> command, string itemCode)
    {
        List<ItemChildWrite> writes = new List<ItemChildWrite>();
        // The table is read once before the loop. If the item has none, each uom entry gets a
        // failed record and the loop carries on.
        DataTable uoms = GetProperty(item, "ItemUomTable") as DataTable;
        foreach (IDictionary<string, object> uomCommand in CommandObjectList(command, "uoms"))
        {
            if (uoms == null)
            {
                writes.Add(new ItemChildWrite("uoms", "", "", "", false, "ItemUomTable not exposed by TelroNex DLL."));
                continue;
            }

            string uom = ObjectText(uomCommand, "uom", "UOM");
            if (String.IsNullOrWhiteSpace(uom))
            {
                writes.Add(new ItemChildWrite("uoms", "", "", "", false, "uom is required."));
                continue;
            }

            DataRow row = FindRowByText(uoms, new[] { "UOM" }, uom);
            if (row == null)
            {
                string rateText = ObjectText(uomCommand, "rate");
                // A missing or blank rate creates the UOM with rate 1. An explicit rate is written
                // again by the Rate setter further down.
                decimal rate = String.IsNullOrWhiteSpace(rateText) ? (decimal)1 : ParseDecimal(rateText);
                MethodInfo newUom = item.GetType().GetMethod("NewUom", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(decimal) }, null);
                if (newUom == null) throw new MissingMethodException(item.GetType().FullName, "NewUom(string,decimal)");
                Invoke(newUom, item, uom, rate);
                // The table is read again after NewUom, so the second lookup sees whatever table
                // the property returns once the UOM exists.
                uoms = GetProperty(item, "ItemUomTable") as DataTable;
                row = FindRowByText(uoms, new[] { "UOM" }, uom);
            }

            if (row == null)
            {
                writes.Add(new ItemChildWrite("uoms", uom, "", "", false, "TelroNex DLL did not create/find the UOM row."));
                continue;
            }

            // These setters run for both matched and newly created rows, so a command can update
            // an existing UOM's prices, levels and barcode.
            SetRowValueIfPresent(row, uomCommand, "Rate", "rate");
            SetRowValueIfPresent(row, uomCommand, "Shelf", "shelf");
            SetRowValueIfPresent(row, uomCommand, "Price", "price", "sellingPrice");
            SetRowValueIfPresent(row, uomCommand, "Cost", "cost", "purchasePrice");
            SetRowValueIfPresent(row, uomCommand, "MinSalePrice", "minSalePrice", "minimumSellingPrice");
            SetRowValueIfPresent(row, uomCommand, "MaxSalePrice", "maxSalePrice", "maximumSellingPrice");
            SetRowValueIfPresent(row, uomCommand, "MinPurchasePrice", "minPurchasePrice");
            SetRowValueIfPresent(row, uomCommand, "MaxPurchasePrice", "maxPurchasePrice");
            SetRowValueIfPresent(row, uomCommand, "NormalLevel", "normalLevel");
            SetRowValueIfPresent(row, uomCommand, "ReOLevel", "reorderLevel", "reOLevel");
            SetRowValueIfPresent(row, uomCommand, "ReOQty", "reorderQty", "reOQty");
            SetRowValueIfPresent(row, uomCommand, "BarCode", "barCode", "barcode");
            SetRowValueIfPresent(row, uomCommand, "Price2", "price2");
            SetRowValueIfPresent(row, uomCommand, "Price3", "price3");
            SetRowValueIfPresent(row, uomCommand, "Price4", "price4");
            SetRowValueIfPresent(row, uomCommand, "Price5", "price5");
            SetRowValueIfPresent(row, uomCommand, "Price6", "price6");
            SetRowValueIfPresent(row, uomCommand, "Weight", "weight");
            SetRowValueIfPresent(row, uomCommand, "WeightUOM", "weightUom", "weightUOM");
            SetRowValueIfPresent(row, uomCommand, "Measurement", "measurement");
            ApplyDataRowUdfValues(row, uomCommand);
            // Every UOM row this loop touches gets LastUpdate set to 0.
            SetTableValue(row, "LastUpdate", 0);
            string expectedColumn = "";
            string expectedValue = "";
            // The first non-blank value in this order becomes the expected check: BarCode, then
            // Price, then Cost, then Rate. For example, with an empty barcode and price "9.90",
            // the record expects Price = "9.90". If all four are blank, the expected column and
            // value stay empty.
            string[][] candidates = new[]
            {
                new[] { "BarCode", ObjectText(uomCommand, "barCode", "barcode") },
                new[] { "Price", ObjectText(uomCommand, "price", "sellingPrice") },
                new[] { "Cost", ObjectText(uomCommand, "cost", "purchasePrice") },
                new[] { "Rate", ObjectText(uomCommand, "rate") }
            };
            foreach (string[] candidate in candidates)
            {
                if (!String.IsNullOrWhiteSpace(candidate[1]))
                {
                    expectedColumn = candidate[0];
                    expectedValue = candidate[1];
                    break;
                }
            }
            writes.Add(new ItemChildWrite("uoms", uom, expectedColumn, expectedValue, true, ""));
            // UDF checks are appended after the UOM's main record and are keyed by its UOM text in
            // ItemUomTable.
            AddDataRowUdfVerifications(writes, "uoms", "ItemUomTable", "UOM", uom, uomCommand);
        }

        DataTable subCodes = GetProperty(item, "ItemSubCodeTable") as DataTable;
        foreach (IDictionary<string, object> subCodeCommand in CommandObjectList(command, "subCodes"))
        {
            if (subCodes == null)
            {
                writes.Add(new ItemChildWrite("subCodes", "", "", "", false, "ItemSubCodeTable not exposed by TelroNex DLL."));
                continue;
            }

            string subCode = ObjectText(subCodeCommand, "subCode", "code");
            if (String.IsNullOrWhiteSpace(subCode))
            {
                writes.Add(new ItemChildWrite("subCodes", "", "", "", false, "subCode is required."));
                continue;
            }

            // A row from NewRow stays Detached until Rows.Add, so its RowState tells a new
            // sub-code from a matched one.
            DataRow row = FindRowByText(subCodes, new[] { "SubCode" }, subCode) ?? subCodes.NewRow();
            bool isNewSubCode = row.RowState == DataRowState.Detached;
            SetTableValue(row, "ItemCode", itemCode);
            SetTableValue(row, "SubCode", subCode);
            SetRowValueIfPresent(row, subCodeCommand, "UOM", "uom", "UOM");
            if (isNewSubCode)
            {
                // Only new rows get AutoKey -1 and a fresh Guid before they are added. Matched
                // rows keep their own values.
                SetTableValue(row, "AutoKey", -1L);
                SetTableValue(row, "Guid", Guid.NewGuid());
                subCodes.Rows.Add(row);
            }

            writes.Add(new ItemChildWrite("subCodes", subCode, "SubCode", subCode, true, ""));
        }

        // Price book rows take no currency, while customer and supplier price rows get a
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
    /// Upserts one row per entry under commandKey into tableName, matching rows by the Ref column.
    /// The records written here use the eight-argument ItemChildWrite, which also carries the
    /// command key, the table and the key column.
    /// </summary>
    private static void ApplyItemPriceChildRows(object item, IDictionary<string, object> command, IList<ItemChildWrite> writes, string itemCode, string commandKey, string tableName, bool requiresCurrency)
    {
        DataTable table = GetProperty(item, tableName) as DataTable;
        foreach (IDictionary<string, object> childCommand in CommandObjectList(command, commandKey))
        {
            if (table == null)
            {
                writes.Add(new ItemChildWrite(commandKey, tableName, "Ref", "", "", "", false, tableName + " not exposed by TelroNex DLL."));
                continue;
            }

            string reference = ObjectText(childCommand, "ref", "reference");
            if (String.IsNullOrWhiteSpace(reference))
            {
                // Without a ref, the row gets one built from the key and the current UTC ticks,
                // such as "priceBooks-" followed by the tick count, stepped on until it does not
                // match any existing row.
                long ticks = DateTime.UtcNow.Ticks;
                reference = commandKey + "-" + ticks.ToString(CultureInfo.InvariantCulture);
                while (FindRowByText(table, new[] { "Ref" }, reference) != null)
                {
                    ticks++;
                    reference = commandKey + "-" + ticks.ToString(CultureInfo.InvariantCulture);
                }
            }

            // A generated reference was already checked against every Ref, so it always leads to a
            // new row.
            DataRow row = FindRowByText(table, new[] { "Ref" }, reference) ?? table.NewRow();
            bool isNewRow = row.RowState == DataRowState.Detached;

            // Only new rows get a fresh ItemPriceKey and Guid. Rows matched by Ref keep their
            // own.
            if (isNewRow) SetTableValue(row, "ItemPriceKey", NewItemTemporaryKey());
            SetTableValue(row, "ItemCode", itemCode);
            // UOM is written whether or not the entry has one. A matched row's UOM is overwritten
            // with whatever ObjectText returns for the uom keys.
            SetTableValue(row, "UOM", ObjectText(childCommand, "uom", "UOM"));
            SetRowValueIfPresent(row, childCommand, "PriceCategory", "priceCategory");
            SetRowValueIfPresent(row, childCommand, "AccNo", "accNo", "debtorCode", "creditorCode");
            SetRowValueIfPresent(row, childCommand, "SuppCustItemCode", "suppCustItemCode", "customerItemCode", "supplierItemCode");
            SetTableValue(row, "Ref", reference);
            // The value is "F" only when IsFalseText accepts the useFixedPrice text, and "T"
            // otherwise, so every processed row gets one of the two.
            SetTableValue(row, "UseFixedPrice", IsFalseText(ObjectText(childCommand, "useFixedPrice")) ? "F" : "T");
            // The generic "price" key serves as a fallback for both FixedPrice and Price1.
            SetRowValueIfPresent(row, childCommand, "FixedPrice", "fixedPrice", "price");
            SetRowValueIfPresent(row, childCommand, "FixedDetailDiscount", "fixedDetailDiscount", "discount");
            SetRowValueIfPresent(row, childCommand, "Qty1", "qty1");
            SetRowValueIfPresent(row, childCommand, "Price1", "price1", "price");
            SetRowValueIfPresent(row, childCommand, "DetailDiscount1", "detailDiscount1");
            SetRowValueIfPresent(row, childCommand, "Qty2", "qty2");
            SetRowValueIfPresent(row, childCommand, "Price2", "price2");
            SetRowValueIfPresent(row, childCommand, "DetailDiscount2", "detailDiscount2");
            SetRowValueIfPresent(row, childCommand, "Qty3", "qty3");
            SetRowValueIfPresent(row, childCommand, "Price3", "price3");
            SetRowValueIfPresent(row, childCommand, "DetailDiscount3", "detailDiscount3");
            SetRowValueIfPresent(row, childCommand, "Qty4", "qty4");
            SetRowValueIfPresent(row, childCommand, "Price4", "price4");
            SetRowValueIfPresent(row, childCommand, "DetailDiscount4", "detailDiscount4");
            SetRowValueIfPresent(row, childCommand, "FOCLevel", "focLevel");
            SetRowValueIfPresent(row, childCommand, "FOCQty", "focQty");
            SetRowValueIfPresent(row, childCommand, "BonusPointQty", "bonusPointQty");
            SetRowValueIfPresent(row, childCommand, "BonusPoint", "bonusPoint");
            SetTableValue(row, "LastUpdate", 0);
            if (isNewRow) SetTableValue(row, "Guid", Guid.NewGuid());
            if (requiresCurrency)
            {
                string currency = ObjectText(childCommand, "currencyCode", "currency");
                // A missing or blank currency is written as "MYR".
                SetTableValue(row, "CurrencyCode", String.IsNullOrWhiteSpace(currency) ? "MYR" : currency);
            }
            if (isNewRow)
            {
                // Only detached rows are added. Matched rows are already in the table and are
                // changed in place.
                table.Rows.Add(row);
            }

            // Ref serves as both the lookup key and the expected column, with the final reference
            // as the expected value.
            writes.Add(new ItemChildWrite(commandKey, tableName, "Ref", reference, "Ref", reference, true, ""));
        }
    }
}
