/*
 * Maps loosely keyed command dictionaries onto AR/AP document objects that are reached only
 * through reflection, and reads such documents back as plain dictionaries. The patch methods
 * choose a mode (replace, append/add, update/edit, delete/remove). They then hand each line to a
 * value applier, which copies recognised keys onto detail properties, applies native fields and
 * calls EndEdit. The read side loads an entity by supplier invoice, document number or key, or
 * runs a SQL query for outstanding invoices, and reports header fields, line items and table row
 * counts. BuildAPInvoice creates an AP invoice, fills its header, creditor defaults and details,
 * validates it, and saves only when asked. Each SDK member is looked up by name and signature, so
 * an absent member either throws MissingMethodException or is skipped, depending on the call site.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Copies one command line onto an existing detail object; a property is written only when the
    /// line carries one of the keys listed for it. The order matters: mapped fields first, then the
    /// classification fallback, then native fields, then EndEdit last.
    /// </summary>
    private static void ApplyArapDetailValues(object detail, IDictionary<string, object> line, string defaultAccountCode, bool requiresClassification)
    {
        // The first of the four account keys present on the line wins; otherwise the caller's
        // default is used. A blank result leaves AccNo as the detail already has it.
        string accountCode = OptionalAny(line, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, defaultAccountCode);
        if (!string.IsNullOrWhiteSpace(accountCode)) SetPropertyIfExists(detail, "AccNo", accountCode);
        SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription");
        SetPropertyIfLineValueIfExists(detail, "Desc2", line, "description2", "lineDescription2", "desc2");
        SetPropertyIfLineValueIfExists(detail, "FurtherDescription", line, "furtherDescription");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode", "taxType");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo", "department");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo", "project");
        SetPropertyIfLineValueIfExists(detail, "Classification", line, "classification");
        SetPropertyIfLineValueIfExists(detail, "TaxAmt", line, "taxAmount", "taxAmt");
        // Amount and TaxableAmt receive the same parsed value. For example, a line with
        // {"subtotal":"120.50"} sets both to 120.50, while a line with none of the four keys
        // leaves both untouched.
        if (HasLine(line, "amount", "netAmount", "subtotal", "subTotal"))
        {
            decimal amount = ParseDecimal(LineOptional(line, "0", "amount", "netAmount", "subtotal", "subTotal"));
            SetPropertyIfExists(detail, "Amount", amount);
            SetPropertyIfExists(detail, "TaxableAmt", amount);
        }

        // This runs after the line pass, so it only fills a Classification that is still blank on
        // the detail. With no classification key on the line, the value falls back to "A".
        if (requiresClassification && string.IsNullOrWhiteSpace(GetPropertyText(detail, "Classification")))
        {
            SetPropertyIfExists(detail, "Classification", OptionalAny(line, new[] { "classification" }, "A"));
        }
        // Native fields are applied after the mapped ones, so a native value for the same property
        // overwrites what was set above.
        ApplyNativeDetailFields(detail, line);

        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Builds the payment detail set of a document from paymentLines, payments or details,
    /// whichever is found first with a non-null value. An empty array counts as absent. Example:
    /// {"paymentMethod":"CASH","amount":"50"} with no lines and no detailMode gets mode "none" from
    /// the default, is rebuilt as one line with mode "replace", clears the existing payments and
    /// adds one detail with PaymentAmt 50.
    /// </summary>
    private IDictionary<string, object> ApplyArapPaymentDetailPatch(object document, IDictionary<string, object> command)
    {
        List<IDictionary<string, object>> lines = ArapObjectArray(command, "paymentLines", "payments", "details");
        bool explicitMode = Has(command, "detailMode");
        // Without a detailMode, the default depends on whether lines were found: "none" with no
        // lines, "replace" with lines. The value is trimmed and lowercased, so " Append " matches
        // "append".
        string mode = Optional(command, "detailMode", lines == null ? "none" : "replace").Trim().ToLowerInvariant();
        // With no usable lines, the command itself becomes a single payment line if it carries a
        // payment key. Without a detailMode the mode is then "replace", so existing payment lines
        // are cleared; a given detailMode is kept, and an explicit "none" applies nothing.
        if (mode == "none" || lines == null || lines.Count == 0)
        {
            if (!(explicitMode && mode == "none") && (Has(command, "paymentMethod") || Has(command, "paymentAmount") || Has(command, "paymentAmt") || Has(command, "amount")))
            {
                // The copy uses a case-insensitive comparer, so key lookups on the synthesised
                // line ignore the caller's key casing.
                lines = new List<IDictionary<string, object>> { new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase) };
                if (!explicitMode) mode = "replace";
            }
            else
            {
                // Reports requested=false, with the resolved mode, when neither lines nor payment
                // keys were supplied.
                return DetailPatchResult(mode, false, 0);
            }
        }

        // Counts lines handled, one per line in every mode, not properties that actually differed.
        int changed = 0;
        if (mode == "replace")
        {
            // Replace empties all existing details first, so the document ends up with exactly the
            // given lines.
            InvokeNoArg(document, "ClearDetails");
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = AddArapGenericDetail(document);
                ApplyArapPaymentDetailValues(detail, line);
                changed++;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = AddArapGenericDetail(document);
                ApplyArapPaymentDetailValues(detail, line);
                changed++;
            }
        }
        else if (mode == "update" || mode == "edit")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                // Update locates an existing detail from the line's own fields, then applies the
                // same value mapping as add.
                object detail = EditGenericDetail(document, line, "AR/AP payment detail");
                ApplyArapPaymentDetailValues(detail, line);
                changed++;
            }
        }
        else if (mode == "delete" || mode == "remove")
        {
            // Deletes go through InDeleteOrder rather than the order given, so removing one row
            // cannot disturb how later rows are located.
            foreach (IDictionary<string, object> line in InDeleteOrder(lines))
            {
                DeleteGenericDetail(document, line, "AR/AP payment detail");
                changed++;
            }
        }
        else
        {
            // Any mode outside the four synonym pairs fails the whole patch before any detail is
            // touched.
            throw new InvalidOperationException("Unsupported AR/AP payment detailMode: " + mode);
        }

        return DetailPatchResult(mode, true, changed);
    }

    private void ApplyArapPaymentDetailValues(object detail, IDictionary<string, object> payment)
    {
        // Without a method on the line, the detail keeps its current method, or takes the first
        // available payment method if it has none.
        string currentMethod = GetPropertyText(detail, "PaymentMethod");
        // The resolved fallback is passed as LineOptional's default, so it applies only when none
        // of paymentMethod, method or code is on the line.
        SetPropertyIfExists(detail, "PaymentMethod", LineOptional(payment, string.IsNullOrWhiteSpace(currentMethod) ? GetFirstPaymentMethod() : currentMethod, "paymentMethod", "method", "code"));
        SetPropertyIfLineValueIfExists(detail, "PaymentBy", payment, "paymentBy");
        SetPropertyIfLineValueIfExists(detail, "ChequeNo", payment, "chequeNo", "chequeNumber");
        SetPropertyIfLineValueIfExists(detail, "BankCharge", payment, "bankCharge");
        // PaymentAmt is written only when an amount key exists, so an edit that names only a
        // cheque number keeps the stored amount.
        if (HasLine(payment, "paymentAmount", "paymentAmt", "amount")) SetPropertyIfExists(detail, "PaymentAmt", LineDecimal(payment, "paymentAmount", "paymentAmt", "amount"));
        ApplyNativeDetailFields(detail, payment);
        // EndEdit comes last, after native fields, so every value above is committed together.
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Knock-offs are touched only when the command names knockOffs, knockOffDocNo or
    /// knockOffDocKey. The mode comes from knockOffMode, then detailMode, then defaults to
    /// "replace".
    /// </summary>
    private IDictionary<string, object> ApplyArapKnockOffPatch(object document, IDictionary<string, object> command, bool? arapSideIsAR)
    {
        if (!Has(command, "knockOffs") && !Has(command, "knockOffDocNo") && !Has(command, "knockOffDocKey"))
        {
            return DetailPatchResult("none", false, 0);
        }

        string mode = Optional(command, "knockOffMode", Optional(command, "detailMode", "replace")).Trim().ToLowerInvariant();
        if (mode == "replace")
        {
            // Several clear-method names are offered; replace removes existing knock-offs before
            // ApplyKnockOffs adds the requested ones.
            InvokeAnyNoArg(document, "ClearKnockOffs", "ClearKnockOff", "ClearKnockOffDetails", "ClearKnockOffDetail");
        }
        else if (mode != "append" && mode != "add" && mode != "update" && mode != "edit")
        {
            throw new InvalidOperationException("Unsupported AR/AP knockOffMode: " + mode);
        }

        // The changed count comes from the item results, not from the number of requested entries.
        List<object> items = ApplyKnockOffs(document, command, arapSideIsAR);
        return new Dictionary<string, object>
        {
            { "mode", mode },
            { "requested", true },
            { "changed", CountAppliedKnockOffs(items) },
            { "items", items.ToArray() }
        };
    }

    /// <summary>
    /// Returns the first non-null value among the given keys as a list of object rows, or null when
    /// no key holds a value or the array is empty. Error messages always name keys[0], even when a
    /// later alias matched.
    /// </summary>
    private static List<IDictionary<string, object>> ArapObjectArray(IDictionary<string, object> command, params string[] keys)
    {
        object value = null;
        foreach (string key in keys)
        {
            if (command.TryGetValue(key, out value) && value != null) break;
            // Resets value so that a key present with a null value does not end the search or leak
            // into the null check below.
            value = null;
        }

        if (value == null) return null;
        // A string is enumerable as characters, so it must be rejected before the IEnumerable test
        // would accept it.
        if (value is string) throw new FormatException(keys[0] + " must be an array.");
        IEnumerable enumerable = value as IEnumerable;
        if (enumerable == null) throw new FormatException(keys[0] + " must be an array.");
        List<IDictionary<string, object>> values = new List<IDictionary<string, object>>();
        foreach (object item in enumerable)
        {
            IDictionary<string, object> row = item as IDictionary<string, object>;
            if (row == null) throw new FormatException("Each " + keys[0] + " item must be an object.");
            values.Add(row);
        }
        // An empty array is returned as null, so callers treat "[]" exactly like a missing key.
        return values.Count == 0 ? null : values;
    }

    /// <summary>
    /// True when the command names any line-level or posting-account key, as opposed to header-only
    /// fields; key presence alone counts, whatever the value.
    /// </summary>
    private static bool HasArapDetailEditRequest(IDictionary<string, object> command)
    {
        return Has(command, "lines")
            || Has(command, "items")
            || Has(command, "detailMode")
            || Has(command, "knockOffs")
            || Has(command, "amount")
            || Has(command, "accountNo")
            || Has(command, "accNo")
            || Has(command, "glAccount")
            || Has(command, "postingAccountNo");
    }

    /// <summary>
    /// Widens the AR/AP test with the payment-specific keys, so a lone chequeNo also counts as a
    /// detail edit.
    /// </summary>
    private static bool HasArapPaymentDetailEditRequest(IDictionary<string, object> command)
    {
        return HasArapDetailEditRequest(command)
            || Has(command, "paymentMethod")
            || Has(command, "paymentBy")
            || Has(command, "chequeNo")
            || Has(command, "bankCharge");
    }

    /// <summary>
    /// Builds the ok=false response for an update that asked for line changes on a document whose
    /// lines cannot be edited, with a suggested workaround.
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
    /// Reports a saved header-only update. detailCount is 0 when no detail table is found on the
    /// entity, and the line items come from that same table.
    /// </summary>
    private static IDictionary<string, object> ArapHeaderUpdateResult(string name, object entity, string source)
    {
        DataTable table = FindDetailTable(entity);
        var result = new Dictionary<string, object>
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
            { "detailCount", table == null ? 0 : table.Rows.Count },
            { "updatedFields", "header/simple" },
            { "source", source }
        };
        AddLineItems(result, table);
        return result;
    }

    /// <summary>
    /// Picks the debtor or creditor outstanding data-access type by side. It requires a public
    /// GetOutstanding(string[]) and passes the single required code as a one-element array.
    /// </summary>
    private IDictionary<string, object> ReadOutstanding(IDictionary<string, object> command, bool isAR)
    {
        object access = CreateDbDataAccess(isAR ? "TelroNex.ARAP.Debtor.DebtorOutstandingDA" : "TelroNex.ARAP.Creditor.CreditorOutstandingDA");
        MethodInfo method = access.GetType().GetMethod("GetOutstanding", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string[]) }, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, "GetOutstanding(string[])");
        string code = Required(command, isAR ? "debtorCode" : "creditorCode");
        IDictionary<string, object> dictionary = TableResult(isAR ? "arOutstanding" : "apOutstanding", Invoke(method, access, new object[] { new[] { code } }) as DataTable);
        // Echoes the queried code under the side's own key, next to the table rows.
        dictionary[isAR ? "debtorCode" : "creditorCode"] = code;
        return dictionary;
    }

    /// <summary>
    /// Lists open invoices for one side. An empty code removes the party filter, so every debtor's
    /// or creditor's open invoices are returned.
    /// </summary>
    private IDictionary<string, object> ReadOutstandingDocuments(IDictionary<string, object> command, bool isAR)
    {
        string codeName = isAR ? "debtorCode" : "creditorCode";
        string column = isAR ? "DebtorCode" : "CreditorCode";
        string code = Optional(command, codeName, "");
        // maxRows defaults to "0". Any value of 0 or below, including the -1 fallback, adds no TOP
        // clause. For example, "25" yields "SELECT TOP 25 DocKey,...".
        int maxRows = ParseOptionalInt(Optional(command, "maxRows", "0"), -1);
        string table = isAR ? "ARInvoice" : "APInvoice";
        string docType = isAR ? "RI" : "PB";
        string displayDocType = isAR ? "IV" : "PI";
        string resultName = isAR ? "arOutstandingDocuments" : "apOutstandingDocuments";
        string top = maxRows > 0 ? "TOP " + maxRows.ToString(CultureInfo.InvariantCulture) + " " : "";
        // ISNULL maps a missing Cancelled to 'F' and a missing Outstanding to 0, so rows with
        // NULLs are kept or dropped by those defaults.
        string sql = "SELECT " + top + "DocKey,DocNo," + column + ",DocDate,Description,NetTotal,LocalNetTotal,PaymentAmt,Outstanding,Cancelled,LastModified,LastModifiedUserID FROM " + table + " WHERE ISNULL(Cancelled,'F') <> 'T' AND ISNULL(Outstanding,0) <> 0";
        object[] sqlArgs = new object[0];
        if (!string.IsNullOrEmpty(code))
        {
            // The code is bound as a positional parameter rather than concatenated into the SQL
            // text.
            sql += " AND " + column + " = ?";
            sqlArgs = new object[] { code };
        }
        // Newest documents come first, and DocNo breaks ties within a date.
        sql += " ORDER BY DocDate DESC, DocNo DESC";
        MethodInfo method = dbSetting.GetType().GetMethod("GetDataTable", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(bool), typeof(object[]) }, null);
        if (method == null) throw new MissingMethodException(dbSetting.GetType().FullName, "GetDataTable(string,bool,object[])");
        DataTable sourceTable = Invoke(method, dbSetting, new object[] { sql, false, sqlArgs }) as DataTable;
        var documents = new List<object>();
        decimal totalOutstanding = 0;
        if (sourceTable != null)
        {
            foreach (DataRow row in sourceTable.Rows)
            {
                string outstanding = TableValue(row, sourceTable, "Outstanding");
                decimal parsedOutstanding;
                // An Outstanding value that does not parse adds 0 to the total, but its raw text
                // is still reported on the document.
                if (!decimal.TryParse(outstanding, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedOutstanding))
                {
                    parsedOutstanding = 0;
                }
                totalOutstanding += parsedOutstanding;
                documents.Add(new Dictionary<string, object>
                {
                    { "docType", docType },
                    { "displayDocType", displayDocType },
                    { "docKey", TableValue(row, sourceTable, "DocKey") },
                    { "docNo", TableValue(row, sourceTable, "DocNo") },
                    { codeName, TableValue(row, sourceTable, column) },
                    { "docDate", TableValue(row, sourceTable, "DocDate") },
                    { "description", TableValue(row, sourceTable, "Description") },
                    { "netTotal", TableValue(row, sourceTable, "NetTotal") },
                    { "localNetTotal", TableValue(row, sourceTable, "LocalNetTotal") },
                    { "paymentAmt", TableValue(row, sourceTable, "PaymentAmt") },
                    { "outstanding", outstanding },
                    { "cancelled", TableValue(row, sourceTable, "Cancelled") },
                    { "lastModified", TableValue(row, sourceTable, "LastModified") }
                });
            }
        }
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", resultName },
            { codeName, code },
            { "rows", sourceTable == null ? 0 : sourceTable.Rows.Count },
            { "returnedRows", documents.Count },
            { "maxRows", maxRows },
            { "totalOutstanding", totalOutstanding.ToString(CultureInfo.InvariantCulture) },
            { "documents", documents.ToArray() }
        };
    }

    /// <summary>
    /// Loads one AR/AP entity and flattens it into a response. The lookup order is supplier invoice
    /// number first, then docNo, then docKey.
    /// </summary>
    private IDictionary<string, object> GetArapDocument(string name, string dataAccessType, string getMethodName, IDictionary<string, object> command, string relatedTableMethodName)
    {
        object access = CreateDataAccess(dataAccessType);
        string docNo = Optional(command, "docNo", "");
        object entity = null;
        object byInvoiceNo = LoadArapEntityBySupplierInvoice(access, getMethodName, command);
        if (byInvoiceNo != null)
        {
            entity = byInvoiceNo;
        }
        else if (!string.IsNullOrEmpty(docNo))
        {
            MethodInfo byDocNo = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (byDocNo == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
            entity = Invoke(byDocNo, access, new object[] { docNo });
        }
        else
        {
            // docKey is used only when both earlier lookups give nothing; it must parse as a long
            // under the invariant culture.
            string docKey = Required(command, "docKey");
            MethodInfo byKey = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (byKey == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(long)");
            entity = Invoke(byKey, access, new object[] { long.Parse(docKey, CultureInfo.InvariantCulture) });
        }

        if (entity == null)
        {
            // Any lookup that yields null surfaces as a not-found error naming the document.
            throw new InvalidOperationException(name + " was not found.");
        }

        DataTable detailTable = FindDetailTable(entity);
        var result = new Dictionary<string, object>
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
            { "detailRows", detailTable == null ? 0 : detailTable.Rows.Count }
        };
        AddFirstLineFields(result, detailTable);
        AddLineItems(result, detailTable);
        // Adds a row count for every public DataTable property of the entity, then for the
        // optional related table loaded by key.
        AddDataTableCounts(result, entity);
        AddRelatedTableCount(result, access, relatedTableMethodName, entity);

        return result;
    }

    /// <summary>
    /// Each readable public DataTable property becomes a "&lt;camelName&gt;Rows" entry, with only
    /// the first letter lowercased. For example, APInvoiceDTLTable gives "aPInvoiceDTLTableRows". A
    /// null table adds no entry.
    /// </summary>
    private static void AddDataTableCounts(IDictionary<string, object> result, object entity)
    {
        foreach (PropertyInfo property in entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.PropertyType != typeof(DataTable)) continue;
            try
            {
                DataTable table = property.GetValue(entity, null) as DataTable;
                if (table != null)
                {
                    result[char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1) + "Rows"] = table.Rows.Count;
                }
            }
            catch
            {
                // Master-table diagnostics are optional; never fail the document fetch because one table is unavailable.
            }
        }
    }

    /// <summary>
    /// Skipped without error when no method name is given, DocKey is not a long, or the access
    /// object lacks a public method of that name taking a long.
    /// </summary>
    private static void AddRelatedTableCount(IDictionary<string, object> result, object access, string methodName, object entity)
    {
        string docKey = GetPropertyText(entity, "DocKey");
        long parsedKey;
        if (string.IsNullOrEmpty(methodName) || !long.TryParse(docKey, NumberStyles.Any, CultureInfo.InvariantCulture, out parsedKey)) return;
        MethodInfo method = access.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
        if (method == null) return;
        try
        {
            DataTable table = Invoke(method, access, new object[] { parsedKey }) as DataTable;
            // The key drops the first four characters of the method name and lowercases the next
            // one; for example, "LoadDetailTable" gives "detailTableRows". A null table is
            // reported as 0.
            result[char.ToLowerInvariant(methodName[4]) + methodName.Substring(5) + "Rows"] = table == null ? 0 : table.Rows.Count;
        }
        catch
        {
            // Optional master-table diagnostics.
        }
    }

    /// <summary>
    /// Creates an AP invoice, fills it from the command and either saves it or only validates it,
    /// depending on save.
    /// </summary>
    private IDictionary<string, object> BuildAPInvoice(IDictionary<string, object> command, bool save)
    {
        object access = CreateDataAccess("TelroNex.ARAP.APInvoice.APInvoiceDataAccess");
        MethodInfo newInvoice = access.GetType().GetMethod("NewAPInvoice", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newInvoice == null) throw new MissingMethodException(access.GetType().FullName, "NewAPInvoice()");
        object invoice = Invoke(newInvoice, access, null);
        SetProperty(invoice, "CreditorCode", Required(command, "creditorCode"));
        SetPropertyIfCommandValueIfExists(invoice, "DocNo", command, "docNo");
        // docDate defaults to today, formatted yyyy-MM-dd before parsing, so the default goes
        // through the same parser as a supplied date.
        SetProperty(invoice, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValueIfExists(invoice, "DueDate", command, "dueDate");
        SetProperty(invoice, "SupplierInvoiceNo", Required(command, "supplierInvoiceNo"));
        SetProperty(invoice, "JournalType", Optional(command, "journalType", GetDefaultAPInvoiceJournalType()));
        SetPropertyIfCommandValueIfExists(invoice, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(invoice, "RefNo", command, "refNo");
        SetPropertyIfCommandValueIfExists(invoice, "CurrencyCode", command, "currencyCode");
        // Creditor defaults run after CurrencyCode is set, so they fill only fields still blank.
        // CurrencyRate, DisplayTerm and TaxEntityID are applied afterwards, so command values
        // overwrite creditor-derived ones.
        ApplyAPInvoiceCreditorDefaults(access, invoice, command);
        SetPropertyIfCommandValueIfExists(invoice, "CurrencyRate", command, "currencyRate");
        SetPropertyIfCommandValueIfExists(invoice, "DisplayTerm", command, "displayTerm");
        SetPropertyIfCommandValueIfExists(invoice, "TaxEntityID", command, "taxEntityID");
        SetPropertyIfCommandValueIfExists(invoice, "InclusiveTax", command, "inclusiveTax");
        SetPropertyIfCommandValueIfExists(invoice, "Description", command, "description");
        NativeFieldWriteReport nativeFieldReport = ApplyNativeMasterFields(invoice, command);
        ApplyObjectUdfValuesOrThrow(invoice, command, "AP invoice header");
        PostingAccountFallback postingAccountFallback = ResolveAPInvoicePostingAccountFallback(command);
        // The resolved fallback account becomes the default account code for any detail line that
        // names no account.
        AddArapInvoiceDetails(invoice, command, postingAccountFallback.AccNo);
        ValidateAPInvoicePreSave(invoice, command);
        // Validation and the supplier-invoice duplicate check both run before UpdateInvoice, so a
        // rejected command never reaches the save.
        EnsureAPInvoiceSupplierInvoiceDoesNotExist(command);

        try {
            InvokeNoArg(invoice, "UpdateInvoice");
            InvokeNoArg(invoice, "EndEdit");
            // With save false, UpdateInvoice and EndEdit still run, which recomputes totals for
            // the validation response without persisting anything.
            if (save) {
                // The save overload is matched on the invoice's runtime type, then on string and
                // bool parameters.
                MethodInfo saveMethod = access.GetType().GetMethod("SaveAPInvoice", BindingFlags.Instance | BindingFlags.Public, null, new[] { invoice.GetType(), typeof(string), typeof(bool) }, null);
                if (saveMethod == null) throw new MissingMethodException(access.GetType().FullName, "SaveAPInvoice(APInvoiceEntity,string,bool)");
                Invoke(saveMethod, access, new object[] { invoice, config.User, false });
            }
        } catch (NullReferenceException ex) {
            throw WrapAPInvoiceSaveException(ex, invoice, command);
        }

        var result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", save ? "apInvoice" : "apInvoiceValidation" },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(invoice, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(invoice, "DocKey")) },
            { "creditorCode", Required(command, "creditorCode") },
            { "supplierInvoiceNo", Required(command, "supplierInvoiceNo") },
            { "postingAccountFallback", postingAccountFallback.AccNo },
            { "postingAccountFallbackSource", postingAccountFallback.Source },
            { "total", Convert.ToString(GetProperty(invoice, "Total")) },
            { "netTotal", Convert.ToString(GetProperty(invoice, "NetTotal")) },
            { "detailCount", GetTableRowCount(invoice, "APInvoiceDTLTable") }
        };
        AddRequestedUdfValues(result, invoice, command);
        AddNativeFieldWriteResult(result, nativeFieldReport, invoice);
        AddLineItems(result, GetProperty(invoice, "APInvoiceDTLTable") as DataTable);
        return result;

    }

    /// <summary>
    /// Fills blank header fields from the creditor record as of the document date. It returns
    /// quietly when GetCreditorData(string, DateTime) does not exist or yields null.
    /// </summary>
    private void ApplyAPInvoiceCreditorDefaults(object access, object invoice, IDictionary<string, object> command)
    {
        MethodInfo getCreditorData = access.GetType().GetMethod("GetCreditorData", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(DateTime) }, null);
        if (getCreditorData == null) return;
        // Uses the same docDate default as the header, so the creditor data is read for the date
        // the invoice carries.
        DateTime docDate = ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        object creditor = Invoke(getCreditorData, access, new object[] { Required(command, "creditorCode"), docDate });
        if (creditor == null) return;

        SetArapPropertyFromSourceIfBlank(invoice, creditor, "CurrencyCode");
        SetArapPropertyFromSourceIfBlank(invoice, creditor, "CurrencyRate");
        SetArapPropertyFromSourceIfBlank(invoice, creditor, "DisplayTerm");
        SetArapPropertyFromSourceIfBlank(invoice, creditor, "Agent");
        SetArapPropertyFromSourceIfBlank(invoice, creditor, "TaxEntityID");
    }

    /// <summary>
    /// Copies one same-named property only when the target's current text is blank, both properties
    /// exist with the needed access, and the source value is non-null. The value is converted to
    /// the target property's type before being set.
    /// </summary>
    private void SetArapPropertyFromSourceIfBlank(object target, object source, string propertyName)
    {
        if (!string.IsNullOrWhiteSpace(GetPropertyText(target, propertyName))) return;
        PropertyInfo sourceProperty = source.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        PropertyInfo targetProperty = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        if (sourceProperty == null || !sourceProperty.CanRead || targetProperty == null || !targetProperty.CanWrite) return;
        object value = sourceProperty.GetValue(source, null);
        if (value == null) return;
        targetProperty.SetValue(target, ConvertForProperty(targetProperty.PropertyType, value), null);
    }
}
