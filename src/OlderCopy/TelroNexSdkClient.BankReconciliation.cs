/*
 * Builds and saves general-ledger documents through an external SDK that is reached only by
 * reflection: patching cash book detail and payment rows, checking journal balance, shaping result
 * dictionaries, and drafting or saving bank reconciliations. Saving a reconciliation resolves the
 * command type, opens a record with AddNew or Edit for one account and date, unticks every detail
 * row, then ticks the rows matched by the caller's keys or row objects. It then writes the actual
 * statement balance, applies native master fields, calls Save and reports the selection. The draft
 * path does the same selection work but never saves. Command and line dictionaries accept several
 * alias keys for the same value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Dispatches on the detail mode and returns how many input lines were processed. An unknown
    /// mode throws before the cash book is touched. For replace and append, the account number is
    /// required under accNo or accountNo, and the amount is read from the first of four aliases.
    /// </summary>
    private int ApplyGLCashBookLinePatch(object cashBook, List<IDictionary<string, object>> lines, string mode)
    {
        int applied = 0;
        if (mode == "replace")
        {
            // Clearing first means replace leaves exactly the supplied lines; an empty list clears
            // every detail row and returns 0.
            InvokeNoArg(cashBook, "ClearDetails");
            foreach (IDictionary<string, object> line in lines)
            {
                AddGLCashBookDetail(cashBook, line, CashBookLineRequired(line, "accNo", "accountNo"), LineDecimal(line, "amount", "lineAmount", "taxableAmount", "taxableAmt"));
                applied++;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                AddGLCashBookDetail(cashBook, line, CashBookLineRequired(line, "accNo", "accountNo"), LineDecimal(line, "amount", "lineAmount", "taxableAmount", "taxableAmt"));
                applied++;
            }
        }
        else if (mode == "update" || mode == "edit")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                // EditGenericDetail locates the existing row described by the line; the values,
                // including the final EndEdit, are then written onto that row.
                object detail = EditGenericDetail(cashBook, line, "cash book detail");
                ApplyGLCashBookDetailValues(detail, line);
                applied++;
            }
        }
        else if (mode == "delete" || mode == "remove")
        {
            // Lines pass through InDeleteOrder, so rows may be removed in a different order than
            // they were given.
            foreach (IDictionary<string, object> line in InDeleteOrder(lines))
            {
                DeleteGenericDetail(cashBook, line, "cash book detail");
                applied++;
            }
        }
        else
        {
            throw new InvalidOperationException("Unsupported cash book detailMode: " + mode);
        }

        return applied;
    }

    /// <summary>
    /// Payment rows support only replace and append, so an update or delete request for payments
    /// throws instead of being ignored. The amount is taken from paymentAmount, paymentAmt or
    /// amount.
    /// </summary>
    private int ApplyGLCashBookPaymentPatch(object cashBook, List<IDictionary<string, object>> payments, string mode)
    {
        int applied = 0;
        if (mode == "replace")
        {
            InvokeNoArg(cashBook, "ClearPaymentDetails");
            foreach (IDictionary<string, object> payment in payments)
            {
                AddGLCashBookPaymentDetail(cashBook, payment, LineDecimal(payment, "paymentAmount", "paymentAmt", "amount"));
                applied++;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (IDictionary<string, object> payment in payments)
            {
                AddGLCashBookPaymentDetail(cashBook, payment, LineDecimal(payment, "paymentAmount", "paymentAmt", "amount"));
                applied++;
            }
        }
        else
        {
            throw new InvalidOperationException("Cash book payment detail edit currently supports replace or append. Use paymentLines with detailMode replace to resave payment rows.");
        }

        return applied;
    }

    /// <summary>
    /// Looks up only a public parameterless AddDetail, so overloads that take arguments are
    /// ignored. A document type without one fails with MissingMethodException naming that type.
    /// </summary>
    private object AddGLGenericDetail(object document)
    {
        MethodInfo method = document.GetType().GetMethod("AddDetail", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (method == null)
        {
            throw new MissingMethodException(document.GetType().FullName, "AddDetail()");
        }

        return Invoke(method, document, null);
    }

    /// <summary>
    /// Writes only the fields whose keys appear in the line, so a partial update leaves the other
    /// properties of the existing detail row unchanged. EndEdit runs last, after native fields, so
    /// every write is made before the row edit is closed.
    /// </summary>
    private static void ApplyGLCashBookDetailValues(object detail, IDictionary<string, object> line)
    {
        SetPropertyIfLineValueIfExists(detail, "AccNo", line, "accNo", "accountNo");
        SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription");
        SetPropertyIfLineValueIfExists(detail, "FurtherDescription", line, "furtherDescription", "desc2");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo");
        SetPropertyIfLineValueIfExists(detail, "SalesAgent", line, "salesAgent");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode");
        SetPropertyIfLineValueIfExists(detail, "TaxRefNo", line, "taxRefNo");
        // The presence check keeps the row's existing amount when no amount alias is sent. When
        // one is sent, the same value goes to both TaxableAmount and Amount, whichever of them the
        // detail type exposes.
        if (HasLine(line, "amount", "lineAmount", "taxableAmount", "taxableAmt"))
        {
            decimal value = LineDecimal(line, "amount", "lineAmount", "taxableAmount", "taxableAmt");
            SetPropertyIfExists(detail, "TaxableAmount", value);
            SetPropertyIfExists(detail, "Amount", value);
        }

        ApplyNativeDetailFields(detail, line);
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// The totals are read as text and parsed with the invariant culture. The code throws only when
    /// both totals parse and differ: TotalDR "150.00" against TotalCR "149.99" fails. If either
    /// total does not parse, the balance check is skipped and only Validate runs.
    /// </summary>
    private static void ValidateJournalBalance(object journal)
    {
        string totalDr = GetPropertyText(journal, "TotalDR");
        string totalCr = GetPropertyText(journal, "TotalCR");
        decimal dr;
        decimal cr;
        if (decimal.TryParse(totalDr, NumberStyles.Any, CultureInfo.InvariantCulture, out dr) &&
            decimal.TryParse(totalCr, NumberStyles.Any, CultureInfo.InvariantCulture, out cr) &&
            dr != cr)
        {
            throw new InvalidOperationException(
                "Journal entry is not balanced. Total debit " + dr.ToString(CultureInfo.InvariantCulture) +
                " does not equal total credit " + cr.ToString(CultureInfo.InvariantCulture) + ".");
        }

        ValidateIfAvailable(journal, "TelroNex journal entry validation returned false.");
    }

    /// <summary>
    /// Validate is optional: a type without a public parameterless Validate passes. Only a bool
    /// false result throws; a void or non-bool return is accepted. Because MethodInfo.Invoke is
    /// called directly, an exception raised inside Validate arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static void ValidateIfAvailable(object document, string falseMessage)
    {
        MethodInfo validate = document.GetType().GetMethod("Validate", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (validate == null)
        {
            return;
        }

        object value = validate.Invoke(document, null);
        if (value is bool && !(bool)value)
        {
            throw new InvalidOperationException(falseMessage);
        }
    }

    /// <summary>
    /// Key presence alone counts, so a key sent with a null or empty value still marks the command
    /// as a line edit.
    /// </summary>
    private static bool HasGLDetailEditRequest(IDictionary<string, object> command)
    {
        return Has(command, "lines") ||
            Has(command, "items") ||
            Has(command, "detailMode") ||
            Has(command, "debit") ||
            Has(command, "credit") ||
            Has(command, "amount") ||
            Has(command, "accNo") ||
            Has(command, "accountNo");
    }

    /// <summary>
    /// Adds the payment-row keys to the general detail keys, so either kind of key marks a cash
    /// book detail edit.
    /// </summary>
    private static bool HasGLCashBookDetailEditRequest(IDictionary<string, object> command)
    {
        return HasGLDetailEditRequest(command) ||
            Has(command, "payments") ||
            Has(command, "paymentLines") ||
            Has(command, "paymentAmount") ||
            Has(command, "paymentMethod");
    }

    /// <summary>
    /// Returns a result with ok false instead of throwing, so a caller can hand it back as a normal
    /// response.
    /// </summary>
    private static IDictionary<string, object> GLHeaderUpdateBlocked(string name)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "editBlocked", true },
            { "name", name },
            { "message", "Line/detail update is not enabled for this TelroNex document yet. Send only header/simple fields, or create a reversing/correcting entry." },
            { "suggestedAction", "header-only update or reversal/correcting document" }
        };
    }

    /// <summary>
    /// Each call writes only when the command key is present and the target property exists, so
    /// unmentioned header fields stay as they are.
    /// </summary>
    private static void ApplyGLCashBookHeaderFields(object cashBook, IDictionary<string, object> command)
    {
        SetPropertyIfCommandValueIfExists(cashBook, "DocDate", command, "docDate");
        SetPropertyIfCommandValueIfExists(cashBook, "TaxDate", command, "taxDate");
        SetPropertyIfCommandValueIfExists(cashBook, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(cashBook, "Note", command, "note");
        SetPropertyIfCommandValueIfExists(cashBook, "CurrencyCode", command, "currencyCode");
        SetPropertyIfCommandValueIfExists(cashBook, "CurrencyRate", command, "currencyRate");
        SetPropertyIfCommandValueIfExists(cashBook, "ToTaxCurrencyRate", command, "toTaxCurrencyRate");
        SetPropertyIfCommandValueIfExists(cashBook, "DealWith", command, "dealWith");
        SetPropertyIfCommandValueIfExists(cashBook, "TaxEntityID", command, "taxEntityID");
        // Both spellings are accepted. If both are sent and both are written, taxEntityId, applied
        // second, is the value left in place.
        SetPropertyIfCommandValueIfExists(cashBook, "TaxEntityID", command, "taxEntityId");
        SetPropertyIfCommandValueIfExists(cashBook, "PayTo", command, "payTo");
        SetPropertyIfCommandValueIfExists(cashBook, "ReceiveFrom", command, "receiveFrom");
        SetPropertyIfCommandValueIfExists(cashBook, "PostDetailDesc", command, "postDetailDesc");
    }

    /// <summary>
    /// Header values are read by property name and converted to strings. The date uses the
    /// invariant culture so its format does not depend on the host. The first master row, when
    /// there is one, is added as data, and detail lines come from whatever table FindDetailTable
    /// locates.
    /// </summary>
    private static IDictionary<string, object> JournalEntryResult(string name, object journal, string source)
    {
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "docNo", Convert.ToString(GetProperty(journal, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(journal, "DocKey")) },
            { "docDate", Convert.ToString(GetProperty(journal, "DocDate"), CultureInfo.InvariantCulture) },
            { "description", Convert.ToString(GetProperty(journal, "Description")) },
            { "journalType", Convert.ToString(GetProperty(journal, "JournalType")) },
            { "totalDR", Convert.ToString(GetProperty(journal, "TotalDR")) },
            { "totalCR", Convert.ToString(GetProperty(journal, "TotalCR")) },
            { "detailCount", Convert.ToString(GetProperty(journal, "DetailCount")) },
            { "source", source }
        };

        DataTable master = GetProperty(journal, "DataTableMaster") as DataTable;
        if (master != null && master.Rows.Count > 0)
        {
            result["data"] = RowObject(master.Rows[0]);
        }

        AddLineItems(result, FindDetailTable(journal));
        return result;
    }

    /// <summary>
    /// Unlike the journal result, detail lines come straight from DataTableDetail, and payment rows
    /// are added under paymentLines from DataTablePayment.
    /// </summary>
    private static IDictionary<string, object> GLCashBookEntryResult(string name, object cashBook, string source)
    {
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "docNo", Convert.ToString(GetProperty(cashBook, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(cashBook, "DocKey")) },
            { "docDate", Convert.ToString(GetProperty(cashBook, "DocDate"), CultureInfo.InvariantCulture) },
            { "description", Convert.ToString(GetProperty(cashBook, "Description")) },
            { "dealWith", Convert.ToString(GetProperty(cashBook, "DealWith")) },
            { "taxEntityID", Convert.ToString(GetProperty(cashBook, "TaxEntityID")) },
            { "total", Convert.ToString(GetProperty(cashBook, "Total")) },
            { "tax", Convert.ToString(GetProperty(cashBook, "Tax")) },
            { "netTotal", Convert.ToString(GetProperty(cashBook, "NetTotal")) },
            { "totalPayment", Convert.ToString(GetProperty(cashBook, "TotalPayment")) },
            { "detailCount", Convert.ToString(GetProperty(cashBook, "DetailCount")) },
            { "paymentCount", Convert.ToString(GetProperty(cashBook, "PaymentCount")) },
            { "source", source }
        };

        DataTable master = GetProperty(cashBook, "DataTableMaster") as DataTable;
        if (master != null && master.Rows.Count > 0)
        {
            result["data"] = RowObject(master.Rows[0]);
        }

        AddLineItems(result, GetProperty(cashBook, "DataTableDetail") as DataTable);
        AddNamedTableItems(result, "paymentLines", GetProperty(cashBook, "DataTablePayment") as DataTable);
        return result;
    }

    /// <summary>
    /// Prepares a reconciliation without saving it. Selections are applied only when a selection
    /// key is present, so a bare draft does not require any ticked rows. The result is marked saved
    /// false.
    /// </summary>
    private IDictionary<string, object> BuildGLBankReconciliationDraft(IDictionary<string, object> command, string resultName)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object reconCommand = CreateTelroNexCommand(commandType);
        string accNo = RequiredAny(command, "accNo", "accountNo", "bankAccNo");
        DateTime reconDate = ParseDate(RequiredAny(command, "reconDate", "bankStatementDate", "date"));
        // The exact signature (string, DateTime) is required; any other AddNew overload is not
        // considered.
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(DateTime) }, null);
        if (addNew == null)
        {
            throw new MissingMethodException(commandType.FullName, "AddNew(string,DateTime)");
        }

        object bankRecon = Invoke(addNew, reconCommand, accNo, reconDate);
        BankReconSelectionSummary selectionSummary = null;
        if (HasGLBankReconciliationSelection(command))
        {
            selectionSummary = ApplyGLBankReconciliationSelections(bankRecon, command);
        }

        IDictionary<string, object> result = GLBankReconciliationResult(resultName, bankRecon, accNo, reconDate, "TelroNex.GL.BankRecon.BankReconCommand.AddNew");
        result["saved"] = false;
        result["operationUsed"] = "BankReconCommand.AddNew";

        // The balance is only echoed in invariant format together with actualBalanceNotSaved. It
        // is never written to the record here.
        string actualBalance = OptionalAny(command, new[] { "actualBalance", "bankStatementBalance" }, "");
        if (!string.IsNullOrWhiteSpace(actualBalance))
        {
            result["actualBalance"] = ParseDecimal(actualBalance).ToString(CultureInfo.InvariantCulture);
            result["actualBalanceNotSaved"] = true;
        }

        if (selectionSummary != null)
        {
            AddGLBankReconciliationSelectionResult(result, selectionSummary);
        }

        return result;
    }

    /// <summary>
    /// The edit flag selects Edit or AddNew on the command object. Everything after that is shared:
    /// selection, balance, native fields, Save, and the result.
    /// </summary>
    private IDictionary<string, object> SaveGLBankReconciliation(IDictionary<string, object> command, bool edit)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.BankRecon.BankReconCommand");
        object reconCommand = CreateTelroNexCommand(commandType);
        string accNo = RequiredAny(command, "accNo", "accountNo", "bankAccNo");
        DateTime reconDate = ParseDate(RequiredAny(command, "reconDate", "bankStatementDate", "date"));
        // A missing or unparsable balance fails before any TelroNex command is called.
        decimal actualBalance = ParseDecimal(RequiredAny(command, "actualBalance", "bankStatementBalance"));
        string methodName = edit ? "Edit" : "AddNew";
        MethodInfo method = commandType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(DateTime) }, null);
        if (method == null)
        {
            throw new MissingMethodException(commandType.FullName, methodName + "(string,DateTime)");
        }

        object bankRecon = Invoke(method, reconCommand, accNo, reconDate);
        // A null return from Edit or AddNew is reported as not found, with the date shown as
        // yyyy-MM-dd.
        if (bankRecon == null)
        {
            throw new InvalidOperationException("Bank reconciliation was not found for " + accNo + " on " + reconDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".");
        }

        // Unlike the draft, selections are always applied here, so a command with no selection
        // fails unless allowEmptySelection is true.
        BankReconSelectionSummary selectionSummary = ApplyGLBankReconciliationSelections(bankRecon, command);
        // The balance is written into the recon row and is also passed to Save below. Both steps
        // use the same parsed value.
        SetGLBankReconciliationActualBalance(bankRecon, actualBalance);

        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(bankRecon, command);
        // Only the exact Save(decimal, bool) overload is accepted.
        MethodInfo save = bankRecon.GetType().GetMethod("Save", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(decimal), typeof(bool) }, null);
        if (save == null)
        {
            throw new MissingMethodException(bankRecon.GetType().FullName, "Save(decimal,bool)");
        }

        Invoke(save, bankRecon, actualBalance, true);
        string source = edit ? "TelroNex.GL.BankRecon.BankReconCommand.Edit + BankReconCommand.Save" : "TelroNex.GL.BankRecon.BankReconCommand.AddNew + BankReconCommand.Save";
        IDictionary<string, object> result = GLBankReconciliationResult(edit ? "glBankReconciliationUpdate" : "glBankReconciliation", bankRecon, accNo, reconDate, source);
        AddNativeFieldWriteResult(result, nativeReport, bankRecon);
        result["saved"] = true;
        result["operationUsed"] = edit ? "BankReconCommand.Edit + BankReconCommand.Save" : "BankReconCommand.AddNew + BankReconCommand.Save";
        result["actualBalance"] = actualBalance.ToString(CultureInfo.InvariantCulture);
        AddGLBankReconciliationSelectionResult(result, selectionSummary);
        return result;
    }

    /// <summary>
    /// Any of these keys triggers selection, even with an empty value, and an empty selection then
    /// throws unless empty selections are allowed.
    /// </summary>
    private static bool HasGLBankReconciliationSelection(IDictionary<string, object> command)
    {
        return command.ContainsKey("selectedBankTransKeys") ||
            command.ContainsKey("bankTransKeys") ||
            command.ContainsKey("clearedBankTransKeys") ||
            command.ContainsKey("lines") ||
            command.ContainsKey("clearedRows");
    }

    /// <summary>
    /// Every Tick is reset first, so rows already ticked on a record opened for edit are unticked
    /// unless they are selected again. Each selection is checked against every row, and one
    /// selection may tick several rows. A selection that matches no row fails the whole call and is
    /// listed by its Display text. The summary counts each ticked row once and totals PaymentAmt.
    /// </summary>
    private static BankReconSelectionSummary ApplyGLBankReconciliationSelections(object bankRecon, IDictionary<string, object> command)
    {
        List<BankReconSelection> selections = GLBankReconciliationSelections(command);
        // Empty selections are rejected unless allowEmptySelection parses as true; the default is
        // false.
        bool allowEmpty = ParseBool(Optional(command, "allowEmptySelection", "false"), false);
        if (selections.Count == 0 && !allowEmpty)
        {
            throw new InvalidOperationException("selectedBankTransKeys, native Details, normalized lines, or clearedRows is required for saving bank reconciliation. Use list-gl-bank-reconciliation-uncleared first, then pass the selected BankTransKey values.");
        }

        DataTable detail = GetProperty(bankRecon, "DataTableDetail") as DataTable;
        if (detail == null)
        {
            throw new InvalidOperationException("TelroNex BankRecon detail table is not available.");
        }

        if (!detail.Columns.Contains("Tick"))
        {
            throw new InvalidOperationException("TelroNex BankRecon detail table does not contain Tick column.");
        }

        foreach (DataRow row in detail.Rows)
        {
            SetBankReconRowTick(row, false);
        }

        List<DataRow> selectedRows = new List<DataRow>();
        // Matches are tracked by Display text, ignoring case, so two selections with the same text
        // are treated as one.
        HashSet<string> matchedSelections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (BankReconSelection selection in selections)
        {
            foreach (DataRow row in detail.Rows)
            {
                if (!selection.Matches(row))
                {
                    continue;
                }

                SetBankReconRowTick(row, true);
                // DataRow comparison is by reference, so a row matched by two selections is listed
                // once. For example, a key "101" and a row object that both hit the same row give
                // one selected row, and its amount is counted once.
                if (!selectedRows.Contains(row))
                {
                    selectedRows.Add(row);
                }

                matchedSelections.Add(selection.Display);
            }
        }

        List<string> missingSelections = new List<string>();
        foreach (BankReconSelection selection in selections)
        {
            if (!matchedSelections.Contains(selection.Display))
            {
                missingSelections.Add(selection.Display);
            }
        }

        if (missingSelections.Count > 0)
        {
            throw new InvalidOperationException("Selected bank reconciliation rows were not found in TelroNex detail table: " + string.Join(", ", missingSelections.ToArray()));
        }

        if (selectedRows.Count == 0 && !allowEmpty)
        {
            throw new InvalidOperationException("No bank reconciliation rows were selected. Use allowEmptySelection=true only when intentionally saving a zero-row reconciliation.");
        }

        // Sums PaymentAmt over the unique selected rows; a missing column or unparsable value adds
        // 0. Rows with 100.00 and 25.50 give 125.50.
        decimal paymentTotal = 0m;
        List<object> rows = new List<object>();
        foreach (DataRow row in selectedRows)
        {
            paymentTotal += RowDecimal(row, "PaymentAmt");
            rows.Add(RowObject(row));
        }

        return new BankReconSelectionSummary(selectedRows.Count, paymentTotal, rows.ToArray());
    }

    /// <summary>
    /// Keys from all three key aliases are combined. Row objects come from clearedRows, or from
    /// lines only when clearedRows is absent or not a list, so lines are ignored whenever
    /// clearedRows is a list.
    /// </summary>
    private static List<BankReconSelection> GLBankReconciliationSelections(IDictionary<string, object> command)
    {
        List<BankReconSelection> selections = new List<BankReconSelection>();
        AddBankReconKeySelections(selections, CommandValue(command, "selectedBankTransKeys"));
        AddBankReconKeySelections(selections, CommandValue(command, "bankTransKeys"));
        AddBankReconKeySelections(selections, CommandValue(command, "clearedBankTransKeys"));

        // A string is not an IEnumerable<object>, so a text value here is treated like an absent
        // list.
        IEnumerable<object> rows = CommandValue(command, "clearedRows") as IEnumerable<object>;
        if (rows == null)
        {
            rows = CommandValue(command, "lines") as IEnumerable<object>;
        }

        if (rows != null)
        {
            foreach (object rawRow in rows)
            {
                IDictionary<string, object> row = rawRow as IDictionary<string, object>;
                if (row == null)
                {
                    // A list item that is not a dictionary rejects the whole command, before any
                    // row is ticked.
                    throw new FormatException("Each native Details, normalized lines, or clearedRows item must be an object.");
                }

                selections.Add(BankReconSelection.From(row));
            }
        }

        return selections;
    }

    /// <summary>
    /// Accepts either a list, where each value is converted to text, or a single comma-separated
    /// string. For example, "101, 102,,103" yields the three keys 101, 102 and 103. Blank entries
    /// are dropped in both forms.
    /// </summary>
    private static void AddBankReconKeySelections(List<BankReconSelection> selections, object raw)
    {
        if (raw == null)
        {
            return;
        }

        IEnumerable<object> values = raw as IEnumerable<object>;
        if (values != null)
        {
            foreach (object value in values)
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    selections.Add(BankReconSelection.FromBankTransKey(text));
                }
            }

            return;
        }

        string joined = Convert.ToString(raw, CultureInfo.InvariantCulture);
        foreach (string value in joined.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string text = value.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                selections.Add(BankReconSelection.FromBankTransKey(text));
            }
        }
    }

    /// <summary>
    /// Returns null both for a missing key and for a key stored with null.
    /// </summary>
    private static object CommandValue(IDictionary<string, object> command, string key)
    {
        object value;
        return command.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// A bool Tick column receives true or false, and any other column type receives "T" or "F".
    /// The caller has already checked that the column exists.
    /// </summary>
    private static void SetBankReconRowTick(DataRow row, bool selected)
    {
        DataColumn column = row.Table.Columns["Tick"];
        if (column.DataType == typeof(bool))
        {
            row[column] = selected;
        }
        else
        {
            row[column] = selected ? "T" : "F";
        }
    }

    /// <summary>
    /// Does nothing when the recon table is missing, has no rows or lacks the balance column. The
    /// balance still reaches Save in that case. ConvertForDataColumn adapts the decimal to the
    /// column's type.
    /// </summary>
    private static void SetGLBankReconciliationActualBalance(object bankRecon, decimal actualBalance)
    {
        DataTable recon = GetProperty(bankRecon, "DataTableRecon") as DataTable;
        if (recon == null || recon.Rows.Count == 0 || !recon.Columns.Contains("ActualBankStatementBalance"))
        {
            return;
        }

        recon.Rows[0]["ActualBankStatementBalance"] = ConvertForDataColumn(recon.Columns["ActualBankStatementBalance"], actualBalance);
    }

    /// <summary>
    /// Yields 0 for a null row, a missing column, DBNull (which converts to empty text) or
    /// unparsable text. Under the invariant culture, "1,250.75" parses to 1250.75.
    /// </summary>
    private static decimal RowDecimal(DataRow row, string columnName)
    {
        if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName))
        {
            return 0m;
        }

        decimal value;
        return decimal.TryParse(Convert.ToString(row[columnName], CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0m;
    }

    /// <summary>
    /// The count is stored as a number, while the payment total is an invariant-culture string.
    /// </summary>
    private static void AddGLBankReconciliationSelectionResult(IDictionary<string, object> result, BankReconSelectionSummary selectionSummary)
    {
        result["selectedRowCount"] = selectionSummary.Count;
        result["selectedPaymentTotal"] = selectionSummary.PaymentTotal.ToString(CultureInfo.InvariantCulture);
        result["selectedRows"] = selectionSummary.Rows;
    }

    /// <summary>
    /// Collects header state, the first master row, then the detail, sub-detail and recon tables
    /// under separate keys. Row totals and per-table summaries are added only when the record
    /// exposes its DataSet.
    /// </summary>
    private static IDictionary<string, object> GLBankReconciliationResult(string name, object bankRecon, string accNo, DateTime reconDate, string source)
    {
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "accNo", accNo },
            { "reconDate", reconDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "bankReconState", Convert.ToString(GetProperty(bankRecon, "BankReconState"), CultureInfo.InvariantCulture) },
            { "detailCount", Convert.ToString(GetProperty(bankRecon, "DetailCount"), CultureInfo.InvariantCulture) },
            { "source", source }
        };

        DataTable master = GetProperty(bankRecon, "DataTableMaster") as DataTable;
        if (master != null && master.Rows.Count > 0)
        {
            result["data"] = RowObject(master.Rows[0]);
        }

        AddLineItems(result, GetProperty(bankRecon, "DataTableDetail") as DataTable);
        AddNamedTableItems(result, "subLines", GetProperty(bankRecon, "DataTableSubDetail") as DataTable);
        AddNamedTableItems(result, "reconciliationLines", GetProperty(bankRecon, "DataTableRecon") as DataTable);
        DataSet dataSet = GetProperty(bankRecon, "BankReconDataSet") as DataSet;
        if (dataSet != null)
        {
            result["totalRows"] = TotalRows(dataSet);
            result["tables"] = DataSetTableSummaries(dataSet);
        }

        return result;
    }
}
