/*
 * Exposes invoicing document operations as entry points that take a command dictionary and return
 * a result dictionary. Each entry point picks an InvoicingDocumentSpec and hands it to a shared
 * helper elsewhere in the partial class. Cash purchase, sales credit note, sales debit note and
 * purchase return operations run inside WithInvoicingProbeBlock, while the other document types
 * call their helpers directly. Linkage reading, partial transfer, reverse and rebuild all start
 * from the flow returned by FindLinkedTransferFlow. Partial transfer and sales invoice creation
 * build a new document by reflection, fill its header and details, recalculate totals and save it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Creates the spec once and captures it in the lambda, so the probe block and the create call
    /// both work with the same spec instance.
    /// </summary>
    public IDictionary<string, object> CreateCashPurchase(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, () => CreateInvoicingDocument(command, spec));
    }

    public IDictionary<string, object> UpdateCashPurchase(IDictionary<string, object> command)
    {
        return UpdateInvoicingHeaderDocument(command, InvoicingDocumentSpec.CashPurchase());
    }

    /// <summary>
    /// Each cancel method only chooses a spec. Sales invoice, order, delivery order, cash sale,
    /// both quotation kinds, purchase order, goods received note and purchase invoice go straight
    /// to CancelInvoicingDocument.
    /// </summary>
    public IDictionary<string, object> CancelSalesInvoice(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.SalesInvoice());
    }

    public IDictionary<string, object> CancelSalesOrder(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.SalesOrder());
    }

    public IDictionary<string, object> CancelDeliveryOrder(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.DeliveryOrder());
    }

    public IDictionary<string, object> CancelCashSale(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.CashSale());
    }

    public IDictionary<string, object> CancelQuotation(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.Quotation());
    }

    public IDictionary<string, object> CancelAdvancedQuotation(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.AdvancedQuotation());
    }

    /// <summary>
    /// Sales credit note, sales debit note, purchase return and cash purchase cancels are wrapped
    /// in WithInvoicingProbeBlock around CancelInvoicingDocument.
    /// </summary>
    public IDictionary<string, object> CancelSalesCreditNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, () => CancelInvoicingDocument(command, spec));
    }

    public IDictionary<string, object> CancelSalesDebitNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, () => CancelInvoicingDocument(command, spec));
    }

    public IDictionary<string, object> CancelPurchaseOrder(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.PurchaseOrder());
    }

    public IDictionary<string, object> CancelGoodsReceivedNote(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.GoodsReceivedNote());
    }

    public IDictionary<string, object> CancelPurchaseInvoice(IDictionary<string, object> command)
    {
        return CancelInvoicingDocument(command, InvoicingDocumentSpec.PurchaseInvoice());
    }

    public IDictionary<string, object> CancelPurchaseReturn(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, () => CancelInvoicingDocument(command, spec));
    }

    public IDictionary<string, object> CancelCashPurchase(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, () => CancelInvoicingDocument(command, spec));
    }

    /// <summary>
    /// Delete methods wrap the same four document types as the cancel methods and call the other
    /// types directly.
    /// </summary>
    public IDictionary<string, object> DeleteSalesInvoice(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.SalesInvoice());
    }

    public IDictionary<string, object> DeleteSalesOrder(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.SalesOrder());
    }

    public IDictionary<string, object> DeleteDeliveryOrder(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.DeliveryOrder());
    }

    public IDictionary<string, object> DeleteCashSale(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.CashSale());
    }

    public IDictionary<string, object> DeleteQuotation(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.Quotation());
    }

    public IDictionary<string, object> DeleteAdvancedQuotation(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.AdvancedQuotation());
    }

    public IDictionary<string, object> DeleteSalesCreditNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesCreditNote();
        return WithInvoicingProbeBlock(spec, () => DeleteInvoicingDocument(command, spec));
    }

    public IDictionary<string, object> DeleteSalesDebitNote(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.SalesDebitNote();
        return WithInvoicingProbeBlock(spec, () => DeleteInvoicingDocument(command, spec));
    }

    public IDictionary<string, object> DeletePurchaseOrder(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.PurchaseOrder());
    }

    public IDictionary<string, object> DeleteGoodsReceivedNote(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.GoodsReceivedNote());
    }

    public IDictionary<string, object> DeletePurchaseInvoice(IDictionary<string, object> command)
    {
        return DeleteInvoicingDocument(command, InvoicingDocumentSpec.PurchaseInvoice());
    }

    public IDictionary<string, object> DeletePurchaseReturn(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.PurchaseReturn();
        return WithInvoicingProbeBlock(spec, () => DeleteInvoicingDocument(command, spec));
    }

    public IDictionary<string, object> DeleteCashPurchase(IDictionary<string, object> command)
    {
        var spec = InvoicingDocumentSpec.CashPurchase();
        return WithInvoicingProbeBlock(spec, () => DeleteInvoicingDocument(command, spec));
    }

    /// <summary>
    /// The spec argument describes the target document. The third argument is the source name
    /// passed to the transfer helper as written, and the fourth is the operation name handed to it.
    /// </summary>
    public IDictionary<string, object> TransferQuotationToSalesOrder(IDictionary<string, object> command)
    {
        return TransferSalesDocument(command, InvoicingDocumentSpec.SalesOrder(), "Quotation", "quotationToSalesOrder");
    }

    public IDictionary<string, object> TransferQuotationToDeliveryOrder(IDictionary<string, object> command)
    {
        return TransferSalesDocument(command, InvoicingDocumentSpec.DeliveryOrder(), "Quotation", "quotationToDeliveryOrder");
    }

    public IDictionary<string, object> TransferQuotationToSalesInvoice(IDictionary<string, object> command)
    {
        return TransferSalesDocument(command, InvoicingDocumentSpec.SalesInvoice(), "Quotation", "quotationToSalesInvoice");
    }

    public IDictionary<string, object> TransferSalesOrderToDeliveryOrder(IDictionary<string, object> command)
    {
        return TransferSalesDocument(command, InvoicingDocumentSpec.DeliveryOrder(), "SalesOrder", "salesOrderToDeliveryOrder");
    }

    public IDictionary<string, object> TransferSalesOrderToSalesInvoice(IDictionary<string, object> command)
    {
        return TransferSalesDocument(command, InvoicingDocumentSpec.SalesInvoice(), "SalesOrder", "salesOrderToSalesInvoice");
    }

    /// <summary>
    /// Unlike the other sales transfers, this one goes through the detail-transfer helper, because
    /// the target is a purchase document.
    /// </summary>
    public IDictionary<string, object> TransferSalesOrderToPurchaseOrder(IDictionary<string, object> command)
    {
        return TransferSalesOrderToPurchaseOrderUsingDetailTransfer(command);
    }

    public IDictionary<string, object> TransferDeliveryOrderToSalesInvoice(IDictionary<string, object> command)
    {
        return TransferSalesDocument(command, InvoicingDocumentSpec.SalesInvoice(), "DeliveryOrder", "deliveryOrderToSalesInvoice");
    }

    public IDictionary<string, object> TransferSalesInvoiceToSalesCreditNote(IDictionary<string, object> command)
    {
        // The source name here is "Invoice", not "SalesInvoice", and it is passed through
        // unchanged.
        return TransferSalesDocument(command, InvoicingDocumentSpec.SalesCreditNote(), "Invoice", "salesInvoiceToSalesCreditNote");
    }

    /// <summary>
    /// Purchase-side transfers use TransferPurchaseDocument in the same way the sales transfers use
    /// TransferSalesDocument.
    /// </summary>
    public IDictionary<string, object> TransferPurchaseOrderToGoodsReceivedNote(IDictionary<string, object> command)
    {
        return TransferPurchaseDocument(command, InvoicingDocumentSpec.GoodsReceivedNote(), "PurchaseOrder", "purchaseOrderToGoodsReceivedNote");
    }

    public IDictionary<string, object> TransferPurchaseOrderToPurchaseInvoice(IDictionary<string, object> command)
    {
        return TransferPurchaseDocument(command, InvoicingDocumentSpec.PurchaseInvoice(), "PurchaseOrder", "purchaseOrderToPurchaseInvoice");
    }

    public IDictionary<string, object> TransferGoodsReceivedNoteToPurchaseInvoice(IDictionary<string, object> command)
    {
        return TransferPurchaseDocument(command, InvoicingDocumentSpec.PurchaseInvoice(), "GoodsReceiveNote", "goodsReceivedNoteToPurchaseInvoice");
    }

    public IDictionary<string, object> TransferPurchaseInvoiceToPurchaseReturn(IDictionary<string, object> command)
    {
        return TransferPurchaseDocument(command, InvoicingDocumentSpec.PurchaseReturn(), "PurchaseInvoice", "purchaseInvoiceToPurchaseReturn");
    }

    /// <summary>
    /// Loads one invoicing document and returns all of its detail rows, plus the names of detail
    /// columns that look like link fields.
    /// </summary>
    public IDictionary<string, object> ReadDocumentLinkage(IDictionary<string, object> command)
    {
        // The document name is taken from the first key among document, docType and targetDocument
        // that RequiredAny accepts. The document number is found the same way from docNo and
        // targetDocNo.
        string documentName = RequiredAny(command, "document", "docType", "targetDocument");
        string docNo = RequiredAny(command, "docNo", "targetDocNo");
        object invoicingDocument = ViewInvoicingDocument(documentName, docNo);
        DataTable details = FindDetailTable(invoicingDocument);
        List<object> rows = new List<object>();
        List<object> columns = new List<object>();

        // When no detail table is found, the result still reports ok, with detailCount 0 and empty
        // linkColumns and details arrays.
        if (details != null)
        {
            foreach (DataColumn column in details.Columns)
            {
                string columnName = column.ColumnName;
                string upper = columnName.ToUpperInvariant();
                // The match is a case-insensitive substring test on the upper-cased name. For
                // example, "FromDocDtlKey" qualifies, while "ItemCode" and "Qty" do not.
                if (upper.Contains("DOC") || upper.Contains("DTL") || upper.Contains("TRANSFER") || upper.Contains("FROM") || upper.Contains("SOURCE"))
                {
                    columns.Add(columnName);
                }
            }

            // Every row is returned with all of its columns, not just the link columns selected
            // above.
            foreach (DataRow row in details.Rows)
            {
                rows.Add(RowObject(row));
            }
        }

        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "documentLinkage" },
            { "document", documentName },
            { "docNo", docNo },
            { "docKey", GetPropertyText(invoicingDocument, "DocKey") },
            { "detailCount", details == null ? 0 : details.Rows.Count },
            { "linkColumns", columns.ToArray() },
            { "details", rows.ToArray() },
            { "workflow", "For linked document line changes: reverse then partial transfer the selected source detail rows." }
        };
    }

    /// <summary>
    /// Builds a new target document and fills it with selected detail rows from one source
    /// document. The flow decides the target spec, the source name and the transfer-from enum type.
    /// </summary>
    public IDictionary<string, object> PartialTransferDocument(IDictionary<string, object> command)
    {
        LinkedTransferFlowSpec flow = FindLinkedTransferFlow(command);
        string sourceDocNo = RequiredAny(command, "fromDocNo", "sourceDocNo");
        Type targetCommandType = TelroNexAssemblyLoader.RequireType(flow.TargetSpec.CommandTypeName);
        object targetCommand = CreateInvoicingCommand(targetCommandType);
        // Prefers AddNew(bool) and falls back to a parameterless AddNew. Each overload is found
        // only by its exact parameter list.
        MethodInfo addNew = targetCommandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null)
            ?? targetCommandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (addNew == null) throw new MissingMethodException(targetCommandType.FullName, "AddNew()");
        // The argument list is chosen from the overload found: AddNew(bool) is called with true,
        // and the parameterless one is called with no arguments.
        object targetDocument = addNew.GetParameters().Length == 1
            ? Invoke(addNew, targetCommand, true)
            : Invoke(addNew, targetCommand, null);

        // The party code is copied from the source only when it is not blank, so an empty source
        // value never clears whatever the new document already holds.
        object sourceDocument = ViewTransferSourceDocument(flow.IsSales, flow.TransferFromName, sourceDocNo);
        string partyCode = GetPropertyText(sourceDocument, flow.TargetSpec.PartyProperty);
        if (!string.IsNullOrWhiteSpace(partyCode))
        {
            SetProperty(targetDocument, flow.TargetSpec.PartyProperty, partyCode);
        }

        // Command values for DocNo, DocDate, Description and Ref are applied after the party copy,
        // and ApplyInvoicingHeaderFields runs after them.
        SetPropertyIfCommandValue(targetDocument, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(targetDocument, "DocDate", command, "docDate");
        SetPropertyIfCommandValue(targetDocument, "Description", command, "description");
        SetPropertyIfCommandValue(targetDocument, "Ref", command, "ref");
        ApplyInvoicingHeaderFields(targetDocument, command);
        // These posting and zero-total flags are set only on documents that expose the properties.
        // Missing properties are skipped without error.
        SetPropertyIfExists(targetDocument, "PostToStock", true);
        SetPropertyIfExists(targetDocument, "PostToGL", true);
        SetPropertyIfExists(targetDocument, "EnableZeroNetTotalChecking", true);

        DataTable sourceDetails = FindDetailTable(sourceDocument);
        // This check runs before the enum type and the partial-transfer method are resolved, so a
        // source without detail rows fails with this message first.
        if (sourceDetails == null || sourceDetails.Rows.Count == 0)
        {
            throw new InvalidOperationException("Source document has no detail rows to partial transfer: " + sourceDocNo);
        }

        Type transferFromEnum = TelroNexAssemblyLoader.RequireType(flow.TransferFromTypeName);
        // Enum.Parse is case-sensitive here and throws ArgumentException if TransferFromName is
        // not a member of the resolved enum type.
        object transferFrom = Enum.Parse(transferFromEnum, flow.TransferFromName);
        MethodInfo partialTransferMethod = FindPartialTransferMethod(targetDocument, transferFromEnum);
        // When the target document has no usable partial-transfer method, a blocked result is
        // returned and nothing is saved.
        if (partialTransferMethod == null)
        {
            return GuardedPartialTransferBlocked(flow, targetDocument, sourceDocNo);
        }

        // Which source rows are transferred depends on SelectPartialTransferRows reading the
        // command. Only calls that return true are counted.
        List<DataRow> rowsToTransfer = SelectPartialTransferRows(sourceDetails, command);
        int transferredRows = 0;
        foreach (DataRow row in rowsToTransfer)
        {
            if (InvokePartialTransferDetail(targetDocument, partialTransferMethod, transferFrom, sourceDocNo, row, command))
            {
                transferredRows++;
            }
        }

        // If no selected row transferred, the method throws before any recalculation or save, so
        // the unsaved target document is abandoned.
        if (transferredRows == 0)
        {
            throw new InvalidOperationException("No source detail rows were partial transferred from " + sourceDocNo);
        }

        // Both total-recalculation methods are tried, each only if it exists, and EndEdit runs
        // before Save. Save itself is required and fails if missing.
        InvokeNoArgIfExists(targetDocument, "CalcNetTotal");
        InvokeNoArgIfExists(targetDocument, "RecalculateNetTotal");
        InvokeNoArgIfExists(targetDocument, "EndEdit");
        InvokeNoArg(targetDocument, "Save");

        // The party key in the result uses the spec's command-side name, while its value is read
        // back from the saved document's party property.
        var result = new Dictionary<string, object>
        {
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
        // Line items are read from the target document after saving, so they reflect what the
        // document holds rather than the request.
        AddLineItems(result, FindDetailTable(targetDocument));
        return result;
    }

    /// <summary>
    /// Loads the target document only to confirm it exists, then returns the blocked result. No
    /// reversal is performed on the document.
    /// </summary>
    public IDictionary<string, object> ReverseDocumentTransfer(IDictionary<string, object> command)
    {
        LinkedTransferFlowSpec flow = FindLinkedTransferFlow(command);
        string targetDocNo = RequiredAny(command, "targetDocNo", "docNo");
        object targetDocument = ViewInvoicingDocument(flow.TargetDocument, targetDocNo);
        return GuardedReverseTransferBlocked(flow, targetDocument, targetDocNo);
    }

    /// <summary>
    /// With createReplacement true, the call becomes a partial transfer; otherwise, it returns the
    /// same blocked result as ReverseDocumentTransfer under a different name.
    /// </summary>
    public IDictionary<string, object> RebuildLinkedDocumentLines(IDictionary<string, object> command)
    {
        LinkedTransferFlowSpec flow = FindLinkedTransferFlow(command);
        // createReplacement defaults to "false", and ParseBool falls back to false.
        bool createReplacement = ParseBool(Optional(command, "createReplacement", "false"), false);
        if (createReplacement)
        {
            var partialCommand = new Dictionary<string, object>(command, StringComparer.OrdinalIgnoreCase);
            partialCommand["fromDocument"] = flow.SourceDocument;
            partialCommand["toDocument"] = flow.TargetDocument;
            return this.PartialTransferDocument(partialCommand);
        }

        string targetDocNo = RequiredAny(command, "targetDocNo", "docNo");
        object targetDocument = ViewInvoicingDocument(flow.TargetDocument, targetDocNo);
        // The blocked result is reused, and only its name and workflow text are replaced.
        var result = GuardedReverseTransferBlocked(flow, targetDocument, targetDocNo);
        result["name"] = "rebuildLinkedDocumentLinesBlocked";
        result["workflow"] = "Correct process is reverse then partial transfer; reverse/untransfer SDK method is not proven yet for this document flow.";
        return result;
    }

    /// <summary>
    /// Builds and saves a sales invoice. BuildSalesInvoice with save false produces the same result
    /// without saving, named salesInvoiceValidation.
    /// </summary>
    public IDictionary<string, object> CreateSalesInvoice(IDictionary<string, object> command)
    {
        return BuildSalesInvoice(command, true);
    }

    private IDictionary<string, object> BuildSalesInvoice(IDictionary<string, object> command, bool save)
    {
        Type commandType = TelroNexAssemblyLoader.RequireType("TelroNex.Invoicing.Sales.Invoice.InvoiceCommand");
        // Create is looked up with the runtime types of session and dbSetting, so it matches only
        // an overload declared with exactly those parameter types.
        MethodInfo create = commandType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { session.GetType(), dbSetting.GetType() }, null);
        if (create == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession,DBSetting)");

        object invoiceCommand = Invoke(create, null, session, dbSetting);
        MethodInfo addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew(bool)");

        object invoice = Invoke(addNew, invoiceCommand, true);
        SetProperty(invoice, "DebtorCode", Required(command, "debtorCode"));
        // When docDate is absent, today's date is formatted as yyyy-MM-dd with the invariant
        // culture and then passed through ParseDate like a supplied value.
        SetProperty(invoice, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
        SetPropertyIfCommandValue(invoice, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(invoice, "Description", command, "description");
        SetPropertyIfCommandValue(invoice, "Ref", command, "ref");
        ApplyInvoicingHeaderFields(invoice, command);
        // The native field report is kept so that AddNativeFieldWriteResult can add it to the
        // result after the document is built.
        NativeFieldWriteReport nativeFieldReport = ApplyNativeMasterFields(invoice, command);
        // UDF values for the header are applied with the context label "Sales invoice header", and
        // this helper throws on failure, so an invalid UDF stops the build before details are
        // added.
        ApplyObjectUdfValuesOrThrow(invoice, command, "Sales invoice header");
        SetPropertyIfExists(invoice, "PostToStock", true);
        SetPropertyIfExists(invoice, "PostToGL", true);
        SetPropertyIfExists(invoice, "EnableZeroNetTotalChecking", true);
        // Details are added with a posting account code worked out from the command and the
        // invoice command object. The boolean arguments are passed as false.
        AddInvoicingDetails(invoice, command, false, GetSalesInvoicingPostingAccountCode(command, invoiceCommand), false);
        // Unlike the partial transfer path, CalcNetTotal is required here and runs before Save, so
        // the totals are computed whether or not the invoice is saved.
        InvokeNoArg(invoice, "CalcNetTotal");
        if (save)
        {
            InvokeNoArg(invoice, "Save");
        }

        // salesAgent and deliverAddress1 prefer values read from the document and fall back to the
        // command keys in order. deliverAddress1FromDocument uses only the document's property
        // variants, so it stays empty when none are set.
        var result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", save ? "salesInvoice" : "salesInvoiceValidation" },
            { "saved", save },
            { "docNo", Convert.ToString(GetProperty(invoice, "DocNo")) },
            { "docKey", Convert.ToString(GetProperty(invoice, "DocKey")) },
            { "debtorCode", Required(command, "debtorCode") },
            { "taxEntityID", GetPropertyText(invoice, "TaxEntityID") },
            { "finalTotal", Convert.ToString(GetProperty(invoice, "FinalTotal")) },
            { "netTotal", Convert.ToString(GetProperty(invoice, "NetTotal")) },
            { "detailCount", Convert.ToString(GetProperty(invoice, "DetailCount")) },
            { "salesAgent", FirstNonEmpty(GetPropertyText(invoice, "SalesAgent"), Optional(command, "salesAgent", ""), Optional(command, "salesAgentCode", "")) },
            { "deliverAddress1", FirstNonEmpty(GetPropertyText(invoice, "DeliverAddress1"), GetPropertyText(invoice, "DeliverAddr1"), GetPropertyText(invoice, "DeliveryAddress1"), GetPropertyText(invoice, "DeliveryAddr1"), Optional(command, "deliverAddress1", ""), Optional(command, "deliveryAddress1", ""), Optional(command, "deliverAddr1", ""), Optional(command, "deliveryAddr1", "")) },
            { "deliverAddress1FromDocument", FirstNonEmpty(GetPropertyText(invoice, "DeliverAddress1"), GetPropertyText(invoice, "DeliverAddr1"), GetPropertyText(invoice, "DeliveryAddress1"), GetPropertyText(invoice, "DeliveryAddr1")) }
        };
        // Requested UDF values, the native field result and the line items are added after the
        // core fields, all read from the built invoice object.
        AddRequestedUdfValues(result, invoice, command);
        AddNativeFieldWriteResult(result, nativeFieldReport, invoice);
        AddLineItems(result, FindDetailTable(invoice));
        return result;
    }
}
