/*
 * Builds TelroNex GL cash book documents through reflection, and answers company-context,
 * field-catalog and command-guidance requests. BuildGLCashBook creates a CashBookCommand and adds
 * a cash book of the named type. It copies header values from the command dictionary, then adds
 * detail lines before payment rows, because the sum of the detail amounts becomes the default
 * payment amount. It then recalculates totals, validates, optionally saves and returns a flat
 * result dictionary. Line and payment arrays come from CashBookLineObjects, which accepts several
 * key aliases. ReadFieldCatalog reuses a catalog cached under FieldCatalogLock, keyed by company
 * and database, and returns a top-level copy tagged with cache details.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using NativeMessageBox = System.Windows.Forms.MessageBox;
using NativeDialogResult = System.Windows.MessageBoxResult;
using NativeMessageBoxButtons = System.Windows.MessageBoxButton;
using NativeMessageBoxIcon = System.Windows.MessageBoxImage;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Returns a dictionary describing the cash book after validation, and after saving when save
    /// is true. resultName and cashBookTypeName are echoed into the result. Any missing SDK method,
    /// empty line array, non-positive amount or false validation throws instead of returning a
    /// partial result.
    /// </summary>
    private IDictionary<string, object> BuildGLCashBook(IDictionary<string, object> command, bool save, string cashBookTypeName, string resultName)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        object cashBookCommand = CreateTelroNexCommand(commandType);
        object cashBookType = ParseEnum("TelroNex.GL.CashBook.CashBookType", cashBookTypeName);
        // Looks up the public AddNew overload that takes exactly the parsed enum's runtime type.
        // If that overload is not found, the method throws before any cash book exists.
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { cashBookType.GetType() }, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew(CashBookType)");
        object cashBook = Invoke(addNew, cashBookCommand, new object[] { cashBookType });

        // When the command has no docDate, today's date is formatted as an invariant yyyy-MM-dd
        // string and then parsed back by ParseDate. Both paths therefore go through the same
        // parser.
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
        // Both key spellings are tried against the same TaxEntityID property, with the lower-case
        // "Id" spelling handled second.
        SetPropertyIfCommandValue(cashBook, "TaxEntityID", command, "taxEntityId");
        SetPropertyIfCommandValue(cashBook, "PayTo", command, "payTo");
        SetPropertyIfCommandValue(cashBook, "ReceiveFrom", command, "receiveFrom");
        SetPropertyIfCommandValue(cashBook, "PostDetailDesc", command, "postDetailDesc");
        // The report is kept until the result is built, where AddNativeFieldWriteResult adds it to
        // the output.
        NativeFieldWriteReport nativeFields = ApplyNativeMasterFields(cashBook, command);
        string dealWith = Optional(command, "dealWith", "");
        // For a CashPayment (compared case-insensitively) that has dealWith but no payTo, PayTo
        // falls back to dealWith. For example, dealWith "Supplier A" with no payTo writes
        // "Supplier A" into PayTo. Any other type name skips this block.
        if (String.Equals(cashBookTypeName, "CashPayment", StringComparison.OrdinalIgnoreCase)
            && !String.IsNullOrEmpty(dealWith)
            && String.IsNullOrEmpty(Optional(command, "payTo", "")))
        {
            SetPropertyIfExists(cashBook, "PayTo", dealWith);
        }
        // This mirrors the payment rule for receipts. A CashReceipt with dealWith but no
        // receiveFrom copies dealWith into ReceiveFrom.
        if (String.Equals(cashBookTypeName, "CashReceipt", StringComparison.OrdinalIgnoreCase)
            && !String.IsNullOrEmpty(dealWith)
            && String.IsNullOrEmpty(Optional(command, "receiveFrom", "")))
        {
            SetPropertyIfExists(cashBook, "ReceiveFrom", dealWith);
        }

        // Details must come first because their summed amount is the default payment. For example,
        // lines of 100 and 50 return 150, and a command without paymentAmount then gets one
        // payment row of 150.
        decimal totalAmount = AddGLCashBookDetails(cashBook, command, cashBookTypeName);
        AddGLCashBookPaymentDetails(cashBook, command, totalAmount);
        // Both recalculation calls are skipped silently if the cash book type lacks them. They run
        // before Validate, so validation sees the updated totals.
        InvokeNoArgIfExists(cashBook, "RecalculateNetTotal");
        InvokeNoArgIfExists(cashBook, "UpdateTotalPayment");

        MethodInfo validate = cashBook.GetType().GetMethod("Validate", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (validate == null) throw new MissingMethodException(cashBook.GetType().FullName, "Validate()");
        object validateResult = Invoke(validate, cashBook, null);
        // Only a boolean false fails here. A true result, a null result or a result of another
        // type lets the build continue.
        if (validateResult is bool && !(bool)validateResult)
        {
            throw new InvalidOperationException("TelroNex CashBook.Validate returned false.");
        }
        // Without save the document stays unsaved, so DocKey and similar values in the result
        // reflect only the in-memory object.
        if (save)
        {
            InvokeNoArg(cashBook, "Save");
        }

        // Each SDK property is read back and turned into a string with Convert.ToString, so
        // numeric totals appear as text in the result.
        Dictionary<string, object> cashResult = new Dictionary<string, object>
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
        AddNativeFieldWriteResult(cashResult, nativeFields, cashBook);
        // The detail and payment tables are passed on only when the property really is a
        // DataTable. Otherwise the helpers receive null.
        AddLineItems(cashResult, GetProperty(cashBook, "DataTableDetail") as DataTable);
        AddNamedTableItems(cashResult, "paymentLines", GetProperty(cashBook, "DataTablePayment") as DataTable);
        return cashResult;
    }

    /// <summary>
    /// Clears existing details, then adds either every supplied line or one default line. It
    /// returns the sum of the amounts added, which the caller uses as the default payment amount.
    /// </summary>
    private decimal AddGLCashBookDetails(object cashBook, IDictionary<string, object> command, string cashBookTypeName)
    {
        InvokeNoArgIfExists(cashBook, "ClearDetails");
        List<IDictionary<string, object>> lines = CashBookLineObjects(command, "lines", "details");
        decimal total = 0m;

        // A null value means neither "lines" nor "details" was supplied, so the single-line
        // fallback below runs. A supplied but empty array throws instead of falling back.
        if (lines != null)
        {
            if (lines.Count == 0)
            {
                throw new InvalidOperationException("Cash book lines cannot be empty.");
            }
            for (int i = 0; i < lines.Count; i++)
            {
                IDictionary<string, object> line = lines[i];
                string accNo = CashBookLineRequired(line, "accNo", "accountNo");
                decimal lineAmount = LineDecimal(line, "amount", "lineAmount", "taxableAmount", "taxableAmt");
                if (lineAmount <= 0m) throw new InvalidOperationException("Cash book line " + (i + 1).ToString(CultureInfo.InvariantCulture) + " amount must be greater than zero.");
                AddGLCashBookDetail(cashBook, line, accNo, lineAmount);
                total += lineAmount;
            }
            return total;
        }

        // The single-line fallback takes its account from accNo or accountNo. If neither is
        // present, it uses the default purchase code for CashPayment and the default sale code for
        // every other type.
        string defaultLineAccNo = OptionalAny(command, new string[] { "accNo", "accountNo" }, "");
        if (String.IsNullOrEmpty(defaultLineAccNo))
        {
            defaultLineAccNo = String.Equals(cashBookTypeName, "CashPayment", StringComparison.OrdinalIgnoreCase) ? GetDefaultPurchaseCode() : GetDefaultSaleCode();
        }
        Dictionary<string, object> defaultLine = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // The whole command is copied into a case-insensitive dictionary. Header keys such as
        // description or projNo therefore also fill the single detail row.
        foreach (KeyValuePair<string, object> kv in command) defaultLine[kv.Key] = kv.Value;
        // If the command has no amount, the default line is added with an amount of 1.
        decimal amount = ParseDecimal(Optional(command, "amount", "1"));
        if (amount <= 0m) throw new InvalidOperationException("Cash book amount must be greater than zero.");
        AddGLCashBookDetail(cashBook, defaultLine, defaultLineAccNo, amount);
        return amount;
    }

    /// <summary>
    /// Adds one detail row and fills it. AccNo is required on the row, while the other named fields
    /// are written only when both the value and the property exist.
    /// </summary>
    private void AddGLCashBookDetail(object cashBook, IDictionary<string, object> line, string accNo, decimal amount)
    {
        MethodInfo addDetail = cashBook.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(cashBook.GetType().FullName, "AddDetail()");
        object row = Invoke(addDetail, cashBook, null);
        SetProperty(row, "AccNo", accNo);
        SetPropertyIfLineValueIfExists(row, "Description", line, "description", "lineDescription");
        SetPropertyIfLineValueIfExists(row, "FurtherDescription", line, "furtherDescription", "desc2");
        SetPropertyIfLineValueIfExists(row, "ProjNo", line, "projNo", "projectNo");
        SetPropertyIfLineValueIfExists(row, "DeptNo", line, "deptNo", "departmentNo");
        SetPropertyIfLineValueIfExists(row, "SalesAgent", line, "salesAgent");
        SetPropertyIfLineValueIfExists(row, "TaxCode", line, "taxCode");
        SetPropertyIfLineValueIfExists(row, "TaxRefNo", line, "taxRefNo");
        // The same amount goes to TaxableAmount and Amount, on whichever of them the row type has.
        SetPropertyIfExists(row, "TaxableAmount", amount);
        SetPropertyIfExists(row, "Amount", amount);
        // Native detail fields are applied after the named fields and before EndEdit, so any
        // changes they make are committed with the row.
        ApplyNativeDetailFields(row, line);
        InvokeNoArgIfExists(row, "EndEdit");
    }

    /// <summary>
    /// Clears existing payment rows, then adds either every supplied payment or one default payment
    /// for the detail total.
    /// </summary>
    private void AddGLCashBookPaymentDetails(object cashBook, IDictionary<string, object> command, decimal totalAmount)
    {
        InvokeNoArgIfExists(cashBook, "ClearPaymentDetails");
        List<IDictionary<string, object>> payments = CashBookLineObjects(command, "payments", "paymentDetails");
        if (payments != null)
        {
            if (payments.Count == 0)
            {
                throw new InvalidOperationException("Cash book payment details cannot be empty.");
            }
            for (int i = 0; i < payments.Count; i++)
            {
                IDictionary<string, object> payment = payments[i];
                // The amount keys are tried in this order, so paymentAmount is used ahead of a
                // generic amount key on the same entry.
                decimal paymentAmount = LineDecimal(payment, "paymentAmount", "paymentAmt", "amount");
                if (paymentAmount <= 0m) throw new InvalidOperationException("Cash book payment detail " + (i + 1).ToString(CultureInfo.InvariantCulture) + " amount must be greater than zero.");
                AddGLCashBookPaymentDetail(cashBook, payment, paymentAmount);
            }
            return;
        }

        Dictionary<string, object> defaultPayment = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, object> kv in command) defaultPayment[kv.Key] = kv.Value;
        // If the command has no paymentAmount, the payment uses the detail total, formatted with
        // the invariant culture so ParseDecimal reads it back. For example, 150.50m becomes
        // "150.50".
        decimal paidAmount = ParseDecimal(Optional(command, "paymentAmount", totalAmount.ToString(CultureInfo.InvariantCulture)));
        if (paidAmount <= 0m) throw new InvalidOperationException("Cash book payment amount must be greater than zero.");
        AddGLCashBookPaymentDetail(cashBook, defaultPayment, paidAmount);
    }

    /// <summary>
    /// Adds one payment row. Unlike the optional bank and cheque fields, PaymentMethod and
    /// PaymentAmount are written through SetProperty rather than the exists-checking setters.
    /// </summary>
    private void AddGLCashBookPaymentDetail(object cashBook, IDictionary<string, object> payment, decimal amount)
    {
        MethodInfo addPaymentDetail = cashBook.GetType().GetMethod("AddPaymentDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addPaymentDetail == null) throw new MissingMethodException(cashBook.GetType().FullName, "AddPaymentDetail()");
        object row = Invoke(addPaymentDetail, cashBook, null);
        // The payment method is taken from paymentMethod, method or code, in that order, and falls
        // back to the first payment method GetFirstPaymentMethod returns.
        SetProperty(row, "PaymentMethod", LineOptional(payment, GetFirstPaymentMethod(), "paymentMethod", "method", "code"));
        SetPropertyIfLineValueIfExists(row, "PaymentBy", payment, "paymentBy");
        SetPropertyIfLineValueIfExists(row, "ChequeNo", payment, "chequeNo", "chequeNumber");
        SetPropertyIfLineValueIfExists(row, "BankChargeTaxCode", payment, "bankChargeTaxCode");
        SetPropertyIfLineValueIfExists(row, "BankChargeProjNo", payment, "bankChargeProjNo", "bankChargeProjectNo");
        SetPropertyIfLineValueIfExists(row, "BankChargeDeptNo", payment, "bankChargeDeptNo", "bankChargeDepartmentNo");
        SetPropertyIfLineValueIfExists(row, "BankCharge", payment, "bankCharge");
        SetProperty(row, "PaymentAmount", amount);
        ApplyNativeDetailFields(row, payment);
        InvokeNoArgIfExists(row, "EndEdit");
    }

    /// <summary>
    /// Returns null when none of the keys holds a non-null value, which lets callers tell "not
    /// supplied" from an empty list. Error messages always name the first key, even when an alias
    /// was the key that matched.
    /// </summary>
    private static List<IDictionary<string, object>> CashBookLineObjects(IDictionary<string, object> command, params string[] keys)
    {
        object value = null;
        foreach (string key in keys)
        {
            // The loop stops at the first key whose value is non-null. The reset below keeps a
            // null found under an earlier key from being mistaken for a match.
            if (command.TryGetValue(key, out value) && value != null) break;
            value = null;
        }
        if (value == null) return null;
        // A string is rejected explicitly because a string is itself IEnumerable and would
        // otherwise pass the array check below, character by character.
        if (value is string) throw new FormatException("Cash book " + keys[0] + " must be an array.");
        IEnumerable enumerable = value as IEnumerable;
        if (enumerable == null) throw new FormatException("Cash book " + keys[0] + " must be an array.");
        List<IDictionary<string, object>> result = new List<IDictionary<string, object>>();
        foreach (object item in enumerable)
        {
            IDictionary<string, object> map = item as IDictionary<string, object>;
            // Every entry must already be an IDictionary<string, object>. A single entry of
            // another kind fails the whole array, with no partial list returned.
            if (map == null) throw new FormatException("Each cash book " + keys[0] + " entry must be an object.");
            result.Add(map);
        }
        return result;
    }

    /// <summary>
    /// Returns the first value found under any of the names. A blank or whitespace-only value
    /// counts as missing, and the error names the first name given.
    /// </summary>
    private static string CashBookLineRequired(IDictionary<string, object> line, params string[] names)
    {
        string value = LineOptional(line, "", names);
        if (String.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("Missing cash book line value: " + names[0]);
        }
        return value;
    }

    /// <summary>
    /// Starts from the company discovery result, copied into a case-insensitive dictionary, and
    /// then overwrites fixed guidance keys on it. A discovery entry with the same name as one of
    /// these keys is therefore replaced.
    /// </summary>
    public IDictionary<string, object> ReadCompanyAiContext(IDictionary<string, object> command)
    {
        Dictionary<string, object> context = new Dictionary<string, object>(RunCompanyDiscovery(command), StringComparer.OrdinalIgnoreCase);
        context["profileType"] = "telronex-company-ai-context";
        context["starterCommands"] = new object[]
        {
            "read-company-ai-context",
            "read-field-catalog",
            "validate-command",
            "suggest-command-fixes",
            "explain-command-error"
        };
        context["workflowHints"] = new object[]
        {
            "Sales flow: quotation -> sales order -> delivery order -> sales invoice -> AR payment.",
            "Purchase flow: purchase order -> goods received note -> purchase invoice -> AP payment.",
            "AP invoice can derive account/project/tax from previous creditor transactions when no default exists.",
            "AR/AP payment knock-off needs outstanding document keys before save.",
            "Stock adjustment, journal, payment, refund, credit note, and delete are high-risk workflows."
        };
        context["masterDataCreationSequences"] = MasterDataCreationSequences();
        context["safetyRules"] = new object[]
        {
            "Call read-field-catalog before using unfamiliar fields.",
            "Call validate-command before risky write commands.",
            "Call suggest-command-fixes when validation fails or a master value is missing.",
            "Use validateOnly=true for proposed writes that need human approval.",
            "After save, inspect readBack and run get/detail command when readBack.attempted is false."
        };
        return context;
    }

    /// <summary>
    /// Returns fixed ordered step lists for four entity kinds: chart-account, debtor, creditor and
    /// item. They are rebuilt on each call and do not depend on company data.
    /// </summary>
    private static object[] MasterDataCreationSequences()
    {
        return new object[]
        {
            Sequence("chart-account", new string[]{
                "Create normal GL parent/control accounts before dependent masters.",
                "Do not create debtor/creditor accounts as plain GL rows; create them through create-debtor/create-creditor so TelroNex sets SDR/SCR correctly.",
                "Preserve TelroNex special account type source codes such as SBK, SFA, SAD, SRE, SDR, and SCR, then read back SpecialAccType after save."
            }),
            Sequence("debtor", new string[]{
                "Create required GL debtor control account, currency, tax entity/code, area, debtor type, sales agent, price category, and credit term first when those values are used.",
                "Create debtor through TelroNex debtor SDK, not SQL.",
                "Save master fields plus registrationNo, website, taxEntityID, debtorType, area, salesAgent, displayTerm, priceCategory, creditLimit, overdueLimit, statementType, branches, contacts, and UDF values when supplied.",
                "Read back get-debtor-detail and verify fields/tables, especially BranchTable and ContactTable."
            }),
            Sequence("creditor", new string[]{
                "Create required GL creditor control account, currency, tax entity/code, area, creditor type, purchase agent, and credit term first when those values are used.",
                "Create creditor through TelroNex creditor SDK, not SQL.",
                "Save master fields plus registrationNo, website, taxEntityID, creditorType, area, purchaseAgent, displayTerm, creditLimit, overdueLimit, branches, contacts, and UDF values when supplied.",
                "Read back get-creditor-detail and verify fields/tables."
            }),
            Sequence("item", new string[]{
                "Create stock maintenance values first: item group, item type, UOM, brand, category, location, tax code, tariff, and related reference values.",
                "When cloning from a template item, clear copied template child tables before inserting requested child rows.",
                "Write exact ItemUomTable rows first; do not keep TelroNex template blank UOM rows.",
                "Then write subCodes, priceBooks, customerPrices, supplierPrices, openingBalances, bomRows, replacements, batch/serial/UDF rows where supported.",
                "Read back get-stock-item-detail and verify UOM count and child table counts after save."
            })
        };
    }

    /// <summary>
    /// Wraps a name and its steps in the entity/steps shape used by MasterDataCreationSequences.
    /// </summary>
    private static IDictionary<string, object> Sequence(string name, string[] steps)
    {
        return new Dictionary<string, object>
        {
            { "entity", name },
            { "steps", steps }
        };
    }

    /// <summary>
    /// The catalog is reused when a cached copy exists for the same company/database key and is
    /// younger than IntelligenceCacheTtlSeconds. Otherwise it is rebuilt. The mode value is only
    /// echoed back and is never part of the cache key.
    /// </summary>
    public IDictionary<string, object> ReadFieldCatalog(IDictionary<string, object> command)
    {
        string mode = NormalizeSafetyMode(GetString(command, "mode", "fast"));
        string key = BuildFieldCatalogCacheKey();
        lock (FieldCatalogLock)
        {
            TimeSpan age = DateTime.UtcNow - fieldCatalogCachedAtUtc;
            if (fieldCatalogCache != null
                && String.Equals(fieldCatalogCacheKey, key, StringComparison.Ordinal)
                && age.TotalSeconds < IntelligenceCacheTtlSeconds)
            {
                // The cached dictionary is cloned at the top level, so the mode and cache keys
                // added to the copy never change the shared cache. Nested values are still shared.
                IDictionary<string, object> cached = CloneTopLevelWithCache(fieldCatalogCache, true);
                cached["mode"] = mode;
                return cached;
            }

            // The rebuild happens inside the lock, so concurrent callers wait for one rebuild
            // instead of building the catalog in parallel.
            fieldCatalogCache = BuildFieldCatalog();
            fieldCatalogCacheKey = key;
            fieldCatalogCachedAtUtc = DateTime.UtcNow;
            IDictionary<string, object> fresh = CloneTopLevelWithCache(fieldCatalogCache, false);
            fresh["mode"] = mode;
            return fresh;
        }
    }

    public IDictionary<string, object> ValidateCommand(IDictionary<string, object> command)
    {
        return BuildValidationReport(command);
    }

    /// <summary>
    /// The suggestions are passed through LimitSuggestions before being returned as an array, and a
    /// fixed warning is always attached.
    /// </summary>
    public IDictionary<string, object> SuggestCommandFixes(IDictionary<string, object> command)
    {
        string targetType = GetValidationTargetType(command);
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "targetType", targetType },
            { "suggestions", LimitSuggestions(BuildSuggestions(command)).ToArray() },
            { "warnings", new object[] { "Suggestions are safe guidance only. Confirm values with validation before saving." } }
        };
    }

    /// <summary>
    /// Returns the same fixed response whatever the command contains.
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

    private string BuildFieldCatalogCacheKey()
    {
        // A null CompanyId or Database becomes an empty segment. For example, company "C1" with a
        // null database gives the key "C1||v1".
        return (config.CompanyId ?? "") + "|" + (config.Database ?? "") + "|v1";
    }

    /// <summary>
    /// Copies the top-level entries into a case-insensitive dictionary and adds a cache entry
    /// recording whether the cache was used and the configured TTL.
    /// </summary>
    private static IDictionary<string, object> CloneTopLevelWithCache(IDictionary<string, object> source, bool cacheUsed)
    {
        Dictionary<string, object> clone = new Dictionary<string, object>(source, StringComparer.OrdinalIgnoreCase);
        clone["cache"] = new Dictionary<string, object>
        {
            { "used", cacheUsed },
            { "ttlSeconds", IntelligenceCacheTtlSeconds }
        };
        return clone;
    }
}
