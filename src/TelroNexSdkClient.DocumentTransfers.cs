/*
 * Creates, updates, cancels, deletes and transfers invoicing documents on the sales and purchase
 * sides, and reads how a document's detail lines link back to their sources. Most public methods
 * only choose an InvoicingDocumentSpec factory result and hand it to a shared helper. Credit
 * notes, debit notes, purchase returns and cash purchases are passed to WithInvoicingProbeBlock
 * together with a delegate that does the actual work. PartialTransferDocument builds and saves a
 * new target document through reflection by copying the party and header fields, transferring the
 * selected source rows and recalculating totals. ReverseDocumentTransfer and
 * RebuildLinkedDocumentLines without a replacement only return what GuardedReverseTransferBlocked
 * builds. Every result is a string-keyed dictionary carrying "ok" and "name".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Goes straight to UpdateInvoicingHeaderDocument. The create, cancel and delete entries for
    /// purchase returns and cash purchases route through WithInvoicingProbeBlock instead.
    /// </summary>
    public IDictionary<string, object> UpdatePurchaseReturn(IDictionary<string, object> command) { return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.PurchaseReturn()); }
    /// <summary>
    /// The spec is built once and captured by the anonymous delegate along with the command. The
    /// wrapper and BuildInvoicingDocument therefore share the same spec instance, and the build
    /// runs only if WithInvoicingProbeBlock invokes the delegate.
    /// </summary>
    public IDictionary<string, object> CreateCashPurchase(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, delegate { return BuildInvoicingDocument(command, true, spec); });
    }
    public IDictionary<string, object> UpdateCashPurchase(IDictionary<string, object> command) { return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.CashPurchase()); }
    /// <summary>
    /// Each cancel entry gets a fresh spec from its factory and passes it with the unchanged
    /// command to CancelInvoicingDocument. Only the document type differs between these methods.
    /// </summary>
    public IDictionary<string, object> CancelSalesInvoice(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.SalesInvoice()); }
    public IDictionary<string, object> CancelSalesOrder(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.SalesOrder()); }
    public IDictionary<string, object> CancelDeliveryOrder(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.DeliveryOrder()); }
    public IDictionary<string, object> CancelCashSale(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.CashSale()); }
    public IDictionary<string, object> CancelQuotation(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.Quotation()); }
    public IDictionary<string, object> CancelAdvancedQuotation(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.AdvancedQuotation()); }
    /// <summary>
    /// Same cancel path as above, but wrapped in WithInvoicingProbeBlock with the same spec
    /// instance that the delegate uses.
    /// </summary>
    public IDictionary<string, object> CancelSalesCreditNote(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, delegate { return CancelInvoicingDocument(command, spec); });
    }
    public IDictionary<string, object> CancelSalesDebitNote(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, delegate { return CancelInvoicingDocument(command, spec); });
    }
    public IDictionary<string, object> CancelPurchaseOrder(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.PurchaseOrder()); }
    public IDictionary<string, object> CancelGoodsReceivedNote(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.GoodsReceivedNote()); }
    public IDictionary<string, object> CancelPurchaseInvoice(IDictionary<string, object> command) { return CancelInvoicingDocument(command, InvoicingDocumentSpec.PurchaseInvoice()); }
    public IDictionary<string, object> CancelPurchaseReturn(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, delegate { return CancelInvoicingDocument(command, spec); });
    }
    public IDictionary<string, object> CancelCashPurchase(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, delegate { return CancelInvoicingDocument(command, spec); });
    }
    /// <summary>
    /// The delete entries mirror the cancel entries. Each has its own spec, and the same four
    /// document types (credit note, debit note, purchase return, cash purchase) go through the
    /// probe wrapper.
    /// </summary>
    public IDictionary<string, object> DeleteSalesInvoice(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.SalesInvoice()); }
    public IDictionary<string, object> DeleteSalesOrder(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.SalesOrder()); }
    public IDictionary<string, object> DeleteDeliveryOrder(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.DeliveryOrder()); }
    public IDictionary<string, object> DeleteCashSale(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.CashSale()); }
    public IDictionary<string, object> DeleteQuotation(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.Quotation()); }
    public IDictionary<string, object> DeleteAdvancedQuotation(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.AdvancedQuotation()); }
    public IDictionary<string, object> DeleteSalesCreditNote(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, delegate { return DeleteInvoicingDocument(command, spec); });
    }
    public IDictionary<string, object> DeleteSalesDebitNote(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, delegate { return DeleteInvoicingDocument(command, spec); });
    }
    public IDictionary<string, object> DeletePurchaseOrder(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.PurchaseOrder()); }
    public IDictionary<string, object> DeleteGoodsReceivedNote(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.GoodsReceivedNote()); }
    public IDictionary<string, object> DeletePurchaseInvoice(IDictionary<string, object> command) { return DeleteInvoicingDocument(command, InvoicingDocumentSpec.PurchaseInvoice()); }
    public IDictionary<string, object> DeletePurchaseReturn(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, delegate { return DeleteInvoicingDocument(command, spec); });
    }
    public IDictionary<string, object> DeleteCashPurchase(IDictionary<string, object> command) {
        InvoicingDocumentSpec spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, delegate { return DeleteInvoicingDocument(command, spec); });
    }
    /// <summary>
    /// The third argument is the source document name and the fourth is the result name, and both
    /// are passed on exactly as written. For example, the sales invoice source is named "Invoice"
    /// and the goods received note source is named "GoodsReceiveNote". Editing these strings
    /// changes what the transfer helpers receive.
    /// </summary>
    public IDictionary<string, object> TransferQuotationToSalesOrder(IDictionary<string, object> command) { return TransferSalesDocument(command, InvoicingDocumentSpec.SalesOrder(), "Quotation", "quotationToSalesOrder"); }
    public IDictionary<string, object> TransferQuotationToDeliveryOrder(IDictionary<string, object> command) { return TransferSalesDocument(command, InvoicingDocumentSpec.DeliveryOrder(), "Quotation", "quotationToDeliveryOrder"); }
    public IDictionary<string, object> TransferQuotationToSalesInvoice(IDictionary<string, object> command) { return TransferSalesDocument(command, InvoicingDocumentSpec.SalesInvoice(), "Quotation", "quotationToSalesInvoice"); }
    public IDictionary<string, object> TransferSalesOrderToDeliveryOrder(IDictionary<string, object> command) { return TransferSalesDocument(command, InvoicingDocumentSpec.DeliveryOrder(), "SalesOrder", "salesOrderToDeliveryOrder"); }
    public IDictionary<string, object> TransferSalesOrderToSalesInvoice(IDictionary<string, object> command) { return TransferSalesDocument(command, InvoicingDocumentSpec.SalesInvoice(), "SalesOrder", "salesOrderToSalesInvoice"); }
    /// <summary>
    /// This transfer crosses from the sales side to the purchase side. It uses a dedicated helper
    /// instead of TransferSalesDocument or TransferPurchaseDocument.
    /// </summary>
    public IDictionary<string, object> TransferSalesOrderToPurchaseOrder(IDictionary<string, object> command) { return TransferSalesOrderToPurchaseOrderUsingDetailTransfer(command); }
    public IDictionary<string, object> TransferDeliveryOrderToSalesInvoice(IDictionary<string, object> command) { return TransferSalesDocument(command, InvoicingDocumentSpec.SalesInvoice(), "DeliveryOrder", "deliveryOrderToSalesInvoice"); }
    public IDictionary<string, object> TransferSalesInvoiceToSalesCreditNote(IDictionary<string, object> command) { return TransferSalesDocument(command, InvoicingDocumentSpec.SalesCreditNote(), "Invoice", "salesInvoiceToSalesCreditNote"); }
    /// <summary>
    /// Purchase-side transfers use TransferPurchaseDocument with the target spec and a source name
    /// in the same form as the sales transfers.
    /// </summary>
    public IDictionary<string, object> TransferPurchaseOrderToGoodsReceivedNote(IDictionary<string, object> command) { return TransferPurchaseDocument(command, InvoicingDocumentSpec.GoodsReceivedNote(), "PurchaseOrder", "purchaseOrderToGoodsReceivedNote"); }
    public IDictionary<string, object> TransferPurchaseOrderToPurchaseInvoice(IDictionary<string, object> command) { return TransferPurchaseDocument(command, InvoicingDocumentSpec.PurchaseInvoice(), "PurchaseOrder", "purchaseOrderToPurchaseInvoice"); }
    public IDictionary<string, object> TransferGoodsReceivedNoteToPurchaseInvoice(IDictionary<string, object> command) { return TransferPurchaseDocument(command, InvoicingDocumentSpec.PurchaseInvoice(), "GoodsReceiveNote", "goodsReceivedNoteToPurchaseInvoice"); }
    public IDictionary<string, object> TransferPurchaseInvoiceToPurchaseReturn(IDictionary<string, object> command) { return TransferPurchaseDocument(command, InvoicingDocumentSpec.PurchaseReturn(), "PurchaseInvoice", "purchaseInvoiceToPurchaseReturn"); }

    /// <summary>
    /// Loads one document and returns all of its detail rows plus the names of columns that look
    /// like link fields. No data is changed.
    /// </summary>
    public IDictionary<string, object> ReadDocumentLinkage(IDictionary<string, object> command) {
        // Several alias keys are accepted, so callers may send "document", "docType" or
        // "targetDocument" for the same value.
        string document = RequiredAny(command, new string[] { "document", "docType", "targetDocument" });
        string docNo = RequiredAny(command, new string[] { "docNo", "targetDocNo" });
        object instance = ViewInvoicingDocument(document, docNo);
        DataTable table = FindDetailTable(instance);
        List<object> rows = new List<object>();
        List<object> linkColumns = new List<object>();
        // When no detail table is found, the result still reports ok with detailCount 0 and empty
        // arrays, rather than throwing.
        if (table != null) {
            foreach (DataColumn column in table.Columns) {
                string name = column.ColumnName;
                string up = name.ToUpperInvariant();
                // The match is a case-insensitive substring test on the upper-cased name. For
                // example, "FromDocKey" matches on "FROM" and "DOC", while "ItemCode" matches
                // nothing. Because the tests are joined with ||, a column is added at most once
                // even when several words match.
                if (up.Contains("DOC") || up.Contains("DTL") || up.Contains("TRANSFER") || up.Contains("FROM") || up.Contains("SOURCE")) {
                    linkColumns.Add(name);
                }
            }
            foreach (DataRow row in table.Rows) {
                rows.Add(RowObject(row));
            }
        }
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", "documentLinkage" },
            { "document", document },
            { "docNo", docNo },
            { "docKey", GetPropertyText(instance, "DocKey") },
            { "detailCount", table == null ? 0 : table.Rows.Count },
            { "linkColumns", linkColumns.ToArray() },
            { "details", rows.ToArray() },
            { "workflow", "For linked document line changes: reverse then partial transfer the selected source detail rows." }
        };
    }

    /// <summary>
    /// Builds a new target document from selected detail rows of an existing source document and
    /// saves it. The order is: target created, party and header applied, rows transferred, totals
    /// recalculated, then Save.
    /// </summary>
    public IDictionary<string, object> PartialTransferDocument(IDictionary<string, object> command) {
        LinkedTransferFlowSpec flow = FindLinkedTransferFlow(command);
        string sourceDocNo = RequiredAny(command, new string[] { "fromDocNo", "sourceDocNo" });
        Type commandType = TelroNexAssemblyLoader.RequireType(flow.TargetSpec.CommandTypeName);
        object targetCommand = CreateInvoicingCommand(commandType);
        // The AddNew(bool) overload is preferred and the parameterless one is the fallback. If
        // neither is public, a MissingMethodException naming the command type is thrown.
        MethodInfo addNew0 = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null);
        if (addNew0 == null) addNew0 = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        MethodInfo addNew = addNew0;
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew()");
        // The parameter count decides how AddNew is called: true is passed only when the bool
        // overload was found.
        object targetDocument = addNew.GetParameters().Length == 1 ? Invoke(addNew, targetCommand, new object[] { true }) : Invoke(addNew, targetCommand, null);
        // The source is loaded by its transfer name and side (sales or purchase), not by the
        // target spec.
        object sourceDocument = ViewTransferSourceDocument(flow.IsSales, flow.TransferFromName, sourceDocNo);
        string partyKey = GetPropertyText(sourceDocument, flow.TargetSpec.PartyProperty);
        // The party is copied only when the source value is non-blank, so an empty source party
        // leaves the target's default untouched.
        if (!string.IsNullOrWhiteSpace(partyKey)) {
            SetProperty(targetDocument, flow.TargetSpec.PartyProperty, partyKey);
        }
        // Explicit command values go in first, and ApplyInvoicingHeaderFields runs after them, so
        // it sees these values already set on the target.
        SetPropertyIfCommandValue(targetDocument, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(targetDocument, "DocDate", command, "docDate");
        SetPropertyIfCommandValue(targetDocument, "Description", command, "description");
        SetPropertyIfCommandValue(targetDocument, "Ref", command, "ref");
        ApplyInvoicingHeaderFields(targetDocument, command);
        SetPropertyIfExists(targetDocument, "PostToStock", true);
        SetPropertyIfExists(targetDocument, "PostToGL", true);
        SetPropertyIfExists(targetDocument, "EnableZeroNetTotalChecking", true);

        DataTable sourceTable = FindDetailTable(sourceDocument);
        // Detail rows are checked before the transfer method is looked up. The target created by
        // AddNew is never saved when this throws.
        if (sourceTable == null || sourceTable.Rows.Count == 0) {
            throw new InvalidOperationException("Source document has no detail rows to partial transfer: " + sourceDocNo);
        }
        Type fromType = TelroNexAssemblyLoader.RequireType(flow.TransferFromTypeName);
        // Enum.Parse here is case-sensitive and throws ArgumentException when TransferFromName is
        // not a member of the loaded enum type.
        object fromEnum = Enum.Parse(fromType, flow.TransferFromName);
        MethodInfo partialTransfer = FindPartialTransferMethod(targetDocument, fromType);
        // When the target document has no suitable partial transfer method, a blocked result is
        // returned instead of an exception, and Save is never reached.
        if (partialTransfer == null) {
            return GuardedPartialTransferBlocked(flow, targetDocument, sourceDocNo);
        }
        List<DataRow> selectedRows = SelectPartialTransferRows(sourceTable, command);
        int transferredRows = 0;
        foreach (DataRow sourceRow in selectedRows) {
            // Only rows whose transfer call returns true are counted. For example, with 3 selected
            // rows where one returns false, transferredRows ends at 2.
            if (InvokePartialTransferDetail(targetDocument, partialTransfer, fromEnum, sourceDocNo, sourceRow, command)) {
                transferredRows++;
            }
        }
        // When zero rows succeed, this throws before any recalculation or Save, so an empty target
        // is never saved.
        if (transferredRows == 0) {
            throw new InvalidOperationException("No source detail rows were partial transferred from " + sourceDocNo);
        }
        // Each recalculation is attempted only if the method exists, and EndEdit runs before Save.
        // Save itself is invoked unconditionally and fails if it is absent.
        InvokeNoArgIfExists(targetDocument, "CalcNetTotal");
        InvokeNoArgIfExists(targetDocument, "RecalculateNetTotal");
        InvokeNoArgIfExists(targetDocument, "EndEdit");
        InvokeNoArg(targetDocument, "Save");
        // The party key in this result comes from the target spec's PartyCommandName, so its name
        // varies by flow. All values are read back from the saved target, not from the command.
        var partialResult = new Dictionary<string, object> {
            { "ok", true },
            { "name", flow.ResultName },
            { "saved", true },
            { "sourceDocument", flow.SourceDocument },
            { "targetDocument", flow.TargetDocument },
            { "fromDocNo", sourceDocNo },
            { "docNo", GetPropertyText(targetDocument, "DocNo") },
            { "docKey", GetPropertyText(targetDocument, "DocKey") },
            { "transferredRows", transferredRows },
            { "workflow", "partial transfer selected source detail rows" },
            { flow.TargetSpec.PartyCommandName, GetPropertyText(targetDocument, flow.TargetSpec.PartyProperty) },
            { "netTotal", GetPropertyText(targetDocument, "NetTotal") },
            { "finalTotal", GetPropertyText(targetDocument, "FinalTotal") }
        };
        // Appends the target's detail lines, as saved, to the result.
        AddLineItems(partialResult, FindDetailTable(targetDocument));
        return partialResult;
    }

    /// <summary>
    /// Resolves the flow and loads the target document, but never calls a reverse or untransfer
    /// method. Its whole result is whatever GuardedReverseTransferBlocked builds for that document.
    /// </summary>
    public IDictionary<string, object> ReverseDocumentTransfer(IDictionary<string, object> command) {
        LinkedTransferFlowSpec flow = FindLinkedTransferFlow(command);
        string docNo = RequiredAny(command, new string[] { "targetDocNo", "docNo" });
        object targetDocument = ViewInvoicingDocument(flow.TargetDocument, docNo);
        return GuardedReverseTransferBlocked(flow, targetDocument, docNo);
    }

    public IDictionary<string, object> RebuildLinkedDocumentLines(IDictionary<string, object> command) {
        LinkedTransferFlowSpec flow = FindLinkedTransferFlow(command);
        // A missing or unparsable "createReplacement" counts as false, which leads to the blocked
        // path below.
        bool createReplacement = ParseBool(Optional(command, "createReplacement", "false"), false);
        if (createReplacement) {
            // The command is copied with case-insensitive keys, so the caller's dictionary is not
            // modified. If the command holds keys that differ only by case, this constructor
            // throws ArgumentException.
            Dictionary<string, object> partial = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
            // Overwrites any caller-supplied document names so that PartialTransferDocument
            // resolves the same flow found here.
            partial["fromDocument"] = flow.SourceDocument;
            partial["toDocument"] = flow.TargetDocument;
            return PartialTransferDocument(partial);
        }
        // Without a replacement, this follows the same path as ReverseDocumentTransfer and then
        // overwrites "name" and "workflow" in the returned dictionary through its indexer.
        string docNo = RequiredAny(command, new string[] { "targetDocNo", "docNo" });
        object targetDocument = ViewInvoicingDocument(flow.TargetDocument, docNo);
        var blocked = GuardedReverseTransferBlocked(flow, targetDocument, docNo);
        blocked["name"] = "rebuildLinkedDocumentLinesBlocked";
        blocked["workflow"] = "Correct process is reverse then partial transfer; reverse/untransfer SDK method is not proven yet for this document flow.";
        return blocked;
    }

    /// <summary>
    /// Always saves. BuildSalesInvoice with save set to false yields a "salesInvoiceValidation"
    /// result that goes through every step except Save.
    /// </summary>
    public IDictionary<string, object> CreateSalesInvoice(IDictionary<string, object> command) { return BuildSalesInvoice(command, true); }

    /// <summary>
    /// Builds a sales invoice through reflection in a fixed order: header values, native master
    /// fields, UDFs, posting flags, detail lines, then CalcNetTotal and an optional Save. The
    /// result reports both the document values and some request values.
    /// </summary>
    private IDictionary<string, object> BuildSalesInvoice(IDictionary<string, object> command, bool save) {
        Type type = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Sales.Invoice.InvoiceCommand");
        // Create is matched on the exact runtime types of the session and dbSetting fields, so a
        // subclass instance would need an overload with that exact type.
        MethodInfo create = type.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new[] { session.GetType(), dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(type.FullName, "Create(UserSession,DBSetting)");
        object command0 = Invoke(create, null, new object[] { session, dbSetting });
        MethodInfo addNew = type.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(bool) }, null);
        if (addNew == null) throw new MissingMethodException(type.FullName, "AddNew(bool)");
        // Unlike PartialTransferDocument, there is no fallback to a parameterless AddNew here.
        // AddNew(bool) must exist or a MissingMethodException is thrown.
        object document = Invoke(addNew, command0, new object[] { true });
        SetProperty(document, "DebtorCode", Required(command, "debtorCode"));
        // A missing "docDate" defaults to today, written as yyyy-MM-dd in the invariant culture
        // and then parsed back by ParseDate.
        SetProperty(document, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(document, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(document, "Description", command, "description");
        SetPropertyIfCommandValue(document, "Ref", command, "ref");
        ApplyInvoicingHeaderFields(document, command);
        // The report of native field writes is kept so that AddNativeFieldWriteResult can describe
        // it in the result. UDF values are applied afterwards and throw, labelled "Sales invoice
        // header", if they cannot be applied.
        NativeFieldWriteReport nativeFieldWrites = ApplyNativeMasterFields(document, command);
        ApplyObjectUdfValuesOrThrow(document, command, "Sales invoice header");
        SetPropertyIfExists(document, "PostToStock", true);
        SetPropertyIfExists(document, "PostToGL", true);
        SetPropertyIfExists(document, "EnableZeroNetTotalChecking", true);
        // The posting account is resolved from both the request and the created invoice command
        // object before the detail lines are added.
        AddInvoicingDetails(document, command, false, GetSalesInvoicingPostingAccountCode(command, command0), false);
        // CalcNetTotal runs on both the save and validation paths, so the totals in the result are
        // computed even when nothing is saved.
        InvokeNoArg(document, "CalcNetTotal");
        if (save) {
            InvokeNoArg(document, "Save");
        }
        // "debtorCode" echoes the request value rather than the document's. "salesAgent" takes the
        // first non-empty value among the document property, then "salesAgent", then
        // "salesAgentCode". "deliverAddress1" tries four property spellings before four command
        // keys, while "deliverAddress1FromDocument" checks only the properties. For example, with
        // a blank document address and a "deliveryAddr1" of "Unit 5", the first key shows "Unit 5"
        // and the second is empty.
        var result = new Dictionary<string, object> {
            { "ok", true },
            { "name", save ? "salesInvoice" : "salesInvoiceValidation" },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(document, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(document, "DocKey")) },
            { "debtorCode", Required(command, "debtorCode") },
            { "taxEntityID", GetPropertyText(document, "TaxEntityID") },
            { "finalTotal", Convert.ToString(GetProperty(document, "FinalTotal")) },
            { "netTotal", Convert.ToString(GetProperty(document, "NetTotal")) },
            { "detailCount", Convert.ToString(GetProperty(document, "DetailCount")) },
            { "salesAgent", FirstNonEmpty(new string[] { GetPropertyText(document, "SalesAgent"), Optional(command, "salesAgent", ""), Optional(command, "salesAgentCode", "") }) },
            { "deliverAddress1", FirstNonEmpty(new string[] { GetPropertyText(document, "DeliverAddress1"), GetPropertyText(document, "DeliverAddr1"), GetPropertyText(document, "DeliveryAddress1"), GetPropertyText(document, "DeliveryAddr1"), Optional(command, "deliverAddress1", ""), Optional(command, "deliveryAddress1", ""), Optional(command, "deliverAddr1", ""), Optional(command, "deliveryAddr1", "") }) },
            { "deliverAddress1FromDocument", FirstNonEmpty(new string[] { GetPropertyText(document, "DeliverAddress1"), GetPropertyText(document, "DeliverAddr1"), GetPropertyText(document, "DeliveryAddress1"), GetPropertyText(document, "DeliveryAddr1") }) }
        };
        // Requested UDF values, native write details and detail lines are added last, after the
        // document's totals and keys are already in the result.
        AddRequestedUdfValues(result, document, command);
        AddNativeFieldWriteResult(result, nativeFieldWrites, document);
        AddLineItems(result, FindDetailTable(document));
        return result;
    }
}
