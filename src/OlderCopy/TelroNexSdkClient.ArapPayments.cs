/*
 * Builds AR and AP documents through SDK entity objects found by reflection: posting accounts and
 * detail lines for notes, refunds, contras, deposits and payments. Each builder creates a new
 * entity from a data-access or command object. It copies fields from the command dictionary, using
 * aliases and defaults, then adds a detail row and closes edits with EndEdit. It saves only when
 * save is true and returns a result dictionary read back from the entity. Knock-off allocations
 * come either from a "knockOffs" array or from flat knockOff* keys, and each one is summarized. A
 * contra refuses any positive knock-off before allocating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Returns the account code used for note lines that have none, together with a tag naming its
    /// source. Checks run in this order: top-level payload aliases, then no fallback when every
    /// line already has an account, then the configured default, then the most recent note of the
    /// same type for the party. If all of these miss, the result is an empty pair. Example: a
    /// command holding "accNo":"4000" returns ("4000","payload") before any other lookup runs.
    /// </summary>
    private PostingAccountFallback ResolveArapNotePostingAccountFallback(IDictionary<string, object> command, ArapNoteSpec spec) {
        string postingAccount = OptionalAny(command, new string[] {"accountNo", "accNo", "glAccount", "postingAccountNo"}, "");
        if (!string.IsNullOrWhiteSpace(postingAccount)) {
            return new PostingAccountFallback(postingAccount, "payload");
        }

        // When every line carries its own account, no fallback is needed, and the empty code and
        // empty source together mean none was used.
        if (AllArapLinesHavePostingAccounts(command)) {
            return new PostingAccountFallback("", "");
        }

        try {
            // AP reads the default purchase code and AR reads the default sale-return code; a
            // blank result falls through to the recent-note search below.
            string configured = spec.IsAP ? GetDefaultPurchaseCode() : GetDefaultSaleReturnCode();
            if (!string.IsNullOrWhiteSpace(configured)) {
                return new PostingAccountFallback(configured, spec.IsAP ? "default-purchase-account" : "default-sale-return-account");
            }
        } catch {
            // The configured default is a convenience only; fall back to the most recent
            // same-type note for the selected party.
        }

        // Both names come from plain string replacement on the detail property. For
        // "ARRefundDTLTable", detailTableName becomes "ARRefund" and headerTableName becomes
        // "ARRefundDTL", and they are passed in that order.
        string detailTableName = spec.DetailTableProperty.Replace("DTLTable", "");
        string headerTableName = spec.DetailTableProperty.Replace("Table", "");
        // The party code is read through Required using the spec's command key, and the spec's
        // party property names the column to match.
        string recent = FindRecentArapPostingAccount(
            detailTableName,
            headerTableName,
            spec.PartyProperty,
            Required(command, spec.PartyCommandName));
        if (!string.IsNullOrWhiteSpace(recent)) {
            return new PostingAccountFallback(recent, spec.IsAP ? "recent-creditor-ap-note" : "recent-debtor-ar-note");
        }

        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// The update path differs from the create path. When every line has an account, it returns
    /// whatever OptionalArapLineAccount yields with an empty default, tagged "payload". Otherwise
    /// it tries the configured default and then returns an empty pair; it runs no recent-note
    /// search.
    /// </summary>
    private PostingAccountFallback ResolveArapUpdateNotePostingAccountFallback(IDictionary<string, object> command, ArapNoteSpec spec) {
        if (AllArapLinesHavePostingAccounts(command)) {
            return new PostingAccountFallback(OptionalArapLineAccount(command, "", ""), "payload");
        }

        try {
            // For AR this path reads the default sale code, while the create path reads the
            // sale-return code. An exception here is swallowed, so the method ends with the empty
            // pair.
            string configured = spec.IsAP ? GetDefaultPurchaseCode() : GetDefaultSaleCode();
            if (!string.IsNullOrWhiteSpace(configured)) {
                return new PostingAccountFallback(configured, spec.IsAP ? "default-purchase-account" : "default-sale-account");
            }
        } catch {
        }

        return new PostingAccountFallback("", "");
    }

    /// <summary>
    /// Adds one detail per entry when the command has a line-item list. Each entry uses
    /// defaultAccountCode only when it names no account itself. A non-null empty list adds no
    /// detail at all.
    /// </summary>
    private void AddArapNoteDetails(
        object note,
        MethodInfo newDetail,
        IDictionary<string, object> command,
        ArapNoteSpec spec,
        string defaultAccountCode) {
        List<IDictionary<string, object>> lineItems = ArapLineObjects(command);
        if (lineItems != null) {
            foreach (IDictionary<string, object> lineItem in lineItems) {
                AddArapNoteDetail(
                    note,
                    newDetail,
                    lineItem,
                    defaultAccountCode,
                    spec.RequiresClassification);
            }
            // Returning here stops the command itself from also being added as an extra line once
            // a list has been handled.
            return;
        }

        // With no line-item list, the top-level command is treated as the single line, and its
        // account is resolved with defaultAccountCode as the fallback.
        AddArapNoteDetail(
            note,
            newDetail,
            command,
            OptionalArapLineAccount(command, "", defaultAccountCode),
            spec.RequiresClassification);
    }

    /// <summary>
    /// Creates one detail row on the note and fills it from a line dictionary. The account and
    /// amount are always written, while description, tax, department, project and tax amount are
    /// written only when the line supplies them. Classification and native fields run after the
    /// mapped fields, so their writes come last. EndEdit then closes the row.
    /// </summary>
    private void AddArapNoteDetail(
        object note,
        MethodInfo newDetail,
        IDictionary<string, object> line,
        string defaultAccountCode,
        bool requiresClassification) {
        // The line's own account aliases are checked first, in order, and defaultAccountCode is
        // used only when none is present.
        string accountNo = OptionalAny(line, new string[] {"accountNo", "accNo", "glAccount", "postingAccountNo"}, defaultAccountCode);
        // The amount falls back to "1" when no alias is present. Example: a line holding only
        // "netAmount":"25.50" yields 25.50.
        decimal lineAmount = ParseDecimal(LineOptional(line, "1", new string[] {"amount", "netAmount", "subtotal", "subTotal"}));
        object detail = Invoke(newDetail, note);
        SetProperty(detail, "AccNo", accountNo);
        SetPropertyIfLineValueIfExists(detail, "Description", line, new string[] {"description", "lineDescription"});
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, new string[] {"taxCode", "taxType"});
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, new string[] {"deptNo", "departmentNo", "department"});
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, new string[] {"projNo", "projectNo", "project"});
        SetPropertyIfLineValueIfExists(detail, "TaxAmt", line, new string[] {"taxAmount", "taxAmt"});
        SetProperty(detail, "Amount", lineAmount);
        // The taxable amount mirrors the line amount, and it is written only when the detail
        // entity exposes that property.
        SetPropertyIfExists(detail, "TaxableAmt", lineAmount);
        ApplyClassificationIfNeeded(detail, line, requiresClassification);
        ApplyNativeDetailFields(detail, line);
        InvokeNoArg(detail, "EndEdit");
    }

    /// <summary>
    /// Builds an AR or AP refund, picking type and method names by isAR. It sets master fields and
    /// native master fields, then adds one detail for method, payer, cheque and amount, closed with
    /// EndEdit. Knock-offs are applied next, then UpdateRefund and a master EndEdit run. The refund
    /// is saved only when save is true.
    /// </summary>
    private IDictionary<string, object> BuildArapRefund(IDictionary<string, object> command, bool save, bool isAR) {
        object access = CreateDataAccess(isAR ? "TelroNex.ARAP.ARRefund.ARRefundDataAccess" : "TelroNex.ARAP.APRefund.APRefundDataAccess");
        string newRefundMethod = isAR ? "NewARRefund" : "NewAPRefund";
        string saveRefundMethod = isAR ? "SaveARRefund" : "SaveAPRefund";
        string masterCodeProperty = isAR ? "DebtorCode" : "CreditorCode";
        string masterCodeParam = isAR ? "debtorCode" : "creditorCode";
        string detailTableProperty = isAR ? "ARRefundDTLTable" : "APRefundDTLTable";

        // The exact empty-parameter signature is requested, so a parameterless overload is chosen
        // and other overloads are ignored.
        MethodInfo newRefundMethodInfo = access.GetType().GetMethod(newRefundMethod, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (newRefundMethodInfo == null) throw new MissingMethodException(access.GetType().FullName, newRefundMethod + "()");
        object refund = Invoke(newRefundMethodInfo, access);
        SetProperty(refund, masterCodeProperty, Required(command, masterCodeParam));
        // The default date is today formatted as yyyy-MM-dd in the invariant culture, so it goes
        // through the same ParseDate path as a supplied date.
        SetProperty(refund, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(refund, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(refund, "Description", command, "description");
        SetPropertyIfCommandValue(refund, "ReferenceInvoiceNo", command, "referenceInvoiceNo");
        NativeFieldWriteReport nativeMaster = ApplyNativeMasterFields(refund, command);

        MethodInfo newDetail = refund.GetType().GetMethod("NewDetail", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (newDetail == null) throw new MissingMethodException(refund.GetType().FullName, "NewDetail()");
        object detail = Invoke(newDetail, refund);
        // The payment method defaults to GetFirstPaymentMethod. Unlike the payment builder, no
        // existence check runs here.
        SetProperty(detail, "PaymentMethod", Optional(command, "paymentMethod", GetFirstPaymentMethod()));
        SetPropertyIfCommandValue(detail, "PaymentBy", command, "paymentBy");
        SetPropertyIfCommandValue(detail, "ChequeNo", command, "chequeNo");
        // The amount defaults to "1" when the command omits it.
        SetProperty(detail, "PaymentAmt", ParseDecimal(Optional(command, "amount", "1")));

        ApplyNativeDetailFields(detail, command);
        InvokeNoArg(detail, "EndEdit");

        // Allocations are applied after the detail row is closed and before UpdateRefund. The
        // knock-off side is passed from isAR.
        List<object> knockOffSummaries = ApplyKnockOffs(refund, command, isAR);
        InvokeNoArg(refund, "UpdateRefund");
        InvokeNoArg(refund, "EndEdit");

        if (save) {
            // The save overload is matched on (entity type, string, bool). It is called with
            // config.User and false.
            MethodInfo saveRefundMethodInfo = access.GetType().GetMethod(saveRefundMethod, BindingFlags.Public | BindingFlags.Instance, null, new Type[] {refund.GetType(), typeof(string), typeof(bool)}, null);
            if (saveRefundMethodInfo == null) throw new MissingMethodException(access.GetType().FullName, saveRefundMethod + "(" + refund.GetType().Name + ",string,bool)");
            Invoke(saveRefundMethodInfo, access, refund, config.User, false);
        }

        // "name" tells a saved document from a validation-only build. The party code is echoed
        // from the command, while document numbers and amounts are read back from the entity.
        Dictionary<string, object> result = new Dictionary<string, object> {
            {"ok", true},
            {"name", save ? (isAR ? "arRefund" : "apRefund") : (isAR ? "arRefundValidation" : "apRefundValidation")},
            {"saved", save},
            {"docNo", Convert.ToString(GetProperty(refund, "DocNo"))},
            {"docKey", Convert.ToString(GetProperty(refund, "DocKey"))},
            {masterCodeParam, Required(command, masterCodeParam)},
            {"paymentAmt", Convert.ToString(GetProperty(refund, "PaymentAmt"))},
            {"knockOffAmt", Convert.ToString(GetProperty(refund, "KnockOffAmt"))},
            {"knockOffCount", knockOffSummaries.Count},
            {"knockOffAppliedCount", CountAppliedKnockOffs(knockOffSummaries)},
            {"knockOffs", knockOffSummaries.ToArray()},
            {"detailCount", GetTableRowCount(refund, detailTableProperty)}
        };
        AddNativeFieldWriteResult(result, nativeMaster, refund);
        AddLineItems(result, GetProperty(refund, detailTableProperty) as DataTable);
        return result;
    }

    /// <summary>
    /// Builds a contra that carries both a debtor and a creditor. NetTotal comes from "amount",
    /// defaulting to 1. The journal type and native master fields are set first. The knock-off
    /// guard then runs before any allocation, followed by master EndEdit and an optional save.
    /// </summary>
    private IDictionary<string, object> BuildArapContra(IDictionary<string, object> command, bool save) {
        object access = CreateDataAccess("TelroNex.ARAP.Contra.ContraDataAccess");
        MethodInfo newContra = access.GetType().GetMethod("NewContra", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (newContra == null) throw new MissingMethodException(access.GetType().FullName, "NewContra()");

        object contra = Invoke(newContra, access);
        SetProperty(contra, "DebtorCode", Required(command, "debtorCode"));
        SetProperty(contra, "CreditorCode", Required(command, "creditorCode"));
        SetProperty(contra, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetProperty(contra, "NetTotal", ParseDecimal(Optional(command, "amount", "1")));
        SetPropertyIfCommandValue(contra, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(contra, "Ref", command, "ref");
        SetPropertyIfCommandValue(contra, "Description", command, "description");
        SetPropertyIfCommandValue(contra, "TempAccNo", command, "tempAccNo");
        ApplyJournalType(contra, command, false);
        NativeFieldWriteReport nativeMaster = ApplyNativeMasterFields(contra, command);

        // The guard runs before ApplyKnockOffs, so a positive knock-off amount aborts the build
        // before anything is allocated. Blank or zero requests pass through to the allocation
        // step.
        GuardUnsupportedContraKnockOffs(command);
        // This overload passes a null side, since a contra has no single AR or AP side.
        List<object> knockOffSummaries = ApplyKnockOffs(contra, command);
        InvokeNoArg(contra, "EndEdit");

        if (save) {
            MethodInfo saveContra = access.GetType().GetMethod("SaveContra", BindingFlags.Public | BindingFlags.Instance, null, new Type[] {contra.GetType(), typeof(string), typeof(bool)}, null);
            if (saveContra == null) throw new MissingMethodException(access.GetType().FullName, "SaveContra(ContraEntity,string,bool)");
            Invoke(saveContra, access, contra, config.User, false);
        }

        Dictionary<string, object> result = new Dictionary<string, object> {
            {"ok", true},
            {"name", save ? "arapContra" : "arapContraValidation"},
            {"saved", save},
            {"docNo", Convert.ToString(GetProperty(contra, "DocNo"))},
            {"docKey", Convert.ToString(GetProperty(contra, "DocKey"))},
            {"debtorCode", Required(command, "debtorCode")},
            {"creditorCode", Required(command, "creditorCode")},
            {"journalType", Convert.ToString(GetProperty(contra, "JournalType"))},
            {"netTotal", Convert.ToString(GetProperty(contra, "NetTotal"))},
            {"arKnockOffAmt", Convert.ToString(GetProperty(contra, "ARKnockOffAmt"))},
            {"apKnockOffAmt", Convert.ToString(GetProperty(contra, "APKnockOffAmt"))},
            {"knockOffCount", knockOffSummaries.Count},
            {"knockOffAppliedCount", CountAppliedKnockOffs(knockOffSummaries)},
            {"knockOffs", knockOffSummaries.ToArray()}
        };
        AddNativeFieldWriteResult(result, nativeMaster, contra);
        // The contra's detail table is located by FindDetailTable rather than by a named property.
        AddLineItems(result, FindDetailTable(contra));
        return result;
    }

    /// <summary>
    /// Lists deposits by calling InquireAllMaster with the column list "DocNo,DocDate". It then
    /// returns the command's DataTableAllMaster under an AR- or AP-specific name.
    /// </summary>
    private IDictionary<string, object> ListDepositDocuments(bool isAR) {
        Type commandType = TelroNexAssemblyLoader.RequireType(isAR
            ? "TelroNex.ARAP.ARDeposit.ARDepositCommand"
            : "TelroNex.ARAP.APDeposit.APDepositCommand");
        object command = CreateTelroNexCommand(commandType);
        MethodInfo inquireAllMaster = commandType.GetMethod("InquireAllMaster", BindingFlags.Public | BindingFlags.Instance, null, new Type[] {typeof(string)}, null);
        if (inquireAllMaster == null) throw new MissingMethodException(commandType.FullName, "InquireAllMaster(string)");
        Invoke(inquireAllMaster, command, new object[] {"DocNo,DocDate"});
        DataTable table = GetProperty(command, "DataTableAllMaster") as DataTable;
        return TableResult(isAR ? "arDeposits" : "apDeposits", table);
    }

    /// <summary>
    /// Loads one deposit by the required docNo. When ViewDocument returns null, it throws
    /// InvalidOperationException. The result is marked ok and not saved.
    /// </summary>
    private IDictionary<string, object> GetDepositDocument(IDictionary<string, object> command, bool isAR) {
        Type commandType = TelroNexAssemblyLoader.RequireType(isAR
            ? "TelroNex.ARAP.ARDeposit.ARDepositCommand"
            : "TelroNex.ARAP.APDeposit.APDepositCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        object doc = ViewDocument(commandType, telroNexCommand, Required(command, "docNo"));
        if (doc == null) {
            throw new InvalidOperationException((isAR ? "AR" : "AP") + " deposit was not found.");
        }
        return DepositResult(doc, isAR, true, false);
    }

    /// <summary>
    /// Deposits use the command-object path of AddNew, AddDetail and Save rather than a data-access
    /// save method. One paymentMethod value feeds both the master DepositPaymentMethod default and
    /// the detail row.
    /// </summary>
    private IDictionary<string, object> BuildDeposit(IDictionary<string, object> command, bool save, bool isAR) {
        Type commandType = TelroNexAssemblyLoader.RequireType(isAR
            ? "TelroNex.ARAP.ARDeposit.ARDepositCommand"
            : "TelroNex.ARAP.APDeposit.APDepositCommand");
        object telroNexCommand = CreateTelroNexCommand(commandType);
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");

        object doc = Invoke(addNew, telroNexCommand);
        SetProperty(doc, isAR ? "DebtorCode" : "CreditorCode", Required(command, isAR ? "debtorCode" : "creditorCode"));
        SetProperty(doc, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(doc, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(doc, "Description", command, "description");
        SetPropertyIfCommandValue(doc, "Note", command, "note");
        SetPropertyIfCommandValue(doc, "ProjNo", command, "projNo");
        SetPropertyIfCommandValue(doc, "DeptNo", command, "deptNo");

        string paymentMethod = Optional(command, "paymentMethod", GetFirstPaymentMethod());
        // "depositPaymentMethod" falls back to "paymentMethod", which itself falls back to the
        // first configured method.
        SetProperty(doc, "DepositPaymentMethod", Optional(command, "depositPaymentMethod", paymentMethod));
        // The flag is parsed with a default of false, and it is written only when the entity has
        // that property.
        SetPropertyIfExists(doc, "IsSecurityDeposit", ParseBool(Optional(command, "isSecurityDeposit", "false"), false));
        NativeFieldWriteReport nativeMaster = ApplyNativeMasterFields(doc, command);

        MethodInfo addDetail = doc.GetType().GetMethod("AddDetail", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (addDetail == null) throw new MissingMethodException(doc.GetType().FullName, "AddDetail()");
        object detail = Invoke(addDetail, doc);
        SetProperty(detail, "PaymentMethod", paymentMethod);
        SetPropertyIfCommandValue(detail, "PaymentBy", command, "paymentBy");
        SetPropertyIfCommandValue(detail, "ChequeNo", command, "chequeNo");
        SetPropertyIfCommandValue(detail, "BankCharge", command, "bankCharge");
        // The amount is taken from "amount", then "paymentAmount", then "1". Example:
        // {"paymentAmount":"50"} yields 50.
        SetProperty(detail, "PaymentAmt", ParseDecimal(Optional(command, "amount", Optional(command, "paymentAmount", "1"))));
        ApplyNativeDetailFields(detail, command);

        // The detail's EndEdit and CalculatePaymentDetails run only if the entity defines them,
        // but the master EndEdit is always invoked.
        InvokeNoArgIfExists(detail, "EndEdit");
        InvokeNoArgIfExists(doc, "CalculatePaymentDetails");
        InvokeNoArg(doc, "EndEdit");
        if (save) {
            InvokeNoArg(doc, "Save");
            // After saving, the document is reloaded by its DocNo, so the result reflects the
            // stored record rather than the in-memory copy.
            doc = ViewDocument(commandType, telroNexCommand, GetPropertyText(doc, "DocNo"));
        }

        IDictionary<string, object> result = DepositResult(doc, isAR, true, save);
        AddNativeFieldWriteResult(result, nativeMaster, doc);
        return result;
    }

    /// <summary>
    /// Reads every value as text from the deposit entity, with the party key chosen by isAR. It
    /// then appends line items from DataTableDetail and the entity's table counts.
    /// </summary>
    private IDictionary<string, object> DepositResult(object deposit, bool isAR, bool ok, bool saved) {
        Dictionary<string, object> result = new Dictionary<string, object> {
            {"ok", ok},
            {"name", saved ? (isAR ? "arDeposit" : "apDeposit") : (isAR ? "arDepositValidation" : "apDepositValidation")},
            {"saved", saved},
            {"docNo", GetPropertyText(deposit, "DocNo")},
            {"docKey", GetPropertyText(deposit, "DocKey")},
            {isAR ? "debtorCode" : "creditorCode", GetPropertyText(deposit, isAR ? "DebtorCode" : "CreditorCode")},
            {"docDate", GetPropertyText(deposit, "DocDate")},
            {"description", GetPropertyText(deposit, "Description")},
            {"paymentAmount", GetPropertyText(deposit, "PaymentAmount")},
            {"transferedAmount", GetPropertyText(deposit, "TransferedAmount")},
            {"glTrxId", GetPropertyText(deposit, "GLTrxID")},
            {"detailCount", GetPropertyText(deposit, "DetailCount")},
            {"cancelled", GetPropertyText(deposit, "Cancelled")}
        };
        AddLineItems(result, GetProperty(deposit, "DataTableDetail") as DataTable);
        AddDataTableCounts(result, deposit);
        return result;
    }

    /// <summary>
    /// Throws NotSupportedException as soon as any positive knock-off amount is requested. When
    /// nothing positive is requested, it returns without effect.
    /// </summary>
    private static void GuardUnsupportedContraKnockOffs(IDictionary<string, object> command) {
        if (!HasPositiveKnockOffRequest(command)) {
            return;
        }

        throw new NotSupportedException(
            "AR/AP contra invoice knock-off is not enabled yet. Plain validate-arap-contra/create-arap-contra is supported; allocate AR/AP invoices through payment or credit note commands, and allocate refunds against credit notes until contra allocation is proven with TelroNex SDK.");
    }

    /// <summary>
    /// Builds an AR or AP payment in the same order as a refund. Before the payment method is
    /// written to the detail, it is passed to EnsurePaymentMethodExists. Knock-offs are applied
    /// before UpdatePayment, and the save runs only when save is true. The result also reports the
    /// refund amount.
    /// </summary>
    private IDictionary<string, object> BuildArapPayment(IDictionary<string, object> command, bool save, bool isAR) {
        string accessName = isAR ? "TelroNex.ARAP.ARPayment.ARPaymentDataAccess" : "TelroNex.ARAP.APPayment.APPaymentDataAccess";
        string newPaymentMethod = isAR ? "NewARPayment" : "NewAPPayment";
        string savePaymentMethod = isAR ? "SaveARPayment" : "SaveAPPayment";
        string masterCodeProperty = isAR ? "DebtorCode" : "CreditorCode";
        string masterCodeParam = isAR ? "debtorCode" : "creditorCode";
        string detailTableProperty = isAR ? "ARPaymentDTLTable" : "APPaymentDTLTable";

        object access = CreateDataAccess(accessName);
        MethodInfo newPaymentMethodInfo = access.GetType().GetMethod(newPaymentMethod, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (newPaymentMethodInfo == null) throw new MissingMethodException(access.GetType().FullName, newPaymentMethod + "()");
        object payment = Invoke(newPaymentMethodInfo, access);
        SetProperty(payment, masterCodeProperty, Required(command, masterCodeParam));
        SetProperty(payment, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(payment, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(payment, "Description", command, "description");
        SetPropertyIfCommandValue(payment, "Note", command, "note");
        NativeFieldWriteReport nativeMaster = ApplyNativeMasterFields(payment, command);

        MethodInfo newDetail = payment.GetType().GetMethod("NewDetail", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (newDetail == null) throw new MissingMethodException(payment.GetType().FullName, "NewDetail()");
        object detail = Invoke(newDetail, payment);
        // The chosen method, whether supplied or defaulted, goes through EnsurePaymentMethodExists
        // before it is assigned.
        string paymentMethod = Optional(command, "paymentMethod", GetFirstPaymentMethod());
        EnsurePaymentMethodExists(paymentMethod);
        SetProperty(detail, "PaymentMethod", paymentMethod);
        SetPropertyIfCommandValue(detail, "PaymentBy", command, "paymentBy");
        SetPropertyIfCommandValue(detail, "ChequeNo", command, "chequeNo");
        SetPropertyIfCommandValue(detail, "BankCharge", command, "bankCharge");
        SetProperty(detail, "PaymentAmt", ParseDecimal(Optional(command, "amount", "1")));

        ApplyNativeDetailFields(detail, command);
        InvokeNoArg(detail, "EndEdit");

        // Allocations are applied after the detail row is closed and before UpdatePayment, on the
        // side given by isAR.
        List<object> knockOffSummaries = ApplyKnockOffs(payment, command, isAR);
        InvokeNoArg(payment, "UpdatePayment");

        if (save) {
            MethodInfo savePaymentMethodInfo = access.GetType().GetMethod(savePaymentMethod, BindingFlags.Public | BindingFlags.Instance, null, new Type[] {payment.GetType(), typeof(string), typeof(bool)}, null);
            if (savePaymentMethodInfo == null) throw new MissingMethodException(access.GetType().FullName, savePaymentMethod + "(" + payment.GetType().Name + ",string,bool)");
            Invoke(savePaymentMethodInfo, access, payment, config.User, false);
        }

        Dictionary<string, object> result = new Dictionary<string, object> {
            {"ok", true},
            {"name", save ? (isAR ? "arPayment" : "apPayment") : (isAR ? "arPaymentValidation" : "apPaymentValidation")},
            {"saved", save},
            {"docNo", Convert.ToString(GetProperty(payment, "DocNo"))},
            {"docKey", Convert.ToString(GetProperty(payment, "DocKey"))},
            {masterCodeParam, Required(command, masterCodeParam)},
            {"paymentAmt", Convert.ToString(GetProperty(payment, "PaymentAmt"))},
            {"knockOffAmt", Convert.ToString(GetProperty(payment, "KnockOffAmt"))},
            {"knockOffCount", knockOffSummaries.Count},
            {"knockOffAppliedCount", CountAppliedKnockOffs(knockOffSummaries)},
            {"knockOffs", knockOffSummaries.ToArray()},
            {"refundAmt", Convert.ToString(GetProperty(payment, "RefundAmt"))},
            {"detailCount", GetTableRowCount(payment, detailTableProperty)}
        };
        AddNativeFieldWriteResult(result, nativeMaster, payment);
        AddLineItems(result, GetProperty(payment, detailTableProperty) as DataTable);
        return result;
    }

    /// <summary>
    /// Applies one knock-off taken only from the flat command keys with no side set. The returned
    /// summary is discarded.
    /// </summary>
    private void ApplyKnockOffIfPresent(object target, IDictionary<string, object> command) {
        ApplySingleKnockOff(
            target,
            Optional(command, "knockOffDocType", ""),
            Optional(command, "knockOffDocNo", ""),
            Optional(command, "knockOffAmount", ""),
            Optional(command, "knockOffDocKey", ""),
            null);
    }

    /// <summary>
    /// Overload with no AR or AP side, used by contras.
    /// </summary>
    private List<object> ApplyKnockOffs(object target, IDictionary<string, object> command) {
        return ApplyKnockOffs(target, command, null);
    }

    /// <summary>
    /// When a "knockOffs" key exists, its value must enumerate as objects and each item must be a
    /// dictionary; otherwise FormatException is thrown. A plain string fails the first check. Every
    /// array item adds a summary, and the flat keys are then ignored. Without the array, the flat
    /// knockOff* keys are applied once.
    /// </summary>
    private List<object> ApplyKnockOffs(object target, IDictionary<string, object> command, bool? arapSideIsAR) {
        List<object> summaries = new List<object>();
        object knockOffsValue;
        if (command.TryGetValue("knockOffs", out knockOffsValue)) {
            IEnumerable<object> knockOffs = knockOffsValue as IEnumerable<object>;
            if (knockOffs == null) {
                throw new FormatException("knockOffs must be an array of objects.");
            }
            foreach (object item in knockOffs) {
                IDictionary<string, object> knockOff = item as IDictionary<string, object>;
                if (knockOff == null) {
                    throw new FormatException("Each knockOffs item must be an object.");
                }
                // Each field is read first through LineOptional aliases, and an empty result falls
                // back to KnockOffValue on the exact key or its knockOff-prefixed form. Example:
                // {"knockOffDocNo":"INV-1"} misses the docNo aliases and is found through the
                // alternate key.
                string knockOffDocType = LineOptional(knockOff, "", new string[] {"docType", "DocType"});
                string knockOffDocNo = LineOptional(knockOff, "", new string[] {"docNo", "DocNo"});
                string knockOffDocKey = LineOptional(knockOff, "", new string[] {"docKey", "DocKey"});
                string knockOffAmount = LineOptional(knockOff, "", new string[] {"amount", "knockOffAmount", "KnockOffAmount"});
                summaries.Add(ApplySingleKnockOff(
                    target,
                    string.IsNullOrEmpty(knockOffDocType) ? KnockOffValue(knockOff, "docType", "knockOffDocType") : knockOffDocType,
                    string.IsNullOrEmpty(knockOffDocNo) ? KnockOffValue(knockOff, "docNo", "knockOffDocNo") : knockOffDocNo,
                    string.IsNullOrEmpty(knockOffAmount) ? KnockOffValue(knockOff, "amount", "knockOffAmount") : knockOffAmount,
                    string.IsNullOrEmpty(knockOffDocKey) ? KnockOffValue(knockOff, "docKey", "knockOffDocKey") : knockOffDocKey,
                    arapSideIsAR));
            }
            // The array path returns here, so flat knockOff* keys in the same command are never
            // read.
            return summaries;
        }

        string singleDocType = Optional(command, "knockOffDocType", "");
        string singleDocNo = Optional(command, "knockOffDocNo", "");
        string singleAmount = Optional(command, "knockOffAmount", "");
        object single = ApplySingleKnockOff(target, singleDocType, singleDocNo, singleAmount, Optional(command, "knockOffDocKey", ""), arapSideIsAR);
        // A flat-key summary is kept only when its "requested" flag is true, so a command with no
        // knock-off keys yields an empty list.
        if ((bool)((IDictionary<string, object>)single)["requested"]) {
            summaries.Add(single);
        }
        return summaries;
    }

    /// <summary>
    /// Counts summaries whose "applied" entry is a boolean true. Non-dictionaries, missing keys and
    /// non-boolean values are not counted.
    /// </summary>
    private static int CountAppliedKnockOffs(List<object> summaries) {
        int count = 0;
        foreach (object item in summaries) {
            IDictionary<string, object> summary = item as IDictionary<string, object>;
            if (summary != null && summary.ContainsKey("applied") && summary["applied"] is bool && (bool)summary["applied"]) {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Reports whether any positive knock-off amount is requested. A "knockOffs" value that does
    /// not enumerate as objects counts as a request whenever its text is non-blank. An array item
    /// counts when its amount is positive. Otherwise the flat "knockOffAmount" is checked, even
    /// when an array was present. Example: [{"amount":"0"}] together with knockOffAmount "5"
    /// returns true.
    /// </summary>
    private static bool HasPositiveKnockOffRequest(IDictionary<string, object> command) {
        object knockOffsValue;
        if (command.TryGetValue("knockOffs", out knockOffsValue)) {
            IEnumerable<object> knockOffs = knockOffsValue as IEnumerable<object>;
            if (knockOffs == null) {
                return !string.IsNullOrWhiteSpace(Convert.ToString(knockOffsValue, CultureInfo.InvariantCulture));
            }
            foreach (object item in knockOffs) {
                IDictionary<string, object> knockOff = item as IDictionary<string, object>;
                // The value found by KnockOffValue is passed as LineOptional's default, so either
                // key form can supply the amount.
                if (knockOff != null && IsPositiveKnockOffAmount(LineOptional(knockOff, KnockOffValue(knockOff, "amount", "knockOffAmount"), new string[] {"amount", "knockOffAmount", "KnockOffAmount"}))) {
                    return true;
                }
            }
        }
        return IsPositiveKnockOffAmount(Optional(command, "knockOffAmount", ""));
    }

    /// <summary>
    /// Parses with NumberStyles.Number in the invariant culture. "1,000.50" gives true, while "0",
    /// "-3", "abc" and blank text all give false.
    /// </summary>
    private static bool IsPositiveKnockOffAmount(string amountText) {
        if (string.IsNullOrWhiteSpace(amountText)) {
            return false;
        }
        decimal amount;
        return decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) && amount > 0m;
    }

    /// <summary>
    /// Tries the exact key first and then the alternate key, returning "" when neither exists. A
    /// key that is present but holds null converts to "", and the alternate key is not consulted.
    /// </summary>
    private static string KnockOffValue(IDictionary<string, object> values, string key, string alternateKey) {
        object value;
        if (values.TryGetValue(key, out value)) {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        if (values.TryGetValue(alternateKey, out value)) {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        return "";
    }
}
