/*
 * Decides which command types each company may run. It keeps one JSON policy file per company
 * under DefaultRoot, and that file stores the allowed commands as a single comma-separated string.
 * Command names live in comma-separated constant groups, which presets join into deduplicated
 * lists. SaveAllowedCommands is the only method that writes a policy file, and LoadAllowedCommands
 * is the only one that reads one; lookups and EnsureAllowed both go through it. Loading a company
 * that has no file first writes the full-write set for it, and loading a large preset-like list
 * adds any missing read commands and saves again.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The class has no fields, so nothing is cached between calls. Each lookup reads the policy file
/// again, and a change written to disk takes effect on the next call.
/// </summary>
internal static class CommandPolicy
{
    /// <summary>
    /// These ontology reads are part of DefaultReadCommandSet, so every preset grants them,
    /// including read-only and ai-safe.
    /// </summary>
    private const string OntologyReadCommands =
        "read-ontology-status,refresh-company-ontology,read-ontology-coverage,read-company-business-model,read-company-workflow-model,read-company-dimension-usage," +
        "read-business-overview,read-supplier-intelligence,read-customer-intelligence,read-item-intelligence,read-bom-intelligence,read-inventory-intelligence,read-sales-intelligence," +
        "read-purchase-intelligence,read-ar-intelligence,read-ap-intelligence,read-cashflow-intelligence,read-gl-intelligence,read-project-intelligence,read-tax-compliance-intelligence,read-workflow-intelligence," +
        "list-business-findings,get-business-finding,list-business-recommendations,get-business-recommendation";
    /// <summary>
    /// Of the presets, only full-write grants these recommendation decision and action commands.
    /// </summary>
    private const string OntologyControlledCommands =
        "record-recommendation-decision,record-recommendation-outcome,prepare-recommended-action,approve-recommended-action,execute-recommended-action,read-recommended-action-result";
    /// <summary>
    /// This is the base of DefaultReadCommandSet and holds validate, report and PDF commands as
    /// well as plain reads. Seven names here (read-debtors, read-creditors, read-items,
    /// stock-balance, list-sales-invoices, list-gl-cheques, validate-sales-invoice) are the markers
    /// that ShouldAutoMergeDefaultCommands looks for. Renaming or removing one of them stops stored
    /// lists from being topped up with new read commands.
    /// </summary>
    private const string DefaultReadCommands =
        "run-company-discovery," +
        "read-company-profile," +
        "read-company-ai-context," +
        "read-field-catalog," +
        "read-ontology-source," +
        "validate-command," +
        "suggest-command-fixes," +
        "explain-command-error," +
        "read-document-linkage," +
        "list-pos-raw-transactions," +
        "get-pos-raw-transaction," +
        "read-debtors," +
        "get-debtor-credit-control," +
        "get-debtor-detail," +
        "get-creditor-detail," +
        "get-stock-item-detail," +
        "read-creditors," +
        "read-items," +
        "read-items-all," +
        "export-items," +
        "read-locations," +
        "stock-balance," +
        "read-stock-movement," +
        "read-item-sales-by-customer," +
        "read-sales-detail-lines," +
        "read-sales-invoice-lines," +
        "read-cash-sale-lines," +
        "read-delivery-order-lines," +
        "read-sales-order-lines," +
        "read-quotation-lines," +
        "read-advanced-quotation-lines," +
        "read-sales-credit-note-lines," +
        "read-sales-debit-note-lines," +
        "read-purchase-detail-lines," +
        "read-purchase-invoice-lines," +
        "read-cash-purchase-lines," +
        "read-goods-received-note-lines," +
        "read-purchase-order-lines," +
        "read-purchase-return-lines," +
        "read-stock-detail-lines," +
        "read-stock-adjustment-lines," +
        "read-stock-receive-lines," +
        "read-stock-issue-lines," +
        "read-stock-transfer-lines," +
        "read-stock-uom-conversion-lines," +
        "read-stock-take-lines," +
        "read-stock-write-off-lines," +
        "read-stock-update-cost-lines," +
        "read-ar-detail-lines," +
        "read-ar-invoice-lines," +
        "read-ar-payment-lines," +
        "read-ar-credit-note-lines," +
        "read-ar-debit-note-lines," +
        "read-ar-refund-lines," +
        "read-ap-detail-lines," +
        "read-ap-invoice-lines," +
        "read-ap-payment-lines," +
        "read-ap-credit-note-lines," +
        "read-ap-debit-note-lines," +
        "read-ap-refund-lines," +
        "list-telronex-report-templates," +
        "debtor-statement-report," +
        "creditor-statement-report," +
        "statement-report-html," +
        "arap-statement-telronex-pdf," +
        "sales-report-html," +
        "sales-invoice-telronex-pdf," +
        "sales-document-telronex-pdf," +
        "purchase-document-telronex-pdf," +
        "arap-document-telronex-pdf," +
        "stock-document-telronex-pdf," +
        "gl-document-telronex-pdf," +
        "list-stock-adjustments," +
        "get-stock-adjustment," +
        "list-stock-receives," +
        "get-stock-receive," +
        "list-stock-issues," +
        "get-stock-issue," +
        "list-stock-transfers," +
        "get-stock-transfer," +
        "list-stock-uom-conversions," +
        "get-stock-uom-conversion," +
        "list-stock-takes," +
        "get-stock-take," +
        "list-stock-write-offs," +
        "get-stock-write-off," +
        "list-stock-update-costs," +
        "get-stock-update-cost," +
        "list-item-packages," +
        "get-item-package," +
        "list-bom-items," +
        "get-item-bom," +
        "list-stock-assemblies," +
        "get-stock-assembly," +
        "list-stock-assembly-orders," +
        "get-stock-assembly-order," +
        "list-stock-disassemblies," +
        "get-stock-disassembly," +
        "read-default-accounts," +
        "read-payment-methods," +
        "read-ar-outstanding," +
        "read-ar-outstanding-documents," +
        "read-ap-outstanding," +
        "read-ap-outstanding-documents," +
        "read-chart-accounts," +
        "get-gl-account," +
        "read-gl-account-balance," +
        "list-gl-bank-cash-accounts," +
        "read-gl-cash-flow-accounts," +
        "list-gl-cheques," +
        "list-gl-cash-book-documents," +
        "get-gl-cash-book-entry," +
        "list-gl-cash-book-entries," +
        "list-gl-bank-reconciliations," +
        "get-gl-bank-reconciliation," +
        "list-gl-bank-reconciliation-uncleared," +
        "validate-gl-bank-reconciliation," +
        "list-journal-entries," +
        "get-journal-entry," +
        "list-ar-payments," +
        "list-ap-payments," +
        "list-ar-deposits," +
        "list-ap-deposits," +
        "list-ar-invoices," +
        "list-ap-invoices," +
        "list-ar-refunds," +
        "list-ap-refunds," +
        "list-ar-credit-notes," +
        "list-ar-debit-notes," +
        "list-ap-credit-notes," +
        "list-ap-debit-notes," +
        "list-arap-contras," +
        "get-ar-payment," +
        "get-ap-payment," +
        "get-ar-deposit," +
        "get-ap-deposit," +
        "get-ar-invoice," +
        "get-ap-invoice," +
        "get-ar-refund," +
        "get-ap-refund," +
        "get-ar-credit-note," +
        "get-ar-debit-note," +
        "get-ap-credit-note," +
        "get-ap-debit-note," +
        "get-arap-contra," +
        "list-sales-invoices," +
        "list-sales-orders," +
        "list-delivery-orders," +
        "list-cash-sales," +
        "list-quotations," +
        "list-advanced-quotations," +
        "list-sales-credit-notes," +
        "list-sales-debit-notes," +
        "list-purchase-orders," +
        "list-goods-received-notes," +
        "list-purchase-invoices," +
        "list-purchase-returns," +
        "list-cash-purchases," +
        "get-sales-invoice," +
        "get-sales-order," +
        "get-delivery-order," +
        "get-cash-sale," +
        "get-quotation," +
        "get-advanced-quotation," +
        "get-sales-credit-note," +
        "get-sales-debit-note," +
        "get-purchase-order," +
        "get-goods-received-note," +
        "get-purchase-invoice," +
        "get-purchase-return," +
        "get-cash-purchase," +
        "validate-sales-invoice," +
        "validate-sales-order," +
        "validate-delivery-order," +
        "validate-cash-sale," +
        "validate-quotation," +
        "validate-advanced-quotation," +
        "validate-sales-credit-note," +
        "validate-sales-debit-note," +
        "validate-purchase-order," +
        "validate-goods-received-note," +
        "validate-purchase-invoice," +
        "validate-purchase-return," +
        "validate-cash-purchase," +
        "validate-ar-invoice," +
        "validate-ap-invoice," +
        "validate-journal-entry," +
        "validate-gl-cash-book-payment," +
        "validate-gl-cash-book-receipt," +
        "validate-ar-credit-note," +
        "validate-ar-debit-note," +
        "validate-ap-credit-note," +
        "validate-ap-debit-note," +
        "validate-ar-refund," +
        "validate-ap-refund," +
        "validate-arap-contra," +
        "validate-ar-payment," +
        "validate-ap-payment," +
        "validate-ar-deposit," +
        "validate-ap-deposit," +
        "validate-stock-adjustment," +
        "validate-stock-receive," +
        "validate-stock-issue," +
        "validate-stock-transfer," +
        "validate-stock-uom-conversion," +
        "validate-stock-take," +
        "validate-stock-write-off," +
        "validate-stock-update-cost," +
        "validate-item-package," +
        "validate-item-bom," +
        "validate-stock-assembly," +
        "validate-stock-assembly-order," +
        "validate-stock-disassembly";
    /// <summary>
    /// These commands are in the default read set. Names are paired as list and get for each
    /// maintenance table.
    /// </summary>
    private const string GeneralMaintenanceReadCommands =
        "list-general-account-types,get-general-account-type," +
        "list-general-addresses,get-general-address," +
        "list-general-areas,get-general-area," +
        "list-general-cn-types,get-general-cn-type," +
        "list-general-credit-terms,get-general-credit-term," +
        "list-general-creditor-types,get-general-creditor-type," +
        "list-general-currencies,get-general-currency," +
        "list-general-dn-types,get-general-dn-type," +
        "list-general-debtor-types,get-general-debtor-type," +
        "list-general-payment-methods,get-general-payment-method," +
        "list-general-price-categories,get-general-price-category," +
        "list-general-projects,get-general-project," +
        "list-general-purchase-agents,get-general-purchase-agent," +
        "list-general-sales-agents,get-general-sales-agent," +
        "list-general-shipping-methods,get-general-shipping-method";
    /// <summary>
    /// Every write preset (sales, purchase, stock, accounting, full-write) grants these, but
    /// read-only and ai-safe do not.
    /// </summary>
    private const string GeneralMaintenanceWriteCommands =
        "create-general-account-type,update-general-account-type,void-general-account-type,delete-general-account-type," +
        "create-general-address,update-general-address,void-general-address,delete-general-address," +
        "create-general-area,update-general-area,void-general-area,delete-general-area," +
        "create-general-cn-type,update-general-cn-type,void-general-cn-type,delete-general-cn-type," +
        "create-general-credit-term,update-general-credit-term,void-general-credit-term,delete-general-credit-term," +
        "create-general-creditor-type,update-general-creditor-type,void-general-creditor-type,delete-general-creditor-type," +
        "create-general-currency,update-general-currency,void-general-currency,delete-general-currency," +
        "create-general-dn-type,update-general-dn-type,void-general-dn-type,delete-general-dn-type," +
        "create-general-debtor-type,update-general-debtor-type,void-general-debtor-type,delete-general-debtor-type," +
        "create-general-payment-method,update-general-payment-method,void-general-payment-method,delete-general-payment-method," +
        "create-general-price-category,update-general-price-category,void-general-price-category,delete-general-price-category," +
        "create-general-project,update-general-project,void-general-project,delete-general-project," +
        "create-general-purchase-agent,update-general-purchase-agent,void-general-purchase-agent,delete-general-purchase-agent," +
        "create-general-sales-agent,update-general-sales-agent,void-general-sales-agent,delete-general-sales-agent," +
        "create-general-shipping-method,update-general-shipping-method,void-general-shipping-method,delete-general-shipping-method";
    /// <summary>
    /// These are in the default read set.
    /// </summary>
    private const string UdfReadCommands =
        "list-udf-tables," +
        "list-udf-definitions";
    /// <summary>
    /// Every write preset grants these UDF field writes.
    /// </summary>
    private const string UdfWriteCommands =
        "create-udf-field," +
        "update-udf-field";
    /// <summary>
    /// These are in the default read set.
    /// </summary>
    private const string TaxReadCommands =
        "list-tax-types,get-tax-type,list-tax-codes,get-tax-code,list-tax-entities,get-tax-entity," +
        "list-tariff-codes,get-tariff-code,list-withholding-tax-codes,get-withholding-tax-code," +
        "read-gst-settings,read-sst-settings,list-gst-processors,get-gst-processor,list-sst-processors,get-sst-processor";
    /// <summary>
    /// Of the presets, only accounting and full-write grant these tax writes.
    /// </summary>
    private const string TaxWriteCommands =
        "create-tax-type,update-tax-type,create-tax-code,update-tax-code,create-tax-entity,update-tax-entity," +
        "create-tariff-code,update-tariff-code,create-withholding-tax-code,update-withholding-tax-code," +
        "update-gst-settings,update-sst-settings,create-gst-processor,update-gst-processor,create-sst-processor,update-sst-processor,create-gst-payment,create-sst-payment";
    /// <summary>
    /// These are in the default read set.
    /// </summary>
    private const string StockMaintenanceReadCommands =
        "list-stock-item-groups,get-stock-item-group," +
        "list-stock-item-types,get-stock-item-type," +
        "list-stock-item-brands,get-stock-item-brand," +
        "list-stock-item-categories,get-stock-item-category";
    /// <summary>
    /// The sales, purchase, stock and full-write presets grant these, but accounting does not.
    /// </summary>
    private const string StockMaintenanceWriteCommands =
        "create-stock-item-group,update-stock-item-group," +
        "create-stock-item-type,update-stock-item-type," +
        "create-stock-item-brand,update-stock-item-brand," +
        "create-stock-item-category,update-stock-item-category";
    /// <summary>
    /// These names use dots rather than hyphens, but they are still split on commas like every
    /// other group. They are in the default read set.
    /// </summary>
    private const string EInvoiceReadCommands =
        "einvoice.setting.get,einvoice.status.list,einvoice.consolidated.list,einvoice.self-billed.list,einvoice.supplier-item-mapping.list";
    /// <summary>
    /// Of the presets, only full-write grants these e-invoice actions.
    /// </summary>
    private const string EInvoiceGuardedCommands =
        "einvoice.status.refresh,einvoice.submit,einvoice.cancel,einvoice.reject-request.sync,einvoice.supplier-import.preview,einvoice.supplier-import.apply,einvoice.self-billed.create-draft,einvoice.consolidated.create-draft,einvoice.supplier-item-mapping.create,einvoice.supplier-item-mapping.update";
    /// <summary>
    /// Every write preset grants these debtor, creditor and item writes.
    /// </summary>
    private const string MasterDataWriteCommands =
        "create-debtor,update-debtor,void-debtor,delete-debtor," +
        "create-creditor,update-creditor,void-creditor,delete-creditor," +
        "create-item,update-item,void-item,delete-item";

    /// <summary>
    /// Only the sales and full-write presets grant these. Transfers between sales documents,
    /// partial transfers and their reversal sit in this group.
    /// </summary>
    private const string SalesWriteCommands =
        "create-sales-invoice,create-sales-order,create-delivery-order,create-cash-sale,create-quotation,create-advanced-quotation,create-sales-credit-note,create-sales-debit-note," +
        "cancel-sales-invoice,cancel-sales-order,cancel-delivery-order,cancel-cash-sale,cancel-quotation,cancel-advanced-quotation,cancel-sales-credit-note,cancel-sales-debit-note," +
        "void-sales-invoice,void-sales-order,void-delivery-order,void-cash-sale,void-quotation,void-advanced-quotation,void-sales-credit-note,void-sales-debit-note," +
        "delete-sales-invoice,delete-sales-order,delete-delivery-order,delete-cash-sale,delete-quotation,delete-advanced-quotation,delete-sales-credit-note,delete-sales-debit-note," +
        "transfer-quotation-to-sales-order,transfer-quotation-to-delivery-order,transfer-quotation-to-sales-invoice,transfer-sales-order-to-delivery-order,transfer-sales-order-to-sales-invoice,transfer-delivery-order-to-sales-invoice,transfer-sales-invoice-to-sales-credit-note,partial-transfer-document,reverse-document-transfer,rebuild-linked-document-lines," +
        "update-sales-invoice,update-sales-order,update-delivery-order,update-cash-sale,update-quotation,update-advanced-quotation,update-sales-credit-note,update-sales-debit-note";

    /// <summary>
    /// Only the purchase and full-write presets grant these. The sales-order-to-purchase-order
    /// transfer is here, so the sales preset alone does not allow it.
    /// </summary>
    private const string PurchaseWriteCommands =
        "create-purchase-order,create-goods-received-note,create-purchase-invoice,create-purchase-return,create-cash-purchase," +
        "cancel-purchase-order,cancel-goods-received-note,cancel-purchase-invoice,cancel-purchase-return,cancel-cash-purchase," +
        "void-purchase-order,void-goods-received-note,void-purchase-invoice,void-purchase-return,void-cash-purchase," +
        "delete-purchase-order,delete-goods-received-note,delete-purchase-invoice,delete-purchase-return,delete-cash-purchase," +
        "transfer-sales-order-to-purchase-order,transfer-purchase-order-to-goods-received-note,transfer-purchase-order-to-purchase-invoice,transfer-goods-received-note-to-purchase-invoice,transfer-purchase-invoice-to-purchase-return," +
        "update-purchase-order,update-goods-received-note,update-purchase-invoice,update-purchase-return,update-cash-purchase";

    /// <summary>
    /// Only the accounting and full-write presets grant these.
    /// </summary>
    private const string AccountingWriteCommands =
        "create-ar-invoice,create-ap-invoice,create-gl-account,create-fixed-asset-gl-accounts,create-journal-entry,create-gl-cash-book-payment,create-gl-cash-book-receipt,create-gl-bank-reconciliation,create-ar-credit-note,create-ar-debit-note,create-ap-credit-note,create-ap-debit-note,create-ar-refund,create-ap-refund,create-arap-contra,create-ar-payment,create-ap-payment,create-ar-deposit,create-ap-deposit,update-ar-invoice,update-ap-invoice,update-gl-account,update-journal-entry,update-gl-cash-book-entry,update-gl-bank-reconciliation,update-ar-credit-note,update-ar-debit-note,update-ap-credit-note,update-ap-debit-note,update-ar-refund,update-ap-refund,update-arap-contra,update-ar-payment,update-ap-payment,void-ar-invoice,void-ap-invoice,void-gl-account,void-journal-entry,void-gl-cash-book-entry,void-gl-bank-reconciliation,void-ar-credit-note,void-ar-debit-note,void-ap-credit-note,void-ap-debit-note,void-ar-refund,void-ap-refund,void-arap-contra,void-ar-payment,void-ap-payment,delete-ar-invoice,delete-ap-invoice,delete-gl-account,delete-journal-entry,delete-gl-cash-book-entry,delete-gl-bank-reconciliation,delete-ar-credit-note,delete-ar-debit-note,delete-ap-credit-note,delete-ap-debit-note,delete-ar-refund,delete-ap-refund,delete-arap-contra,delete-ar-payment,delete-ap-payment";

    /// <summary>
    /// Only the stock and full-write presets grant these, including the package, BOM and assembly
    /// commands.
    /// </summary>
    private const string StockWriteCommands =
        "create-stock-adjustment,create-stock-receive,create-stock-issue,create-stock-transfer,create-stock-uom-conversion,create-stock-take,create-stock-write-off,create-stock-update-cost,create-item-package,create-item-bom,create-stock-assembly,create-stock-assembly-order,create-stock-disassembly," +
        "update-stock-adjustment,update-stock-receive,update-stock-issue,update-stock-transfer,update-stock-uom-conversion,update-stock-take,update-stock-write-off,update-stock-update-cost,update-item-package,update-item-bom,update-stock-assembly,update-stock-assembly-order,update-stock-disassembly," +
        "void-stock-adjustment,void-stock-receive,void-stock-issue,void-stock-transfer,void-stock-uom-conversion,void-stock-take,void-stock-write-off,void-stock-update-cost,void-item-package,void-item-bom,void-stock-assembly,void-stock-assembly-order,void-stock-disassembly,delete-stock-adjustment,delete-stock-receive,delete-stock-issue,delete-stock-transfer," +
        "delete-stock-uom-conversion,delete-stock-take,delete-stock-write-off,delete-stock-update-cost,delete-item-package,delete-item-bom,delete-stock-assembly,delete-stock-assembly-order,delete-stock-disassembly";

    /// <summary>
    /// Every write preset grants these bulk master-data creates.
    /// </summary>
    private const string MasterDataBulkWriteCommands =
        "bulk-create-debtors,bulk-create-creditors,bulk-create-items,bulk-create-general-addresses,bulk-create-general-areas,bulk-create-general-cn-types,bulk-create-general-creditor-types," +
        "bulk-create-general-currencies,bulk-create-general-dn-types,bulk-create-general-debtor-types,bulk-create-general-payment-methods,bulk-create-general-price-categories,bulk-create-general-projects," +
        "bulk-create-general-purchase-agents,bulk-create-general-sales-agents,bulk-create-general-shipping-methods";

    /// <summary>
    /// Only the sales and full-write presets grant these.
    /// </summary>
    private const string SalesBulkWriteCommands =
        "bulk-create-sales-invoices,bulk-create-sales-orders,bulk-create-delivery-orders,bulk-create-cash-sales,bulk-create-quotations,bulk-create-advanced-quotations,bulk-create-sales-credit-notes,bulk-create-sales-debit-notes";

    /// <summary>
    /// Only the purchase and full-write presets grant these.
    /// </summary>
    private const string PurchaseBulkWriteCommands =
        "bulk-create-purchase-orders,bulk-create-goods-received-notes,bulk-create-purchase-invoices,bulk-create-purchase-returns,bulk-create-cash-purchases";

    /// <summary>
    /// Only the accounting and full-write presets grant these.
    /// </summary>
    private const string AccountingBulkWriteCommands =
        "bulk-create-ar-invoices,bulk-create-ap-invoices,bulk-create-ar-credit-notes,bulk-create-ar-debit-notes,bulk-create-ap-credit-notes,bulk-create-ap-debit-notes,bulk-create-ar-refunds,bulk-create-ap-refunds,bulk-create-arap-contras,bulk-create-ar-payments,bulk-create-ap-payments,bulk-create-gl-accounts,bulk-create-fixed-asset-gl-accounts,bulk-create-journal-entries,bulk-create-gl-cash-book-payments,bulk-create-gl-cash-book-receipts";

    /// <summary>
    /// Only the stock and full-write presets grant these.
    /// </summary>
    private const string StockBulkWriteCommands =
        "bulk-create-stock-adjustments,bulk-create-stock-receives,bulk-create-stock-issues,bulk-create-stock-transfers,bulk-create-stock-uom-conversions,bulk-create-stock-takes,bulk-create-stock-write-offs,bulk-create-stock-update-costs,bulk-create-item-packages,bulk-create-item-boms,bulk-create-stock-assemblies,bulk-create-stock-assembly-orders,bulk-create-stock-disassemblies";

    /// <summary>
    /// The generic bulk-create command is granted by full-write alone, so no narrower preset allows
    /// it.
    /// </summary>
    private const string GenericBulkWriteCommands =
        "bulk-create";

    /// <summary>
    /// Only full-write grants this command.
    /// </summary>
    private const string AccountBookWriteCommands =
        "create-account-book";

    /// <summary>
    /// Resolved from the application's base directory, two levels up. For example, a base directory
    /// of C:\app\bin\Release\ gives C:\app\outputs\telronex-connector\policy.d. Moving the
    /// executable's folder therefore moves where policies are read and written.
    /// </summary>
    public static string DefaultRoot
    {
        get
        {
            // GetFullPath collapses the two ".." segments. The path is rebuilt on every access,
            // and no directory is created here.
            return Path.GetFullPath(Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "..", "..", "outputs", "telronex-connector", "policy.d"));
        }
    }

    /// <summary>
    /// Replaces the whole stored policy with the given list rather than adding to it.
    /// </summary>
    public static void SaveAllowedCommands(string companyId, string allowedCommands)
    {
        // The normalized id is what gets stored in the file body, and it is also what PolicyPath
        // uses for the file name.
        companyId = ConnectorConfig.NormalizeCompanyId(companyId);
        // This check runs before anything touches the disk. Input made only of commas and spaces,
        // such as ", ,", passes it but then makes NormalizeCommandList throw, so in both cases no
        // file is written.
        if (string.IsNullOrWhiteSpace(allowedCommands)) throw new ArgumentException("allowedCommands is required.");

        // Needed because the policy directory may not exist yet on a first save. Calling it when
        // the directory already exists does nothing.
        Directory.CreateDirectory(DefaultRoot);
        // The list is stored as one normalized string, not a JSON array, and LoadAllowedCommands
        // splits it back on commas. WriteAllText overwrites any earlier policy.
        File.WriteAllText(PolicyPath(companyId), JsonWriter.Write(new Dictionary<string, object>
        {
            { "companyId", companyId },
            { "allowedCommands", NormalizeCommandList(allowedCommands) }
        }));
    }

    /// <summary>
    /// This can write to disk as a side effect: it creates a missing policy or saves merged read
    /// commands through LoadAllowedCommands.
    /// </summary>
    public static string GetAllowedCommands(string companyId)
    {
        return string.Join(",", LoadAllowedCommands(companyId).ToArray());
    }

    /// <summary>
    /// The error message for unknown presets reports these names. They have to match the branches
    /// in CommandsForPreset, or the message will list presets that fail or leave out ones that
    /// work.
    /// </summary>
    public static string PresetNames()
    {
        return "read-only,ai-safe,sales,purchase,stock,accounting,full-write";
    }

    /// <summary>
    /// Resolves a preset to its command list without reading or writing any policy file.
    /// </summary>
    public static string CommandsForPublicPreset(string preset)
    {
        return CommandsForPreset(preset);
    }

    /// <summary>
    /// Resolving the preset first means an unknown name throws before the existing policy is
    /// overwritten.
    /// </summary>
    public static string ApplyPreset(string companyId, string preset)
    {
        string commands = CommandsForPreset(preset);
        SaveAllowedCommands(companyId, commands);
        // Reading back returns the list as stored, trimmed and deduplicated, rather than the raw
        // preset string.
        return GetAllowedCommands(companyId);
    }

    /// <summary>
    /// Leaves an existing file alone even if its contents are broken. A missing file gets the
    /// full-write set, the same default that LoadAllowedCommands uses.
    /// </summary>
    public static void EnsureDefaultPolicy(string companyId)
    {
        companyId = ConnectorConfig.NormalizeCompanyId(companyId);
        if (!File.Exists(PolicyPath(companyId)))
            SaveAllowedCommands(companyId, DefaultWriteCommandSet());
    }

    /// <summary>
    /// The comparison is exact and case-sensitive. "Read-Debtors" does not match "read-debtors",
    /// and command types are not trimmed or lower-cased here. The message shows companyId as it was
    /// passed, before normalization.
    /// </summary>
    public static void EnsureAllowed(string companyId, string commandType)
    {
        // For a company with no policy file, this call writes the full-write set first and then
        // checks against it.
        var allowed = LoadAllowedCommands(companyId);
        if (!allowed.Contains(commandType))
            throw new UnauthorizedAccessException("Command type is not allowed for companyId " + companyId + ": " + commandType);
    }

    /// <summary>
    /// Returns the list in the order stored on disk. It may first create the file or append missing
    /// read commands and save them.
    /// </summary>
    private static List<string> LoadAllowedCommands(string companyId)
    {
        companyId = ConnectorConfig.NormalizeCompanyId(companyId);
        if (!File.Exists(PolicyPath(companyId)))
            SaveAllowedCommands(companyId, DefaultWriteCommandSet());

        // A file without an allowedCommands key makes GetValue throw InvalidDataException; it is
        // not treated as an empty list.
        var values = SimpleJsonParser.ParseObject(File.ReadAllText(PolicyPath(companyId)));
        var allowed = new List<string>();
        string raw = GetValue(values, "allowedCommands");
        // Unlike SplitCommands, this loop does not remove duplicates. A file holding "a,b,a" loads
        // three entries until something saves it again.
        foreach (string command in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            allowed.Add(command.Trim());

        // Only lists that look like they came from a preset are topped up. This lets new read
        // commands reach old policies without widening narrow hand-written lists.
        if (ShouldAutoMergeDefaultCommands(allowed))
        {
            bool changed = false;
            // Missing read commands are appended at the end, in the order of
            // DefaultReadCommandSet, so entries already stored keep their positions.
            foreach (string command in SplitCommands(DefaultReadCommandSet()))
            {
                if (!allowed.Contains(command))
                {
                    allowed.Add(command);
                    changed = true;
                }
            }
            // Saving only when something was added avoids rewriting the file on every read. The
            // save goes through NormalizeCommandList, which also drops any duplicates already in
            // the file.
            if (changed) SaveAllowedCommands(companyId, string.Join(",", allowed.ToArray()));
        }

        return allowed;
    }

    /// <summary>
    /// Decides whether a stored list counts as preset-derived. It needs at least 50 entries and all
    /// seven marker commands.
    /// </summary>
    private static bool ShouldAutoMergeDefaultCommands(List<string> allowed)
    {
        // A short custom list such as "read-debtors,read-items" returns false here even though it
        // holds markers, so it is never widened.
        if (allowed.Count < 50) return false;
        // Every preset includes DefaultReadCommandSet, which contains all seven markers and far
        // more than 50 names. A list saved from any preset therefore passes until one of the
        // markers is removed from it.
        return allowed.Contains("read-debtors") &&
            allowed.Contains("read-creditors") &&
            allowed.Contains("read-items") &&
            allowed.Contains("stock-balance") &&
            allowed.Contains("list-sales-invoices") &&
            allowed.Contains("list-gl-cheques") &&
            allowed.Contains("validate-sales-invoice");
    }

    /// <summary>
    /// Preset matching ignores case and surrounding spaces, so " Sales " selects sales. A null
    /// preset becomes "" and falls through to the exception.
    /// </summary>
    private static string CommandsForPreset(string preset)
    {
        string normalized = (preset ?? "").Trim().ToLowerInvariant();
        // These two names are aliases and return exactly the same read set.
        if (normalized == "read-only" || normalized == "ai-safe") return DefaultReadCommandSet();
        if (normalized == "sales") return JoinCommandGroups(DefaultReadCommandSet(), MasterDataWriteCommands, GeneralMaintenanceWriteCommands, StockMaintenanceWriteCommands, UdfWriteCommands, MasterDataBulkWriteCommands, SalesWriteCommands, SalesBulkWriteCommands);
        if (normalized == "purchase") return JoinCommandGroups(DefaultReadCommandSet(), MasterDataWriteCommands, GeneralMaintenanceWriteCommands, StockMaintenanceWriteCommands, UdfWriteCommands, MasterDataBulkWriteCommands, PurchaseWriteCommands, PurchaseBulkWriteCommands);
        if (normalized == "stock") return JoinCommandGroups(DefaultReadCommandSet(), MasterDataWriteCommands, GeneralMaintenanceWriteCommands, StockMaintenanceWriteCommands, UdfWriteCommands, MasterDataBulkWriteCommands, StockWriteCommands, StockBulkWriteCommands);
        // Accounting adds tax writes but leaves out stock maintenance writes, unlike the sales,
        // purchase and stock presets.
        if (normalized == "accounting") return JoinCommandGroups(DefaultReadCommandSet(), MasterDataWriteCommands, GeneralMaintenanceWriteCommands, UdfWriteCommands, TaxWriteCommands, MasterDataBulkWriteCommands, AccountingWriteCommands, AccountingBulkWriteCommands);
        // This is the only preset that adds the account-book, generic bulk-create, ontology action
        // and e-invoice action groups. DefaultWriteCommandSet also uses it for missing policies.
        if (normalized == "full-write") return JoinCommandGroups(DefaultReadCommandSet(), AccountBookWriteCommands, MasterDataWriteCommands, GeneralMaintenanceWriteCommands, StockMaintenanceWriteCommands, UdfWriteCommands, TaxWriteCommands, SalesWriteCommands, PurchaseWriteCommands, AccountingWriteCommands, StockWriteCommands, GenericBulkWriteCommands, MasterDataBulkWriteCommands, SalesBulkWriteCommands, PurchaseBulkWriteCommands, AccountingBulkWriteCommands, StockBulkWriteCommands, OntologyControlledCommands, EInvoiceGuardedCommands);
        throw new ArgumentException("Unknown policy preset: " + preset + ". Available presets: " + PresetNames());
    }

    private static string DefaultReadCommandSet()
    {
        // The union of all read groups, deduplicated. Every preset starts from this set, so any
        // name added to one of these groups reaches every preset.
        return JoinCommandGroups(DefaultReadCommands, OntologyReadCommands, GeneralMaintenanceReadCommands, StockMaintenanceReadCommands, UdfReadCommands, TaxReadCommands, EInvoiceReadCommands);
    }

    private static string DefaultWriteCommandSet()
    {
        // Passing the preset's string through JoinCommandGroups again normalizes text that is
        // already normalized, so the result equals the full-write list.
        return JoinCommandGroups(CommandsForPreset("full-write"));
    }

    /// <summary>
    /// Joining with commas and then normalizing means empty groups or stray commas vanish. For
    /// example, joining "a,b" and "" gives "a,b,", which normalizes to "a,b".
    /// </summary>
    private static string JoinCommandGroups(params string[] groups)
    {
        string joined = string.Join(",", groups);
        return NormalizeCommandList(joined);
    }

    /// <summary>
    /// Keeps the first occurrence of each name and the order it was first seen in. For example, "
    /// a, b,,a " becomes "a,b". The Contains check scans the list each time, so the work grows with
    /// the square of the list length. Throws if no names remain.
    /// </summary>
    private static string NormalizeCommandList(string commands)
    {
        List<string> values = new List<string>();
        foreach (string command in SplitCommands(commands))
        {
            if (!values.Contains(command)) values.Add(command);
        }
        if (values.Count == 0) throw new ArgumentException("At least one command must be allowed.");
        return string.Join(",", values.ToArray());
    }

    /// <summary>
    /// Empty and whitespace-only entries are dropped here, after trimming. A null argument is not
    /// handled, so callers must pass a string.
    /// </summary>
    private static List<string> SplitCommands(string commands)
    {
        List<string> values = new List<string>();
        // RemoveEmptyEntries alone would keep an entry such as " ". The Length check below catches
        // it after trimming.
        foreach (string raw in commands.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string value = raw.Trim();
            if (value.Length > 0) values.Add(value);
        }
        return values;
    }

    /// <summary>
    /// The company id is normalized again here, so callers that skip normalization still map to the
    /// same file name, the normalized id plus ".json".
    /// </summary>
    private static string PolicyPath(string companyId)
    {
        return Path.Combine(DefaultRoot, ConnectorConfig.NormalizeCompanyId(companyId) + ".json");
    }

    /// <summary>
    /// Used to read policy values. A missing key throws InvalidDataException instead of returning a
    /// default, so a corrupted policy blocks every command for that company.
    /// </summary>
    private static string GetValue(IDictionary<string, string> values, string key)
    {
        string value;
        if (!values.TryGetValue(key, out value))
            throw new InvalidDataException("Missing policy value: " + key);
        return value;
    }
}
