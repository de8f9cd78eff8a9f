/*
 * Creates, cancels, deletes, edits and views invoicing documents in an SDK that is reached only
 * through reflection. Each operation resolves a command type from the spec's type name and creates
 * a command object for it. It then calls that object's methods by name (AddNew, CancelDocument,
 * Delete, Edit, View) and returns a dictionary describing the result. WithInvoicingProbeBlock can
 * wrap any of these operations so that a missing type or method becomes an ok=false "probeBlocked"
 * result instead of an exception. Header edits save through
 * SafeInvokeInvoicingSaveAfterDetailPatch, which turns a save failure into a blocked result only
 * when a detail-line patch was requested. The partial-transfer helpers find an exact
 * PartialTransfer overload, pick source detail rows from the command's lines and invoke the
 * transfer once per row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Builds a new document in a fixed order: header fields, then detail lines, then totals, then
    /// payment lines, then payment updates, and finally EndEdit. Save is called only when save is
    /// true. With save false the document goes through the same steps but is never saved, and the
    /// result name gets a "Validation" suffix.
    /// </summary>
    private IDictionary<string, object> BuildInvoicingDocument(IDictionary<string, object> command, bool save, InvoicingDocumentSpec spec) {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object invoice = this.CreateInvoicingCommand(commandType);
        // GetMethod with an exact parameter list returns null when no overload matches, so the ??
        // fallback can try the parameterless AddNew. If neither exists, the MissingMethodException
        // below is one of the two exception types WithInvoicingProbeBlock converts into a
        // probe-blocked result.
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new [] { typeof(bool) }, null) ??
            commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        // The one-parameter overload found above takes a bool, and it is always passed true.
        object doc = addNew.GetParameters().Length == 1 ? Invoke(addNew, invoice, new object[] { true }) : Invoke(addNew, invoice, null);

        SetProperty(doc, spec.PartyProperty, Required(command, spec.PartyCommandName));
        // A missing docDate defaults to today, written as an invariant yyyy-MM-dd string, so
        // ParseDate gets the same text format whether the date was supplied or defaulted.
        SetProperty(doc, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValueIfExists(doc, "DocNo", command, "docNo");
        SetPropertyIfCommandValueIfExists(doc, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(doc, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(doc, "YourPONo", command, "yourPONo");
        SetPropertyIfCommandValueIfExists(doc, "SupplierInvoiceNo", command, "supplierInvoiceNo");
        ApplyInvoicingHeaderFields(doc, command);
        // The write report is kept until the end, where AddNativeFieldWriteResult adds it to the
        // result together with the document.
        NativeFieldWriteReport nativeMasterFieldWrites = ApplyNativeMasterFields(doc, command);
        // The label passed for error reporting is the spec's result name followed by " header".
        ApplyObjectUdfValuesOrThrow(doc, command, spec.ResultName + " header");

        // PostToStock is set to true here only as a starting value; the bool returned by
        // AddInvoicingDetails overwrites it after the detail lines are added.
        SetPropertyIfExists(doc, "PostToStock", true);
        SetPropertyIfExists(doc, "PostToGL", true);
        SetPropertyIfExists(doc, "EnableZeroNetTotalChecking", true);
        // Picks the posting account from three cases. A purchase spec that requires an explicit
        // item account uses the purchase posting account. Any other purchase spec uses the default
        // purchase code. Sales specs use the sales posting account, which is the only case that
        // also reads the command.
        string accountCode = spec.IsPurchase && spec.RequiresExplicitItemAccount
            ? GetPurchaseInvoicingPostingAccountCode(invoice)
            : (spec.IsPurchase ? GetDefaultPurchaseCode(invoice) : GetSalesInvoicingPostingAccountCode(command, invoice));
        bool postToStock = AddInvoicingDetails(doc, command, spec.IsPurchase, accountCode, spec.RequiresExplicitItemAccount);
        SetPropertyIfExists(doc, "PostToStock", postToStock);
        // Both net-total method names are tried, and this runs before payment details are added.
        // The payment lines and the payment update calls that follow therefore run after the net
        // total has been recalculated.
        InvokeNoArgIfExists(doc, "CalcNetTotal");
        InvokeNoArgIfExists(doc, "RecalculateNetTotal");
        AddInvoicingPaymentDetails(doc, command);
        InvokeNoArgIfExists(doc, "UpdatePayment");
        InvokeNoArgIfExists(doc, "UpdateTotalPayment");
        InvokeNoArgIfExists(doc, "UpdatePaymentAmt");

        InvokeNoArgIfExists(doc, "EndEdit");
        if (save) {
            InvokeNoArg(doc, "Save");
        }

        // Most values are read back from the document as text. The party value is an exception: it
        // is echoed from the command rather than read from the document.
        var result = new Dictionary<string, object> {
            { "ok", true },
            { "name", save ? spec.ResultName : spec.ResultName + "Validation" },
            { "saved", save },
            { "docNo", GetPropertyText(doc, "DocNo") },
            { "docKey", GetPropertyText(doc, "DocKey") },
            { "cancelled", GetPropertyText(doc, "Cancelled") },
            { spec.PartyCommandName, Required(command, spec.PartyCommandName) },
            { "taxEntityID", GetPropertyText(doc, "TaxEntityID") },
            { "ref", GetPropertyText(doc, "Ref") },
            { "refNo2", GetPropertyText(doc, "RefNo2") },
            { "finalTotal", GetPropertyText(doc, "FinalTotal") },
            { "netTotal", GetPropertyText(doc, "NetTotal") },
            { "total", GetPropertyText(doc, "Total") },
            { "detailCount", GetPropertyText(doc, "DetailCount") }
        };
        if (spec.IsPurchase) {
            result["supplierInvoiceNo"] = GetPropertyText(doc, "SupplierInvoiceNo");
            // Three property spellings are tried in turn, and the first non-empty value wins.
            result["supplierDONo"] = FirstNonEmpty(GetPropertyText(doc, "SupplierDONo"), GetPropertyText(doc, "SupplierDoNo"), GetPropertyText(doc, "SupplierDeliveryOrderNo"));
        } else {
            // The sales agent comes from the document first and falls back to the command's
            // salesAgent and then salesAgentCode values.
            result["salesAgent"] = FirstNonEmpty(GetPropertyText(doc, "SalesAgent"), Optional(command, "salesAgent", ""), Optional(command, "salesAgentCode", ""));
            result["deliverAddress1"] = FirstNonEmpty(GetPropertyText(doc, "DeliverAddress1"), GetPropertyText(doc, "DeliverAddr1"), GetPropertyText(doc, "DeliveryAddress1"), GetPropertyText(doc, "DeliveryAddr1"), Optional(command, "deliverAddress1", ""), Optional(command, "deliveryAddress1", ""), Optional(command, "deliverAddr1", ""), Optional(command, "deliveryAddr1", ""));
            // Only document properties are used here. An address that came only from the command
            // therefore shows up in deliverAddress1 but not in deliverAddress1FromDocument, so a
            // caller can tell whether the document itself holds the address.
            result["deliverAddress1FromDocument"] = FirstNonEmpty(GetPropertyText(doc, "DeliverAddress1"), GetPropertyText(doc, "DeliverAddr1"), GetPropertyText(doc, "DeliveryAddress1"), GetPropertyText(doc, "DeliveryAddr1"));
        }
        AddRequestedUdfValues(result, doc, command);
        AddNativeFieldWriteResult(result, nativeMasterFieldWrites, doc);
        // Line items come from the document's detail table, and payment line items are added
        // separately afterwards.
        AddLineItems(result, FindDetailTable(doc));
        AddInvoicingPaymentLineItems(result, doc);
        return result;
    }

    /// <summary>
    /// Only TypeLoadException and MissingMethodException are converted into a probe-blocked result;
    /// every other exception from the action propagates unchanged.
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
    /// The result has ok=false and probeBlocked=true. It carries the exception's full type name and
    /// message next to a fixed explanation.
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
    /// When both docKey and docNo are supplied, docKey takes precedence. A docKey must parse as a
    /// whole Int64, otherwise a FormatException is thrown before any SDK call. The matching
    /// CancelDocument overload receives the configured user as its second argument. The document is
    /// then loaded again so its Cancelled state can be reported.
    /// </summary>
    private IDictionary<string, object> CancelInvoicingDocument(IDictionary<string, object> command, InvoicingDocumentSpec spec) {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object invoice = this.CreateInvoicingCommand(commandType);

        string docKey = Optional(command, "docKey", "");
        string docNo = Optional(command, "docNo", "");
        if (String.IsNullOrWhiteSpace(docKey) && String.IsNullOrWhiteSpace(docNo)) {
            throw new InvalidOperationException("Missing command value: docNo or docKey");
        }

        object doc;
        if (!String.IsNullOrWhiteSpace(docKey)) {
            long dockey;
            if (!Int64.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out dockey)) {
                throw new FormatException(spec.ResultName + " docKey must be a whole number.");
            }
            // The long overload is looked up only on the docKey path, so a type that lacks it
            // fails here even when a CancelDocument(string,string) overload exists.
            MethodInfo cancelDocument = commandType.GetMethod("CancelDocument", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long), typeof(string) }, null);
            if (cancelDocument == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(long,string)");
            Invoke(cancelDocument, invoice, new object[] { dockey, config.User });
        } else {
            MethodInfo cancelDocument = commandType.GetMethod("CancelDocument", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string), typeof(string) }, null);
            if (cancelDocument == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(string,string)");
            Invoke(cancelDocument, invoice, new object[] { docNo, config.User });
        }

        // docKey already passed the parse check above, so this second TryParse yields the same
        // value and its result is not checked.
        if (!String.IsNullOrWhiteSpace(docKey)) {
            long dockey;
            Int64.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out dockey);
            MethodInfo view = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (view == null) throw new MissingMethodException(commandType.FullName, "View(long)");
            doc = Invoke(view, invoice, new object[] { dockey });
        } else {
            doc = ViewDocument(commandType, invoice, docNo);
        }
        // The cancel call has already run when this exception is thrown, so the error reports a
        // failed reload, not an uncancelled document.
        if (doc == null) {
            throw new InvalidOperationException("TelroNex document was not found after cancel: " + FirstNonEmpty(docNo, docKey));
        }

        // Unlike the build path, the party value here is read from the document through the spec's
        // party property.
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", spec.ResultName + "Cancellation" },
            { "operationUsed", "CancelDocument" },
            { "cancelled", GetPropertyText(doc, "Cancelled") },
            { "docNo", GetPropertyText(doc, "DocNo") },
            { "docKey", GetPropertyText(doc, "DocKey") },
            { spec.PartyCommandName, GetPropertyText(doc, spec.PartyProperty) }
        };
    }

    /// <summary>
    /// Uses the same docKey-over-docNo precedence and docKey validation as cancelling. Nothing is
    /// read back after Delete, so docNo and docKey in the result are echoed exactly as supplied,
    /// and either one may be empty.
    /// </summary>
    private IDictionary<string, object> DeleteInvoicingDocument(IDictionary<string, object> command, InvoicingDocumentSpec spec) {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object invoice = this.CreateInvoicingCommand(commandType);

        string docKey = Optional(command, "docKey", "");
        string docNo = Optional(command, "docNo", "");
        if (String.IsNullOrWhiteSpace(docKey) && String.IsNullOrWhiteSpace(docNo)) {
            throw new InvalidOperationException("Missing command value: docNo or docKey");
        }

        if (!String.IsNullOrWhiteSpace(docKey)) {
            long dockey;
            if (!Int64.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out dockey)) {
                throw new FormatException(spec.ResultName + " docKey must be a whole number.");
            }
            MethodInfo delete = commandType.GetMethod("Delete", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (delete == null) throw new MissingMethodException(commandType.FullName, "Delete(long)");
            Invoke(delete, invoice, new object[] { dockey });
        } else {
            MethodInfo delete = commandType.GetMethod("Delete", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (delete == null) throw new MissingMethodException(commandType.FullName, "Delete(string)");
            Invoke(delete, invoice, new object[] { docNo });
        }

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
    /// with no dot is returned as it is.
    /// </summary>
    private static string InvoicingCommandTypeShortName(string commandTypeName) {
        int lastDot = commandTypeName.LastIndexOf('.');
        // A name ending in a dot gives an empty string, because the substring starts past the last
        // character.
        return lastDot >= 0 ? commandTypeName.Substring(lastDot + 1) : commandTypeName;
    }

    /// <summary>
    /// Inserts a hyphen wherever a lowercase letter or digit is followed by an uppercase letter,
    /// then lowercases the whole string. For example, "salesCreditNote" becomes
    /// "sales-credit-note". A run of capitals is not split, so "NoteXML" becomes "note-xml".
    /// </summary>
    private static string KebabInvoicingResultName(string resultName) {
        return System.Text.RegularExpressions.Regex.Replace(resultName, "([a-z0-9])([A-Z])", "$1-$2").ToLowerInvariant();
    }

    /// <summary>
    /// Opens an existing document through Edit(string), so only docNo is accepted here, not docKey.
    /// Header values are applied, then the detail patch, then the save sequence. If the save is
    /// blocked, the blocked result is returned in place of the normal one.
    /// </summary>
    private IDictionary<string, object> UpdateInvoicingHeaderDocument(IDictionary<string, object> command, InvoicingDocumentSpec spec) {
        Type commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        object invoice = this.CreateInvoicingCommand(commandType);

        MethodInfo edit = commandType.GetMethod("Edit", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        if (edit == null) throw new MissingMethodException(commandType.FullName, "Edit(string)");

        string docNo = Required(command, "docNo");
        object doc = Invoke(edit, invoice, new object[] { docNo });
        if (doc == null) {
            throw new InvalidOperationException("TelroNex document was not found or cannot be edited: " + docNo);
        }

        SetPropertyIfCommandValueIfExists(doc, "DocDate", command, "docDate");
        SetPropertyIfCommandValueIfExists(doc, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(doc, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(doc, "YourPONo", command, "yourPONo");
        ApplyInvoicingHeaderFields(doc, command);
        NativeFieldWriteReport nativeMasterFieldWrites = ApplyNativeMasterFields(doc, command);
        // The "requested" flag in this patch result decides two things: whether a save failure is
        // reported as blocked, and which updatedFields label the result gets.
        IDictionary<string, object> detailEdit = ApplyInvoicingDetailPatch(doc, command, spec);

        IDictionary<string, object> saveBlocked = SafeInvokeInvoicingSaveAfterDetailPatch(doc, detailEdit, spec, docNo);
        if (saveBlocked != null) {
            return saveBlocked;
        }

        // Both phone1 and phone come from Phone1, and contact falls back to Attention when Contact
        // is empty.
        var result = new Dictionary<string, object> {
            { "ok", true },
            { "name", spec.ResultName + "HeaderUpdate" },
            { "saved", true },
            { "docNo", GetPropertyText(doc, "DocNo") },
            { "docKey", GetPropertyText(doc, "DocKey") },
            { spec.PartyCommandName, GetPropertyText(doc, spec.PartyProperty) },
            { "taxEntityID", GetPropertyText(doc, "TaxEntityID") },
            { "attention", GetPropertyText(doc, "Attention") },
            { "contact", FirstNonEmpty(GetPropertyText(doc, "Contact"), GetPropertyText(doc, "Attention")) },
            { "phone1", GetPropertyText(doc, "Phone1") },
            { "phone", GetPropertyText(doc, "Phone1") },
            { "deliverContact", GetPropertyText(doc, "DeliverContact") },
            { "deliverPhone1", GetPropertyText(doc, "DeliverPhone1") },
            { "ref", GetPropertyText(doc, "Ref") },
            { "refNo2", GetPropertyText(doc, "RefNo2") },
            { "yourRef", GetPropertyText(doc, "YourRef") },
            { "supplierInvoiceNo", GetPropertyText(doc, "SupplierInvoiceNo") },
            { "supplierDONo", FirstNonEmpty(GetPropertyText(doc, "SupplierDONo"), GetPropertyText(doc, "SupplierDoNo"), GetPropertyText(doc, "SupplierDeliveryOrderNo")) },
            { "detailCount", GetPropertyText(doc, "DetailCount") },
            { "total", GetPropertyText(doc, "Total") },
            { "netTotal", GetPropertyText(doc, "NetTotal") },
            { "finalTotal", GetPropertyText(doc, "FinalTotal") },
            { "detailEdit", detailEdit },
            { "updatedFields", detailEdit["requested"] is bool && (bool)detailEdit["requested"] ? "header/contact+lines" : "header/contact" }
        };
        AddNativeFieldWriteResult(result, nativeMasterFieldWrites, doc);
        AddLineItems(result, FindDetailTable(doc));
        return result;
    }

    /// <summary>
    /// Runs the same total and payment recalculation, EndEdit and Save sequence used when building,
    /// and returns null on success. If it fails and no detail patch was requested, the exception is
    /// rethrown with "throw;", keeping its stack trace, so header-only failures still surface as
    /// exceptions.
    /// </summary>
    private IDictionary<string, object> SafeInvokeInvoicingSaveAfterDetailPatch(object document, IDictionary<string, object> detailEdit, InvoicingDocumentSpec spec, string docNo) {
        try {
            InvokeNoArgIfExists(document, "CalcNetTotal");
            InvokeNoArgIfExists(document, "RecalculateNetTotal");
            InvokeNoArgIfExists(document, "UpdatePayment");
            InvokeNoArgIfExists(document, "UpdateTotalPayment");
            InvokeNoArgIfExists(document, "UpdatePaymentAmt");
            InvokeNoArgIfExists(document, "EndEdit");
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
    /// The flag must be a boxed bool equal to true. A null dictionary, a missing key or a non-bool
    /// value such as the string "true" all count as not requested.
    /// </summary>
    private static bool DetailPatchWasRequested(IDictionary<string, object> detailEdit) {
        object requested;
        return detailEdit != null && detailEdit.TryGetValue("requested", out requested) && requested is bool && (bool)requested;
    }

    /// <summary>
    /// The result has ok=false and blocked=true, plus a fixed code that callers can match on. It
    /// also includes the detail patch report and the exception's type and message.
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

    private IDictionary<string, object> TransferSalesDocument(IDictionary<string, object> command, InvoicingDocumentSpec targetSpec, string transferFromName, string resultName) {
        // The transfer-source type is resolved by a fixed name, so a missing type throws here
        // before any transfer work starts.
        Type transferFromType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Sales.TransferFrom");
        return TransferInvoicingDocument(command, targetSpec, transferFromType, transferFromName, resultName, true, null);
    }

    private object ViewInvoicingDocument(string documentName, string docNo) {
        string commandTypeName = DocumentCommandTypeName(documentName);
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object invoice = this.CreateInvoicingCommand(commandType);
        // View(string) is preferred, and Edit(string) is used only when View is absent. A null
        // return from the chosen method is treated as not found.
        MethodInfo view = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null)
            ?? commandType.GetMethod("Edit", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
        if (view == null) throw new MissingMethodException(commandType.FullName, "View(string) or Edit(string)");
        object doc = Invoke(view, invoice, new object[] { docNo });
        if (doc == null) {
            throw new InvalidOperationException("TelroNex document was not found: " + docNo);
        }
        return doc;
    }

    private static string DocumentCommandTypeName(string documentName) {
        // Matching runs on the normalized name, so "Sales Invoice", "sales-invoice" and
        // "SALESINVOICE" all select the sales invoice command. "invoice" is an alias for it, and
        // "grn" and "goodsreceivenote" are aliases for the goods received note. Any other name
        // throws an ArgumentException.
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
            default: throw new ArgumentException("Unsupported TelroNex document: " + documentName);
        }
    }

    /// <summary>
    /// Lowercases with the invariant culture and keeps only letters and digits, and null is treated
    /// as empty. For example, "Goods-Received Note" becomes "goodsreceivednote".
    /// char.IsLetterOrDigit also keeps non-ASCII letters.
    /// </summary>
    private static string NormalizeDocumentName(string value) {
        var sb = new StringBuilder();
        string lower = (value ?? "").ToLowerInvariant();
        for (int i = 0; i < lower.Length; i++) {
            char ch = lower[i];
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Unlike DocumentCommandTypeName, this matches exact camelCase names with no normalization, so
    /// "SalesInvoice" or "invoice" fall through to the empty-string default.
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
    /// Matches only a public instance overload with exactly these seven parameter types, in this
    /// order; any other shape gives null.
    /// </summary>
    private static MethodInfo FindPartialTransferMethod(object target, Type transferFromType) {
        return target.GetType().GetMethod("PartialTransfer", BindingFlags.Instance | BindingFlags.Public, null,
            new[] { transferFromType, typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(long) }, null);
    }

    /// <summary>
    /// When the command has no lines, every source row is returned in table order. Otherwise rows
    /// are matched line by line: lines that match nothing are skipped silently, and two lines that
    /// point at the same row add it twice.
    /// </summary>
    private static List<DataRow> SelectPartialTransferRows(DataTable sourceDetails, IDictionary<string, object> command) {
        List<IDictionary<string, object>> lines = InvoicingLineObjects(command);
        var rows = new List<DataRow>();
        if (lines == null || lines.Count == 0) {
            foreach (DataRow row in sourceDetails.Rows) rows.Add(row);
            return rows;
        }

        foreach (IDictionary<string, object> line in lines) {
            DataRow row = FindSourceDetailRow(sourceDetails, line);
            if (row != null) rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Tries a detail key first, compared as text ignoring case, and only when the table has a
    /// DtlKey column. If no row matches the key, it falls through to a 1-based line number. For
    /// example, with three rows, a lineNo of "2" returns Rows[1], while "0" or "4" returns null.
    /// </summary>
    private static DataRow FindSourceDetailRow(DataTable sourceDetails, IDictionary<string, object> line) {
        string dtlKey = LineOptional(line, "", "sourceDtlKey", "dtlKey", "DtlKey", "detailKey");
        if (!String.IsNullOrWhiteSpace(dtlKey) && sourceDetails.Columns.Contains("DtlKey")) {
            foreach (DataRow row in sourceDetails.Rows) {
                if (String.Equals(Convert.ToString(row["DtlKey"]), dtlKey, StringComparison.OrdinalIgnoreCase)) return row;
            }
        }

        string lineNo = LineOptional(line, "", "sourceLineNo", "lineNo", "line", "rowNo", "index");
        int sourceLineNo;
        if (int.TryParse(lineNo, NumberStyles.Integer, CultureInfo.InvariantCulture, out sourceLineNo) && sourceLineNo > 0 && sourceLineNo <= sourceDetails.Rows.Count) {
            return sourceDetails.Rows[sourceLineNo - 1];
        }

        return null;
    }

    /// <summary>
    /// A table without a DtlKey column throws. A DtlKey value that does not parse as Int64 under
    /// NumberStyles.Any returns false without calling PartialTransfer, so that row is simply not
    /// transferred.
    /// </summary>
    private bool InvokePartialTransferDetail(object target, MethodInfo partialTransfer, object transferFrom, string sourceDocNo, DataRow sourceRow, IDictionary<string, object> command) {
        DataTable sourceTable = sourceRow.Table;
        if (!sourceTable.Columns.Contains("DtlKey")) {
            throw new InvalidOperationException("Source detail table does not include DtlKey.");
        }
        long dtlKey;
        if (!Int64.TryParse(Convert.ToString(sourceRow["DtlKey"]), NumberStyles.Any, CultureInfo.InvariantCulture, out dtlKey)) {
            return false;
        }

        string itemCode = TableValue(sourceRow, sourceTable, "ItemCode");
        string uom = TableValue(sourceRow, sourceTable, "UOM");
        string qtyText = Optional(command, "qty", "");
        // The command-level qty applies to every transferred row. For example, qty "5" sends 5 for
        // each selected row. When qty is blank, the source row's Qty is used, or 1 if that cell is
        // empty.
        decimal qty = String.IsNullOrWhiteSpace(qtyText)
            ? ParseDecimal(String.IsNullOrEmpty(TableValue(sourceRow, sourceTable, "Qty")) ? "1" : TableValue(sourceRow, sourceTable, "Qty"))
            : ParseDecimal(qtyText);
        // An empty FOCQty cell gives 0.
        decimal focQty = String.IsNullOrEmpty(TableValue(sourceRow, sourceTable, "FOCQty")) ? 0 : ParseDecimal(TableValue(sourceRow, sourceTable, "FOCQty"));

        object result = Invoke(partialTransfer, target, new object[] { transferFrom, sourceDocNo, itemCode, uom, qty, focQty, dtlKey });
        // The SDK's return value is converted to bool with the invariant culture and reported as
        // this row's transfer outcome.
        return Convert.ToBoolean(result, CultureInfo.InvariantCulture);
    }
}
