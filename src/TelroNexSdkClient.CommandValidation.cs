/*
 * Builds dry-run validation reports and field suggestions for write commands, and exposes
 * reflective read and save entry points over debtor, creditor, item, default-account,
 * payment-method and General Maintenance data. A validation request is resolved to a target
 * command type and a payload dictionary. Per-type rules then append check dictionaries to a shared
 * list, and the report's readiness flag is derived from those checks. The small helpers below
 * (HasText, GetString, GetRows, GetDecimal) are what every rule uses to read loosely typed
 * dictionary values. The public read methods look up data-access methods by name through
 * reflection and throw MissingMethodException when the expected signature is not found.
 */
using System;
using System.Data;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Produces a report whose top-level "ok" only means the report was built; whether the payload
    /// can be saved is carried by "readyToSave". The target type is matched with case-sensitive
    /// equality, so "Create-AP-Invoice" falls into the generic branch.
    /// </summary>
    private static IDictionary<string, object> BuildValidationReport(IDictionary<string, object> command)
    {
        var targetType = GetValidationTargetType(command);
        // The mode comes from safetyMode, then mode, then "safe", and is normalized. It is echoed
        // in the report, but none of the branches below read it.
        var mode = NormalizeSafetyMode(GetString(command, "safetyMode", GetString(command, "mode", "safe")));
        // When the command has no dictionary under "payload", the command itself is validated, so
        // fields may sit at the top level.
        var payload = GetValidationPayload(command);
        var checks = new List<object>();
        var warnings = new List<object>();
        var suggestions = new List<object>();
        // Risk is computed from the raw target type, so an empty type yields "unknown".
        var risk = RiskForCommand(targetType);

        // A blank or whitespace type records a failing "type" check, which forces readyToSave to
        // false.
        if (string.IsNullOrWhiteSpace(targetType))
        {
            checks.Add(Check("type", false, "Target command type is required. Use targetType when calling validate-command."));
            warnings.Add("Cannot validate without targetType.");
        }
        else if (targetType == "create-ap-invoice")
        {
            RequireField(payload, checks, "creditorCode", "Creditor/supplier is required.");
            RequireField(payload, checks, "docDate", "Document date is required.");
            RequireLines(payload, checks, "lines", "AP invoice needs at least one detail line.");
            // Passes as soon as any single line has either accountNo or itemCode; other lines are
            // not checked.
            RequireAnyLineField(payload, checks, new[] { "accountNo", "itemCode" }, "AP invoice line should include accountNo or itemCode.");
            suggestions.Add(Suggestion("accountNo", "previous transactions", "Use previous creditor purchase account when no default account exists.", 0.6));
            suggestions.Add(Suggestion("project", "previous transactions", "Use previous creditor/project pattern when project is missing.", 0.5));
            suggestions.Add(Suggestion("taxCode", "previous transactions", "Use creditor/item tax pattern when tax code is missing.", 0.5));
        }
        else if (targetType == "create-cash-sale")
        {
            RequireField(payload, checks, "debtorCode", "Debtor/customer is required.");
            RequireField(payload, checks, "docDate", "Document date is required.");
            RequireLines(payload, checks, "lines", "Cash sale needs at least one item/detail line.");
            // Payment rows are checked the same way as lines, so a cash sale without payments
            // fails this check.
            RequireLines(payload, checks, "payments", "Cash sale should include payment rows unless intentionally saved as credit sale.");
            RequireAnyLineField(payload, checks, new[] { "itemCode", "accountNo" }, "Cash sale line should include itemCode or accountNo.");
            suggestions.Add(Suggestion("paymentMethod", "read-payment-methods", "Use read-payment-methods when payment method is missing or rejected.", 0.7));
        }
        else if (targetType == "create-ap-payment")
        {
            RequireField(payload, checks, "creditorCode", "Creditor/supplier is required.");
            RequireField(payload, checks, "docDate", "Payment date is required.");
            RequireField(payload, checks, "paymentMethod", "Payment method is required.");
            // The amount check accepts either a scalar amount field or at least one payment row.
            RequirePaymentAmount(payload, checks);
            suggestions.Add(Suggestion("knockOffDocuments", "read-ap-outstanding-documents", "Call read-ap-outstanding-documents before payment knock-off.", 0.8));
            suggestions.Add(Suggestion("paymentMethod", "read-payment-methods", "Use read-payment-methods to select a valid TelroNex payment method.", 0.8));
        }
        else if (targetType == "create-ar-payment")
        {
            RequireField(payload, checks, "debtorCode", "Debtor/customer is required.");
            RequireField(payload, checks, "docDate", "Payment date is required.");
            RequireField(payload, checks, "paymentMethod", "Payment method is required.");
            RequirePaymentAmount(payload, checks);
            suggestions.Add(Suggestion("knockOffDocuments", "read-ar-outstanding-documents", "Call read-ar-outstanding-documents before payment knock-off.", 0.8));
            suggestions.Add(Suggestion("paymentMethod", "read-payment-methods", "Use read-payment-methods to select a valid TelroNex payment method.", 0.8));
        }
        else if (targetType == "create-journal-entry")
        {
            RequireField(payload, checks, "docDate", "Journal date is required.");
            RequireLines(payload, checks, "lines", "Journal entry needs debit and credit lines.");
            // Balance is checked separately from line presence, so an empty journal reports two
            // failed checks.
            RequireBalancedJournal(payload, checks);
        }
        else if (targetType == "create-stock-adjustment")
        {
            RequireField(payload, checks, "docDate", "Stock adjustment date is required.");
            RequireLines(payload, checks, "lines", "Stock adjustment needs item lines.");
            RequireAnyLineField(payload, checks, new[] { "itemCode" }, "Stock adjustment line must include itemCode.");
        }
        else
        {
            // Unmatched types only get the docDate check plus a warning naming the type.
            warnings.Add("No specific validation map exists for " + targetType + "; only generic checks were applied.");
            RequireField(payload, checks, "docDate", "Document date is normally required.");
        }

        // Readiness starts true only when some check was recorded, and the loop then turns it
        // false at the first failed check.
        var readyToSave = checks.Count > 0;
        foreach (var item in checks)
        {
            var check = item as IDictionary<string, object>;
            // The bool stored by Check is converted with the invariant culture, so false becomes
            // "False" and is compared case-insensitively. Entries that are not dictionaries, or
            // that lack "ok", are skipped.
            if (check != null && check.ContainsKey("ok") && System.Convert.ToString(check["ok"], CultureInfo.InvariantCulture).Equals("False", StringComparison.OrdinalIgnoreCase))
            {
                readyToSave = false;
                break;
            }
        }

        // Lists are returned as arrays, so callers get fixed snapshots of the checks, warnings and
        // suggestions.
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "targetType", targetType },
            { "mode", mode },
            { "readyToSave", readyToSave },
            { "risk", risk },
            { "checks", checks.ToArray() },
            { "warnings", warnings.ToArray() },
            { "suggestions", suggestions.ToArray() }
        };
    }

    /// <summary>
    /// Resolves the type in priority order: targetType, then commandType, then payload "type", then
    /// command "type". A "validate-command" value at either type position is ignored so the
    /// validator never targets itself. Example: { type: "validate-command", payload: { type:
    /// "create-cash-sale" } } returns "create-cash-sale".
    /// </summary>
    private static string GetValidationTargetType(IDictionary<string, object> command)
    {
        var targetType = GetString(command, "targetType", null);
        if (!string.IsNullOrWhiteSpace(targetType)) return targetType;

        targetType = GetString(command, "commandType", null);
        if (!string.IsNullOrWhiteSpace(targetType)) return targetType;

        // Without a nested payload this returns the command itself, so the payload "type" check
        // then reads the same value as the final command "type" check.
        var payload = GetValidationPayload(command);
        targetType = GetString(payload, "type", null);
        if (!string.IsNullOrWhiteSpace(targetType) && !targetType.Equals("validate-command", StringComparison.OrdinalIgnoreCase)) return targetType;

        targetType = GetString(command, "type", null);
        // Null or a self-reference returns an empty string rather than null. Whitespace is
        // returned as-is and caught by the blank check in BuildValidationReport.
        if (targetType == null || targetType.Equals("validate-command", StringComparison.OrdinalIgnoreCase)) return "";
        return targetType;
    }

    /// <summary>
    /// A null command yields a new empty dictionary, so callers never receive null.
    /// </summary>
    private static IDictionary<string, object> GetValidationPayload(IDictionary<string, object> command)
    {
        object payload;
        if (command != null && command.TryGetValue("payload", out payload) && payload is IDictionary<string, object>)
        {
            return (IDictionary<string, object>)payload;
        }
        return command ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Payments, journals and stock adjustments are "high", AP invoices and cash sales are
    /// "medium", and everything else, including an empty type, is "unknown".
    /// </summary>
    private static string RiskForCommand(string targetType)
    {
        if (targetType == "create-ap-payment" || targetType == "create-ar-payment" || targetType == "create-journal-entry" || targetType == "create-stock-adjustment")
        {
            return "high";
        }
        if (targetType == "create-ap-invoice" || targetType == "create-cash-sale")
        {
            return "medium";
        }
        return "unknown";
    }

    /// <summary>
    /// Trims and lower-cases the mode. Only fast, safe and strict are kept; null, blank or any
    /// other value becomes "safe". Example: " STRICT " becomes "strict".
    /// </summary>
    private static string NormalizeSafetyMode(string mode)
    {
        var normalized = (mode ?? "").Trim().ToLowerInvariant();
        if (normalized == "fast" || normalized == "safe" || normalized == "strict")
        {
            return normalized;
        }
        return "safe";
    }

    /// <summary>
    /// Truncates to the first IntelligenceSuggestionLimit entries, keeping their order. A null list
    /// becomes a new empty list, and a list at or under the limit is returned as the same instance.
    /// </summary>
    private static List<IDictionary<string, object>> LimitSuggestions(List<IDictionary<string, object>> suggestions)
    {
        if (suggestions == null || suggestions.Count <= IntelligenceSuggestionLimit)
        {
            return suggestions ?? new List<IDictionary<string, object>>();
        }
        return suggestions.GetRange(0, IntelligenceSuggestionLimit);
    }

    private static void RequireField(IDictionary<string, object> payload, List<object> checks, string field, string message)
    {
        // Whitespace-only values count as missing, because HasText uses IsNullOrWhiteSpace.
        checks.Add(Check(field, HasText(payload, field), message));
    }

    private static void RequireLines(IDictionary<string, object> payload, List<object> checks, string field, string message)
    {
        // Only dictionary rows are counted, so a list of strings or numbers still fails.
        checks.Add(Check(field, CountRows(payload, field) > 0, message));
    }

    /// <summary>
    /// Always scans the "lines" collection whatever fields are given, and records the result under
    /// the field name "lines". This means a report can contain several "lines" entries, one from
    /// RequireLines and one from here. When there are no lines, the check fails.
    /// </summary>
    private static void RequireAnyLineField(IDictionary<string, object> payload, List<object> checks, string[] fields, string message)
    {
        var lines = GetRows(payload, "lines");
        var found = false;
        // The nested loop stops at the first line holding any of the fields with non-blank text.
        foreach (var line in lines)
        {
            foreach (var field in fields)
            {
                if (HasText(line, field))
                {
                    found = true;
                    break;
                }
            }
            if (found)
            {
                break;
            }
        }
        checks.Add(Check("lines", found, message));
    }

    private static void RequirePaymentAmount(IDictionary<string, object> payload, List<object> checks)
    {
        // Only presence is tested, not the numeric value, so "0" or non-numeric text still passes.
        var ok = HasText(payload, "paymentAmount") || HasText(payload, "amount") || CountRows(payload, "payments") > 0;
        checks.Add(Check("paymentAmount", ok, "Payment amount is required."));
    }

    /// <summary>
    /// Sums debit and credit over all dictionary rows in "lines". Missing or unparseable amounts
    /// count as zero. Example: rows {debit 100} and {credit 100} give 100 == 100 with debit &gt; 0,
    /// so the check passes; all-zero lines fail because debit must be positive.
    /// </summary>
    private static void RequireBalancedJournal(IDictionary<string, object> payload, List<object> checks)
    {
        decimal debit = 0m;
        decimal credit = 0m;
        foreach (var line in GetRows(payload, "lines"))
        {
            debit += GetDecimal(line, "debit");
            credit += GetDecimal(line, "credit");
        }
        // Equality is exact decimal comparison, so 100.00 and 100.001 do not balance.
        checks.Add(Check("lines.balance", debit == credit && debit > 0m, "Journal debit and credit must balance."));
    }

    /// <summary>
    /// A passing check replaces the message with "OK", so the explanatory text appears only for
    /// failures.
    /// </summary>
    private static IDictionary<string, object> Check(string field, bool ok, string message)
    {
        return new Dictionary<string, object>
        {
            { "field", field },
            { "ok", ok },
            { "message", ok ? "OK" : message }
        };
    }

    /// <summary>
    /// Produces hint dictionaries independently of BuildValidationReport, resolving the type and
    /// payload the same way. Some hints are added only when a field is missing at the payload top
    /// level, while others are always added.
    /// </summary>
    private static List<IDictionary<string, object>> BuildSuggestions(IDictionary<string, object> command)
    {
        var targetType = GetValidationTargetType(command);
        var payload = GetValidationPayload(command);
        var suggestions = new List<IDictionary<string, object>>();

        if (targetType == "create-ap-invoice")
        {
            if (!HasText(payload, "creditorCode")) suggestions.Add(Suggestion("creditorCode", "read-creditors", "List creditors and choose the supplier code.", 0.8));
            // This looks for accountNo on the payload itself, not on its lines, so account numbers
            // given only per line still trigger this hint.
            if (!HasText(payload, "accountNo")) suggestions.Add(Suggestion("accountNo", "previous transactions", "Search previous transactions for the same creditor and reuse the common purchase account.", 0.7));
            suggestions.Add(Suggestion("accountNo", "read-chart-accounts", "Use read-chart-accounts when no previous creditor account pattern exists.", 0.6));
            suggestions.Add(Suggestion("itemCode", "read-items", "Use read-items when AP invoice is item-based instead of account-based.", 0.55));
        }
        else if (targetType == "create-cash-sale")
        {
            if (!HasText(payload, "debtorCode")) suggestions.Add(Suggestion("debtorCode", "read-debtors", "List debtors and choose the customer code.", 0.8));
            suggestions.Add(Suggestion("itemCode", "read-items", "Use read-items to confirm itemCode and UOM before saving.", 0.7));
            suggestions.Add(Suggestion("paymentMethod", "read-payment-methods", "Use read-payment-methods to choose CASH, bank, or other configured payment method.", 0.8));
        }
        else if (targetType == "create-ap-payment")
        {
            if (!HasText(payload, "creditorCode")) suggestions.Add(Suggestion("creditorCode", "read-creditors", "List creditors and choose the supplier code.", 0.8));
            suggestions.Add(Suggestion("paymentMethod", "read-payment-methods", "Use read-payment-methods to choose the configured payment method.", 0.8));
            suggestions.Add(Suggestion("knockOffDocuments", "read-ap-outstanding-documents", "Use read-ap-outstanding-documents to find AP invoices to knock off.", 0.85));
        }
        else if (targetType == "create-ar-payment")
        {
            if (!HasText(payload, "debtorCode")) suggestions.Add(Suggestion("debtorCode", "read-debtors", "List debtors and choose the customer code.", 0.8));
            suggestions.Add(Suggestion("paymentMethod", "read-payment-methods", "Use read-payment-methods to choose the configured payment method.", 0.8));
            suggestions.Add(Suggestion("knockOffDocuments", "read-ar-outstanding-documents", "Use read-ar-outstanding-documents to find AR invoices to knock off.", 0.85));
        }
        else if (targetType == "create-journal-entry")
        {
            suggestions.Add(Suggestion("accNo", "read-chart-accounts", "Use read-chart-accounts to confirm debit and credit accounts.", 0.8));
            suggestions.Add(Suggestion("project", "previous transactions", "If project is required by workflow, reuse the common project from previous transactions.", 0.5));
        }
        else if (targetType == "create-stock-adjustment")
        {
            suggestions.Add(Suggestion("itemCode", "read-items", "Use read-items to confirm itemCode and UOM before stock adjustment.", 0.8));
            suggestions.Add(Suggestion("project", "previous transactions", "If stock project is used, reuse the common project from previous stock transactions.", 0.5));
        }
        else
        {
            // Unrecognized or empty types get a single hint to consult the field catalog and then
            // call validate-command again.
            suggestions.Add(Suggestion("targetType", "read-field-catalog", "Call read-field-catalog for this module, then validate-command with the proposed payload.", 0.5));
        }
        return suggestions;
    }

    /// <summary>
    /// The "value" slot holds the command or source to consult (for example "read-items"), not a
    /// concrete field value. Confidence is a fraction between 0 and 1 in every call here.
    /// </summary>
    private static IDictionary<string, object> Suggestion(string field, string value, string reason, double confidence)
    {
        return new Dictionary<string, object>
        {
            { "field", field },
            { "value", value },
            { "confidence", confidence },
            { "reason", reason }
        };
    }

    private static bool HasText(IDictionary<string, object> values, string field)
    {
        return !string.IsNullOrWhiteSpace(GetString(values, field, null));
    }

    /// <summary>
    /// Returns the fallback for a null dictionary, an absent key or a null value. Anything else is
    /// converted with the invariant culture, so 1.5 becomes "1.5" regardless of machine locale.
    /// </summary>
    private static string GetString(IDictionary<string, object> values, string field, string fallback)
    {
        object value;
        if (values == null || !values.TryGetValue(field, out value) || value == null)
        {
            return fallback;
        }
        return System.Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static int CountRows(IDictionary<string, object> payload, string field)
    {
        return GetRows(payload, field).Count;
    }

    /// <summary>
    /// Always returns a new list, empty when the key is missing, null, a string (strings are
    /// enumerable as characters) or not enumerable at all. Elements that are not dictionaries are
    /// silently dropped.
    /// </summary>
    private static List<IDictionary<string, object>> GetRows(IDictionary<string, object> payload, string field)
    {
        var rows = new List<IDictionary<string, object>>();
        object value;
        if (payload == null || !payload.TryGetValue(field, out value) || value == null)
        {
            return rows;
        }

        var items = value as IEnumerable;
        if (items == null || value is string)
        {
            return rows;
        }

        foreach (var item in items)
        {
            var row = item as IDictionary<string, object>;
            if (row != null)
            {
                rows.Add(row);
            }
        }
        return rows;
    }

    /// <summary>
    /// Parses with NumberStyles.Any and the invariant culture, so "1,234.50" gives 1234.50 and
    /// "(50)" gives -50. Missing, null or unparseable values return 0 rather than throwing.
    /// </summary>
    private static decimal GetDecimal(IDictionary<string, object> values, string field)
    {
        object value;
        decimal result;
        if (values == null || !values.TryGetValue(field, out value) || value == null
            || !decimal.TryParse(System.Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
        {
            return 0m;
        }
        return result;
    }

    /// <summary>
    /// Looks up the public parameterless instance method by name. If the data-access type lacks it,
    /// MissingMethodException is thrown. A non-DataTable return becomes null through the "as" cast
    /// before reaching TableResult.
    /// </summary>
    public IDictionary<string, object> ReadDebtors()
    {
        var access = CreateDataAccess("TelroNex.ARAP.Debtor.DebtorDataAccess");
        var method = access.GetType().GetMethod("GetAccNoAndCompanyNames", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, "GetAccNoAndCompanyNames");
        return TableResult("debtors", Invoke(method, access, null) as DataTable);
    }

    /// <summary>
    /// The account key may arrive under any of the three aliases and is taken through RequiredAny.
    /// The debtor object is read by reflection via GetDebtor(string), and a null result throws with
    /// the key in the message.
    /// </summary>
    public IDictionary<string, object> GetDebtorCreditControl(IDictionary<string, object> command)
    {
        var access = CreateDataAccess("TelroNex.ARAP.Debtor.DebtorDataAccess");
        var accNo = RequiredAny(command, new[] { "accNo", "debtorCode", "customerCode" });
        var method = access.GetType().GetMethod("GetDebtor", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, "GetDebtor(string)");
        var debtor = Invoke(method, access, new object[] { accNo });
        if (debtor == null) throw new InvalidOperationException("debtor was not found: " + accNo);
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "debtorCreditControl" },
            { "accNo", GetPropertyText(debtor, "AccNo") },
            { "companyName", GetPropertyText(debtor, "CompanyName") },
            { "controlAccount", GetPropertyText(debtor, "ControlAccount") },
            { "currencyCode", GetPropertyText(debtor, "CurrencyCode") },
            { "creditTerm", FirstPropertyText(debtor, new[] { "CreditTerm", "DisplayTerm", "Terms", "Term" }) },
            { "creditLimit", FirstPropertyValue(debtor, new[] { "CreditLimit", "CreditLimitAmount", "Limit" }) },
            { "overdueLimit", FirstPropertyValue(debtor, new[] { "OverdueLimit", "OverDueLimit", "OverdueAmountLimit" }) },
            { "isActive", GetPropertyText(debtor, "IsActive") },
            { "source", "TelroNex.ARAP.Debtor.DebtorDataAccess.GetDebtor" },
            { "creditControl", FilteredSimpleProperties(debtor, new[] { "Credit", "Limit", "Term", "Overdue", "Control", "Currency", "Area", "Agent", "Type", "Active", "Price", "Discount" }) }
        };
    }

    /// <summary>
    /// Delegates to the shared master-detail loader with debtor aliases and a source label.
    /// GetCreditorDetail below follows the same shape for creditors.
    /// </summary>
    public IDictionary<string, object> GetDebtorDetail(IDictionary<string, object> command)
    {
        return LoadArapMasterDetail(
            command,
            "debtorDetail",
            "TelroNex.ARAP.Debtor.DebtorDataAccess",
            "GetDebtor",
            new[] { "accNo", "debtorCode", "customerCode" },
            "TelroNex.ARAP.Debtor.DebtorDataAccess.GetDebtor");
    }

    public IDictionary<string, object> GetCreditorDetail(IDictionary<string, object> command)
    {
        return LoadArapMasterDetail(
            command,
            "creditorDetail",
            "TelroNex.ARAP.Creditor.CreditorDataAccess",
            "GetCreditor",
            new[] { "accNo", "creditorCode", "supplierCode" },
            "TelroNex.ARAP.Creditor.CreditorDataAccess.GetCreditor");
    }

    /// <summary>
    /// Mirrors ReadDebtors against the creditor data access, with the same reflective lookup and
    /// missing-method failure.
    /// </summary>
    public IDictionary<string, object> ReadCreditors()
    {
        var access = CreateDataAccess("TelroNex.ARAP.Creditor.CreditorDataAccess");
        var method = access.GetType().GetMethod("GetAccNoAndCompanyNames", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, "GetAccNoAndCompanyNames");
        return TableResult("creditors", Invoke(method, access, null) as DataTable);
    }

    /// <summary>
    /// The spec is resolved from the command type and accepted only when its list command equals
    /// the requested type exactly. A get or save command routed here is therefore rejected.
    /// </summary>
    public IDictionary<string, object> ListGeneralMaintenance(string commandType)
    {
        var spec = GeneralMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.ListCommand != commandType)
        {
            throw new InvalidOperationException("Unsupported General Maintenance list command: " + commandType);
        }

        return TableResult(spec.ResultName, LoadGeneralMaintenanceTable(spec));
    }

    /// <summary>
    /// Loads the full table for the spec and then picks one row by matching the key against the
    /// spec's code column. Specs without a code column or key aliases are rejected before any load.
    /// </summary>
    public IDictionary<string, object> GetGeneralMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = GeneralMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.GetCommand() != commandType)
        {
            throw new InvalidOperationException("Unsupported General Maintenance get command: " + commandType);
        }
        if (string.IsNullOrEmpty(spec.CodeColumnName) || spec.CodeCommandNames == null || spec.CodeCommandNames.Length == 0)
        {
            throw new InvalidOperationException("General Maintenance get command has no key mapping: " + commandType);
        }

        // RequiredAny reads the key from whichever of the spec's alias names is present in the
        // command.
        var key = RequiredAny(command, spec.CodeCommandNames);
        var table = LoadGeneralMaintenanceTable(spec);
        var row = FindRowByText(table, new[] { spec.CodeColumnName }, key);
        if (row == null)
        {
            throw new InvalidOperationException(spec.ResultName + " was not found: " + key);
        }

        // The single matching row is wrapped as its own table so the detail result uses the same
        // TableResult shape as list results. It is then extended with the code, the key column and
        // a source label.
        var result = TableResult(spec.ResultName + "Detail", SingleRowTable(table, row));
        result["code"] = key;
        result["codeField"] = spec.CodeColumnName;
        // The source names the SQL lookup when the spec carries ReadSql; otherwise it names the
        // spec's command type.
        result["source"] = string.IsNullOrEmpty(spec.ReadSql)
            ? spec.CommandTypeName
            : "TelroNex DBSetting.GetDataTable read-only lookup";
        return result;
    }

    /// <summary>
    /// ReadSql takes precedence; only specs without it fall back to invoking their parameterless
    /// load method on a created command object.
    /// </summary>
    private DataTable LoadGeneralMaintenanceTable(GeneralMaintenanceSpec spec)
    {
        if (!string.IsNullOrEmpty(spec.ReadSql))
        {
            return QueryDataTable(spec.ReadSql);
        }

        var command = CreateGeneralMaintenanceCommand(spec);
        var method = command.GetType().GetMethod(spec.LoadMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(command.GetType().FullName, spec.LoadMethodName + "()");
        return Invoke(method, command, null) as DataTable;
    }

    /// <summary>
    /// Read-only specs are refused here, as is any spec whose create command does not equal the
    /// requested type. False tells SaveGeneralMaintenance this is a create.
    /// </summary>
    public IDictionary<string, object> CreateGeneralMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = GeneralMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.CreateCommand != commandType || spec.IsReadOnly)
        {
            throw new InvalidOperationException("Unsupported General Maintenance create command: " + commandType);
        }
        return SaveGeneralMaintenance(spec, command, false);
    }

    /// <summary>
    /// Same guards as create, but checks the update command name and passes true for an update.
    /// </summary>
    public IDictionary<string, object> UpdateGeneralMaintenance(string commandType, IDictionary<string, object> command)
    {
        var spec = GeneralMaintenanceSpec.ForCommand(commandType);
        if (spec == null || spec.UpdateCommand != commandType || spec.IsReadOnly)
        {
            throw new InvalidOperationException("Unsupported General Maintenance update command: " + commandType);
        }
        return SaveGeneralMaintenance(spec, command, true);
    }

    /// <summary>
    /// Create and update for debtors and creditors pass the same type, method names and trailing
    /// code to SaveArapMaster and differ only in the update flag. Both calls must change together.
    /// </summary>
    public IDictionary<string, object> CreateDebtor(IDictionary<string, object> command)
    {
        return SaveArapMaster(command, false, "debtor", "TelroNex.ARAP.Debtor.DebtorDataAccess", "NewDebtor", "GetDebtor", "SaveDebtor", "300-0000");
    }

    public IDictionary<string, object> UpdateDebtor(IDictionary<string, object> command)
    {
        return SaveArapMaster(command, true, "debtor", "TelroNex.ARAP.Debtor.DebtorDataAccess", "NewDebtor", "GetDebtor", "SaveDebtor", "300-0000");
    }

    public IDictionary<string, object> CreateCreditor(IDictionary<string, object> command)
    {
        return SaveArapMaster(command, false, "creditor", "TelroNex.ARAP.Creditor.CreditorDataAccess", "NewCreditor", "GetCreditor", "SaveCreditor", "400-0000");
    }

    public IDictionary<string, object> UpdateCreditor(IDictionary<string, object> command)
    {
        return SaveArapMaster(command, true, "creditor", "TelroNex.ARAP.Creditor.CreditorDataAccess", "NewCreditor", "GetCreditor", "SaveCreditor", "400-0000");
    }

    /// <summary>
    /// Items share SaveItem, with the flag choosing create (false) or update (true).
    /// </summary>
    public IDictionary<string, object> CreateItem(IDictionary<string, object> command)
    {
        return SaveItem(command, false);
    }

    public IDictionary<string, object> UpdateItem(IDictionary<string, object> command)
    {
        return SaveItem(command, true);
    }

    /// <summary>
    /// Each property is turned into a string with Convert.ToString, which gives an empty string for
    /// null. A missing account therefore appears as "" rather than null.
    /// </summary>
    public IDictionary<string, object> ReadDefaultAccounts()
    {
        var rows = GetDefaultAccountSettings();
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "defaultAccounts" },
            { "saleAccNo", System.Convert.ToString(GetProperty(rows, "SaleAccNo")) },
            { "defaultAccountAccNo", System.Convert.ToString(GetProperty(rows, "DefaultAccountAccNo")) },
            { "saleReturnAccNo", System.Convert.ToString(GetProperty(rows, "SaleReturnAccNo")) },
            { "saleDiscountAccNo", System.Convert.ToString(GetProperty(rows, "SaleDiscountAccNo")) },
            { "purchaseAccNo", System.Convert.ToString(GetProperty(rows, "PurchaseAccNo")) },
            { "cashPurchaseAccNo", System.Convert.ToString(GetProperty(rows, "CashPurchaseAccNo")) },
            { "purchaseReturnAccNo", System.Convert.ToString(GetProperty(rows, "PurchaseReturnAccNo")) },
            { "purchaseDiscountAccNo", System.Convert.ToString(GetProperty(rows, "PurchaseDiscountAccNo")) },
            { "balanceStockAccNo", System.Convert.ToString(GetProperty(rows, "BalanceStockAccNo")) }
        };
    }

    /// <summary>
    /// Reads payment methods through the AR payment data access with the same reflective lookup
    /// pattern as ReadDebtors, and returns them as the "paymentMethods" table.
    /// </summary>
    public IDictionary<string, object> ReadPaymentMethods()
    {
        var access = CreateDataAccess("TelroNex.ARAP.ARPayment.ARPaymentDataAccess");
        var method = access.GetType().GetMethod("GetPaymentMethodData", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, "GetPaymentMethodData");
        return TableResult("paymentMethods", Invoke(method, access, null) as DataTable);
    }
}
