/*
 * Routes AR/AP document commands, passed as string-keyed dictionaries, to data-access objects
 * reached only through reflection. The Validate and Create entry points share the Build helpers
 * and differ only by a boolean flag. The Update entry points load an existing entity, patch header
 * fields, lines, payment details and knock-offs, run the entity's recalculation method, call
 * EndEdit and save with the configured user. Entities are found by supplier invoice number plus
 * creditor code, by docNo, or by docKey, and loading and reference-based mutations try these in
 * different orders. Each update returns a result dictionary naming the methods used and which
 * parts were edited.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient {
  /// <summary>
  /// Runs a named mutation method on the data-access object, choosing its overload from whichever
  /// document reference the command carries. The order is docKey, then docNo, then supplier
  /// document number plus creditorCode. The returned string names the overload that actually ran.
  /// </summary>
  private string InvokeArapMutationByReference(object access, string methodName, IDictionary<string, object> command) {
    var docKey = Optional(command, "docKey", "");
    long key;
    // docKey must parse as an invariant-culture integer. A non-numeric docKey is not an error
    // here: it drops through to the docNo branch.
    if (!string.IsNullOrWhiteSpace(docKey) && long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out key)) {
      // The overload that takes the configured user is preferred, and the one without it is the
      // fallback. Each attempt returns null when no such overload exists, so the chain reaches the
      // throw only when neither is present.
      return InvokeArapMutationOverload(access, methodName, new object[] { key, config.User }, new Type[] { typeof(long), typeof(string) })
        ?? InvokeArapMutationOverload(access, methodName, new object[] { key }, new Type[] { typeof(long) })
        ?? ThrowMissingArapMutation(access, methodName);
    }
    var docNo = Optional(command, "docNo", "");
    if (!string.IsNullOrWhiteSpace(docNo)) {
      return InvokeArapMutationOverload(access, methodName, new object[] { docNo, config.User }, new Type[] { typeof(string), typeof(string) })
        ?? InvokeArapMutationOverload(access, methodName, new object[] { docNo }, new Type[] { typeof(string) })
        ?? ThrowMissingArapMutation(access, methodName);
    }
    // The supplier document number may arrive under any of three keys, checked in order:
    // supplierInvoiceNo, then supplierCNNo, then supplierDNNo. The first one found wins; with
    // none, the value is empty and this branch is skipped.
    var supplierInvoiceNo = Optional(command, "supplierInvoiceNo", Optional(command, "supplierCNNo", Optional(command, "supplierDNNo", "")));
    var creditorCode = Optional(command, "creditorCode", "");
    if (!string.IsNullOrWhiteSpace(supplierInvoiceNo) && !string.IsNullOrWhiteSpace(creditorCode)) {
      return InvokeArapMutationOverload(access, methodName, new object[] { supplierInvoiceNo, creditorCode, config.User }, new Type[] { typeof(string), typeof(string), typeof(string) })
        ?? InvokeArapMutationOverload(access, methodName, new object[] { supplierInvoiceNo, creditorCode }, new Type[] { typeof(string), typeof(string) })
        ?? ThrowMissingArapMutation(access, methodName);
    }
    // Reached when no usable reference is present, for example when only creditorCode is given, or
    // docKey is non-numeric and docNo is blank.
    throw new InvalidOperationException(methodName + " requires docKey or docNo. AP supplier document lookup may use supplierInvoiceNo/supplierCNNo/supplierDNNo plus creditorCode.");
  }

  /// <summary>
  /// Looks up a public instance method matching the exact parameter types. It returns null instead
  /// of throwing so the caller can try the next overload in its ?? chain.
  /// </summary>
  private string InvokeArapMutationOverload(object access, string methodName, object[] args, Type[] parameterTypes) {
    var method = access.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, parameterTypes, null);
    if (method == null) return null;
    Invoke(method, access, args);
    // Builds a descriptor from the CLR type names. For example, methodName "X" with types long and
    // string yields "X(Int64,String)".
    return methodName + "(" + string.Join(",", Array.ConvertAll(parameterTypes, t => t.Name)) + ")";
  }

  /// <summary>
  /// Declared to return string only so it can be the last operand of the ?? chains above. It always
  /// throws and never returns.
  /// </summary>
  private static string ThrowMissingArapMutation(object access, string methodName) {
    throw new MissingMethodException(access.GetType().FullName, methodName);
  }

  /// <summary>
  /// The Validate entry points pass false as the second argument to the shared Build helpers, and
  /// the Create entry points below pass true. For refunds, payments and deposits, the third
  /// argument is true for AR and false for AP.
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

  /// <summary>
  /// Same dispatch as the Validate group, but with the flag set to true.
  /// </summary>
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

  /// <summary>
  /// Update entry points load and save existing documents instead of going through the Build
  /// helpers.
  /// </summary>
  public IDictionary<string, object> UpdateARInvoice(IDictionary<string, object> command) { return UpdateArapInvoice(command, true); }
  public IDictionary<string, object> UpdateAPInvoice(IDictionary<string, object> command) { return UpdateArapInvoice(command, false); }
  public IDictionary<string, object> UpdateARCreditNote(IDictionary<string, object> command) { return UpdateArapNote(command, ArapNoteKind.ARCreditNote); }
  public IDictionary<string, object> UpdateARDebitNote(IDictionary<string, object> command) { return UpdateArapNote(command, ArapNoteKind.ARDebitNote); }
  public IDictionary<string, object> UpdateAPCreditNote(IDictionary<string, object> command) { return UpdateArapNote(command, ArapNoteKind.APCreditNote); }
  public IDictionary<string, object> UpdateAPDebitNote(IDictionary<string, object> command) { return UpdateArapNote(command, ArapNoteKind.APDebitNote); }
  /// <summary>
  /// UpdateArapPaymentLike takes (isAR, isRefund), which differs from the Build helpers' (flag,
  /// isAR) order. So UpdateAPRefund is (false, true) and UpdateARPayment is (true, false).
  /// </summary>
  public IDictionary<string, object> UpdateARRefund(IDictionary<string, object> command) { return UpdateArapPaymentLike(command, true, true); }
  public IDictionary<string, object> UpdateAPRefund(IDictionary<string, object> command) { return UpdateArapPaymentLike(command, false, true); }
  public IDictionary<string, object> UpdateARPayment(IDictionary<string, object> command) { return UpdateArapPaymentLike(command, true, false); }
  public IDictionary<string, object> UpdateAPPayment(IDictionary<string, object> command) { return UpdateArapPaymentLike(command, false, false); }
  /// <summary>
  /// Contra updates follow the same load, patch, EndEdit and save sequence as the other updates.
  /// They have both debtor and creditor codes and no detail-line patch.
  /// </summary>
  public IDictionary<string, object> UpdateARAPContra(IDictionary<string, object> command) {
    var access = CreateDataAccess("TelroNex.ARAP.Contra.ContraDataAccess");
    var entity = LoadArapEntity(access, "GetContra", command, "AR/AP contra");
    ApplyArapHeaderFields(entity, command, "DebtorCode", "debtorCode");
    SetPropertyIfCommandValueIfExists(entity, "CreditorCode", command, "creditorCode");
    SetPropertyIfCommandValueIfExists(entity, "TempAccNo", command, "tempAccNo");
    // NetTotal is written only when the command has an "amount" key. The "0" default is therefore
    // never reached through this guard.
    if (Has(command, "amount")) SetPropertyIfExists(entity, "NetTotal", ParseDecimal(Optional(command, "amount", "0")));
    ApplyJournalType(entity, command, false);
    var nativeFieldWrite = ApplyNativeMasterFields(entity, command);
    // Passes null rather than an AR or AP side, unlike notes and payments, which pass a concrete
    // boolean.
    var knockOffResult = ApplyArapKnockOffPatch(entity, command, null);
    InvokeNoArgIfExists(entity, "EndEdit");
    SaveArapEntity(access, "SaveContra", entity);
    var result = ArapHeaderUpdateResult("arapContraUpdate", entity, "TelroNex.ARAP.Contra.ContraDataAccess.GetContra + SaveContra");
    AddNativeFieldWriteResult(result, nativeFieldWrite, entity);
    result["knockOffEdit"] = knockOffResult;
    // The label reflects whether the knock-off patch reported requested == true. For example, a
    // command with no knock-off data gives "header/simple", while one with knock-off edits gives
    // "header/simple+knockoff".
    result["updatedFields"] = knockOffResult["requested"] is bool && (bool)knockOffResult["requested"] ? "header/simple+knockoff" : "header/simple";
    return result;
  }

  /// <summary>
  /// Shared by AR and AP invoices: isAR picks the data-access type, the get and save method names,
  /// and the party field (DebtorCode or CreditorCode).
  /// </summary>
  private IDictionary<string, object> UpdateArapInvoice(IDictionary<string, object> command, bool isAR) {
    var access = CreateDataAccess(isAR ? "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess" : "TelroNex.ARAP.APInvoice.APInvoiceDataAccess");
    var entity = LoadArapEntity(access, isAR ? "GetARInvoice" : "GetAPInvoice", command, isAR ? "AR invoice" : "AP invoice");
    ApplyArapHeaderFields(entity, command, isAR ? "DebtorCode" : "CreditorCode", isAR ? "debtorCode" : "creditorCode");
    // Renaming uses the separate "newDocNo" key because "docNo" is already used to find the
    // document in LoadArapEntity.
    SetPropertyIfCommandValueIfExists(entity, "DocNo", command, "newDocNo");
    // These RefNo2 aliases were already applied in ApplyArapHeaderFields; here they are written
    // again in the same order.
    SetPropertyIfCommandValueIfExists(entity, "RefNo2", command, "refNo2");
    SetPropertyIfCommandValueIfExists(entity, "RefNo2", command, "ref2");
    SetPropertyIfCommandValueIfExists(entity, "RefNo2", command, "reference2");
    SetPropertyIfCommandValueIfExists(entity, "RefNo2", command, "refNoTwo");
    SetPropertyIfCommandValueIfExists(entity, "TaxDocNo", command, "taxDocNo");
    // Four aliases feed SupplierInvoiceNo in this order, so a later alias such as invoiceNo is
    // written after an earlier one. Note that "supplierInvoiceNo" together with "creditorCode"
    // also drives the lookup in LoadArapEntityBySupplierInvoice.
    SetPropertyIfCommandValueIfExists(entity, "SupplierInvoiceNo", command, "supplierInvoiceNo");
    SetPropertyIfCommandValueIfExists(entity, "SupplierInvoiceNo", command, "supplierInvNo");
    SetPropertyIfCommandValueIfExists(entity, "SupplierInvoiceNo", command, "supplierInvoice");
    SetPropertyIfCommandValueIfExists(entity, "SupplierInvoiceNo", command, "invoiceNo");
    // The second argument is true for AP invoices and false for AR invoices.
    ApplyJournalType(entity, command, !isAR);
    var nativeFieldWrite = ApplyNativeMasterFields(entity, command);
    // The resolved AccNo is handed to the detail patch as the default account code for the lines
    // it adds or edits.
    var fallback = ResolveArapUpdatePostingAccountFallback(command, isAR);
    var detailResult = ApplyArapDetailPatch(entity, command, fallback.AccNo, false);
    // The recalculation call runs after all header and line changes and before EndEdit and the
    // save, so it works on the final set of lines.
    InvokeNoArgIfExists(entity, "UpdateInvoice");
    InvokeNoArgIfExists(entity, "EndEdit");
    SaveArapEntity(access, isAR ? "SaveARInvoice" : "SaveAPInvoice", entity);
    var result = ArapHeaderUpdateResult(isAR ? "arInvoiceUpdate" : "apInvoiceUpdate", entity, (isAR ? "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess.GetARInvoice" : "TelroNex.ARAP.APInvoice.APInvoiceDataAccess.GetAPInvoice") + " + Save");
    AddNativeFieldWriteResult(result, nativeFieldWrite, entity);
    result["detailEdit"] = detailResult;
    // "lines" is added to the label only when the detail patch reports requested == true. A
    // command with no lines, or with detailMode "none", keeps "header/simple".
    result["updatedFields"] = detailResult["requested"] is bool && (bool)detailResult["requested"] ? "header/simple+lines" : "header/simple";
    return result;
  }

  /// <summary>
  /// Driven entirely by ArapNoteSpec, so the four note kinds share one path. They differ only in
  /// data-access type, method names, party field, and the external-document and source-invoice
  /// fields.
  /// </summary>
  private IDictionary<string, object> UpdateArapNote(IDictionary<string, object> command, ArapNoteKind kind) {
    var spec = ArapNoteSpec.For(kind);
    var access = CreateDataAccess(spec.DataAccessType);
    // The get method name is derived from the spec's create method name. For example, "NewXyz"
    // becomes "GetXyz". Any name that does not start with "New" gives an empty string.
    var getMethod = spec.NewMethod.StartsWith("New", StringComparison.Ordinal) ? "Get" + spec.NewMethod.Substring(3) : "";
    var entity = LoadArapEntity(access, getMethod, command, spec.ResultName);
    ApplyArapHeaderFields(entity, command, spec.PartyProperty, spec.PartyCommandName);
    SetPropertyIfCommandValueIfExists(entity, "Reason", command, "reason");
    SetPropertyIfCommandValueIfExists(entity, spec.ExternalDocProperty, command, spec.ExternalDocCommandName);
    SetPropertyIfCommandValueIfExists(entity, spec.SourceInvoiceProperty, command, spec.SourceInvoiceCommandName);
    ApplyJournalType(entity, command, spec.IsAP);
    var nativeFieldWrite = ApplyNativeMasterFields(entity, command);
    var fallback = ResolveArapUpdateNotePostingAccountFallback(command, spec);
    var detailResult = ApplyArapDetailPatch(entity, command, fallback.AccNo, spec.RequiresClassification);
    // For notes, the knock-off side is the inverse of IsAP, so AR notes pass true and AP notes
    // pass false.
    var knockOffResult = ApplyArapKnockOffPatch(entity, command, !spec.IsAP);
    InvokeNoArgIfExists(entity, spec.UpdateMethod);
    InvokeNoArgIfExists(entity, "EndEdit");
    SaveArapEntity(access, spec.SaveMethod, entity);
    var result = ArapHeaderUpdateResult(spec.ResultName + "Update", entity, spec.DataAccessType + "." + getMethod + " + " + spec.SaveMethod);
    AddNativeFieldWriteResult(result, nativeFieldWrite, entity);
    result["detailEdit"] = detailResult;
    result["knockOffEdit"] = knockOffResult;
    // The combined label is used when either the line patch or the knock-off patch reports
    // requested == true.
    result["updatedFields"] = (detailResult["requested"] is bool && (bool)detailResult["requested"]) || (knockOffResult["requested"] is bool && (bool)knockOffResult["requested"]) ? "header/simple+lines/knockoff" : "header/simple";
    return result;
  }
  /// <summary>
  /// Handles AR and AP payments and refunds through one path. The two flags choose between four
  /// data-access types with their get, save and recalculation method names.
  /// </summary>
  private IDictionary<string, object> UpdateArapPaymentLike(IDictionary<string, object> command, bool isAR, bool isRefund) {
    var access = CreateDataAccess(isRefund
      ? (isAR ? "TelroNex.ARAP.ARRefund.ARRefundDataAccess" : "TelroNex.ARAP.APRefund.APRefundDataAccess")
      : (isAR ? "TelroNex.ARAP.ARPayment.ARPaymentDataAccess" : "TelroNex.ARAP.APPayment.APPaymentDataAccess"));
    var getMethod = isRefund ? (isAR ? "GetARRefund" : "GetAPRefund") : (isAR ? "GetARPayment" : "GetAPPayment");
    var saveMethod = isRefund ? (isAR ? "SaveARRefund" : "SaveAPRefund") : (isAR ? "SaveARPayment" : "SaveAPPayment");
    var entity = LoadArapEntity(access, getMethod, command, (isAR ? "AR " : "AP ") + (isRefund ? "refund" : "payment"));
    ApplyArapHeaderFields(entity, command, isAR ? "DebtorCode" : "CreditorCode", isAR ? "debtorCode" : "creditorCode");
    SetPropertyIfCommandValueIfExists(entity, "Note", command, "note");
    SetPropertyIfCommandValueIfExists(entity, "ReferenceInvoiceNo", command, "referenceInvoiceNo");
    var nativeFieldWrite = ApplyNativeMasterFields(entity, command);
    // Payment-like documents patch payment details instead of generic AR/AP detail lines, so
    // ApplyArapDetailPatch is not used here.
    var paymentDetailResult = ApplyArapPaymentDetailPatch(entity, command);
    var knockOffResult = ApplyArapKnockOffPatch(entity, command, isAR);
    InvokeNoArgIfExists(entity, isRefund ? "UpdateRefund" : "UpdatePayment");
    InvokeNoArgIfExists(entity, "EndEdit");
    SaveArapEntity(access, saveMethod, entity);
    // Unlike the other updates, the source string is built from the runtime type name of the
    // data-access object rather than from a literal.
    var result = ArapHeaderUpdateResult((isAR ? "ar" : "ap") + (isRefund ? "Refund" : "Payment") + "Update", entity, access.GetType().FullName + "." + getMethod + " + " + saveMethod);
    AddNativeFieldWriteResult(result, nativeFieldWrite, entity);
    result["paymentDetailEdit"] = paymentDetailResult;
    result["knockOffEdit"] = knockOffResult;
    result["updatedFields"] = (paymentDetailResult["requested"] is bool && (bool)paymentDetailResult["requested"]) || (knockOffResult["requested"] is bool && (bool)knockOffResult["requested"]) ? "header/simple+payment/knockoff" : "header/simple";
    return result;
  }

  /// <summary>
  /// The lookup order here is supplier invoice plus creditor code, then docNo, then docKey. So when
  /// both docNo and docKey are given, docNo wins, which is the reverse of
  /// InvokeArapMutationByReference.
  /// </summary>
  private object LoadArapEntity(object access, string getMethodName, IDictionary<string, object> command, string documentName) {
    var bySupplierInvoice = LoadArapEntityBySupplierInvoice(access, getMethodName, command);
    if (bySupplierInvoice != null) return bySupplierInvoice;
    var docNo = Optional(command, "docNo", "");
    if (!string.IsNullOrWhiteSpace(docNo)) {
      // The docNo path requires a public get(string) overload and throws MissingMethodException
      // when it is absent.
      var getByDocNo = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
      if (getByDocNo == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(string)");
      var byDocNoEntity = Invoke(getByDocNo, access, new object[] { docNo });
      // A null from the get method is turned into an exception, so callers never receive a null
      // entity.
      if (byDocNoEntity == null) throw new InvalidOperationException(documentName + " was not found or cannot be edited: " + docNo);
      return byDocNoEntity;
    }
    // docKey is the last resort, and it is read through Required rather than Optional.
    var docKey = Required(command, "docKey");
    var getByKey = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(long) }, null);
    if (getByKey == null) throw new MissingMethodException(access.GetType().FullName, getMethodName + "(long)");
    // docKey is parsed with long.Parse, so a non-numeric or out-of-range value throws
    // FormatException or OverflowException here. InvokeArapMutationByReference instead skips such
    // a value.
    var entity = Invoke(getByKey, access, new object[] { long.Parse(docKey, CultureInfo.InvariantCulture) });
    if (entity == null) throw new InvalidOperationException(documentName + " was not found or cannot be edited: " + docKey);
    return entity;
  }

  /// <summary>
  /// Returns null whenever this lookup does not apply, so LoadArapEntity falls through to docNo and
  /// docKey. Only the "supplierInvoiceNo" key is read here, not the CN or DN aliases.
  /// </summary>
  private object LoadArapEntityBySupplierInvoice(object access, string getMethodName, IDictionary<string, object> command) {
    var supplierInvoiceNo = Optional(command, "supplierInvoiceNo", "");
    var creditorCode = Optional(command, "creditorCode", "");
    if (string.IsNullOrWhiteSpace(supplierInvoiceNo) || string.IsNullOrWhiteSpace(creditorCode)) return null;
    var getBySupplierInvoice = access.GetType().GetMethod(getMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string), typeof(string) }, null);
    if (getBySupplierInvoice == null) {
      // Only GetAPInvoice treats a missing (string, string) overload as an error. Every other get
      // method just falls through to the other lookups.
      if (string.Equals(getMethodName, "GetAPInvoice", StringComparison.Ordinal)) {
        throw new MissingMethodException(access.GetType().FullName, "GetAPInvoice(supplierInvoiceNo, creditorCode)");
      }
      return null;
    }
    // A null from the invoked method also lets LoadArapEntity continue with docNo or docKey
    // instead of failing at this point.
    return Invoke(getBySupplierInvoice, access, new object[] { supplierInvoiceNo, creditorCode });
  }

  private void SaveArapEntity(object access, string saveMethodName, object entity) {
    // The save overload is matched on the entity's exact runtime type plus (string, bool). An
    // entity of a subtype that differs from the declared parameter type will not match.
    var saveMethod = access.GetType().GetMethod(saveMethodName, BindingFlags.Instance | BindingFlags.Public, null, new Type[] { entity.GetType(), typeof(string), typeof(bool) }, null);
    if (saveMethod == null) throw new MissingMethodException(access.GetType().FullName, saveMethodName + "(" + entity.GetType().Name + ",string,bool)");
    // Passes the configured user and false as the string and bool arguments.
    Invoke(saveMethod, access, new object[] { entity, config.User, false });
  }

  /// <summary>
  /// Copies the common header fields from the command onto the entity, with the party field
  /// supplied by the caller. Each property is written only through
  /// SetPropertyIfCommandValueIfExists, and several command aliases may target the same property.
  /// </summary>
  private void ApplyArapHeaderFields(object entity, IDictionary<string, object> command, string partyProperty, string partyCommand) {
    SetPropertyIfCommandValueIfExists(entity, partyProperty, command, partyCommand);
    SetPropertyIfCommandValueIfExists(entity, "DocDate", command, "docDate");
    SetPropertyIfCommandValueIfExists(entity, "TaxEntityID", command, "taxEntityID");
    // Both capitalisations of the tax entity key are accepted; "taxEntityId" is applied after
    // "taxEntityID".
    SetPropertyIfCommandValueIfExists(entity, "TaxEntityID", command, "taxEntityId");
    SetPropertyIfCommandValueIfExists(entity, "Description", command, "description");
    SetPropertyIfCommandValueIfExists(entity, "Ref", command, "ref");
    SetPropertyIfCommandValueIfExists(entity, "RefNo", command, "refNo");
    // Four aliases write RefNo2 in this order, so a later alias such as refNoTwo is written after
    // an earlier one.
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
  /// Applies line edits in one of several modes, counting the lines it handles. The result's
  /// "requested" flag is what the callers read to build their updatedFields labels.
  /// </summary>
  private IDictionary<string, object> ApplyArapDetailPatch(object document, IDictionary<string, object> command, string defaultAccountCode, bool requiresClassification) {
    var lines = ArapLineObjects(command);
    // An explicit detailMode overrides the default, and it is trimmed and lower-cased so "Replace
    // " is accepted. Without one, no lines means "none", and lines that all carry a target key
    // mean "update"; anything else means "replace".
    var mode = Optional(command, "detailMode", lines == null ? "none" : DefaultArapDetailMode(lines)).Trim().ToLowerInvariant();
    // An empty or missing line list returns early with requested false and count 0, even when the
    // detailMode names an unsupported mode.
    if (mode == "none" || lines == null || lines.Count == 0) return DetailPatchResult(mode, false, 0);
    var count = 0;
    if (mode == "replace") {
      // Replace mode clears every existing detail before adding the given lines, so lines that are
      // left out are removed.
      InvokeNoArg(document, "ClearDetails");
      foreach (var line in lines) { var d = AddArapGenericDetail(document); ApplyArapDetailValues(d, line, defaultAccountCode, requiresClassification); count++; }
    } else if (mode == "append" || mode == "add") {
      foreach (var line in lines) { var d = AddArapGenericDetail(document); ApplyArapDetailValues(d, line, defaultAccountCode, requiresClassification); count++; }
    } else if (mode == "update" || mode == "edit") {
      foreach (var line in lines) { var d = EditGenericDetail(document, line, "AR/AP detail"); ApplyArapDetailValues(d, line, defaultAccountCode, requiresClassification); count++; }
    } else if (mode == "delete" || mode == "remove") {
      // Deletion walks the lines in the order InDeleteOrder yields, rather than in the order the
      // command gives them.
      foreach (var line in InDeleteOrder(lines)) { DeleteGenericDetail(document, line, "AR/AP detail"); count++; }
    } else {
      // Unknown modes throw only after the early return, so they are reported only when at least
      // one line is supplied.
      throw new InvalidOperationException("Unsupported AR/AP detailMode: " + mode);
    }
    return DetailPatchResult(mode, true, count);
  }

  /// <summary>
  /// For example, two lines where only one has "dtlKey" give "replace", while two lines that both
  /// have "lineNo" give "update".
  /// </summary>
  private static string DefaultArapDetailMode(List<IDictionary<string, object>> lines) {
    return AllArapLinesHaveDetailTargets(lines) ? "update" : "replace";
  }

  private static bool AllArapLinesHaveDetailTargets(List<IDictionary<string, object>> lines) {
    if (lines == null || lines.Count == 0) return false;
    foreach (var line in lines) {
      // Any one of these keys marks a line as targeting an existing detail, and a single line
      // without any of them is enough to reject "update".
      if (!HasLine(line, "dtlKey", "DtlKey", "detailKey", "lineNo", "line", "rowNo", "index")) return false;
    }
    return true;
  }

  private object AddArapGenericDetail(object document) {
    // NewDetail() is preferred, with AddDetail() as the fallback; only parameterless overloads are
    // considered.
    var addDetail = document.GetType().GetMethod("NewDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null)
      ?? document.GetType().GetMethod("AddDetail", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
    if (addDetail == null) throw new MissingMethodException(document.GetType().FullName, "NewDetail() or AddDetail()");
    // The returned object is the newly added detail, which the caller then fills through
    // ApplyArapDetailValues.
    return Invoke(addDetail, document, null);
  }
}
