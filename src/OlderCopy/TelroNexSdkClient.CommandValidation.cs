/*
 * Checks proposed accounting commands for required fields and returns a report of checks, warnings
 * and hints, and also reads and saves debtors, creditors, items, General Maintenance records,
 * default accounts and payment methods. Validation resolves the target type and payload, runs
 * per-type rule helpers that each append one check to a shared list, then derives readyToSave from
 * that list. GetString, GetRows and GetDecimal tolerate missing keys, nulls and wrong value types
 * by returning fallbacks or empty results. Data reads find public methods on data access objects
 * by reflection and throw MissingMethodException when one is absent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
  /// <summary>
  /// Builds the validate-command response. The returned "ok" is always true, so whether the command
  /// passes is carried only by readyToSave and the individual checks. Unknown target types still
  /// get a docDate check plus a warning. Hints here are fixed per type, unlike BuildSuggestions,
  /// which also looks at which fields are missing.
  /// </summary>
  private static IDictionary<string, object> BuildValidationReport(IDictionary<string, object> command)
  {
    var targetType = GetValidationTargetType(command);
    // Mode precedence is safetyMode, then mode, then "safe", and any value outside
    // fast/safe/strict also becomes "safe"; the mode is only echoed in the report and does not
    // change which checks run.
    var mode = NormalizeSafetyMode(GetString(command, "safetyMode", GetString(command, "mode", "safe")));
    // Fields are read from the nested "payload" dictionary when there is one, otherwise from the
    // command itself.
    var payload = GetValidationPayload(command);
    var checks = new List<object>();
    var warnings = new List<object>();
    var suggestions = new List<object>();
    var risk = RiskForCommand(targetType);

    // An empty target type adds a failing check, which forces readyToSave to false below.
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
      // One line carrying either field is enough; the other lines are not checked for these
      // fields.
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
      // A missing payments list fails this check, and readyToSave needs every check to pass, so a
      // cash sale without payment rows is never reported as ready.
      RequireLines(payload, checks, "payments", "Cash sale should include payment rows unless intentionally saved as credit sale.");
      RequireAnyLineField(payload, checks, new[] { "itemCode", "accountNo" }, "Cash sale line should include itemCode or accountNo.");
      suggestions.Add(Suggestion("paymentMethod", "read-payment-methods", "Use read-payment-methods when payment method is missing or rejected.", 0.7));
    }
    else if (targetType == "create-ap-payment")
    {
      RequireField(payload, checks, "creditorCode", "Creditor/supplier is required.");
      RequireField(payload, checks, "docDate", "Payment date is required.");
      RequireField(payload, checks, "paymentMethod", "Payment method is required.");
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
      // With no lines at all this adds a second failing check after RequireLines, because zero
      // totals are treated as unbalanced.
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
      warnings.Add("No specific validation map exists for " + targetType + "; only generic checks were applied.");
      RequireField(payload, checks, "docDate", "Document date is normally required.");
    }

    // readyToSave ends up true only when at least one check exists and none has ok false. For
    // example, three checks with one failing gives false. Every branch above adds at least one
    // check, so the list is never empty here.
    var hardFail = checks.Count > 0;
    foreach (var checkValue in checks)
    {
      var check = checkValue as IDictionary<string, object>;
      // Check stores ok as a bool, and Convert.ToString of false with the invariant culture gives
      // "False", so this comparison finds failed checks; entries that are not dictionaries or lack
      // "ok" are ignored.
      if (check != null && check.ContainsKey("ok") && Convert.ToString(check["ok"], CultureInfo.InvariantCulture).Equals("False", StringComparison.OrdinalIgnoreCase))
      {
        hardFail = false;
        break;
      }
    }

    return new Dictionary<string, object>
    {
      { "ok", true },
      { "targetType", targetType },
      { "mode", mode },
      { "readyToSave", hardFail },
      { "risk", risk },
      { "checks", checks.ToArray() },
      { "warnings", warnings.ToArray() },
      { "suggestions", suggestions.ToArray() }
    };
  }

  /// <summary>
  /// Resolves the type in this order: targetType, commandType, type inside the payload, then type
  /// on the command. A "validate-command" value at either type level is skipped, so the validator
  /// never targets itself. When nothing usable is found it returns "", e.g. {type:
  /// "validate-command"} with no payload gives "".
  /// </summary>
  private static string GetValidationTargetType(IDictionary<string, object> command)
  {
    var value = GetString(command, "targetType", null);
    if (!string.IsNullOrWhiteSpace(value)) return value;
    value = GetString(command, "commandType", null);
    if (!string.IsNullOrWhiteSpace(value)) return value;
    var payload = GetValidationPayload(command);
    value = GetString(payload, "type", null);
    if (!string.IsNullOrWhiteSpace(value) && !value.Equals("validate-command", StringComparison.OrdinalIgnoreCase)) return value;
    value = GetString(command, "type", null);
    return value == null || value.Equals("validate-command", StringComparison.OrdinalIgnoreCase) ? "" : value;
  }

  private static IDictionary<string, object> GetValidationPayload(IDictionary<string, object> command)
  {
    object payload;
    // The nested payload is used only when it is a string-keyed dictionary; a payload of any other
    // type is ignored in favour of the command itself.
    if (command != null && command.TryGetValue("payload", out payload) && payload is IDictionary<string, object>)
      return (IDictionary<string, object>)payload;
    // A null command yields a new empty dictionary, so callers never receive null.
    return command ?? new Dictionary<string, object>();
  }

  private static string RiskForCommand(string targetType)
  {
    // Payments, journals and stock adjustments rank high, invoices and cash sales medium, and
    // everything else, including an empty type, is "unknown". Matching is exact and
    // case-sensitive, so "Create-AP-Payment" is "unknown".
    if (targetType == "create-ap-payment" || targetType == "create-ar-payment" || targetType == "create-journal-entry" || targetType == "create-stock-adjustment")
      return "high";
    if (targetType == "create-ap-invoice" || targetType == "create-cash-sale")
      return "medium";
    return "unknown";
  }

  private static string NormalizeSafetyMode(string mode)
  {
    // The value is trimmed and lower-cased before matching, so " Strict " becomes "strict"; null
    // is treated as empty and ends up as "safe".
    var value = (mode ?? "").Trim().ToLowerInvariant();
    if (value == "fast" || value == "safe" || value == "strict") return value;
    return "safe";
  }

  private static List<IDictionary<string, object>> LimitSuggestions(List<IDictionary<string, object>> suggestions)
  {
    // Null input returns a new empty list rather than null. A list within the limit is returned as
    // the same instance, and a longer one is cut to its first IntelligenceSuggestionLimit entries
    // in their original order.
    if (suggestions == null || suggestions.Count <= IntelligenceSuggestionLimit) return suggestions ?? new List<IDictionary<string, object>>();
    return suggestions.GetRange(0, IntelligenceSuggestionLimit);
  }

  private static void RequireField(IDictionary<string, object> payload, List<object> checks, string field, string message)
  {
    // A field counts as present only when its string form is non-blank, so "   " fails while a
    // number such as 0 passes because it converts to "0".
    checks.Add(Check(field, HasText(payload, field), message));
  }

  private static void RequireLines(IDictionary<string, object> payload, List<object> checks, string field, string message)
  {
    // Only dictionary elements are counted, so a list of strings or numbers under this field still
    // fails the check.
    checks.Add(Check(field, CountRows(payload, field) > 0, message));
  }

  private static void RequireAnyLineField(IDictionary<string, object> payload, List<object> checks, string[] fields, string message)
  {
    // This always inspects "lines", whatever fields are required, and records its check under
    // "lines". The report can therefore hold two "lines" checks: one from RequireLines and one
    // from here. With no lines the check fails.
    var rows = GetRows(payload, "lines");
    var found = false;
    foreach (var row in rows)
    {
      foreach (var field in fields)
      {
        if (HasText(row, field)) { found = true; break; }
      }
      if (found) break;
    }
    checks.Add(Check("lines", found, message));
  }

  private static void RequirePaymentAmount(IDictionary<string, object> payload, List<object> checks)
  {
    // Any one of three sources satisfies the check: a non-blank paymentAmount, a non-blank amount,
    // or at least one payment row. The value is not parsed, so an amount of "abc" or "0" still
    // passes.
    checks.Add(Check("paymentAmount", HasText(payload, "paymentAmount") || HasText(payload, "amount") || CountRows(payload, "payments") > 0, "Payment amount is required."));
  }

  private static void RequireBalancedJournal(IDictionary<string, object> payload, List<object> checks)
  {
    decimal debit = 0;
    decimal credit = 0;
    // Debit and credit are summed over all dictionary lines, and missing or unparseable values
    // count as 0. For example, {debit 100}, {credit 60} and {credit 40} total 100 against 100 and
    // pass, while 100 against 90 fails.
    foreach (var row in GetRows(payload, "lines"))
    {
      debit += GetDecimal(row, "debit");
      credit += GetDecimal(row, "credit");
    }
    // Requiring debit > 0 rejects an all-zero journal that would otherwise balance trivially;
    // totals that are both negative also fail.
    checks.Add(Check("lines.balance", debit == credit && debit > 0, "Journal debit and credit must balance."));
  }

  private static IDictionary<string, object> Check(string field, bool ok, string message)
  {
    // The failure message is kept only when ok is false; passing checks always report "OK".
    return new Dictionary<string, object> { { "field", field }, { "ok", ok }, { "message", ok ? "OK" : message } };
  }

  // Build read-only repair hints for the proposed command.
  private static List<IDictionary<string, object>> BuildSuggestions(IDictionary<string, object> command)
  {
    // Unlike the report's fixed hints, some hints here are added only when the related header
    // field is blank, e.g. creditorCode for an AP invoice.
    var targetType = GetValidationTargetType(command);
    var payload = GetValidationPayload(command);
    var suggestions = new List<IDictionary<string, object>>();
    if (targetType == "create-ap-invoice")
    {
      if (!HasText(payload, "creditorCode")) suggestions.Add(Suggestion("creditorCode", "read-creditors", "List creditors and choose the supplier code.", 0.8));
      // accountNo is read from the payload header, not from the lines, so an invoice with accounts
      // only on its lines still gets this hint.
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
      // Any type not matched above, including an empty one, gets a single catalog hint with
      // confidence 0.5.
      suggestions.Add(Suggestion("targetType", "read-field-catalog", "Call read-field-catalog for this module, then validate-command with the proposed payload.", 0.5));
    }
    return suggestions;
  }

  private static IDictionary<string, object> Suggestion(string field, string value, string reason, double confidence)
  {
    // The "value" entry holds the source to consult, either a command name or "previous
    // transactions", not a field value. Callers in this file pass confidences from 0.5 to 0.85.
    return new Dictionary<string, object> { { "field", field }, { "value", value }, { "confidence", confidence }, { "reason", reason } };
  }

  private static bool HasText(IDictionary<string, object> values, string field)
  {
    return !string.IsNullOrWhiteSpace(GetString(values, field, null));
  }

  private static string GetString(IDictionary<string, object> values, string field, string fallback)
  {
    object value;
    // Any non-null value is converted with the invariant culture, so a decimal 12.5 becomes "12.5"
    // on any machine locale. A missing key, a null value or a null dictionary returns the
    // fallback.
    return values != null && values.TryGetValue(field, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
  }

  private static int CountRows(IDictionary<string, object> payload, string field)
  {
    return GetRows(payload, field).Count;
  }

  private static List<IDictionary<string, object>> GetRows(IDictionary<string, object> payload, string field)
  {
    var rows = new List<IDictionary<string, object>>();
    object value;
    if (payload == null || !payload.TryGetValue(field, out value) || value == null) return rows;
    var items = value as IEnumerable;
    // A string is rejected explicitly because it is itself enumerable over its characters. Every
    // early exit returns an empty list rather than null.
    if (items == null || value is string) return rows;
    foreach (var item in items)
    {
      var row = item as IDictionary<string, object>;
      // Elements that are not string-keyed dictionaries are dropped silently.
      if (row != null) rows.Add(row);
    }
    return rows;
  }

  private static decimal GetDecimal(IDictionary<string, object> values, string field)
  {
    object value;
    decimal result;
    // NumberStyles.Any with the invariant culture accepts forms such as "1,250.50" (1250.50) or
    // "(20)" (-20). Anything unparseable, missing or null yields 0, which the balance check treats
    // like an absent amount.
    return values != null && values.TryGetValue(field, out value) && value != null && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out result) ? result : 0;
  }

  public IDictionary<string, object> ReadDebtors()
  {
    var accessInstance = CreateDataAccess("TelroNex.ARAP.Debtor.DebtorDataAccess");
    // Matches only a public parameterless instance method.
    var method = accessInstance.GetType().GetMethod("GetAccNoAndCompanyNames", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
    if (method == null) throw new MissingMethodException(accessInstance.GetType().FullName, "GetAccNoAndCompanyNames");
    // The result is cast with as, so a return value that is not a DataTable reaches TableResult as
    // null.
    return TableResult("debtors", Invoke(method, accessInstance, null) as DataTable);
  }

  // Read debtor credit/control fields through TelroNex DebtorDataAccess.
  public IDictionary<string, object> GetDebtorCreditControl(IDictionary<string, object> command)
  {
    var accessInstance = CreateDataAccess("TelroNex.ARAP.Debtor.DebtorDataAccess");
    // The account number may come under any of three key names, which are passed to RequiredAny.
    var accNo = RequiredAny(command, "accNo", "debtorCode", "customerCode");
    // Only the overload taking exactly one string is matched.
    var method = accessInstance.GetType().GetMethod("GetDebtor", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
    if (method == null) throw new MissingMethodException(accessInstance.GetType().FullName, "GetDebtor(string)");
    var debtor = Invoke(method, accessInstance, new object[] { accNo });
    // A null result from GetDebtor becomes an error naming the requested code instead of an empty
    // result.
    if (debtor == null) throw new InvalidOperationException("debtor was not found: " + accNo);
    // Term and limits are looked up under several candidate property names, while the other fields
    // read one property each; the full filtered property set is also returned under creditControl.
    return new Dictionary<string, object>
    {
      { "ok", true },
      { "name", "debtorCreditControl" },
      { "accNo", GetPropertyText(debtor, "AccNo") },
      { "companyName", GetPropertyText(debtor, "CompanyName") },
      { "controlAccount", GetPropertyText(debtor, "ControlAccount") },
      { "currencyCode", GetPropertyText(debtor, "CurrencyCode") },
      { "creditTerm", FirstPropertyText(debtor, "CreditTerm", "DisplayTerm", "Terms", "Term") },
      { "creditLimit", FirstPropertyValue(debtor, "CreditLimit", "CreditLimitAmount", "Limit") },
      { "overdueLimit", FirstPropertyValue(debtor, "OverdueLimit", "OverDueLimit", "OverdueAmountLimit") },
      { "isActive", GetPropertyText(debtor, "IsActive") },
      { "source", "TelroNex.ARAP.Debtor.DebtorDataAccess.GetDebtor" },
      { "creditControl", FilteredSimpleProperties(debtor, "Credit", "Limit", "Term", "Overdue", "Control", "Currency", "Area", "Agent", "Type", "Active", "Price", "Discount") }
    };
  }

  public IDictionary<string, object> GetDebtorDetail(IDictionary<string, object> command)
  {
    // The two detail readers both delegate to LoadArapMasterDetail and differ only in result name,
    // data access type, lookup method, accepted key names and source label.
    return LoadArapMasterDetail(command, "debtorDetail", "TelroNex.ARAP.Debtor.DebtorDataAccess", "GetDebtor", new[] { "accNo", "debtorCode", "customerCode" }, "TelroNex.ARAP.Debtor.DebtorDataAccess.GetDebtor");
  }

  public IDictionary<string, object> GetCreditorDetail(IDictionary<string, object> command)
  {
    return LoadArapMasterDetail(command, "creditorDetail", "TelroNex.ARAP.Creditor.CreditorDataAccess", "GetCreditor", new[] { "accNo", "creditorCode", "supplierCode" }, "TelroNex.ARAP.Creditor.CreditorDataAccess.GetCreditor");
  }

  public IDictionary<string, object> ReadCreditors()
  {
    var accessInstance = CreateDataAccess("TelroNex.ARAP.Creditor.CreditorDataAccess");
    var method = accessInstance.GetType().GetMethod("GetAccNoAndCompanyNames", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
    if (method == null) throw new MissingMethodException(accessInstance.GetType().FullName, "GetAccNoAndCompanyNames");
    return TableResult("creditors", Invoke(method, accessInstance, null) as DataTable);
  }

  // Generic read-only General Maintenance list loader.
  public IDictionary<string, object> ListGeneralMaintenance(string commandType)
  {
    var spec = GeneralMaintenanceSpec.ForCommand(commandType);
    // ListCommand must match exactly, so a spec found through a get, create or update command name
    // is rejected here.
    if (spec == null || spec.ListCommand != commandType) throw new InvalidOperationException("Unsupported General Maintenance list command: " + commandType);
    return TableResult(spec.ResultName, LoadGeneralMaintenanceTable(spec));
  }

  // Generic read-only General Maintenance detail lookup by code.
  public IDictionary<string, object> GetGeneralMaintenance(string commandType, IDictionary<string, object> command)
  {
    var spec = GeneralMaintenanceSpec.ForCommand(commandType);
    if (spec == null || spec.GetCommand() != commandType) throw new InvalidOperationException("Unsupported General Maintenance get command: " + commandType);
    // A get needs both a code column and at least one accepted input key; a spec without them can
    // be listed but not fetched by code.
    if (string.IsNullOrEmpty(spec.CodeColumnName) || spec.CodeCommandNames == null || spec.CodeCommandNames.Length == 0) throw new InvalidOperationException("General Maintenance get command has no key mapping: " + commandType);
    var code = RequiredAny(command, spec.CodeCommandNames);
    // The whole table is loaded, searched for the row whose code column matches, and the result is
    // reduced to that single row.
    var table = LoadGeneralMaintenanceTable(spec);
    var row = FindRowByText(table, new[] { spec.CodeColumnName }, code);
    if (row == null) throw new InvalidOperationException(spec.ResultName + " was not found: " + code);
    var result = TableResult(spec.ResultName + "Detail", SingleRowTable(table, row));
    result["code"] = code;
    result["codeField"] = spec.CodeColumnName;
    // The source label names the SQL lookup when ReadSql is set and otherwise the command type,
    // matching the two load paths in LoadGeneralMaintenanceTable.
    result["source"] = string.IsNullOrEmpty(spec.ReadSql) ? spec.CommandTypeName : "TelroNex DBSetting.GetDataTable read-only lookup";
    return result;
  }

  private DataTable LoadGeneralMaintenanceTable(GeneralMaintenanceSpec spec)
  {
    // A spec with ReadSql is queried directly and never creates the command object; only specs
    // without SQL go through reflection on LoadMethodName.
    if (!string.IsNullOrEmpty(spec.ReadSql)) return QueryDataTable(spec.ReadSql);
    var accessInstance = CreateGeneralMaintenanceCommand(spec);
    var method = accessInstance.GetType().GetMethod(spec.LoadMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
    // A missing loader throws, while a non-DataTable return value is passed back as null.
    if (method == null) throw new MissingMethodException(accessInstance.GetType().FullName, spec.LoadMethodName + "()");
    return Invoke(method, accessInstance, null) as DataTable;
  }

  // Create one General Maintenance record.
  public IDictionary<string, object> CreateGeneralMaintenance(string commandType, IDictionary<string, object> command)
  {
    var spec = GeneralMaintenanceSpec.ForCommand(commandType);
    // Read-only specs are rejected even when the command name matches.
    if (spec == null || spec.CreateCommand != commandType || spec.IsReadOnly) throw new InvalidOperationException("Unsupported General Maintenance create command: " + commandType);
    // The last argument selects create (false) or update (true) inside SaveGeneralMaintenance.
    return SaveGeneralMaintenance(spec, command, false);
  }

  // Update one General Maintenance record.
  public IDictionary<string, object> UpdateGeneralMaintenance(string commandType, IDictionary<string, object> command)
  {
    var spec = GeneralMaintenanceSpec.ForCommand(commandType);
    if (spec == null || spec.UpdateCommand != commandType || spec.IsReadOnly) throw new InvalidOperationException("Unsupported General Maintenance update command: " + commandType);
    return SaveGeneralMaintenance(spec, command, true);
  }

  // Create a new AR debtor through TelroNex DebtorDataAccess and SaveDebtor.
  public IDictionary<string, object> CreateDebtor(IDictionary<string, object> command)
  {
    // Create and update differ only in the second argument; the rest name the data access type,
    // the new, get and save methods, and a fixed string passed through to SaveArapMaster.
    return SaveArapMaster(command, false, "debtor", "TelroNex.ARAP.Debtor.DebtorDataAccess", "NewDebtor", "GetDebtor", "SaveDebtor", "300-0000");
  }

  // Update an existing AR debtor after reading the current SDK object.
  public IDictionary<string, object> UpdateDebtor(IDictionary<string, object> command)
  {
    return SaveArapMaster(command, true, "debtor", "TelroNex.ARAP.Debtor.DebtorDataAccess", "NewDebtor", "GetDebtor", "SaveDebtor", "300-0000");
  }

  // Create a new AP creditor through TelroNex CreditorDataAccess and SaveCreditor.
  public IDictionary<string, object> CreateCreditor(IDictionary<string, object> command)
  {
    return SaveArapMaster(command, false, "creditor", "TelroNex.ARAP.Creditor.CreditorDataAccess", "NewCreditor", "GetCreditor", "SaveCreditor", "400-0000");
  }

  // Update an existing AP creditor after reading the current SDK object.
  public IDictionary<string, object> UpdateCreditor(IDictionary<string, object> command)
  {
    return SaveArapMaster(command, true, "creditor", "TelroNex.ARAP.Creditor.CreditorDataAccess", "NewCreditor", "GetCreditor", "SaveCreditor", "400-0000");
  }

  // Create a new item.
  public IDictionary<string, object> CreateItem(IDictionary<string, object> command)
  {
    // The boolean passed to SaveItem selects create (false) or update (true).
    return SaveItem(command, false);
  }

  // Update an existing item.
  public IDictionary<string, object> UpdateItem(IDictionary<string, object> command)
  {
    return SaveItem(command, true);
  }

  // Read common item/account default-account mappings.
  public IDictionary<string, object> ReadDefaultAccounts()
  {
    // Each setting is read by property name and converted with Convert.ToString, which turns a
    // null property value into an empty string.
    var defaults = GetDefaultAccountSettings();
    return new Dictionary<string, object>
    {
      { "ok", true },
      { "name", "defaultAccounts" },
      { "saleAccNo", Convert.ToString(GetProperty(defaults, "SaleAccNo")) },
      { "defaultAccountAccNo", Convert.ToString(GetProperty(defaults, "DefaultAccountAccNo")) },
      { "saleReturnAccNo", Convert.ToString(GetProperty(defaults, "SaleReturnAccNo")) },
      { "saleDiscountAccNo", Convert.ToString(GetProperty(defaults, "SaleDiscountAccNo")) },
      { "purchaseAccNo", Convert.ToString(GetProperty(defaults, "PurchaseAccNo")) },
      { "cashPurchaseAccNo", Convert.ToString(GetProperty(defaults, "CashPurchaseAccNo")) },
      { "purchaseReturnAccNo", Convert.ToString(GetProperty(defaults, "PurchaseReturnAccNo")) },
      { "purchaseDiscountAccNo", Convert.ToString(GetProperty(defaults, "PurchaseDiscountAccNo")) },
      { "balanceStockAccNo", Convert.ToString(GetProperty(defaults, "BalanceStockAccNo")) }
    };
  }

  public IDictionary<string, object> ReadPaymentMethods()
  {
    var accessInstance = CreateDataAccess("TelroNex.ARAP.ARPayment.ARPaymentDataAccess");
    var method = accessInstance.GetType().GetMethod("GetPaymentMethodData", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
    // As in ReadDebtors, a missing GetPaymentMethodData method throws, and a result that is not a
    // DataTable is passed on as null.
    if (method == null) throw new MissingMethodException(accessInstance.GetType().FullName, "GetPaymentMethodData");
    return TableResult("paymentMethods", Invoke(method, accessInstance, null) as DataTable);
  }
}
