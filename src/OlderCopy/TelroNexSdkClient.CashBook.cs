/*
 * Builds a cash payment or receipt document through reflection on a type loaded at runtime, and
 * also answers the guidance requests: company context, field catalog, validation, fix suggestions
 * and error explanation. For a cash book, BuildGLCashBook fills the header from the command
 * dictionary and adds detail lines. It then adds payment lines, recalculates, validates and
 * optionally saves, and finally reads the stored values back into a result dictionary. Details
 * must be added before payments, because their summed amount becomes the default payment amount.
 * The field catalog is cached in shared fields guarded by FieldCatalogLock and keyed by company
 * and database.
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
    /// Header keys are copied only when the command supplies them, except DocDate, which is always
    /// set. SDK members are looked up by name at call time, so a missing required method surfaces
    /// as MissingMethodException rather than a compile error.
    /// </summary>
    private IDictionary<string, object> BuildGLCashBook(IDictionary<string, object> command, bool save, string cashBookTypeName, string resultName)
    {
        var loader = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        var businessCommand = CreateTelroNexCommand(loader);
        var cashBookType = ParseEnum("TelroNex.GL.CashBook.CashBookType", cashBookTypeName);
        // The overload is matched on the runtime type of the parsed enum value, so the lookup
        // succeeds only when that value has the exact parameter type of AddNew.
        var addNew = loader.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { cashBookType.GetType() }, null);
        if (addNew == null) throw new MissingMethodException(loader.FullName, "AddNew(CashBookType)");
        var cashBook = Invoke(addNew, businessCommand, new object[] { cashBookType });
        // When docDate is absent, today's date is formatted as yyyy-MM-dd in the invariant
        // culture, so ParseDate always receives a string.
        SetProperty(cashBook, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(cashBook, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(cashBook, "TaxDate", command, "taxDate");
        SetPropertyIfCommandValue(cashBook, "Description", command, "description");
        SetPropertyIfCommandValue(cashBook, "Note", command, "note");
        SetPropertyIfCommandValue(cashBook, "CurrencyCode", command, "currencyCode");
        SetPropertyIfCommandValue(cashBook, "CurrencyRate", command, "currencyRate");
        SetPropertyIfCommandValue(cashBook, "ToTaxCurrencyRate", command, "toTaxCurrencyRate");
        SetPropertyIfCommandValue(cashBook, "DealWith", command, "dealWith");
        SetPropertyIfCommandValue(cashBook, "TaxEntityID", command, "taxEntityID");
        // Both key spellings feed TaxEntityID; when each yields a value, this second call runs
        // last and its value is the one kept.
        SetPropertyIfCommandValue(cashBook, "TaxEntityID", command, "taxEntityId");
        SetPropertyIfCommandValue(cashBook, "PayTo", command, "payTo");
        SetPropertyIfCommandValue(cashBook, "ReceiveFrom", command, "receiveFrom");
        SetPropertyIfCommandValue(cashBook, "PostDetailDesc", command, "postDetailDesc");
        // These native fields are applied after the named fields, so any property they write
        // replaces the value set above. The returned write result is reported at the end through
        // AddNativeFieldWriteResult.
        var nativeWrite = ApplyNativeMasterFields(cashBook, command);
        var dealWith = Optional(command, "dealWith", "");
        // For a payment, DealWith doubles as PayTo only when payTo is missing or empty; for
        // example, dealWith "ABC" with no payTo sets PayTo to "ABC". This runs after the native
        // fields, so it takes precedence over them for PayTo.
        if (string.Equals(cashBookTypeName, "CashPayment", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(dealWith) && string.IsNullOrEmpty(Optional(command, "payTo", "")))
        {
            SetPropertyIfExists(cashBook, "PayTo", dealWith);
        }
        if (string.Equals(cashBookTypeName, "CashReceipt", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(dealWith) && string.IsNullOrEmpty(Optional(command, "receiveFrom", "")))
        {
            SetPropertyIfExists(cashBook, "ReceiveFrom", dealWith);
        }

        // The detail total returned here becomes the fallback payment amount, which is why details
        // are added before payments.
        var total = AddGLCashBookDetails(cashBook, command, cashBookTypeName);
        AddGLCashBookPaymentDetails(cashBook, command, total);
        // Both recalculation hooks are optional and run before Validate, so the totals read back
        // below include their effect.
        InvokeNoArgIfExists(cashBook, "RecalculateNetTotal");
        InvokeNoArgIfExists(cashBook, "UpdateTotalPayment");
        var validate = cashBook.GetType().GetMethod("Validate", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (validate == null) throw new MissingMethodException(cashBook.GetType().FullName, "Validate()");
        var validationResult = Invoke(validate, cashBook, null);
        // Only a boolean false counts as failure; a null or non-boolean return from Validate lets
        // the build continue.
        if (validationResult is bool && !(bool)validationResult)
        {
            throw new InvalidOperationException("TelroNex CashBook.Validate returned false.");
        }
        // With save false, the document is built and validated but Save is never called, so
        // nothing is stored by this method.
        if (save)
        {
            InvokeNoArg(cashBook, "Save");
        }

        // Values are read after any Save, so docNo and docKey show what the SDK assigned.
        // Convert.ToString turns a null property value into an empty string.
        var data = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", resultName },
            { "saved", save },
            { "cashBookType", cashBookTypeName },
            { "docNo", Convert.ToString(GetProperty(cashBook, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(cashBook, "DocKey")) },
            { "description", Convert.ToString(GetProperty(cashBook, "Description")) },
            { "dealWith", Convert.ToString(GetProperty(cashBook, "DealWith")) },
            { "taxEntityID", Convert.ToString(GetProperty(cashBook, "TaxEntityID")) },
            { "total", Convert.ToString(GetProperty(cashBook, "Total")) },
            { "tax", Convert.ToString(GetProperty(cashBook, "Tax")) },
            { "netTotal", Convert.ToString(GetProperty(cashBook, "NetTotal")) },
            { "totalPayment", Convert.ToString(GetProperty(cashBook, "TotalPayment")) },
            { "detailCount", Convert.ToString(GetProperty(cashBook, "DetailCount")) },
            { "paymentCount", Convert.ToString(GetProperty(cashBook, "PaymentCount")) },
            { "operationUsed", save ? "CashBookCommand.AddNew + CashBook.Save" : "CashBookCommand.AddNew + CashBook.Validate" }
        };
        AddNativeFieldWriteResult(data, nativeWrite, cashBook);
        // The as cast yields null when the property is missing or is not a DataTable.
        AddLineItems(data, GetProperty(cashBook, "DataTableDetail") as System.Data.DataTable);
        AddNamedTableItems(data, "paymentLines", GetProperty(cashBook, "DataTablePayment") as System.Data.DataTable);
        return data;
    }

    /// <summary>
    /// Works in two modes. If a lines or details array is given, each entry needs an account and a
    /// positive amount, and the amounts are summed; for example, 100 and 50.25 return 150.25.
    /// Otherwise a single line is built from the command itself.
    /// </summary>
    private decimal AddGLCashBookDetails(object cashBook, IDictionary<string, object> command, string cashBookTypeName)
    {
        // Existing detail rows are cleared first, so the document holds only the rows built here.
        InvokeNoArgIfExists(cashBook, "ClearDetails");
        var lines = CashBookLineObjects(command, "lines", "details");
        var total = 0m;
        if (lines != null)
        {
            // An array that is present but empty is rejected, whereas an absent array falls
            // through to the single-line mode below.
            if (lines.Count == 0) throw new InvalidOperationException("Cash book lines cannot be empty.");
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                var accNo = CashBookLineRequired(line, "accNo", "accountNo");
                var amount = LineDecimal(line, "amount", "lineAmount", "taxableAmount", "taxableAmt");
                if (amount <= 0m) throw new InvalidOperationException("Cash book line " + (i + 1).ToString(CultureInfo.InvariantCulture) + " amount must be greater than zero.");
                AddGLCashBookDetail(cashBook, line, accNo, amount);
                total += amount;
            }
            return total;
        }

        var defaultCode = OptionalAny(command, new[] { "accNo", "accountNo" }, "");
        if (string.IsNullOrEmpty(defaultCode))
        {
            // CashPayment takes the default purchase account; CashReceipt and any other type name
            // take the default sale account.
            defaultCode = string.Equals(cashBookTypeName, "CashPayment", StringComparison.OrdinalIgnoreCase)
                ? GetDefaultPurchaseCode()
                : GetDefaultSaleCode();
        }
        // The whole command is copied into a case-insensitive dictionary, so the single line can
        // read top-level keys such as description or taxCode as if they were line keys.
        var defaultLine = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in command) defaultLine[pair.Key] = pair.Value;
        // When amount is absent it defaults to 1, giving one line of 1.
        var simpleAmount = ParseDecimal(Optional(command, "amount", "1"));
        if (simpleAmount <= 0m) throw new InvalidOperationException("Cash book amount must be greater than zero.");
        AddGLCashBookDetail(cashBook, defaultLine, defaultCode, simpleAmount);
        return simpleAmount;
    }

    /// <summary>
    /// Appends one detail row and fills it. TaxableAmount and Amount both receive the same
    /// validated amount; native detail fields are applied afterwards and can override them.
    /// EndEdit, when present, runs last.
    /// </summary>
    private void AddGLCashBookDetail(object cashBook, IDictionary<string, object> line, string accNo, decimal amount)
    {
        var addDetail = cashBook.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(cashBook.GetType().FullName, "AddDetail()");
        var detail = Invoke(addDetail, cashBook, null);
        SetProperty(detail, "AccNo", accNo);
        SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription");
        SetPropertyIfLineValueIfExists(detail, "FurtherDescription", line, "furtherDescription", "desc2");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo");
        SetPropertyIfLineValueIfExists(detail, "SalesAgent", line, "salesAgent");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode");
        SetPropertyIfLineValueIfExists(detail, "TaxRefNo", line, "taxRefNo");
        SetPropertyIfExists(detail, "TaxableAmount", amount);
        SetPropertyIfExists(detail, "Amount", amount);
        ApplyNativeDetailFields(detail, line);
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Mirrors the detail logic. An explicit payments or paymentDetails array must be non-empty,
    /// with each amount above zero. Otherwise a single payment is built from the command for
    /// paymentAmount, defaulting to the detail total; for example, a detail total of 150.25 with no
    /// paymentAmount yields a payment of 150.25.
    /// </summary>
    private void AddGLCashBookPaymentDetails(object cashBook, IDictionary<string, object> command, decimal totalAmount)
    {
        InvokeNoArgIfExists(cashBook, "ClearPaymentDetails");
        var payments = CashBookLineObjects(command, "payments", "paymentDetails");
        if (payments != null)
        {
            // An empty array is an error here rather than a request for the default payment.
            if (payments.Count == 0) throw new InvalidOperationException("Cash book payment details cannot be empty.");
            for (var i = 0; i < payments.Count; i++)
            {
                var payment = payments[i];
                // A payment entry may give its amount under any of three keys, including plain
                // amount.
                var amount = LineDecimal(payment, "paymentAmount", "paymentAmt", "amount");
                if (amount <= 0m) throw new InvalidOperationException("Cash book payment detail " + (i + 1).ToString(CultureInfo.InvariantCulture) + " amount must be greater than zero.");
                AddGLCashBookPaymentDetail(cashBook, payment, amount);
            }
            return;
        }

        var defaultPayment = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in command) defaultPayment[pair.Key] = pair.Value;
        var paymentAmount = ParseDecimal(Optional(command, "paymentAmount", totalAmount.ToString(CultureInfo.InvariantCulture)));
        if (paymentAmount <= 0m) throw new InvalidOperationException("Cash book payment amount must be greater than zero.");
        AddGLCashBookPaymentDetail(cashBook, defaultPayment, paymentAmount);
    }

    private void AddGLCashBookPaymentDetail(object cashBook, IDictionary<string, object> payment, decimal amount)
    {
        var addPaymentDetail = cashBook.GetType().GetMethod("AddPaymentDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addPaymentDetail == null) throw new MissingMethodException(cashBook.GetType().FullName, "AddPaymentDetail()");
        var paymentDetail = Invoke(addPaymentDetail, cashBook, null);
        // The default comes from GetFirstPaymentMethod when none of paymentMethod, method or code
        // is supplied. As a call argument, it is evaluated even when the payment already names a
        // method.
        SetProperty(paymentDetail, "PaymentMethod", LineOptional(payment, GetFirstPaymentMethod(), "paymentMethod", "method", "code"));
        SetPropertyIfLineValueIfExists(paymentDetail, "PaymentBy", payment, "paymentBy");
        SetPropertyIfLineValueIfExists(paymentDetail, "ChequeNo", payment, "chequeNo", "chequeNumber");
        SetPropertyIfLineValueIfExists(paymentDetail, "BankChargeTaxCode", payment, "bankChargeTaxCode");
        SetPropertyIfLineValueIfExists(paymentDetail, "BankChargeProjNo", payment, "bankChargeProjNo", "bankChargeProjectNo");
        SetPropertyIfLineValueIfExists(paymentDetail, "BankChargeDeptNo", payment, "bankChargeDeptNo", "bankChargeDepartmentNo");
        SetPropertyIfLineValueIfExists(paymentDetail, "BankCharge", payment, "bankCharge");
        // PaymentAmount uses SetProperty rather than the optional setters, because every payment
        // row needs an amount.
        SetProperty(paymentDetail, "PaymentAmount", amount);
        ApplyNativeDetailFields(paymentDetail, payment);
        InvokeNoArgIfExists(paymentDetail, "EndEdit");
    }

    /// <summary>
    /// Returns the entries under the first key whose value is non-null, or null when no key has
    /// one; callers treat null as "use the single default row". A string is rejected explicitly
    /// because it is itself enumerable. Each element must already be an IDictionary&lt;string,
    /// object&gt;, and error messages name only the first key.
    /// </summary>
    private static List<IDictionary<string, object>> CashBookLineObjects(IDictionary<string, object> command, params string[] keys)
    {
        object raw = null;
        foreach (var key in keys)
        {
            if (command.TryGetValue(key, out raw) && raw != null) break;
            raw = null;
        }
        if (raw == null) return null;
        if (raw is string) throw new FormatException("Cash book " + keys[0] + " must be an array.");
        var enumerable = raw as IEnumerable;
        if (enumerable == null) throw new FormatException("Cash book " + keys[0] + " must be an array.");
        var list = new List<IDictionary<string, object>>();
        foreach (var item in enumerable)
        {
            var obj = item as IDictionary<string, object>;
            if (obj == null) throw new FormatException("Each cash book " + keys[0] + " entry must be an object.");
            list.Add(obj);
        }
        return list;
    }

    /// <summary>
    /// Whitespace-only values count as missing, and the error names only the first accepted key.
    /// </summary>
    private static string CashBookLineRequired(IDictionary<string, object> line, params string[] names)
    {
        var value = LineOptional(line, "", names);
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("Missing cash book line value: " + names[0]);
        return value;
    }

    /// <summary>
    /// Starts from the company discovery result, copied into a case-insensitive dictionary, then
    /// sets fixed guidance keys. These overwrite any discovery entries with the same names.
    /// </summary>
    public IDictionary<string, object> ReadCompanyAiContext(IDictionary<string, object> command)
    {
        var result = new Dictionary<string, object>(RunCompanyDiscovery(command), StringComparer.OrdinalIgnoreCase);
        result["profileType"] = "telronex-company-ai-context";
        result["starterCommands"] = new object[] { "read-company-ai-context", "read-field-catalog", "validate-command", "suggest-command-fixes", "explain-command-error" };
        result["workflowHints"] = new object[]
        {
            "Sales flow: quotation -> sales order -> delivery order -> sales invoice -> AR payment.",
            "Purchase flow: purchase order -> goods received note -> purchase invoice -> AP payment.",
            "AP invoice can derive account/project/tax from previous creditor transactions when no default exists.",
            "AR/AP payment knock-off needs outstanding document keys before save.",
            "Stock adjustment, journal, payment, refund, credit note, and delete are high-risk workflows."
        };
        result["masterDataCreationSequences"] = MasterDataCreationSequences();
        result["safetyRules"] = new object[]
        {
            "Call read-field-catalog before using unfamiliar fields.",
            "Call validate-command before risky write commands.",
            "Call suggest-command-fixes when validation fails or a master value is missing.",
            "Use validateOnly=true for proposed writes that need human approval.",
            "After save, inspect readBack and run get/detail command when readBack.attempted is false."
        };
        return result;
    }

    /// <summary>
    /// Returns four entity sequences in a fixed order: chart account, debtor, creditor, item. Each
    /// sequence lists its steps in the order they are meant to be followed.
    /// </summary>
    private static object[] MasterDataCreationSequences()
    {
        return new object[]
        {
            Sequence("chart-account",
                "Create normal GL parent/control accounts before dependent masters.",
                "Do not create debtor/creditor accounts as plain GL rows; create them through create-debtor/create-creditor so TelroNex sets SDR/SCR correctly.",
                "Preserve TelroNex special account type source codes such as SBK, SFA, SAD, SRE, SDR, and SCR, then read back SpecialAccType after save."),
            Sequence("debtor",
                "Create required GL debtor control account, currency, tax entity/code, area, debtor type, sales agent, price category, and credit term first when those values are used.",
                "Create debtor through TelroNex debtor SDK, not SQL.",
                "Save master fields plus registrationNo, website, taxEntityID, debtorType, area, salesAgent, displayTerm, priceCategory, creditLimit, overdueLimit, statementType, branches, contacts, and UDF values when supplied.",
                "Read back get-debtor-detail and verify fields/tables, especially BranchTable and ContactTable."),
            Sequence("creditor",
                "Create required GL creditor control account, currency, tax entity/code, area, creditor type, purchase agent, and credit term first when those values are used.",
                "Create creditor through TelroNex creditor SDK, not SQL.",
                "Save master fields plus registrationNo, website, taxEntityID, creditorType, area, purchaseAgent, displayTerm, creditLimit, overdueLimit, branches, contacts, and UDF values when supplied.",
                "Read back get-creditor-detail and verify fields/tables."),
            Sequence("item",
                "Create stock maintenance values first: item group, item type, UOM, brand, category, location, tax code, tariff, and related reference values.",
                "When cloning from a template item, clear copied template child tables before inserting requested child rows.",
                "Write exact ItemUomTable rows first; do not keep TelroNex template blank UOM rows.",
                "Then write subCodes, priceBooks, customerPrices, supplierPrices, openingBalances, bomRows, replacements, batch/serial/UDF rows where supported.",
                "Read back get-stock-item-detail and verify UOM count and child table counts after save.")
        };
    }

    /// <summary>
    /// Wraps one sequence as an entity name plus its ordered step array.
    /// </summary>
    private static IDictionary<string, object> Sequence(string name, params string[] steps)
    {
        return new Dictionary<string, object>
        {
            { "entity", name },
            { "steps", steps }
        };
    }

    /// <summary>
    /// A cache hit needs a non-null cache, a matching company/database key and an age under
    /// IntelligenceCacheTtlSeconds; otherwise the catalog is rebuilt. The mode is added to each
    /// returned copy and never stored in the shared cache.
    /// </summary>
    public IDictionary<string, object> ReadFieldCatalog(IDictionary<string, object> command)
    {
        var mode = NormalizeSafetyMode(GetString(command, "mode", "fast"));
        var cacheKey = BuildFieldCatalogCacheKey();
        // The lock covers both the check and the rebuild, so concurrent callers wait for a single
        // build instead of each replacing the cache.
        lock (FieldCatalogLock)
        {
            var age = DateTime.UtcNow - fieldCatalogCachedAtUtc;
            if (fieldCatalogCache != null && string.Equals(fieldCatalogCacheKey, cacheKey, StringComparison.Ordinal) && age.TotalSeconds < IntelligenceCacheTtlSeconds)
            {
                var cached = CloneTopLevelWithCache(fieldCatalogCache, true);
                cached["mode"] = mode;
                return cached;
            }

            fieldCatalogCache = BuildFieldCatalog();
            fieldCatalogCacheKey = cacheKey;
            fieldCatalogCachedAtUtc = DateTime.UtcNow;
            // Callers get a shallow copy with cache.used set to false, so adding keys to the
            // result does not alter the cached dictionary.
            var fresh = CloneTopLevelWithCache(fieldCatalogCache, false);
            fresh["mode"] = mode;
            return fresh;
        }
    }

    public IDictionary<string, object> ValidateCommand(IDictionary<string, object> command)
    {
        // Delegates to the shared validation report builder with no extra handling.
        return BuildValidationReport(command);
    }

    /// <summary>
    /// The target type and suggestions both come from the command; LimitSuggestions caps the list
    /// before it is turned into an array.
    /// </summary>
    public IDictionary<string, object> SuggestCommandFixes(IDictionary<string, object> command)
    {
        var targetType = GetValidationTargetType(command);
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "targetType", targetType },
            { "suggestions", LimitSuggestions(BuildSuggestions(command)).ToArray() },
            { "warnings", new object[] { "Suggestions are safe guidance only. Confirm values with validation before saving." } }
        };
    }

    /// <summary>
    /// Returns the same fixed response for every command; the argument is not read.
    /// </summary>
    public IDictionary<string, object> ExplainCommandError(IDictionary<string, object> command)
    {
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "message", "No diagnostic mapping found yet." },
            { "hints", new object[] { "Run read-company-ai-context and validate-command before risky writes." } }
        };
    }

    /// <summary>
    /// Null company or database values become empty strings. The fixed suffix is part of the key,
    /// so changing it makes every cached catalog miss.
    /// </summary>
    private string BuildFieldCatalogCacheKey()
    {
        return (config.CompanyId ?? "") + "|" + (config.Database ?? "") + "|v1";
    }

    /// <summary>
    /// Only the top level is copied; nested values are still shared with the source. Any existing
    /// cache entry is replaced with the hit flag and the TTL.
    /// </summary>
    private static IDictionary<string, object> CloneTopLevelWithCache(IDictionary<string, object> source, bool cacheUsed)
    {
        var result = new Dictionary<string, object>(source, StringComparer.OrdinalIgnoreCase);
        result["cache"] = new Dictionary<string, object>
        {
            { "used", cacheUsed },
            { "ttlSeconds", IntelligenceCacheTtlSeconds }
        };
        return result;
    }
}
