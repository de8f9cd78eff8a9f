/*
 * Builds a fixed, in-memory catalog of what the connector exposes, as two parallel tables of
 * string-keyed dictionaries. Coverage gives one summary row per functional module with
 * view/create/edit/print status words. Commands gives one row per named command with its module,
 * operation verb, status and a human-readable summary. ToJsonObject combines both under the keys
 * "coverage" and "commands". Nothing is cached or shared: every call rebuilds new lists from
 * literals, so row order is simply the order of the Add calls, and no step depends on an earlier
 * call.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Stateless static class: it holds no fields, and each public method returns freshly allocated
/// collections. Callers may therefore mutate what they get back without affecting later calls.
/// Every value placed in a row is a string, including the status words produced from booleans, so
/// consumers never see a bool or a null value in these rows unless a literal passed in is null.
/// </summary>
internal static class CommandMetadata
{
    /// <summary>
    /// Returns one row per module, in the order the AddModule calls appear, which gives 18 rows.
    /// Each row has the keys module, view, create, edit, print and notes. The booleans are turned
    /// into status words inside AddModule, so the flags here are the only thing to change when a
    /// module's coverage changes. The notes text is free prose and is never checked against the
    /// Commands table.
    /// </summary>
    public static object[] Coverage()
    {
        // A List<object> is used rather than a typed list because the result is handed out as
        // object[]. That keeps Coverage and Commands the same shape for ToJsonObject.
        var rows = new List<object>();
        // Only view is true here. AddModule therefore reports create and print as "not-yet" and
        // edit as "guarded". Edit is the one flag whose false value reads "guarded" instead of
        // "not-yet".
        AddModule(rows, "Startup / Account Book", true, false, false, false, "Connector setup, account book discovery, health, capabilities, bootstrap reads, and policy visibility.");
        AddModule(rows, "Business Ontology", true, false, true, false, "Private local business models, metrics, findings, recommendations, and controlled decisions from the cached TelroNex ontology.");
        AddModule(rows, "Master Data", true, true, true, false, "Debtor, creditor, and item create/read/update/void/delete are exposed where safe SDK paths exist.");
        AddModule(rows, "General Maintenance", true, true, true, false, "Safe business setup tables are supported. Guarded writes remain guarded until TelroNex exposes safe SDK save commands.");
        AddModule(rows, "UDF", true, true, true, false, "TelroNex user-defined field tables and field definitions can be listed and maintained through TelroNex UDF SDK.");
        AddModule(rows, "Tax", true, true, true, false, "Tax Type, Tax Entity, Tariff, Withholding Tax, GST/SST settings, and GST/SST processor reads are exposed with guarded writes where save proof is pending.");
        // Sales is one of the modules with all four flags true, so every status column reads
        // "supported". Per-command exceptions appear only in the Commands rows, not in this
        // summary.
        AddModule(rows, "Sales", true, true, true, true, "Sales invoice/order/DO/cash sale/quotation/advanced quotation/credit note/debit note operations are exposed where TelroNex SDK supports them.");
        AddModule(rows, "Purchase", true, true, true, true, "Purchase order/GRN/invoice/return/cash purchase operations are exposed where TelroNex SDK supports them.");
        AddModule(rows, "AR", true, true, true, true, "AR invoice/payment/deposit/refund/credit note/debit note operations and outstanding lookups are exposed.");
        AddModule(rows, "AP", true, true, true, true, "AP invoice/payment/deposit/refund/credit note/debit note operations and outstanding lookups are exposed.");
        AddModule(rows, "AR/AP Contra", true, true, true, true, "Contra create/list/get/update/void and TelroNex PDF export are exposed where safe SDK paths exist.");
        AddModule(rows, "Stock", true, true, true, true, "Stock item, balance, movement, transaction, BOM, assembly, and PDF operations are exposed.");
        AddModule(rows, "GL", true, true, true, true, "Chart, balances, GL account maintenance, journal entries, and GL PDFs are exposed.");
        AddModule(rows, "GL Cash Book", true, true, true, true, "Cash book payment/receipt, bank/cash accounts, cheque listing, and cash-flow reads are exposed.");
        AddModule(rows, "Bank Reconciliation", true, true, true, false, "Bank reconciliation reads, draft validation, create, update, and delete are exposed where safe.");
        // With only view true, this row shows create and print as "not-yet" and edit as "guarded".
        // Worked trace: ("POS", true, false, false, false) produces view "supported", create
        // "not-yet", edit "guarded", print "not-yet".
        AddModule(rows, "POS", true, false, false, false, "POS raw transaction listing and receipt detail reads use TelroNex POS DLL only; direct SQL is not used for POS API reads.");
        // Reports is the only module here with view and print true but create and edit false. Its
        // edit column therefore reads "guarded" even though no report edit command is listed.
        AddModule(rows, "Reports", true, false, false, true, "Report templates, document PDFs, statement data, and HTML report exports are exposed.");
        AddModule(rows, "e-Invoice", true, false, false, false, "Settings, local status, consolidated inquiry, self-billed listing, and supplier item mapping reads are supported; guarded actions remain guarded.");
        return rows.ToArray();
    }

    /// <summary>
    /// Builds the full command table. The first block lists the startup and ontology commands
    /// inline, then the master-data commands. After that, the per-module helpers append their rows
    /// in a fixed sequence, and the report rows come last. Row order is exactly this call order, so
    /// moving a helper call moves its whole block within the returned array. No check rejects a
    /// repeated command name; adding the same type twice yields two rows.
    /// </summary>
    public static object[] Commands()
    {
        var rows = new List<object>();
        // This first row carries the startup module name even though it sits among the ontology
        // rows. Module membership comes only from the string passed, never from position in the
        // list.
        Add(rows, "Startup / Account Book", "read-ontology-source", "view", "supported", "Read a bounded local TelroNex source through a canonical evidence envelope for local ontology refresh.");
        Add(rows, "Business Ontology", "read-ontology-status", "view", "supported", "Read local ontology status without logging into TelroNex.");
        Add(rows, "Business Ontology", "refresh-company-ontology", "view", "supported", "Explicitly refresh the local company ontology from bounded TelroNex source adapters.");
        Add(rows, "Business Ontology", "read-ontology-coverage", "view", "supported", "Read source and evidence coverage.");
        Add(rows, "Business Ontology", "read-company-business-model", "view", "supported", "Read inferred company entities, relationships, and metrics.");
        Add(rows, "Business Ontology", "read-company-workflow-model", "view", "supported", "Read observed workflows and document links.");
        Add(rows, "Business Ontology", "read-company-dimension-usage", "view", "supported", "Read observed dimension use.");
        Add(rows, "Business Ontology", "read-business-overview", "view", "supported", "Read a local executive overview.");
        Add(rows, "Business Ontology", "read-supplier-intelligence", "view", "supported", "Read supplier intelligence.");
        Add(rows, "Business Ontology", "read-customer-intelligence", "view", "supported", "Read customer intelligence.");
        Add(rows, "Business Ontology", "read-item-intelligence", "view", "supported", "Read item intelligence.");
        Add(rows, "Business Ontology", "read-bom-intelligence", "view", "supported", "Read BOM intelligence.");
        Add(rows, "Business Ontology", "read-inventory-intelligence", "view", "supported", "Read inventory intelligence.");
        Add(rows, "Business Ontology", "read-sales-intelligence", "view", "supported", "Read sales intelligence.");
        Add(rows, "Business Ontology", "read-purchase-intelligence", "view", "supported", "Read purchase intelligence.");
        Add(rows, "Business Ontology", "read-ar-intelligence", "view", "supported", "Read receivable intelligence.");
        Add(rows, "Business Ontology", "read-ap-intelligence", "view", "supported", "Read payable intelligence.");
        Add(rows, "Business Ontology", "read-cashflow-intelligence", "view", "supported", "Read cashflow intelligence.");
        Add(rows, "Business Ontology", "read-gl-intelligence", "view", "supported", "Read GL intelligence and review evidence.");
        Add(rows, "Business Ontology", "read-project-intelligence", "view", "supported", "Read project intelligence.");
        Add(rows, "Business Ontology", "read-tax-compliance-intelligence", "view", "supported", "Read tax and compliance evidence without legal conclusions.");
        Add(rows, "Business Ontology", "read-workflow-intelligence", "view", "supported", "Read workflow intelligence.");
        Add(rows, "Business Ontology", "list-business-findings", "view", "supported", "List business findings.");
        Add(rows, "Business Ontology", "get-business-finding", "view", "supported", "Read one business finding.");
        Add(rows, "Business Ontology", "list-business-recommendations", "view", "supported", "List business recommendations.");
        Add(rows, "Business Ontology", "get-business-recommendation", "view", "supported", "Read one business recommendation.");
        // The ontology decision and outcome rows use the verb "update", while master-data and
        // document edits below use "edit". Consumers that filter on the operation column must
        // match both words.
        Add(rows, "Business Ontology", "record-recommendation-decision", "update", "supported", "Record an authorized recommendation decision locally.");
        Add(rows, "Business Ontology", "record-recommendation-outcome", "update", "supported", "Measure a recommendation outcome.");
        // The next four rows describe a proposal lifecycle: prepare, approve, execute, then read
        // the result. The catalog only records that sequence in prose. Each row is independent,
        // and nothing here enforces the order.
        Add(rows, "Business Ontology", "prepare-recommended-action", "create", "supported", "Prepare an immutable local action proposal with evidence, intended fields, permission, risk, expiry, and payload hash.");
        // "approve" and "execute" appear only on these two rows, so a consumer that expects only
        // view/create/edit/void/delete verbs will meet them here.
        Add(rows, "Business Ontology", "approve-recommended-action", "approve", "supported", "Approve an unchanged, unexpired local action proposal.");
        Add(rows, "Business Ontology", "execute-recommended-action", "execute", "supported", "Execute an approved proposal through connector policy, validation, idempotency, audit, and verified read-back.");
        Add(rows, "Business Ontology", "read-recommended-action-result", "view", "supported", "Read the persisted proposal execution and intended-versus-saved result.");
        Add(rows, "Startup / Account Book", "run-company-discovery", "view", "supported", "Build a read-only OpenClaw demo profile with active modules, master data counts, workflow hints, and AI safety hints.");
        Add(rows, "Startup / Account Book", "read-company-profile", "view", "supported", "Read the real TelroNex Company Profile so AI/humans can identify the correct account book when database names are similar.");
        Add(rows, "Startup / Account Book", "read-company-ai-context", "view", "supported", "Read AI startup context for one account book: active modules, discovery hints, safety rules, and starter commands.");
        Add(rows, "Startup / Account Book", "read-field-catalog", "view", "supported", "Read connector and TelroNex field catalog so AI/humans know which fields are read, write, native, or guarded.");
        Add(rows, "Startup / Account Book", "validate-command", "view", "supported", "Preflight a proposed command before saving, returning readiness, risk, checks, warnings, and suggestions.");
        Add(rows, "Startup / Account Book", "suggest-command-fixes", "view", "supported", "Suggest safe field/value fixes for a proposed command using master data, schema, and company usage patterns.");
        Add(rows, "Startup / Account Book", "explain-command-error", "view", "supported", "Convert technical connector or TelroNex errors into field-level human/AI guidance.");
        // The "Requires confirm:true" precondition lives only in this summary text. Nothing in
        // this file checks it, so the wording must be kept in step by hand with whatever enforces
        // it.
        Add(rows, "Startup / Account Book", "create-account-book", "create", "supported", "Create a new TelroNex account book through TelroNex SDK, initialize ADMIN access rights, register it in A2006.dmf, and optionally add a connector company config. Requires confirm:true.");

        Add(rows, "Master Data", "read-debtors", "view", "supported", "List debtors/customers.");
        Add(rows, "Master Data", "get-debtor-credit-control", "view", "supported", "Read one debtor/customer credit-control settings through TelroNex debtor SDK.");
        Add(rows, "Master Data", "get-debtor-detail", "view", "supported", "Read one debtor/customer with all public SDK fields and child tables.");
        Add(rows, "Master Data", "read-creditors", "view", "supported", "List creditors/suppliers.");
        Add(rows, "Master Data", "get-creditor-detail", "view", "supported", "Read one creditor/supplier with all public SDK fields and child tables.");
        // The default of 100, the maximum of 500 and the filter names are stated only as text. If
        // those limits change elsewhere, this string does not follow them.
        Add(rows, "Master Data", "read-items", "view", "supported", "List stock items quickly with default limit 100, max 500, and optional search/itemCode/itemGroup/itemType/activeOnly filters.");
        Add(rows, "Master Data", "read-items-all", "view", "supported", "Explicit full stock item export. Use only when the caller really needs all items because it can be slow on large account books.");
        // Two rows describe the same export under different command names. The catalog has no link
        // between them, so both summaries must be edited together.
        Add(rows, "Master Data", "export-items", "view", "supported", "Alias for read-items-all explicit full stock item export.");
        Add(rows, "Master Data", "get-stock-item-detail", "view", "supported", "Read one stock item with all public SDK fields and child tables.");
        Add(rows, "Master Data", "create-debtor", "create", "supported", "Create debtor/customer.");
        Add(rows, "Master Data", "create-creditor", "create", "supported", "Create creditor/supplier.");
        Add(rows, "Master Data", "create-item", "create", "supported", "Create stock item.");
        Add(rows, "Master Data", "update-debtor", "edit", "supported", "Update debtor/customer master data.");
        Add(rows, "Master Data", "update-creditor", "edit", "supported", "Update creditor/supplier master data.");
        Add(rows, "Master Data", "update-item", "edit", "supported", "Update stock item master data.");
        // The void and delete rows for debtors, creditors and items are all listed with status
        // "guarded". Their summaries point to marking records inactive instead.
        Add(rows, "Master Data", "void-debtor", "void", "guarded", "Debtor/customer void is guarded; use inactive status or TelroNex manual workflow after checking linked transactions.");
        Add(rows, "Master Data", "void-creditor", "void", "guarded", "Creditor/supplier void is guarded; use inactive status or TelroNex manual workflow after checking linked transactions.");
        Add(rows, "Master Data", "void-item", "void", "guarded", "Stock item void is guarded; use inactive/discontinued fields or TelroNex manual workflow after checking stock history.");
        Add(rows, "Master Data", "delete-debtor", "delete", "guarded", "Direct debtor delete is guarded; mark inactive or delete manually only after confirming there are no linked transactions.");
        Add(rows, "Master Data", "delete-creditor", "delete", "guarded", "Direct creditor delete is guarded; mark inactive or delete manually only after confirming there are no linked transactions.");
        Add(rows, "Master Data", "delete-item", "delete", "guarded", "Direct item delete is guarded; mark inactive/discontinued or delete manually only after confirming there are no linked transactions.");

        // These helpers append in this order, and that order fixes where each module's block
        // appears in the output. AddSales and AddPurchase both also emit "Linked Documents" rows,
        // so linked-document commands show up in two separate places rather than as one block.
        AddGeneralMaintenance(rows);
        AddUdf(rows);
        AddSales(rows);
        AddPurchase(rows);
        AddArap(rows);
        AddStock(rows);
        AddGl(rows);
        AddPos(rows);
        AddTax(rows);
        // The bulk rows come after all single-document helpers, so their names can be matched
        // against the single create commands listed earlier in the same array.
        AddBulkCreate(rows);
        AddEInvoice(rows);

        // The report rows are appended inline after every helper, so they always form the tail of
        // the returned array.
        Add(rows, "Reports", "purchase-document-telronex-pdf", "print", "supported", "Generate TelroNex-looking purchase order, goods received note, purchase invoice, purchase return, and cash purchase PDFs with TelroNex report templates.");
        Add(rows, "Reports", "arap-document-telronex-pdf", "print", "supported", "Generate TelroNex PDFs for AR/AP invoice, payment, refund, credit note, debit note, and contra using TelroNex report templates.");
        Add(rows, "Reports", "stock-document-telronex-pdf", "print", "supported", "Generate TelroNex-looking stock adjustment, receive, issue, transfer, take, write-off, UOM conversion, update cost, assembly, assembly order, and disassembly PDFs with TelroNex report templates.");
        Add(rows, "Reports", "gl-document-telronex-pdf", "print", "supported", "Generate TelroNex-looking cash book payment voucher, official receipt, and journal voucher PDFs.");
        // This summary says the template list is meant to be read first, so a reportName can be
        // chosen before the PDF and statement commands that follow.
        Add(rows, "Reports", "list-telronex-report-templates", "view", "supported", "List TelroNex report templates from DefaultReport and Report so users can choose reportName before exporting PDFs/statements.");
        Add(rows, "Reports", "debtor-statement-report", "view", "supported", "Run TelroNex debtor statement SDK inquiry and return statement Master/Detail/Aging tables. Supports debtorCode, fromDate, toDate, statementType, and zeroBalanceMethod.");
        Add(rows, "Reports", "creditor-statement-report", "view", "supported", "Run TelroNex creditor statement SDK inquiry and return statement Master/Detail/Aging tables. Supports creditorCode, fromDate, toDate, statementType, and zeroBalanceMethod.");
        // The parameter names listed here, such as maxRows and out, exist only in the summary text
        // and are not validated by this catalog.
        Add(rows, "Reports", "statement-report-html", "print", "supported", "Export a human-readable debtor or creditor statement HTML report from TelroNex SDK statement data. Supports document, debtorCode/creditorCode, fromDate, toDate, maxRows, and out.");
        Add(rows, "Reports", "arap-statement-telronex-pdf", "print", "supported", "Generate official TelroNex debtor or creditor statement PDF from SDK statement data and built-in statement report templates.");
        Add(rows, "Reports", "sales-document-telronex-pdf", "print", "supported", "Export TelroNex-looking sales invoice, order, delivery order, cash sale, quotation, advanced quotation, credit note, and debit note PDF.");
        Add(rows, "Reports", "sales-report-html", "print", "supported", "Generate readable sales report HTML.");
        return rows.ToArray();
    }

    /// <summary>
    /// Calls Coverage and Commands afresh, so each call allocates new arrays and new row
    /// dictionaries. The result has exactly two keys, and each value is an object[] of
    /// Dictionary&lt;string, object&gt; rows holding only string values.
    /// </summary>
    public static IDictionary<string, object> ToJsonObject()
    {
        return new Dictionary<string, object>
        {
            { "coverage", Coverage() },
            { "commands", Commands() }
        };
    }

    /// <summary>
    /// Converts four capability flags into status words. True always becomes "supported". False
    /// becomes "not-yet" for view, create and print, but "guarded" for edit. Example: create false
    /// and edit false give create "not-yet" and edit "guarded". No other status words can come out
    /// of this method.
    /// </summary>
    private static void AddModule(List<object> rows, string module, bool view, bool create, bool edit, bool print, string notes)
    {
        // Each module row is a new dictionary, so callers that modify one row do not affect
        // another row or a later call. The key names here are the contract consumers read by.
        rows.Add(new Dictionary<string, object>
        {
            { "module", module },
            { "view", view ? "supported" : "not-yet" },
            { "create", create ? "supported" : "not-yet" },
            { "edit", edit ? "supported" : "guarded" },
            { "print", print ? "supported" : "not-yet" },
            { "notes", notes }
        });
    }

    /// <summary>
    /// Appends one command row as given, with no validation: empty strings, nulls or unexpected
    /// status words pass straight through. The parameter named type holds the command name (for
    /// example "create-debtor"), and operation holds the verb column.
    /// </summary>
    private static void Add(List<object> rows, string module, string type, string operation, string status, string summary)
    {
        // Every command row has the same five keys. Consumers can index module, type, operation,
        // status and summary without checking whether a key is present.
        rows.Add(new Dictionary<string, object>
        {
            { "module", module },
            { "type", type },
            { "operation", operation },
            { "status", status },
            { "summary", summary }
        });
    }

    /// <summary>
    /// Emits General Maintenance rows for 15 setup tables across list, get, create, update, void
    /// and delete, giving 90 rows. The account-type table is split into its own one-element loops
    /// so its create and update can be "guarded" while the other 14 tables are "supported". Void
    /// and delete stay "guarded" for all 15.
    /// </summary>
    private static void AddGeneralMaintenance(List<object> rows)
    {
        // The command names are spelled out in full rather than built from a stem, because list
        // commands use plural nouns and get commands use singular ones (for example
        // "list-general-currencies" and "get-general-currency").
        foreach (var type in new[] { "list-general-account-types", "list-general-addresses", "list-general-areas", "list-general-cn-types", "list-general-credit-terms", "list-general-creditor-types", "list-general-currencies", "list-general-dn-types", "list-general-debtor-types", "list-general-payment-methods", "list-general-price-categories", "list-general-projects", "list-general-purchase-agents", "list-general-sales-agents", "list-general-shipping-methods" })
        {
            Add(rows, "General Maintenance", type, "view", "supported", "List safe General Maintenance master data.");
        }
        foreach (var type in new[] { "get-general-account-type", "get-general-address", "get-general-area", "get-general-cn-type", "get-general-credit-term", "get-general-creditor-type", "get-general-currency", "get-general-dn-type", "get-general-debtor-type", "get-general-payment-method", "get-general-price-category", "get-general-project", "get-general-purchase-agent", "get-general-sales-agent", "get-general-shipping-method" })
        {
            Add(rows, "General Maintenance", type, "view", "supported", "Get one General Maintenance record by code.");
        }
        // A one-element array keeps account-type on the same loop pattern, with its own guarded
        // status and summary. Adding another guarded table means adding a name here and removing
        // it from the supported list below.
        foreach (var type in new[] { "create-general-account-type" })
        {
            Add(rows, "General Maintenance", type, "create", "guarded", "Create command is exposed for a complete surface, but this setup table remains guarded until a safe TelroNex SDK write path is proven.");
        }
        // These 14 names are the account-type-free create list. If a table is moved between this
        // array and the guarded one above, the update arrays below should be checked in the same
        // way, because create and update are listed separately.
        foreach (var type in new[] { "create-general-address", "create-general-area", "create-general-cn-type", "create-general-credit-term", "create-general-creditor-type", "create-general-currency", "create-general-dn-type", "create-general-debtor-type", "create-general-payment-method", "create-general-price-category", "create-general-project", "create-general-purchase-agent", "create-general-sales-agent", "create-general-shipping-method" })
        {
            Add(rows, "General Maintenance", type, "create", "supported", "Create safe General Maintenance master data through TelroNex SDK.");
        }
        // Matches the guarded create split above, so account-type has a catalogued update command
        // that reports "guarded".
        foreach (var type in new[] { "update-general-account-type" })
        {
            Add(rows, "General Maintenance", type, "edit", "guarded", "Edit command is exposed for a complete surface, but this setup table remains guarded until a safe TelroNex SDK write path is proven.");
        }
        foreach (var type in new[] { "update-general-address", "update-general-area", "update-general-cn-type", "update-general-credit-term", "update-general-creditor-type", "update-general-currency", "update-general-dn-type", "update-general-debtor-type", "update-general-payment-method", "update-general-price-category", "update-general-project", "update-general-purchase-agent", "update-general-sales-agent", "update-general-shipping-method" })
        {
            Add(rows, "General Maintenance", type, "edit", "supported", "Update safe General Maintenance master data through TelroNex SDK.");
        }
        // Void is catalogued as "guarded" for every table, including the ones whose create and
        // update are supported.
        foreach (var type in new[] { "void-general-account-type", "void-general-address", "void-general-area", "void-general-cn-type", "void-general-credit-term", "void-general-creditor-type", "void-general-currency", "void-general-dn-type", "void-general-debtor-type", "void-general-payment-method", "void-general-price-category", "void-general-project", "void-general-purchase-agent", "void-general-sales-agent", "void-general-shipping-method" })
        {
            Add(rows, "General Maintenance", type, "void", "guarded", "General Maintenance void is guarded; most setup tables should be edited to inactive where TelroNex supports it.");
        }
        // Delete mirrors void: all 15 tables are listed, and all are reported as "guarded".
        foreach (var type in new[] { "delete-general-account-type", "delete-general-address", "delete-general-area", "delete-general-cn-type", "delete-general-credit-term", "delete-general-creditor-type", "delete-general-currency", "delete-general-dn-type", "delete-general-debtor-type", "delete-general-payment-method", "delete-general-price-category", "delete-general-project", "delete-general-purchase-agent", "delete-general-sales-agent", "delete-general-shipping-method" })
        {
            Add(rows, "General Maintenance", type, "delete", "guarded", "Direct General Maintenance delete is guarded until TelroNex SDK delete safety is proven for this setup table.");
        }
    }

    /// <summary>
    /// Builds the sales catalog. It has two cross-document readers, then eight per-family line
    /// readers, eight list commands and seven commands per family for eight families. It closes
    /// with twelve "Linked Documents" rows describing transfers between document types. All sales
    /// rows are "supported" except the two guarded linked-document edits at the end.
    /// </summary>
    private static void AddSales(List<object> rows)
    {
        // Both date spellings, fromDate/dateFrom and toDate/dateTo, are named as accepted aliases.
        // Only this text records that.
        Add(rows, "Sales", "read-item-sales-by-customer", "view", "supported", "Rank customers by item sales quantity/amount across sales invoices and cash sales. Supports itemCode, fromDate/dateFrom, toDate/dateTo, limit, includeInvoices, and includeCashSales.");
        Add(rows, "Sales", "read-sales-detail-lines", "view", "supported", "Read sales document detail lines across invoices, cash sales, delivery orders, sales orders, quotations, credit notes, and debit notes. Supports document, itemCode, debtorCode, docNo, dateFrom/dateTo, project, department, location, and limit.");
        foreach (var type in new[] { "read-sales-invoice-lines", "read-cash-sale-lines", "read-delivery-order-lines", "read-sales-order-lines", "read-quotation-lines", "read-advanced-quotation-lines", "read-sales-credit-note-lines", "read-sales-debit-note-lines" })
        {
            Add(rows, "Sales", type, "view", "supported", "Read line/detail rows for one sales document family. Returns document header keys plus raw TelroNex detail columns.");
        }
        // The plural stem is prefixed with "list-", so "sales-invoices" becomes
        // "list-sales-invoices". The singular forms used below are a separate array and must be
        // kept in step by hand.
        foreach (var type in new[] { "sales-invoices", "sales-orders", "delivery-orders", "cash-sales", "quotations", "advanced-quotations", "sales-credit-notes", "sales-debit-notes" })
        {
            Add(rows, "Sales", "list-" + type, "view", "supported", "List sales document.");
        }
        // Each singular stem expands into seven commands. For example, "cash-sale" yields get-,
        // validate-, create-, cancel-, void-, delete- and update-cash-sale. Eight stems times
        // seven gives 56 rows.
        foreach (var type in new[] { "sales-invoice", "sales-order", "delivery-order", "cash-sale", "quotation", "advanced-quotation", "sales-credit-note", "sales-debit-note" })
        {
            Add(rows, "Sales", "get-" + type, "view", "supported", "Get sales document detail.");
            // Validation is classed as a "view" operation because, per its summary, it saves
            // nothing.
            Add(rows, "Sales", "validate-" + type, "view", "supported", "Validate sales document without saving.");
            Add(rows, "Sales", "create-" + type, "create", "supported", "Create sales document.");
            Add(rows, "Sales", "cancel-" + type, "cancel", "supported", "Cancel sales document when TelroNex allows it.");
            // Cancel, void and delete are all "supported" here. Per the summaries, delete and void
            // both route to cancellation, so the three names describe overlapping behaviour.
            Add(rows, "Sales", "void-" + type, "void", "supported", "Void/cancel sales document through TelroNex CancelDocument; response includes operationUsed.");
            Add(rows, "Sales", "delete-" + type, "delete", "supported", "Delete request safely maps to TelroNex cancellation/void behavior when TelroNex allows it.");
            // The status is "supported", but the summary limits it to header and contact fields.
            // Consumers that read only the status column will not see the line-edit restriction.
            Add(rows, "Sales", "update-" + type, "edit", "supported", "Header/contact edit is supported through TelroNex Edit + Save. Line/detail edit remains guarded until document detail safety is proven.");
        }
        // These rows are tagged with the module "Linked Documents", which has no row in Coverage.
        // A consumer that joins the two tables on module name will find no summary for them.
        Add(rows, "Linked Documents", "read-document-linkage", "view", "supported", "Read document detail rows and transfer/link columns before changing linked TelroNex document lines.");
        Add(rows, "Linked Documents", "transfer-quotation-to-sales-order", "create", "supported", "Transfer quotation to sales order through TelroNex transfer logic.");
        Add(rows, "Linked Documents", "transfer-quotation-to-delivery-order", "create", "supported", "Transfer quotation directly to delivery order through TelroNex transfer logic where the account book allows it.");
        Add(rows, "Linked Documents", "transfer-quotation-to-sales-invoice", "create", "supported", "Transfer quotation directly to sales invoice through TelroNex transfer logic where the account book allows it.");
        Add(rows, "Linked Documents", "transfer-sales-order-to-delivery-order", "create", "supported", "Transfer sales order to delivery order through TelroNex transfer logic.");
        Add(rows, "Linked Documents", "transfer-sales-order-to-sales-invoice", "create", "supported", "Transfer sales order directly to sales invoice through TelroNex transfer logic where the account book allows it.");
        // This is the one sales transfer whose target is a purchase document. It is still filed
        // under the linked-document module emitted by the sales helper.
        Add(rows, "Linked Documents", "transfer-sales-order-to-purchase-order", "create", "supported", "Transfer sales order to purchase order through TelroNex transfer logic where the account book allows it.");
        Add(rows, "Linked Documents", "transfer-delivery-order-to-sales-invoice", "create", "supported", "Transfer delivery order to sales invoice through TelroNex transfer logic.");
        Add(rows, "Linked Documents", "transfer-sales-invoice-to-sales-credit-note", "create", "supported", "Transfer sales invoice to sales credit note through TelroNex transfer logic.");
        // Partial transfer is catalogued as a create, because it produces a new target document
        // from selected source rows.
        Add(rows, "Linked Documents", "partial-transfer-document", "create", "supported", "Create a target document by partial transferring selected source detail rows where TelroNex exposes PartialTransfer.");
        Add(rows, "Linked Documents", "reverse-document-transfer", "edit", "guarded", "Reverse/untransfer existing linked document lines is guarded until the safe TelroNex SDK method is proven for the flow.");
        // Its summary describes the intended sequence: reverse first, then partial transfer.
        // Because reverse-document-transfer above is guarded, this row is guarded as well.
        Add(rows, "Linked Documents", "rebuild-linked-document-lines", "edit", "guarded", "Correct workflow is reverse then partial transfer; guarded unless createReplacement is used or reverse SDK path is proven.");
    }

    /// <summary>
    /// Four UDF rows: two list commands, one create and one update. No void or delete command is
    /// catalogued for UDF fields.
    /// </summary>
    private static void AddUdf(List<object> rows)
    {
        Add(rows, "UDF", "list-udf-tables", "view", "supported", "List TelroNex tables that currently expose UDF definitions in this account book.");
        Add(rows, "UDF", "list-udf-definitions", "view", "supported", "List UDF field definitions for one tableName or all UDF-enabled tables.");
        Add(rows, "UDF", "create-udf-field", "create", "supported", "Create an TelroNex UDF field definition through TelroNex.UDF.UDFTable.Add/Save.");
        Add(rows, "UDF", "update-udf-field", "edit", "supported", "Update an existing TelroNex UDF field definition, including text size where supported.");
    }

    /// <summary>
    /// Only two read commands are catalogued for POS, which matches its Coverage row, where only
    /// view is true.
    /// </summary>
    private static void AddPos(List<object> rows)
    {
        // The businessDate option with start and end times is described for trading days that run
        // past midnight. The catalog records this only as prose.
        Add(rows, "POS", "list-pos-raw-transactions", "view", "supported", "List POS cash receipt rows through TelroNex POS DLL CashReceiptReport.Inquire. Supports fromDate/dateFrom, toDate/dateTo, fromDateTime/toDateTime, businessDate with businessDayStartTime/businessDayEndTime for shops closing after midnight, transactionStatus, dateType/filterByDateType, groupBy, sortBy, and maxRows/limit.");
        Add(rows, "POS", "get-pos-raw-transaction", "view", "supported", "Get one POS receipt raw TelroNex bundle through TelroNex POS DLL PosCommand.GetPos(docKey/guid), including header, detail, payment, and child DataTables.");
    }

    /// <summary>
    /// Mirrors the sales layout for five purchase families: one cross-document reader, five line
    /// readers, five list commands, seven commands per family, and four linked-document transfers.
    /// That gives 50 rows, all "supported".
    /// </summary>
    private static void AddPurchase(List<object> rows)
    {
        // Unlike the sales reader, the listed filters here include accountNo.
        Add(rows, "Purchase", "read-purchase-detail-lines", "view", "supported", "Read purchase document detail lines across purchase invoices, cash purchases, goods received notes, purchase orders, and purchase returns. Supports document, itemCode, creditorCode, docNo, dateFrom/dateTo, accountNo, project, department, location, and limit.");
        foreach (var type in new[] { "read-purchase-invoice-lines", "read-cash-purchase-lines", "read-goods-received-note-lines", "read-purchase-order-lines", "read-purchase-return-lines" })
        {
            Add(rows, "Purchase", type, "view", "supported", "Read line/detail rows for one purchase document family. Returns document header keys plus raw TelroNex detail columns.");
        }
        foreach (var type in new[] { "purchase-orders", "goods-received-notes", "purchase-invoices", "purchase-returns", "cash-purchases" })
        {
            Add(rows, "Purchase", "list-" + type, "view", "supported", "List purchase document.");
        }
        // For example, "goods-received-note" expands into get-, validate-, create-, cancel-,
        // void-, delete- and update-goods-received-note. Five stems times seven gives 35 rows.
        foreach (var type in new[] { "purchase-order", "goods-received-note", "purchase-invoice", "purchase-return", "cash-purchase" })
        {
            Add(rows, "Purchase", "get-" + type, "view", "supported", "Get purchase document detail.");
            Add(rows, "Purchase", "validate-" + type, "view", "supported", "Validate purchase document without saving.");
            Add(rows, "Purchase", "create-" + type, "create", "supported", "Create purchase document.");
            Add(rows, "Purchase", "cancel-" + type, "cancel", "supported", "Cancel purchase document when TelroNex allows it.");
            Add(rows, "Purchase", "void-" + type, "void", "supported", "Void/cancel purchase document through TelroNex CancelDocument; response includes operationUsed.");
            Add(rows, "Purchase", "delete-" + type, "delete", "supported", "Delete request safely maps to TelroNex cancellation/void behavior when TelroNex allows it.");
            Add(rows, "Purchase", "update-" + type, "edit", "supported", "Header/contact edit is supported through TelroNex Edit + Save. Line/detail edit remains guarded until document detail safety is proven.");
        }
        // The purchase transfers also use the "Linked Documents" module, so linked rows appear
        // both after the sales block and after the purchase block.
        Add(rows, "Linked Documents", "transfer-purchase-order-to-goods-received-note", "create", "supported", "Transfer purchase order to goods received note through TelroNex transfer logic.");
        Add(rows, "Linked Documents", "transfer-purchase-order-to-purchase-invoice", "create", "supported", "Transfer purchase order directly to purchase invoice through TelroNex transfer logic where the account book allows it.");
        Add(rows, "Linked Documents", "transfer-goods-received-note-to-purchase-invoice", "create", "supported", "Transfer goods received note to purchase invoice through TelroNex transfer logic.");
        Add(rows, "Linked Documents", "transfer-purchase-invoice-to-purchase-return", "create", "supported", "Transfer purchase invoice to purchase return through TelroNex transfer logic.");
    }

    /// <summary>
    /// Builds AR, AP and contra rows. Unlike sales and purchase, void and delete for AR and AP
    /// documents are "guarded". Deposits get only get, validate and create rows, written out by
    /// hand outside the per-document loops.
    /// </summary>
    private static void AddArap(List<object> rows)
    {
        // The outstanding-document readers are described as returning the docKey used for
        // allocation. Callers use them before building payments that knock off invoices.
        Add(rows, "AR", "read-ar-outstanding-documents", "view", "supported", "List outstanding AR invoice documents with docKey for allocation.");
        Add(rows, "AP", "read-ap-outstanding-documents", "view", "supported", "List outstanding AP invoice documents with docKey for allocation.");
        Add(rows, "AR", "read-ar-detail-lines", "view", "supported", "Read AR detail/account lines across invoices, payments, refunds, credit notes, and debit notes. Supports debtorCode, accountNo, docNo, dateFrom/dateTo, project, department, and limit.");
        Add(rows, "AP", "read-ap-detail-lines", "view", "supported", "Read AP detail/account lines across invoices, payments, refunds, credit notes, and debit notes. Supports creditorCode, accountNo, docNo, dateFrom/dateTo, project, department, and limit.");
        foreach (var type in new[] { "read-ar-invoice-lines", "read-ar-payment-lines", "read-ar-credit-note-lines", "read-ar-debit-note-lines", "read-ar-refund-lines" })
        {
            Add(rows, "AR", type, "view", "supported", "Read line/detail rows for one AR document family, including account/project/tax/payment columns where TelroNex stores them.");
        }
        foreach (var type in new[] { "read-ap-invoice-lines", "read-ap-payment-lines", "read-ap-credit-note-lines", "read-ap-debit-note-lines", "read-ap-refund-lines" })
        {
            Add(rows, "AP", type, "view", "supported", "Read line/detail rows for one AP document family, including account/project/tax/payment columns where TelroNex stores them.");
        }
        foreach (var type in new[] { "ar-payments", "ar-deposits", "ar-invoices", "ar-refunds", "ar-credit-notes", "ar-debit-notes" })
        {
            Add(rows, "AR", "list-" + type, "view", "supported", "List AR documents.");
        }
        foreach (var type in new[] { "ap-payments", "ap-deposits", "ap-invoices", "ap-refunds", "ap-credit-notes", "ap-debit-notes" })
        {
            Add(rows, "AP", "list-" + type, "view", "supported", "List AP documents.");
        }
        // The contra list command is emitted here among the list rows, while the other contra
        // commands come at the end of this method. Contra rows are therefore not contiguous in the
        // output.
        Add(rows, "AR/AP Contra", "list-arap-contras", "view", "supported", "List AR/AP contra documents.");
        // Deposits sit outside the loop below because they have no update, void or delete commands
        // in the catalog.
        Add(rows, "AR", "get-ar-deposit", "view", "supported", "Get AR deposit detail where available.");
        Add(rows, "AR", "validate-ar-deposit", "view", "supported", "Validate AR deposit without saving.");
        Add(rows, "AR", "create-ar-deposit", "create", "supported", "Create AR deposit through TelroNex SDK with payment detail and GL transaction.");
        Add(rows, "AP", "get-ap-deposit", "view", "supported", "Get AP deposit detail where available.");
        Add(rows, "AP", "validate-ap-deposit", "view", "supported", "Validate AP deposit without saving.");
        Add(rows, "AP", "create-ap-deposit", "create", "supported", "Create AP deposit through TelroNex SDK with payment detail and GL transaction.");
        // Each AR stem yields five rows. For example, "ar-refund" gives get-, create-, update-,
        // void- and delete-ar-refund, with the last two "guarded". Unlike sales, no validate-
        // command is generated for these families.
        foreach (var type in new[] { "ar-payment", "ar-invoice", "ar-refund", "ar-credit-note", "ar-debit-note" })
        {
            Add(rows, "AR", "get-" + type, "view", "supported", "Get AR document detail where available.");
            Add(rows, "AR", "create-" + type, "create", "supported", "Create AR document.");
            Add(rows, "AR", "update-" + type, "edit", "supported", "Header/simple edit is supported through TelroNex SDK load/save. Line/detail and knock-off reallocation edits remain guarded until proven.");
            Add(rows, "AR", "void-" + type, "void", "guarded", "Void is blocked until module-specific TelroNex SDK void/cancel safety is proven.");
            Add(rows, "AR", "delete-" + type, "delete", "guarded", "Direct AR delete is guarded; use reversal, cancellation, or replacement workflows until module-specific delete safety is proven.");
        }
        // The AP loop is a copy of the AR loop with AP names. Status changes have to be made in
        // both.
        foreach (var type in new[] { "ap-payment", "ap-invoice", "ap-refund", "ap-credit-note", "ap-debit-note" })
        {
            Add(rows, "AP", "get-" + type, "view", "supported", "Get AP document detail where available.");
            Add(rows, "AP", "create-" + type, "create", "supported", "Create AP document.");
            Add(rows, "AP", "update-" + type, "edit", "supported", "Header/simple edit is supported through TelroNex SDK load/save. Line/detail and knock-off reallocation edits remain guarded until proven.");
            Add(rows, "AP", "void-" + type, "void", "guarded", "Void is blocked until module-specific TelroNex SDK void/cancel safety is proven.");
            Add(rows, "AP", "delete-" + type, "delete", "guarded", "Direct AP delete is guarded; use reversal, cancellation, or replacement workflows until module-specific delete safety is proven.");
        }
        Add(rows, "AR/AP Contra", "get-arap-contra", "view", "supported", "Get AR/AP contra document detail where available.");
        // Validation is tagged with the operation "create" and the status "guarded", although the
        // summary says plain validation works. The guard covers only positive invoice knock-off
        // allocation.
        Add(rows, "AR/AP Contra", "validate-arap-contra", "create", "guarded", "Plain validation is supported; positive invoice knock-off allocation returns a clear guard until proven.");
        Add(rows, "AR/AP Contra", "create-arap-contra", "create", "guarded", "Plain creation is supported; positive invoice knock-off allocation returns a clear guard until proven.");
        // Update is "supported" even though validate and create are "guarded", because it is
        // limited to header and simple fields.
        Add(rows, "AR/AP Contra", "update-arap-contra", "edit", "supported", "Header/simple edit is supported through TelroNex SDK load/save. Line/detail and knock-off reallocation edits remain guarded until proven.");
        Add(rows, "AR/AP Contra", "void-arap-contra", "void", "guarded", "Void is blocked until the module-specific TelroNex SDK void/cancel safety is proven.");
        Add(rows, "AR/AP Contra", "delete-arap-contra", "delete", "guarded", "Direct AR/AP contra delete is guarded; use reversal, cancellation, or replacement workflows until module-specific delete safety is proven.");
    }

    /// <summary>
    /// Builds stock rows in the following order: setup tables (group, type, brand, category),
    /// detail-line readers, document list commands, five commands per stock document, then the
    /// item-package and item-bom master/detail rows.
    /// </summary>
    private static void AddStock(List<object> rows)
    {
        // The summary says these setup records are needed before item master migration, so they
        // are listed ahead of the stock documents.
        foreach (var type in new[] { "list-stock-item-groups", "list-stock-item-types", "list-stock-item-brands", "list-stock-item-categories" })
        {
            Add(rows, "Stock", type, "view", "supported", "List stock maintenance setup records needed before item master migration.");
        }
        foreach (var type in new[] { "get-stock-item-group", "get-stock-item-type", "get-stock-item-brand", "get-stock-item-category" })
        {
            Add(rows, "Stock", type, "view", "supported", "Get one stock maintenance setup record.");
        }
        foreach (var type in new[] { "create-stock-item-group", "create-stock-item-type", "create-stock-item-brand", "create-stock-item-category" })
        {
            Add(rows, "Stock", type, "create", "supported", "Create stock maintenance setup record through TelroNex SDK.");
        }
        foreach (var type in new[] { "update-stock-item-group", "update-stock-item-type", "update-stock-item-brand", "update-stock-item-category" })
        {
            Add(rows, "Stock", type, "edit", "supported", "Update stock maintenance setup record through TelroNex SDK.");
        }
        Add(rows, "Stock", "read-stock-detail-lines", "view", "supported", "Read stock transaction detail lines across stock adjustment, receive, issue, transfer, UOM conversion, take, write-off, and update-cost documents. Supports document, itemCode, docNo, dateFrom/dateTo, project, department, location, and limit.");
        foreach (var type in new[] { "read-stock-adjustment-lines", "read-stock-receive-lines", "read-stock-issue-lines", "read-stock-transfer-lines", "read-stock-uom-conversion-lines", "read-stock-take-lines", "read-stock-write-off-lines", "read-stock-update-cost-lines" })
        {
            Add(rows, "Stock", type, "view", "supported", "Read line/detail rows for one stock document family. Returns document header keys plus raw TelroNex detail columns.");
        }
        // The list array has 11 plural stems, three more than the detail-line readers above.
        // Assembly, assembly-order and disassembly have no per-family line reader.
        foreach (var type in new[] { "stock-adjustments", "stock-receives", "stock-issues", "stock-transfers", "stock-uom-conversions", "stock-takes", "stock-write-offs", "stock-update-costs", "stock-assemblies", "stock-assembly-orders", "stock-disassemblies" })
        {
            Add(rows, "Stock", "list-" + type, "view", "supported", "List stock documents.");
        }
        // Each of the 11 stems yields five rows (get, create, update, void, delete), all
        // "supported". That gives 55 rows. No validate- or cancel- command is generated for stock
        // documents.
        foreach (var type in new[] { "stock-adjustment", "stock-receive", "stock-issue", "stock-transfer", "stock-uom-conversion", "stock-take", "stock-write-off", "stock-update-cost", "stock-assembly", "stock-assembly-order", "stock-disassembly" })
        {
            Add(rows, "Stock", "get-" + type, "view", "supported", "Get stock document detail where available.");
            Add(rows, "Stock", "create-" + type, "create", "supported", "Create stock document. Supports old single-line payloads and multi-line lines/items arrays.");
            // The update summary names four detail modes: update, append, delete and replace. It
            // lists them alongside the SDK detail methods they correspond to. This is the one
            // document update in the catalog whose summary covers line edits as well as headers.
            Add(rows, "Stock", "update-" + type, "edit", "supported", "Edit stock document header fields and detail lines through TelroNex SDK EditDetail/AddDetail/DeleteDetail/ClearDetails + Save. Use detailMode update, append, delete, or replace.");
            Add(rows, "Stock", "void-" + type, "void", "supported", "Void/cancel stock document through TelroNex SDK CancelDocument.");
            // Delete is "supported" for stock documents, but the summary warns that stock
            // transactions affect costing and audit history.
            Add(rows, "Stock", "delete-" + type, "delete", "supported", "Delete stock document through TelroNex SDK Delete. Use carefully because stock transactions affect costing and audit history.");
        }
        // The two stems share one loop, but the list name and the update status branch on the
        // stem. Void and delete are "guarded" for both.
        foreach (var type in new[] { "item-package", "item-bom" })
        {
            // The list name is chosen by comparison, not built from the stem. "item-package" gives
            // "list-item-packages", and "item-bom" gives "list-bom-items", not "list-item-boms".
            Add(rows, "Stock", type == "item-package" ? "list-item-packages" : "list-bom-items", "view", "supported", "List stock master/detail records.");
            Add(rows, "Stock", "get-" + type, "view", "supported", "Get stock master/detail record where available.");
            Add(rows, "Stock", "create-" + type, "create", "supported", "Create stock master/detail record.");
            // Trace: for "item-bom" the status is "supported" with the summary "Update item BOM.";
            // for "item-package" it is "guarded" with the package summary. Both ternaries test the
            // same condition and must change together.
            Add(rows, "Stock", "update-" + type, "edit", type == "item-bom" ? "supported" : "guarded", type == "item-bom" ? "Update item BOM." : "Item package update is guarded until proven.");
            Add(rows, "Stock", "void-" + type, "void", "guarded", "Master-data void remains guarded.");
            Add(rows, "Stock", "delete-" + type, "delete", "guarded", "Master-data deletion remains guarded.");
        }
    }

    /// <summary>
    /// Emits GL, cash-book and bank-reconciliation rows inline, with no loops. Three module names
    /// are mixed in one method, so the module string on each row, not its position, decides its
    /// group.
    /// </summary>
    private static void AddGl(List<object> rows)
    {
        Add(rows, "GL", "read-chart-accounts", "view", "supported", "List GL chart of accounts.");
        Add(rows, "GL", "get-gl-account", "view", "supported", "Get one GL account from Account Maintenance/chart data.");
        Add(rows, "GL", "read-gl-account-balance", "view", "supported", "Read one GL account balance.");
        // Payment methods are filed under the cash-book module, although the summary ties them to
        // AR/AP documents as well.
        Add(rows, "GL Cash Book", "read-payment-methods", "view", "supported", "List payment methods used by AR/AP cashbook-style documents.");
        Add(rows, "GL Cash Book", "list-gl-bank-cash-accounts", "view", "supported", "List bank/cash accounts.");
        Add(rows, "GL Cash Book", "read-gl-cash-flow-accounts", "view", "supported", "Read cash-flow account metadata.");
        Add(rows, "GL Cash Book", "list-gl-cheques", "view", "supported", "List cheque entries.");
        Add(rows, "GL Cash Book", "list-gl-cash-book-documents", "view", "supported", "List G/L > Cash Book Entry document grid.");
        Add(rows, "GL Cash Book", "get-gl-cash-book-entry", "view", "supported", "Get one G/L Cash Book entry with detail and payment rows.");
        Add(rows, "GL Cash Book", "list-gl-cash-book-entries", "view", "supported", "List cash book report/inquiry rows by bank/cash account.");
        Add(rows, "GL Cash Book", "validate-gl-cash-book-payment", "view", "supported", "Validate a G/L cash book payment voucher without saving.");
        Add(rows, "GL Cash Book", "validate-gl-cash-book-receipt", "view", "supported", "Validate a G/L cash book official receipt without saving.");
        Add(rows, "GL Cash Book", "create-gl-cash-book-payment", "create", "supported", "Create G/L cash book payment voucher with one or many account lines and payment rows.");
        Add(rows, "GL Cash Book", "create-gl-cash-book-receipt", "create", "supported", "Create G/L cash book official receipt with one or many account lines and payment rows.");
        // Cash-book update is limited to header fields. Detail and payment line edits are
        // described as still guarded, though the row status is "supported".
        Add(rows, "GL Cash Book", "update-gl-cash-book-entry", "edit", "supported", "Header/simple edit is supported through TelroNex CashBook edit/save. Detail/payment line edits remain guarded until proven.");
        Add(rows, "GL Cash Book", "void-gl-cash-book-entry", "void", "supported", "Cancel/void a G/L cash book entry through TelroNex CashBookCommand.CancelDocument.");
        // Both void and delete are "supported" for cash-book entries. The summary steers callers
        // toward void when cancellation must be kept for audit.
        Add(rows, "GL Cash Book", "delete-gl-cash-book-entry", "delete", "supported", "Hard delete a G/L cash book entry through TelroNex CashBookCommand.Delete. Use void-gl-cash-book-entry when audit-trail cancellation is required.");
        Add(rows, "Bank Reconciliation", "list-gl-bank-reconciliations", "view", "supported", "List bank reconciliation master records through TelroNex BankReconCommand.InquireAllMaster.");
        Add(rows, "Bank Reconciliation", "get-gl-bank-reconciliation", "view", "supported", "Get one bank reconciliation with master, detail, sub-detail, and reconciliation rows.");
        Add(rows, "Bank Reconciliation", "list-gl-bank-reconciliation-uncleared", "view", "supported", "List uncleared bank/cash transactions for an account from TelroNex BankReconCommand.InquireUnclearedData.");
        Add(rows, "Bank Reconciliation", "validate-gl-bank-reconciliation", "view", "supported", "Create a BankReconCommand.AddNew draft without saving, returning the detail rows TelroNex would use.");
        // Create and update both require actualBalance plus either selectedBankTransKeys or
        // clearedRows. That requirement is stated only in these summaries.
        Add(rows, "Bank Reconciliation", "create-gl-bank-reconciliation", "create", "supported", "Create and save a bank reconciliation through TelroNex BankReconCommand.AddNew + BankRecon.Save. Requires actualBalance plus selectedBankTransKeys or clearedRows.");
        Add(rows, "Bank Reconciliation", "update-gl-bank-reconciliation", "edit", "supported", "Edit and re-save a bank reconciliation through TelroNex BankReconCommand.Edit + BankRecon.Save. Requires actualBalance plus selectedBankTransKeys or clearedRows.");
        Add(rows, "Bank Reconciliation", "void-gl-bank-reconciliation", "void", "guarded", "Bank reconciliation has no proven safe void path yet; use TelroNex manually until proven.");
        // Delete is "supported" and requires confirmDelete=true, while void is "guarded" just
        // above.
        Add(rows, "Bank Reconciliation", "delete-gl-bank-reconciliation", "delete", "supported", "Delete a bank reconciliation through TelroNex BankReconCommand.Delete. Requires confirmDelete=true.");
        Add(rows, "GL", "create-gl-account", "create", "supported", "Create GL Account Maintenance account through TelroNex AccountCommand.");
        // One command creates two GL accounts together: the fixed asset account and its
        // accumulated depreciation account.
        Add(rows, "GL", "create-fixed-asset-gl-accounts", "create", "supported", "Create the fixed asset GL account and accumulated depreciation GL account together through TelroNex AccountCommand.");
        // Creating GL accounts is "supported", but edit, void and delete are all "guarded". The
        // delete summary gives the reason: links to posted transactions.
        Add(rows, "GL", "update-gl-account", "edit", "guarded", "GL account edit is guarded until AccountCommand edit/save safety is proven.");
        Add(rows, "GL", "void-gl-account", "void", "guarded", "GL account void is guarded; use inactive/manual maintenance where TelroNex supports it.");
        Add(rows, "GL", "delete-gl-account", "delete", "guarded", "GL account delete is guarded; chart of accounts entries can be linked to posted transactions.");
        Add(rows, "GL", "list-journal-entries", "view", "supported", "List journal entries through TelroNex JournalEntryCommand.InquireAllMaster.");
        Add(rows, "GL", "get-journal-entry", "view", "supported", "Get one journal entry with detail rows through TelroNex JournalEntryCommand.View.");
        Add(rows, "GL", "create-journal-entry", "create", "supported", "Create journal entry.");
        Add(rows, "GL", "update-journal-entry", "edit", "supported", "Header/simple edit is supported through TelroNex JournalEntry edit/save. Journal line edits remain guarded until proven.");
        Add(rows, "GL", "void-journal-entry", "void", "supported", "Cancel/void a journal entry through TelroNex JournalEntryCommand.CancelDocument.");
        // The journal entry pair mirrors the cash-book pair: void cancels the entry, while delete
        // removes it.
        Add(rows, "GL", "delete-journal-entry", "delete", "supported", "Hard delete a journal entry through TelroNex JournalEntryCommand.Delete. Use void-journal-entry when audit-trail cancellation is required.");
    }

    /// <summary>
    /// E-invoice rows use dotted command names instead of the hyphenated style used elsewhere. Five
    /// read rows are "supported"; every action row is blocked.
    /// </summary>
    private static void AddEInvoice(List<object> rows)
    {
        Add(rows, "e-Invoice", "einvoice.setting.get", "view", "supported", "Read local TelroNex e-Invoice settings summary.");
        Add(rows, "e-Invoice", "einvoice.status.list", "view", "supported", "List local e-Invoice submission status using TelroNex e-Invoice status inquiry.");
        Add(rows, "e-Invoice", "einvoice.consolidated.list", "view", "supported", "List consolidated e-Invoice inquiry rows from TelroNex handlers.");
        Add(rows, "e-Invoice", "einvoice.self-billed.list", "view", "supported", "List local self-billed e-Invoice records where the account book has the table.");
        Add(rows, "e-Invoice", "einvoice.supplier-item-mapping.list", "view", "supported", "List local supplier item mapping records where the account book has the table.");
        // All ten action commands share one summary. Each gets "guarded" in both the operation and
        // the status column.
        foreach (var type in new[] { "einvoice.status.refresh", "einvoice.submit", "einvoice.cancel", "einvoice.reject-request.sync", "einvoice.supplier-import.preview", "einvoice.supplier-import.apply", "einvoice.self-billed.create-draft", "einvoice.consolidated.create-draft", "einvoice.supplier-item-mapping.create", "einvoice.supplier-item-mapping.update" })
        {
            // This is the only place where the operation column holds "guarded" instead of a verb,
            // so filters keyed on verbs such as "create" will not match these rows.
            Add(rows, "e-Invoice", type, "guarded", "guarded", "Tax/compliance action is blocked until exact TelroNex/MyInvois workflow, approval, idempotency, audit, and account-book proof are completed.");
        }
    }

    /// <summary>
    /// Builds tax rows. Reads are supported. Type, entity, tariff and withholding maintenance saves
    /// are supported, and tax-code commands are catalogued as aliases. GST/SST settings, processors
    /// and payments are exposed but "guarded".
    /// </summary>
    private static void AddTax(List<object> rows)
    {
        foreach (var type in new[] { "list-tax-types", "get-tax-type", "list-tax-entities", "get-tax-entity", "list-tariff-codes", "get-tariff-code", "list-withholding-tax-codes", "get-withholding-tax-code", "read-gst-settings", "read-sst-settings", "list-gst-processors", "get-gst-processor", "list-sst-processors", "get-sst-processor" })
        {
            Add(rows, "Tax", type, "view", "supported", "Read TelroNex tax module setup or processor data.");
        }
        foreach (var type in new[] { "list-tax-codes", "get-tax-code" })
        {
            // Both alias rows share one summary that describes both commands, so each row's text
            // also mentions the other command.
            Add(rows, "Tax", type, "view", "supported", "Alias for Tax Code Maintenance; list-tax-codes returns all TelroNex tax codes and get-tax-code reads one code.");
        }
        foreach (var type in new[] { "create-tax-type", "update-tax-type", "create-tax-entity", "update-tax-entity", "create-tariff-code", "update-tariff-code", "create-withholding-tax-code", "update-withholding-tax-code" })
        {
            // The operation is derived from the prefix, case-insensitively. "create-tariff-code"
            // starts with "create-" and becomes "create"; "update-tariff-code" does not, so it
            // becomes "edit". Any name without that prefix falls to "edit".
            Add(rows, "Tax", type, type.StartsWith("create-", StringComparison.OrdinalIgnoreCase) ? "create" : "edit", "supported", "Save TelroNex tax maintenance data through a proven SDK command path.");
        }
        foreach (var type in new[] { "create-tax-code", "update-tax-code" })
        {
            Add(rows, "Tax", type, type.StartsWith("create-", StringComparison.OrdinalIgnoreCase) ? "create" : "edit", "supported", "Alias for Tax Code Maintenance save commands.");
        }
        foreach (var type in new[] { "update-gst-settings", "update-sst-settings", "create-gst-processor", "update-gst-processor", "create-sst-processor", "update-sst-processor", "create-gst-payment", "create-sst-payment" })
        {
            // The same prefix test gives "create" for the processor and payment creates and "edit"
            // for the settings and processor updates, while every row stays "guarded".
            Add(rows, "Tax", type, type.StartsWith("create-", StringComparison.OrdinalIgnoreCase) ? "create" : "edit", "guarded", "Tax/compliance write command is exposed but blocked until the exact TelroNex SDK save workflow is proven on a fresh account book.");
        }
    }

    /// <summary>
    /// Emits one generic bulk row and then one bulk row per listed module. All are "create" and
    /// "supported", and all use the "Bulk" module, which has no Coverage row.
    /// </summary>
    private static void AddBulkCreate(List<object> rows)
    {
        // The generic wrapper takes an operation name and a records array. Per the summary, each
        // record gets its own idempotency and audit result, so a batch can succeed for some rows
        // and fail for others.
        Add(rows, "Bulk", "bulk-create", "create", "supported", "Generic full-write bulk wrapper. Payload uses operation plus records array; each row gets its own idempotency/audit result.");
        // The bulk names are written out by hand, not derived from the single create commands.
        // Adding a new create command does not add a bulk twin, and this list leaves out some
        // supported creates, such as create-general-credit-term.
        foreach (var type in new[] { "bulk-create-debtors", "bulk-create-creditors", "bulk-create-items", "bulk-create-general-addresses", "bulk-create-general-areas", "bulk-create-general-cn-types", "bulk-create-general-creditor-types", "bulk-create-general-currencies", "bulk-create-general-dn-types", "bulk-create-general-debtor-types", "bulk-create-general-payment-methods", "bulk-create-general-price-categories", "bulk-create-general-projects", "bulk-create-general-purchase-agents", "bulk-create-general-sales-agents", "bulk-create-general-shipping-methods", "bulk-create-sales-invoices", "bulk-create-sales-orders", "bulk-create-delivery-orders", "bulk-create-cash-sales", "bulk-create-quotations", "bulk-create-advanced-quotations", "bulk-create-sales-credit-notes", "bulk-create-sales-debit-notes", "bulk-create-purchase-orders", "bulk-create-goods-received-notes", "bulk-create-purchase-invoices", "bulk-create-purchase-returns", "bulk-create-cash-purchases", "bulk-create-ar-invoices", "bulk-create-ap-invoices", "bulk-create-ar-credit-notes", "bulk-create-ar-debit-notes", "bulk-create-ap-credit-notes", "bulk-create-ap-debit-notes", "bulk-create-ar-refunds", "bulk-create-ap-refunds", "bulk-create-arap-contras", "bulk-create-ar-payments", "bulk-create-ap-payments", "bulk-create-gl-accounts", "bulk-create-journal-entries", "bulk-create-gl-cash-book-payments", "bulk-create-gl-cash-book-receipts", "bulk-create-stock-adjustments", "bulk-create-stock-receives", "bulk-create-stock-issues", "bulk-create-stock-transfers", "bulk-create-stock-uom-conversions", "bulk-create-stock-takes", "bulk-create-stock-write-offs", "bulk-create-stock-update-costs", "bulk-create-item-packages", "bulk-create-item-boms", "bulk-create-stock-assemblies", "bulk-create-stock-assembly-orders", "bulk-create-stock-disassemblies" })
        {
            // Per the summary, each record is executed by the matching single create command. The
            // bulk name must therefore correspond to a create command catalogued above for that
            // description to hold.
            Add(rows, "Bulk", type, "create", "supported", "Bulk create wrapper for this module. Send records array; each record is executed by the matching single create command.");
        }
    }
}
