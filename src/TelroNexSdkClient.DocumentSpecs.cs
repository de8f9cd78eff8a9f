/*
 * Describes, as plain data records, the backend command types and result keys for invoicing
 * documents, linked document transfers, stock and manufacturing documents, and the maintenance of
 * stock and tax setup tables. Each spec class fills its public fields through static factories
 * that route through a private helper, so sales-versus-purchase differences such as the party
 * property, the transfer type name and the explicit item account flag are set in one place. Lookup
 * entry points map an incoming command string to a spec. StockWriteOperationSpec normalizes the
 * string, strips a prefix and matches exact names, throwing on no match. The two maintenance specs
 * scan a table for any of four command names and return null on no match. The factories build a
 * new object on every call, but the maintenance ForCommand lookups hand back shared table entries.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Windows.Threading;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Pairs a source document kind with the InvoicingDocumentSpec of the document it is converted
    /// into; there are seven sales flows and four purchase flows.
    /// </summary>
    private sealed class LinkedTransferFlowSpec {
        public string Name;
        public string SourceDocument;
        public string TargetDocument;
        /// <summary>
        /// This is set literally by each factory and does not always match SourceDocument, for
        /// example "Invoice" for a sales-invoice source and "GoodsReceiveNote" for a
        /// goods-received-note source, so it cannot be derived from the hyphenated name.
        /// </summary>
        public string TransferFromName;
        /// <summary>
        /// This is not passed in by callers; the Sales helper fixes it to the sales TransferFrom
        /// type and the Purchase helper to the purchase one.
        /// </summary>
        public string TransferFromTypeName;
        /// <summary>
        /// Each flow factory calls an InvoicingDocumentSpec factory, so every flow gets its own
        /// target spec instance.
        /// </summary>
        public InvoicingDocumentSpec TargetSpec;
        /// <summary>
        /// This is true only when the flow is built by the Sales helper, and it always agrees with
        /// the namespace in TransferFromTypeName.
        /// </summary>
        public bool IsSales;
        /// <summary>
        /// Every flow's result key is the camel-cased flow name with "Partial" appended, e.g.
        /// "quotationToSalesOrderPartial".
        /// </summary>
        public string ResultName;

        /// <summary>
        /// Quotations can flow to a sales order, delivery order or sales invoice; each sales flow
        /// goes through the Sales helper.
        /// </summary>
        public static LinkedTransferFlowSpec QuotationToSalesOrder() {
            return Sales("QuotationToSalesOrder", "quotation", "sales-order", "Quotation", InvoicingDocumentSpec.SalesOrder(), "quotationToSalesOrderPartial");
        }

        public static LinkedTransferFlowSpec QuotationToDeliveryOrder() {
            return Sales("QuotationToDeliveryOrder", "quotation", "delivery-order", "Quotation", InvoicingDocumentSpec.DeliveryOrder(), "quotationToDeliveryOrderPartial");
        }

        public static LinkedTransferFlowSpec QuotationToSalesInvoice() {
            return Sales("QuotationToSalesInvoice", "quotation", "sales-invoice", "Quotation", InvoicingDocumentSpec.SalesInvoice(), "quotationToSalesInvoicePartial");
        }

        public static LinkedTransferFlowSpec SalesOrderToDeliveryOrder() {
            return Sales("SalesOrderToDeliveryOrder", "sales-order", "delivery-order", "SalesOrder", InvoicingDocumentSpec.DeliveryOrder(), "salesOrderToDeliveryOrderPartial");
        }

        public static LinkedTransferFlowSpec SalesOrderToSalesInvoice() {
            return Sales("SalesOrderToSalesInvoice", "sales-order", "sales-invoice", "SalesOrder", InvoicingDocumentSpec.SalesInvoice(), "salesOrderToSalesInvoicePartial");
        }

        public static LinkedTransferFlowSpec DeliveryOrderToSalesInvoice() {
            return Sales("DeliveryOrderToSalesInvoice", "delivery-order", "sales-invoice", "DeliveryOrder", InvoicingDocumentSpec.SalesInvoice(), "deliveryOrderToSalesInvoicePartial");
        }

        /// <summary>
        /// The transfer name here is "Invoice", not "SalesInvoice", unlike the other sales sources
        /// whose transfer names mirror their document kind.
        /// </summary>
        public static LinkedTransferFlowSpec SalesInvoiceToSalesCreditNote() {
            return Sales("SalesInvoiceToSalesCreditNote", "sales-invoice", "sales-credit-note", "Invoice", InvoicingDocumentSpec.SalesCreditNote(), "salesInvoiceToSalesCreditNotePartial");
        }

        /// <summary>
        /// The purchase flows go through the Purchase helper, which sets IsSales to false and uses
        /// the purchase TransferFrom type.
        /// </summary>
        public static LinkedTransferFlowSpec PurchaseOrderToGoodsReceivedNote() {
            return Purchase("PurchaseOrderToGoodsReceivedNote", "purchase-order", "goods-received-note", "PurchaseOrder", InvoicingDocumentSpec.GoodsReceivedNote(), "purchaseOrderToGoodsReceivedNotePartial");
        }

        public static LinkedTransferFlowSpec PurchaseOrderToPurchaseInvoice() {
            return Purchase("PurchaseOrderToPurchaseInvoice", "purchase-order", "purchase-invoice", "PurchaseOrder", InvoicingDocumentSpec.PurchaseInvoice(), "purchaseOrderToPurchaseInvoicePartial");
        }

        public static LinkedTransferFlowSpec GoodsReceivedNoteToPurchaseInvoice() {
            // The transfer name is spelled "GoodsReceiveNote", which differs from both the method
            // name and the "goods-received-note" source identifier.
            return Purchase("GoodsReceivedNoteToPurchaseInvoice", "goods-received-note", "purchase-invoice", "GoodsReceiveNote", InvoicingDocumentSpec.PurchaseInvoice(), "goodsReceivedNoteToPurchaseInvoicePartial");
        }

        public static LinkedTransferFlowSpec PurchaseInvoiceToPurchaseReturn() {
            return Purchase("PurchaseInvoiceToPurchaseReturn", "purchase-invoice", "purchase-return", "PurchaseInvoice", InvoicingDocumentSpec.PurchaseReturn(), "purchaseInvoiceToPurchaseReturnPartial");
        }

        /// <summary>
        /// Copies the six arguments and adds the two sales-only constants, so a new sales flow only
        /// needs the per-flow strings.
        /// </summary>
        private static LinkedTransferFlowSpec Sales(string name, string sourceDocument, string targetDocument, string transferFromName, InvoicingDocumentSpec targetSpec, string resultName) {
            return new LinkedTransferFlowSpec {
                Name = name,
                SourceDocument = sourceDocument,
                TargetDocument = targetDocument,
                TransferFromName = transferFromName,
                TransferFromTypeName = "TelroNex.Invoicing.Sales.TransferFrom",
                TargetSpec = targetSpec,
                IsSales = true,
                ResultName = resultName
            };
        }

        /// <summary>
        /// This mirrors the Sales helper, differing only in the purchase TransferFrom type name and
        /// in IsSales being false.
        /// </summary>
        private static LinkedTransferFlowSpec Purchase(string name, string sourceDocument, string targetDocument, string transferFromName, InvoicingDocumentSpec targetSpec, string resultName) {
            return new LinkedTransferFlowSpec {
                Name = name,
                SourceDocument = sourceDocument,
                TargetDocument = targetDocument,
                TransferFromName = transferFromName,
                TransferFromTypeName = "TelroNex.Invoicing.Purchase.TransferFrom",
                TargetSpec = targetSpec,
                IsSales = false,
                ResultName = resultName
            };
        }
    }

    /// <summary>
    /// Describes one invoicing document command: its fully qualified command type, result key, and
    /// the property and argument name that identify the debtor or creditor.
    /// </summary>
    private sealed class InvoicingDocumentSpec {
        public string CommandTypeName;
        public string ResultName;
        /// <summary>
        /// This is "DebtorCode" for every sales document and "CreditorCode" for every purchase
        /// document.
        /// </summary>
        public string PartyProperty;
        /// <summary>
        /// This is the camel-case form of PartyProperty and is set by the same helper, so the two
        /// always match.
        /// </summary>
        public string PartyCommandName;
        public bool IsPurchase;
        /// <summary>
        /// This is false for all sales documents and true only for the purchase invoice and cash
        /// purchase specs.
        /// </summary>
        public bool RequiresExplicitItemAccount;

        /// <summary>
        /// Eight sales document kinds are defined, and each one is built through the Sales helper
        /// with a debtor party.
        /// </summary>
        public static InvoicingDocumentSpec SalesInvoice() {
            return Sales("TelroNex.Invoicing.Sales.Invoice.InvoiceCommand", "salesInvoice");
        }

        public static InvoicingDocumentSpec SalesOrder() {
            return Sales("TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand", "salesOrder");
        }

        public static InvoicingDocumentSpec DeliveryOrder() {
            return Sales("TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand", "deliveryOrder");
        }

        public static InvoicingDocumentSpec CashSale() {
            return Sales("TelroNex.Invoicing.Sales.CashSale.CashSaleCommand", "cashSale");
        }

        public static InvoicingDocumentSpec Quotation() {
            return Sales("TelroNex.Invoicing.Sales.Quotation.QuotationCommand", "quotation");
        }

        public static InvoicingDocumentSpec AdvancedQuotation() {
            return Sales("TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand", "advancedQuotation");
        }

        public static InvoicingDocumentSpec SalesCreditNote() {
            return Sales("TelroNex.Invoicing.Sales.CreditNote.CreditNoteCommand", "salesCreditNote");
        }

        public static InvoicingDocumentSpec SalesDebitNote() {
            return Sales("TelroNex.Invoicing.Sales.DebitNote.DebitNoteCommand", "salesDebitNote");
        }

        /// <summary>
        /// Five purchase document kinds are defined, and each one is built through the Purchase
        /// helper with a creditor party.
        /// </summary>
        public static InvoicingDocumentSpec PurchaseOrder() {
            return Purchase("TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand", "purchaseOrder");
        }

        public static InvoicingDocumentSpec GoodsReceivedNote() {
            return Purchase("TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand", "goodsReceivedNote");
        }

        public static InvoicingDocumentSpec PurchaseInvoice() {
            return Purchase("TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand", "purchaseInvoice");
        }

        public static InvoicingDocumentSpec PurchaseReturn() {
            return Purchase("TelroNex.Invoicing.Purchase.PurchaseReturn.PurchaseReturnCommand", "purchaseReturn");
        }

        public static InvoicingDocumentSpec CashPurchase() {
            return Purchase("TelroNex.Invoicing.Purchase.CashPurchase.CashPurchaseCommand", "cashPurchase");
        }

        /// <summary>
        /// Every spec built here has IsPurchase and RequiresExplicitItemAccount set to false.
        /// </summary>
        private static InvoicingDocumentSpec Sales(string commandTypeName, string resultName) {
            return new InvoicingDocumentSpec {
                CommandTypeName = commandTypeName,
                ResultName = resultName,
                PartyProperty = "DebtorCode",
                PartyCommandName = "debtorCode",
                IsPurchase = false,
                RequiresExplicitItemAccount = false
            };
        }

        /// <summary>
        /// RequiresExplicitItemAccount is derived from the result key, so PurchaseInvoice() passing
        /// "purchaseInvoice" yields true while PurchaseOrder() passing "purchaseOrder" yields
        /// false; renaming either key here silently changes that flag.
        /// </summary>
        private static InvoicingDocumentSpec Purchase(string commandTypeName, string resultName) {
            return new InvoicingDocumentSpec {
                CommandTypeName = commandTypeName,
                ResultName = resultName,
                PartyProperty = "CreditorCode",
                PartyCommandName = "creditorCode",
                IsPurchase = true,
                RequiresExplicitItemAccount = resultName == "purchaseInvoice" || resultName == "cashPurchase"
            };
        }
    }

    /// <summary>
    /// Covers only the receive and issue stock commands, with a type name and result key for each.
    /// </summary>
    private sealed class StockDocumentSpec {
        public string CommandTypeName;
        public string ResultName;

        public static StockDocumentSpec Receive() {
            return new StockDocumentSpec {
                CommandTypeName = "TelroNex.Stock.StockReceive.StockReceiveCommand",
                ResultName = "stockReceive"
            };
        }

        public static StockDocumentSpec Issue() {
            return new StockDocumentSpec {
                CommandTypeName = "TelroNex.Stock.StockIssue.StockIssueCommand",
                ResultName = "stockIssue"
            };
        }
    }

    /// <summary>
    /// Adds to each manufacturing command the name of the property that carries its cost.
    /// </summary>
    private sealed class ManufacturingStockDocumentSpec {
        public string CommandTypeName;
        public string ResultName;
        /// <summary>
        /// The assembly and assembly-order specs both use "AssemblyCost", and only disassembly uses
        /// "DisassemblyCost".
        /// </summary>
        public string CostPropertyName;

        public static ManufacturingStockDocumentSpec Assembly() {
            return new ManufacturingStockDocumentSpec {
                CommandTypeName = "TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand",
                ResultName = "stockAssembly",
                CostPropertyName = "AssemblyCost"
            };
        }

        public static ManufacturingStockDocumentSpec AssemblyOrder() {
            return new ManufacturingStockDocumentSpec {
                CommandTypeName = "TelroNex.Manufacturing.StockAssemblyOrder.StockAssemblyOrderCommand",
                ResultName = "stockAssemblyOrder",
                CostPropertyName = "AssemblyCost"
            };
        }

        public static ManufacturingStockDocumentSpec Disassembly() {
            return new ManufacturingStockDocumentSpec {
                CommandTypeName = "TelroNex.Manufacturing.StockDisassembly.StockDisassemblyCommand",
                ResultName = "stockDisassembly",
                CostPropertyName = "DisassemblyCost"
            };
        }
    }

    /// <summary>
    /// Resolves a hyphenated stock or manufacturing command name into its command type and result
    /// key.
    /// </summary>
    private sealed class StockWriteOperationSpec {
        public string CommandTypeName;
        public string ResultName;

        /// <summary>
        /// For example, " WMS-Stock-Take " with prefix "wms-" is trimmed and lower-cased to
        /// "wms-stock-take", the prefix is cut to give "stock-take", and the StockTake spec is
        /// returned.
        /// </summary>
        public static StockWriteOperationSpec ForCommandType(string commandType, string prefix) {
            // A null command becomes an empty string here, so it reaches the throw at the end
            // instead of failing on Trim.
            string normalized = (commandType ?? "").Trim().ToLowerInvariant();
            // The value is already lower-case, so the case-insensitive check lets a mixed-case
            // prefix still match. The prefix is removed once and is not trimmed, and a null or
            // empty prefix skips this step.
            if (!string.IsNullOrEmpty(prefix) && normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                normalized = normalized.Substring(prefix.Length);
            }

            // Each check compares the whole string, so "stock-assembly" and "stock-assembly-order"
            // cannot shadow each other, and the order of the checks does not matter.
            if (normalized == "stock-adjustment") return Spec("TelroNex.Stock.StockAdjustment.StockAdjustmentCommand", "stockAdjustment");
            if (normalized == "stock-receive") return Spec("TelroNex.Stock.StockReceive.StockReceiveCommand", "stockReceive");
            if (normalized == "stock-issue") return Spec("TelroNex.Stock.StockIssue.StockIssueCommand", "stockIssue");
            if (normalized == "stock-transfer") return Spec("TelroNex.Stock.StockTransfer.StockTransferCommand", "stockTransfer");
            // The result key spells the UOM part in mixed case as "stockUomConversion", while the
            // type name has "StockUOMConversion".
            if (normalized == "stock-uom-conversion") return Spec("TelroNex.Stock.StockUOMConversion.StockUOMConversionCommand", "stockUomConversion");
            if (normalized == "stock-take") return Spec("TelroNex.Stock.StockTake.StockTakeCommand", "stockTake");
            if (normalized == "stock-write-off") return Spec("TelroNex.Stock.StockWriteOff.StockWriteOffCommand", "stockWriteOff");
            if (normalized == "stock-update-cost") return Spec("TelroNex.Stock.StockUpdateCost.StockUpdateCostCommand", "stockUpdateCost");
            if (normalized == "stock-assembly") return Spec("TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand", "stockAssembly");
            if (normalized == "stock-assembly-order") return Spec("TelroNex.Manufacturing.StockAssemblyOrder.StockAssemblyOrderCommand", "stockAssemblyOrder");
            if (normalized == "stock-disassembly") return Spec("TelroNex.Manufacturing.StockDisassembly.StockDisassemblyCommand", "stockDisassembly");
            // The message shows the raw argument, not the normalized string, and a null argument
            // appears as nothing after the colon.
            throw new InvalidOperationException("Unsupported stock write command: " + commandType);
        }

        /// <summary>
        /// Returns a new instance on every call, so callers may change its fields without affecting
        /// later lookups.
        /// </summary>
        private static StockWriteOperationSpec Spec(string commandTypeName, string resultName) {
            return new StockWriteOperationSpec {
                CommandTypeName = commandTypeName,
                ResultName = resultName
            };
        }
    }

    /// <summary>
    /// One entry per stock setup table, giving the four command names that select it and the names
    /// of the command type, the methods, the table property and the code column used for it.
    /// </summary>
    private sealed class StockMaintenanceSpec {
        public string ListCommand;
        public string GetCommand;
        public string CreateCommand;
        public string UpdateCommand;
        public string ResultName;
        public string CommandTypeName;
        public string NewMethodName;
        public string GetMethodName;
        public string SaveMethodName;
        public string TablePropertyName;
        public string CodeColumnName;
        /// <summary>
        /// These are the argument names accepted for the record code; the item group entry, for
        /// example, lists "code", "itemGroup" and "group".
        /// </summary>
        public string[] CodeCommandNames;
        /// <summary>
        /// Only the item group entry names a method ("LoadDefaultAccounts"); the other entries pass
        /// an empty string, not null.
        /// </summary>
        public string LoadDefaultsMethodName;
        /// <summary>
        /// Each entry pairs a table column with the argument names listed for it.
        /// </summary>
        public StockMaintenanceFieldSpec[] Fields;

        /// <summary>
        /// This holds four entries. The item group entry has fifteen fields, including its account
        /// codes and rounding settings, while the type, brand and category entries share the same
        /// four descriptive fields.
        /// </summary>
        private static readonly StockMaintenanceSpec[] Specs = new[] {
            Sdk("list-stock-item-groups", "get-stock-item-group", "create-stock-item-group", "update-stock-item-group", "stockItemGroups", "TelroNex.Stock.ItemGroup.ItemGroupCommand", "NewItemGroup", "GetItemGroup", "SaveItemGroup", "ItemGroupTable", "ItemGroup", new[] { "code", "itemGroup", "group" }, "LoadDefaultAccounts",
                Field("ShortCode", "shortCode"),
                Field("Description", "description"),
                Field("Desc2", "desc2", "description2"),
                Field("Note", "note"),
                Field("SalesCode", "salesCode", "salesAccNo"),
                Field("CashSalesCode", "cashSalesCode", "cashSalesAccNo"),
                Field("SalesReturnCode", "salesReturnCode"),
                Field("SalesDiscountCode", "salesDiscountCode"),
                Field("PurchaseCode", "purchaseCode", "purchaseAccNo"),
                Field("CashPurchaseCode", "cashPurchaseCode", "cashPurchaseAccNo"),
                Field("PurchaseReturnCode", "purchaseReturnCode"),
                Field("PurchaseDiscountCode", "purchaseDiscountCode"),
                Field("BalanceStockCode", "balanceStockCode", "stockAccNo"),
                Field("RoundingMethod", "roundingMethod"),
                Field("RoundingAmount", "roundingAmount")),
            Sdk("list-stock-item-types", "get-stock-item-type", "create-stock-item-type", "update-stock-item-type", "stockItemTypes", "TelroNex.Stock.ItemType.ItemTypeCommand", "NewItemType", "GetItemType", "SaveItemType", "ItemTypeTable", "ItemType", new[] { "code", "itemType" }, "", CommonStockSetupFields()),
            Sdk("list-stock-item-brands", "get-stock-item-brand", "create-stock-item-brand", "update-stock-item-brand", "stockItemBrands", "TelroNex.Stock.ItemBrand.ItemBrandCommand", "NewItemBrand", "GetItemBrand", "SaveItemBrand", "ItemBrandTable", "ItemBrand", new[] { "code", "itemBrand", "brand" }, "", CommonStockSetupFields()),
            Sdk("list-stock-item-categories", "get-stock-item-category", "create-stock-item-category", "update-stock-item-category", "stockItemCategories", "TelroNex.Stock.ItemCategory.ItemCategoryCommand", "NewItemCategory", "GetItemCategory", "SaveItemCategory", "ItemCategoryTable", "ItemCategory", new[] { "code", "itemCategory", "category" }, "", CommonStockSetupFields())
        };

        /// <summary>
        /// Matching is exact and case-sensitive on any of the four command names, for example
        /// "update-stock-item-brand" selects the brand entry. The first match wins, null means no
        /// match, and the returned object is the shared table entry, so changing it affects every
        /// later lookup.
        /// </summary>
        public static StockMaintenanceSpec ForCommand(string commandType) {
            foreach (StockMaintenanceSpec spec in Specs) {
                if (spec.ListCommand == commandType || spec.GetCommand == commandType || spec.CreateCommand == commandType || spec.UpdateCommand == commandType) return spec;
            }
            return null;
        }

        /// <summary>
        /// The trailing params array becomes Fields directly, so an entry built with no field
        /// arguments gets an empty array, not null.
        /// </summary>
        private static StockMaintenanceSpec Sdk(string listCommand, string getCommand, string createCommand, string updateCommand, string resultName, string commandTypeName, string newMethodName, string getMethodName, string saveMethodName, string tablePropertyName, string codeColumnName, string[] codeCommandNames, string loadDefaultsMethodName, params StockMaintenanceFieldSpec[] fields) {
            return new StockMaintenanceSpec {
                ListCommand = listCommand,
                GetCommand = getCommand,
                CreateCommand = createCommand,
                UpdateCommand = updateCommand,
                ResultName = resultName,
                CommandTypeName = commandTypeName,
                NewMethodName = newMethodName,
                GetMethodName = getMethodName,
                SaveMethodName = saveMethodName,
                TablePropertyName = tablePropertyName,
                CodeColumnName = codeColumnName,
                CodeCommandNames = codeCommandNames,
                LoadDefaultsMethodName = loadDefaultsMethodName,
                Fields = fields
            };
        }

        /// <summary>
        /// The first string is the column, and the rest become the accepted argument names, so
        /// Field("Desc2", "desc2", "description2") lists both names for the Desc2 column.
        /// </summary>
        private static StockMaintenanceFieldSpec Field(string columnName, params string[] commandNames) {
            return new StockMaintenanceFieldSpec {
                ColumnName = columnName,
                CommandNames = commandNames
            };
        }

        /// <summary>
        /// Builds a fresh array on each call, so the three entries that use it do not share one
        /// Fields array.
        /// </summary>
        private static StockMaintenanceFieldSpec[] CommonStockSetupFields() {
            return new StockMaintenanceFieldSpec[] {
                Field("ShortCode", "shortCode"),
                Field("Description", "description"),
                Field("Desc2", "desc2", "description2"),
                Field("Note", "note")
            };
        }
    }

    /// <summary>
    /// Maps one table column to the argument names listed for it.
    /// </summary>
    private sealed class StockMaintenanceFieldSpec {
        public string ColumnName;
        public string[] CommandNames;
    }

    private sealed partial class TaxMaintenanceSpec {
        /// <summary>
        /// This, together with GetCommand, CreateCommand and UpdateCommand, forms the four command
        /// names that ForCommand matches to select this spec.
        /// </summary>
        public string ListCommand;
        public string GetCommand;
        public string CreateCommand;
        public string UpdateCommand;
        public string ResultName;
        public string CommandTypeName;
        /// <summary>
        /// Only the Sdk helper sets this and the method, table and command type names below;
        /// ReadOnly leaves them null.
        /// </summary>
        public string LoadMethodName;
        public string NewMethodName;
        public string GetMethodName;
        public string SaveMethodName;
        public string TablePropertyName;
        public string CodeColumnName;
        public string[] CodeCommandNames;
        /// <summary>
        /// Both helpers copy this column list from their argument without changing it.
        /// </summary>
        public string[] LookupColumns;
        public GeneralMaintenanceFieldSpec[] Fields;
        /// <summary>
        /// Only ReadOnly fills this, from its params arguments, while Sdk sets an empty array, so
        /// the field is never null when built by either helper.
        /// </summary>
        public string[] ReadSqlCandidates;
        /// <summary>
        /// This is true only for ReadOnly specs, which also carry a GuardReason; Sdk specs get
        /// false and an empty reason.
        /// </summary>
        public bool Guarded;
        public string GuardReason;
        /// <summary>
        /// ReadOnly never sets CommandTypeName, so its specs report the fixed DBSetting lookup
        /// label, while Sdk specs report their command type name.
        /// </summary>
        public string Source { get { return String.IsNullOrEmpty(CommandTypeName) ? "TelroNex DBSetting.GetDataTable read-only lookup" : CommandTypeName; } }

        /// <summary>
        /// This scans the Specs table with the same exact, case-sensitive test as the stock
        /// version, returning the shared entry or null.
        /// </summary>
        public static TaxMaintenanceSpec ForCommand(string commandType) {
            foreach (TaxMaintenanceSpec spec in Specs) {
                if (spec.ListCommand == commandType || spec.GetCommand == commandType || spec.CreateCommand == commandType || spec.UpdateCommand == commandType) return spec;
            }
            return null;
        }

        /// <summary>
        /// Fields is set to an empty array rather than null, so code that loops over Fields also
        /// works for read-only specs.
        /// </summary>
        private static TaxMaintenanceSpec ReadOnly(string listCommand, string getCommand, string createCommand, string updateCommand, string resultName, string codeColumnName, string[] codeCommandNames, string[] lookupColumns, string guardReason, params string[] readSqlCandidates) {
            return new TaxMaintenanceSpec {
                ListCommand = listCommand,
                GetCommand = getCommand,
                CreateCommand = createCommand,
                UpdateCommand = updateCommand,
                ResultName = resultName,
                CodeColumnName = codeColumnName,
                CodeCommandNames = codeCommandNames,
                LookupColumns = lookupColumns,
                Fields = new GeneralMaintenanceFieldSpec[0],
                ReadSqlCandidates = readSqlCandidates,
                Guarded = true,
                GuardReason = guardReason
            };
        }

        /// <summary>
        /// ReadSqlCandidates is set to an empty array and GuardReason to an empty string, so
        /// neither field is null on an SDK-backed spec.
        /// </summary>
        private static TaxMaintenanceSpec Sdk(string listCommand, string getCommand, string createCommand, string updateCommand, string resultName, string commandTypeName, string loadMethodName, string newMethodName, string getMethodName, string saveMethodName, string tablePropertyName, string codeColumnName, string[] codeCommandNames, string[] lookupColumns, params GeneralMaintenanceFieldSpec[] fields) {
            return new TaxMaintenanceSpec {
                ListCommand = listCommand,
                GetCommand = getCommand,
                CreateCommand = createCommand,
                UpdateCommand = updateCommand,
                ResultName = resultName,
                CommandTypeName = commandTypeName,
                LoadMethodName = loadMethodName,
                NewMethodName = newMethodName,
                GetMethodName = getMethodName,
                SaveMethodName = saveMethodName,
                TablePropertyName = tablePropertyName,
                CodeColumnName = codeColumnName,
                CodeCommandNames = codeCommandNames,
                LookupColumns = lookupColumns,
                Fields = fields,
                ReadSqlCandidates = new string[0],
                Guarded = false,
                GuardReason = ""
            };
        }
    }
}
