/*
 * Exposes the validate, create and update entry points for AR/AP documents: invoices, credit and
 * debit notes, refunds, payments, deposits and contras. Validate and create calls go to Build
 * helpers, and the update paths drive the document library entirely through reflection. Each
 * update follows the same order: create a data-access object by type name, load the document,
 * write header fields, native master fields and optional detail, payment or knock-off patches,
 * call the document's update method and EndEdit, then save with the configured user. After that it
 * builds a result dictionary that says which kinds of field were touched. A separate
 * reference-based path finds a mutation overload by document key, document number or supplier
 * reference plus creditor, and invokes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Picks one way to identify the document, in this order: docKey, then docNo, then a supplier
    /// document number with creditorCode. For each way it first tries the overload that also takes
    /// config.User and then the overload without it. When neither exists, the ?? chain ends in
    /// ThrowMissingArapMutation. Returns the label of the overload that ran.
    /// </summary>
    private string InvokeArapMutationByReference(object access, string methodName, IDictionary<string, object> command)
    {
        string docKey = Optional(command, "docKey", "");
        long parsedDocKey;
        // A docKey that is blank or does not parse as a long integer is ignored and the docNo
        // route is tried. For example, "1042" becomes 1042L and methodName(long, string) is tried
        // with (1042, config.User).
        if (!string.IsNullOrWhiteSpace(docKey) && long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDocKey))
        {
            return InvokeArapMutationOverload(access, methodName, new object[] { parsedDocKey, config.User }, new[] { typeof(long), typeof(string) })
                ?? InvokeArapMutationOverload(access, methodName, new object[] { parsedDocKey }, new[] { typeof(long) })
                ?? ThrowMissingArapMutation(access, methodName);
        }

        string docNo = Optional(command, "docNo", "");
        if (!string.IsNullOrWhiteSpace(docNo))
        {
            return InvokeArapMutationOverload(access, methodName, new object[] { docNo, config.User }, new[] { typeof(string), typeof(string) })
                ?? InvokeArapMutationOverload(access, methodName, new object[] { docNo }, new[] { typeof(string) })
                ?? ThrowMissingArapMutation(access, methodName);
        }

        // The nested calls pass supplierCNNo and then supplierDNNo as defaults, so
        // supplierInvoiceNo is read first. The supplier route only counts when creditorCode is
        // also non-blank.
        string supplierDocNo = Optional(command, "supplierInvoiceNo", Optional(command, "supplierCNNo", Optional(command, "supplierDNNo", "")));
        string creditorCode = Optional(command, "creditorCode", "");
        if (!string.IsNullOrWhiteSpace(supplierDocNo) && !string.IsNullOrWhiteSpace(creditorCode))
        {
            return InvokeArapMutationOverload(access, methodName, new object[] { supplierDocNo, creditorCode, config.User }, new[] { typeof(string), typeof(string), typeof(string) })
                ?? InvokeArapMutationOverload(access, methodName, new object[] { supplierDocNo, creditorCode }, new[] { typeof(string), typeof(string) })
                ?? ThrowMissingArapMutation(access, methodName);
        }

        throw new InvalidOperationException(methodName + " requires docKey or docNo. AP supplier document lookup may use supplierInvoiceNo/supplierCNNo/supplierDNNo plus creditorCode.");
    }

    /// <summary>
    /// Looks for a public instance method whose parameter types match exactly. It returns null when
    /// there is no such method, which lets the caller's ?? chain move to the next candidate. The
    /// invoked method's own return value is thrown away.
    /// </summary>
    private string InvokeArapMutationOverload(object access, string methodName, object[] args, Type[] parameterTypes)
    {
        MethodInfo method = access.GetType().GetMethod(
            methodName,
            BindingFlags.Instance | BindingFlags.Public,
            null,
            parameterTypes,
            null);
        if (method == null)
        {
            return null;
        }

        Invoke(method, access, args);
        // Builds the label from CLR type names. For example, methodName "Post" with (long, string)
        // gives "Post(Int64,String)".
        return methodName + "(" + string.Join(",", Array.ConvertAll(parameterTypes, t => t.Name)) + ")";
    }

    /// <summary>
    /// Declared to return string only so it can end a ?? chain of string results; it always throws.
    /// </summary>
    private static string ThrowMissingArapMutation(object access, string methodName)
    {
        throw new MissingMethodException(access.GetType().FullName, methodName);
    }

    /// <summary>
    /// In every validate/create wrapper below, the second argument is false for Validate and true
    /// for Create. Where a third boolean appears, it is true for the AR variant and false for the
    /// AP one.
    /// </summary>
    public IDictionary<string, object> ValidateAPInvoice(IDictionary<string, object> command) { return BuildAPInvoice(command, false); }
    public IDictionary<string, object> ValidateARInvoice(IDictionary<string, object> command) { return BuildARInvoice(command, false); }
    public IDictionary<string, object> ValidateARCreditNote(IDictionary<string, object> command) { return BuildArapNote(command, false, ArapNoteKind.ARCreditNote); }
    public IDictionary<string, object> ValidateARDebitNote(IDictionary<string, object> command) { return BuildArapNote(command, false, ArapNoteKind.ARDebitNote); }
    public IDictionary<string, object> ValidateAPCreditNote(IDictionary<string, object> command) { return BuildArapNote(command, false, ArapNoteKind.APCreditNote); }
    public IDictionary<string, object> ValidateAPDebitNote(IDictionary<string, object> command) { return BuildArapNote(command, false, ArapNoteKind.APDebitNote); }
    public IDictionary<string, object> ValidateARRefund(IDictionary<string, object> command) { return BuildArapRefund(command, false, true); }
    public IDictionary<string, object> ValidateAPRefund(IDictionary<string, object> command) { return BuildArapRefund(command, false, false); }
    public IDictionary<string, object> ValidateARAPContra(IDictionary<string, object> command) { return BuildArapContra(command, false); }
    public IDictionary<string, object> ValidateARPayment(IDictionary<string, object> command) { return BuildArapPayment(command, false, true); }
    public IDictionary<string, object> ValidateAPPayment(IDictionary<string, object> command) { return BuildArapPayment(command, false, false); }
    public IDictionary<string, object> ValidateARDeposit(IDictionary<string, object> command) { return BuildDeposit(command, false, true); }
    public IDictionary<string, object> ValidateAPDeposit(IDictionary<string, object> command) { return BuildDeposit(command, false, false); }
    public IDictionary<string, object> CreateARInvoice(IDictionary<string, object> command) { return BuildARInvoice(command, true); }
    public IDictionary<string, object> CreateAPInvoice(IDictionary<string, object> command) { return BuildAPInvoice(command, true); }
    public IDictionary<string, object> CreateARCreditNote(IDictionary<string, object> command) { return BuildArapNote(command, true, ArapNoteKind.ARCreditNote); }
    public IDictionary<string, object> CreateARDebitNote(IDictionary<string, object> command) { return BuildArapNote(command, true, ArapNoteKind.ARDebitNote); }
    public IDictionary<string, object> CreateAPCreditNote(IDictionary<string, object> command) { return BuildArapNote(command, true, ArapNoteKind.APCreditNote); }
    public IDictionary<string, object> CreateAPDebitNote(IDictionary<string, object> command) { return BuildArapNote(command, true, ArapNoteKind.APDebitNote); }
    public IDictionary<string, object> CreateARRefund(IDictionary<string, object> command) { return BuildArapRefund(command, true, true); }
    public IDictionary<string, object> CreateAPRefund(IDictionary<string, object> command) { return BuildArapRefund(command, true, false); }
    public IDictionary<string, object> CreateARAPContra(IDictionary<string, object> command) { return BuildArapContra(command, true); }
    public IDictionary<string, object> CreateARPayment(IDictionary<string, object> command) { return BuildArapPayment(command, true, true); }
    public IDictionary<string, object> CreateAPPayment(IDictionary<string, object> command) { return BuildArapPayment(command, true, false); }
    public IDictionary<string, object> CreateARDeposit(IDictionary<string, object> command) { return BuildDeposit(command, true, true); }
    public IDictionary<string, object> CreateAPDeposit(IDictionary<string, object> command) { return BuildDeposit(command, true, false); }

    public IDictionary<string, object> UpdateARInvoice(IDictionary<string, object> command)
    {
        return UpdateArapInvoice(command, true);
    }

    public IDictionary<string, object> UpdateAPInvoice(IDictionary<string, object> command)
    {
        return UpdateArapInvoice(command, false);
    }

    public IDictionary<string, object> UpdateARCreditNote(IDictionary<string, object> command)
    {
        return UpdateArapNote(command, ArapNoteKind.ARCreditNote);
    }

    public IDictionary<string, object> UpdateARDebitNote(IDictionary<string, object> command)
    {
        return UpdateArapNote(command, ArapNoteKind.ARDebitNote);
    }

    public IDictionary<string, object> UpdateAPCreditNote(IDictionary<string, object> command)
    {
        return UpdateArapNote(command, ArapNoteKind.APCreditNote);
    }

    public IDictionary<string, object> UpdateAPDebitNote(IDictionary<string, object> command)
    {
        return UpdateArapNote(command, ArapNoteKind.APDebitNote);
    }

    /// <summary>
    /// UpdateArapPaymentLike takes (isAR, isRefund), which is a different flag order from the Build
    /// helpers above, so AP refund passes (false, true).
    /// </summary>
    public IDictionary<string, object> UpdateARRefund(IDictionary<string, object> command)
    {
        return UpdateArapPaymentLike(command, true, true);
    }

    public IDictionary<string, object> UpdateAPRefund(IDictionary<string, object> command)
    {
        return UpdateArapPaymentLike(command, false, true);
    }

    public IDictionary<string, object> UpdateARPayment(IDictionary<string, object> command)
    {
        return UpdateArapPaymentLike(command, true, false);
    }

    public IDictionary<string, object> UpdateAPPayment(IDictionary<string, object> command)
    {
        return UpdateArapPaymentLike(command, false, false);
    }

    /// <summary>
    /// The contra update has no line patch. It only writes headers, the creditor, the temporary
    /// account, the amount and the knock-off edits, and the knock-off patch gets null instead of an
    /// AR/AP flag.
    /// </summary>
    public IDictionary<string, object> UpdateARAPContra(IDictionary<string, object> command)
    {
        object access = CreateDataAccess("TelroNex.ARAP.Contra.ContraDataAccess");
        object document = LoadArapEntity(access, "GetContra", command, "AR/AP contra");
        ApplyArapHeaderFields(document, command, "DebtorCode", "debtorCode");
        SetPropertyIfCommandValueIfExists(document, "CreditorCode", command, "creditorCode");
        SetPropertyIfCommandValueIfExists(document, "TempAccNo", command, "tempAccNo");
        // The amount is written to NetTotal only when the command has the key, so leaving it out
        // keeps the stored total.
        if (Has(command, "amount")) SetPropertyIfExists(document, "NetTotal", ParseDecimal(Optional(command, "amount", "0")));
        ApplyJournalType(document, command, false);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(document, command);
        IDictionary<string, object> knockOffEdit = ApplyArapKnockOffPatch(document, command, null);
        // All edits, knock-off ones included, are applied before EndEdit, and EndEdit runs before
        // the save.
        InvokeNoArgIfExists(document, "EndEdit");
        SaveArapEntity(access, "SaveContra", document);
        IDictionary<string, object> result = ArapHeaderUpdateResult("arapContraUpdate", document, "TelroNex.ARAP.Contra.ContraDataAccess.GetContra + SaveContra");
        AddNativeFieldWriteResult(result, nativeReport, document);
        result["knockOffEdit"] = knockOffEdit;
        // The label depends on the patch's "requested" flag, and a missing or non-bool value
        // counts as not requested.
        result["updatedFields"] = (knockOffEdit["requested"] is bool && (bool)knockOffEdit["requested"]) ? "header/simple+knockoff" : "header/simple";
        return result;
    }

    /// <summary>
    /// Updates an AR or AP invoice. isAR selects the data-access type, the get and save method
    /// names, the party field (debtor or creditor) and the journal-type flag, which is !isAR.
    /// </summary>
    private IDictionary<string, object> UpdateArapInvoice(IDictionary<string, object> command, bool isAR)
    {
        object access = CreateDataAccess(isAR
            ? "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess"
            : "TelroNex.ARAP.APInvoice.APInvoiceDataAccess");
        object document = LoadArapEntity(access, isAR ? "GetARInvoice" : "GetAPInvoice", command, isAR ? "AR invoice" : "AP invoice");
        ApplyArapHeaderFields(document, command, isAR ? "DebtorCode" : "CreditorCode", isAR ? "debtorCode" : "creditorCode");
        SetPropertyIfCommandValueIfExists(document, "DocNo", command, "newDocNo");
        SetPropertyIfCommandValueIfExists(document, "RefNo2", command, "refNo2");
        // The RefNo2 aliases are written one after another, so if the helper writes each alias it
        // finds, the later alias in this list wins.
        SetPropertyIfCommandValueIfExists(document, "RefNo2", command, "ref2");
        SetPropertyIfCommandValueIfExists(document, "RefNo2", command, "reference2");
        SetPropertyIfCommandValueIfExists(document, "RefNo2", command, "refNoTwo");
        SetPropertyIfCommandValueIfExists(document, "TaxDocNo", command, "taxDocNo");
        SetPropertyIfCommandValueIfExists(document, "SupplierInvoiceNo", command, "supplierInvoiceNo");
        SetPropertyIfCommandValueIfExists(document, "SupplierInvoiceNo", command, "supplierInvNo");
        SetPropertyIfCommandValueIfExists(document, "SupplierInvoiceNo", command, "supplierInvoice");
        // A plain invoiceNo key is also written to SupplierInvoiceNo, and it comes last among
        // these aliases.
        SetPropertyIfCommandValueIfExists(document, "SupplierInvoiceNo", command, "invoiceNo");
        ApplyJournalType(document, command, !isAR);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(document, command);
        // The fallback account number becomes the default account code for any new or edited
        // detail lines.
        PostingAccountFallback accountFallback = ResolveArapUpdatePostingAccountFallback(command, isAR);
        IDictionary<string, object> detailEdit = ApplyArapDetailPatch(document, command, accountFallback.AccNo, false);
        // UpdateInvoice runs after the line patch so the document can recompute from its new lines
        // before EndEdit and the save.
        InvokeNoArgIfExists(document, "UpdateInvoice");
        InvokeNoArgIfExists(document, "EndEdit");
        SaveArapEntity(access, isAR ? "SaveARInvoice" : "SaveAPInvoice", document);
        IDictionary<string, object> result = ArapHeaderUpdateResult(isAR ? "arInvoiceUpdate" : "apInvoiceUpdate", document, (isAR ? "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess.GetARInvoice" : "TelroNex.ARAP.APInvoice.APInvoiceDataAccess.GetAPInvoice") + " + Save");
        AddNativeFieldWriteResult(result, nativeReport, document);
        result["detailEdit"] = detailEdit;
        result["updatedFields"] = (detailEdit["requested"] is bool && (bool)detailEdit["requested"]) ? "header/simple+lines" : "header/simple";
        return result;
    }

    /// <summary>
    /// Every name and flag for the note comes from ArapNoteSpec for the given kind. That covers the
    /// data-access type, the party, the external-document and source-invoice fields, the update and
    /// save methods, the AP flag and whether lines need classification.
    /// </summary>
    private IDictionary<string, object> UpdateArapNote(IDictionary<string, object> command, ArapNoteKind kind)
    {
        ArapNoteSpec spec = ArapNoteSpec.For(kind);
        object access = CreateDataAccess(spec.DataAccessType);
        // The get method name is derived from the create method name. For example,
        // "NewARCreditNote" becomes "GetARCreditNote". A name that does not start with "New" gives
        // an empty name.
        string getMethodName = spec.NewMethod.StartsWith("New", StringComparison.Ordinal) ? "Get" + spec.NewMethod.Substring(3) : "";
        object document = LoadArapEntity(access, getMethodName, command, spec.ResultName);
        ApplyArapHeaderFields(document, command, spec.PartyProperty, spec.PartyCommandName);
        SetPropertyIfCommandValueIfExists(document, "Reason", command, "reason");
        SetPropertyIfCommandValueIfExists(document, spec.ExternalDocProperty, command, spec.ExternalDocCommandName);
        SetPropertyIfCommandValueIfExists(document, spec.SourceInvoiceProperty, command, spec.SourceInvoiceCommandName);
        ApplyJournalType(document, command, spec.IsAP);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(document, command);
        PostingAccountFallback accountFallback = ResolveArapUpdateNotePostingAccountFallback(command, spec);
        IDictionary<string, object> detailEdit = ApplyArapDetailPatch(document, command, accountFallback.AccNo, spec.RequiresClassification);
        // The knock-off patch gets true for AR notes and false for AP notes.
        IDictionary<string, object> knockOffEdit = ApplyArapKnockOffPatch(document, command, !spec.IsAP);
        InvokeNoArgIfExists(document, spec.UpdateMethod);
        InvokeNoArgIfExists(document, "EndEdit");
        SaveArapEntity(access, spec.SaveMethod, document);
        IDictionary<string, object> result = ArapHeaderUpdateResult(spec.ResultName + "Update", document, spec.DataAccessType + "." + getMethodName + " + " + spec.SaveMethod);
        AddNativeFieldWriteResult(result, nativeReport, document);
        result["detailEdit"] = detailEdit;
        result["knockOffEdit"] = knockOffEdit;
        result["updatedFields"] = ((detailEdit["requested"] is bool && (bool)detailEdit["requested"]) ||
                                   (knockOffEdit["requested"] is bool && (bool)knockOffEdit["requested"]))
            ? "header/simple+lines/knockoff"
            : "header/simple";
        return result;
    }

    /// <summary>
    /// Handles four document types, AR/AP crossed with payment/refund. Unlike the invoice and note
    /// paths, it sets no journal type and applies a payment-detail patch instead of line details.
    /// </summary>
    private IDictionary<string, object> UpdateArapPaymentLike(IDictionary<string, object> command, bool isAR, bool isRefund)
    {
        object access = CreateDataAccess(isRefund
            ? (isAR ? "TelroNex.ARAP.ARRefund.ARRefundDataAccess" : "TelroNex.ARAP.APRefund.APRefundDataAccess")
            : (isAR ? "TelroNex.ARAP.ARPayment.ARPaymentDataAccess" : "TelroNex.ARAP.APPayment.APPaymentDataAccess"));
        string getMethodName = isRefund
            ? (isAR ? "GetARRefund" : "GetAPRefund")
            : (isAR ? "GetARPayment" : "GetAPPayment");
        string saveMethodName = isRefund
            ? (isAR ? "SaveARRefund" : "SaveAPRefund")
            : (isAR ? "SaveARPayment" : "SaveAPPayment");
        object document = LoadArapEntity(access, getMethodName, command, (isAR ? "AR " : "AP ") + (isRefund ? "refund" : "payment"));
        ApplyArapHeaderFields(document, command, isAR ? "DebtorCode" : "CreditorCode", isAR ? "debtorCode" : "creditorCode");
        SetPropertyIfCommandValueIfExists(document, "Note", command, "note");
        SetPropertyIfCommandValueIfExists(document, "ReferenceInvoiceNo", command, "referenceInvoiceNo");
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(document, command);
        IDictionary<string, object> paymentDetailEdit = ApplyArapPaymentDetailPatch(document, command);
        IDictionary<string, object> knockOffEdit = ApplyArapKnockOffPatch(document, command, isAR);
        InvokeNoArgIfExists(document, isRefund ? "UpdateRefund" : "UpdatePayment");
        InvokeNoArgIfExists(document, "EndEdit");
        SaveArapEntity(access, saveMethodName, document);
        // The source string uses the runtime type name of the data-access object, for example
        // "...ARPaymentDataAccess.GetARPayment + SaveARPayment".
        IDictionary<string, object> result = ArapHeaderUpdateResult((isAR ? "ar" : "ap") + (isRefund ? "Refund" : "Payment") + "Update", document, access.GetType().FullName + "." + getMethodName + " + " + saveMethodName);
        AddNativeFieldWriteResult(result, nativeReport, document);
        result["paymentDetailEdit"] = paymentDetailEdit;
        result["knockOffEdit"] = knockOffEdit;
        result["updatedFields"] = ((paymentDetailEdit["requested"] is bool && (bool)paymentDetailEdit["requested"]) ||
                                   (knockOffEdit["requested"] is bool && (bool)knockOffEdit["requested"]))
            ? "header/simple+payment/knockoff"
            : "header/simple";
        return result;
    }

    /// <summary>
    /// Loads the document to edit, in this order: supplier invoice number with creditor, then
    /// docNo, then docKey. docKey is required only when the earlier ways do not apply or, for the
    /// supplier route, return null.
    /// </summary>
    private object LoadArapEntity(object access, string getMethodName, IDictionary<string, object> command, string documentName)
    {
        object supplierInvoiceOwner = LoadArapEntityBySupplierInvoice(access, getMethodName, command);
        if (supplierInvoiceOwner != null)
        {
            return supplierInvoiceOwner;
        }

        string docNo = Optional(command, "docNo", "");
        if (!string.IsNullOrWhiteSpace(docNo))
        {
            MethodInfo docNoMethod = access.GetType().GetMethod(
                getMethodName,
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(string) },
                null);
            if (docNoMethod == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
            object loaded = Invoke(docNoMethod, access, new object[] { docNo });
            // A null from the get method is reported as not found or not editable, so callers
            // never receive a null document.
            if (loaded == null) throw new InvalidOperationException(documentName + " was not found or cannot be edited: " + docNo);
            return loaded;
        }

        string docKey = Required(command, "docKey");
        MethodInfo method = access.GetType().GetMethod(
            getMethodName,
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(long) },
            null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(long)");
        // long.Parse throws on a non-numeric docKey or one outside the long range. Unlike the
        // mutation path, it does not fall back.
        object result = Invoke(method, access, new object[] { long.Parse(docKey, CultureInfo.InvariantCulture) });
        if (result == null) throw new InvalidOperationException(documentName + " was not found or cannot be edited: " + docKey);
        return result;
    }

    /// <summary>
    /// Returns null to let LoadArapEntity move on when supplierInvoiceNo or creditorCode is blank.
    /// It also returns null when the get method has no (string, string) overload, unless that
    /// method is GetAPInvoice, where the overload is required. Only supplierInvoiceNo is read here,
    /// not the credit-note or debit-note aliases.
    /// </summary>
    private object LoadArapEntityBySupplierInvoice(object access, string getMethodName, IDictionary<string, object> command)
    {
        string supplierInvoiceNo = Optional(command, "supplierInvoiceNo", "");
        string creditorCode = Optional(command, "creditorCode", "");
        if (string.IsNullOrWhiteSpace(supplierInvoiceNo) || string.IsNullOrWhiteSpace(creditorCode))
        {
            return null;
        }

        MethodInfo method = access.GetType().GetMethod(
            getMethodName,
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { typeof(string), typeof(string) },
            null);
        if (method == null)
        {
            if (string.Equals(getMethodName, "GetAPInvoice", StringComparison.Ordinal))
            {
                throw new MissingMethodException(access.GetType().FullName, "GetAPInvoice(supplierInvoiceNo, creditorCode)");
            }
            return null;
        }

        // The invoke result may itself be null, and the caller then falls through to the docNo or
        // docKey lookup.
        return Invoke(method, access, new object[] { supplierInvoiceNo, creditorCode });
    }

    /// <summary>
    /// The save overload must take the entity's exact runtime type, then a string and a bool. It is
    /// called with config.User and false.
    /// </summary>
    private void SaveArapEntity(object access, string saveMethodName, object entity)
    {
        MethodInfo method = access.GetType().GetMethod(
            saveMethodName,
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new[] { entity.GetType(), typeof(string), typeof(bool) },
            null);
        if (method == null) throw new MissingMethodException(access.GetType().FullName, saveMethodName + "(" + entity.GetType().Name + ",string,bool)");
        Invoke(method, access, new object[] { entity, config.User, false });
    }

    private void ApplyArapHeaderFields(object entity, IDictionary<string, object> command, string partyProperty, string partyCommand)
    {
        SetPropertyIfCommandValueIfExists(entity, partyProperty, command, partyCommand);
        SetPropertyIfCommandValueIfExists(entity, "DocDate", command, "docDate");
        SetPropertyIfCommandValueIfExists(entity, "TaxEntityID", command, "taxEntityID");
        // Both spellings of the tax entity key are written to the same property.
        SetPropertyIfCommandValueIfExists(entity, "TaxEntityID", command, "taxEntityId");
        SetPropertyIfCommandValueIfExists(entity, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(entity, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(entity, "RefNo", command, "refNo");
        SetPropertyIfCommandValueIfExists(entity, "RefNo2", command, "refNo2");
        SetPropertyIfCommandValueIfExists(entity, "RefNo2", command, "ref2");
        SetPropertyIfCommandValueIfExists(entity, "RefNo2", command, "reference2");
        SetPropertyIfCommandValueIfExists(entity, "RefNo2", command, "refNoTwo");
        SetPropertyIfCommandValueIfExists(entity, "Remark1", command, "remark1");
        SetPropertyIfCommandValueIfExists(entity, "Remark2", command, "remark2");
        SetPropertyIfCommandValueIfExists(entity, "Remark3", command, "remark3");
        SetPropertyIfCommandValueIfExists(entity, "Remark4", command, "remark4");
    }

    /// <summary>
    /// Applies command lines to the document's details and returns a result with the mode, whether
    /// a patch was requested and how many lines were processed.
    /// </summary>
    private IDictionary<string, object> ApplyArapDetailPatch(object document, IDictionary<string, object> command, string defaultAccountCode, bool requiresClassification)
    {
        List<IDictionary<string, object>> lines = ArapLineObjects(command);
        // An explicit detailMode wins. Otherwise the default is "none" with no lines, "update"
        // when every line names a target and "replace" when any line does not. The value is
        // trimmed and lowercased, so " Replace" works.
        string mode = Optional(command, "detailMode", lines == null ? "none" : DefaultArapDetailMode(lines)).Trim().ToLowerInvariant();
        // An empty or missing line list returns before the mode is checked, so an unknown mode
        // only throws when lines are present.
        if (mode == "none" || lines == null || lines.Count == 0)
        {
            return DetailPatchResult(mode, false, 0);
        }

        int changed = 0;
        if (mode == "replace")
        {
            // Replace clears all existing details first, so any detail not in the command is lost.
            InvokeNoArg(document, "ClearDetails");
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = AddArapGenericDetail(document);
                ApplyArapDetailValues(detail, line, defaultAccountCode, requiresClassification);
                changed++;
            }
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = AddArapGenericDetail(document);
                ApplyArapDetailValues(detail, line, defaultAccountCode, requiresClassification);
                changed++;
            }
        }
        else if (mode == "update" || mode == "edit")
        {
            foreach (IDictionary<string, object> line in lines)
            {
                object detail = EditGenericDetail(document, line, "AR/AP detail");
                ApplyArapDetailValues(detail, line, defaultAccountCode, requiresClassification);
                changed++;
            }
        }
        else if (mode == "delete" || mode == "remove")
        {
            // Deletions go through InDeleteOrder instead of the given order so that removing one
            // line does not shift the targets of later ones.
            foreach (IDictionary<string, object> line in InDeleteOrder(lines))
            {
                DeleteGenericDetail(document, line, "AR/AP detail");
                changed++;
            }
        }
        else
        {
            throw new InvalidOperationException("Unsupported AR/AP detailMode: " + mode);
        }

        return DetailPatchResult(mode, true, changed);
    }

    /// <summary>
    /// For example, lines [{lineNo:1},{lineNo:2}] give "update". If one line has no target key, the
    /// result is "replace", which clears and rebuilds every detail.
    /// </summary>
    private static string DefaultArapDetailMode(List<IDictionary<string, object>> lines)
    {
        return AllArapLinesHaveDetailTargets(lines) ? "update" : "replace";
    }

    /// <summary>
    /// A line counts as targeted if it has any of the listed key, line-number or index names. An
    /// empty list gives false, so the default mode there would be "replace".
    /// </summary>
    private static bool AllArapLinesHaveDetailTargets(List<IDictionary<string, object>> lines)
    {
        if (lines == null || lines.Count == 0)
        {
            return false;
        }

        foreach (IDictionary<string, object> line in lines)
        {
            if (!HasLine(line, "dtlKey", "DtlKey", "detailKey", "lineNo", "line", "rowNo", "index"))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Prefers a parameterless public NewDetail and falls back to AddDetail. It throws when the
    /// document type has neither.
    /// </summary>
    private object AddArapGenericDetail(object document)
    {
        MethodInfo method = document.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null)
            ?? document.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (method == null) throw new MissingMethodException(document.GetType().FullName, "NewDetail() or AddDetail()");
        return Invoke(method, document);
    }
}
