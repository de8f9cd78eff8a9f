/*
 * Fills sales/purchase document detail objects from dictionary-shaped command lines by reflection,
 * and reads stock items, locations and one stock item's detail through data-access objects found
 * at run time. On create, ApplyInvoicingCreateDetailValues fills one detail per line and falls
 * back to command-level project and department values. On patch, ApplyInvoicingDetailPatch reads
 * the lines with InvoicingLineObjects, then adds, edits or deletes details according to
 * detailMode, filling each one with ApplyInvoicingDetailValues. The item reads build SQL text with
 * quote-doubled values, call a GetDataTable method found on dbSetting, and cap the rows unless a
 * full export is asked for.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

internal sealed partial class TelroNexSdkClient {
	/// <summary>
	/// Returns whether the line named a stock item. Item lines get ItemCode, with optional account,
	/// UOM and Location. Lines without an item need a public writable AccNo on the detail, or the
	/// method throws. Line values go in first, then command fallbacks for ProjNo and DeptNo, then
	/// quantity and money, then native fields, and EndEdit runs last. Example: qty 3 and unitPrice
	/// 2.50 give SubTotal 7.50, but an amount of 8 on the same line sets SubTotal and Amount to 8.
	/// </summary>
	private static bool ApplyInvoicingCreateDetailValues(object document, object detail, IDictionary<string, object> line, IDictionary<string, object> command, string defaultAccountCode, bool forceItemAccount) {
		var itemCode = LineOptional(line, "", "itemCode", "stockItemCode", "ItemCode");
		if (string.IsNullOrWhiteSpace(itemCode)) itemCode = LineOptional(line, "", "itemCode", "stockItemCode");
		var detailHasItem = !string.IsNullOrWhiteSpace(itemCode);
		if (detailHasItem) {
			SetProperty(detail, "ItemCode", itemCode);
			// With forceItemAccount the default account is the fallback when the line has none.
			// Otherwise the fallback is empty, so AccNo on an item line is left as the detail had
			// it.
			var accNo = LineOptional(line, forceItemAccount ? defaultAccountCode : "", "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
			if (string.IsNullOrWhiteSpace(accNo)) accNo = LineOptional(line, forceItemAccount ? defaultAccountCode : "", "accNo", "accountNo", "glAccount", "postingAccountNo");
			if (!string.IsNullOrWhiteSpace(accNo)) SetPropertyIfExists(detail, "AccNo", accNo);
			SetPropertyIfLineValueIfExists(detail, "UOM", line, "uom", "UOM");
			SetPropertyIfLineValueIfExists(detail, "Location", line, "location", "Location");
		} else {
			var accNo = LineOptional(line, defaultAccountCode, "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
			if (string.IsNullOrWhiteSpace(accNo)) accNo = LineOptional(line, defaultAccountCode, "accNo", "accountNo", "glAccount", "postingAccountNo");
			// The check runs before any write, so a document type whose details cannot hold an
			// account line fails with a message that tells the caller to send item fields instead.
			var accNoProperty = detail.GetType().GetProperty("AccNo", BindingFlags.Instance | BindingFlags.Public);
			if (accNoProperty == null || !accNoProperty.CanWrite) {
				throw new InvalidOperationException(document.GetType().Name + " detail does not support account/service lines. Send itemCode, uom, and location for this document type.");
			}
			SetProperty(detail, "AccNo", accNo);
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
		// This runs after the line's own ProjNo and DeptNo are applied, so a line value always
		// wins over the command-level value.
		ApplyInvoicingDetailFallbacks(detail, command);
		SetPropertyIfLineValueIfExists(detail, "BatchNo", line, "batchNo");
		SetPropertyIfLineValueIfExists(detail, "Discount", line, "discount");
		SetPropertyIfLineValueIfExists(detail, "Classification", line, "classification");
		ApplyObjectUdfValuesOrThrow(detail, line, document.GetType().Name + " detail");
		// A line with no quantity key counts as quantity 1, and that value is also used for the
		// SubTotal worked out below.
		var quantity = HasLine(line, "qty", "quantity", "Qty") ? LineDecimal(line, "qty", "quantity", "Qty") : 1m;
		SetPropertyIfExists(detail, "Qty", quantity);
		if (HasLine(line, "unitPrice", "price", "UnitPrice")) {
			var unitPrice = LineDecimal(line, "unitPrice", "price", "UnitPrice");
			SetPropertyIfExists(detail, "UnitPrice", unitPrice);
			SetPropertyIfExists(detail, "SubTotal", quantity * unitPrice);
		}
		// This block comes after the unit-price block, so an explicit amount overrides the
		// SubTotal computed from quantity times price.
		if (HasLine(line, "amount", "subTotal", "subtotal")) {
			var amount = LineDecimal(line, "amount", "subTotal", "subtotal");
			SetPropertyIfExists(detail, "SubTotal", amount);
			SetPropertyIfExists(detail, "Amount", amount);
		}
		ApplyNativeDetailFields(detail, line);
		// EndEdit is called only if the detail type has it, after every field is set, so the
		// detail's own recalculation sees the final values.
		InvokeNoArgIfExists(detail, "EndEdit");
		return detailHasItem;
	}

	/// <summary>
	/// Copies the project and department from the document-level command only into details whose
	/// value is still blank after the line values were applied.
	/// </summary>
	private static void ApplyInvoicingDetailFallbacks(object detail, IDictionary<string, object> command) {
		if (string.IsNullOrWhiteSpace(GetPropertyText(detail, "ProjNo"))) {
			SetInvoicingDetailCommandValueIfExists(detail, "ProjNo", command, "projNo", "projectNo", "project");
		}
		if (string.IsNullOrWhiteSpace(GetPropertyText(detail, "DeptNo"))) {
			SetInvoicingDetailCommandValueIfExists(detail, "DeptNo", command, "deptNo", "departmentNo", "department");
		}
	}

	/// <summary>
	/// Tries each command key in order and stops at the first one that leaves the property
	/// non-blank. Example: a command with projectNo "P1" and no projNo leaves ProjNo blank on the
	/// first try, sets it to P1 on the second, and returns.
	/// </summary>
	private static void SetInvoicingDetailCommandValueIfExists(object detail, string propertyName, IDictionary<string, object> command, params string[] commandNames) {
		foreach (var commandName in commandNames) {
			SetPropertyIfCommandValueIfExists(detail, propertyName, command, commandName);
			if (!string.IsNullOrWhiteSpace(GetPropertyText(detail, propertyName))) {
				return;
			}
		}
	}

	/// <summary>
	/// detailMode defaults to "update" when lines are present and "none" otherwise, and it is
	/// trimmed and lower-cased, so " Replace" acts as "replace". With no lines the method returns
	/// before checking the mode, so even an unknown mode is not rejected then. The count returned
	/// is the number of lines processed. Modes with alias pairs (append/add, update/edit,
	/// delete/remove) behave the same.
	/// </summary>
	private IDictionary<string, object> ApplyInvoicingDetailPatch(object document, IDictionary<string, object> command, InvoicingDocumentSpec spec) {
		var lines = InvoicingLineObjects(command);
		var detailMode = Optional(command, "detailMode", lines == null ? "none" : "update").Trim().ToLowerInvariant();
		if (detailMode == "none" || lines == null || lines.Count == 0) return DetailPatchResult(detailMode, false, 0);
		var changed = 0;
		if (detailMode == "replace") {
			// Existing details are cleared first, so the document ends up holding only the
			// supplied lines.
			InvokeNoArg(document, "ClearDetails");
			foreach (var line in lines) {
				var detail = AddInvoicingDetail(document);
				ApplyInvoicingDetailValues(detail, line, spec);
				changed++;
			}
		} else if (detailMode == "append" || detailMode == "add") {
			foreach (var line in lines) {
				var detail = AddInvoicingDetail(document);
				ApplyInvoicingDetailValues(detail, line, spec);
				changed++;
			}
		} else if (detailMode == "update" || detailMode == "edit") {
			foreach (var line in lines) {
				// The existing detail to change is chosen from the line by EditGenericDetail, and
				// the same line then supplies the new values.
				var detail = EditGenericDetail(document, line, "sales/purchase document detail");
				ApplyInvoicingDetailValues(detail, line, spec);
				changed++;
			}
		} else if (detailMode == "delete" || detailMode == "remove") {
			// Deletes run in the order InDeleteOrder returns, not the order the caller sent, and
			// each line is counted once.
			foreach (var line in InDeleteOrder(lines)) {
				DeleteGenericDetail(document, line, "sales/purchase document detail");
				changed++;
			}
		} else {
			throw new InvalidOperationException("Unsupported sales/purchase detailMode: " + detailMode);
		}
		return DetailPatchResult(detailMode, true, changed);
	}

	/// <summary>
	/// Prefers a public parameterless AddDetail and falls back to NewDetail. It throws
	/// MissingMethodException naming both when the document type has neither.
	/// </summary>
	private object AddInvoicingDetail(object document) {
		var method = document.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null)
			?? document.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
		if (method == null) throw new MissingMethodException(document.GetType().FullName, "AddDetail() or NewDetail()");
		return Invoke(method, document, null);
	}

	/// <summary>
	/// This is the patch-time counterpart of the create filler. It writes only what the line
	/// supplies: there is no default quantity, no SubTotal from quantity times price, no command
	/// fallback and no required AccNo. This lets an edit keep the fields it does not mention.
	/// </summary>
	private static void ApplyInvoicingDetailValues(object detail, IDictionary<string, object> line, InvoicingDocumentSpec spec) {
		var itemCode = LineOptional(line, "", "itemCode", "stockItemCode", "ItemCode");
		if (string.IsNullOrWhiteSpace(itemCode)) itemCode = LineOptional(line, "", "itemCode", "stockItemCode");
		if (!string.IsNullOrWhiteSpace(itemCode)) {
			SetPropertyIfExists(detail, "ItemCode", itemCode);
			SetPropertyIfLineValueIfExists(detail, "UOM", line, "uom", "UOM");
			SetPropertyIfLineValueIfExists(detail, "Location", line, "location", "Location");
		} else {
			// Both branches give an empty string, so an account is written only when the line
			// itself supplies a non-blank one.
			var defaultAccount = spec.IsPurchase ? "" : "";
			var accNo = LineOptional(line, defaultAccount, "accNo", "accountNo", "glAccount", "postingAccountNo", "AccNo");
			if (string.IsNullOrWhiteSpace(accNo)) accNo = LineOptional(line, defaultAccount, "accNo", "accountNo", "glAccount", "postingAccountNo");
			if (!string.IsNullOrWhiteSpace(accNo)) SetPropertyIfExists(detail, "AccNo", accNo);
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
		// Qty and UnitPrice are set only when their keys are present, so an edited detail keeps
		// its stored values otherwise.
		if (HasLine(line, "qty", "quantity", "Qty")) SetPropertyIfExists(detail, "Qty", LineDecimal(line, "qty", "quantity", "Qty"));
		if (HasLine(line, "unitPrice", "price", "UnitPrice")) SetPropertyIfExists(detail, "UnitPrice", LineDecimal(line, "unitPrice", "price", "UnitPrice"));
		if (HasLine(line, "amount", "subTotal", "subtotal")) {
			var amount = LineDecimal(line, "amount", "subTotal", "subtotal");
			SetPropertyIfExists(detail, "SubTotal", amount);
			SetPropertyIfExists(detail, "Amount", amount);
		}
		ApplyNativeDetailFields(detail, line);
		InvokeNoArgIfExists(detail, "EndEdit");
	}

	/// <summary>
	/// Reads the "lines" key and falls back to "items". It returns null when neither is present or
	/// the array is empty. A string is rejected before the IEnumerable test because a string would
	/// otherwise be walked as characters. Every element must be a string-keyed dictionary, or the
	/// whole call throws.
	/// </summary>
	private static List<IDictionary<string, object>> InvoicingLineObjects(IDictionary<string, object> command) {
		object raw;
		if (!command.TryGetValue("lines", out raw) || raw == null) {
			if (!command.TryGetValue("items", out raw) || raw == null) return null;
		}
		if (raw is string) throw new FormatException("Sales/Purchase lines must be an array.");
		var enumerable = raw as System.Collections.IEnumerable;
		if (enumerable == null) throw new FormatException("Sales/Purchase lines must be an array.");
		var result = new List<IDictionary<string, object>>();
		foreach (var item in enumerable) {
			var line = item as IDictionary<string, object>;
			if (line == null) throw new FormatException("Each Sales/Purchase line must be an object.");
			result.Add(line);
		}
		// An empty array gives null, so callers treat "no lines" and "lines: []" the same way.
		return result.Count == 0 ? null : result;
	}

	public IDictionary<string, object> ReadItems(IDictionary<string, object> command) {
		return ReadItems(command, false);
	}

	public IDictionary<string, object> ReadAllItems(IDictionary<string, object> command) {
		return ReadItems(command, true);
	}

	/// <summary>
	/// The bounded read adds TOP n, and the full export drops it. Example: limit 1000 is capped to
	/// 500 and gives "SELECT TOP 500 ItemCode, ...". The row cap sent to TableResult is the limit,
	/// or -1 for a full export.
	/// </summary>
	private IDictionary<string, object> ReadItems(IDictionary<string, object> command, bool fullExport) {
		var method = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool), typeof(object[]) }, null);
		if (method == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
		var limit = ReadItemsLimit(command, 100, 500);
		var where = BuildItemFilter(command);
		var sql = "SELECT " + (fullExport ? "" : "TOP " + limit.ToString(CultureInfo.InvariantCulture) + " ")
			+ "ItemCode, Description, Desc2, ItemGroup, ItemType, StockControl, SalesUOM, PurchaseUOM, ReportUOM, BaseUOM, IsActive, Discontinued, LastModified, LastModifiedUserID FROM Item"
			+ where + " ORDER BY ItemCode";
		var table = Invoke(method, dbSetting, new object[] { sql, false, new object[0] }) as DataTable;
		var result = TableResult("items", table, fullExport ? -1 : limit);
		result["limit"] = fullExport ? "all" : limit.ToString(CultureInfo.InvariantCulture);
		result["fullExport"] = fullExport;
		// The hint is added only to bounded results, to point callers to the filters or to the
		// full-export commands.
		if (!fullExport) {
			result["hint"] = "read-items is bounded for fast AI lookup. Use limit/search filters, or read-items-all/export-items for an explicit full export.";
		}
		return result;
	}

	/// <summary>
	/// Takes the first of limit, take, top or maxRows. A value that is missing, not an integer,
	/// zero or negative becomes the fallback, and then the result is capped at the maximum.
	/// Examples: "abc" gives 100, "750" gives 500, "20" gives 20.
	/// </summary>
	private static int ReadItemsLimit(IDictionary<string, object> command, int fallback, int maximum) {
		var raw = command == null ? "" : FirstCommandText(command, "limit", "take", "top", "maxRows");
		int parsed;
		if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) || parsed <= 0) parsed = fallback;
		return Math.Min(parsed, maximum);
	}

	/// <summary>
	/// Joins every supplied filter with AND. The search text is matched anywhere in ItemCode,
	/// Description or Desc2, and itemCode is a partial match. Group and type must match exactly.
	/// With no filters the result is an empty string, so no WHERE clause is added.
	/// </summary>
	private static string BuildItemFilter(IDictionary<string, object> command) {
		var parts = new List<string>();
		var search = FirstCommandText(command, "search", "q", "keyword", "text");
		var itemCode = FirstCommandText(command, "itemCode", "stockItemCode", "code");
		var group = FirstCommandText(command, "itemGroup", "group");
		var type = FirstCommandText(command, "itemType", "type");
		if (!string.IsNullOrWhiteSpace(search)) {
			var like = SqlLike(search);
			parts.Add("(ItemCode LIKE " + like + " OR Description LIKE " + like + " OR Desc2 LIKE " + like + ")");
		}
		if (!string.IsNullOrWhiteSpace(itemCode)) parts.Add("ItemCode LIKE " + SqlLike(itemCode));
		if (!string.IsNullOrWhiteSpace(group)) parts.Add("ItemGroup = " + SqlString(group));
		if (!string.IsNullOrWhiteSpace(type)) parts.Add("ItemType = " + SqlString(type));
		// IsActive is compared against 'T', 'True' and '1' to match any of these stored forms.
		if (ParseBool(FirstCommandText(command, "activeOnly"), false)) parts.Add("(IsActive = 'T' OR IsActive = 'True' OR IsActive = '1')");
		return parts.Count == 0 ? "" : " WHERE " + string.Join(" AND ", parts.ToArray());
	}

	/// <summary>
	/// Wraps the escaped value in % signs, so the match succeeds when the column contains the text
	/// anywhere.
	/// </summary>
	private static string SqlLike(string value) {
		return "'%" + SqlEscape(value) + "%'";
	}

	private static string SqlString(string value) {
		return "'" + SqlEscape(value) + "'";
	}

	/// <summary>
	/// Doubles each single quote so the value stays inside a SQL string literal, and null becomes
	/// empty. Example: O'Neil becomes O''Neil.
	/// </summary>
	private static string SqlEscape(string value) {
		return (value ?? "").Replace("'", "''");
	}

	/// <summary>
	/// Returns every location ordered by code. Unlike the item reads, it takes no filter and passes
	/// no row cap to TableResult.
	/// </summary>
	public IDictionary<string, object> ReadLocations() {
		var method = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool), typeof(object[]) }, null);
		if (method == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
		return TableResult("locations", Invoke(method, dbSetting, new object[] { "SELECT Location, Description, IsActive FROM Location ORDER BY Location", false, new object[0] }) as DataTable);
	}

	/// <summary>
	/// A code is required from itemCode, stockItemCode or code. The item is loaded in View mode,
	/// and a missing item throws. The type and load call are passed as a text label into
	/// EntityDetailResult together with the row cap.
	/// </summary>
	public IDictionary<string, object> GetStockItemDetail(IDictionary<string, object> command) {
		var type = "TelroNex.Stock.Item.ItemDataAccess";
		var dataAccess = CreateDataAccess(type);
		var code = RequiredAny(command, "itemCode", "stockItemCode", "code");
		var item = LoadItemEntity(dataAccess, code, "View");
		if (item == null) throw new InvalidOperationException("stock item was not found: " + code);
		bool fullDetailBlocked;
		var maxTableRows = StockItemDetailMaxTableRows(command, out fullDetailBlocked);
		var result = EntityDetailResult("stockItemDetail", item, "itemCode", code, type + ".LoadItem(View)", maxTableRows);
		if (fullDetailBlocked) {
			result["fullDetailBlocked"] = true;
			result["hint"] = "maxTableRows: 0 is guarded for stock item detail because item child tables can be large. Use maxTableRows 20-100 for normal lookup, or send confirmFullDetail: true with maxTableRows: 0 for an explicit full export.";
		}
		return result;
	}

	/// <summary>
	/// Delegates to DetailMaxTableRows unless a row key is given explicitly with a value of zero or
	/// less. Such a request goes through only with a confirm flag. Otherwise it is flagged as
	/// blocked and capped at 100. Example: maxTableRows 0 alone gives 100 and fullDetailBlocked
	/// true, while maxTableRows 0 with confirmFullDetail true is passed on unchanged.
	/// </summary>
	private static int StockItemDetailMaxTableRows(IDictionary<string, object> command, out bool fullDetailBlocked) {
		fullDetailBlocked = false;
		var explicitTableRows = Has(command, "maxTableRows") || Has(command, "tableRows") || Has(command, "maxRows");
		if (!explicitTableRows || OptionalInt(command, new[] { "maxTableRows", "tableRows", "maxRows" }, 100) > 0) return DetailMaxTableRows(command);
		var confirmed = ParseBool(FirstCommandText(command, "confirmFullDetail", "allowFullTableRows", "allowFullDetail"), false);
		if (!confirmed) {
			fullDetailBlocked = true;
			return 100;
		}
		return DetailMaxTableRows(command);
	}
}
