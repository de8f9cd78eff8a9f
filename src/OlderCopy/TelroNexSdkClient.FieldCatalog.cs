/*
 * Builds, on demand, a description of the business documents the client can read and write. It
 * lists which modules exist, which commands each document answers to, and which fields each
 * document exposes, with their section, access mode and source. BuildFieldCatalog assembles the
 * top-level dictionary and hands each document either to a family builder (sales, purchase, AR/AP
 * payment, stock, cash book) or straight to Document. Every builder ends in the same three
 * helpers, Module, Document and Field, so the whole result is nested dictionaries and arrays
 * around scalar values. Nothing is cached or shared between calls; each call allocates a fresh
 * graph.
 */
using System.Collections.Generic;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Returns one root dictionary with seven keys: ok, catalogVersion, cache, modes, sources,
    /// limits and modules. Dictionary.Add throws ArgumentException on a repeated key. Adding a new
    /// top-level entry under one of these names therefore fails on every call instead of
    /// overwriting.
    /// </summary>
    private static IDictionary<string, object> BuildFieldCatalog()
    {
        var result = new Dictionary<string, object>();
        // ok is the literal true. The method has no path that returns a catalog with ok set to
        // false; an exception from Add or a builder propagates to the caller instead.
        result.Add("ok", true);
        result.Add("catalogVersion", "v1");
        // used is the literal false, and the method reads no cache and builds the graph anew each
        // time. ttlSeconds only echoes a class constant.
        result.Add("cache", new Dictionary<string, object> { { "used", false }, { "ttlSeconds", IntelligenceCacheTtlSeconds } });
        // These three strings are the only values passed as the mode argument of Field in this
        // file. guarded appears only on the two tax-entity fields. read appears only on
        // purchaseAccount, defaultSalesUom, Detail_Project and Detail_AccNo.
        result.Add("modes", new object[] { "read", "read-write", "guarded" });
        // Field takes its source as a free string, and nothing here checks it against this list.
        // Keeping the Field calls and this list in step is left to whoever edits them.
        result.Add("sources", new object[] { "connector-known", "telronex-native", "sdk-reflection-planned" });
        // This mixes values from class constants with two literals, 100 and 8. The inner modes key
        // (fast, safe, strict) is a separate vocabulary from the top-level field access modes.
        // Both can use the key name modes because they sit in different dictionaries.
        result.Add("limits", new Dictionary<string, object> { { "masterSampleLimit", IntelligenceMasterSampleLimit }, { "suggestionLimit", IntelligenceSuggestionLimit }, { "transactionLookbackLimit", 100 }, { "probeTimeoutSeconds", 8 }, { "modes", new object[] { "fast", "safe", "strict" } } });
        // Eight modules in the order Master Data, Tax, Sales, Purchase, AR, AP, Stock, GL, held in
        // arrays, so the order written here is the order consumers see. Transactional documents
        // follow a list/get/validate/create/update/read-lines command pattern. Master data instead
        // uses read/get-detail/create/update, and journal-entry has no update. The two cash book
        // documents share their list, get and update command names and differ only in validate,
        // create and party field.
        result.Add("modules", new object[]
        {
            Module("Master Data", new IDictionary<string, object>[] {
                Document("debtor", new[] { "read-debtors", "get-debtor-detail", "create-debtor", "update-debtor" }, Field("accNo", "Master", "read-write", "connector-known"), Field("companyName", "Master", "read-write", "connector-known"), Field("currencyCode", "Master", "read-write", "connector-known"), Field("creditTerm", "Master", "read-write", "connector-known")),
                Document("creditor", new[] { "read-creditors", "get-creditor-detail", "create-creditor", "update-creditor" }, Field("accNo", "Master", "read-write", "connector-known"), Field("companyName", "Master", "read-write", "connector-known"), Field("currencyCode", "Master", "read-write", "connector-known"), Field("purchaseAccount", "Master", "read", "telronex-native")),
                Document("item", new[] { "read-items", "get-stock-item-detail", "create-item", "update-item" }, Field("itemCode", "Master", "read-write", "connector-known"), Field("description", "Master", "read-write", "connector-known"), Field("uom", "Master", "read-write", "connector-known"), Field("defaultSalesUom", "Master", "read", "telronex-native"))
            }),
            Module("Tax", new IDictionary<string, object>[] {
                Document("tax-type", new[] { "list-tax-types", "get-tax-type", "create-tax-type", "update-tax-type" }, Field("taxType", "Master", "read-write", "connector-known"), Field("description", "Master", "read-write", "connector-known"), Field("rate", "Master", "read-write", "connector-known")),
                Document("tax-entity", new[] { "list-tax-entities", "get-tax-entity", "create-tax-entity", "update-tax-entity" }, Field("taxEntity", "Master", "guarded", "connector-known"), Field("description", "Master", "guarded", "connector-known"))
            }),
            Module("Sales", new IDictionary<string, object>[] {
                SalesDocumentCatalog("sales-invoice", new[] { "list-sales-invoices", "get-sales-invoice", "validate-sales-invoice", "create-sales-invoice", "update-sales-invoice", "read-sales-invoice-lines" }, false),
                SalesDocumentCatalog("sales-order", new[] { "list-sales-orders", "get-sales-order", "validate-sales-order", "create-sales-order", "update-sales-order", "read-sales-order-lines" }, false),
                SalesDocumentCatalog("delivery-order", new[] { "list-delivery-orders", "get-delivery-order", "validate-delivery-order", "create-delivery-order", "update-delivery-order", "read-delivery-order-lines" }, false),
                SalesDocumentCatalog("cash-sale", new[] { "list-cash-sales", "get-cash-sale", "validate-cash-sale", "create-cash-sale", "update-cash-sale", "read-cash-sale-lines" }, true),
                SalesDocumentCatalog("quotation", new[] { "list-quotations", "get-quotation", "validate-quotation", "create-quotation", "update-quotation", "read-quotation-lines" }, false),
                SalesDocumentCatalog("advanced-quotation", new[] { "list-advanced-quotations", "get-advanced-quotation", "validate-advanced-quotation", "create-advanced-quotation", "update-advanced-quotation", "read-advanced-quotation-lines" }, false),
                SalesDocumentCatalog("sales-credit-note", new[] { "list-sales-credit-notes", "get-sales-credit-note", "validate-sales-credit-note", "create-sales-credit-note", "update-sales-credit-note", "read-sales-credit-note-lines" }, false),
                SalesDocumentCatalog("sales-debit-note", new[] { "list-sales-debit-notes", "get-sales-debit-note", "validate-sales-debit-note", "create-sales-debit-note", "update-sales-debit-note", "read-sales-debit-note-lines" }, false)
            }),
            Module("Purchase", new IDictionary<string, object>[] {
                PurchaseDocumentCatalog("purchase-order", new[] { "list-purchase-orders", "get-purchase-order", "validate-purchase-order", "create-purchase-order", "update-purchase-order", "read-purchase-order-lines" }, false),
                PurchaseDocumentCatalog("goods-received-note", new[] { "list-goods-received-notes", "get-goods-received-note", "validate-goods-received-note", "create-goods-received-note", "update-goods-received-note", "read-goods-received-note-lines" }, false),
                PurchaseDocumentCatalog("purchase-invoice", new[] { "list-purchase-invoices", "get-purchase-invoice", "validate-purchase-invoice", "create-purchase-invoice", "update-purchase-invoice", "read-purchase-invoice-lines" }, false),
                PurchaseDocumentCatalog("purchase-return", new[] { "list-purchase-returns", "get-purchase-return", "validate-purchase-return", "create-purchase-return", "update-purchase-return", "read-purchase-return-lines" }, false),
                PurchaseDocumentCatalog("cash-purchase", new[] { "list-cash-purchases", "get-cash-purchase", "validate-cash-purchase", "create-cash-purchase", "update-cash-purchase", "read-cash-purchase-lines" }, true)
            }),
            Module("AR", new IDictionary<string, object>[] {
                ArApPaymentDocumentCatalog("ar-payment", new[] { "list-ar-payments", "get-ar-payment", "validate-ar-payment", "create-ar-payment", "update-ar-payment", "read-ar-payment-lines" }, "debtorCode")
            }),
            Module("AP", new IDictionary<string, object>[] {
                ArApPaymentDocumentCatalog("ap-payment", new[] { "list-ap-payments", "get-ap-payment", "validate-ap-payment", "create-ap-payment", "update-ap-payment", "read-ap-payment-lines" }, "creditorCode")
            }),
            Module("Stock", new IDictionary<string, object>[] {
                StockDocumentCatalog("stock-adjustment", new[] { "list-stock-adjustments", "get-stock-adjustment", "validate-stock-adjustment", "create-stock-adjustment", "update-stock-adjustment", "read-stock-adjustment-lines" }),
                StockDocumentCatalog("stock-receive", new[] { "list-stock-receives", "get-stock-receive", "validate-stock-receive", "create-stock-receive", "update-stock-receive", "read-stock-receive-lines" }),
                StockDocumentCatalog("stock-issue", new[] { "list-stock-issues", "get-stock-issue", "validate-stock-issue", "create-stock-issue", "update-stock-issue", "read-stock-issue-lines" }),
                StockDocumentCatalog("stock-transfer", new[] { "list-stock-transfers", "get-stock-transfer", "validate-stock-transfer", "create-stock-transfer", "update-stock-transfer", "read-stock-transfer-lines" }),
                StockDocumentCatalog("stock-take", new[] { "list-stock-takes", "get-stock-take", "validate-stock-take", "create-stock-take", "update-stock-take", "read-stock-take-lines" }),
                StockDocumentCatalog("stock-write-off", new[] { "list-stock-write-offs", "get-stock-write-off", "validate-stock-write-off", "create-stock-write-off", "update-stock-write-off", "read-stock-write-off-lines" }),
                StockDocumentCatalog("stock-update-cost", new[] { "list-stock-update-costs", "get-stock-update-cost", "validate-stock-update-cost", "create-stock-update-cost", "update-stock-update-cost", "read-stock-update-cost-lines" })
            }),
            Module("GL", new IDictionary<string, object>[] {
                Document("journal-entry", new[] { "list-journal-entries", "get-journal-entry", "validate-journal-entry", "create-journal-entry" }, Field("docNo", "Master", "read-write", "telronex-native"), Field("docDate", "Master", "read-write", "connector-known"), Field("journalType", "Master", "read-write", "telronex-native"), Field("description", "Master", "read-write", "connector-known"), Field("accNo", "Details", "read-write", "connector-known"), Field("description", "Details", "read-write", "telronex-native"), Field("debit", "Details", "read-write", "connector-known"), Field("credit", "Details", "read-write", "connector-known"), Field("projNo", "Details", "read-write", "telronex-native"), Field("project", "Details", "read-write", "connector-known"), Field("deptNo", "Details", "read-write", "telronex-native"), Field("taxCode", "Details", "read-write", "telronex-native")),
                CashBookDocumentCatalog("gl-cash-book-payment", new[] { "list-gl-cash-book-documents", "get-gl-cash-book-entry", "validate-gl-cash-book-payment", "create-gl-cash-book-payment", "update-gl-cash-book-entry" }, "payTo"),
                CashBookDocumentCatalog("gl-cash-book-receipt", new[] { "list-gl-cash-book-documents", "get-gl-cash-book-entry", "validate-gl-cash-book-receipt", "create-gl-cash-book-receipt", "update-gl-cash-book-entry" }, "receiveFrom")
            })
        });
        // The returned graph is newly allocated on each call. A caller may modify it without
        // affecting what the next call returns.
        return result;
    }

    /// <summary>
    /// Builds one sales-family document from 45 base fields: 21 Master, 20 Details, 2
    /// TransferDetails and 2 Options. Detail_Project is listed last, after the Options pair.
    /// Sections are therefore not contiguous, and consumers must group by the section key rather
    /// than by position. description occurs twice, in Master and in Details, so a field is
    /// identified by name plus section, not by name alone.
    /// </summary>
    private static IDictionary<string, object> SalesDocumentCatalog(string name, string[] commands, bool includePaymentDetails)
    {
        // A List is used so the optional payment fields can be appended before it is turned into
        // the array that Document stores.
        var fields = new List<IDictionary<string, object>> {
            Field("docNo", "Master", "read-write", "telronex-native"), Field("debtorCode", "Master", "read-write", "connector-known"), Field("debtorName", "Master", "read-write", "telronex-native"),
            Field("docDate", "Master", "read-write", "connector-known"), Field("ref", "Master", "read-write", "connector-known"), Field("description", "Master", "read-write", "telronex-native"),
            Field("deliverAddress1", "Master", "read-write", "telronex-native"), Field("displayTerm", "Master", "read-write", "telronex-native"), Field("phone1", "Master", "read-write", "telronex-native"),
            Field("attention", "Master", "read-write", "telronex-native"), Field("branchCode", "Master", "read-write", "telronex-native"), Field("currencyCode", "Master", "read-write", "telronex-native"),
            Field("currencyRate", "Master", "read-write", "telronex-native"), Field("note", "Master", "read-write", "telronex-native"), Field("remark1", "Master", "read-write", "telronex-native"),
            Field("remark2", "Master", "read-write", "telronex-native"), Field("remark3", "Master", "read-write", "telronex-native"), Field("remark4", "Master", "read-write", "telronex-native"),
            Field("refDocNo", "Master", "read-write", "telronex-native"), Field("shipVia", "Master", "read-write", "telronex-native"), Field("shipInfo", "Master", "read-write", "telronex-native"),
            Field("dtlKey", "Details", "read-write", "telronex-native"), Field("accNo", "Details", "read-write", "telronex-native"), Field("itemCode", "Details", "read-write", "connector-known"),
            Field("qty", "Details", "read-write", "connector-known"), Field("uom", "Details", "read-write", "connector-known"), Field("location", "Details", "read-write", "telronex-native"),
            Field("description", "Details", "read-write", "telronex-native"), Field("desc2", "Details", "read-write", "telronex-native"), Field("furtherDescription", "Details", "read-write", "telronex-native"),
            Field("projNo", "Details", "read-write", "telronex-native"), Field("deptNo", "Details", "read-write", "telronex-native"), Field("unitPrice", "Details", "read-write", "connector-known"),
            Field("focQty", "Details", "read-write", "telronex-native"), Field("discount", "Details", "read-write", "telronex-native"), Field("taxCode", "Details", "read-write", "telronex-native"),
            Field("taxRate", "Details", "read-write", "telronex-native"), Field("taxAdjustment", "Details", "read-write", "telronex-native"), Field("deliveryDate", "Details", "read-write", "telronex-native"),
            Field("salesExemptionNo", "Details", "read-write", "telronex-native"), Field("docType", "TransferDetails", "read-write", "telronex-native"), Field("fromDocNo", "TransferDetails", "read-write", "telronex-native"),
            Field("saveAsDraft", "Options", "read-write", "telronex-native"), Field("docNoFormatName", "Options", "read-write", "telronex-native"), Field("Detail_Project", "Details", "read", "telronex-native")
        };
        // Only cash-sale passes true in this file. It has 47 fields ending with paymentMethod and
        // paymentAmount in PaymentDetails, and the other seven sales documents have 45. Unlike the
        // purchase builder, no paymentAccount is added.
        if (includePaymentDetails) { fields.Add(Field("paymentMethod", "PaymentDetails", "read-write", "connector-known")); fields.Add(Field("paymentAmount", "PaymentDetails", "read-write", "connector-known")); }
        // ToArray gives Document the same IDictionary<string, object>[] shape that the direct
        // params calls produce. Consumers therefore see one type for fields whichever builder made
        // the document.
        return Document(name, commands, fields.ToArray());
    }

    /// <summary>
    /// This list differs from the sales one in several ways. The party is creditorCode and the
    /// address is address1. Details carries both accNo (telronex-native) and accountNo
    /// (connector-known), and also amount, supplierDONo and supplierInvoiceNo.
    /// </summary>
    private static IDictionary<string, object> PurchaseDocumentCatalog(string name, string[] commands, bool includePaymentDetails)
    {
        // 51 base fields: 25 Master, 22 Details, 2 TransferDetails and 2 Options. supplierDONo and
        // supplierInvoiceNo are placed in the Master section, and Master also carries
        // purchaseAgent and purchaseLocation. docDate comes before the party field here, whereas
        // the sales list puts debtorCode first. salesExemptionNo is kept in Details as in the
        // sales list.
        var fields = new List<IDictionary<string, object>> {
            Field("docNo", "Master", "read-write", "telronex-native"), Field("docDate", "Master", "read-write", "connector-known"), Field("creditorCode", "Master", "read-write", "connector-known"),
            Field("creditorName", "Master", "read-write", "telronex-native"), Field("purchaseAgent", "Master", "read-write", "telronex-native"), Field("purchaseLocation", "Master", "read-write", "telronex-native"),
            Field("ref", "Master", "read-write", "connector-known"), Field("description", "Master", "read-write", "telronex-native"), Field("displayTerm", "Master", "read-write", "telronex-native"),
            Field("address1", "Master", "read-write", "telronex-native"), Field("phone1", "Master", "read-write", "telronex-native"), Field("attention", "Master", "read-write", "telronex-native"),
            Field("branchCode", "Master", "read-write", "telronex-native"), Field("currencyCode", "Master", "read-write", "telronex-native"), Field("currencyRate", "Master", "read-write", "telronex-native"),
            Field("note", "Master", "read-write", "telronex-native"), Field("remark1", "Master", "read-write", "telronex-native"), Field("remark2", "Master", "read-write", "telronex-native"),
            Field("remark3", "Master", "read-write", "telronex-native"), Field("remark4", "Master", "read-write", "telronex-native"), Field("refDocNo", "Master", "read-write", "telronex-native"),
            Field("shipVia", "Master", "read-write", "telronex-native"), Field("shipInfo", "Master", "read-write", "telronex-native"), Field("supplierDONo", "Master", "read-write", "connector-known"),
            Field("supplierInvoiceNo", "Master", "read-write", "connector-known"), Field("dtlKey", "Details", "read-write", "telronex-native"), Field("accNo", "Details", "read-write", "telronex-native"),
            Field("accountNo", "Details", "read-write", "connector-known"), Field("itemCode", "Details", "read-write", "connector-known"), Field("qty", "Details", "read-write", "connector-known"),
            Field("uom", "Details", "read-write", "connector-known"), Field("location", "Details", "read-write", "telronex-native"), Field("description", "Details", "read-write", "telronex-native"),
            Field("desc2", "Details", "read-write", "telronex-native"), Field("furtherDescription", "Details", "read-write", "telronex-native"), Field("projNo", "Details", "read-write", "telronex-native"),
            Field("deptNo", "Details", "read-write", "telronex-native"), Field("unitPrice", "Details", "read-write", "connector-known"), Field("amount", "Details", "read-write", "connector-known"),
            Field("focQty", "Details", "read-write", "telronex-native"), Field("discount", "Details", "read-write", "telronex-native"), Field("taxCode", "Details", "read-write", "telronex-native"),
            Field("taxRate", "Details", "read-write", "telronex-native"), Field("taxAdjustment", "Details", "read-write", "telronex-native"), Field("deliveryDate", "Details", "read-write", "telronex-native"),
            Field("salesExemptionNo", "Details", "read-write", "telronex-native"), Field("docType", "TransferDetails", "read-write", "telronex-native"), Field("fromDocNo", "TransferDetails", "read-write", "telronex-native"),
            Field("saveAsDraft", "Options", "read-write", "telronex-native"), Field("docNoFormatName", "Options", "read-write", "telronex-native"), Field("Detail_Project", "Details", "read", "telronex-native")
        };
        // Only cash-purchase passes true, giving 54 fields against 51 for the other four purchase
        // documents. paymentAccount sits between paymentMethod and paymentAmount.
        if (includePaymentDetails) { fields.Add(Field("paymentMethod", "PaymentDetails", "read-write", "connector-known")); fields.Add(Field("paymentAccount", "PaymentDetails", "read-write", "connector-known")); fields.Add(Field("paymentAmount", "PaymentDetails", "read-write", "connector-known")); }
        return Document(name, commands, fields.ToArray());
    }

    /// <summary>
    /// partyField is "debtorCode" for AR and "creditorCode" for AP, and it is marked
    /// connector-known. The cash book builder marks its party field telronex-native instead.
    /// Detail_AccNo is read-only.
    /// </summary>
    private static IDictionary<string, object> ArApPaymentDocumentCatalog(string name, string[] commands, string partyField)
    {
        // Eight fields in a fixed order. knockOffDocuments is the only field in the catalog whose
        // section is KnockOffDetails, and the payment pair is always present rather than behind a
        // flag. Fields are kept in an array, not a keyed map. Passing a partyField that matches
        // another entry, say "docNo", would therefore give two fields with the same name and
        // section.
        return Document(name, commands, new IDictionary<string, object>[] {
            Field("docNo", "Master", "read-write", "telronex-native"), Field("docDate", "Master", "read-write", "connector-known"), Field(partyField, "Master", "read-write", "connector-known"),
            Field("description", "Master", "read-write", "connector-known"), Field("paymentMethod", "PaymentDetails", "read-write", "connector-known"), Field("paymentAmount", "PaymentDetails", "read-write", "connector-known"),
            Field("knockOffDocuments", "KnockOffDetails", "read-write", "connector-known"), Field("Detail_AccNo", "Details", "read", "telronex-native")
        });
    }

    /// <summary>
    /// All seven stock documents get the same twelve fields, toLocation included, and no parameter
    /// varies them. Here location is connector-known, whereas the sales and purchase lists mark it
    /// telronex-native.
    /// </summary>
    private static IDictionary<string, object> StockDocumentCatalog(string name, string[] commands)
    {
        // Three fields are in Master and nine in Details. There are no TransferDetails, Options or
        // PaymentDetails entries, unlike the sales and purchase builders. Each call builds new
        // dictionaries, so the seven stock documents share no field objects, and changing one
        // document's fields after the build leaves the others alone.
        return Document(name, commands, new IDictionary<string, object>[] {
            Field("docNo", "Master", "read-write", "telronex-native"), Field("docDate", "Master", "read-write", "connector-known"), Field("description", "Master", "read-write", "telronex-native"),
            Field("itemCode", "Details", "read-write", "connector-known"), Field("qty", "Details", "read-write", "connector-known"), Field("uom", "Details", "read-write", "connector-known"),
            Field("location", "Details", "read-write", "connector-known"), Field("toLocation", "Details", "read-write", "telronex-native"), Field("unitCost", "Details", "read-write", "telronex-native"),
            Field("batchNo", "Details", "read-write", "telronex-native"), Field("serialNo", "Details", "read-write", "telronex-native"), Field("Detail_Project", "Details", "read", "telronex-native")
        });
    }

    /// <summary>
    /// Builds the two GL cash book documents, with partyField "payTo" for payments and
    /// "receiveFrom" for receipts. The nine fields are: the party field and taxEntityID in Master,
    /// accNo and amount in Details, and the payment pair. There is no Detail_Project entry, unlike
    /// the sales, purchase and stock lists.
    /// </summary>
    private static IDictionary<string, object> CashBookDocumentCatalog(string name, string[] commands, string partyField)
    {
        return Document(name, commands, new IDictionary<string, object>[] {
            Field("docNo", "Master", "read-write", "telronex-native"), Field("docDate", "Master", "read-write", "connector-known"), Field(partyField, "Master", "read-write", "telronex-native"),
            Field("taxEntityID", "Master", "read-write", "telronex-native"), Field("description", "Master", "read-write", "connector-known"), Field("accNo", "Details", "read-write", "connector-known"),
            Field("amount", "Details", "read-write", "connector-known"), Field("paymentMethod", "PaymentDetails", "read-write", "connector-known"), Field("paymentAmount", "PaymentDetails", "read-write", "connector-known")
        });
    }

    /// <summary>
    /// Wraps a module name and its documents in a two-key dictionary. Arrays are reference types,
    /// so the documents key holds the very array built at the call site, not a copy.
    /// </summary>
    private static IDictionary<string, object> Module(string name, params IDictionary<string, object>[] documents)
    {
        return new Dictionary<string, object> { { "module", name }, { "documents", documents } };
    }

    /// <summary>
    /// Stores the commands and fields arrays by reference under the keys document, commands and
    /// fields, without validation. An empty commands array is kept as empty. Calling Document with
    /// no field arguments gives an empty fields array, not null, because of params.
    /// </summary>
    private static IDictionary<string, object> Document(string name, string[] commands, params IDictionary<string, object>[] fields)
    {
        return new Dictionary<string, object> { { "document", name }, { "commands", commands }, { "fields", fields } };
    }

    /// <summary>
    /// Produces the leaf record of the catalog, with values stored exactly as passed. For example,
    /// Field("qty", "Details", "read-write", "connector-known") yields name qty, section Details,
    /// mode read-write and source connector-known. These four strings are the only place a field's
    /// section, access mode and origin are set.
    /// </summary>
    private static IDictionary<string, object> Field(string name, string section, string mode, string source)
    {
        return new Dictionary<string, object> { { "name", name }, { "section", section }, { "mode", mode }, { "source", source } };
    }
}
