/*
 * Builds a static catalog, as nested string-keyed dictionaries and arrays, of the business
 * documents the client exposes, the command names that act on each, and the fields each document
 * carries with their section, access mode and source. BuildFieldCatalog assembles the top-level
 * record: a status flag, a version tag, cache and limit settings (partly taken from class
 * members), and eight modules. For the repeated document shapes it calls the per-family builders,
 * which return Document entries made of Field entries, and Module groups those documents. Nothing
 * here is cached or shared between calls, so every call allocates a fresh graph.
 */
using System.Collections.Generic;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Returns the whole catalog: 8 modules holding 30 documents (3 master data, 2 tax, 8 sales, 5
    /// purchase, 1 AR, 1 AP, 7 stock and 3 GL). Master data documents list four commands with no
    /// validate command. Journal entry lists four with no update command. The per-family builders
    /// take six commands each, except the cash book builder, which takes five. The cache block
    /// reports "used" as the literal false on every call, and only its TTL comes from a class
    /// member.
    /// </summary>
    private static IDictionary<string, object?> BuildFieldCatalog()
    {
        // A collection initializer calls Add for each entry, so repeating a key within one
        // dictionary level throws ArgumentException when the catalog is built. "modes" appears
        // both here and inside "limits", which is allowed because they are separate dictionaries.
        // The top-level "modes" lists the three field access modes used by Field entries below,
        // with "guarded" used only by tax-entity. The "modes" inside "limits" is an unrelated
        // fast/safe/strict set. transactionLookbackLimit (100) and probeTimeoutSeconds (8) are
        // literals, unlike the other limits, so changing them means editing this method.
        return new Dictionary<string, object?>
        {
            { "ok", true },
            { "catalogVersion", "v1" },
            {
                "cache",
                new Dictionary<string, object?>
                {
                    { "used", false },
                    { "ttlSeconds", IntelligenceCacheTtlSeconds }
                }
            },
            { "modes", new object[] { "read", "read-write", "guarded" } },
            { "sources", new object[] { "connector-known", "telronex-native", "sdk-reflection-planned" } },
            {
                "limits",
                new Dictionary<string, object?>
                {
                    { "masterSampleLimit", IntelligenceMasterSampleLimit },
                    { "suggestionLimit", IntelligenceSuggestionLimit },
                    { "transactionLookbackLimit", 100 },
                    { "probeTimeoutSeconds", 8 },
                    { "modes", new object[] { "fast", "safe", "strict" } }
                }
            },
            {
                "modules",
                new object[]
                {
                    Module(
                        "Master Data",
                        Document(
                            "debtor",
                            new string[] { "read-debtors", "get-debtor-detail", "create-debtor", "update-debtor" },
                            Field("accNo", "Master", "read-write", "connector-known"),
                            Field("companyName", "Master", "read-write", "connector-known"),
                            Field("currencyCode", "Master", "read-write", "connector-known"),
                            Field("creditTerm", "Master", "read-write", "connector-known")),
                        Document(
                            "creditor",
                            new string[] { "read-creditors", "get-creditor-detail", "create-creditor", "update-creditor" },
                            Field("accNo", "Master", "read-write", "connector-known"),
                            Field("companyName", "Master", "read-write", "connector-known"),
                            Field("currencyCode", "Master", "read-write", "connector-known"),
                            Field("purchaseAccount", "Master", "read", "telronex-native")),
                        Document(
                            "item",
                            new string[] { "read-items", "get-stock-item-detail", "create-item", "update-item" },
                            Field("itemCode", "Master", "read-write", "connector-known"),
                            Field("description", "Master", "read-write", "connector-known"),
                            Field("uom", "Master", "read-write", "connector-known"),
                            Field("defaultSalesUom", "Master", "read", "telronex-native"))),
                    Module(
                        "Tax",
                        Document(
                            "tax-type",
                            new string[] { "list-tax-types", "get-tax-type", "create-tax-type", "update-tax-type" },
                            Field("taxType", "Master", "read-write", "connector-known"),
                            Field("description", "Master", "read-write", "connector-known"),
                            Field("rate", "Master", "read-write", "connector-known")),
                        Document(
                            "tax-entity",
                            new string[] { "list-tax-entities", "get-tax-entity", "create-tax-entity", "update-tax-entity" },
                            Field("taxEntity", "Master", "guarded", "connector-known"),
                            Field("description", "Master", "guarded", "connector-known"))),
                    Module(
                        "Sales",
                        SalesDocumentCatalog("sales-invoice", new string[] { "list-sales-invoices", "get-sales-invoice", "validate-sales-invoice", "create-sales-invoice", "update-sales-invoice", "read-sales-invoice-lines" }, includePaymentDetails: false),
                        SalesDocumentCatalog("sales-order", new string[] { "list-sales-orders", "get-sales-order", "validate-sales-order", "create-sales-order", "update-sales-order", "read-sales-order-lines" }, includePaymentDetails: false),
                        SalesDocumentCatalog("delivery-order", new string[] { "list-delivery-orders", "get-delivery-order", "validate-delivery-order", "create-delivery-order", "update-delivery-order", "read-delivery-order-lines" }, includePaymentDetails: false),
                        SalesDocumentCatalog("cash-sale", new string[] { "list-cash-sales", "get-cash-sale", "validate-cash-sale", "create-cash-sale", "update-cash-sale", "read-cash-sale-lines" }, includePaymentDetails: true),
                        SalesDocumentCatalog("quotation", new string[] { "list-quotations", "get-quotation", "validate-quotation", "create-quotation", "update-quotation", "read-quotation-lines" }, includePaymentDetails: false),
                        SalesDocumentCatalog("advanced-quotation", new string[] { "list-advanced-quotations", "get-advanced-quotation", "validate-advanced-quotation", "create-advanced-quotation", "update-advanced-quotation", "read-advanced-quotation-lines" }, includePaymentDetails: false),
                        SalesDocumentCatalog("sales-credit-note", new string[] { "list-sales-credit-notes", "get-sales-credit-note", "validate-sales-credit-note", "create-sales-credit-note", "update-sales-credit-note", "read-sales-credit-note-lines" }, includePaymentDetails: false),
                        SalesDocumentCatalog("sales-debit-note", new string[] { "list-sales-debit-notes", "get-sales-debit-note", "validate-sales-debit-note", "create-sales-debit-note", "update-sales-debit-note", "read-sales-debit-note-lines" }, includePaymentDetails: false)),
                    Module(
                        "Purchase",
                        PurchaseDocumentCatalog("purchase-order", new string[] { "list-purchase-orders", "get-purchase-order", "validate-purchase-order", "create-purchase-order", "update-purchase-order", "read-purchase-order-lines" }, includePaymentDetails: false),
                        PurchaseDocumentCatalog("goods-received-note", new string[] { "list-goods-received-notes", "get-goods-received-note", "validate-goods-received-note", "create-goods-received-note", "update-goods-received-note", "read-goods-received-note-lines" }, includePaymentDetails: false),
                        PurchaseDocumentCatalog("purchase-invoice", new string[] { "list-purchase-invoices", "get-purchase-invoice", "validate-purchase-invoice", "create-purchase-invoice", "update-purchase-invoice", "read-purchase-invoice-lines" }, includePaymentDetails: false),
                        PurchaseDocumentCatalog("purchase-return", new string[] { "list-purchase-returns", "get-purchase-return", "validate-purchase-return", "create-purchase-return", "update-purchase-return", "read-purchase-return-lines" }, includePaymentDetails: false),
                        PurchaseDocumentCatalog("cash-purchase", new string[] { "list-cash-purchases", "get-cash-purchase", "validate-cash-purchase", "create-cash-purchase", "update-cash-purchase", "read-cash-purchase-lines" }, includePaymentDetails: true)),
                    Module(
                        "AR",
                        ArApPaymentDocumentCatalog("ar-payment", new string[] { "list-ar-payments", "get-ar-payment", "validate-ar-payment", "create-ar-payment", "update-ar-payment", "read-ar-payment-lines" }, "debtorCode")),
                    Module(
                        "AP",
                        ArApPaymentDocumentCatalog("ap-payment", new string[] { "list-ap-payments", "get-ap-payment", "validate-ap-payment", "create-ap-payment", "update-ap-payment", "read-ap-payment-lines" }, "creditorCode")),
                    Module(
                        "Stock",
                        StockDocumentCatalog("stock-adjustment", new string[] { "list-stock-adjustments", "get-stock-adjustment", "validate-stock-adjustment", "create-stock-adjustment", "update-stock-adjustment", "read-stock-adjustment-lines" }),
                        StockDocumentCatalog("stock-receive", new string[] { "list-stock-receives", "get-stock-receive", "validate-stock-receive", "create-stock-receive", "update-stock-receive", "read-stock-receive-lines" }),
                        StockDocumentCatalog("stock-issue", new string[] { "list-stock-issues", "get-stock-issue", "validate-stock-issue", "create-stock-issue", "update-stock-issue", "read-stock-issue-lines" }),
                        StockDocumentCatalog("stock-transfer", new string[] { "list-stock-transfers", "get-stock-transfer", "validate-stock-transfer", "create-stock-transfer", "update-stock-transfer", "read-stock-transfer-lines" }),
                        StockDocumentCatalog("stock-take", new string[] { "list-stock-takes", "get-stock-take", "validate-stock-take", "create-stock-take", "update-stock-take", "read-stock-take-lines" }),
                        StockDocumentCatalog("stock-write-off", new string[] { "list-stock-write-offs", "get-stock-write-off", "validate-stock-write-off", "create-stock-write-off", "update-stock-write-off", "read-stock-write-off-lines" }),
                        StockDocumentCatalog("stock-update-cost", new string[] { "list-stock-update-costs", "get-stock-update-cost", "validate-stock-update-cost", "create-stock-update-cost", "update-stock-update-cost", "read-stock-update-cost-lines" })),
                    Module(
                        "GL",
                        Document(
                            "journal-entry",
                            new string[] { "list-journal-entries", "get-journal-entry", "validate-journal-entry", "create-journal-entry" },
                            Field("docNo", "Master", "read-write", "telronex-native"),
                            Field("docDate", "Master", "read-write", "connector-known"),
                            Field("journalType", "Master", "read-write", "telronex-native"),
                            Field("description", "Master", "read-write", "connector-known"),
                            Field("accNo", "Details", "read-write", "connector-known"),
                            Field("description", "Details", "read-write", "telronex-native"),
                            Field("debit", "Details", "read-write", "connector-known"),
                            Field("credit", "Details", "read-write", "connector-known"),
                            Field("projNo", "Details", "read-write", "telronex-native"),
                            Field("project", "Details", "read-write", "connector-known"),
                            Field("deptNo", "Details", "read-write", "telronex-native"),
                            Field("taxCode", "Details", "read-write", "telronex-native")),
                        CashBookDocumentCatalog("gl-cash-book-payment", new string[] { "list-gl-cash-book-documents", "get-gl-cash-book-entry", "validate-gl-cash-book-payment", "create-gl-cash-book-payment", "update-gl-cash-book-entry" }, "payTo"),
                        CashBookDocumentCatalog("gl-cash-book-receipt", new string[] { "list-gl-cash-book-documents", "get-gl-cash-book-entry", "validate-gl-cash-book-receipt", "create-gl-cash-book-receipt", "update-gl-cash-book-entry" }, "receiveFrom"))
                }
            }
        };
    }

    /// <summary>
    /// Shared by all eight sales documents, and cash-sale is the only caller passing true. The base
    /// list has 45 fields: 21 in Master, 20 in Details, 2 in TransferDetails and 2 in Options, so
    /// cash-sale ends up with 47. Unlike the purchase list, Details has no "amount" or "accountNo",
    /// and the payment block has no "paymentAccount". "description" appears in both Master and
    /// Details, so within a document a field is identified by name and section together.
    /// </summary>
    private static IDictionary<string, object?> SalesDocumentCatalog(string name, string[] commands, bool includePaymentDetails)
    {
        // A List is used instead of a fixed array so that the payment entries can be appended
        // conditionally before the conversion. Entry order is kept in the output, with Master
        // first and the read-only "Detail_Project" last in the base list.
        var fields = new List<IDictionary<string, object?>>
        {
            Field("docNo", "Master", "read-write", "telronex-native"),
            Field("debtorCode", "Master", "read-write", "connector-known"),
            Field("debtorName", "Master", "read-write", "telronex-native"),
            Field("docDate", "Master", "read-write", "connector-known"),
            Field("ref", "Master", "read-write", "connector-known"),
            Field("description", "Master", "read-write", "telronex-native"),
            Field("deliverAddress1", "Master", "read-write", "telronex-native"),
            Field("displayTerm", "Master", "read-write", "telronex-native"),
            Field("phone1", "Master", "read-write", "telronex-native"),
            Field("attention", "Master", "read-write", "telronex-native"),
            Field("branchCode", "Master", "read-write", "telronex-native"),
            Field("currencyCode", "Master", "read-write", "telronex-native"),
            Field("currencyRate", "Master", "read-write", "telronex-native"),
            Field("note", "Master", "read-write", "telronex-native"),
            Field("remark1", "Master", "read-write", "telronex-native"),
            Field("remark2", "Master", "read-write", "telronex-native"),
            Field("remark3", "Master", "read-write", "telronex-native"),
            Field("remark4", "Master", "read-write", "telronex-native"),
            Field("refDocNo", "Master", "read-write", "telronex-native"),
            Field("shipVia", "Master", "read-write", "telronex-native"),
            Field("shipInfo", "Master", "read-write", "telronex-native"),
            Field("dtlKey", "Details", "read-write", "telronex-native"),
            Field("accNo", "Details", "read-write", "telronex-native"),
            Field("itemCode", "Details", "read-write", "connector-known"),
            Field("qty", "Details", "read-write", "connector-known"),
            Field("uom", "Details", "read-write", "connector-known"),
            Field("location", "Details", "read-write", "telronex-native"),
            Field("description", "Details", "read-write", "telronex-native"),
            Field("desc2", "Details", "read-write", "telronex-native"),
            Field("furtherDescription", "Details", "read-write", "telronex-native"),
            Field("projNo", "Details", "read-write", "telronex-native"),
            Field("deptNo", "Details", "read-write", "telronex-native"),
            Field("unitPrice", "Details", "read-write", "connector-known"),
            Field("focQty", "Details", "read-write", "telronex-native"),
            Field("discount", "Details", "read-write", "telronex-native"),
            Field("taxCode", "Details", "read-write", "telronex-native"),
            Field("taxRate", "Details", "read-write", "telronex-native"),
            Field("taxAdjustment", "Details", "read-write", "telronex-native"),
            Field("deliveryDate", "Details", "read-write", "telronex-native"),
            Field("salesExemptionNo", "Details", "read-write", "telronex-native"),
            Field("docType", "TransferDetails", "read-write", "telronex-native"),
            Field("fromDocNo", "TransferDetails", "read-write", "telronex-native"),
            Field("saveAsDraft", "Options", "read-write", "telronex-native"),
            Field("docNoFormatName", "Options", "read-write", "telronex-native"),
            Field("Detail_Project", "Details", "read", "telronex-native")
        };

        // When the flag is false the list stays at 45 entries, and the document then has no
        // PaymentDetails section at all rather than an empty one.
        if (includePaymentDetails)
        {
            // The payment entries are appended after "Detail_Project", so they always come last.
            // Consumers see them in the order of these two Add calls.
            fields.Add(Field("paymentMethod", "PaymentDetails", "read-write", "connector-known"));
            fields.Add(Field("paymentAmount", "PaymentDetails", "read-write", "connector-known"));
        }

        // ToArray copies the list into a new array, which becomes the document's "fields" value
        // through the params parameter. The list itself is not kept after this point.
        return Document(name, commands, fields.ToArray());
    }

    /// <summary>
    /// Builds one purchase document entry; the five purchase documents share this list. The base
    /// list has 51 fields, and cash-purchase, the only caller passing true, gets 54. Details holds
    /// both "accNo" (telronex-native) and "accountNo" (connector-known) as separate entries, and
    /// "description" again appears in both Master and Details.
    /// </summary>
    private static IDictionary<string, object?> PurchaseDocumentCatalog(string name, string[] commands, bool includePaymentDetails)
    {
        // Compared with the sales list, Master names the party by creditorCode and creditorName,
        // uses "address1" instead of "deliverAddress1", and adds purchaseAgent, purchaseLocation
        // and two connector-known supplier reference numbers, for 25 Master entries. Details also
        // adds a connector-known "amount".
        var fields = new List<IDictionary<string, object?>>
        {
            Field("docNo", "Master", "read-write", "telronex-native"),
            Field("docDate", "Master", "read-write", "connector-known"),
            Field("creditorCode", "Master", "read-write", "connector-known"),
            Field("creditorName", "Master", "read-write", "telronex-native"),
            Field("purchaseAgent", "Master", "read-write", "telronex-native"),
            Field("purchaseLocation", "Master", "read-write", "telronex-native"),
            Field("ref", "Master", "read-write", "connector-known"),
            Field("description", "Master", "read-write", "telronex-native"),
            Field("displayTerm", "Master", "read-write", "telronex-native"),
            Field("address1", "Master", "read-write", "telronex-native"),
            Field("phone1", "Master", "read-write", "telronex-native"),
            Field("attention", "Master", "read-write", "telronex-native"),
            Field("branchCode", "Master", "read-write", "telronex-native"),
            Field("currencyCode", "Master", "read-write", "telronex-native"),
            Field("currencyRate", "Master", "read-write", "telronex-native"),
            Field("note", "Master", "read-write", "telronex-native"),
            Field("remark1", "Master", "read-write", "telronex-native"),
            Field("remark2", "Master", "read-write", "telronex-native"),
            Field("remark3", "Master", "read-write", "telronex-native"),
            Field("remark4", "Master", "read-write", "telronex-native"),
            Field("refDocNo", "Master", "read-write", "telronex-native"),
            Field("shipVia", "Master", "read-write", "telronex-native"),
            Field("shipInfo", "Master", "read-write", "telronex-native"),
            Field("supplierDONo", "Master", "read-write", "connector-known"),
            Field("supplierInvoiceNo", "Master", "read-write", "connector-known"),
            Field("dtlKey", "Details", "read-write", "telronex-native"),
            Field("accNo", "Details", "read-write", "telronex-native"),
            Field("accountNo", "Details", "read-write", "connector-known"),
            Field("itemCode", "Details", "read-write", "connector-known"),
            Field("qty", "Details", "read-write", "connector-known"),
            Field("uom", "Details", "read-write", "connector-known"),
            Field("location", "Details", "read-write", "telronex-native"),
            Field("description", "Details", "read-write", "telronex-native"),
            Field("desc2", "Details", "read-write", "telronex-native"),
            Field("furtherDescription", "Details", "read-write", "telronex-native"),
            Field("projNo", "Details", "read-write", "telronex-native"),
            Field("deptNo", "Details", "read-write", "telronex-native"),
            Field("unitPrice", "Details", "read-write", "connector-known"),
            Field("amount", "Details", "read-write", "connector-known"),
            Field("focQty", "Details", "read-write", "telronex-native"),
            Field("discount", "Details", "read-write", "telronex-native"),
            Field("taxCode", "Details", "read-write", "telronex-native"),
            Field("taxRate", "Details", "read-write", "telronex-native"),
            Field("taxAdjustment", "Details", "read-write", "telronex-native"),
            Field("deliveryDate", "Details", "read-write", "telronex-native"),
            Field("salesExemptionNo", "Details", "read-write", "telronex-native"),
            Field("docType", "TransferDetails", "read-write", "telronex-native"),
            Field("fromDocNo", "TransferDetails", "read-write", "telronex-native"),
            Field("saveAsDraft", "Options", "read-write", "telronex-native"),
            Field("docNoFormatName", "Options", "read-write", "telronex-native"),
            Field("Detail_Project", "Details", "read", "telronex-native")
        };

        // This is false for purchase-order, goods-received-note, purchase-invoice and
        // purchase-return, which keep the 51-entry base list.
        if (includePaymentDetails)
        {
            // Purchases get three payment entries where sales get two. "paymentAccount" sits
            // between method and amount, so this Add order fixes the output order.
            fields.Add(Field("paymentMethod", "PaymentDetails", "read-write", "connector-known"));
            // This entry is the only PaymentDetails field absent from the sales builder.
            fields.Add(Field("paymentAccount", "PaymentDetails", "read-write", "connector-known"));
            fields.Add(Field("paymentAmount", "PaymentDetails", "read-write", "connector-known"));
        }

        // This works the same way as the sales builder: a fresh array copied from the list becomes
        // the document's field array.
        return Document(name, commands, fields.ToArray());
    }

    /// <summary>
    /// Builds an AR or AP payment entry with 8 fields and no item-line fields. Knock-off data is a
    /// single field in its own KnockOffDetails section, and "Detail_AccNo" is the only read-only
    /// entry. AR passes "debtorCode" and AP passes "creditorCode", matching the party field names
    /// used in the sales and purchase Master sections, and both are marked connector-known.
    /// </summary>
    private static IDictionary<string, object?> ArApPaymentDocumentCatalog(string name, string[] commands, string partyField)
    {
        // The party field goes third, after docNo and docDate. Here "description" is
        // connector-known, while the sales and purchase lists mark their Master "description" as
        // telronex-native.
        return Document(
            name,
            commands,
            Field("docNo", "Master", "read-write", "telronex-native"),
            Field("docDate", "Master", "read-write", "connector-known"),
            Field(partyField, "Master", "read-write", "connector-known"),
            Field("description", "Master", "read-write", "connector-known"),
            Field("paymentMethod", "PaymentDetails", "read-write", "connector-known"),
            Field("paymentAmount", "PaymentDetails", "read-write", "connector-known"),
            Field("knockOffDocuments", "KnockOffDetails", "read-write", "connector-known"),
            Field("Detail_AccNo", "Details", "read", "telronex-native"));
    }

    /// <summary>
    /// One field list serves all seven stock documents, so a transfer-only field such as
    /// "toLocation" is listed on every stock document. Here "location" is connector-known, while
    /// the sales and purchase lists mark it telronex-native. There are 12 fields, and
    /// "Detail_Project" is the only read-only one.
    /// </summary>
    private static IDictionary<string, object?> StockDocumentCatalog(string name, string[] commands)
    {
        // Stock documents have no PaymentDetails, TransferDetails or Options sections, so none of
        // them carries saveAsDraft or docNoFormatName. Line pricing appears as "unitCost" rather
        // than "unitPrice". Field order runs Master first and then Details, ending with the
        // read-only project field.
        return Document(
            name,
            commands,
            Field("docNo", "Master", "read-write", "telronex-native"),
            Field("docDate", "Master", "read-write", "connector-known"),
            Field("description", "Master", "read-write", "telronex-native"),
            Field("itemCode", "Details", "read-write", "connector-known"),
            Field("qty", "Details", "read-write", "connector-known"),
            Field("uom", "Details", "read-write", "connector-known"),
            Field("location", "Details", "read-write", "connector-known"),
            Field("toLocation", "Details", "read-write", "telronex-native"),
            Field("unitCost", "Details", "read-write", "telronex-native"),
            Field("batchNo", "Details", "read-write", "telronex-native"),
            Field("serialNo", "Details", "read-write", "telronex-native"),
            Field("Detail_Project", "Details", "read", "telronex-native"));
    }

    /// <summary>
    /// Shared by cash book payment and receipt. partyField is "payTo" or "receiveFrom" and, unlike
    /// the AR/AP party field, is marked telronex-native. The two cash book documents share their
    /// list, get and update command names; only validate and create differ. Command names are
    /// therefore not unique across documents, and a command alone cannot identify its document.
    /// </summary>
    private static IDictionary<string, object?> CashBookDocumentCatalog(string name, string[] commands, string partyField)
    {
        // This builds 11 fields, all read-write, in three sections: Master, Details and
        // PaymentDetails. "taxEntityID" is a Master field here and does not appear in any other
        // builder. Details carries only an account and an amount, with no item, quantity or tax
        // fields.
        return Document(
            name,
            commands,
            Field("docNo", "Master", "read-write", "telronex-native"),
            Field("docDate", "Master", "read-write", "connector-known"),
            Field(partyField, "Master", "read-write", "telronex-native"),
            Field("taxEntityID", "Master", "read-write", "telronex-native"),
            Field("description", "Master", "read-write", "connector-known"),
            Field("accNo", "Details", "read-write", "connector-known"),
            Field("amount", "Details", "read-write", "connector-known"),
            Field("paymentMethod", "PaymentDetails", "read-write", "connector-known"),
            Field("paymentAmount", "PaymentDetails", "read-write", "connector-known"));
    }

    /// <summary>
    /// Wraps documents under a module name. Because documents is a params parameter, callers list
    /// documents inline, and a call with none yields an empty array rather than null. The array
    /// passed in is stored as the "documents" value directly.
    /// </summary>
    private static IDictionary<string, object?> Module(string name, params IDictionary<string, object?>[] documents)
    {
        // The "module" value is a display name such as "Master Data" or "AR". Document names, by
        // contrast, are lowercase and hyphenated.
        return new Dictionary<string, object?>
        {
            { "module", name },
            { "documents", documents }
        };
    }

    /// <summary>
    /// Wraps one document. The commands array given by the caller is stored as is, and the params
    /// array of fields becomes the "fields" value. Neither is checked, so an empty command list or
    /// a repeated field is passed through unchanged.
    /// </summary>
    private static IDictionary<string, object?> Document(string name, string[] commands, params IDictionary<string, object?>[] fields)
    {
        // These three keys make up the output shape of every document. Renaming one changes the
        // shape for all 30 documents at once.
        return new Dictionary<string, object?>
        {
            { "document", name },
            { "commands", commands },
            { "fields", fields }
        };
    }

    /// <summary>
    /// Builds one field entry from four strings. The mode and source values are not checked against
    /// the top-level "modes" and "sources" lists, so keeping them in step is up to each caller.
    /// </summary>
    private static IDictionary<string, object?> Field(string name, string section, string mode, string source)
    {
        // Within a document, the name alone can repeat across sections (for example "description"
        // in both Master and Details of journal-entry). Name and section together tell entries
        // apart.
        return new Dictionary<string, object?>
        {
            { "name", name },
            { "section", section },
            { "mode", mode },
            { "source", source }
        };
    }
}
