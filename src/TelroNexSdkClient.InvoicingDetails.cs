/*
 * Copies loosely keyed line dictionaries from a command onto sales/purchase document detail
 * objects through reflection, and reads item, location and stock item data. New documents use
 * ApplyInvoicingCreateDetailValues per line, with the command's project and department numbers
 * filling blanks the line left. Existing documents go through ApplyInvoicingDetailPatch, which
 * gets the lines from InvoicingLineObjects and then appends, replaces, edits or deletes details,
 * writing values with ApplyInvoicingDetailValues. ReadItems and ReadLocations run SQL through
 * dbSetting's GetDataTable. GetStockItemDetail loads one item entity and holds back unbounded
 * child-table output unless the caller confirms it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Fills one newly added detail and returns true when the line carries an item code. Item lines
    /// set ItemCode and set AccNo only when the line gives an account or forceItemAccount supplies
    /// the default. Lines without an item become account lines and always get AccNo, falling back
    /// to defaultAccountCode.
    /// </summary>
    private static bool ApplyInvoicingCreateDetailValues(object document, object detail, IDictionary<string, object> line, IDictionary<string, object> command, string defaultAccountCode, bool forceItemAccount)
    {
        string itemCode = LineOptional(line, "", "itemCode", "stockItemCode", "ItemCode");
        if (string.IsNullOrWhiteSpace(itemCode)) itemCode = LineOptional(line, "", "itemCode", "stockItemCode");
        bool hasItemLine = !string.IsNullOrWhiteSpace(itemCode);
        if (hasItemLine)
        {
            SetProperty(detail, "ItemCode", itemCode);
            // With forceItemAccount false the fallback is empty, so an item line without an
            // account key leaves AccNo as the detail already has it.
            string accountCode = LineOptional(line, forceItemAccount ? defaultAccountCode : "", "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
            if (string.IsNullOrWhiteSpace(accountCode)) accountCode = LineOptional(line, forceItemAccount ? defaultAccountCode : "", "accNo", "accountNo", "glAccount", "postingAccountNo");
            if (!string.IsNullOrWhiteSpace(accountCode)) SetPropertyIfExists(detail, "AccNo", accountCode);
            SetPropertyIfLineValueIfExists(detail, "UOM", line, "uom", "UOM");
            SetPropertyIfLineValueIfExists(detail, "Location", line, "location", "Location");
        }
        else
        {
            string accountCode = LineOptional(line, defaultAccountCode, "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
            if (string.IsNullOrWhiteSpace(accountCode)) accountCode = LineOptional(line, defaultAccountCode, "accNo", "accountNo", "glAccount", "postingAccountNo");
            PropertyInfo accountProperty = detail.GetType().GetProperty("AccNo", BindingFlags.Public | BindingFlags.Instance);
            // Checked before writing so that document types whose details have no writable AccNo
            // fail with a message asking for item fields instead.
            if (accountProperty == null || !accountProperty.CanWrite) throw new InvalidOperationException(document.GetType().Name + " detail does not support account/service lines. Send itemCode, uom, and location for this document type.");
            SetProperty(detail, "AccNo", accountCode);
        }
        SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription");
        SetPropertyIfLineValueIfExists(detail, "Desc2", line, "description2", "lineDescription2", "desc2");
        SetPropertyIfLineValueIfExists(detail, "FurtherDescription", line, "furtherDescription");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode", "taxType");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode", "taxType", "TaxCode");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo", "department");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo", "department", "DeptNo");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo", "project");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo", "project", "ProjNo");
        // Runs after the line's own ProjNo and DeptNo, so a line value wins and the command-level
        // value only fills a blank.
        ApplyInvoicingDetailFallbacks(detail, command);
        SetPropertyIfLineValueIfExists(detail, "BatchNo", line, "batchNo");
        SetPropertyIfLineValueIfExists(detail, "Discount", line, "discount");
        SetPropertyIfLineValueIfExists(detail, "Classification", line, "classification");
        ApplyObjectUdfValuesOrThrow(detail, line, document.GetType().Name + " detail");
        // A missing quantity means 1, so a line with unitPrice 12.5 and no qty gets Qty 1 and
        // SubTotal 12.5.
        decimal qty = HasLine(line, "qty", "quantity", "Qty") ? LineDecimal(line, "qty", "quantity", "Qty") : 1m;
        SetPropertyIfExists(detail, "Qty", qty);
        if (HasLine(line, "unitPrice", "price", "UnitPrice"))
        {
            decimal unitPrice = LineDecimal(line, "unitPrice", "price", "UnitPrice");
            SetPropertyIfExists(detail, "UnitPrice", unitPrice);
            // SubTotal is derived here, e.g. qty 3 × unitPrice 2.50 = 7.50; an explicit amount
            // below overwrites it.
            SetPropertyIfExists(detail, "SubTotal", qty * unitPrice);
        }
        // Applied after the price step, so a sent amount wins over qty × unitPrice and also sets
        // Amount.
        if (HasLine(line, "amount", "subTotal", "subtotal"))
        {
            decimal amount = LineDecimal(line, "amount", "subTotal", "subtotal");
            SetPropertyIfExists(detail, "SubTotal", amount);
            SetPropertyIfExists(detail, "Amount", amount);
        }
        // Native fields and EndEdit come last, after every mapped value is on the detail.
        ApplyNativeDetailFields(detail, line);
        InvokeNoArgIfExists(detail, "EndEdit");
        return hasItemLine;
    }

    /// <summary>
    /// Fills ProjNo and DeptNo from the command only when the detail still has them blank.
    /// </summary>
    private static void ApplyInvoicingDetailFallbacks(object detail, IDictionary<string, object> command)
    {
        if (string.IsNullOrWhiteSpace(GetPropertyText(detail, "ProjNo"))) SetInvoicingDetailCommandValueIfExists(detail, "ProjNo", command, "projNo", "projectNo", "project");
        if (string.IsNullOrWhiteSpace(GetPropertyText(detail, "DeptNo"))) SetInvoicingDetailCommandValueIfExists(detail, "DeptNo", command, "deptNo", "departmentNo", "department");
    }

    /// <summary>
    /// Tries the command keys in order and stops at the first that leaves the property non-blank;
    /// with only "department": "D1" in the command, the first two keys change nothing and the third
    /// sets D1.
    /// </summary>
    private static void SetInvoicingDetailCommandValueIfExists(object detail, string propertyName, IDictionary<string, object> command, params string[] commandNames)
    {
        foreach (string name in commandNames)
        {
            SetPropertyIfCommandValueIfExists(detail, propertyName, command, name);
            if (!string.IsNullOrWhiteSpace(GetPropertyText(detail, propertyName))) return;
        }
    }

    /// <summary>
    /// Applies command lines to an existing document's details and returns a result with the mode,
    /// whether anything ran and how many lines were handled.
    /// </summary>
    private IDictionary<string, object> ApplyInvoicingDetailPatch(object document, IDictionary<string, object> command, InvoicingDocumentSpec spec)
    {
        List<IDictionary<string, object>> lines = InvoicingLineObjects(command);
        // Without detailMode the mode is "update" when lines exist and "none" otherwise; trimming
        // and lowercasing let " Replace " match.
        string mode = Optional(command, "detailMode", lines == null ? "none" : "update").Trim().ToLowerInvariant();
        // Returns before the mode is checked, so with no lines even an unrecognised mode gives a
        // not-applied result instead of an exception.
        if (mode == "none" || lines == null || lines.Count == 0) return DetailPatchResult(mode, false, 0);
        int applied = 0;
        if (mode == "replace")
        {
            // Clearing first makes the document end with exactly the sent lines.
            InvokeNoArg(document, "ClearDetails");
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = AddInvoicingDetail(document);
                ApplyInvoicingDetailValues(detail, line, spec);
                applied += 1;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = AddInvoicingDetail(document);
                ApplyInvoicingDetailValues(detail, line, spec);
                applied += 1;
            }
        }
        else if (mode == "update" || mode == "edit")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                // Each line is passed to EditGenericDetail, and the detail it returns receives
                // that line's values.
                object detail = EditGenericDetail(document, line, "sales/purchase document detail");
                ApplyInvoicingDetailValues(detail, line, spec);
                applied += 1;
            }
        }
        else if (mode == "delete" || mode == "remove")
        {
            // Lines are deleted in InDeleteOrder order, not the sent order, and no values are
            // written.
            foreach (IDictionary<string, object> line in InDeleteOrder(lines))
            {
                DeleteGenericDetail(document, line, "sales/purchase document detail");
                applied += 1;
            }
        }
        else throw new InvalidOperationException("Unsupported sales/purchase detailMode: " + mode);
        // applied counts lines processed, one per line in every mode.
        return DetailPatchResult(mode, true, applied);
    }

    /// <summary>
    /// Prefers a public parameterless AddDetail and falls back to NewDetail; throws
    /// MissingMethodException when the document type has neither.
    /// </summary>
    private object AddInvoicingDetail(object document)
    {
        MethodInfo method = document.GetType().GetMethod("AddDetail", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null) ??
                            document.GetType().GetMethod("NewDetail", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(document.GetType().FullName, "AddDetail() or NewDetail()");
        return Invoke(method, document, null);
    }

    /// <summary>
    /// Patch counterpart of ApplyInvoicingCreateDetailValues: only keys the line contains are
    /// written, so an edit keeps the detail's other fields. Qty gets no default of 1, UnitPrice
    /// does not recompute SubTotal, command fallbacks are not applied, and a line without item or
    /// account writes no AccNo instead of throwing.
    /// </summary>
    private static void ApplyInvoicingDetailValues(object detail, IDictionary<string, object> line, InvoicingDocumentSpec spec)
    {
        string itemCode = LineOptional(line, "", "itemCode", "stockItemCode", "ItemCode");
        if (string.IsNullOrWhiteSpace(itemCode)) itemCode = LineOptional(line, "", "itemCode", "stockItemCode");
        if (!string.IsNullOrWhiteSpace(itemCode))
        {
            SetPropertyIfExists(detail, "ItemCode", itemCode);
            SetPropertyIfLineValueIfExists(detail, "UOM", line, "uom", "UOM");
            SetPropertyIfLineValueIfExists(detail, "Location", line, "location", "Location");
        }
        else
        {
            string accountDefault = spec.IsPurchase ? "" : "";
            string accountCode = LineOptional(line, accountDefault, "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
            if (string.IsNullOrWhiteSpace(accountCode)) accountCode = LineOptional(line, accountDefault, "accNo", "accountNo", "glAccount", "postingAccountNo");
            if (!string.IsNullOrWhiteSpace(accountCode)) SetPropertyIfExists(detail, "AccNo", accountCode);
        }
        SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription");
        SetPropertyIfLineValueIfExists(detail, "Desc2", line, "description2", "lineDescription2", "desc2");
        SetPropertyIfLineValueIfExists(detail, "FurtherDescription", line, "furtherDescription");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode", "taxType");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode", "taxType", "TaxCode");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo", "department");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo", "department", "DeptNo");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo", "project");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo", "project", "ProjNo");
        SetPropertyIfLineValueIfExists(detail, "BatchNo", line, "batchNo");
        SetPropertyIfLineValueIfExists(detail, "Discount", line, "discount");
        SetPropertyIfLineValueIfExists(detail, "Classification", line, "classification");
        ApplyObjectUdfValuesOrThrow(detail, line, "Sales/purchase document detail");
        if (HasLine(line, "qty", "quantity", "Qty")) SetPropertyIfExists(detail, "Qty", LineDecimal(line, "qty", "quantity", "Qty"));
        if (HasLine(line, "unitPrice", "price", "UnitPrice")) SetPropertyIfExists(detail, "UnitPrice", LineDecimal(line, "unitPrice", "price", "UnitPrice"));
        if (HasLine(line, "amount", "subTotal", "subtotal"))
        {
            decimal amount = LineDecimal(line, "amount", "subTotal", "subtotal");
            SetPropertyIfExists(detail, "SubTotal", amount);
            SetPropertyIfExists(detail, "Amount", amount);
        }
        ApplyNativeDetailFields(detail, line);
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Takes "lines", or "items" when "lines" is absent or null, and returns null when neither
    /// holds anything or the array is empty.
    /// </summary>
    private static List<IDictionary<string, object>> InvoicingLineObjects(IDictionary<string, object> command)
    {
        object raw;
        if (!command.TryGetValue("lines", out raw) || raw == null)
        {
            if (!command.TryGetValue("items", out raw) || raw == null) return null;
        }
        // A string is itself enumerable, so it is rejected explicitly before the IEnumerable
        // check.
        if (raw is string) throw new FormatException("Sales/Purchase lines must be an array.");
        IEnumerable enumerable = raw as IEnumerable;
        if (enumerable == null) throw new FormatException("Sales/Purchase lines must be an array.");
        List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
        foreach (object value in enumerable)
        {
            IDictionary<string, object> dict = value as IDictionary<string, object>;
            if (dict == null) throw new FormatException("Each Sales/Purchase line must be an object.");
            result.Add(dict);
        }
        // An empty array becomes null, which ApplyInvoicingDetailPatch treats the same as no
        // lines.
        return result.Count == 0 ? null : result;
    }

    public IDictionary<string, object> ReadItems(IDictionary<string, object> command)
    {
        return ReadItems(command, false);
    }

    public IDictionary<string, object> ReadAllItems(IDictionary<string, object> command)
    {
        return ReadItems(command, true);
    }

    /// <summary>
    /// fullExport drops the TOP clause and reports limit "all"; otherwise the row count comes from
    /// ReadItemsLimit.
    /// </summary>
    private IDictionary<string, object> ReadItems(IDictionary<string, object> command, bool fullExport)
    {
        MethodInfo getData = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (getData == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        // Defaults to 100 rows and never exceeds 500.
        int limit = ReadItemsLimit(command, 100, 500);
        string filter = BuildItemFilter(command);
        // ORDER BY ItemCode keeps the TOP cut stable, so the same filter returns the same first
        // rows.
        string sql = "SELECT " + (fullExport ? "" : "TOP " + limit.ToString(CultureInfo.InvariantCulture) + " ") + "ItemCode, Description, Desc2, ItemGroup, ItemType, StockControl, SalesUOM, PurchaseUOM, ReportUOM, BaseUOM, IsActive, Discontinued, LastModified, LastModifiedUserID FROM Item" + filter + " ORDER BY ItemCode";
        DataTable table = Invoke(getData, dbSetting, new object[] { sql, false, new object[0] }) as DataTable;
        IDictionary<string, object> result = TableResult("items", table, fullExport ? -1 : limit);
        result["limit"] = fullExport ? (object)"all" : (object)limit.ToString(CultureInfo.InvariantCulture);
        result["fullExport"] = fullExport;
        if (!fullExport) result["hint"] = "read-items is bounded for fast AI lookup. Use limit/search filters, or read-items-all/export-items for an explicit full export.";
        return result;
    }

    /// <summary>
    /// Reads the first of limit, take, top or maxRows: "50" gives 50, "0", "-5" or "abc" give 100,
    /// "900" gives 500, and a null command gives 100.
    /// </summary>
    private static int ReadItemsLimit(IDictionary<string, object> command, int fallback, int maximum)
    {
        string raw = command == null ? "" : FirstCommandText(command, "limit", "take", "top", "maxRows");
        int value;
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value <= 0) value = fallback;
        return Math.Min(value, maximum);
    }

    /// <summary>
    /// Builds an optional WHERE clause joined with AND; search and itemCode match substrings, group
    /// and type match exactly. For search "bolt" the clause is (ItemCode LIKE '%bolt%' OR
    /// Description LIKE '%bolt%' OR Desc2 LIKE '%bolt%').
    /// </summary>
    private static string BuildItemFilter(IDictionary<string, object> command)
    {
        List<string> clauses = new List<string>();
        string search = FirstCommandText(command, "search", "q", "keyword", "text");
        string itemCode = FirstCommandText(command, "itemCode", "stockItemCode", "code");
        string itemGroup = FirstCommandText(command, "itemGroup", "group");
        string itemType = FirstCommandText(command, "itemType");
        if (!string.IsNullOrWhiteSpace(search))
        {
            string like = SqlLike(search);
            clauses.Add("(ItemCode LIKE " + like + " OR Description LIKE " + like + " OR Desc2 LIKE " + like + ")");
        }
        if (!string.IsNullOrWhiteSpace(itemCode)) clauses.Add("ItemCode LIKE " + SqlLike(itemCode));
        if (!string.IsNullOrWhiteSpace(itemGroup)) clauses.Add("ItemGroup = " + SqlString(itemGroup));
        if (!string.IsNullOrWhiteSpace(itemType)) clauses.Add("ItemType = " + SqlString(itemType));
        // IsActive is matched against several true encodings ('T', 'True', '1').
        if (ParseBool(FirstCommandText(command, "activeOnly"), false)) clauses.Add("(IsActive = 'T' OR IsActive = 'True' OR IsActive = '1')");
        return clauses.Count == 0 ? "" : " WHERE " + string.Join(" AND ", clauses.ToArray());
    }

    /// <summary>
    /// Only quotes are escaped, so % and _ typed by the caller still act as LIKE wildcards inside
    /// the pattern.
    /// </summary>
    private static string SqlLike(string value)
    {
        return "'%" + SqlEscape(value) + "%'";
    }

    private static string SqlString(string value)
    {
        return "'" + SqlEscape(value) + "'";
    }

    /// <summary>
    /// Doubles single quotes so the value stays one SQL literal, e.g. O'Brien becomes O''Brien;
    /// null becomes an empty string.
    /// </summary>
    private static string SqlEscape(string value)
    {
        return (value ?? "").Replace("'", "''");
    }

    /// <summary>
    /// Returns every location with no row limit, ordered by location code.
    /// </summary>
    public IDictionary<string, object> ReadLocations()
    {
        MethodInfo getData = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (getData == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        DataTable t = Invoke(getData, dbSetting, new object[] { "SELECT Location, Description, IsActive FROM Location ORDER BY Location", false, new object[0] }) as DataTable;
        return TableResult("locations", t);
    }

    /// <summary>
    /// Needs one of itemCode, stockItemCode or code, loads the item in View mode and throws when no
    /// entity comes back.
    /// </summary>
    public IDictionary<string, object> GetStockItemDetail(IDictionary<string, object> command)
    {
        object dataAccess = CreateDataAccess("TelroNex.Stock.Item.ItemDataAccess");
        string code = RequiredAny(command, "itemCode", "stockItemCode", "code");
        object item = LoadItemEntity(dataAccess, code, "View");
        if (item == null) throw new InvalidOperationException("stock item was not found: " + code);
        bool fullDetailBlocked;
        IDictionary<string, object> result = EntityDetailResult("stockItemDetail", item, "itemCode", code, "TelroNex.Stock.Item.ItemDataAccess.LoadItem(View)", StockItemDetailMaxTableRows(command, out fullDetailBlocked));
        // When the unbounded request was held back, the result is flagged and tells the caller how
        // to confirm a full export.
        if (fullDetailBlocked)
        {
            result["fullDetailBlocked"] = true;
            result["hint"] = "maxTableRows: 0 is guarded for stock item detail because item child tables can be large. Use maxTableRows 20-100 for normal lookup, or send confirmFullDetail: true with maxTableRows: 0 for an explicit full export.";
        }
        return result;
    }

    /// <summary>
    /// Holds back a request for unbounded child-table rows: when a row key is present with a value
    /// of 0 or less and no confirm flag is true, it returns 100 and sets fullDetailBlocked. For
    /// example maxTableRows 0 alone gives 100, while maxTableRows 0 with confirmFullDetail true is
    /// left to DetailMaxTableRows.
    /// </summary>
    private static int StockItemDetailMaxTableRows(IDictionary<string, object> command, out bool fullDetailBlocked)
    {
        fullDetailBlocked = false;
        if ((Has(command, "maxTableRows") || Has(command, "tableRows") || Has(command, "maxRows")) && OptionalInt(command, new string[] { "maxTableRows", "tableRows", "maxRows" }, 100) <= 0 && !ParseBool(FirstCommandText(command, "confirmFullDetail", "allowFullTableRows", "allowFullDetail"), false))
        {
            fullDetailBlocked = true;
            return 100;
        }
        return DetailMaxTableRows(command);
    }
}
