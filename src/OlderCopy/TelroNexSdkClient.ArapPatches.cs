/*
 * Reads and patches AR/AP documents by reflection on SDK data-access and entity objects, driven by
 * loosely keyed command dictionaries in which each field accepts several alias keys. The patch
 * methods resolve a mode (replace, append, update, delete), apply per-line values to detail rows
 * and report a small result dictionary. The read methods load an entity or run a query, then
 * flatten header fields, line items and table row counts into a result dictionary. Building an AP
 * invoice runs in a fixed order: header, creditor defaults, details, validation, a duplicate check
 * on the supplier invoice number, UpdateInvoice and EndEdit, then an optional save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Copies one request line onto a detail row. Each target property is tried with its own list
    /// of alias keys through SetPropertyIfLineValueIfExists. The account comes from the first of
    /// four account aliases, else defaultAccountCode, and a blank result leaves AccNo as it was.
    /// </summary>
    private static void ApplyArapDetailValues(object detail, IDictionary<string, object> line, string defaultAccountCode, bool requiresClassification)
    {
        string account = OptionalAny(line, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, defaultAccountCode);
        if (!string.IsNullOrWhiteSpace(account)) SetPropertyIfExists(detail, "AccNo", account);
        SetPropertyIfLineValueIfExists(detail, "Description", line, new[] { "description", "lineDescription" });
        SetPropertyIfLineValueIfExists(detail, "Desc2", line, new[] { "description2", "lineDescription2", "desc2" });
        SetPropertyIfLineValueIfExists(detail, "FurtherDescription", line, new[] { "furtherDescription" });
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, new[] { "taxCode", "taxType" });
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, new[] { "deptNo", "departmentNo", "department" });
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, new[] { "projNo", "projectNo", "project" });
        SetPropertyIfLineValueIfExists(detail, "Classification", line, new[] { "classification" });
        SetPropertyIfLineValueIfExists(detail, "TaxAmt", line, new[] { "taxAmount", "taxAmt" });
        // Amount is written only when an amount alias is present, so a line without one keeps the
        // row's existing Amount and TaxableAmt. The same parsed value goes to both, so the taxable
        // base equals the line amount.
        if (HasLine(line, new[] { "amount", "netAmount", "subtotal", "subTotal" }))
        {
            decimal amount = ParseDecimal(LineOptional(line, "0", new[] { "amount", "netAmount", "subtotal", "subTotal" }));
            SetPropertyIfExists(detail, "Amount", amount);
            SetPropertyIfExists(detail, "TaxableAmt", amount);
        }
        // This runs after the aliased fields, so it only acts when classification is required and
        // still blank. Example: requiresClassification true and a line with no "classification"
        // key gives "A".
        if (requiresClassification && string.IsNullOrWhiteSpace(GetPropertyText(detail, "Classification")))
            SetPropertyIfExists(detail, "Classification", OptionalAny(line, new[] { "classification" }, "A"));
        // Native fields are applied after every aliased field and before EndEdit, so EndEdit
        // commits the combined edits last.
        ApplyNativeDetailFields(detail, line);
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Applies a payment-detail patch to an AR/AP document. Lines come from the first non-null of
    /// paymentLines, payments or details, and the result reports the resolved mode, whether
    /// anything was requested, and how many lines were processed.
    /// </summary>
    private IDictionary<string, object> ApplyArapPaymentDetailPatch(object document, IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = ArapObjectArray(command, new[] { "paymentLines", "payments", "details" });
        bool explicitMode = Has(command, "detailMode");
        // The default mode depends on whether lines were found: "replace" with lines, "none"
        // without. Input is trimmed and lower-cased, so " Append " becomes "append".
        string mode = Optional(command, "detailMode", lines == null ? "none" : "replace").Trim().ToLowerInvariant();
        if (mode == "none" || lines == null || lines.Count == 0)
        {
            // With no payment array, payment fields on the command itself become one payment line
            // in replace mode, unless detailMode was given; an explicit mode is kept and an
            // explicit "none" applies nothing. For example, without detailMode,
            // {paymentMethod, paymentAmount: 100} clears the details and adds a single line.
            if (!(explicitMode && mode == "none") && (Has(command, "paymentMethod") || Has(command, "paymentAmount") || Has(command, "paymentAmt") || Has(command, "amount")))
            {
                // The whole command, non-payment keys included, is copied into one
                // case-insensitive line dictionary. If the command holds two keys differing only
                // by case, this copy constructor throws.
                lines = new List<IDictionary<string, object>> { new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase) };
                if (!explicitMode) mode = "replace";
            }
            else
            {
                // The resolved mode is reported as is, so an explicit mode such as "update" with
                // nothing to apply returns that mode with requested false and count 0.
                return DetailPatchResult(mode, false, 0);
            }
        }

        int applied = 0;
        if (mode == "replace")
        {
            // Clearing first makes the given payment lines the complete new set of details. Lines
            // cannot be empty here, so replace never leaves the document with zero payment rows
            // through this path.
            InvokeNoArg(document, "ClearDetails");
            foreach (IDictionary<string, object> payment in lines)
            {
                object detail = AddArapGenericDetail(document);
                ApplyArapPaymentDetailValues(detail, payment);
                applied++;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (IDictionary<string, object> payment in lines)
            {
                object detail = AddArapGenericDetail(document);
                ApplyArapPaymentDetailValues(detail, payment);
                applied++;
            }
        }
        else if (mode == "update" || mode == "edit")
        {
            foreach (IDictionary<string, object> payment in lines)
            {
                // EditGenericDetail picks the existing detail that this payment line refers to;
                // the label is passed for its messages.
                object detail = EditGenericDetail(document, payment, "AR/AP payment detail");
                ApplyArapPaymentDetailValues(detail, payment);
                applied++;
            }
        }
        else if (mode == "delete" || mode == "remove")
        {
            // Deletions run in the order InDeleteOrder returns, not the request order.
            foreach (IDictionary<string, object> payment in InDeleteOrder(lines))
            {
                DeleteGenericDetail(document, payment, "AR/AP payment detail");
                applied++;
            }
        }
        else
        {
            // An unknown mode is rejected before any detail has been cleared, added, edited or
            // deleted.
            throw new InvalidOperationException("Unsupported AR/AP payment detailMode: " + mode);
        }
        return DetailPatchResult(mode, true, applied);
    }

    private void ApplyArapPaymentDetailValues(object detail, IDictionary<string, object> payment)
    {
        // When the line gives no method, the detail keeps its current method, or takes the first
        // payment method if it has none.
        string currentMethod = GetPropertyText(detail, "PaymentMethod");
        // The fallback is chosen before the line is read. Example: a row whose method is blank,
        // given a line with no method key, takes GetFirstPaymentMethod(); a row that already has a
        // method keeps it.
        SetPropertyIfExists(detail, "PaymentMethod", LineOptional(payment, string.IsNullOrWhiteSpace(currentMethod) ? GetFirstPaymentMethod() : currentMethod, new[] { "paymentMethod", "method", "code" }));
        SetPropertyIfLineValueIfExists(detail, "PaymentBy", payment, new[] { "paymentBy" });
        SetPropertyIfLineValueIfExists(detail, "ChequeNo", payment, new[] { "chequeNo", "chequeNumber" });
        SetPropertyIfLineValueIfExists(detail, "BankCharge", payment, new[] { "bankCharge" });
        // PaymentAmt is only written when an amount alias exists. When the line is the copied
        // command, a command-level "amount" key therefore also sets the payment amount.
        if (HasLine(payment, new[] { "paymentAmount", "paymentAmt", "amount" }))
            SetPropertyIfExists(detail, "PaymentAmt", LineDecimal(payment, new[] { "paymentAmount", "paymentAmt", "amount" }));
        ApplyNativeDetailFields(detail, payment);
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Applies knock-offs to an AR/AP document, with arapSideIsAR passed through to ApplyKnockOffs.
    /// Nothing happens unless the command has knockOffs, knockOffDocNo or knockOffDocKey.
    /// </summary>
    private IDictionary<string, object> ApplyArapKnockOffPatch(object document, IDictionary<string, object> command, bool? arapSideIsAR)
    {
        if (!Has(command, "knockOffs") && !Has(command, "knockOffDocNo") && !Has(command, "knockOffDocKey"))
        {
            return DetailPatchResult("none", false, 0);
        }

        // Mode falls back from knockOffMode to detailMode to "replace". Example: detailMode
        // "append" with no knockOffMode gives "append".
        string mode = Optional(command, "knockOffMode", Optional(command, "detailMode", "replace")).Trim().ToLowerInvariant();
        if (mode == "replace")
        {
            // The candidate clear-method names are all handed to InvokeAnyNoArg.
            InvokeAnyNoArg(document, new[] { "ClearKnockOffs", "ClearKnockOff", "ClearKnockOffDetails", "ClearKnockOffDetail" });
        }
        else if (mode != "append" && mode != "add" && mode != "update" && mode != "edit")
        {
            throw new InvalidOperationException("Unsupported AR/AP knockOffMode: " + mode);
        }

        List<object> applied = ApplyKnockOffs(document, command, arapSideIsAR);
        // "changed" is computed by CountAppliedKnockOffs from the returned items, and "items"
        // holds those items as an array.
        return new Dictionary<string, object>
        {
            { "mode", mode },
            { "requested", true },
            { "changed", CountAppliedKnockOffs(applied) },
            { "items", applied.ToArray() }
        };
    }

    /// <summary>
    /// Returns the object array under the first key whose value is non-null. Error messages always
    /// name keys[0], whichever alias was used.
    /// </summary>
    private static List<IDictionary<string, object>> ArapObjectArray(IDictionary<string, object> command, params string[] keys)
    {
        object value = null;
        foreach (string key in keys)
        {
            if (command.TryGetValue(key, out value) && value != null) break;
            value = null;
        }
        if (value == null) return null;
        // A string is rejected explicitly because it is itself IEnumerable and would otherwise be
        // walked character by character.
        if (value is string) throw new FormatException(keys[0] + " must be an array.");
        IEnumerable enumerable = value as IEnumerable;
        if (enumerable == null) throw new FormatException(keys[0] + " must be an array.");
        List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
        foreach (object item in enumerable)
        {
            IDictionary<string, object> line = item as IDictionary<string, object>;
            // Any non-object item fails the whole array; no partial list is returned.
            if (line == null) throw new FormatException("Each " + keys[0] + " item must be an object.");
            result.Add(line);
        }
        // An empty array returns null, so callers treat [] the same as a missing key.
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// True when the command carries any key that would change detail lines. A bare "amount" or
    /// account key counts as a detail edit, not a header field.
    /// </summary>
    private static bool HasArapDetailEditRequest(IDictionary<string, object> command)
    {
        return Has(command, "lines") || Has(command, "items") || Has(command, "detailMode")
            || Has(command, "knockOffs") || Has(command, "accountNo") || Has(command, "accNo")
            || Has(command, "glAccount") || Has(command, "postingAccountNo") || Has(command, "amount");
    }

    private static bool HasArapPaymentDetailEditRequest(IDictionary<string, object> command)
    {
        // The payment variant also counts the payment-only keys, so a command with just chequeNo
        // is still a detail edit.
        return HasArapDetailEditRequest(command) || Has(command, "paymentMethod") || Has(command, "paymentBy") || Has(command, "chequeNo") || Has(command, "bankCharge");
    }

    /// <summary>
    /// The blocked case is reported as a result with ok false rather than thrown, so callers can
    /// return it as a normal response.
    /// </summary>
    private static IDictionary<string, object> ArapHeaderUpdateBlocked(string name)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "editBlocked", true },
            { "name", name },
            { "message", "Line/detail update is not enabled for this TelroNex document yet. Send only header/simple fields, or cancel and recreate the document." },
            { "suggestedAction", "header-only update or cancel-and-recreate" }
        };
    }

    /// <summary>
    /// Builds the response after a header-only update. Both debtorCode and creditorCode are read
    /// whichever side the entity belongs to, and detailCount is 0 when no detail table is found.
    /// </summary>
    private static IDictionary<string, object> ArapHeaderUpdateResult(string name, object entity, string source)
    {
        DataTable details = FindDetailTable(entity);
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "saved", true },
            { "docNo", GetPropertyText(entity, "DocNo") },
            { "docKey", GetPropertyText(entity, "DocKey") },
            { "supplierInvoiceNo", GetPropertyText(entity, "SupplierInvoiceNo") },
            { "refNo2", GetPropertyText(entity, "RefNo2") },
            { "docDate", GetPropertyText(entity, "DocDate") },
            { "debtorCode", GetPropertyText(entity, "DebtorCode") },
            { "creditorCode", GetPropertyText(entity, "CreditorCode") },
            { "taxEntityID", GetPropertyText(entity, "TaxEntityID") },
            { "description", GetPropertyText(entity, "Description") },
            { "ref", GetPropertyText(entity, "Ref") },
            { "detailCount", details == null ? 0 : details.Rows.Count },
            { "updatedFields", "header/simple" },
            { "source", source }
        };
        AddLineItems(result, details);
        return result;
    }

    /// <summary>
    /// Reads outstanding amounts for a single debtor or creditor through the data-access type
    /// chosen by isAR. GetOutstanding is resolved by its string[] signature and called with a
    /// one-element array holding the required code.
    /// </summary>
    private IDictionary<string, object> ReadOutstanding(IDictionary<string, object> command, bool isAR)
    {
        object access = CreateDbDataAccess(isAR ? "TelroNex.ARAP.Debtor.DebtorOutstandingDA" : "TelroNex.ARAP.Creditor.CreditorOutstandingDA");
        MethodInfo method = access.GetType().GetMethod("GetOutstanding", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string[]) }, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, "GetOutstanding(string[])");
        string code = Required(command, isAR ? "debtorCode" : "creditorCode");
        DataTable table = Invoke(method, access, new object[] { new[] { code } }) as DataTable;
        IDictionary<string, object> result = TableResult(isAR ? "arOutstanding" : "apOutstanding", table);
        // The code is echoed under the side-specific key so the caller can see which party was
        // queried.
        result[isAR ? "debtorCode" : "creditorCode"] = code;
        return result;
    }

    /// <summary>
    /// Lists open invoices by querying the invoice table directly and totals their outstanding
    /// amounts.
    /// </summary>
    private IDictionary<string, object> ReadOutstandingDocuments(IDictionary<string, object> command, bool isAR)
    {
        string codeName = isAR ? "debtorCode" : "creditorCode";
        string columnName = isAR ? "DebtorCode" : "CreditorCode";
        string code = Optional(command, codeName, "");
        // maxRows falls back to -1 when not an integer. Only a positive value adds TOP. Example:
        // "50" yields "SELECT TOP 50 DocKey,..."; "0" or "x" returns all rows.
        int maxRows = ParseOptionalInt(Optional(command, "maxRows", "0"), -1);
        string table = isAR ? "ARInvoice" : "APInvoice";
        // Every returned row is tagged with these two fixed codes for its side; they are not read
        // from the table.
        string liveDocType = isAR ? "RI" : "PB";
        string displayDocType = isAR ? "IV" : "PI";
        string name = isAR ? "arOutstandingDocuments" : "apOutstandingDocuments";
        string top = maxRows > 0 ? "TOP " + maxRows.ToString(CultureInfo.InvariantCulture) + " " : "";
        string sql = "SELECT " + top + "DocKey,DocNo," + columnName + ",DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID FROM " + table +
                     " WHERE ISNULL(Cancelled,'F') <> 'T' AND ISNULL(Outstanding,0) <> 0";
        // An empty code drops the party filter and lists open invoices for all parties. The code
        // goes through Sql before it is placed in quotes.
        if (!string.IsNullOrEmpty(code)) sql += " AND " + columnName + " = '" + Sql(code) + "'";
        // Newest documents first, with DocNo descending as the tie-breaker within a date.
        sql += " ORDER BY DocDate DESC, DocNo DESC";
        // GetDataTable is resolved by its (string, bool, object[]) signature and called with false
        // and an empty parameter array.
        MethodInfo method = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (method == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        DataTable result = Invoke(method, dbSetting, new object[] { sql, false, new object[0] }) as DataTable;
        List<object> documents = new List<object>();
        decimal total = 0m;
        if (result != null)
        {
            foreach (DataRow row in result.Rows)
            {
                string outstandingText = TableValue(row, result, "Outstanding");
                decimal outstandingAmount;
                // An unparseable value adds 0 to the total while its raw text is still reported.
                // Example: "12.50", "1,000" and "abc" give a total of 1012.50, since
                // NumberStyles.Any allows thousands separators.
                if (!decimal.TryParse(outstandingText, NumberStyles.Any, CultureInfo.InvariantCulture, out outstandingAmount)) outstandingAmount = 0m;
                total += outstandingAmount;
                documents.Add(new Dictionary<string, object>
                {
                    { "docType", liveDocType },
                    { "displayDocType", displayDocType },
                    { "docKey", TableValue(row, result, "DocKey") },
                    { "docNo", TableValue(row, result, "DocNo") },
                    { codeName, TableValue(row, result, columnName) },
                    { "docDate", TableValue(row, result, "DocDate") },
                    { "description", TableValue(row, result, "Description") },
                    { "netTotal", TableValue(row, result, "NetTotal") },
                    { "localNetTotal", TableValue(row, result, "LocalNetTotal") },
                    { "paymentAmt", TableValue(row, result, "PaymentAmt") },
                    { "outstanding", outstandingText },
                    { "cancelled", TableValue(row, result, "Cancelled") },
                    { "lastModified", TableValue(row, result, "LastModified") }
                });
            }
        }
        // rows and returnedRows both come from the same query result and are both 0 when no table
        // comes back. totalOutstanding is formatted in invariant culture.
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { codeName, code },
            { "rows", result == null ? 0 : result.Rows.Count },
            { "returnedRows", documents.Count },
            { "maxRows", maxRows },
            { "totalOutstanding", total.ToString(CultureInfo.InvariantCulture) },
            { "documents", documents.ToArray() }
        };
    }

    /// <summary>
    /// Loads one AR/AP document and flattens it into a result. Lookup order: a supplier-invoice
    /// match first, then docNo, then the required docKey. The get method is resolved by its
    /// (string) or (long) overload.
    /// </summary>
    private IDictionary<string, object> GetArapDocument(string name, string dataAccessType, string getMethodName, IDictionary<string, object> command, string relatedTableMethodName)
    {
        object access = CreateDataAccess(dataAccessType);
        string docNo = Optional(command, "docNo", "");
        object entity = null;
        object supplierInvoiceMatch = LoadArapEntityBySupplierInvoice(access, getMethodName, command);
        if (supplierInvoiceMatch != null)
        {
            entity = supplierInvoiceMatch;
        }
        else if (!string.IsNullOrEmpty(docNo))
        {
            MethodInfo getByDocNo = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (getByDocNo == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
            entity = Invoke(getByDocNo, access, new object[] { docNo });
        }
        else
        {
            string docKey = Required(command, "docKey");
            MethodInfo getByKey = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (getByKey == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(long)");
            // A non-numeric docKey makes long.Parse throw a FormatException before any lookup is
            // made.
            entity = Invoke(getByKey, access, new object[] { long.Parse(docKey, CultureInfo.InvariantCulture) });
        }
        if (entity == null)
        {
            throw new InvalidOperationException(name + " was not found.");
        }

        DataTable details = FindDetailTable(entity);
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "docNo", GetPropertyText(entity, "DocNo") },
            { "docKey", GetPropertyText(entity, "DocKey") },
            { "supplierInvoiceNo", GetPropertyText(entity, "SupplierInvoiceNo") },
            { "refNo2", GetPropertyText(entity, "RefNo2") },
            { "docDate", GetPropertyText(entity, "DocDate") },
            { "dueDate", GetPropertyText(entity, "DueDate") },
            { "debtorCode", GetPropertyText(entity, "DebtorCode") },
            { "creditorCode", GetPropertyText(entity, "CreditorCode") },
            { "journalType", GetPropertyText(entity, "JournalType") },
            { "currencyCode", GetPropertyText(entity, "CurrencyCode") },
            { "currencyRate", GetPropertyText(entity, "CurrencyRate") },
            { "displayTerm", GetPropertyText(entity, "DisplayTerm") },
            { "taxEntityID", GetPropertyText(entity, "TaxEntityID") },
            { "description", GetPropertyText(entity, "Description") },
            { "ref", GetPropertyText(entity, "Ref") },
            { "finalTotal", GetPropertyText(entity, "FinalTotal") },
            { "netTotal", GetPropertyText(entity, "NetTotal") },
            { "total", GetPropertyText(entity, "Total") },
            { "paymentAmt", GetPropertyText(entity, "PaymentAmt") },
            { "refundAmt", GetPropertyText(entity, "RefundAmt") },
            { "detailRows", details == null ? 0 : details.Rows.Count }
        };
        // Enrichment runs after the header fields, so keys added here overwrite any header key of
        // the same name.
        AddFirstLineFields(result, details);
        AddLineItems(result, details);
        AddDataTableCounts(result, entity);
        AddRelatedTableCount(result, access, relatedTableMethodName, entity);
        return result;
    }

    /// <summary>
    /// Adds a row count for every readable DataTable property, keyed by its name with the first
    /// letter lowered plus "Rows". Example: APInvoiceDTLTable gives "aPInvoiceDTLTableRows".
    /// </summary>
    private static void AddDataTableCounts(IDictionary<string, object> result, object entity)
    {
        PropertyInfo[] properties = entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
        for (int i = 0; i < properties.Length; i++)
        {
            PropertyInfo prop = properties[i];
            if (!prop.CanRead || prop.PropertyType != typeof(DataTable)) continue;
            // A getter that throws is skipped, so one failing property only drops its own count.
            try
            {
                DataTable table = prop.GetValue(entity, null) as DataTable;
                if (table != null) result[char.ToLowerInvariant(prop.Name[0]) + prop.Name.Substring(1) + "Rows"] = table.Rows.Count;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Adds the row count of a related table fetched by DocKey. It is skipped silently when
    /// methodName is empty, DocKey is not a number, or no (long) overload exists.
    /// </summary>
    private static void AddRelatedTableCount(IDictionary<string, object> result, object access, string methodName, object entity)
    {
        string docKey = GetPropertyText(entity, "DocKey");
        long parsedDocKey;
        if (string.IsNullOrEmpty(methodName) || !long.TryParse(docKey, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedDocKey)) return;
        MethodInfo method = access.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
        if (method == null) return;
        try
        {
            DataTable table = Invoke(method, access, new object[] { parsedDocKey }) as DataTable;
            // The key drops the first four characters of the method name and lowers the fifth.
            // Example: "LoadPaymentTable" gives "paymentTableRows". A name shorter than five
            // characters throws inside this try and adds nothing.
            result[char.ToLowerInvariant(methodName[4]) + methodName.Substring(5) + "Rows"] = table == null ? 0 : table.Rows.Count;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates an AP invoice. With save false every step up to EndEdit still runs, but
    /// SaveAPInvoice is skipped and the result is named apInvoiceValidation.
    /// </summary>
    private IDictionary<string, object> BuildAPInvoice(IDictionary<string, object> command, bool save)
    {
        object access = CreateDataAccess("TelroNex.ARAP.APInvoice.APInvoiceDataAccess");
        MethodInfo newInvoice = access.GetType().GetMethod("NewAPInvoice", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newInvoice == null) throw new MissingMethodException(access.GetType().FullName, "NewAPInvoice()");
        object invoice = Invoke(newInvoice, access, null);
        SetProperty(invoice, "CreditorCode", Required(command, "creditorCode"));
        SetPropertyIfCommandValueIfExists(invoice, "DocNo", command, "docNo");
        // A missing docDate defaults to today, formatted as yyyy-MM-dd and then parsed back.
        SetProperty(invoice, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValueIfExists(invoice, "DueDate", command, "dueDate");
        SetProperty(invoice, "SupplierInvoiceNo", Required(command, "supplierInvoiceNo"));
        SetProperty(invoice, "JournalType", Optional(command, "journalType", GetDefaultAPInvoiceJournalType()));
        SetPropertyIfCommandValueIfExists(invoice, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(invoice, "RefNo", command, "refNo");
        SetPropertyIfCommandValueIfExists(invoice, "CurrencyCode", command, "currencyCode");
        // Creditor defaults only fill blanks and run after CurrencyCode but before the remaining
        // header fields. A command currencyCode is therefore kept, while a command currencyRate,
        // displayTerm or taxEntityID overwrites the creditor value.
        ApplyAPInvoiceCreditorDefaults(access, invoice, command);
        SetPropertyIfCommandValueIfExists(invoice, "CurrencyRate", command, "currencyRate");
        SetPropertyIfCommandValueIfExists(invoice, "DisplayTerm", command, "displayTerm");
        SetPropertyIfCommandValueIfExists(invoice, "TaxEntityID", command, "taxEntityID");
        SetPropertyIfCommandValueIfExists(invoice, "InclusiveTax", command, "inclusiveTax");
        SetPropertyIfCommandValueIfExists(invoice, "Description", command, "description");
        // The native header report is kept so the result can show which native fields were
        // written.
        NativeFieldWriteReport nativeHeaderReport = ApplyNativeMasterFields(invoice, command);
        ApplyObjectUdfValuesOrThrow(invoice, command, "AP invoice header");
        PostingAccountFallback fallback = ResolveAPInvoicePostingAccountFallback(command);
        // The resolved fallback account is the default account for detail lines that give none.
        AddArapInvoiceDetails(invoice, command, fallback.AccNo);
        ValidateAPInvoicePreSave(invoice, command);
        // Validation and the duplicate supplier-invoice check both run before UpdateInvoice, so a
        // rejected request never reaches the save.
        EnsureAPInvoiceSupplierInvoiceDoesNotExist(command);
        try
        {
            InvokeNoArg(invoice, "UpdateInvoice");
            InvokeNoArg(invoice, "EndEdit");
            if (save)
            {
                MethodInfo saveInvoice = access.GetType().GetMethod("SaveAPInvoice", BindingFlags.Instance | BindingFlags.Public, null, new[] { invoice.GetType(), typeof(string), typeof(bool) }, null);
                if (saveInvoice == null) throw new MissingMethodException(access.GetType().FullName, "SaveAPInvoice(APInvoiceEntity,string,bool)");
                // The save is resolved by the invoice's runtime type and called with the
                // configured user and false.
                Invoke(saveInvoice, access, new object[] { invoice, config.User, false });
            }
        }
        catch (NullReferenceException ex)
        {
            // Only a NullReferenceException is wrapped with invoice and command context; every
            // other exception propagates unchanged.
            throw WrapAPInvoiceSaveException(ex, invoice, command);
        }
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", save ? "apInvoice" : "apInvoiceValidation" },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(invoice, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(invoice, "DocKey")) },
            { "creditorCode", Required(command, "creditorCode") },
            { "supplierInvoiceNo", Required(command, "supplierInvoiceNo") },
            { "postingAccountFallback", fallback.AccNo },
            { "postingAccountFallbackSource", fallback.Source },
            { "total", Convert.ToString(GetProperty(invoice, "Total")) },
            { "netTotal", Convert.ToString(GetProperty(invoice, "NetTotal")) },
            { "detailCount", GetTableRowCount(invoice, "APInvoiceDTLTable") }
        };
        AddRequestedUdfValues(result, invoice, command);
        AddNativeFieldWriteResult(result, nativeHeaderReport, invoice);
        AddLineItems(result, GetProperty(invoice, "APInvoiceDTLTable") as DataTable);
        return result;
    }

    /// <summary>
    /// Fills blank invoice header fields from the creditor's data for the same document date as the
    /// header. Returns silently when GetCreditorData(string, DateTime) is absent or returns null.
    /// </summary>
    private void ApplyAPInvoiceCreditorDefaults(object access, object invoice, IDictionary<string, object> command)
    {
        MethodInfo getCreditorData = access.GetType().GetMethod("GetCreditorData", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(DateTime) }, null);
        if (getCreditorData == null) return;
        DateTime docDate = ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        object creditorData = Invoke(getCreditorData, access, new object[] { Required(command, "creditorCode"), docDate });
        if (creditorData == null) return;
        SetArapPropertyFromSourceIfBlank(invoice, creditorData, "CurrencyCode");
        SetArapPropertyFromSourceIfBlank(invoice, creditorData, "CurrencyRate");
        SetArapPropertyFromSourceIfBlank(invoice, creditorData, "DisplayTerm");
        SetArapPropertyFromSourceIfBlank(invoice, creditorData, "Agent");
        SetArapPropertyFromSourceIfBlank(invoice, creditorData, "TaxEntityID");
    }

    /// <summary>
    /// Copies a property from source to target only while the target's value is blank. Nothing
    /// happens if either property is missing, unreadable or unwritable, or the source value is
    /// null; otherwise the value goes through ConvertForProperty to the target type.
    /// </summary>
    private void SetArapPropertyFromSourceIfBlank(object target, object source, string propertyName)
    {
        if (!string.IsNullOrWhiteSpace(GetPropertyText(target, propertyName))) return;
        PropertyInfo sourceProperty = source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        PropertyInfo targetProperty = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (sourceProperty == null || !sourceProperty.CanRead || targetProperty == null || !targetProperty.CanWrite) return;
        object sourceValue = sourceProperty.GetValue(source, null);
        if (sourceValue == null) return;
        targetProperty.SetValue(target, ConvertForProperty(targetProperty.PropertyType, sourceValue), null);
    }
}
