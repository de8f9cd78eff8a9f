/*
 * Builds and optionally saves receivable and payable refunds, contras, deposits and payments. It
 * also picks posting accounts and note lines for notes and applies knock-off allocations, all
 * through reflection on types loaded at runtime. Each builder creates a data-access or command
 * object and a new master, fills the party, date and optional fields from the command dictionary,
 * adds one payment detail and applies knock-offs. It saves only when save is true, then reads the
 * entity back into a result dictionary. With save false the same steps run and the result name
 * ends in "Validation". A required method missing from the loaded type throws
 * MissingMethodException naming the expected signature.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Picks the note's fallback account in this order: an account in the payload, nothing when
    /// every line already has its own, the company default (purchase for AP, sale return for AR),
    /// then the account from this party's recent notes. If none of these yields one, both fields
    /// are empty. The second field labels which source supplied the account.
    /// </summary>
    private PostingAccountFallback ResolveArapNotePostingAccountFallback(IDictionary<string, object> command, ArapNoteSpec spec)
    {
        // An account given at command level under any of these aliases beats every default below,
        // and its source is reported as "payload".
        string explicitAccountNo = OptionalAny(command, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, "");
        if (!string.IsNullOrWhiteSpace(explicitAccountNo))
        {
            return new PostingAccountFallback(explicitAccountNo, "payload");
        }

        // When every line carries its own account no fallback is needed, so both the default
        // lookup and the recent-note search are skipped.
        if (AllArapLinesHavePostingAccounts(command))
        {
            return new PostingAccountFallback("", "");
        }

        // Any exception from the default-account lookup is swallowed, so a missing or failing
        // default drops through to the recent-note search instead of failing the command.
        try
        {
            string defaultAccountCode = spec.IsAP ? GetDefaultPurchaseCode() : GetDefaultSaleReturnCode();
            if (!string.IsNullOrWhiteSpace(defaultAccountCode))
            {
                return new PostingAccountFallback(defaultAccountCode, spec.IsAP ? "default-purchase-account" : "default-sale-return-account");
            }
        }
        catch
        {
            // Fall back to recent party notes when the company default account is not configured.
        }

        // Both prefixes come from the detail table property name. For a property "XDTLTable" the
        // log prefix is "X" and the master table prefix is "XDTL".
        string logPrefix = spec.DetailTableProperty.Replace("DTLTable", "");
        string mtablePrefix = spec.DetailTableProperty.Replace("Table", "");
        // The party code is read with Required under the spec's command name, so the search is
        // scoped to this debtor or creditor.
        string recentAccountNo = FindRecentArapPostingAccount(logPrefix, mtablePrefix, spec.PartyProperty, Required(command, spec.PartyCommandName));
        if (!string.IsNullOrWhiteSpace(recentAccountNo))
        {
            return new PostingAccountFallback(recentAccountNo, spec.IsAP ? "recent-creditor-ap-note" : "recent-debtor-ar-note");
        }

        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// The update path differs from the create path in three ways. It has no command-level account
    /// check and no recent-note search. Its AR default is the sale account, not the sale return
    /// account. When all lines have accounts it returns OptionalArapLineAccount's value labelled
    /// "payload".
    /// </summary>
    private PostingAccountFallback ResolveArapUpdateNotePostingAccountFallback(IDictionary<string, object> command, ArapNoteSpec spec)
    {
        if (AllArapLinesHavePostingAccounts(command))
        {
            return new PostingAccountFallback(OptionalArapLineAccount(command, "", ""), "payload");
        }

        try
        {
            string defaultAccountCode = spec.IsAP ? GetDefaultPurchaseCode() : GetDefaultSaleCode();
            if (!string.IsNullOrWhiteSpace(defaultAccountCode))
            {
                return new PostingAccountFallback(defaultAccountCode, spec.IsAP ? "default-purchase-account" : "default-sale-account");
            }
        }
        catch
        {
        }

        // Reached when the default is blank or its lookup threw; the caller then gets an empty
        // account and an empty source.
        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// Adds one detail per entry when the command has line objects, each defaulting to
    /// defaultAccountCode. Otherwise the command itself is treated as a single line.
    /// </summary>
    private void AddArapNoteDetails(object note, MethodInfo newDetail, IDictionary<string, object> command, ArapNoteSpec spec, string defaultAccountCode)
    {
        List<IDictionary<string, object>> lines = ArapLineObjects(command);
        if (lines != null)
        {
            foreach (IDictionary<string, object> line in lines)
            {
                AddArapNoteDetail(note, newDetail, line, defaultAccountCode, spec.RequiresClassification);
            }
            // Returning here keeps the command-level fallback detail below from being added on top
            // of the per-line details.
            return;
        }

        // In the single-line case, OptionalArapLineAccount resolves the account with
        // defaultAccountCode as its fallback before the detail is built.
        AddArapNoteDetail(note, newDetail, command, OptionalArapLineAccount(command, "", defaultAccountCode), spec.RequiresClassification);
    }

    /// <summary>
    /// Creates a detail through the note's own detail factory and fills it from one line
    /// dictionary. The account is read from the line under its aliases and falls back to
    /// defaultAccountCode. Optional fields are copied only when the line has them.
    /// </summary>
    private void AddArapNoteDetail(object note, MethodInfo newDetail, IDictionary<string, object> line, string defaultAccountCode, bool requiresClassification)
    {
        string accountNo = OptionalAny(line, new[] { "accountNo", "accNo", "glAccount", "postingAccountNo" }, defaultAccountCode);
        // "1" is LineOptional's default, so a line with none of the amount keys gets an amount of
        // 1.
        decimal amountValue = ParseDecimal(LineOptional(line, "1", "amount", "netAmount", "subtotal", "subTotal"));
        object detail = Invoke(newDetail, note, null);
        SetProperty(detail, "AccNo", accountNo);
        SetPropertyIfLineValueIfExists(detail, "Description", line, new[] { "description", "lineDescription" });
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, new[] { "taxCode", "taxType" });
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, new[] { "deptNo", "departmentNo", "department" });
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, new[] { "projNo", "projectNo", "project" });
        SetPropertyIfLineValueIfExists(detail, "TaxAmt", line, new[] { "taxAmount", "taxAmt" });
        SetProperty(detail, "Amount", amountValue);
        // TaxableAmt mirrors Amount, but only on detail types that expose that property.
        SetPropertyIfExists(detail, "TaxableAmt", amountValue);
        // Classification and the native detail fields go after the named fields, so native values
        // written to the same property are set last.
        ApplyClassificationIfNeeded(detail, line, requiresClassification);
        ApplyNativeDetailFields(detail, line);
        // EndEdit is invoked only after every field is set, closing the edit on this detail.
        InvokeNoArg(detail, "EndEdit");
    }

    /// <summary>
    /// Creates an AR or AP refund, picking every type, method, property and key name from isAR. It
    /// fills the master and one payment detail, applies knock-offs against the matching side, and
    /// saves only when save is true.
    /// </summary>
    private IDictionary<string, object> BuildArapRefund(IDictionary<string, object> command, bool save, bool isAR)
    {
        object dataAccess = CreateDataAccess(isAR ? "TelroNex.ARAP.ARRefund.ARRefundDataAccess" : "TelroNex.ARAP.APRefund.APRefundDataAccess");
        string newMethodName = isAR ? "NewARRefund" : "NewAPRefund";
        string saveMethodName = isAR ? "SaveARRefund" : "SaveAPRefund";
        string partyProperty = isAR ? "DebtorCode" : "CreditorCode";
        string partyCommandName = isAR ? "debtorCode" : "creditorCode";
        string detailTableProperty = isAR ? "ARRefundDTLTable" : "APRefundDTLTable";
        // The lookup matches only a public instance overload with no parameters; any other
        // signature leaves this null and throws below.
        MethodInfo newRefundMethod = dataAccess.GetType().GetMethod(newMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newRefundMethod == null)
        {
            throw new MissingMethodException(dataAccess.GetType().FullName, newMethodName + "()");
        }

        object refund = Invoke(newRefundMethod, dataAccess, null);
        SetProperty(refund, partyProperty, Required(command, partyCommandName));
        // The default date is today formatted as invariant yyyy-MM-dd, so a defaulted date goes
        // through ParseDate the same way a supplied one does.
        SetProperty(refund, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(refund, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(refund, "Description", command, "description");
        SetPropertyIfCommandValue(refund, "ReferenceInvoiceNo", command, "referenceInvoiceNo");
        // Native master fields are applied after the named properties, and their write report is
        // kept for the result.
        NativeFieldWriteReport nativeMasterFields = ApplyNativeMasterFields(refund, command);

        MethodInfo newDetailMethod = refund.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newDetailMethod == null)
        {
            throw new MissingMethodException(refund.GetType().FullName, "NewDetail()");
        }

        object detail = Invoke(newDetailMethod, refund, null);
        // The payment method defaults to GetFirstPaymentMethod; unlike the payment builder, this
        // path does not call EnsurePaymentMethodExists.
        SetProperty(detail, "PaymentMethod", Optional(command, "paymentMethod", GetFirstPaymentMethod()));
        SetPropertyIfCommandValue(detail, "PaymentBy", command, "paymentBy");
        SetPropertyIfCommandValue(detail, "ChequeNo", command, "chequeNo");
        // Without "amount" the payment amount is 1.
        SetProperty(detail, "PaymentAmt", ParseDecimal(Optional(command, "amount", "1")));
        ApplyNativeDetailFields(detail, command);
        InvokeNoArg(detail, "EndEdit");
        // Knock-offs are applied after the detail's EndEdit and before UpdateRefund and the
        // master's EndEdit.
        List<object> knockOffSummaries = ApplyKnockOffs(refund, command, isAR);
        InvokeNoArg(refund, "UpdateRefund");
        InvokeNoArg(refund, "EndEdit");

        if (save)
        {
            // The save overload must take the entity's exact runtime type, a string and a bool. It
            // is called with config.User and false.
            MethodInfo saveMethod = dataAccess.GetType().GetMethod(saveMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { refund.GetType(), typeof(string), typeof(bool) }, null);
            if (saveMethod == null)
            {
                throw new MissingMethodException(dataAccess.GetType().FullName, saveMethodName + "(" + refund.GetType().Name + ",string,bool)");
            }

            Invoke(saveMethod, dataAccess, new object[] { refund, config.User, false });
        }

        // Document number, key and amounts are read back from the entity after any save, so they
        // show what the entity holds rather than what was sent.
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", save ? (isAR ? "arRefund" : "apRefund") : (isAR ? "arRefundValidation" : "apRefundValidation") },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(refund, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(refund, "DocKey")) },
            { partyCommandName, Required(command, partyCommandName) },
            { "paymentAmt", Convert.ToString(GetProperty(refund, "PaymentAmt")) },
            { "knockOffAmt", Convert.ToString(GetProperty(refund, "KnockOffAmt")) },
            { "knockOffCount", knockOffSummaries.Count },
            { "knockOffAppliedCount", CountAppliedKnockOffs(knockOffSummaries) },
            { "knockOffs", knockOffSummaries.ToArray() },
            { "detailCount", GetTableRowCount(refund, detailTableProperty) }
        };

        AddNativeFieldWriteResult(result, nativeMasterFields, refund);
        AddLineItems(result, GetProperty(refund, detailTableProperty) as DataTable);
        return result;
    }

    /// <summary>
    /// Creates a contra that names both a debtor and a creditor, with NetTotal taken from "amount"
    /// (1 by default) and the journal type applied from the command.
    /// </summary>
    private IDictionary<string, object> BuildArapContra(IDictionary<string, object> command, bool save)
    {
        object dataAccess = CreateDataAccess("TelroNex.ARAP.Contra.ContraDataAccess");
        MethodInfo newContraMethod = dataAccess.GetType().GetMethod("NewContra", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newContraMethod == null)
        {
            throw new MissingMethodException(dataAccess.GetType().FullName, "NewContra()");
        }

        object contra = Invoke(newContraMethod, dataAccess, null);
        SetProperty(contra, "DebtorCode", Required(command, "debtorCode"));
        SetProperty(contra, "CreditorCode", Required(command, "creditorCode"));
        SetProperty(contra, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetProperty(contra, "NetTotal", ParseDecimal(Optional(command, "amount", "1")));
        SetPropertyIfCommandValue(contra, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(contra, "Ref", command, "ref");
        SetPropertyIfCommandValue(contra, "Description", command, "description");
        SetPropertyIfCommandValue(contra, "TempAccNo", command, "tempAccNo");
        ApplyJournalType(contra, command, false);
        NativeFieldWriteReport nativeMasterFields = ApplyNativeMasterFields(contra, command);
        // The guard throws on any positive knock-off request, so the ApplyKnockOffs call below
        // sees only absent, blank or non-positive allocations.
        GuardUnsupportedContraKnockOffs(command);
        // This overload passes no AR/AP side, since a contra touches both.
        List<object> knockOffSummaries = ApplyKnockOffs(contra, command);
        InvokeNoArg(contra, "EndEdit");

        if (save)
        {
            MethodInfo saveMethod = dataAccess.GetType().GetMethod("SaveContra", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { contra.GetType(), typeof(string), typeof(bool) }, null);
            if (saveMethod == null)
            {
                throw new MissingMethodException(dataAccess.GetType().FullName, "SaveContra(ContraEntity,string,bool)");
            }

            Invoke(saveMethod, dataAccess, new object[] { contra, config.User, false });
        }

        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", save ? "arapContra" : "arapContraValidation" },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(contra, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(contra, "DocKey")) },
            { "debtorCode", Required(command, "debtorCode") },
            { "creditorCode", Required(command, "creditorCode") },
            { "journalType", Convert.ToString(GetProperty(contra, "JournalType")) },
            { "netTotal", Convert.ToString(GetProperty(contra, "NetTotal")) },
            { "arKnockOffAmt", Convert.ToString(GetProperty(contra, "ARKnockOffAmt")) },
            { "apKnockOffAmt", Convert.ToString(GetProperty(contra, "APKnockOffAmt")) },
            { "knockOffCount", knockOffSummaries.Count },
            { "knockOffAppliedCount", CountAppliedKnockOffs(knockOffSummaries) },
            { "knockOffs", knockOffSummaries.ToArray() }
        };
        AddNativeFieldWriteResult(result, nativeMasterFields, contra);
        // The contra's detail table is located with FindDetailTable instead of a named property as
        // in the refund and payment builders.
        AddLineItems(result, FindDetailTable(contra));
        return result;
    }

    /// <summary>
    /// Lists AR or AP deposits by calling InquireAllMaster with the column list "DocNo,DocDate" on
    /// a fresh command, then returns its DataTableAllMaster as a table result.
    /// </summary>
    private IDictionary<string, object> ListDepositDocuments(bool isAR)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(isAR ? "TelroNex.ARAP.ARDeposit.ARDepositCommand" : "TelroNex.ARAP.APDeposit.APDepositCommand");
        object command = CreateTelroNexCommand(commandType);
        MethodInfo method = commandType.GetMethod("InquireAllMaster", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
        if (method == null)
        {
            throw new MissingMethodException(commandType.FullName, "InquireAllMaster(string)");
        }
        Invoke(method, command, new object[] { "DocNo,DocDate" });
        return TableResult(isAR ? "arDeposits" : "apDeposits", GetProperty(command, "DataTableAllMaster") as DataTable);
    }

    /// <summary>
    /// Loads one deposit by the required docNo through ViewDocument and throws
    /// InvalidOperationException when no document comes back.
    /// </summary>
    private IDictionary<string, object> GetDepositDocument(IDictionary<string, object> command, bool isAR)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(isAR ? "TelroNex.ARAP.ARDeposit.ARDepositCommand" : "TelroNex.ARAP.APDeposit.APDepositCommand");
        object depositCommand = CreateTelroNexCommand(commandType);
        object deposit = ViewDocument(commandType, depositCommand, Required(command, "docNo"));
        if (deposit == null)
        {
            throw new InvalidOperationException((isAR ? "AR" : "AP") + " deposit was not found.");
        }
        return DepositResult(deposit, isAR, true, false);
    }

    /// <summary>
    /// Unlike the other builders, deposits go through the command type: AddNew creates the master,
    /// the entity's own Save persists it, and the document is then reloaded.
    /// </summary>
    private IDictionary<string, object> BuildDeposit(IDictionary<string, object> command, bool save, bool isAR)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(isAR ? "TelroNex.ARAP.ARDeposit.ARDepositCommand" : "TelroNex.ARAP.APDeposit.APDepositCommand");
        object depositCommand = CreateTelroNexCommand(commandType);
        MethodInfo addNewMethod = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNewMethod == null)
        {
            throw new MissingMethodException(commandType.FullName, "AddNew()");
        }
        object deposit = Invoke(addNewMethod, depositCommand, null);

        SetProperty(deposit, isAR ? "DebtorCode" : "CreditorCode", Required(command, isAR ? "debtorCode" : "creditorCode"));
        SetProperty(deposit, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(deposit, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(deposit, "Description", command, "description");
        SetPropertyIfCommandValue(deposit, "Note", command, "note");
        SetPropertyIfCommandValue(deposit, "ProjNo", command, "projNo");
        SetPropertyIfCommandValue(deposit, "DeptNo", command, "deptNo");
        // The payment method is resolved once and used twice: it becomes the detail's
        // PaymentMethod and the default for the master's DepositPaymentMethod.
        string paymentMethod = Optional(command, "paymentMethod", GetFirstPaymentMethod());
        SetProperty(deposit, "DepositPaymentMethod", Optional(command, "depositPaymentMethod", paymentMethod));
        // A missing flag is read as "false", and ParseBool falls back to false. The property is
        // written only when the deposit type has it.
        SetPropertyIfExists(deposit, "IsSecurityDeposit", ParseBool(Optional(command, "isSecurityDeposit", "false"), false));
        NativeFieldWriteReport nativeMasterFields = ApplyNativeMasterFields(deposit, command);

        MethodInfo addDetailMethod = deposit.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addDetailMethod == null)
        {
            throw new MissingMethodException(deposit.GetType().FullName, "AddDetail()");
        }
        object detail = Invoke(addDetailMethod, deposit, null);
        SetProperty(detail, "PaymentMethod", paymentMethod);
        SetPropertyIfCommandValue(detail, "PaymentBy", command, "paymentBy");
        SetPropertyIfCommandValue(detail, "ChequeNo", command, "chequeNo");
        SetPropertyIfCommandValue(detail, "BankCharge", command, "bankCharge");
        // The amount comes from "amount", then "paymentAmount", then 1. For example
        // {"paymentAmount":"250"} gives 250.
        SetProperty(detail, "PaymentAmt", ParseDecimal(Optional(command, "amount", Optional(command, "paymentAmount", "1"))));
        ApplyNativeDetailFields(detail, command);
        // The IfExists forms let detail and deposit types without these methods pass.
        // CalculatePaymentDetails runs before the master's EndEdit.
        InvokeNoArgIfExists(detail, "EndEdit");
        InvokeNoArgIfExists(deposit, "CalculatePaymentDetails");
        InvokeNoArg(deposit, "EndEdit");

        if (save)
        {
            InvokeNoArg(deposit, "Save");
            // After saving, the deposit is reloaded by its DocNo, so the result reflects the
            // stored record.
            deposit = ViewDocument(commandType, depositCommand, GetPropertyText(deposit, "DocNo"));
        }

        IDictionary<string, object> result = DepositResult(deposit, isAR, true, save);
        AddNativeFieldWriteResult(result, nativeMasterFields, deposit);
        return result;
    }

    /// <summary>
    /// Builds the deposit summary from the entity's properties as text. It then adds line items
    /// from DataTableDetail and the entity's table counts.
    /// </summary>
    private IDictionary<string, object> DepositResult(object deposit, bool isAR, bool ok, bool saved)
    {
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", ok },
            { "name", saved ? (isAR ? "arDeposit" : "apDeposit") : (isAR ? "arDepositValidation" : "apDepositValidation") },
            { "saved", saved },
            { "docNo", GetPropertyText(deposit, "DocNo") },
            { "docKey", GetPropertyText(deposit, "DocKey") },
            { isAR ? "debtorCode" : "creditorCode", GetPropertyText(deposit, isAR ? "DebtorCode" : "CreditorCode") },
            { "docDate", GetPropertyText(deposit, "DocDate") },
            { "description", GetPropertyText(deposit, "Description") },
            { "paymentAmount", GetPropertyText(deposit, "PaymentAmount") },
            { "transferedAmount", GetPropertyText(deposit, "TransferedAmount") },
            { "glTrxId", GetPropertyText(deposit, "GLTrxID") },
            { "detailCount", GetPropertyText(deposit, "DetailCount") },
            { "cancelled", GetPropertyText(deposit, "Cancelled") }
        };
        AddLineItems(result, GetProperty(deposit, "DataTableDetail") as DataTable);
        AddDataTableCounts(result, deposit);
        return result;
    }

    /// <summary>
    /// Rejects contras that ask for a positive knock-off, using the same detection as
    /// HasPositiveKnockOffRequest.
    /// </summary>
    private static void GuardUnsupportedContraKnockOffs(IDictionary<string, object> command)
    {
        if (!HasPositiveKnockOffRequest(command))
        {
            return;
        }

        throw new NotSupportedException("AR/AP contra invoice knock-off is not enabled yet. Plain validate-arap-contra/create-arap-contra is supported; allocate AR/AP invoices through payment or credit note commands, and allocate refunds against credit notes until contra allocation is proven with TelroNex SDK.");
    }

    /// <summary>
    /// Creates an AR or AP payment the same way refunds are built, but it checks that the payment
    /// method exists first. It also calls UpdatePayment where refunds call UpdateRefund and a
    /// master EndEdit.
    /// </summary>
    private IDictionary<string, object> BuildArapPayment(IDictionary<string, object> command, bool save, bool isAR)
    {
        string dataAccessTypeName = isAR ? "TelroNex.ARAP.ARPayment.ARPaymentDataAccess" : "TelroNex.ARAP.APPayment.APPaymentDataAccess";
        string newMethodName = isAR ? "NewARPayment" : "NewAPPayment";
        string saveMethodName = isAR ? "SaveARPayment" : "SaveAPPayment";
        string partyProperty = isAR ? "DebtorCode" : "CreditorCode";
        string partyCommandName = isAR ? "debtorCode" : "creditorCode";
        string detailTableProperty = isAR ? "ARPaymentDTLTable" : "APPaymentDTLTable";
        object dataAccess = CreateDataAccess(dataAccessTypeName);
        MethodInfo newPaymentMethod = dataAccess.GetType().GetMethod(newMethodName, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newPaymentMethod == null)
        {
            throw new MissingMethodException(dataAccess.GetType().FullName, newMethodName + "()");
        }

        object payment = Invoke(newPaymentMethod, dataAccess, null);
        SetProperty(payment, partyProperty, Required(command, partyCommandName));
        SetProperty(payment, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(payment, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(payment, "Description", command, "description");
        SetPropertyIfCommandValue(payment, "Note", command, "note");
        NativeFieldWriteReport nativeMasterFields = ApplyNativeMasterFields(payment, command);

        MethodInfo newDetailMethod = payment.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (newDetailMethod == null)
        {
            throw new MissingMethodException(payment.GetType().FullName, "NewDetail()");
        }

        object detail = Invoke(newDetailMethod, payment, null);
        string paymentMethod = Optional(command, "paymentMethod", GetFirstPaymentMethod());
        // The chosen or default method is checked before it is written to the detail.
        EnsurePaymentMethodExists(paymentMethod);
        SetProperty(detail, "PaymentMethod", paymentMethod);
        SetPropertyIfCommandValue(detail, "PaymentBy", command, "paymentBy");
        SetPropertyIfCommandValue(detail, "ChequeNo", command, "chequeNo");
        SetPropertyIfCommandValue(detail, "BankCharge", command, "bankCharge");
        SetProperty(detail, "PaymentAmt", ParseDecimal(Optional(command, "amount", "1")));
        ApplyNativeDetailFields(detail, command);
        InvokeNoArg(detail, "EndEdit");
        List<object> knockOffSummaries = ApplyKnockOffs(payment, command, isAR);
        // UpdatePayment runs after knock-offs are applied and before any save.
        InvokeNoArg(payment, "UpdatePayment");

        if (save)
        {
            MethodInfo saveMethod = dataAccess.GetType().GetMethod(saveMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { payment.GetType(), typeof(string), typeof(bool) }, null);
            if (saveMethod == null)
            {
                throw new MissingMethodException(dataAccess.GetType().FullName, saveMethodName + "(" + payment.GetType().Name + ",string,bool)");
            }

            Invoke(saveMethod, dataAccess, new object[] { payment, config.User, false });
        }

        // Unlike the refund result, this one also reports the payment's RefundAmt.
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", save ? (isAR ? "arPayment" : "apPayment") : (isAR ? "arPaymentValidation" : "apPaymentValidation") },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(payment, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(payment, "DocKey")) },
            { partyCommandName, Required(command, partyCommandName) },
            { "paymentAmt", Convert.ToString(GetProperty(payment, "PaymentAmt")) },
            { "knockOffAmt", Convert.ToString(GetProperty(payment, "KnockOffAmt")) },
            { "knockOffCount", knockOffSummaries.Count },
            { "knockOffAppliedCount", CountAppliedKnockOffs(knockOffSummaries) },
            { "knockOffs", knockOffSummaries.ToArray() },
            { "refundAmt", Convert.ToString(GetProperty(payment, "RefundAmt")) },
            { "detailCount", GetTableRowCount(payment, detailTableProperty) }
        };

        AddNativeFieldWriteResult(result, nativeMasterFields, payment);
        AddLineItems(result, GetProperty(payment, detailTableProperty) as DataTable);
        return result;
    }

    /// <summary>
    /// Applies one knock-off from the flat command keys with no side given and discards its
    /// summary.
    /// </summary>
    private void ApplyKnockOffIfPresent(object target, IDictionary<string, object> command)
    {
        ApplySingleKnockOff(
            target,
            Optional(command, "knockOffDocType", ""),
            Optional(command, "knockOffDocNo", ""),
            Optional(command, "knockOffAmount", ""),
            Optional(command, "knockOffDocKey", ""),
            null);
    }

    /// <summary>
    /// Side-neutral overload, used by the contra builder.
    /// </summary>
    private List<object> ApplyKnockOffs(object target, IDictionary<string, object> command)
    {
        return ApplyKnockOffs(target, command, null);
    }

    /// <summary>
    /// Accepts either a "knockOffs" array or flat knockOff* keys; the array, when present, takes
    /// precedence over the flat keys. Each array item adds a summary whether or not it applied. The
    /// flat form adds its summary only when its "requested" entry is true.
    /// </summary>
    private List<object> ApplyKnockOffs(object target, IDictionary<string, object> command, bool? arapSideIsAR)
    {
        List<object> results = new List<object>();
        object knockOffs;
        if (command.TryGetValue("knockOffs", out knockOffs))
        {
            // A "knockOffs" value that is not a sequence of objects, such as a number or a string,
            // throws FormatException.
            IEnumerable<object> allocations = knockOffs as IEnumerable<object>;
            if (allocations == null)
            {
                throw new FormatException("knockOffs must be an array of objects.");
            }

            foreach (object allocationValue in allocations)
            {
                IDictionary<string, object> allocation = allocationValue as IDictionary<string, object>;
                if (allocation == null)
                {
                    throw new FormatException("Each knockOffs item must be an object.");
                }

                // Each field is read first under camel and Pascal names. If the result is empty,
                // KnockOffValue retries the short key and then the knockOff-prefixed key. For
                // {"knockOffDocNo":"X1"} the docNo lookup returns "" and the retry returns "X1".
                string allocationDocType = LineOptional(allocation, "", "docType", "DocType");
                string allocationDocNo = LineOptional(allocation, "", "docNo", "DocNo");
                string allocationDocKey = LineOptional(allocation, "", "docKey", "DocKey");
                string allocationAmount = LineOptional(allocation, "", "amount", "knockOffAmount", "KnockOffAmount");

                results.Add(ApplySingleKnockOff(
                    target,
                    string.IsNullOrEmpty(allocationDocType) ? KnockOffValue(allocation, "docType", "knockOffDocType") : allocationDocType,
                    string.IsNullOrEmpty(allocationDocNo) ? KnockOffValue(allocation, "docNo", "knockOffDocNo") : allocationDocNo,
                    string.IsNullOrEmpty(allocationAmount) ? KnockOffValue(allocation, "amount", "knockOffAmount") : allocationAmount,
                    string.IsNullOrEmpty(allocationDocKey) ? KnockOffValue(allocation, "docKey", "knockOffDocKey") : allocationDocKey,
                    arapSideIsAR));
            }

            return results;
        }

        string knockOffDocType = Optional(command, "knockOffDocType", "");
        string knockOffDocNo = Optional(command, "knockOffDocNo", "");
        string knockOffAmount = Optional(command, "knockOffAmount", "");
        object result = ApplySingleKnockOff(target, knockOffDocType, knockOffDocNo, knockOffAmount, Optional(command, "knockOffDocKey", ""), arapSideIsAR);
        // The cast relies on ApplySingleKnockOff returning a dictionary whose "requested" entry is
        // a bool.
        if ((bool)((IDictionary<string, object>)result)["requested"])
        {
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Counts only dictionary summaries whose "applied" entry is a bool equal to true. Other items,
    /// missing keys and non-bool values are skipped.
    /// </summary>
    private static int CountAppliedKnockOffs(List<object> summaries)
    {
        int count = 0;
        foreach (object summaryValue in summaries)
        {
            IDictionary<string, object> summary = summaryValue as IDictionary<string, object>;
            if (summary != null &&
                summary.ContainsKey("applied") &&
                summary["applied"] is bool &&
                (bool)summary["applied"])
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Reports whether the command asks for any positive knock-off.
    /// </summary>
    private static bool HasPositiveKnockOffRequest(IDictionary<string, object> command)
    {
        object allocations;
        if (command.TryGetValue("knockOffs", out allocations))
        {
            IEnumerable<object> allocationEnumerable = allocations as IEnumerable<object>;
            if (allocationEnumerable == null)
            {
                // A non-sequence "knockOffs" value counts as a request whenever its text is not
                // blank. For example "abc" returns true, so the contra guard throws.
                return !string.IsNullOrWhiteSpace(Convert.ToString(allocations, CultureInfo.InvariantCulture));
            }

            foreach (object allocationValue in allocationEnumerable)
            {
                IDictionary<string, object> allocation = allocationValue as IDictionary<string, object>;
                if (allocation != null &&
                    IsPositiveKnockOffAmount(LineOptional(allocation, KnockOffValue(allocation, "amount", "knockOffAmount"), "amount", "knockOffAmount", "KnockOffAmount")))
                {
                    return true;
                }
            }
        }

        // The flat knockOffAmount key is also checked when the array has no positive item.
        return IsPositiveKnockOffAmount(Optional(command, "knockOffAmount", ""));
    }

    /// <summary>
    /// Parses with invariant culture and NumberStyles.Number: "1,000.50" is positive, while "0",
    /// "-5" and "abc" give false.
    /// </summary>
    private static bool IsPositiveKnockOffAmount(string amountText)
    {
        if (string.IsNullOrWhiteSpace(amountText))
        {
            return false;
        }

        decimal amount;
        return decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0m;
    }

    /// <summary>
    /// Returns the first key's value when present, even if that value is empty, and tries the
    /// alternate key only when the first is absent. A null value becomes "" through
    /// Convert.ToString.
    /// </summary>
    private static string KnockOffValue(IDictionary<string, object> values, string key, string alternateKey)
    {
        object value;
        if (values.TryGetValue(key, out value))
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        if (values.TryGetValue(alternateKey, out value))
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        return "";
    }
}
