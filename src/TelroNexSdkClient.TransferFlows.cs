/*
 * Creates a target document in the invoicing SDK from an existing source document, working
 * entirely through reflection over the loaded SDK types. FindLinkedTransferFlow resolves which
 * source-to-target flow a command asks for from a fixed table. The transfer methods then follow
 * one order: create the document through the command's AddNew, fill the party and header fields,
 * copy lines from the source with FullTransfer or with one PartialTransfer per source row,
 * recalculate, EndEdit and Save. Save runs only after a successful transfer, and the result
 * dictionary is read back from the saved document. The two Guarded methods return a "blocked"
 * result instead, listing the target's transfer-related method names, and save nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

#pragma warning disable CS3021, CS1591

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Builds a refusal result with ok false and blocked true, keyed by the source fromDocNo. The
    /// only SDK contact is reflecting over target's type to list its methods, so target must not be
    /// null.
    /// </summary>
    private IDictionary<string, object> GuardedPartialTransferBlocked(LinkedTransferFlowSpec flow, object target, string sourceDocNo)
    {
        return new Dictionary<string, object>
        {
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

    /// <summary>
    /// Same refusal shape as the partial-transfer case, but it carries the target's document number
    /// under "targetDocNo" and a different code, so callers can tell the two cases apart.
    /// </summary>
    private IDictionary<string, object> GuardedReverseTransferBlocked(LinkedTransferFlowSpec flow, object target, string targetDocNo)
    {
        return new Dictionary<string, object>
        {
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
    /// Lists public instance methods, inherited ones included, whose name contains "Transfer" or
    /// "Reverse" in any letter case. Each overload is added separately, so two PartialTransfer
    /// overloads give two equal entries.
    /// </summary>
    private static object[] TransferMethodNames(object target)
    {
        List<object> names = new List<object>();
        foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
        {
            // A plain substring test, so names such as "FullTransfer", "PartialTransfer" or
            // "ReverseAll" all match.
            if (method.Name.IndexOf("Transfer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                method.Name.IndexOf("Reverse", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                names.Add(method.Name);
            }
        }
        return names.ToArray();
    }

    /// <summary>
    /// Resolves a command to one entry of LinkedTransferFlows, comparing names after
    /// NormalizeDocumentName and ignoring case. Throws ArgumentException when nothing matches, so
    /// callers never receive null.
    /// </summary>
    private LinkedTransferFlowSpec FindLinkedTransferFlow(IDictionary<string, object> command)
    {
        // Each side can arrive under several key names. A blank result means that side was not
        // given and later acts as a wildcard.
        string sourceDocument = OptionalAny(command, new string[] { "fromDocument", "sourceDocument", "sourceDocType" }, "");
        string targetDocument = OptionalAny(command, new string[] { "toDocument", "targetDocument", "document", "targetDocType" }, "");
        // The "flow"/"workflow" name is consulted only when both document sides are blank. If it
        // matches no flow, the flow is reported as unsupported.
        if (string.IsNullOrWhiteSpace(sourceDocument) && string.IsNullOrWhiteSpace(targetDocument))
        {
            string flowName = OptionalAny(command, new string[] { "flow", "workflow" }, "");
            foreach (LinkedTransferFlowSpec namedFlow in LinkedTransferFlows())
            {
                if (string.Equals(NormalizeDocumentName(namedFlow.Name), NormalizeDocumentName(flowName), StringComparison.OrdinalIgnoreCase))
                {
                    return namedFlow;
                }
            }
            throw new ArgumentException("Unsupported linked document flow: " + flowName);
        }

        // When only one side is given, the first flow in table order that matches it wins. For
        // example, a source of "SalesOrder" alone returns SalesOrderToDeliveryOrder, because it is
        // listed before SalesOrderToSalesInvoice.
        foreach (LinkedTransferFlowSpec flow in LinkedTransferFlows())
        {
            bool sourceMatches = string.IsNullOrWhiteSpace(sourceDocument) ||
                                 string.Equals(NormalizeDocumentName(flow.SourceDocument), NormalizeDocumentName(sourceDocument), StringComparison.OrdinalIgnoreCase);
            bool targetMatches = string.IsNullOrWhiteSpace(targetDocument) ||
                                 string.Equals(NormalizeDocumentName(flow.TargetDocument), NormalizeDocumentName(targetDocument), StringComparison.OrdinalIgnoreCase);
            if (sourceMatches && targetMatches)
            {
                return flow;
            }
        }

        // Reached when a side was given but no flow in the table matches it; the message shows
        // both sides as received.
        throw new ArgumentException("Unsupported linked document flow: " + sourceDocument + " -> " + targetDocument);
    }

    /// <summary>
    /// Builds a fresh array on each call. The order matters because FindLinkedTransferFlow returns
    /// the first match. Sales order to purchase order is not in this table; it has its own method
    /// below.
    /// </summary>
    private static LinkedTransferFlowSpec[] LinkedTransferFlows()
    {
        return new LinkedTransferFlowSpec[]
        {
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
    /// Purchase-side entry point. It uses the purchase TransferFrom enum, passes isSales as false,
    /// and passes no party value, so the party is always copied from the source document.
    /// </summary>
    private IDictionary<string, object> TransferPurchaseDocument(IDictionary<string, object> command, InvoicingDocumentSpec targetSpec, string transferFromName, string resultName)
    {
        Type transferFromType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Purchase.TransferFrom");
        return TransferInvoicingDocument(command, targetSpec, transferFromType, transferFromName, resultName, false, null);
    }

    /// <summary>
    /// Shared full-transfer path. The header is filled before FullTransfer, and totals, EndEdit and
    /// Save run only after FullTransfer returns true, so a failed transfer leaves nothing saved.
    /// </summary>
    private IDictionary<string, object> TransferInvoicingDocument(IDictionary<string, object> command, InvoicingDocumentSpec targetSpec, Type transferFromType, string transferFromName, string resultName, bool isSales, string partyValue)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType(targetSpec.CommandTypeName);
        object invoiceCommand = CreateInvoicingCommand(commandType);
        // Prefers the AddNew(bool) overload and falls back to the parameterless one. Only a
        // missing pair of overloads is an error.
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null) ??
                            commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null)
        {
            throw new MissingMethodException(commandType.FullName, "AddNew()");
        }

        // The bool overload is always called with true.
        object document = addNew.GetParameters().Length == 1 ? Invoke(addNew, invoiceCommand, new object[] { true }) : Invoke(addNew, invoiceCommand, null);
        // Without an explicit party value, the source document is opened by fromDocNo and its
        // party property is read as text, so the new document inherits the source's party.
        if (string.IsNullOrEmpty(partyValue))
        {
            object sourceDocument = ViewTransferSourceDocument(isSales, transferFromName, Required(command, "fromDocNo"));
            partyValue = GetPropertyText(sourceDocument, targetSpec.PartyProperty);
        }
        // The party is set before the other fields. A value given in the command under
        // PartyCommandName still overrides it on the following lines.
        SetProperty(document, targetSpec.PartyProperty, partyValue);
        SetPropertyIfCommandValue(document, "DocDate", command, "docDate");
        SetPropertyIfCommandValue(document, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(document, "Description", command, "description");
        SetPropertyIfCommandValue(document, "Ref", command, "ref");
        SetPropertyIfCommandValue(document, targetSpec.PartyProperty, command, targetSpec.PartyCommandName);
        ApplyInvoicingHeaderFields(document, command);
        // These flags are set only when the document type has the property, so document types
        // without them are not rejected.
        SetPropertyIfExists(document, "PostToStock", true);
        SetPropertyIfExists(document, "PostToGL", true);
        SetPropertyIfExists(document, "EnableZeroNetTotalChecking", true);

        Type fullTransferOptionType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.FullTransferOption");
        // Enum.Parse matches names case-sensitively and throws ArgumentException for a name that
        // is not a member of the enum.
        object transferFrom = Enum.Parse(transferFromType, transferFromName);
        // When the command gives no transferOption, "FullDetails" is used. Any value given must be
        // the exact member name of FullTransferOption.
        object transferOption = Enum.Parse(fullTransferOptionType, Optional(command, "transferOption", "FullDetails"));
        // Requires this exact parameter list. An overload with other parameter types is not found
        // and leads to MissingMethodException.
        MethodInfo fullTransfer = document.GetType().GetMethod("FullTransfer", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string[]), transferFromType, fullTransferOptionType }, null);
        if (fullTransfer == null)
        {
            throw new MissingMethodException(document.GetType().FullName, "FullTransfer(string[],TransferFrom,FullTransferOption)");
        }
        // The FullTransfer result is reported as "transferred" in the result. A false return throws
        // before Save, so nothing is saved.
        bool transferred = Convert.ToBoolean(Invoke(fullTransfer, document, new object[] { new string[] { Required(command, "fromDocNo") }, transferFrom, transferOption }), CultureInfo.InvariantCulture);
        if (!transferred)
        {
            throw new InvalidOperationException("Source document could not be transferred: " + Required(command, "fromDocNo"));
        }
        // Runs after the transfer, so the copied detail lines exist when the fallback posting
        // account is applied. Both codes are read from the same command object that created the
        // document.
        if (targetSpec.IsPurchase && targetSpec.RequiresExplicitItemAccount)
        {
            ApplyPurchaseInvoicingPostingAccountFallback(
                document,
                GetDefaultPurchaseCode(invoiceCommand),
                GetPurchaseInvoicingPostingAccountCode(invoiceCommand));
        }
        // The two total recalculations and EndEdit are skipped when absent, but Save is mandatory,
        // and totals are recomputed before the save.
        InvokeNoArgIfExists(document, "CalcNetTotal");
        InvokeNoArgIfExists(document, "RecalculateNetTotal");
        InvokeNoArgIfExists(document, "EndEdit");
        InvokeNoArg(document, "Save");
        // The party is reported under the command's own key name. Totals and counts are read back
        // from the document as text after saving.
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", resultName },
            { "transferred", transferred },
            { "saved", true },
            { "fromDocNo", Required(command, "fromDocNo") },
            { "docNo", GetPropertyText(document, "DocNo") },
            { "docKey", GetPropertyText(document, "DocKey") },
            { targetSpec.PartyCommandName, GetPropertyText(document, targetSpec.PartyProperty) },
            { "detailCount", GetPropertyText(document, "DetailCount") },
            { "finalTotal", GetPropertyText(document, "FinalTotal") },
            { "netTotal", GetPropertyText(document, "NetTotal") },
            { "total", GetPropertyText(document, "Total") }
        };
        // Adds the saved document's detail rows as line items in the result.
        AddLineItems(result, FindDetailTable(document));
        return result;
    }

    /// <summary>
    /// Builds a purchase order line by line from a sales order, using PartialTransfer for each
    /// source row. A creditorCode must be supplied, because a sales order does not carry a
    /// creditor.
    /// </summary>
    private IDictionary<string, object> TransferSalesOrderToPurchaseOrderUsingDetailTransfer(IDictionary<string, object> command)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand");
        object invoiceCommand = CreateInvoicingCommand(commandType);
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null) ??
                            commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null)
        {
            throw new MissingMethodException(commandType.FullName, "AddNew()");
        }

        // Like the shared path, this passes true to AddNew when the bool overload exists.
        object document = addNew.GetParameters().Length == 1 ? Invoke(addNew, invoiceCommand, new object[] { true }) : Invoke(addNew, invoiceCommand, null);
        SetProperty(document, "CreditorCode", Required(command, "creditorCode"));
        SetPropertyIfCommandValue(document, "DocDate", command, "docDate");
        SetPropertyIfCommandValue(document, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(document, "Description", command, "description");
        SetPropertyIfCommandValue(document, "Ref", command, "ref");
        ApplyInvoicingHeaderFields(document, command);
        SetPropertyIfExists(document, "PostToStock", true);
        SetPropertyIfExists(document, "PostToGL", true);
        SetPropertyIfExists(document, "EnableZeroNetTotalChecking", true);

        // The source is opened as a sales document, so its rows and DtlKey values come from the
        // sales order itself.
        object sourceDocument = ViewTransferSourceDocument(true, "SalesOrder", Required(command, "fromDocNo"));
        DataTable sourceDetailTable = FindDetailTable(sourceDocument);
        // A missing or empty detail table fails before any PartialTransfer call, so nothing is
        // added or saved.
        if (sourceDetailTable == null || sourceDetailTable.Rows.Count == 0)
        {
            throw new InvalidOperationException("Sales order has no detail rows to transfer: " + Required(command, "fromDocNo"));
        }

        // Uses the purchase-side TransferFrom enum, whose "SalesOrder" member names the source
        // kind expected by the purchase document.
        Type transferFromType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Purchase.TransferFrom");
        object transferFrom = Enum.Parse(transferFromType, "SalesOrder");
        MethodInfo partialTransfer = document.GetType().GetMethod(
            "PartialTransfer",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            new Type[] { transferFromType, typeof(string), typeof(string), typeof(string), typeof(decimal), typeof(decimal), typeof(long) },
            null);
        if (partialTransfer == null)
        {
            throw new MissingMethodException(document.GetType().FullName, "PartialTransfer(TransferFrom,string,string,string,decimal,decimal,long)");
        }

        int transferredRows = 0;
        foreach (DataRow sourceDetail in sourceDetailTable.Rows)
        {
            // The column check sits inside the loop, so it only runs when at least one row exists,
            // and it throws on the first row.
            if (!sourceDetailTable.Columns.Contains("DtlKey"))
            {
                throw new InvalidOperationException("Sales order detail table does not include DtlKey.");
            }

            long detailKey;
            // Rows whose DtlKey does not parse as a long, including DBNull, which becomes an empty
            // string, are skipped and not counted. NumberStyles.Any with the invariant culture
            // accepts forms such as "1,234" as 1234.
            if (!long.TryParse(Convert.ToString(sourceDetail["DtlKey"]), NumberStyles.Any, CultureInfo.InvariantCulture, out detailKey))
            {
                continue;
            }

            string itemCode = TableValue(sourceDetail, sourceDetailTable, "ItemCode");
            string uom = TableValue(sourceDetail, sourceDetailTable, "UOM");
            // A command "qty" replaces the quantity on every row. For example, qty "2" with three
            // source rows transfers 2 on each of the three lines. Without it, the row's Qty is
            // used, and a blank Qty becomes 1.
            decimal qty = Has(command, "qty")
                ? ParseDecimal(Required(command, "qty"))
                : ParseDecimal(String.IsNullOrEmpty(TableValue(sourceDetail, sourceDetailTable, "Qty")) ? "1" : TableValue(sourceDetail, sourceDetailTable, "Qty"));
            // A blank FOCQty is sent as zero.
            decimal focQty = String.IsNullOrEmpty(TableValue(sourceDetail, sourceDetailTable, "FOCQty")) ? 0m : ParseDecimal(TableValue(sourceDetail, sourceDetailTable, "FOCQty"));
            // A false return is not an error here; that row simply does not add to
            // transferredRows.
            bool ok = Convert.ToBoolean(Invoke(partialTransfer, document, new object[] { transferFrom, Required(command, "fromDocNo"), itemCode, uom, qty, focQty, detailKey }), CultureInfo.InvariantCulture);
            if (ok)
            {
                transferredRows++;
            }
        }

        // Fails before Save when no row was accepted, for example when every DtlKey was unparsable
        // or every PartialTransfer returned false.
        if (transferredRows == 0)
        {
            throw new InvalidOperationException("No transferable sales order detail rows were found: " + Required(command, "fromDocNo"));
        }

        InvokeNoArgIfExists(document, "CalcNetTotal");
        InvokeNoArgIfExists(document, "RecalculateNetTotal");
        InvokeNoArgIfExists(document, "EndEdit");
        InvokeNoArg(document, "Save");
        // "transferred" is fixed at true because zero accepted rows threw above. "transferredRows"
        // tells how many source rows were accepted.
        Dictionary<string, object> result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "salesOrderToPurchaseOrder" },
            { "transferred", true },
            { "saved", true },
            { "fromDocNo", Required(command, "fromDocNo") },
            { "docNo", GetPropertyText(document, "DocNo") },
            { "docKey", GetPropertyText(document, "DocKey") },
            { "creditorCode", GetPropertyText(document, "CreditorCode") },
            { "detailCount", GetPropertyText(document, "DetailCount") },
            { "transferredRows", transferredRows },
            { "finalTotal", GetPropertyText(document, "FinalTotal") },
            { "netTotal", GetPropertyText(document, "NetTotal") },
            { "total", GetPropertyText(document, "Total") }
        };
        AddLineItems(result, FindDetailTable(document));
        return result;
    }

    /// <summary>
    /// Copies optional header values from the command. Each call pairs a group of command key
    /// aliases with a group of candidate document properties. Groups the command leaves empty do
    /// not touch the document, and groups whose properties are all missing are skipped, so one
    /// field list serves both sales and purchase types.
    /// </summary>
    private static void ApplyInvoicingHeaderFields(object document, IDictionary<string, object> command)
    {
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "DebtorName", "CreditorName", "CompanyName", "PartyName" }, new string[] { "debtorName", "creditorName", "companyName", "partyName" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Attention", "Attn", "Contact", "ContactPerson" }, new string[] { "attention", "contact", "contactPerson", "attn" });
        // With command { "tel": "123" }, "phone1" and "phone" are absent, so "tel" supplies the
        // value. It is written to Phone1 if that property exists, otherwise to Phone, then Tel,
        // then Tel1.
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Phone1", "Phone", "Tel", "Tel1" }, new string[] { "phone1", "phone", "tel", "telephone" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Phone2", "Tel2" }, new string[] { "phone2", "mobile", "mobilePhone" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Fax1", "Fax", "FaxNo" }, new string[] { "fax1", "fax", "faxNo" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "EmailAddress", "Email" }, new string[] { "emailAddress", "email" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Address1", "Addr1" }, new string[] { "address1", "addr1", "billingAddress1" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Address2", "Addr2" }, new string[] { "address2", "addr2", "billingAddress2" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Address3", "Addr3" }, new string[] { "address3", "addr3", "billingAddress3" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Address4", "Addr4" }, new string[] { "address4", "addr4", "billingAddress4" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "DeliverAddress1", "DeliverAddr1", "DeliveryAddress1", "DeliveryAddr1" }, new string[] { "deliverAddress1", "deliveryAddress1", "deliverAddr1", "deliveryAddr1" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "DeliverAddress2", "DeliverAddr2", "DeliveryAddress2", "DeliveryAddr2" }, new string[] { "deliverAddress2", "deliveryAddress2", "deliverAddr2", "deliveryAddr2" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "DeliverAddress3", "DeliverAddr3", "DeliveryAddress3", "DeliveryAddr3" }, new string[] { "deliverAddress3", "deliveryAddress3", "deliverAddr3", "deliveryAddr3" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "DeliverAddress4", "DeliverAddr4", "DeliveryAddress4", "DeliveryAddr4" }, new string[] { "deliverAddress4", "deliveryAddress4", "deliverAddr4", "deliveryAddr4" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "SalesAgent" }, new string[] { "salesAgent", "salesAgentCode" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "PurchaseAgent" }, new string[] { "purchaseAgent", "purchaseAgentCode" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "DisplayTerm", "CreditTerm", "Term" }, new string[] { "displayTerm", "creditTerm", "term" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "DueDate" }, new string[] { "dueDate" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "CurrencyCode" }, new string[] { "currencyCode" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "CurrencyRate" }, new string[] { "currencyRate" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "InclusiveTax", "IsInclusiveTax" }, new string[] { "inclusiveTax", "isInclusiveTax" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "TaxDate" }, new string[] { "taxDate" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "TaxEntityID" }, new string[] { "taxEntityID", "taxEntityId" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "RefNo2" }, new string[] { "refNo2", "ref2", "reference2", "refNoTwo" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "OurRef" }, new string[] { "ourRef" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "YourRef", "YourPONo" }, new string[] { "yourRef", "yourPONo", "customerRef", "supplierRef" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "SupplierInvoiceNo", "SupplierInvNo" }, new string[] { "supplierInvoiceNo", "supplierInvNo", "supplierInvoice", "invNo" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "SupplierDONo", "SupplierDoNo", "SupplierDeliveryOrderNo" }, new string[] { "supplierDONo", "supplierDoNo", "supplierDeliveryOrderNo", "supplierDeliveryNo", "doNo" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "BranchCode", "Branch" }, new string[] { "branchCode", "branch" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Remark1" }, new string[] { "remark1" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Remark2" }, new string[] { "remark2" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Remark3" }, new string[] { "remark3" });
        SetFirstExistingPropertyFromCommand(document, command, new string[] { "Remark4" }, new string[] { "remark4" });
    }

    /// <summary>
    /// Takes the first command alias with a usable value, then writes it to the first candidate
    /// property that exists and is writable. At most one property is set per call.
    /// </summary>
    private static void SetFirstExistingPropertyFromCommand(object target, IDictionary<string, object> command, string[] propertyNames, string[] commandNames)
    {
        object value = null;
        bool found = false;
        foreach (string commandName in commandNames)
        {
            // Null values and values whose string form is empty count as absent, so an empty
            // string can never clear a field already set on the document.
            if (command.TryGetValue(commandName, out value) && value != null && !String.IsNullOrEmpty(Convert.ToString(value, CultureInfo.InvariantCulture)))
            {
                found = true;
                break;
            }
        }
        if (!found)
        {
            return;
        }

        foreach (string propertyName in propertyNames)
        {
            PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            // A read-only property is passed over, and the next candidate name is tried.
            if (property != null && property.CanWrite)
            {
                // The command value is converted to the property's own type by ConvertForProperty
                // before being assigned.
                property.SetValue(target, ConvertForProperty(property.PropertyType, value), null);
                return;
            }
        }
    }
}
