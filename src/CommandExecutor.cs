/*
 * Runs one command dictionary for the configured company against TelroNexSdkClient and returns a
 * result dictionary. Execute normalizes the payload and its type name, requires an active company
 * and a policy pass, and replays a stored result when the commandId is already known. Otherwise
 * Dispatch tries, in order, a validate-only preflight, bulk creation, an explicit type switch, and
 * finally lookup sets and prefix rules that end in client calls or locally built blocked answers.
 * Bulk creation turns each record into a row command that re-enters Execute, so each row gets its
 * own policy check, stored result, read-back and audit entry.
 */
using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Routes one normalized command for the configured company to TelroNexSdkClient. It stamps the
/// result with ids, attaches a readBack envelope, and handles idempotency and audit. Write types
/// without a proven SDK path get a blocked answer with ok false rather than an exception.
/// </summary>
internal sealed class CommandExecutor
{
    /// <summary>
    /// Set once by the constructor and never null afterwards. Every SDK call in this class goes
    /// through this instance, including the reloads that Execute passes on for verifyAfterSave.
    /// </summary>
    private readonly TelroNexSdkClient client;
    /// <summary>
    /// Supplies Active, CompanyId and Database. CompanyId keys the policy check, the idempotency
    /// store and the audit entry for every command run here, including each bulk row.
    /// </summary>
    private readonly ConnectorConfig config;

    /// <summary>
    /// Rejects null dependencies up front, so Execute and the helpers can use both fields without
    /// null checks.
    /// </summary>
    public CommandExecutor(TelroNexSdkClient client, ConnectorConfig config)
    {
        if (client == null)
            throw new ArgumentNullException("client");
        if (config == null)
            throw new ArgumentNullException("config");

        this.client = client;
        this.config = config;
    }

    /// <summary>
    /// Steps run in a fixed order: payload normalization, type aliasing, the active check, the
    /// policy check, the idempotency lookup, then dispatch, stamping, read-back, save and audit.
    /// Any exception propagates to the caller. Because the save and the audit come after Dispatch,
    /// a command that throws leaves no stored result and no audit entry, so retrying the same
    /// commandId runs it again.
    /// </summary>
    public IDictionary<string, object> Execute(Dictionary<string, object> command)
    {
        if (command == null)
            throw new ArgumentNullException("command");

        // The normalized payload replaces the caller's argument and is cast back to
        // Dictionary<string, object>. All later reads and the alias writes below act on the
        // returned object.
        command = (Dictionary<string, object>)NativePayloadNormalizer.Normalize(command);

        // A caller-supplied commandId is the idempotency key. When it is absent or empty, a fresh
        // 32-hex-digit GUID is generated, so such a command can never be replayed from the store.
        string commandId = GetOptional(command, "commandId");
        if (string.IsNullOrEmpty(commandId))
            commandId = Guid.NewGuid().ToString("n");

        // GetRequired throws for an absent, null or empty type before any company or policy check
        // runs.
        string requestedType = GetRequired(command, "type");
        string type = NormalizeCommandType(requestedType);
        // The command is only rewritten when the alias lookup changed the name, not merely its
        // case. Example: list-tax-codes becomes list-tax-types. The original is kept under
        // requestedType unless the caller already set that key, and type is overwritten so the
        // client sees the canonical name.
        if (!string.Equals(type, requestedType, StringComparison.OrdinalIgnoreCase))
        {
            if (!command.ContainsKey("requestedType"))
                command["requestedType"] = requestedType;
            command["type"] = type;
        }

        // The inactive check comes before the idempotency lookup, so an inactive company cannot
        // even replay a stored result.
        if (!config.Active)
            throw new UnauthorizedAccessException("Company is inactive and cannot execute commands: " + config.CompanyId);

        // Policy is checked against the normalized type, so an alias and its canonical name fall
        // under the same rule.
        CommandPolicy.EnsureAllowed(config.CompanyId, type);

        IDictionary<string, object> cached;
        // A stored result for this company and commandId is returned exactly as saved, with its
        // stamps and readBack. Dispatch, read-back, save and audit are all skipped.
        if (IdempotencyStore.TryLoad(config.CompanyId, commandId, out cached))
            return cached;

        // After dispatch, the three stamps overwrite any keys of the same name that the client put
        // in the result. Callers therefore always see the normalized type, the effective commandId
        // and the configured company.
        IDictionary<string, object> result = Dispatch(commandId, type, command);
        result["commandId"] = commandId;
        result["type"] = type;
        result["companyId"] = config.CompanyId;
        // Runs after stamping and before the save, so a later replay of this commandId returns a
        // result that already carries the readBack envelope.
        AttachReadBackEnvelope(result, type, command, client);
        // Answers with ok false, including blocked answers, are saved as well. Repeating a blocked
        // command with the same commandId therefore replays the blocked answer without dispatching
        // again.
        IdempotencyStore.Save(config.CompanyId, commandId, result);
        // The audit entry is written with true for every result that reaches this point, including
        // ok false answers. Commands that threw never get here.
        AuditLog.Write(config.CompanyId, config.Database, commandId, type, true);
        return result;
    }

    /// <summary>
    /// Returns the first route that applies: validate-only preflight, bulk creation, the explicit
    /// type switch, then the category sets and prefix rules. validateOnly is tested first, so a
    /// create- or update- command with that flag set never reaches the writing client call.
    /// </summary>
    private IDictionary<string, object> Dispatch(string commandId, string type, Dictionary<string, object> command)
    {
        // bulk-create names start with bulk-, so validateOnly does not stop a bulk command here.
        // Instead the flag is copied into each row command, and each row is validated rather than
        // saved. Example: bulk-create-debtors with validateOnly true and 3 records yields 3
        // ValidateCommand results inside the bulk rows.
        if (BoolOption(command, "validateOnly", false) && IsPreflightableWrite(type))
        {
            IDictionary<string, object> validation = client.ValidateCommand(command);
            // The marker separates a preflight answer from a real save. Execute still stamps it
            // and attaches a fast readBack envelope, because the type remains a create- or update-
            // type.
            validation["validateOnly"] = true;
            return validation;
        }

        // The literal bulk-create is compared with exact case here, while the named bulk types are
        // looked up in BulkCreateCommands ignoring case.
        if (type == "bulk-create" || BulkCreateCommands.ContainsKey(type))
            return ExecuteBulkCreate(commandId, type, command);

        IDictionary<string, object> result;
        if (TryExecuteNamed(type, command, out result))
            return result;

        return ExecuteByCategory(type, command);
    }

    /// <summary>
    /// Maps each explicitly listed type to one client call or local blocked answer and returns
    /// true. A string switch compares with exact, case-sensitive equality, unlike the
    /// case-insensitive sets used by ExecuteByCategory.
    /// </summary>
    private bool TryExecuteNamed(string type, Dictionary<string, object> command, out IDictionary<string, object> result)
    {
        switch (type)
        {
            case "read-ontology-source": result = client.ReadOntologySource(command); break;
            case "run-company-discovery": result = client.RunCompanyDiscovery(command); break;
            case "read-company-profile": result = client.ReadCompanyProfile(command); break;
            case "create-account-book": result = client.CreateAccountBook(command); break;
            case "read-company-ai-context": result = client.ReadCompanyAiContext(command); break;
            case "read-field-catalog": result = client.ReadFieldCatalog(command); break;
            case "validate-command": result = client.ValidateCommand(command); break;
            case "suggest-command-fixes": result = client.SuggestCommandFixes(command); break;
            case "explain-command-error": result = client.ExplainCommandError(command); break;
            case "read-document-linkage": result = client.ReadDocumentLinkage(command); break;
            case "list-pos-raw-transactions": result = client.ListPosRawTransactions(command); break;
            case "get-pos-raw-transaction": result = client.GetPosRawTransaction(command); break;
            // This and the other parameterless client calls receive no part of the command, so
            // filter keys sent with these types are not passed on.
            case "read-debtors": result = client.ReadDebtors(); break;
            case "get-debtor-credit-control": result = client.GetDebtorCreditControl(command); break;
            case "get-debtor-detail": result = client.GetDebtorDetail(command); break;
            case "get-creditor-detail": result = client.GetCreditorDetail(command); break;
            case "read-creditors": result = client.ReadCreditors(); break;
            case "read-items": result = client.ReadItems((IDictionary<string, object>)command); break;
            // read-items-all and export-items are two names for the same ReadAllItems call.
            case "read-items-all":
            case "export-items": result = client.ReadAllItems(command); break;
            case "get-stock-item-detail": result = client.GetStockItemDetail(command); break;
            case "read-locations": result = client.ReadLocations(); break;

            case "read-gst-settings": result = client.ReadGstSettings(); break;
            // GST and SST settings updates go to the client's blocked-update method rather than to
            // a write call.
            case "update-gst-settings": result = client.GuardedTaxSettingsUpdateBlocked(type); break;
            case "read-sst-settings": result = client.ReadSstSettings(); break;
            case "update-sst-settings": result = client.GuardedTaxSettingsUpdateBlocked(type); break;
            case "list-gst-processors": result = client.ListGstProcessors(); break;
            case "get-gst-processor": result = client.GetGstProcessor(command); break;
            case "list-sst-processors": result = client.ListSstProcessors(); break;
            case "get-sst-processor": result = client.GetSstProcessor(command); break;

            // Only these five dotted e-invoice names are handled in this switch. The e-invoice
            // action names fall through to EInvoiceGuardedCommands in ExecuteByCategory.
            case "einvoice.setting.get": result = client.ReadEInvoiceSettings(); break;
            case "einvoice.status.list": result = client.ListEInvoiceSubmissionStatus(command); break;
            case "einvoice.consolidated.list": result = client.ListConsolidatedEInvoices(command); break;
            case "einvoice.self-billed.list": result = client.ListEInvoiceSelfBilled(command); break;
            case "einvoice.supplier-item-mapping.list": result = client.ListEInvoiceSupplierItemMappings(command); break;

            case "create-debtor": result = client.CreateDebtor(command); break;
            case "update-debtor": result = client.UpdateDebtor(command); break;
            case "create-creditor": result = client.CreateCreditor(command); break;
            case "update-creditor": result = client.UpdateCreditor(command); break;
            case "create-item": result = client.CreateItem(command); break;
            case "update-item": result = client.UpdateItem(command); break;
            case "stock-balance": result = client.StockBalance(command); break;
            case "read-stock-movement": result = client.ReadStockMovement(command); break;

            case "list-stock-adjustments": result = client.ListStockAdjustments(); break;
            case "list-stock-receives": result = client.ListStockReceives(); break;
            case "list-stock-issues": result = client.ListStockIssues(); break;
            case "list-stock-transfers": result = client.ListStockTransfers(); break;
            case "list-stock-uom-conversions": result = client.ListStockUomConversions(); break;
            case "list-stock-takes": result = client.ListStockTakes(); break;
            case "list-stock-write-offs": result = client.ListStockWriteOffs(); break;
            case "list-stock-update-costs": result = client.ListStockUpdateCosts(); break;
            case "list-item-packages": result = client.ListItemPackages(); break;
            case "list-bom-items": result = client.ListBomItems(); break;
            case "list-stock-assemblies": result = client.ListStockAssemblies(); break;
            case "list-stock-assembly-orders": result = client.ListStockAssemblyOrders(); break;
            case "list-stock-disassemblies": result = client.ListStockDisassemblies(); break;
            case "get-stock-adjustment": result = client.GetStockAdjustment(command); break;
            case "get-stock-receive": result = client.GetStockReceive(command); break;
            case "get-stock-issue": result = client.GetStockIssue(command); break;
            case "get-stock-transfer": result = client.GetStockTransfer(command); break;
            case "get-stock-uom-conversion": result = client.GetStockUomConversion(command); break;
            case "get-stock-take": result = client.GetStockTake(command); break;
            case "get-stock-write-off": result = client.GetStockWriteOff(command); break;
            case "get-stock-update-cost": result = client.GetStockUpdateCost(command); break;
            case "get-item-package": result = client.GetItemPackage(command); break;
            case "get-item-bom": result = client.GetItemBom(command); break;
            case "get-stock-assembly": result = client.GetStockAssembly(command); break;
            case "get-stock-assembly-order": result = client.GetStockAssemblyOrder(command); break;
            case "get-stock-disassembly": result = client.GetStockDisassembly(command); break;

            case "read-default-accounts": result = client.ReadDefaultAccounts(); break;
            case "read-payment-methods": result = client.ReadPaymentMethods(); break;
            case "read-ar-outstanding": result = client.ReadAROutstanding(command); break;
            case "read-ar-outstanding-documents": result = client.ReadAROutstandingDocuments(command); break;
            case "read-ap-outstanding": result = client.ReadAPOutstanding(command); break;
            case "read-ap-outstanding-documents": result = client.ReadAPOutstandingDocuments(command); break;
            case "read-chart-accounts": result = client.ReadChartAccounts(command); break;
            case "get-gl-account": result = client.GetGLAccount(command); break;
            case "read-gl-account-balance": result = client.ReadGLAccountBalance(command); break;
            case "create-gl-account": result = client.CreateGLAccount(command); break;
            case "create-fixed-asset-gl-accounts": result = client.CreateFixedAssetGLAccounts(command); break;
            case "list-gl-bank-cash-accounts": result = client.ListGLBankCashAccounts(); break;
            case "read-gl-cash-flow-accounts": result = client.ReadGLCashFlowAccounts(); break;
            case "list-gl-cheques": result = client.ListGLCheques(command); break;
            case "list-gl-cash-book-documents": result = client.ListGLCashBookDocuments(command); break;
            case "get-gl-cash-book-entry": result = client.GetGLCashBookEntry(command); break;
            case "list-gl-cash-book-entries": result = client.ListGLCashBookEntries(command); break;
            case "list-gl-bank-reconciliations": result = client.ListGLBankReconciliations(); break;
            case "get-gl-bank-reconciliation": result = client.GetGLBankReconciliation(command); break;
            case "list-gl-bank-reconciliation-uncleared": result = client.ListGLBankReconciliationUncleared(command); break;
            case "validate-gl-bank-reconciliation": result = client.ValidateGLBankReconciliation(command); break;
            case "validate-gl-cash-book-payment": result = client.ValidateGLCashBookPayment(command); break;
            case "validate-gl-cash-book-receipt": result = client.ValidateGLCashBookReceipt(command); break;
            case "list-journal-entries": result = client.ListJournalEntries(command); break;
            case "get-journal-entry": result = client.GetJournalEntry(command); break;

            case "list-ar-payments": result = client.ListARPayments(); break;
            case "list-ap-payments": result = client.ListAPPayments(); break;
            case "list-ar-deposits": result = client.ListARDeposits(); break;
            case "list-ap-deposits": result = client.ListAPDeposits(); break;
            case "list-ar-invoices": result = client.ListARInvoices(); break;
            case "list-ap-invoices": result = client.ListAPInvoices(); break;
            case "list-ar-refunds": result = client.ListARRefunds(); break;
            case "list-ap-refunds": result = client.ListAPRefunds(); break;
            case "list-ar-credit-notes": result = client.ListARCreditNotes(); break;
            case "list-ar-debit-notes": result = client.ListARDebitNotes(); break;
            case "list-ap-credit-notes": result = client.ListAPCreditNotes(); break;
            case "list-ap-debit-notes": result = client.ListAPDebitNotes(); break;
            case "list-arap-contras": result = client.ListARAPContras(); break;
            case "get-ar-payment": result = client.GetARPayment(command); break;
            case "get-ap-payment": result = client.GetAPPayment(command); break;
            case "get-ar-deposit": result = client.GetARDeposit(command); break;
            case "get-ap-deposit": result = client.GetAPDeposit(command); break;
            case "get-ar-invoice": result = client.GetARInvoice(command); break;
            case "get-ap-invoice": result = client.GetAPInvoice(command); break;
            case "get-ar-refund": result = client.GetARRefund(command); break;
            case "get-ap-refund": result = client.GetAPRefund(command); break;
            case "get-ar-credit-note": result = client.GetARCreditNote(command); break;
            case "get-ar-debit-note": result = client.GetARDebitNote(command); break;
            case "get-ap-credit-note": result = client.GetAPCreditNote(command); break;
            case "get-ap-debit-note": result = client.GetAPDebitNote(command); break;
            case "get-arap-contra": result = client.GetARAPContra(command); break;

            case "list-sales-invoices": result = client.ListSalesInvoices(command); break;
            case "read-item-sales-by-customer": result = client.ReadItemSalesByCustomer(command); break;
            case "sales-report-html": result = client.BuildSalesReportHtml(command); break;
            case "list-telronex-report-templates": result = client.ListTelroNexReportTemplates(command); break;
            case "sales-invoice-telronex-pdf": result = client.ExportSalesInvoiceTelroNexPdf(command); break;
            case "sales-document-telronex-pdf": result = client.ExportSalesDocumentTelroNexPdf((IDictionary<string, object>)command); break;
            case "purchase-document-telronex-pdf": result = client.ExportPurchaseDocumentTelroNexPdf(command); break;
            case "gl-document-telronex-pdf": result = client.ExportGLDocumentTelroNexPdf(command); break;
            case "arap-document-telronex-pdf": result = client.ExportArapDocumentTelroNexPdf(command); break;
            case "debtor-statement-report": result = client.BuildDebtorStatementReport(command); break;
            case "creditor-statement-report": result = client.BuildCreditorStatementReport(command); break;
            case "statement-report-html": result = client.BuildStatementReportHtml(command); break;
            case "arap-statement-telronex-pdf": result = client.ExportArapStatementTelroNexPdf(command); break;
            case "stock-document-telronex-pdf": result = client.ExportStockDocumentTelroNexPdf(command); break;

            case "list-sales-orders": result = client.ListSalesOrders(command); break;
            case "list-delivery-orders": result = client.ListDeliveryOrders(command); break;
            case "list-cash-sales": result = client.ListCashSales(command); break;
            case "list-quotations": result = client.ListQuotations(command); break;
            case "list-advanced-quotations": result = client.ListAdvancedQuotations(); break;
            case "list-sales-credit-notes": result = client.ListSalesCreditNotes(); break;
            case "list-sales-debit-notes": result = client.ListSalesDebitNotes(); break;
            case "list-purchase-orders": result = client.ListPurchaseOrders(command); break;
            case "list-goods-received-notes": result = client.ListGoodsReceivedNotes(command); break;
            case "list-purchase-invoices": result = client.ListPurchaseInvoices(command); break;
            case "list-purchase-returns": result = client.ListPurchaseReturns(); break;
            case "list-cash-purchases": result = client.ListCashPurchases(); break;

            case "get-sales-invoice": result = client.GetSalesInvoice(command); break;
            case "get-sales-order": result = client.GetSalesOrder(command); break;
            case "get-delivery-order": result = client.GetDeliveryOrder(command); break;
            case "get-cash-sale": result = client.GetCashSale(command); break;
            case "get-quotation": result = client.GetQuotation(command); break;
            case "get-advanced-quotation": result = client.GetAdvancedQuotation(command); break;
            case "get-sales-credit-note": result = client.GetSalesCreditNote(command); break;
            case "get-sales-debit-note": result = client.GetSalesDebitNote(command); break;
            case "get-purchase-order": result = client.GetPurchaseOrder(command); break;
            case "get-goods-received-note": result = client.GetGoodsReceivedNote(command); break;
            case "get-purchase-invoice": result = client.GetPurchaseInvoice(command); break;
            case "get-purchase-return": result = client.GetPurchaseReturn(command); break;
            case "get-cash-purchase": result = client.GetCashPurchase(command); break;

            case "validate-sales-invoice": result = client.ValidateSalesInvoice(command); break;
            case "validate-sales-order": result = client.ValidateSalesOrder(command); break;
            case "validate-delivery-order": result = client.ValidateDeliveryOrder(command); break;
            case "validate-cash-sale": result = client.ValidateCashSale(command); break;
            case "validate-quotation": result = client.ValidateQuotation(command); break;
            case "validate-advanced-quotation": result = client.ValidateAdvancedQuotation(command); break;
            case "validate-sales-credit-note": result = client.ValidateSalesCreditNote(command); break;
            case "validate-sales-debit-note": result = client.ValidateSalesDebitNote(command); break;
            case "validate-purchase-order": result = client.ValidatePurchaseOrder(command); break;
            case "validate-goods-received-note": result = client.ValidateGoodsReceivedNote(command); break;
            case "validate-purchase-invoice": result = client.ValidatePurchaseInvoice(command); break;
            case "validate-purchase-return": result = client.ValidatePurchaseReturn(command); break;
            case "validate-cash-purchase": result = client.ValidateCashPurchase(command); break;
            case "validate-ar-invoice": result = client.ValidateARInvoice(command); break;
            case "validate-ap-invoice": result = client.ValidateAPInvoice(command); break;
            case "validate-journal-entry": result = client.ValidateJournalEntry(command); break;
            case "validate-ar-credit-note": result = client.ValidateARCreditNote(command); break;
            case "validate-ar-debit-note": result = client.ValidateARDebitNote(command); break;
            case "validate-ap-credit-note": result = client.ValidateAPCreditNote(command); break;
            case "validate-ap-debit-note": result = client.ValidateAPDebitNote(command); break;
            case "validate-ar-refund": result = client.ValidateARRefund(command); break;
            case "validate-ap-refund": result = client.ValidateAPRefund(command); break;
            case "validate-arap-contra": result = client.ValidateARAPContra(command); break;
            case "validate-ar-payment": result = client.ValidateARPayment(command); break;
            case "validate-ap-payment": result = client.ValidateAPPayment(command); break;
            case "validate-ar-deposit": result = client.ValidateARDeposit(command); break;
            case "validate-ap-deposit": result = client.ValidateAPDeposit(command); break;
            case "validate-stock-adjustment": result = client.ValidateStockAdjustment(command); break;
            case "validate-stock-receive": result = client.ValidateStockReceive(command); break;
            case "validate-stock-issue": result = client.ValidateStockIssue(command); break;
            case "validate-stock-transfer": result = client.ValidateStockTransfer(command); break;
            case "validate-stock-uom-conversion": result = client.ValidateStockUomConversion(command); break;
            case "validate-stock-take": result = client.ValidateStockTake(command); break;
            case "validate-stock-write-off": result = client.ValidateStockWriteOff(command); break;
            case "validate-stock-update-cost": result = client.ValidateStockUpdateCost(command); break;
            case "validate-item-package": result = client.ValidateItemPackage(command); break;
            case "validate-item-bom": result = client.ValidateItemBom(command); break;
            case "validate-stock-assembly": result = client.ValidateStockAssembly(command); break;
            case "validate-stock-assembly-order": result = client.ValidateStockAssemblyOrder(command); break;
            case "validate-stock-disassembly": result = client.ValidateStockDisassembly(command); break;

            case "list-udf-tables": result = client.ListUdfTables(command); break;
            case "list-udf-definitions": result = client.ListUdfDefinitions(command); break;
            case "create-udf-field": result = client.CreateUdfField(command); break;
            case "update-udf-field": result = client.UpdateUdfField(command); break;

            case "create-sales-invoice": result = client.CreateSalesInvoice(command); break;
            case "create-sales-order": result = client.CreateSalesOrder(command); break;
            case "create-delivery-order": result = client.CreateDeliveryOrder(command); break;
            case "create-cash-sale": result = client.CreateCashSale(command); break;
            case "create-quotation": result = client.CreateQuotation(command); break;
            case "create-advanced-quotation": result = client.CreateAdvancedQuotation(command); break;
            case "create-sales-credit-note": result = client.CreateSalesCreditNote(command); break;
            case "create-sales-debit-note": result = client.CreateSalesDebitNote(command); break;
            case "create-purchase-order": result = client.CreatePurchaseOrder(command); break;
            case "create-goods-received-note": result = client.CreateGoodsReceivedNote(command); break;
            case "create-purchase-invoice": result = client.CreatePurchaseInvoice(command); break;
            case "create-purchase-return": result = client.CreatePurchaseReturn(command); break;
            case "create-cash-purchase": result = client.CreateCashPurchase(command); break;

            case "cancel-sales-invoice": result = client.CancelSalesInvoice(command); break;
            case "cancel-sales-order": result = client.CancelSalesOrder(command); break;
            case "cancel-delivery-order": result = client.CancelDeliveryOrder(command); break;
            // Cancelling a cash sale or a cash purchase gets a blocked answer built locally, with
            // no client call.
            case "cancel-cash-sale": result = GuardedCancelBlocked(type); break;
            case "cancel-quotation": result = client.CancelQuotation(command); break;
            case "cancel-advanced-quotation": result = client.CancelAdvancedQuotation(command); break;
            case "cancel-sales-credit-note": result = client.CancelSalesCreditNote(command); break;
            case "cancel-sales-debit-note": result = client.CancelSalesDebitNote(command); break;
            case "cancel-purchase-order": result = client.CancelPurchaseOrder(command); break;
            case "cancel-goods-received-note": result = client.CancelGoodsReceivedNote(command); break;
            case "cancel-purchase-invoice": result = client.CancelPurchaseInvoice(command); break;
            case "cancel-purchase-return": result = client.CancelPurchaseReturn(command); break;
            case "cancel-cash-purchase": result = GuardedCancelBlocked(type); break;

            // Voiding these documents reuses the matching client cancel call.
            // VoidWithCancelDocument then tags the result so callers can see that a cancel call
            // carried out the void request.
            case "void-sales-invoice": result = VoidWithCancelDocument(client.CancelSalesInvoice, command); break;
            case "void-sales-order": result = VoidWithCancelDocument(client.CancelSalesOrder, command); break;
            case "void-delivery-order": result = VoidWithCancelDocument(client.CancelDeliveryOrder, command); break;
            case "void-cash-sale": result = GuardedVoidBlocked(type); break;
            case "void-quotation": result = VoidWithCancelDocument(client.CancelQuotation, command); break;
            case "void-advanced-quotation": result = VoidWithCancelDocument(client.CancelAdvancedQuotation, command); break;
            case "void-sales-credit-note": result = VoidWithCancelDocument(client.CancelSalesCreditNote, command); break;
            case "void-sales-debit-note": result = VoidWithCancelDocument(client.CancelSalesDebitNote, command); break;
            case "void-purchase-order": result = VoidWithCancelDocument(client.CancelPurchaseOrder, command); break;
            case "void-goods-received-note": result = VoidWithCancelDocument(client.CancelGoodsReceivedNote, command); break;
            case "void-purchase-invoice": result = VoidWithCancelDocument(client.CancelPurchaseInvoice, command); break;
            case "void-purchase-return": result = VoidWithCancelDocument(client.CancelPurchaseReturn, command); break;
            case "void-cash-purchase": result = GuardedVoidBlocked(type); break;

            case "delete-sales-invoice": result = client.DeleteSalesInvoice(command); break;
            case "delete-sales-order": result = client.DeleteSalesOrder(command); break;
            case "delete-delivery-order": result = client.DeleteDeliveryOrder(command); break;
            case "delete-cash-sale": result = client.DeleteCashSale(command); break;
            case "delete-quotation": result = client.DeleteQuotation(command); break;
            case "delete-advanced-quotation": result = client.DeleteAdvancedQuotation(command); break;
            case "delete-sales-credit-note": result = client.DeleteSalesCreditNote(command); break;
            case "delete-sales-debit-note": result = client.DeleteSalesDebitNote(command); break;
            case "delete-purchase-order": result = client.DeletePurchaseOrder(command); break;
            case "delete-goods-received-note": result = client.DeleteGoodsReceivedNote(command); break;
            case "delete-purchase-invoice": result = client.DeletePurchaseInvoice(command); break;
            case "delete-purchase-return": result = client.DeletePurchaseReturn(command); break;
            case "delete-cash-purchase": result = client.DeleteCashPurchase(command); break;

            case "transfer-quotation-to-sales-order": result = client.TransferQuotationToSalesOrder(command); break;
            case "transfer-quotation-to-delivery-order": result = client.TransferQuotationToDeliveryOrder(command); break;
            case "transfer-quotation-to-sales-invoice": result = client.TransferQuotationToSalesInvoice(command); break;
            case "transfer-sales-order-to-delivery-order": result = client.TransferSalesOrderToDeliveryOrder(command); break;
            case "transfer-sales-order-to-sales-invoice": result = client.TransferSalesOrderToSalesInvoice(command); break;
            case "transfer-sales-order-to-purchase-order": result = client.TransferSalesOrderToPurchaseOrder(command); break;
            case "transfer-delivery-order-to-sales-invoice": result = client.TransferDeliveryOrderToSalesInvoice(command); break;
            case "transfer-sales-invoice-to-sales-credit-note": result = client.TransferSalesInvoiceToSalesCreditNote(command); break;
            case "transfer-purchase-order-to-goods-received-note": result = client.TransferPurchaseOrderToGoodsReceivedNote(command); break;
            case "transfer-purchase-order-to-purchase-invoice": result = client.TransferPurchaseOrderToPurchaseInvoice(command); break;
            case "transfer-goods-received-note-to-purchase-invoice": result = client.TransferGoodsReceivedNoteToPurchaseInvoice(command); break;
            case "transfer-purchase-invoice-to-purchase-return": result = client.TransferPurchaseInvoiceToPurchaseReturn(command); break;
            case "partial-transfer-document": result = client.PartialTransferDocument(command); break;
            case "reverse-document-transfer": result = client.ReverseDocumentTransfer(command); break;
            case "rebuild-linked-document-lines": result = client.RebuildLinkedDocumentLines(command); break;

            case "create-ap-invoice": result = client.CreateAPInvoice(command); break;
            case "create-ar-invoice": result = client.CreateARInvoice(command); break;
            case "create-journal-entry": result = client.CreateJournalEntry(command); break;
            case "create-gl-cash-book-payment": result = client.CreateGLCashBookPayment(command); break;
            case "create-gl-cash-book-receipt": result = client.CreateGLCashBookReceipt(command); break;
            case "create-gl-bank-reconciliation": result = client.CreateGLBankReconciliation(command); break;
            case "create-ar-credit-note": result = client.CreateARCreditNote(command); break;
            case "create-ar-debit-note": result = client.CreateARDebitNote(command); break;
            case "create-ap-credit-note": result = client.CreateAPCreditNote(command); break;
            case "create-ap-debit-note": result = client.CreateAPDebitNote(command); break;
            case "create-ar-refund": result = client.CreateARRefund(command); break;
            case "create-ap-refund": result = client.CreateAPRefund(command); break;
            case "create-arap-contra": result = client.CreateARAPContra(command); break;
            case "create-ar-payment": result = client.CreateARPayment(command); break;
            case "create-ap-payment": result = client.CreateAPPayment(command); break;
            case "create-ar-deposit": result = client.CreateARDeposit(command); break;
            case "create-ap-deposit": result = client.CreateAPDeposit(command); break;
            // GL cash book and journal entry voids call the client's cancel method with the
            // literal "void" as the second argument, without the operation tagging used for sales
            // and purchase voids.
            case "void-gl-cash-book-entry": result = client.CancelGLCashBookEntry(command, "void"); break;
            case "delete-gl-cash-book-entry": result = client.DeleteGLCashBookEntry(command); break;
            case "void-journal-entry": result = client.CancelJournalEntry(command, "void"); break;
            case "delete-journal-entry": result = client.DeleteJournalEntry(command); break;

            case "create-stock-adjustment": result = client.CreateStockAdjustment(command); break;
            case "create-stock-receive": result = client.CreateStockReceive(command); break;
            case "create-stock-issue": result = client.CreateStockIssue(command); break;
            case "create-stock-transfer": result = client.CreateStockTransfer(command); break;
            case "create-stock-uom-conversion": result = client.CreateStockUomConversion(command); break;
            case "create-stock-take": result = client.CreateStockTake(command); break;
            case "create-stock-write-off": result = client.CreateStockWriteOff(command); break;
            case "create-stock-update-cost": result = client.CreateStockUpdateCost(command); break;
            case "create-item-package": result = client.CreateItemPackage(command); break;
            case "create-item-bom": result = client.CreateItemBom(command); break;
            // update-item-bom has its own client call here, and IsGuardedEdit excludes it as well.
            case "update-item-bom": result = client.UpdateItemBom(command); break;
            case "create-stock-assembly": result = client.CreateStockAssembly(command); break;
            case "create-stock-assembly-order": result = client.CreateStockAssemblyOrder(command); break;
            case "create-stock-disassembly": result = client.CreateStockDisassembly(command); break;

            case "update-gl-cash-book-entry": result = client.UpdateGLCashBookEntry(command); break;
            case "update-ar-invoice": result = client.UpdateARInvoice(command); break;
            case "update-ap-invoice": result = client.UpdateAPInvoice(command); break;
            case "update-ar-credit-note": result = client.UpdateARCreditNote(command); break;
            case "update-ar-debit-note": result = client.UpdateARDebitNote(command); break;
            case "update-ap-credit-note": result = client.UpdateAPCreditNote(command); break;
            case "update-ap-debit-note": result = client.UpdateAPDebitNote(command); break;
            case "update-ar-refund": result = client.UpdateARRefund(command); break;
            case "update-ap-refund": result = client.UpdateAPRefund(command); break;
            case "update-ar-payment": result = client.UpdateARPayment(command); break;
            case "update-ap-payment": result = client.UpdateAPPayment(command); break;
            case "update-arap-contra": result = client.UpdateARAPContra(command); break;
            case "update-journal-entry": result = client.UpdateJournalEntry(command); break;
            case "update-sales-invoice": result = client.UpdateSalesInvoice(command); break;
            case "update-sales-order": result = client.UpdateSalesOrder(command); break;
            case "update-delivery-order": result = client.UpdateDeliveryOrder(command); break;
            case "update-cash-sale": result = client.UpdateCashSale(command); break;
            case "update-quotation": result = client.UpdateQuotation(command); break;
            case "update-advanced-quotation": result = client.UpdateAdvancedQuotation(command); break;
            case "update-sales-credit-note": result = client.UpdateSalesCreditNote(command); break;
            case "update-sales-debit-note": result = client.UpdateSalesDebitNote(command); break;
            case "update-purchase-order": result = client.UpdatePurchaseOrder(command); break;
            case "update-goods-received-note": result = client.UpdateGoodsReceivedNote(command); break;
            case "update-purchase-invoice": result = client.UpdatePurchaseInvoice(command); break;
            case "update-purchase-return": result = client.UpdatePurchaseReturn(command); break;
            case "update-cash-purchase": result = client.UpdateCashPurchase(command); break;
            case "update-gl-bank-reconciliation": result = client.UpdateGLBankReconciliation(command); break;
            // Voiding a bank reconciliation is blocked, while its update and delete still go to
            // the client.
            case "void-gl-bank-reconciliation": result = GuardedVoidBlocked(type); break;
            case "delete-gl-bank-reconciliation": result = client.DeleteGLBankReconciliation(command); break;

            // A null result with false sends the type on to ExecuteByCategory. Every listed case
            // returns true, even when the client's answer itself says ok false.
            default:
                result = null;
                return false;
        }

        return true;
    }

    /// <summary>
    /// Checks the case-insensitive lookup sets first, then the prefix rules, and returns the first
    /// match. A type matching nothing throws InvalidOperationException out of Execute. Order
    /// matters because the broad guarded rules at the end match any remaining update-, void- or
    /// delete- name. For example, update-stock-take meets IsStockUpdate before IsGuardedEdit, and
    /// void-ar-invoice reaches CancelArapDocument before IsGuardedVoid.
    /// </summary>
    private IDictionary<string, object> ExecuteByCategory(string type, Dictionary<string, object> command)
    {
        if (GeneralMaintenanceReadCommands.Contains(type)) return client.ListGeneralMaintenance(type);
        if (GeneralMaintenanceGetCommands.Contains(type)) return client.GetGeneralMaintenance(type, command);
        // The guarded create set is tested before the ordinary create set, so
        // create-general-account-type gets a blocked answer whose suggestion is manual setup.
        if (GeneralMaintenanceGuardedCreateCommands.Contains(type)) return GuardedCreateBlocked(type);
        if (GeneralMaintenanceCreateCommands.Contains(type)) return client.CreateGeneralMaintenance(type, command);
        if (GeneralMaintenanceUpdateCommands.Contains(type)) return client.UpdateGeneralMaintenance(type, command);
        if (StockMaintenanceReadCommands.Contains(type)) return client.ListStockMaintenance(type);
        if (StockMaintenanceGetCommands.Contains(type)) return client.GetStockMaintenance(type, command);
        if (StockMaintenanceCreateCommands.Contains(type)) return client.CreateStockMaintenance(type, command);
        if (StockMaintenanceUpdateCommands.Contains(type)) return client.UpdateStockMaintenance(type, command);
        if (TaxMaintenanceReadCommands.Contains(type)) return client.ListTaxMaintenance(type);
        if (TaxMaintenanceGetCommands.Contains(type)) return client.GetTaxMaintenance(type, command);
        if (TaxMaintenanceCreateCommands.Contains(type)) return client.CreateTaxMaintenance(type, command);
        if (TaxMaintenanceUpdateCommands.Contains(type)) return client.UpdateTaxMaintenance(type, command);
        // Tax compliance writes and e-invoice actions are answered by the client's own blocked
        // methods rather than by a locally built blocked dictionary.
        if (TaxComplianceWriteCommands.Contains(type)) return client.GuardedTaxComplianceWriteBlocked(type);
        if (EInvoiceGuardedCommands.Contains(type)) return client.GuardedEInvoiceActionBlocked(type);
        if (IsDocumentDetailLineCommand(type)) return client.ReadDocumentDetailLines(type, command);
        // A stock update is sent to the client only when the command carries at least one key from
        // StockEditPatchKeys; otherwise it gets an edit-blocked answer. Example:
        // update-stock-transfer with only docNo is blocked, while the same command with a
        // description key goes to UpdateStockDocument.
        if (IsStockUpdate(type)) return HasStockEditPatch(command) ? client.UpdateStockDocument(type, command) : GuardedEditBlocked(type);
        if (IsStockVoid(type)) return client.VoidStockDocument(type, command);
        if (IsStockDelete(type)) return client.DeleteStockDocument(type, command);
        if (IsArapVoid(type)) return client.CancelArapDocument(type, command);
        if (IsArapDelete(type)) return client.DeleteArapDocument(type, command);
        // Any delete-, void- or update- name that reaches this point has no client route and gets
        // the matching blocked answer with ok false.
        if (IsGuardedDelete(type)) return GuardedDeleteBlocked(type);
        if (IsGuardedVoid(type)) return GuardedVoidBlocked(type);
        if (IsGuardedEdit(type)) return GuardedEditBlocked(type);

        throw new InvalidOperationException("Unsupported command type: " + type);
    }

    /// <summary>
    /// Returns the canonical name for a known alias, matched ignoring case, and otherwise the input
    /// unchanged, including its case. Example: Get-Tax-Code returns get-tax-type, and get-tax-type
    /// returns itself.
    /// </summary>
    private static string NormalizeCommandType(string type)
    {
        string alias;
        return CommandTypeAliases.TryGetValue(type, out alias) ? alias : type;
    }

    /// <summary>
    /// Only null and empty strings are rejected, so a whitespace-only value passes this check.
    /// </summary>
    private static string GetRequired(IDictionary<string, object> command, string key)
    {
        string value = GetOptional(command, key);
        if (string.IsNullOrEmpty(value))
            throw new InvalidOperationException("Missing command value: " + key);
        return value;
    }

    /// <summary>
    /// Returns null for an absent key or a null value, and otherwise Convert.ToString of the value,
    /// so a number or a bool comes back in its string form.
    /// </summary>
    private static string GetOptional(IDictionary<string, object> command, string key)
    {
        object value;
        if (!command.TryGetValue(key, out value) || value == null)
            return null;
        return Convert.ToString(value);
    }

    /// <summary>
    /// Runs one create per record by building a row command and passing it back through Execute.
    /// Each row is therefore normalized, policy-checked, looked up, saved under its own commandId,
    /// given read-back and audited on its own. Row entries keep input order. The bulk result is ok
    /// only when no row failed, where a failure is a row whose result is not ok or a row that
    /// threw.
    /// </summary>
    private IDictionary<string, object> ExecuteBulkCreate(string bulkCommandId, string type, IDictionary<string, object> command)
    {
        string operation = BulkCreateOperation(type, command);
        // The operation is checked here in addition to the bulk type checked in Execute, so both
        // must be allowed. Each row is then checked a third time inside Execute.
        CommandPolicy.EnsureAllowed(config.CompanyId, operation);

        List<object> records = BulkRecords(command);
        bool stopOnError = BoolOption(command, "stopOnError", false);
        DateTime started = DateTime.UtcNow;
        List<object> rows = new List<object>();
        int success = 0;
        int failed = 0;

        for (int index = 0; index < records.Count; index++)
        {
            // Record conversion and row building sit outside the try block. A record that is not a
            // JSON object therefore throws out of the whole bulk call instead of becoming a failed
            // row, while rows already run keep their stored results.
            Dictionary<string, object> record = ToDictionary(records[index], index);
            Dictionary<string, object> rowCommand = BuildBulkRowCommand(command, record, operation, bulkCommandId, index);
            // BulkRowCommandId always yields a non-blank id, so this read does not throw.
            string rowCommandId = GetRequired(rowCommand, "commandId");

            try
            {
                // A row whose commandId is already stored returns its saved result without running
                // again. A retried bulk with the same ids therefore skips rows that completed
                // earlier, but still counts them by their saved ok value.
                IDictionary<string, object> rowResult = Execute(rowCommand);
                // A result without an ok key, or with ok other than true or the text "true",
                // counts as a failure.
                bool ok = ResultOk(rowResult);
                if (ok)
                    success++;
                else
                    failed++;

                rows.Add(new Dictionary<string, object>
                {
                    { "index", index },
                    { "commandId", rowCommandId },
                    { "ok", ok },
                    { "result", rowResult }
                });

                // With stopOnError set, the loop ends after the first failure, and later records
                // are neither run nor listed in rows. Example: 10 records where the 4th fails
                // gives total 10, processed 4, success 3 and failed 1.
                if (!ok && stopOnError)
                    break;
            }
            catch (Exception ex)
            {
                // Exceptions from a row, such as a policy rejection or an absent required value
                // raised inside Execute, become failed rows carrying the exception type name and
                // message instead of ending the bulk.
                failed++;
                rows.Add(new Dictionary<string, object>
                {
                    { "index", index },
                    { "commandId", rowCommandId },
                    { "ok", false },
                    { "errorType", ex.GetType().FullName },
                    { "message", ex.Message }
                });

                if (stopOnError)
                    break;
            }
        }

        // processed counts rows actually run. It equals records.Count unless stopOnError ended the
        // loop early.
        int processed = success + failed;
        int elapsedMs = (int)Math.Round((DateTime.UtcNow - started).TotalMilliseconds);
        // elapsedMs covers every row's full Execute work and is rounded to whole milliseconds.
        // averageMs uses integer division. Example: 1000 ms over 3 processed rows gives 333.
        return new Dictionary<string, object>
        {
            { "ok", failed == 0 },
            { "bulk", true },
            { "operation", operation },
            { "total", records.Count },
            { "processed", processed },
            { "success", success },
            { "failed", failed },
            { "stopOnError", stopOnError },
            { "elapsedMs", elapsedMs },
            { "averageMs", processed == 0 ? 0 : elapsedMs / Math.Max(1, processed) },
            { "rows", rows.ToArray() }
        };
    }

    /// <summary>
    /// For the generic bulk-create, the operation comes from the command and must start with
    /// create-, so a bulk command cannot name another bulk type as its operation. A named bulk type
    /// returns its mapped single-row create. Example: bulk-create-items yields create-item, while
    /// bulk-create with operation update-item throws.
    /// </summary>
    private static string BulkCreateOperation(string type, IDictionary<string, object> command)
    {
        if (string.Equals(type, "bulk-create", StringComparison.OrdinalIgnoreCase))
        {
            string operation = GetRequired(command, "operation");
            if (!operation.StartsWith("create-", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("bulk-create operation must be a create-* command.");
            return operation;
        }

        string mapped;
        if (!BulkCreateCommands.TryGetValue(type, out mapped))
            throw new InvalidOperationException("Unsupported bulk create command type: " + type);
        return mapped;
    }

    /// <summary>
    /// records is preferred, and items is read only when records is absent. A records value that is
    /// null, not a List&lt;object&gt;, or empty throws, so every bulk run processes at least one
    /// record.
    /// </summary>
    private static List<object> BulkRecords(IDictionary<string, object> command)
    {
        object value;
        if (!command.TryGetValue("records", out value) && !command.TryGetValue("items", out value))
            throw new InvalidOperationException("Bulk create requires records array.");

        List<object> records = value as List<object>;
        if (records == null)
            throw new InvalidOperationException("Bulk create records must be a JSON array.");
        if (records.Count == 0)
            throw new InvalidOperationException("Bulk create records cannot be empty.");
        return records;
    }

    /// <summary>
    /// Returns a new dictionary with case-insensitive keys, so later lookups such as commandId,
    /// idempotencyKey or externalId match any casing. A record holding two keys that differ only in
    /// case makes this copy throw ArgumentException, which escapes the bulk call like a non-object
    /// record.
    /// </summary>
    private static Dictionary<string, object> ToDictionary(object value, int index)
    {
        Dictionary<string, object> record = value as Dictionary<string, object>;
        if (record == null)
            throw new InvalidOperationException("Bulk record at index " + index + " must be a JSON object.");
        return new Dictionary<string, object>(record, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Layers three sources in order. First come every non-envelope key of the bulk command as
    /// shared defaults, then the record's keys overriding them, and finally companyId, type and
    /// commandId set last. Example: a bulk command with verifyAfterSave true and a record with
    /// verifyAfterSave false gives a row command with verifyAfterSave false.
    /// </summary>
    private static Dictionary<string, object> BuildBulkRowCommand(IDictionary<string, object> command, IDictionary<string, object> row, string operation, string bulkCommandId, int index)
    {
        // The row command ignores key case, so a record key such as Name replaces a bulk default
        // named name instead of sitting beside it.
        Dictionary<string, object> rowCommand = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, object> entry in command)
        {
            if (!IsBulkEnvelopeKey(entry.Key))
                rowCommand[entry.Key] = entry.Value;
        }

        foreach (KeyValuePair<string, object> entry in row)
            rowCommand[entry.Key] = entry.Value;

        // companyId comes from the bulk command even when the record carries its own, and is null
        // when the bulk command has none.
        rowCommand["companyId"] = GetOptional(command, "companyId");
        // type is forced to the single-row operation, so a record cannot change which create runs.
        rowCommand["type"] = operation;
        rowCommand["commandId"] = BulkRowCommandId(bulkCommandId, index, row);
        return rowCommand;
    }

    private static bool IsBulkEnvelopeKey(string key)
    {
        foreach (string envelopeKey in BulkEnvelopeKeys)
        {
            if (string.Equals(key, envelopeKey, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Picks the row id in priority order: the record's own commandId used verbatim, then
    /// idempotencyKey, then externalId, each of the latter two sanitized and prefixed with the bulk
    /// id, and finally the row position. Example with bulk id abc: externalId "INV 7" gives
    /// abc-row-INV-7.
    /// </summary>
    private static string BulkRowCommandId(string bulkCommandId, int index, IDictionary<string, object> row)
    {
        string explicitId = GetOptional(row, "commandId");
        // An explicit id carries no bulk prefix, so the same record id replays its stored result
        // whichever bulk command carries it.
        if (!string.IsNullOrWhiteSpace(explicitId))
            return explicitId;

        string key = GetOptional(row, "idempotencyKey");
        if (string.IsNullOrWhiteSpace(key))
            key = GetOptional(row, "externalId");

        // Key-based ids are stable only under the same bulk commandId. When the bulk command had
        // none, Execute generated a new one, so the prefix and therefore these row ids change on
        // every call.
        if (!string.IsNullOrWhiteSpace(key))
            return bulkCommandId + "-row-" + SanitizeId(key);

        // The position is 1-based and padded to at least four digits. With bulk id abc, the first
        // record gives abc-row-0001 and record 12345 gives abc-row-12345.
        return bulkCommandId + "-row-" + (index + 1).ToString("0000");
    }

    /// <summary>
    /// A bool value is used as it is; any other value is compared as text with true, yes or 1,
    /// ignoring case. The fallback applies only when the key is absent or null. A present value
    /// such as "no", "on" or 2 returns false even when the fallback is true.
    /// </summary>
    private static bool BoolOption(IDictionary<string, object> command, string key, bool fallback)
    {
        object value;
        if (!command.TryGetValue(key, out value) || value == null)
            return fallback;
        if (value is bool)
            return (bool)value;

        string text = Convert.ToString(value);
        return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or null ok counts as failure. A bool is used as it is, and any other value counts
    /// as success only when its text is "true" ignoring case, so 1 or "yes" count as failure here,
    /// unlike in BoolOption.
    /// </summary>
    private static bool ResultOk(IDictionary<string, object> result)
    {
        object value;
        if (!result.TryGetValue("ok", out value) || value == null)
            return false;
        if (value is bool)
            return (bool)value;
        return string.Equals(Convert.ToString(value), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for any type starting with create- or update-, ignoring case. This gates both the
    /// validateOnly preflight in Dispatch and the readBack envelope, so list, get, cancel, void,
    /// delete and bulk types get neither.
    /// </summary>
    private static bool IsPreflightableWrite(string type)
    {
        return type == "create-ap-invoice"
            || type == "create-cash-sale"
            || type == "create-ap-payment"
            || type == "create-ar-payment"
            || type == "create-journal-entry"
            || type == "create-stock-adjustment"
            || type == "create-sales-invoice"
            || type.StartsWith("create-", StringComparison.OrdinalIgnoreCase)
            || type.StartsWith("update-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds readBack only for create- and update- types, and never replaces a readBack the client
    /// already returned. With verifyAfterSave it reloads through TryVerifiedReadBack; otherwise it
    /// builds a fast envelope without any reload, marked attempted false.
    /// </summary>
    private static void AttachReadBackEnvelope(IDictionary<string, object> result, string type, IDictionary<string, object> command, TelroNexSdkClient client)
    {
        if (!IsPreflightableWrite(type) || result.ContainsKey("readBack"))
            return;

        // verifyAfterSave is read from this command, which for a bulk row may have inherited it
        // from the bulk command.
        if (BoolOption(command, "verifyAfterSave", false))
        {
            result["readBack"] = TryVerifiedReadBack(result, type, command, client);
            return;
        }

        List<object> checks = new List<object>();
        // In the fast envelope, matched stays null for an ok result, meaning nothing was compared,
        // and is false when the save itself did not report ok.
        bool ok = ResultOk(result);
        // The first non-blank of the four document-number keys becomes a single passing check,
        // which only records that a number came back. No saved value is compared.
        string docNo = FirstText(result, "docNo", "DocNo", "documentNo", "documentNumber");
        if (!string.IsNullOrWhiteSpace(docNo))
        {
            checks.Add(new Dictionary<string, object>
            {
                { "field", "docNo" },
                { "expected", "created" },
                { "actual", docNo },
                { "ok", true }
            });
        }

        result["readBack"] = new Dictionary<string, object>
        {
            { "attempted", false },
            { "readBackMode", "fast" },
            { "matched", ok ? null : (object)false },
            { "checks", checks.ToArray() },
            { "scriptMayHaveAdjustedFields", false },
            { "differences", new object[0] },
            { "message", "Generic read-back envelope attached. Module-specific saved-document comparison will populate this after get/detail read-back is enabled for this command." }
        };
    }

    /// <summary>
    /// Reloads the saved record for the six document types TryLoadSavedRecord knows and compares up
    /// to six fields of the save result against it. Any exception in the reload or the comparison
    /// is caught and returned as matched false with its message, so a reload failure does not make
    /// Execute throw after the save. Checks gathered before the exception stay in the answer.
    /// </summary>
    private static IDictionary<string, object> TryVerifiedReadBack(IDictionary<string, object> result, string type, IDictionary<string, object> command, TelroNexSdkClient client)
    {
        List<object> checks = new List<object>();
        List<object> differences = new List<object>();

        try
        {
            IDictionary<string, object> saved;
            if (!TryLoadSavedRecord(type, result, command, client, out saved))
            {
                // For types with no reload route, the answer has the fast envelope's shape but
                // readBackMode verified, so the caller can tell the request was seen even though
                // nothing was reloaded.
                return new Dictionary<string, object>
                {
                    { "attempted", false },
                    { "readBackMode", "verified" },
                    { "matched", ResultOk(result) ? null : (object)false },
                    { "checks", checks.ToArray() },
                    { "scriptMayHaveAdjustedFields", false },
                    { "differences", differences.ToArray() },
                    { "message", "verifyAfterSave was requested, but this command does not yet have a safe module-specific reload path." }
                };
            }

            // Each field is compared only when the save result has a non-blank value for it, and
            // the saved detailCount may come from detailRows. Example: finalTotal "100.00" in the
            // result and "100" after reload differ as text but pass the decimal comparison, so
            // they count as matched.
            AddCompareCheck(checks, differences, "docNo", FirstText(result, "docNo", "DocNo"), FirstText(saved, "docNo", "DocNo"));
            AddCompareCheck(checks, differences, "docKey", FirstText(result, "docKey", "DocKey"), FirstText(saved, "docKey", "DocKey"));
            AddCompareCheck(checks, differences, "detailCount", FirstText(result, "detailCount"), FirstText(saved, "detailCount", "detailRows"));
            AddCompareCheck(checks, differences, "finalTotal", FirstText(result, "finalTotal"), FirstText(saved, "finalTotal"));
            AddCompareCheck(checks, differences, "netTotal", FirstText(result, "netTotal"), FirstText(saved, "netTotal"));
            AddCompareCheck(checks, differences, "total", FirstText(result, "total"), FirstText(saved, "total"));

            // matched is true only when every compared field agreed, and
            // scriptMayHaveAdjustedFields is set exactly when at least one differed.
            bool matched = differences.Count == 0;
            return new Dictionary<string, object>
            {
                { "attempted", true },
                { "readBackMode", "verified" },
                { "matched", matched },
                { "checks", checks.ToArray() },
                { "scriptMayHaveAdjustedFields", differences.Count > 0 },
                { "differences", differences.ToArray() },
                { "message", matched
                    ? "Verified after save by reloading the saved record through TelroNex SDK."
                    : "Verified after save and found differences between save result and reloaded TelroNex data." }
            };
        }
        catch (Exception ex)
        {
            return new Dictionary<string, object>
            {
                { "attempted", true },
                { "readBackMode", "verified" },
                { "matched", false },
                { "checks", checks.ToArray() },
                { "scriptMayHaveAdjustedFields", false },
                { "differences", differences.ToArray() },
                { "message", "verifyAfterSave reload failed: " + ex.Message }
            };
        }
    }

    /// <summary>
    /// Builds a case-insensitive lookup from the save result's docNo and docKey, leaving out blank
    /// ones, and picks the get call by exact type name. Types outside the six create and update
    /// pairs return false with loaded null. The lookup can be empty when the result had neither
    /// value. The get call still runs, and TryVerifiedReadBack catches whatever it throws.
    /// </summary>
    private static bool TryLoadSavedRecord(string type, IDictionary<string, object> result, IDictionary<string, object> command, TelroNexSdkClient client, out IDictionary<string, object> loaded)
    {
        loaded = null;
        string docNo = FirstText(result, "docNo", "DocNo");
        string docKey = FirstText(result, "docKey", "DocKey");

        Dictionary<string, object> lookup = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(docNo))
            lookup["docNo"] = docNo;
        if (!string.IsNullOrWhiteSpace(docKey))
            lookup["docKey"] = docKey;

        if (type == "create-sales-invoice" || type == "update-sales-invoice")
            loaded = client.GetSalesInvoice(lookup);
        else if (type == "create-sales-order" || type == "update-sales-order")
            loaded = client.GetSalesOrder(lookup);
        else if (type == "create-delivery-order" || type == "update-delivery-order")
            loaded = client.GetDeliveryOrder(lookup);
        else if (type == "create-purchase-invoice" || type == "update-purchase-invoice")
            loaded = client.GetPurchaseInvoice(lookup);
        else if (type == "create-ap-invoice" || type == "update-ap-invoice")
            loaded = client.GetAPInvoice(lookup);
        else if (type == "create-ar-invoice" || type == "update-ar-invoice")
            loaded = client.GetARInvoice(lookup);
        else
            return false;

        return true;
    }

    /// <summary>
    /// Skips a field whose expected value is blank, so fields the save result did not report add no
    /// check. Otherwise the check is recorded and, when the values are not equivalent, also listed
    /// in differences. A blank actual value against a non-blank expected value counts as a
    /// difference.
    /// </summary>
    private static void AddCompareCheck(IList<object> checks, IList<object> differences, string field, string expected, string actual)
    {
        if (string.IsNullOrWhiteSpace(expected))
            return;

        bool ok = ValuesEquivalent(expected, actual);
        Dictionary<string, object> check = new Dictionary<string, object>
        {
            { "field", field },
            { "expected", expected },
            { "actual", actual },
            { "ok", ok }
        };
        checks.Add(check);
        if (!ok)
            differences.Add(check);
    }

    /// <summary>
    /// Compares as text ignoring case first, with null treated as empty, then as decimals when both
    /// sides parse. Example: "12.50" and "12.5" are equal as decimals, and "abc" and "ABC" are
    /// equal as text.
    /// </summary>
    private static bool ValuesEquivalent(string left, string right)
    {
        if (string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase))
            return true;

        decimal leftNumber;
        decimal rightNumber;
        // decimal.TryParse uses the current culture, so whether a value with group separators such
        // as "1,000" parses depends on that culture. A side that does not parse makes the pair
        // unequal.
        if (decimal.TryParse(left, out leftNumber) && decimal.TryParse(right, out rightNumber))
            return leftNumber == rightNumber;
        return false;
    }

    /// <summary>
    /// Tries keys in the given order and returns the text of the first value that is non-null and
    /// not blank. When none qualify it returns an empty string rather than null, so callers test
    /// with IsNullOrWhiteSpace.
    /// </summary>
    private static string FirstText(IDictionary<string, object> values, params string[] keys)
    {
        foreach (string key in keys)
        {
            object value;
            if (values.TryGetValue(key, out value) && value != null)
            {
                string text = Convert.ToString(value);
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }
        return "";
    }

    /// <summary>
    /// Keeps ASCII letters, digits, hyphen and underscore, replaces each run of other characters
    /// with one hyphen, and trims hyphens at both ends. Example: "PO #12/A" gives PO-12-A, and
    /// "--x--" gives x.
    /// </summary>
    private static string SanitizeId(string value)
    {
        StringBuilder builder = new StringBuilder();
        foreach (char c in value)
        {
            bool allowed = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_';
            if (allowed)
                builder.Append(c);
            else if (builder.Length == 0 || builder[builder.Length - 1] != '-')
                builder.Append('-');
        }
        // Only an empty input leaves the builder empty, because the first disallowed character
        // always adds a hyphen.
        if (builder.Length == 0)
            return "key";
        string sanitized = builder.ToString().Trim('-');
        if (sanitized.Length > 0)
            return sanitized;
        // Keys with no kept characters are spelled out as hex code units so distinct keys stay distinct.
        StringBuilder hex = new StringBuilder("x");
        foreach (char c in value)
            hex.Append(((int)c).ToString("x4"));
        return hex.ToString();
    }

    /// <summary>
    /// True for any update- name except the four types with their own client calls. The prefix is
    /// matched ignoring case, while the four exclusions are compared exactly.
    /// </summary>
    private static bool IsGuardedEdit(string type)
    {
        if (string.IsNullOrEmpty(type) || !type.StartsWith("update-", StringComparison.OrdinalIgnoreCase))
            return false;
        return type != "update-debtor" && type != "update-creditor" && type != "update-item" && type != "update-item-bom";
    }

    /// <summary>
    /// Removes the update- prefix and requires the rest to be a name in
    /// StockWriteOperationSpecNames. Example: update-stock-issue leaves stock-issue, which matches.
    /// update-stock-item-group leaves stock-item-group, which does not match, and that type is
    /// already handled earlier by StockMaintenanceUpdateCommands.
    /// </summary>
    private static bool IsStockUpdate(string type)
    {
        return !string.IsNullOrEmpty(type)
            && type.StartsWith("update-stock-", StringComparison.OrdinalIgnoreCase)
            && StockWriteOperationSpecNames.Contains(type.Substring("update-".Length));
    }

    /// <summary>
    /// Same test for void-stock- names. A match goes to VoidStockDocument instead of the guarded
    /// void answer.
    /// </summary>
    private static bool IsStockVoid(string type)
    {
        return !string.IsNullOrEmpty(type)
            && type.StartsWith("void-stock-", StringComparison.OrdinalIgnoreCase)
            && StockWriteOperationSpecNames.Contains(type.Substring("void-".Length));
    }

    /// <summary>
    /// Same test for delete-stock- names. A match goes to DeleteStockDocument before
    /// IsGuardedDelete can block it.
    /// </summary>
    private static bool IsStockDelete(string type)
    {
        return !string.IsNullOrEmpty(type)
            && type.StartsWith("delete-stock-", StringComparison.OrdinalIgnoreCase)
            && StockWriteOperationSpecNames.Contains(type.Substring("delete-".Length));
    }

    /// <summary>
    /// Matches void- followed by a name in ArapMutationSpecNames, such as void-ap-payment. A match
    /// is sent to CancelArapDocument.
    /// </summary>
    private static bool IsArapVoid(string type)
    {
        return !string.IsNullOrEmpty(type)
            && type.StartsWith("void-", StringComparison.OrdinalIgnoreCase)
            && ArapMutationSpecNames.Contains(type.Substring("void-".Length));
    }

    private static bool IsArapDelete(string type)
    {
        return !string.IsNullOrEmpty(type)
            && type.StartsWith("delete-", StringComparison.OrdinalIgnoreCase)
            && ArapMutationSpecNames.Contains(type.Substring("delete-".Length));
    }

    /// <summary>
    /// Only key presence is checked, so a patch key with a null value still counts. Key matching
    /// follows the command dictionary's own comparer.
    /// </summary>
    private static bool HasStockEditPatch(IDictionary<string, object> command)
    {
        foreach (string key in StockEditPatchKeys)
        {
            if (command.ContainsKey(key))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Matches any delete- name. It is reached only after the stock and ArapMutationSpecNames
    /// delete rules, so it catches whatever delete types remain.
    /// </summary>
    private static bool IsGuardedDelete(string type)
    {
        return !string.IsNullOrEmpty(type) && type.StartsWith("delete-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blocked answers share one shape: ok false, one flag naming the blocked action, a reason, and
    /// a suggestedAction chosen by substring of the type. Because ok is false, a bulk row that gets
    /// one counts as failed.
    /// </summary>
    private static IDictionary<string, object> GuardedCreateBlocked(string type)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "createBlocked", true },
            { "reason", "Create is exposed for a complete API surface, but this specific TelroNex module does not have a proven safe SDK create path yet." },
            { "suggestedAction", SuggestedCreateAction(type) }
        };
    }

    /// <summary>
    /// For create-general-account-type, the one name in the guarded create set, the account-type
    /// test matches and the manual-setup text is returned.
    /// </summary>
    private static string SuggestedCreateAction(string type)
    {
        if (type.IndexOf("account-type", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("credit-term", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create this setup record in TelroNex manually until a safe SDK write path is proven";
        return "request module proof on a test account book before enabling real create";
    }

    private static bool IsGuardedVoid(string type)
    {
        return !string.IsNullOrEmpty(type) && type.StartsWith("void-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reuses the void suggestions. Example: cancel-cash-sale matches none of their substring tests
    /// and gets the generic reversal text.
    /// </summary>
    private static IDictionary<string, object> GuardedCancelBlocked(string type)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "cancelBlocked", true },
            { "reason", "Cancel is not enabled until TelroNex SDK cancellation safety is proven for this module. This document type may require a linked payment/cash-book record or a module-specific reversal workflow." },
            { "suggestedAction", SuggestedVoidAction(type) }
        };
    }

    /// <summary>
    /// Calls the given cancel method with the command unchanged, then sets operation and
    /// operationUsed on the returned result, overwriting those keys if the client set them.
    /// </summary>
    private static IDictionary<string, object> VoidWithCancelDocument(Func<IDictionary<string, object>, IDictionary<string, object>> cancel, IDictionary<string, object> command)
    {
        IDictionary<string, object> result = cancel(command);
        result["operation"] = "void";
        result["operationUsed"] = "CancelDocument";
        return result;
    }

    /// <summary>
    /// The one-argument overload supplies a default reason. Both overloads are internal, so other
    /// code in the assembly can build the same blocked shape with its own reason.
    /// </summary>
    internal static IDictionary<string, object> GuardedVoidBlocked(string type)
    {
        return GuardedVoidBlocked(type, "Void is not enabled until TelroNex SDK void/cancel safety is proven for this module. Accounting records may be posted, linked, knocked-off, audited, or required for compliance.");
    }

    internal static IDictionary<string, object> GuardedVoidBlocked(string type, string reason)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "voidBlocked", true },
            { "reason", reason },
            { "suggestedAction", SuggestedVoidAction(type) }
        };
    }

    /// <summary>
    /// Substrings are tested in a fixed order and the first match wins, with stock- tested before
    /// the note names here. Example: void-gl-bank-reconciliation and void-cash-sale match none and
    /// get the generic text.
    /// </summary>
    private static string SuggestedVoidAction(string type)
    {
        if (type.IndexOf("journal-entry", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a reversing journal entry";
        if (type.IndexOf("stock-", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a correcting stock document or cancel-and-recreate only when TelroNex exposes a safe SDK cancellation method";
        if (type.IndexOf("credit-note", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("debit-note", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a reversal or replacement note";
        return "use TelroNex's module-specific cancellation/reversal workflow until this void command is proven";
    }

    /// <summary>
    /// Exact-case match against a fixed list of read-...-lines names. Each match goes to
    /// ReadDocumentDetailLines, which receives the type itself to tell the document kinds apart.
    /// </summary>
    private static bool IsDocumentDetailLineCommand(string type)
    {
        switch (type)
        {
            case "read-sales-detail-lines":
            case "read-sales-invoice-lines":
            case "read-cash-sale-lines":
            case "read-delivery-order-lines":
            case "read-sales-order-lines":
            case "read-quotation-lines":
            case "read-advanced-quotation-lines":
            case "read-sales-credit-note-lines":
            case "read-sales-debit-note-lines":
            case "read-purchase-detail-lines":
            case "read-purchase-invoice-lines":
            case "read-cash-purchase-lines":
            case "read-goods-received-note-lines":
            case "read-purchase-order-lines":
            case "read-purchase-return-lines":
            case "read-stock-detail-lines":
            case "read-stock-adjustment-lines":
            case "read-stock-receive-lines":
            case "read-stock-issue-lines":
            case "read-stock-transfer-lines":
            case "read-stock-uom-conversion-lines":
            case "read-stock-take-lines":
            case "read-stock-write-off-lines":
            case "read-stock-update-cost-lines":
            case "read-ar-detail-lines":
            case "read-ar-invoice-lines":
            case "read-ar-payment-lines":
            case "read-ar-credit-note-lines":
            case "read-ar-debit-note-lines":
            case "read-ar-refund-lines":
            case "read-ap-detail-lines":
            case "read-ap-invoice-lines":
            case "read-ap-payment-lines":
            case "read-ap-credit-note-lines":
            case "read-ap-debit-note-lines":
            case "read-ap-refund-lines":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Same shape as the other blocked answers, with deleteBlocked as the flag.
    /// </summary>
    private static IDictionary<string, object> GuardedDeleteBlocked(string type)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "deleteBlocked", true },
            { "reason", "Direct delete is not enabled until TelroNex SDK delete safety is proven for this module. Accounting records may be posted, linked, knocked-off, audited, or required for compliance." },
            { "suggestedAction", SuggestedDeleteAction(type) }
        };
    }

    /// <summary>
    /// Order matters: the note names are tested before stock-, and both before debtor, creditor and
    /// item. Example: delete-stock-item-group meets the stock- test before the item test, while
    /// delete-item-package reaches the item test and gets the mark-inactive advice.
    /// </summary>
    private static string SuggestedDeleteAction(string type)
    {
        if (type.IndexOf("journal-entry", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a reversing journal entry";
        if (type.IndexOf("credit-note", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("debit-note", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a reversal or replacement note";
        if (type.IndexOf("stock-", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a correcting stock document or cancel-and-recreate only when TelroNex allows it";
        if (type.IndexOf("debtor", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("creditor", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("item", StringComparison.OrdinalIgnoreCase) >= 0)
            return "mark inactive/discontinued in TelroNex, or delete manually after confirming there are no linked transactions";
        return "cancel/void/reverse the document in TelroNex, or request a proven module-specific delete implementation";
    }

    internal static IDictionary<string, object> GuardedEditBlocked(string type)
    {
        return GuardedEditBlocked(type, "Direct edit is not enabled until TelroNex SDK edit safety is proven for this document type.");
    }

    internal static IDictionary<string, object> GuardedEditBlocked(string type, string reason)
    {
        return new Dictionary<string, object>
        {
            { "ok", false },
            { "editBlocked", true },
            { "reason", reason },
            { "suggestedAction", SuggestedEditAction(type) }
        };
    }

    /// <summary>
    /// Example: update-stock-take without any patch key reaches here through the guarded edit rule
    /// and gets the stock advice, while update-gl-account matches nothing and gets
    /// cancel-and-recreate.
    /// </summary>
    private static string SuggestedEditAction(string type)
    {
        if (type.IndexOf("credit-note", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("debit-note", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a reversal or replacement note";
        if (type.IndexOf("journal-entry", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a reversing journal entry";
        if (type.IndexOf("stock-", StringComparison.OrdinalIgnoreCase) >= 0)
            return "create a new stock adjustment or cancel-and-recreate when TelroNex allows cancellation";
        return "cancel-and-recreate";
    }

    /// <summary>
    /// Keys describing the bulk request itself, which are not copied into row commands. type,
    /// commandId and requestedType are dropped because each row gets its own, and records and items
    /// are dropped so that no row carries the whole batch.
    /// </summary>
    private static readonly string[] BulkEnvelopeKeys =
    {
        "commandId", "type", "operation", "records", "items", "stopOnError", "connectorId", "tenantId", "status", "requestedType"
    };

    /// <summary>
    /// The presence of any of these keys makes a stock update count as carrying a change. items
    /// also appears in BulkEnvelopeKeys, where it plays a different role.
    /// </summary>
    private static readonly string[] StockEditPatchKeys =
    {
        "docDate", "description", "note", "refDocNo", "ref", "authorisedBy", "remark1", "remark2", "remark3", "remark4", "lines", "items", "detailMode"
    };

    /// <summary>
    /// Each general maintenance set routes to a client call that receives the type, so one client
    /// method serves every name in a set. All of these sets ignore case.
    /// </summary>
    private static readonly HashSet<string> GeneralMaintenanceReadCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "list-general-account-types", "list-general-addresses", "list-general-areas", "list-general-cn-types",
        "list-general-credit-terms", "list-general-creditor-types", "list-general-currencies", "list-general-dn-types",
        "list-general-debtor-types", "list-general-payment-methods", "list-general-price-categories", "list-general-projects",
        "list-general-purchase-agents", "list-general-sales-agents", "list-general-shipping-methods"
    };

    private static readonly HashSet<string> GeneralMaintenanceGetCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "get-general-account-type", "get-general-address", "get-general-area", "get-general-cn-type",
        "get-general-credit-term", "get-general-creditor-type", "get-general-currency", "get-general-dn-type",
        "get-general-debtor-type", "get-general-payment-method", "get-general-price-category", "get-general-project",
        "get-general-purchase-agent", "get-general-sales-agent", "get-general-shipping-method"
    };

    /// <summary>
    /// create-general-account-type is kept out of this set and sits in the guarded set. The update
    /// set has no account-type entry either, so update-general-account-type ends at the guarded
    /// edit answer.
    /// </summary>
    private static readonly HashSet<string> GeneralMaintenanceCreateCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "create-general-address", "create-general-area", "create-general-cn-type", "create-general-credit-term",
        "create-general-creditor-type", "create-general-currency", "create-general-dn-type", "create-general-debtor-type",
        "create-general-payment-method", "create-general-price-category", "create-general-project",
        "create-general-purchase-agent", "create-general-sales-agent", "create-general-shipping-method"
    };

    private static readonly HashSet<string> GeneralMaintenanceGuardedCreateCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "create-general-account-type"
    };

    private static readonly HashSet<string> GeneralMaintenanceUpdateCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "update-general-address", "update-general-area", "update-general-cn-type", "update-general-credit-term",
        "update-general-creditor-type", "update-general-currency", "update-general-dn-type", "update-general-debtor-type",
        "update-general-payment-method", "update-general-price-category", "update-general-project",
        "update-general-purchase-agent", "update-general-sales-agent", "update-general-shipping-method"
    };

    private static readonly HashSet<string> StockMaintenanceReadCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "list-stock-item-groups", "list-stock-item-types", "list-stock-item-brands", "list-stock-item-categories"
    };

    private static readonly HashSet<string> StockMaintenanceGetCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "get-stock-item-group", "get-stock-item-type", "get-stock-item-brand", "get-stock-item-category"
    };

    private static readonly HashSet<string> StockMaintenanceCreateCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "create-stock-item-group", "create-stock-item-type", "create-stock-item-brand", "create-stock-item-category"
    };

    private static readonly HashSet<string> StockMaintenanceUpdateCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "update-stock-item-group", "update-stock-item-type", "update-stock-item-brand", "update-stock-item-category"
    };

    /// <summary>
    /// E-invoice action names answered by the client's blocked method. The e-invoice reads are in
    /// the TryExecuteNamed switch.
    /// </summary>
    private static readonly HashSet<string> EInvoiceGuardedCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "einvoice.status.refresh", "einvoice.submit", "einvoice.cancel", "einvoice.reject-request.sync",
        "einvoice.supplier-import.preview", "einvoice.supplier-import.apply", "einvoice.self-billed.create-draft",
        "einvoice.consolidated.create-draft", "einvoice.supplier-item-mapping.create", "einvoice.supplier-item-mapping.update"
    };

    /// <summary>
    /// Maps the tax-code names to the tax-type names used by the tax maintenance sets. Execute
    /// applies it once, before the policy check, idempotency lookup and dispatch.
    /// </summary>
    private static readonly Dictionary<string, string> CommandTypeAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "list-tax-codes", "list-tax-types" },
        { "get-tax-code", "get-tax-type" },
        { "create-tax-code", "create-tax-type" },
        { "update-tax-code", "update-tax-type" }
    };

    private static readonly HashSet<string> TaxMaintenanceReadCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "list-tax-types", "list-tax-entities", "list-tariff-codes", "list-withholding-tax-codes"
    };

    private static readonly HashSet<string> TaxMaintenanceGetCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "get-tax-type", "get-tax-entity", "get-tariff-code", "get-withholding-tax-code"
    };

    private static readonly HashSet<string> TaxMaintenanceCreateCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "create-tax-type", "create-tax-entity", "create-tariff-code", "create-withholding-tax-code"
    };

    private static readonly HashSet<string> TaxMaintenanceUpdateCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "update-tax-type", "update-tax-entity", "update-tariff-code", "update-withholding-tax-code"
    };

    /// <summary>
    /// GST and SST processor and payment writes, which are all answered by the client's blocked
    /// compliance method.
    /// </summary>
    private static readonly HashSet<string> TaxComplianceWriteCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "create-gst-processor", "update-gst-processor", "create-sst-processor", "update-sst-processor",
        "create-gst-payment", "create-sst-payment"
    };

    /// <summary>
    /// Maps each named bulk type to the single-row create it repeats. Every target starts with
    /// create-, the same rule BulkCreateOperation enforces for the generic bulk-create.
    /// </summary>
    private static readonly Dictionary<string, string> BulkCreateCommands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "bulk-create-debtors", "create-debtor" },
        { "bulk-create-creditors", "create-creditor" },
        { "bulk-create-items", "create-item" },
        { "bulk-create-general-addresses", "create-general-address" },
        { "bulk-create-general-areas", "create-general-area" },
        { "bulk-create-general-cn-types", "create-general-cn-type" },
        { "bulk-create-general-creditor-types", "create-general-creditor-type" },
        { "bulk-create-general-currencies", "create-general-currency" },
        { "bulk-create-general-dn-types", "create-general-dn-type" },
        { "bulk-create-general-debtor-types", "create-general-debtor-type" },
        { "bulk-create-general-payment-methods", "create-general-payment-method" },
        { "bulk-create-general-price-categories", "create-general-price-category" },
        { "bulk-create-general-projects", "create-general-project" },
        { "bulk-create-general-purchase-agents", "create-general-purchase-agent" },
        { "bulk-create-general-sales-agents", "create-general-sales-agent" },
        { "bulk-create-general-shipping-methods", "create-general-shipping-method" },
        { "bulk-create-sales-invoices", "create-sales-invoice" },
        { "bulk-create-sales-orders", "create-sales-order" },
        { "bulk-create-delivery-orders", "create-delivery-order" },
        { "bulk-create-cash-sales", "create-cash-sale" },
        { "bulk-create-quotations", "create-quotation" },
        { "bulk-create-advanced-quotations", "create-advanced-quotation" },
        { "bulk-create-sales-credit-notes", "create-sales-credit-note" },
        { "bulk-create-sales-debit-notes", "create-sales-debit-note" },
        { "bulk-create-purchase-orders", "create-purchase-order" },
        { "bulk-create-goods-received-notes", "create-goods-received-note" },
        { "bulk-create-purchase-invoices", "create-purchase-invoice" },
        { "bulk-create-purchase-returns", "create-purchase-return" },
        { "bulk-create-cash-purchases", "create-cash-purchase" },
        { "bulk-create-ar-invoices", "create-ar-invoice" },
        { "bulk-create-ap-invoices", "create-ap-invoice" },
        { "bulk-create-ar-credit-notes", "create-ar-credit-note" },
        { "bulk-create-ar-debit-notes", "create-ar-debit-note" },
        { "bulk-create-ap-credit-notes", "create-ap-credit-note" },
        { "bulk-create-ap-debit-notes", "create-ap-debit-note" },
        { "bulk-create-ar-refunds", "create-ar-refund" },
        { "bulk-create-ap-refunds", "create-ap-refund" },
        { "bulk-create-arap-contras", "create-arap-contra" },
        { "bulk-create-ar-payments", "create-ar-payment" },
        { "bulk-create-ap-payments", "create-ap-payment" },
        { "bulk-create-gl-accounts", "create-gl-account" },
        { "bulk-create-fixed-asset-gl-accounts", "create-fixed-asset-gl-accounts" },
        { "bulk-create-journal-entries", "create-journal-entry" },
        { "bulk-create-gl-cash-book-payments", "create-gl-cash-book-payment" },
        { "bulk-create-gl-cash-book-receipts", "create-gl-cash-book-receipt" },
        { "bulk-create-stock-adjustments", "create-stock-adjustment" },
        { "bulk-create-stock-receives", "create-stock-receive" },
        { "bulk-create-stock-issues", "create-stock-issue" },
        { "bulk-create-stock-transfers", "create-stock-transfer" },
        { "bulk-create-stock-uom-conversions", "create-stock-uom-conversion" },
        { "bulk-create-stock-takes", "create-stock-take" },
        { "bulk-create-stock-write-offs", "create-stock-write-off" },
        { "bulk-create-stock-update-costs", "create-stock-update-cost" },
        { "bulk-create-item-packages", "create-item-package" },
        { "bulk-create-item-boms", "create-item-bom" },
        { "bulk-create-stock-assemblies", "create-stock-assembly" },
        { "bulk-create-stock-assembly-orders", "create-stock-assembly-order" },
        { "bulk-create-stock-disassemblies", "create-stock-disassembly" }
    };

    /// <summary>
    /// Document names shared by the update-, void- and delete- stock prefix rules. The action
    /// prefix is removed before the lookup.
    /// </summary>
    private static readonly HashSet<string> StockWriteOperationSpecNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "stock-adjustment", "stock-receive", "stock-issue", "stock-transfer", "stock-uom-conversion", "stock-take",
        "stock-write-off", "stock-update-cost", "stock-assembly", "stock-assembly-order", "stock-disassembly"
    };

    /// <summary>
    /// Document names for the void- and delete- rules that route to CancelArapDocument and
    /// DeleteArapDocument. The action prefix is removed before the lookup.
    /// </summary>
    private static readonly HashSet<string> ArapMutationSpecNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ar-invoice", "ap-invoice", "ar-payment", "ap-payment", "ar-refund", "ap-refund",
        "ar-credit-note", "ar-debit-note", "ap-credit-note", "ap-debit-note", "arap-contra"
    };
}
