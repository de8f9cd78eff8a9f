/*
 * Creates, updates, cancels, deletes and transfers TelroNex invoicing documents through
 * reflection, driven by an InvoicingDocumentSpec that names the SDK command type, the party
 * property and the result label. Each operation resolves the command type, creates a command
 * object, looks up the SDK method by exact signature and throws MissingMethodException when it is
 * absent. WithInvoicingProbeBlock can wrap any of these calls so that a missing type or method
 * comes back as a "probeBlocked" result instead of an exception. Results are plain string-keyed
 * dictionaries whose values are read back from the document after the SDK has recalculated it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

// TelroNex SDK adapter area. This is the main compatibility boundary to
// verify on each machine because assembly names and entity method names can
// vary by SDK version.
internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Builds a new document from the command and, when save is false, stops before Save and
    /// reports under the "...Validation" name. Header fields go in first, then the details that
    /// depend on the posting account, then totals, then payments, then EndEdit and the optional
    /// Save. Reading totals or DocNo earlier would give values the SDK has not yet computed.
    /// </summary>
    private IDictionary<string, object> BuildInvoicingDocument(IDictionary<string, object> command, bool save, InvoicingDocumentSpec spec) {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object connSession = CreateInvoicingCommand(commandType);
        // AddNew(bool) is preferred and the parameterless overload is the fallback, so both SDK
        // shapes are accepted.
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(bool) }, null) ??
                            commandType.GetMethod("AddNew", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        // The one-parameter overload always receives true. The parameterless one gets no
        // arguments.
        object document = addNew.GetParameters().Length == 1 ? Invoke(addNew, connSession, true) : Invoke(addNew, connSession);

        // The party value, such as a customer or supplier code, is required and is read with the
        // spec's command key. A missing value throws before anything else is written.
        SetProperty(document, spec.PartyProperty, Required(command, spec.PartyCommandName));
        // With no docDate in the command, today's date is written as invariant "yyyy-MM-dd" and
        // then parsed back. Both paths therefore go through ParseDate.
        SetProperty(document, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValueIfExists(document, "DocNo", command, "docNo");
        SetPropertyIfCommandValueIfExists(document, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(document, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(document, "YourPONo", command, "yourPONo");
        SetPropertyIfCommandValueIfExists(document, "SupplierInvoiceNo", command, "supplierInvoiceNo");
        // Generic header fields, native master fields and object UDFs are applied after the fixed
        // header properties, so a value they write for the same property replaces the earlier one.
        ApplyInvoicingHeaderFields(document, command);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(document, command);
        // The label passed here reads, for example, "SalesInvoice header" when ResultName is
        // "SalesInvoice". A UDF that cannot be applied throws and aborts the build.
        ApplyObjectUdfValuesOrThrow(document, command, spec.ResultName + " header");
        // PostToStock is set to true here and set again after the details are added. The value the
        // document keeps is the one AddInvoicingDetails returns.
        SetPropertyIfExists(document, "PostToStock", true);
        SetPropertyIfExists(document, "PostToGL", true);
        SetPropertyIfExists(document, "EnableZeroNetTotalChecking", true);

        // The default item code depends on the spec. A purchase with RequiresExplicitItemAccount
        // takes the purchase posting account code. Any other purchase takes the default purchase
        // code. A sales document takes the sales posting account code, which may depend on the
        // command.
        string defaultItemCode = spec.IsPurchase && spec.RequiresExplicitItemAccount ? GetPurchaseInvoicingPostingAccountCode(connSession) : spec.IsPurchase ? GetDefaultPurchaseCode(connSession) : GetSalesInvoicingPostingAccountCode(command, connSession);
        // The returned flag drives the final PostToStock value on the next line.
        bool invokedDetailPatch = AddInvoicingDetails(document, command, spec.IsPurchase, defaultItemCode, spec.RequiresExplicitItemAccount);
        SetPropertyIfExists(document, "PostToStock", invokedDetailPatch);
        // The recalculation methods are optional and run only when the SDK type exposes them.
        // Totals are computed before payment details are added, because the payment updates that
        // follow depend on the net total.
        InvokeNoArgIfExists(document, "CalcNetTotal");
        InvokeNoArgIfExists(document, "RecalculateNetTotal");
        AddInvoicingPaymentDetails(document, command);
        InvokeNoArgIfExists(document, "UpdatePayment");
        InvokeNoArgIfExists(document, "UpdateTotalPayment");
        InvokeNoArgIfExists(document, "UpdatePaymentAmt");
        // EndEdit closes editing before Save. The result values below are read after this step, so
        // they reflect any recalculation it triggers.
        InvokeNoArgIfExists(document, "EndEdit");
        if (save) {
            InvokeNoArg(document, "Save");
        }

        // The party value is echoed from the command rather than read from the document. The other
        // fields are read as text from the document after it is finalized.
        var result = new Dictionary<string, object> {
            { "ok", true },
            { "name", save ? spec.ResultName : spec.ResultName + "Validation" },
            { "saved", save },
            { "docNo", GetPropertyText(document, "DocNo") },
            { "docKey", GetPropertyText(document, "DocKey") },
            { "cancelled", GetPropertyText(document, "Cancelled") },
            { spec.PartyCommandName, Required(command, spec.PartyCommandName) },
            { "taxEntityID", GetPropertyText(document, "TaxEntityID") },
            { "ref", GetPropertyText(document, "Ref") },
            { "refNo2", GetPropertyText(document, "RefNo2") },
            { "finalTotal", GetPropertyText(document, "FinalTotal") },
            { "netTotal", GetPropertyText(document, "NetTotal") },
            { "total", GetPropertyText(document, "Total") },
            { "detailCount", GetPropertyText(document, "DetailCount") }
        };
        // Purchase documents report supplier references. Sales documents report the agent and the
        // delivery address instead.
        if (spec.IsPurchase) {
            result["supplierInvoiceNo"] = GetPropertyText(document, "SupplierInvoiceNo");
            // The SDK property name varies, so the three spellings are tried in turn and the first
            // non-empty one wins.
            result["supplierDONo"] = FirstNonEmpty(GetPropertyText(document, "SupplierDONo"), GetPropertyText(document, "SupplierDoNo"), GetPropertyText(document, "SupplierDeliveryOrderNo"));
        } else {
            // When the document holds no sales agent, the command's "salesAgent" is used, and then
            // its "salesAgentCode".
            result["salesAgent"] = FirstNonEmpty(GetPropertyText(document, "SalesAgent"), Optional(command, "salesAgent", ""), Optional(command, "salesAgentCode", ""));
            // The document's four property spellings are checked first, then the four command
            // keys. This value can therefore come from the request even when the document stayed
            // blank.
            result["deliverAddress1"] = FirstNonEmpty(
                GetPropertyText(document, "DeliverAddress1"),
                GetPropertyText(document, "DeliverAddr1"),
                GetPropertyText(document, "DeliveryAddress1"),
                GetPropertyText(document, "DeliveryAddr1"),
                Optional(command, "deliverAddress1", ""),
                Optional(command, "deliveryAddress1", ""),
                Optional(command, "deliverAddr1", ""),
                Optional(command, "deliveryAddr1", ""));
            // This value is taken only from the document, so a caller can compare it with
            // deliverAddress1 to see whether the address actually reached the document.
            result["deliverAddress1FromDocument"] = FirstNonEmpty(
                GetPropertyText(document, "DeliverAddress1"),
                GetPropertyText(document, "DeliverAddr1"),
                GetPropertyText(document, "DeliveryAddress1"),
                GetPropertyText(document, "DeliveryAddr1"));
        }
        // UDF values, the native field write report, the detail lines and the payment lines are
        // appended to the same result dictionary.
        AddRequestedUdfValues(result, document, command);
        AddNativeFieldWriteResult(result, nativeReport, document);
        AddLineItems(result, FindDetailTable(document));
        AddInvoicingPaymentLineItems(result, document);
        return result;
    }

    /// <summary>
    /// Only TypeLoadException and MissingMethodException become a blocked result. This includes the
    /// MissingMethodException thrown by this file's own method lookups. Every other exception
    /// propagates to the caller.
    /// </summary>
    private IDictionary<string, object> WithInvoicingProbeBlock(InvoicingDocumentSpec spec, Func<IDictionary<string, object>> action) {
        try {
            return action();
        } catch (TypeLoadException ex) {
            return InvoicingProbeBlocked(spec, ex);
        } catch (MissingMethodException ex) {
            return InvoicingProbeBlocked(spec, ex);
        }
    }

    /// <summary>
    /// The result has ok false and probeBlocked true. It carries the command type name and the
    /// exception type and message so the caller can see what was missing on this installation.
    /// </summary>
    private static IDictionary<string, object> InvoicingProbeBlocked(InvoicingDocumentSpec spec, Exception ex) {
        return new Dictionary<string, object> {
            { "ok", false },
            { "probeBlocked", true },
            { "name", spec.ResultName },
            { "commandTypeName", spec.CommandTypeName },
            { "message", "TelroNex SDK command type or required method is not available on this installation." },
            { "errorType", ex.GetType().FullName },
            { "detail", ex.Message }
        };
    }

    /// <summary>
    /// Cancels a document by docKey or docNo, then reloads it to report the cancelled state. When
    /// both are supplied, docKey wins and docNo is used only in the not-found message.
    /// </summary>
    private IDictionary<string, object> CancelInvoicingDocument(IDictionary<string, object> command, InvoicingDocumentSpec spec) {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object cmd = CreateInvoicingCommand(commandType);
        string docKey = Optional(command, "docKey", "");
        string docNo = Optional(command, "docNo", "");
        // At least one identifier must be non-blank. Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo)) {
            throw new InvalidOperationException("Missing command value: docNo or docKey");
        }

        if (!string.IsNullOrWhiteSpace(docKey)) {
            long dockey;
            // docKey must parse as a plain invariant integer. A value such as "12.5" or "1,000"
            // throws FormatException before any SDK call is made.
            if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out dockey)) {
                throw new FormatException(spec.ResultName + " docKey must be a whole number.");
            }
            MethodInfo cancelDocument = commandType.GetMethod("CancelDocument", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(long), typeof(string) }, null);
            if (cancelDocument == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(long,string)");
            // Both CancelDocument overloads take the configured user name as their second
            // argument.
            Invoke(cancelDocument, cmd, dockey, config.User);
        } else {
            MethodInfo cancelDocument = commandType.GetMethod("CancelDocument", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(string) }, null);
            if (cancelDocument == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(string,string)");
            Invoke(cancelDocument, cmd, docNo, config.User);
        }

        object cancelled;
        if (!string.IsNullOrWhiteSpace(docKey)) {
            long dockey;
            // docKey was already validated above, so the parse result is not checked again.
            long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out dockey);
            MethodInfo view = commandType.GetMethod("View", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(long) }, null);
            if (view == null) throw new MissingMethodException(commandType.FullName, "View(long)");
            cancelled = Invoke(view, cmd, dockey);
        } else {
            // When only docNo was given, the document is reloaded by number through ViewDocument.
            cancelled = ViewDocument(commandType, cmd, docNo);
        }
        // A null reload is treated as failure even though CancelDocument returned without error.
        if (cancelled == null) {
            throw new InvalidOperationException("TelroNex document was not found after cancel: " + FirstNonEmpty(docNo, docKey));
        }
        // The party value here is read from the reloaded document through the spec's
        // PartyProperty, not taken from the command.
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", spec.ResultName + "Cancellation" },
            { "operationUsed", "CancelDocument" },
            { "cancelled", GetPropertyText(cancelled, "Cancelled") },
            { "docNo", GetPropertyText(cancelled, "DocNo") },
            { "docKey", GetPropertyText(cancelled, "DocKey") },
            { spec.PartyCommandName, GetPropertyText(cancelled, spec.PartyProperty) }
        };
    }

    /// <summary>
    /// Deletes by docKey or docNo, with the same precedence and validation as cancellation. The
    /// document is not reloaded afterwards.
    /// </summary>
    private IDictionary<string, object> DeleteInvoicingDocument(IDictionary<string, object> command, InvoicingDocumentSpec spec) {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object cmd = CreateInvoicingCommand(commandType);
        string docKey = Optional(command, "docKey", "");
        string docNo = Optional(command, "docNo", "");
        if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo)) {
            throw new InvalidOperationException("Missing command value: docNo or docKey");
        }

        if (!string.IsNullOrWhiteSpace(docKey)) {
            long dockey;
            if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out dockey)) {
                throw new FormatException(spec.ResultName + " docKey must be a whole number.");
            }
            MethodInfo deleteDocument = commandType.GetMethod("Delete", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(long) }, null);
            if (deleteDocument == null) throw new MissingMethodException(commandType.FullName, "Delete(long)");
            // Only the docKey overload Delete(long) is looked up on this path, and a missing
            // overload throws.
            Invoke(deleteDocument, cmd, dockey);
        } else {
            MethodInfo deleteDocument = commandType.GetMethod("Delete", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
            if (deleteDocument == null) throw new MissingMethodException(commandType.FullName, "Delete(string)");
            Invoke(deleteDocument, cmd, docNo);
        }

        // docNo and docKey are echoed exactly as supplied, so one of them may be an empty string.
        // The auditWarning points to the void command, whose name comes from
        // KebabInvoicingResultName.
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", spec.ResultName + "Deletion" },
            { "operationUsed", InvoicingCommandTypeShortName(spec.CommandTypeName) + ".Delete" },
            { "deleted", true },
            { "docNo", docNo },
            { "docKey", docKey },
            { "auditWarning", spec.ResultName + " delete uses TelroNex hard delete. Use void-" + KebabInvoicingResultName(spec.ResultName) + " when the accounting audit trail must keep a cancelled document." }
        };
    }

    /// <summary>
    /// Example: "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand" gives "InvoiceCommand". A name
    /// without a dot is returned unchanged.
    /// </summary>
    private static string InvoicingCommandTypeShortName(string commandTypeName) {
        int dotIndex = commandTypeName.LastIndexOf('.');
        return dotIndex >= 0 ? commandTypeName.Substring(dotIndex + 1) : commandTypeName;
    }

    /// <summary>
    /// A hyphen is inserted wherever a lowercase letter or digit is followed by an uppercase
    /// letter, and the result is lowercased. For example, "SalesInvoice" becomes "sales-invoice".
    /// </summary>
    private static string KebabInvoicingResultName(string resultName) {
        return Regex.Replace(resultName, "([a-z0-9])([A-Z])", "$1-$2").ToLowerInvariant();
    }
    /// <summary>
    /// Edits an existing document found by a required docNo, applies header, native-field and
    /// optional detail-line changes, then saves. Unlike creation, only the fields present in the
    /// command are touched here.
    /// </summary>
    private IDictionary<string, object> UpdateInvoicingHeaderDocument(IDictionary<string, object> command, InvoicingDocumentSpec spec) {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object connSession = CreateInvoicingCommand(commandType);
        MethodInfo edit = commandType.GetMethod("Edit", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
        if (edit == null) throw new MissingMethodException(commandType.FullName, "Edit(string)");
        string docNo = Required(command, "docNo");
        // A null return from Edit(string) means the document is missing or locked for editing, and
        // the code throws instead of saving.
        object document = Invoke(edit, connSession, docNo);
        if (document == null) {
            throw new InvalidOperationException("TelroNex document was not found or cannot be edited: " + docNo);
        }

        // docDate is passed through the same conditional setter as the text fields, not through
        // ParseDate as in BuildInvoicingDocument.
        SetPropertyIfCommandValueIfExists(document, "DocDate", command, "docDate");
        SetPropertyIfCommandValueIfExists(document, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(document, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(document, "YourPONo", command, "yourPONo");
        ApplyInvoicingHeaderFields(document, command);
        NativeFieldWriteReport nativeReport = ApplyNativeMasterFields(document, command);
        // The detail patch runs before saving. Its report decides whether a failed save comes back
        // as a blocked result or is rethrown.
        IDictionary<string, object> detailEdit = ApplyInvoicingDetailPatch(document, command, spec);
        IDictionary<string, object> blockedSave = SafeInvokeInvoicingSaveAfterDetailPatch(document, detailEdit, spec, docNo);
        // A non-null value means the save failed after lines were patched. That blocked result is
        // returned and no document fields are read.
        if (blockedSave != null) {
            return blockedSave;
        }

        // updatedFields reads detailEdit["requested"] directly and reports "header/contact+lines"
        // only when it is a boxed true. "phone" and "phone1" both carry Phone1.
        var updated = new Dictionary<string, object> {
            { "ok", true },
            { "name", spec.ResultName + "HeaderUpdate" },
            { "saved", true },
            { "docNo", GetPropertyText(document, "DocNo") },
            { "docKey", GetPropertyText(document, "DocKey") },
            { spec.PartyCommandName, GetPropertyText(document, spec.PartyProperty) },
            { "taxEntityID", GetPropertyText(document, "TaxEntityID") },
            { "attention", GetPropertyText(document, "Attention") },
            { "contact", FirstNonEmpty(GetPropertyText(document, "Contact"), GetPropertyText(document, "Attention")) },
            { "phone1", GetPropertyText(document, "Phone1") },
            { "phone", GetPropertyText(document, "Phone1") },
            { "deliverContact", GetPropertyText(document, "DeliverContact") },
            { "deliverPhone1", GetPropertyText(document, "DeliverPhone1") },
            { "ref", GetPropertyText(document, "Ref") },
            { "refNo2", GetPropertyText(document, "RefNo2") },
            { "yourRef", GetPropertyText(document, "YourRef") },
            { "supplierInvoiceNo", GetPropertyText(document, "SupplierInvoiceNo") },
            { "supplierDONo", FirstNonEmpty(GetPropertyText(document, "SupplierDONo"), GetPropertyText(document, "SupplierDoNo"), GetPropertyText(document, "SupplierDeliveryOrderNo")) },
            { "detailCount", GetPropertyText(document, "DetailCount") },
            { "total", GetPropertyText(document, "Total") },
            { "netTotal", GetPropertyText(document, "NetTotal") },
            { "finalTotal", GetPropertyText(document, "FinalTotal") },
            { "detailEdit", detailEdit },
            { "updatedFields", detailEdit["requested"] is bool && (bool)detailEdit["requested"] ? "header/contact+lines" : "header/contact" }
        };
        AddNativeFieldWriteResult(updated, nativeReport, document);
        AddLineItems(updated, FindDetailTable(document));
        return updated;
    }

    /// <summary>
    /// Returns null when the recalculation steps and Save all succeed. If any step throws and no
    /// detail patch was requested, the original exception is rethrown with its stack intact. If a
    /// patch was requested, the failure becomes a blocked result instead.
    /// </summary>
    private IDictionary<string, object> SafeInvokeInvoicingSaveAfterDetailPatch(object document, IDictionary<string, object> detailEdit, InvoicingDocumentSpec spec, string docNo) {
        try {
            InvokeNoArgIfExists(document, "CalcNetTotal");
            InvokeNoArgIfExists(document, "RecalculateNetTotal");
            InvokeNoArgIfExists(document, "UpdatePayment");
            InvokeNoArgIfExists(document, "UpdateTotalPayment");
            InvokeNoArgIfExists(document, "UpdatePaymentAmt");
            InvokeNoArgIfExists(document, "EndEdit");
            // Save is the only call here that must exist. The calls before it run only when the
            // document type exposes them.
            InvokeNoArg(document, "Save");
            return null;
        } catch (Exception ex) {
            if (!DetailPatchWasRequested(detailEdit)) {
                throw;
            }
            return BlockedLinkedInvoicingDetailMutation(spec, docNo, detailEdit, ex);
        }
    }

    /// <summary>
    /// True only when detailEdit is non-null and has a "requested" entry holding a boolean true. A
    /// missing key, a null value or a string "true" all give false.
    /// </summary>
    private static bool DetailPatchWasRequested(IDictionary<string, object> detailEdit) {
        object value;
        return detailEdit != null && detailEdit.TryGetValue("requested", out value) && value is bool && (bool)value;
    }

    /// <summary>
    /// The result has ok and saved both false. It includes the patch report and the exception
    /// details so the caller can see which lines were changed before the save was rejected.
    /// </summary>
    private static IDictionary<string, object> BlockedLinkedInvoicingDetailMutation(InvoicingDocumentSpec spec, string docNo, IDictionary<string, object> detailEdit, Exception ex) {
        return new Dictionary<string, object> {
            { "ok", false },
            { "name", spec.ResultName + "DetailUpdateBlocked" },
            { "saved", false },
            { "blocked", true },
            { "code", "detailLineMutationBlocked" },
            { "docNo", docNo },
            { "detailEdit", detailEdit },
            { "message", "TelroNex rejected the detail-line save after the connector patched the lines. This commonly happens with linked/transferred TelroNex document lines, for example a sales order transferred from a quotation. Use manual edit in TelroNex or create a replacement document instead of forcing the connector to rebuild linked lines." },
            { "safeNextAction", "manual edit in TelroNex or create a replacement document" },
            { "exceptionType", ex.GetType().FullName },
            { "exceptionMessage", ex.Message }
        };
    }


    /// <summary>
    /// Resolves the sales TransferFrom type and hands off to the general transfer routine with
    /// fixed trailing arguments.
    /// </summary>
    private IDictionary<string, object> TransferSalesDocument(IDictionary<string, object> command, InvoicingDocumentSpec targetSpec, string transferFromName, string resultName) {
        Type transferFromType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Sales.TransferFrom");
        return TransferInvoicingDocument(command, targetSpec, transferFromType, transferFromName, resultName, true, null);
    }

    /// <summary>
    /// Loads a document by name and number, preferring View(string) and falling back to
    /// Edit(string). A null result throws instead of being returned.
    /// </summary>
    private object ViewInvoicingDocument(string documentName, string docNo) {
        string commandTypeName = DocumentCommandTypeName(documentName);
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object cmd = CreateInvoicingCommand(commandType);
        MethodInfo view = commandType.GetMethod("View", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null) ??
                          commandType.GetMethod("Edit", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
        if (view == null) throw new MissingMethodException(commandType.FullName, "View(string) or Edit(string)");
        object document = Invoke(view, cmd, docNo);
        if (document == null) {
            throw new InvalidOperationException("TelroNex document was not found: " + docNo);
        }
        return document;
    }

    /// <summary>
    /// Names are normalized first, so "Sales Invoice", "sales-invoice" and "invoice" all map to the
    /// invoice command. "goods received note", "goodsReceiveNote" and "GRN" all map to the goods
    /// received note command.
    /// </summary>
    private static string DocumentCommandTypeName(string documentName) {
        switch (NormalizeDocumentName(documentName)) {
            case "quotation": return "TelroNex.Invoicing.Sales.Quotation.QuotationCommand";
            case "advancedquotation": return "TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand";
            case "salesorder": return "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand";
            case "deliveryorder": return "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand";
            case "salesinvoice":
            case "invoice": return "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand";
            case "salescreditnote": return "TelroNex.Invoicing.Sales.CreditNote.CreditNoteCommand";
            case "salesdebitnote": return "TelroNex.Invoicing.Sales.DebitNote.DebitNoteCommand";
            case "purchaseorder": return "TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand";
            case "goodsreceivednote":
            case "goodsreceivenote":
            case "grn": return "TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand";
            case "purchaseinvoice": return "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand";
            case "purchasereturn": return "TelroNex.Invoicing.Purchase.PurchaseReturn.PurchaseReturnCommand";
            case "cashsale": return "TelroNex.Invoicing.Sales.CashSale.CashSaleCommand";
            case "cashpurchase": return "TelroNex.Invoicing.Purchase.CashPurchase.CashPurchaseCommand";
            // Unknown names, including null or empty input that normalizes to "", throw
            // ArgumentException.
            default: throw new ArgumentException("Unsupported TelroNex document: " + documentName);
        }
    }

    /// <summary>
    /// Lowercases the value and keeps only letters and digits, so "Sales_Order" becomes
    /// "salesorder". Null is treated as an empty string.
    /// </summary>
    private static string NormalizeDocumentName(string value) {
        var builder = new StringBuilder();
        string lower = (value ?? "").ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++) {
            char ch = lower[i];
            if (char.IsLetterOrDigit(ch)) builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Matching is exact and case-sensitive on camelCase names, with no normalization.
    /// "SalesInvoice" or "invoice" returns "", just as any unknown name does.
    /// </summary>
    private static string InvoicingDocumentUdfTableName(string name) {
        switch (name) {
            case "advancedQuotation": return "AQ";
            case "cashPurchase": return "CP";
            case "cashSale": return "CS";
            case "deliveryOrder": return "DO";
            case "goodsReceivedNote": return "GR";
            case "purchaseInvoice": return "PI";
            case "purchaseOrder": return "PO";
            case "purchaseReturn": return "PR";
            case "quotation": return "QT";
            case "salesCreditNote": return "CN";
            case "salesDebitNote": return "DN";
            case "salesInvoice": return "IV";
            case "salesOrder": return "SO";
            default: return "";
        }
    }

    /// <summary>
    /// Matches only the exact seven-parameter PartialTransfer signature: the transfer type, three
    /// strings, two decimals and a long. It returns null when the target lacks it.
    /// </summary>
    private static MethodInfo FindPartialTransferMethod(object target, Type transferFromType) {
        return target.GetType().GetMethod("PartialTransfer", BindingFlags.Public | BindingFlags.Instance, null, new[] { transferFromType, typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(long) }, null);
    }

    /// <summary>
    /// With no requested lines, every source row is selected in table order. Otherwise rows follow
    /// the request order, unmatched lines are dropped, and two lines that match the same row add it
    /// twice.
    /// </summary>
    private static List<DataRow> SelectPartialTransferRows(DataTable sourceDetails, IDictionary<string, object> command) {
        List<IDictionary<string, object>> requestedLines = InvoicingLineObjects(command);
        var rows = new List<DataRow>();
        if (requestedLines == null || requestedLines.Count == 0) {
            foreach (DataRow row in sourceDetails.Rows) rows.Add(row);
            return rows;
        }
        foreach (IDictionary<string, object> line in requestedLines) {
            DataRow row = FindSourceDetailRow(sourceDetails, line);
            if (row != null) rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Matching by detail key is tried first and compares DtlKey text case-insensitively. If that
    /// fails or the column is absent, a 1-based line number is used, so "2" selects Rows[1]. Zero,
    /// negative, non-numeric or out-of-range numbers give null.
    /// </summary>
    private static DataRow FindSourceDetailRow(DataTable sourceDetails, IDictionary<string, object> line) {
        string detailKey = LineOptional(line, "", "sourceDtlKey", "dtlKey", "DtlKey", "detailKey");
        if (!string.IsNullOrWhiteSpace(detailKey) && sourceDetails.Columns.Contains("DtlKey")) {
            foreach (DataRow row in sourceDetails.Rows) {
                if (string.Equals(Convert.ToString(row["DtlKey"]), detailKey, StringComparison.OrdinalIgnoreCase)) return row;
            }
        }
        string line1 = LineOptional(line, "", "sourceLineNo", "lineNo", "line", "rowNo", "index");
        int line1Number;
        if (int.TryParse(line1, NumberStyles.Integer, CultureInfo.InvariantCulture, out line1Number) && line1Number > 0 && line1Number <= sourceDetails.Rows.Count) {
            return sourceDetails.Rows[line1Number - 1];
        }
        return null;
    }

    /// <summary>
    /// Transfers one source row to the target and returns the SDK's boolean result. A missing
    /// DtlKey column throws. A DtlKey value that does not parse makes the method return false
    /// without calling the SDK.
    /// </summary>
    private bool InvokePartialTransferDetail(object target, MethodInfo partialTransfer, object transferFrom, string sourceDocNo, DataRow sourceRow, IDictionary<string, object> command) {
        DataTable table = sourceRow.Table;
        if (!table.Columns.Contains("DtlKey")) {
            throw new InvalidOperationException("Source detail table does not include DtlKey.");
        }
        long dtlKey;
        // NumberStyles.Any accepts more forms than the Integer style used for docKey, such as
        // surrounding currency or thousands symbols.
        if (!long.TryParse(Convert.ToString(sourceRow["DtlKey"]), NumberStyles.Any, CultureInfo.InvariantCulture, out dtlKey)) {
            return false;
        }
        string itemCode = TableValue(sourceRow, table, "ItemCode");
        string uom = TableValue(sourceRow, table, "UOM");
        string requestedQty = Optional(command, "qty", "");
        // The command-level "qty" overrides the quantity of every transferred row. Without it, the
        // row's Qty is used, and "1" when that cell is empty. For example, with row Qty "5" the
        // row transfers 5, but with command qty "2" every row transfers 2.
        decimal qty = string.IsNullOrWhiteSpace(requestedQty) ? ParseDecimal(string.IsNullOrEmpty(TableValue(sourceRow, table, "Qty")) ? "1" : TableValue(sourceRow, table, "Qty")) : ParseDecimal(requestedQty);
        // An empty FOCQty cell is treated as zero.
        decimal focQty = string.IsNullOrEmpty(TableValue(sourceRow, table, "FOCQty")) ? 0m : ParseDecimal(TableValue(sourceRow, table, "FOCQty"));
        return Convert.ToBoolean(Invoke(partialTransfer, target, transferFrom, sourceDocNo, itemCode, uom, qty, focQty, dtlKey), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The blocked result states that nothing was saved and lists the transfer methods the target
    /// does expose, so the caller can compare them with the signature that was expected.
    /// </summary>
    private IDictionary<string, object> GuardedPartialTransferBlocked(LinkedTransferFlowSpec flow, object target, string sourceDocNo) {
        return new Dictionary<string, object> {
            { "ok", false },
            { "blocked", true },
            { "code", "partialTransferNotSupported" },
            { "sourceDocument", flow.SourceDocument },
            { "targetDocument", flow.TargetDocument },
            { "fromDocNo", sourceDocNo },
            { "message", "TelroNex SDK did not expose the proven PartialTransfer signature for this target document. The connector did not save anything." },
            { "availableTransferMethods", TransferMethodNames(target) }
        };
    }
}
