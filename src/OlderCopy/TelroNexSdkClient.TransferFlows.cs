/*
 * Creates sales and purchase documents in the accounting SDK by copying lines from an existing
 * source document, using reflection on SDK types that are resolved by name at run time. A command
 * dictionary picks one of a fixed table of linked-document flows. A transfer then creates a blank
 * document through the command type's AddNew and fills its header from the command. It copies
 * lines with FullTransfer, or row by row with PartialTransfer, then recalculates, saves and
 * returns a result dictionary with the line items. When a reverse transfer cannot be done, a
 * separate path returns a blocked result without saving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Builds a fixed failure result and touches no SDK state, so the caller learns that nothing
    /// was saved. The only value it works out is the list of transfer-related method names on
    /// target, which lets the caller see which methods the document actually exposes. targetDocNo
    /// is only echoed back.
    /// </summary>
    IDictionary<string, object> GuardedReverseTransferBlocked(LinkedTransferFlowSpec flow, object target, string targetDocNo) {
        return new Dictionary<string, object> {
            { "ok", false },
            { "blocked", true },
            { "code", "reverseTransferNotProven" },
            { "sourceDocument", flow.SourceDocument },
            { "targetDocument", flow.TargetDocument },
            { "targetDocNo", targetDocNo },
            { "message", "Correct TelroNex process is reverse then partial transfer, but a safe reverse/untransfer SDK method has not been proven for this document flow. The connector did not save anything." },
            { "availableTransferMethods", TransferMethodNames(target) }
        };
    }

    /// <summary>
    /// Scans the public instance methods of the runtime type, inherited ones included, and keeps
    /// every name containing "Transfer" or "Reverse" in any letter case, so "Untransfer" matches
    /// too. An overloaded method appears once per overload. A null target throws before any scan.
    /// </summary>
    static object[] TransferMethodNames(object target) {
        var names = new List<object>();
        foreach (var method in target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
            if (method.Name.IndexOf("Transfer", StringComparison.OrdinalIgnoreCase) >= 0 || method.Name.IndexOf("Reverse", StringComparison.OrdinalIgnoreCase) >= 0) {
                names.Add(method.Name);
            }
        }
        return names.ToArray();
    }

    /// <summary>
    /// Both document names accept several command key aliases. When only one side is given, the
    /// other side acts as a wildcard, and the first flow in table order that fits is returned. For
    /// example, if only a source matching the quotation flows is given, QuotationToSalesOrder wins
    /// because it comes first in LinkedTransferFlows.
    /// </summary>
    LinkedTransferFlowSpec FindLinkedTransferFlow(IDictionary<string, object> command) {
        var fromDocument = OptionalAny(command, new[] { "fromDocument", "sourceDocument", "sourceDocType" }, "");
        var toDocument = OptionalAny(command, new[] { "toDocument", "targetDocument", "document", "targetDocType" }, "");
        // The flow name is consulted only when both document names are empty. If it matches
        // nothing, the flow is reported as unsupported.
        if (string.IsNullOrWhiteSpace(fromDocument) && string.IsNullOrWhiteSpace(toDocument)) {
            var flow = OptionalAny(command, new[] { "flow", "workflow" }, "");
            foreach (var candidate in LinkedTransferFlows()) {
                if (string.Equals(NormalizeDocumentName(candidate.Name), NormalizeDocumentName(flow), StringComparison.OrdinalIgnoreCase)) return candidate;
            }
            // The message includes the flow text as given, which may be empty when neither flow
            // key was supplied.
            throw new ArgumentException("Unsupported linked document flow: " + flow);
        }
        foreach (var candidate in LinkedTransferFlows()) {
            // An empty side skips its comparison, so a request naming only a target document
            // matches on the target alone. Both sides are normalized before the case-insensitive
            // comparison.
            if ((string.IsNullOrWhiteSpace(fromDocument) || string.Equals(NormalizeDocumentName(candidate.SourceDocument), NormalizeDocumentName(fromDocument), StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrWhiteSpace(toDocument) || string.Equals(NormalizeDocumentName(candidate.TargetDocument), NormalizeDocumentName(toDocument), StringComparison.OrdinalIgnoreCase))) {
                return candidate;
            }
        }
        throw new ArgumentException("Unsupported linked document flow: " + fromDocument + " -> " + toDocument);
    }

    /// <summary>
    /// Order matters because FindLinkedTransferFlow returns the first match, so moving an entry can
    /// change which flow a one-sided request resolves to. A new array is built on each call.
    /// </summary>
    static LinkedTransferFlowSpec[] LinkedTransferFlows() {
        return new[] {
            LinkedTransferFlowSpec.QuotationToSalesOrder(),
            LinkedTransferFlowSpec.QuotationToDeliveryOrder(),
            LinkedTransferFlowSpec.QuotationToSalesInvoice(),
            LinkedTransferFlowSpec.SalesOrderToDeliveryOrder(),
            LinkedTransferFlowSpec.SalesOrderToSalesInvoice(),
            LinkedTransferFlowSpec.DeliveryOrderToSalesInvoice(),
            LinkedTransferFlowSpec.SalesInvoiceToSalesCreditNote(),
            LinkedTransferFlowSpec.PurchaseOrderToGoodsReceivedNote(),
            LinkedTransferFlowSpec.PurchaseOrderToPurchaseInvoice(),
            LinkedTransferFlowSpec.GoodsReceivedNoteToPurchaseInvoice(),
            LinkedTransferFlowSpec.PurchaseInvoiceToPurchaseReturn()
        };
    }

    /// <summary>
    /// Purchase-side entry point. It resolves the purchase TransferFrom enum type by name and
    /// passes isSales false and a null party, so the party is always read from the source document
    /// named by fromDocNo.
    /// </summary>
    IDictionary<string, object> TransferPurchaseDocument(IDictionary<string, object> command, InvoicingDocumentSpec targetSpec, string transferFromName, string resultName) {
        var transferFromType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Purchase.TransferFrom");
        return TransferInvoicingDocument(command, targetSpec, transferFromType, transferFromName, resultName, false, null);
    }

    /// <summary>
    /// Runs the full-transfer sequence: create a blank document, set the party and header fields,
    /// copy every line from the source with FullTransfer, apply the optional purchase account
    /// fallback, recalculate, save, and report. Any failure throws before Save, so a rejected
    /// transfer leaves nothing saved.
    /// </summary>
    IDictionary<string, object> TransferInvoicingDocument(
        IDictionary<string, object> command,
        InvoicingDocumentSpec targetSpec,
        Type transferFromType,
        string transferFromName,
        string resultName,
        bool isSales,
        string partyValue) {
        var commandType = TelroNexAssemblyLoader.RequireType(targetSpec.CommandTypeName);
        var commandContext = CreateInvoicingCommand(commandType);
        // The AddNew(bool) overload is preferred and called with true. The parameterless AddNew is
        // the fallback, and having neither throws.
        var addNew = commandType.GetMethod("AddNew", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(bool) }, null)
            ?? commandType.GetMethod("AddNew", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        object doc = addNew.GetParameters().Length == 1 ? Invoke(addNew, commandContext, new object[] { true }) : Invoke(addNew, commandContext, null);

        // With no party supplied, the source document is opened and its party property is read, so
        // the new document takes the same party as its source.
        if (string.IsNullOrEmpty(partyValue)) {
            object source = ViewTransferSourceDocument(isSales, transferFromName, Required(command, "fromDocNo"));
            partyValue = GetPropertyText(source, targetSpec.PartyProperty);
        }

        SetProperty(doc, targetSpec.PartyProperty, partyValue);
        SetPropertyIfCommandValue(doc, "DocDate", command, "docDate");
        SetPropertyIfCommandValue(doc, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(doc, "Description", command, "description");
        SetPropertyIfCommandValue(doc, "Ref", command, "ref");
        // Runs after the party has been set above, so a party value in the command overrides the
        // one copied from the source document.
        SetPropertyIfCommandValue(doc, targetSpec.PartyProperty, command, targetSpec.PartyCommandName);
        ApplyInvoicingHeaderFields(doc, command);
        // These flags are set only when the document type exposes them. Types without them are
        // left unchanged.
        SetPropertyIfExists(doc, "PostToStock", true);
        SetPropertyIfExists(doc, "PostToGL", true);
        SetPropertyIfExists(doc, "EnableZeroNetTotalChecking", true);

        var transferOptionType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.FullTransferOption");
        // Enum.Parse is case-sensitive and throws ArgumentException for names that are not
        // members. The transfer option defaults to FullDetails when the command leaves it out.
        var transferFrom = Enum.Parse(transferFromType, transferFromName);
        var transferOption = Enum.Parse(transferOptionType, Optional(command, "transferOption", "FullDetails"));
        // The lookup needs an exact signature. FullTransfer takes an array of source numbers, and
        // here the array holds only the one fromDocNo.
        var transferFullMethod = doc.GetType().GetMethod(
            "FullTransfer",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
            null,
            new[] { typeof(string[]), transferFromType, transferOptionType },
            null);
        if (transferFullMethod == null) throw new MissingMethodException(doc.GetType().FullName, "FullTransfer(string[],TransferFrom,FullTransferOption)");
        var transferred = Convert.ToBoolean(Invoke(transferFullMethod, doc, new object[] {
            new[] { Required(command, "fromDocNo") },
            transferFrom,
            transferOption
        }), CultureInfo.InvariantCulture);
        // A false result stops the run before any totals are computed or Save is called.
        if (!transferred) throw new InvalidOperationException("Source document could not be transferred: " + Required(command, "fromDocNo"));

        // Runs after FullTransfer, once the source lines have been copied into the document, and
        // only for purchase specs that demand an explicit item account.
        if (targetSpec.IsPurchase && targetSpec.RequiresExplicitItemAccount) {
            ApplyPurchaseInvoicingPostingAccountFallback(doc, GetDefaultPurchaseCode(commandContext), GetPurchaseInvoicingPostingAccountCode(commandContext));
        }

        // Each recalculation step runs only if the document has it. Save is called through
        // InvokeNoArg rather than the IfExists variant, and it comes last so that the saved totals
        // include every copied line.
        InvokeNoArgIfExists(doc, "CalcNetTotal");
        InvokeNoArgIfExists(doc, "RecalculateNetTotal");
        InvokeNoArgIfExists(doc, "EndEdit");
        InvokeNoArg(doc, "Save");
        // All values are read back as text after Save. The party is stored under the spec's
        // command name, so the response uses the same key the caller used for input.
        var result = new Dictionary<string, object> {
            { "ok", true },
            { "name", resultName },
            { "transferred", transferred },
            { "saved", true },
            { "fromDocNo", Required(command, "fromDocNo") },
            { "docNo", GetPropertyText(doc, "DocNo") },
            { "docKey", GetPropertyText(doc, "DocKey") },
            { targetSpec.PartyCommandName, GetPropertyText(doc, targetSpec.PartyProperty) },
            { "detailCount", GetPropertyText(doc, "DetailCount") },
            { "finalTotal", GetPropertyText(doc, "FinalTotal") },
            { "netTotal", GetPropertyText(doc, "NetTotal") },
            { "total", GetPropertyText(doc, "Total") }
        };
        AddLineItems(result, FindDetailTable(doc));
        return result;
    }

    /// <summary>
    /// Builds a purchase order from a sales order by calling PartialTransfer once per sales order
    /// detail row. The creditor code must come from the command because the source is a sales
    /// document and no creditor is read from it.
    /// </summary>
    IDictionary<string, object> TransferSalesOrderToPurchaseOrderUsingDetailTransfer(IDictionary<string, object> command) {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand");
        var commandContext = CreateInvoicingCommand(commandType);
        var addNew = commandType.GetMethod("AddNew", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(bool) }, null)
            ?? commandType.GetMethod("AddNew", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        object doc = addNew.GetParameters().Length == 1 ? Invoke(addNew, commandContext, new object[] { true }) : Invoke(addNew, commandContext, null);

        SetProperty(doc, "CreditorCode", Required(command, "creditorCode"));
        SetPropertyIfCommandValue(doc, "DocDate", command, "docDate");
        SetPropertyIfCommandValue(doc, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(doc, "Description", command, "description");
        SetPropertyIfCommandValue(doc, "Ref", command, "ref");
        ApplyInvoicingHeaderFields(doc, command);
        SetPropertyIfExists(doc, "PostToStock", true);
        SetPropertyIfExists(doc, "PostToGL", true);
        SetPropertyIfExists(doc, "EnableZeroNetTotalChecking", true);

        // The sales order is opened as a sales document. A missing or empty detail table throws
        // before any line is transferred and before anything is saved.
        object salesOrder = ViewTransferSourceDocument(true, "SalesOrder", Required(command, "fromDocNo"));
        var sourceDetails = FindDetailTable(salesOrder);
        if (sourceDetails == null || sourceDetails.Rows.Count == 0) {
            throw new InvalidOperationException("Sales order has no detail rows to transfer: " + Required(command, "fromDocNo"));
        }

        var transferFromType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Purchase.TransferFrom");
        var transferFrom = Enum.Parse(transferFromType, "SalesOrder");
        // The exact signature is required: source kind, source number, item code, UOM, quantity,
        // free quantity and detail key.
        var partialTransferMethod = doc.GetType().GetMethod(
            "PartialTransfer",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
            null,
            new[] { transferFromType, typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(long) },
            null);
        if (partialTransferMethod == null) throw new MissingMethodException(doc.GetType().FullName, "PartialTransfer(TransferFrom,string,string,string,decimal,decimal,long)");

        int transferredRows = 0;
        foreach (DataRow row in sourceDetails.Rows) {
            // This check is only reached when rows exist, and it throws on the first row if the
            // table has no DtlKey column.
            if (!sourceDetails.Columns.Contains("DtlKey")) {
                throw new InvalidOperationException("Sales order detail table does not include DtlKey.");
            }
            long detKey;
            // A row whose DtlKey does not parse as a long is skipped without error; a null value
            // becomes empty text and is skipped too. NumberStyles.Any accepts padded text, so " 42
            // " parses as 42.
            if (!long.TryParse(Convert.ToString(row["DtlKey"]), NumberStyles.Any, CultureInfo.InvariantCulture, out detKey)) {
                continue;
            }
            var itemCode = TableValue(row, sourceDetails, "ItemCode");
            var uom = TableValue(row, sourceDetails, "UOM");
            // A qty in the command replaces every row's own quantity. With qty "2" and source rows
            // of 5 and 3, both rows transfer 2. Without it, each row's Qty is used, and an empty
            // one becomes 1.
            var qty = Has(command, "qty") ? ParseDecimal(Required(command, "qty")) : ParseDecimal(string.IsNullOrEmpty(TableValue(row, sourceDetails, "Qty")) ? "1" : TableValue(row, sourceDetails, "Qty"));
            // An empty FOCQty means no free quantity and is passed as zero.
            var focQty = string.IsNullOrEmpty(TableValue(row, sourceDetails, "FOCQty")) ? 0m : ParseDecimal(TableValue(row, sourceDetails, "FOCQty"));
            var transferred = Convert.ToBoolean(Invoke(partialTransferMethod, doc, new object[] {
                transferFrom,
                Required(command, "fromDocNo"),
                itemCode,
                uom,
                qty,
                focQty,
                detKey
            }), CultureInfo.InvariantCulture);
            // Only rows that PartialTransfer accepted are counted; rejected rows are not reported
            // one by one.
            if (transferred) {
                transferredRows++;
            }
        }
        // If every row was skipped or rejected, the run throws before Save, so no empty purchase
        // order is stored.
        if (transferredRows == 0) {
            throw new InvalidOperationException("No transferable sales order detail rows were found: " + Required(command, "fromDocNo"));
        }

        InvokeNoArgIfExists(doc, "CalcNetTotal");
        InvokeNoArgIfExists(doc, "RecalculateNetTotal");
        InvokeNoArgIfExists(doc, "EndEdit");
        InvokeNoArg(doc, "Save");
        // transferredRows counts the calls that succeeded, while detailCount is read from the
        // saved document, so the two can differ.
        var result = new Dictionary<string, object> {
            { "ok", true },
            { "name", "salesOrderToPurchaseOrder" },
            { "transferred", true },
            { "saved", true },
            { "fromDocNo", Required(command, "fromDocNo") },
            { "docNo", GetPropertyText(doc, "DocNo") },
            { "docKey", GetPropertyText(doc, "DocKey") },
            { "creditorCode", GetPropertyText(doc, "CreditorCode") },
            { "detailCount", GetPropertyText(doc, "DetailCount") },
            { "transferredRows", transferredRows },
            { "finalTotal", GetPropertyText(doc, "FinalTotal") },
            { "netTotal", GetPropertyText(doc, "NetTotal") },
            { "total", GetPropertyText(doc, "Total") }
        };
        AddLineItems(result, FindDetailTable(doc));
        return result;
    }

    /// <summary>
    /// Copies optional header values from the command onto whichever property spelling the document
    /// type has. Each call pairs candidate property names with accepted command keys, and a field
    /// is left untouched when no key holds a non-empty value.
    /// </summary>
    static void ApplyInvoicingHeaderFields(object document, IDictionary<string, object> command) {
        SetFirstExistingPropertyFromCommand(document, command, new[] { "DebtorName", "CreditorName", "CompanyName", "PartyName" }, new[] { "debtorName", "creditorName", "companyName", "partyName" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Attention", "Attn", "Contact", "ContactPerson" }, new[] { "attention", "contact", "contactPerson", "attn" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Phone1", "Phone", "Tel", "Tel1" }, new[] { "phone1", "phone", "tel", "telephone" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Phone2", "Tel2" }, new[] { "phone2", "mobile", "mobilePhone" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Fax1", "Fax", "FaxNo" }, new[] { "fax1", "fax", "faxNo" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "EmailAddress", "Email" }, new[] { "emailAddress", "email" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Address1", "Addr1" }, new[] { "address1", "addr1", "billingAddress1" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Address2", "Addr2" }, new[] { "address2", "addr2", "billingAddress2" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Address3", "Addr3" }, new[] { "address3", "addr3", "billingAddress3" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Address4", "Addr4" }, new[] { "address4", "addr4", "billingAddress4" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "DeliverAddress1", "DeliverAddr1", "DeliveryAddress1", "DeliveryAddr1" }, new[] { "deliverAddress1", "deliveryAddress1", "deliverAddr1", "deliveryAddr1" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "DeliverAddress2", "DeliverAddr2", "DeliveryAddress2", "DeliveryAddr2" }, new[] { "deliverAddress2", "deliveryAddress2", "deliverAddr2", "deliveryAddr2" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "DeliverAddress3", "DeliverAddr3", "DeliveryAddress3", "DeliveryAddr3" }, new[] { "deliverAddress3", "deliveryAddress3", "deliverAddr3", "deliveryAddr3" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "DeliverAddress4", "DeliverAddr4", "DeliveryAddress4", "DeliveryAddr4" }, new[] { "deliverAddress4", "deliveryAddress4", "deliverAddr4", "deliveryAddr4" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "SalesAgent" }, new[] { "salesAgent", "salesAgentCode" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "PurchaseAgent" }, new[] { "purchaseAgent", "purchaseAgentCode" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "DisplayTerm", "CreditTerm", "Term" }, new[] { "displayTerm", "creditTerm", "term" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "DueDate" }, new[] { "dueDate" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "CurrencyCode" }, new[] { "currencyCode" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "CurrencyRate" }, new[] { "currencyRate" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "InclusiveTax", "IsInclusiveTax" }, new[] { "inclusiveTax", "isInclusiveTax" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "TaxDate" }, new[] { "taxDate" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "TaxEntityID" }, new[] { "taxEntityID", "taxEntityId" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "RefNo2" }, new[] { "refNo2", "ref2", "reference2", "refNoTwo" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "OurRef" }, new[] { "ourRef" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "YourRef", "YourPONo" }, new[] { "yourRef", "yourPONo", "customerRef", "supplierRef" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "SupplierInvoiceNo", "SupplierInvNo" }, new[] { "supplierInvoiceNo", "supplierInvNo", "supplierInvoice", "invNo" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "SupplierDONo", "SupplierDoNo", "SupplierDeliveryOrderNo" }, new[] { "supplierDONo", "supplierDoNo", "supplierDeliveryOrderNo", "supplierDeliveryNo", "doNo" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "BranchCode", "Branch" }, new[] { "branchCode", "branch" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Remark1" }, new[] { "remark1" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Remark2" }, new[] { "remark2" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Remark3" }, new[] { "remark3" });
        SetFirstExistingPropertyFromCommand(document, command, new[] { "Remark4" }, new[] { "remark4" });
    }

    /// <summary>
    /// Takes the value of the first command key whose text is non-empty. A key that is present but
    /// empty is passed over in favour of the next alias. The value goes to the first public
    /// writable property found, and later candidates are ignored. For example, with only "contact"
    /// in the command and a document that has "Attn" but no "Attention", "Attn" receives the value.
    /// </summary>
    static void SetFirstExistingPropertyFromCommand(object target, IDictionary<string, object> command, string[] propertyNames, string[] commandNames) {
        object raw = null;
        bool found = false;
        foreach (var commandName in commandNames) {
            if (command.TryGetValue(commandName, out raw) && raw != null && !string.IsNullOrEmpty(Convert.ToString(raw, CultureInfo.InvariantCulture))) {
                found = true;
                break;
            }
        }
        // Nothing is written when no key had a value, so properties that were already filled, such
        // as those from the transfer, are kept.
        if (!found) return;
        foreach (var propertyName in propertyNames) {
            var property = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (property != null && property.CanWrite) {
                // ConvertForProperty turns the raw command value into the property's own type
                // before the write.
                property.SetValue(target, ConvertForProperty(property.PropertyType, raw), null);
                return;
            }
        }
    }

    /// <summary>
    /// Returns the first value that is neither null nor empty, or empty text when there is none.
    /// Whitespace counts as a value, so FirstNonEmpty(null, "", " ", "A") returns " ".
    /// </summary>
    static string FirstNonEmpty(params string[] values) {
        foreach (var value in values) {
            if (!string.IsNullOrEmpty(value)) {
                return value;
            }
        }
        return "";
    }
}
