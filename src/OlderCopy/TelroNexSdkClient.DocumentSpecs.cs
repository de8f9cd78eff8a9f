/*
 * Defines private spec types that map document kinds and SDK command strings to fully qualified
 * TelroNex command type names, result keys and related member names, all held as plain strings.
 * Every factory method builds a new spec instance on each call. LinkedTransferFlowSpec holds an
 * InvoicingDocumentSpec for its target document. StockWriteOperationSpec.ForCommandType normalises
 * a command string and throws on an unknown value. StockMaintenanceSpec.ForCommand and
 * TaxMaintenanceSpec.ForCommand match the raw string and return null on a miss. The two ForCommand
 * lookups return shared instances from a static readonly table, so changing a field on a returned
 * spec affects every later lookup.
 */
using System;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    private sealed partial class TelroNexDocumentReportSpec
    {
    }

    /// <summary>
    /// Describes one transfer from a source document kind to a target document kind. There are
    /// eleven factories: seven sales flows and four purchase flows. They all go through the Sales
    /// or Purchase helper, and the two helpers differ only in TransferFromTypeName and IsSales.
    /// </summary>
    private sealed class LinkedTransferFlowSpec
    {
        /// <summary>
        /// Matches the name of the factory that built the spec, e.g. "QuotationToSalesOrder".
        /// </summary>
        public string Name;
        /// <summary>
        /// Source and target are kebab-case document keys such as "quotation" and "sales-order".
        /// </summary>
        public string SourceDocument;
        public string TargetDocument;
        /// <summary>
        /// Passed in literally by each factory rather than derived from SourceDocument. For
        /// example, the sales invoice flow uses "Invoice" and the goods received note flow uses
        /// "GoodsReceiveNote", so keep each string exactly as written.
        /// </summary>
        public string TransferFromName;
        public string TransferFromTypeName;
        /// <summary>
        /// A new InvoicingDocumentSpec for the target document. Its own ResultName ("salesOrder")
        /// is separate from this spec's ResultName ("quotationToSalesOrderPartial").
        /// </summary>
        public InvoicingDocumentSpec TargetSpec;
        public bool IsSales;
        /// <summary>
        /// The camelCase flow key, ending in "Partial" for every flow built here.
        /// </summary>
        public string ResultName;

        public static LinkedTransferFlowSpec QuotationToSalesOrder()
        {
            return Sales("QuotationToSalesOrder", "quotation", "sales-order", "Quotation", InvoicingDocumentSpec.SalesOrder(), "quotationToSalesOrderPartial");
        }

        public static LinkedTransferFlowSpec QuotationToDeliveryOrder()
        {
            return Sales("QuotationToDeliveryOrder", "quotation", "delivery-order", "Quotation", InvoicingDocumentSpec.DeliveryOrder(), "quotationToDeliveryOrderPartial");
        }

        public static LinkedTransferFlowSpec QuotationToSalesInvoice()
        {
            return Sales("QuotationToSalesInvoice", "quotation", "sales-invoice", "Quotation", InvoicingDocumentSpec.SalesInvoice(), "quotationToSalesInvoicePartial");
        }

        public static LinkedTransferFlowSpec SalesOrderToDeliveryOrder()
        {
            return Sales("SalesOrderToDeliveryOrder", "sales-order", "delivery-order", "SalesOrder", InvoicingDocumentSpec.DeliveryOrder(), "salesOrderToDeliveryOrderPartial");
        }

        public static LinkedTransferFlowSpec SalesOrderToSalesInvoice()
        {
            return Sales("SalesOrderToSalesInvoice", "sales-order", "sales-invoice", "SalesOrder", InvoicingDocumentSpec.SalesInvoice(), "salesOrderToSalesInvoicePartial");
        }

        public static LinkedTransferFlowSpec DeliveryOrderToSalesInvoice()
        {
            return Sales("DeliveryOrderToSalesInvoice", "delivery-order", "sales-invoice", "DeliveryOrder", InvoicingDocumentSpec.SalesInvoice(), "deliveryOrderToSalesInvoicePartial");
        }

        public static LinkedTransferFlowSpec SalesInvoiceToSalesCreditNote()
        {
            // The only sales flow whose target is a credit note; its transfer source name is
            // "Invoice", not "SalesInvoice".
            return Sales("SalesInvoiceToSalesCreditNote", "sales-invoice", "sales-credit-note", "Invoice", InvoicingDocumentSpec.SalesCreditNote(), "salesInvoiceToSalesCreditNotePartial");
        }

        public static LinkedTransferFlowSpec PurchaseOrderToGoodsReceivedNote()
        {
            return Purchase("PurchaseOrderToGoodsReceivedNote", "purchase-order", "goods-received-note", "PurchaseOrder", InvoicingDocumentSpec.GoodsReceivedNote(), "purchaseOrderToGoodsReceivedNotePartial");
        }

        public static LinkedTransferFlowSpec PurchaseOrderToPurchaseInvoice()
        {
            return Purchase("PurchaseOrderToPurchaseInvoice", "purchase-order", "purchase-invoice", "PurchaseOrder", InvoicingDocumentSpec.PurchaseInvoice(), "purchaseOrderToPurchaseInvoicePartial");
        }

        public static LinkedTransferFlowSpec GoodsReceivedNoteToPurchaseInvoice()
        {
            // SourceDocument is "goods-received-note" while TransferFromName is
            // "GoodsReceiveNote"; the two strings are independent.
            return Purchase("GoodsReceivedNoteToPurchaseInvoice", "goods-received-note", "purchase-invoice", "GoodsReceiveNote", InvoicingDocumentSpec.PurchaseInvoice(), "goodsReceivedNoteToPurchaseInvoicePartial");
        }

        public static LinkedTransferFlowSpec PurchaseInvoiceToPurchaseReturn()
        {
            return Purchase("PurchaseInvoiceToPurchaseReturn", "purchase-invoice", "purchase-return", "PurchaseInvoice", InvoicingDocumentSpec.PurchaseReturn(), "purchaseInvoiceToPurchaseReturnPartial");
        }

        /// <summary>
        /// Fixes TransferFromTypeName to the sales TransferFrom type and sets IsSales to true. All
        /// seven sales factories go through here, so changing either value moves every sales flow
        /// at once.
        /// </summary>
        private static LinkedTransferFlowSpec Sales(string name, string sourceDocument, string targetDocument, string transferFromName, InvoicingDocumentSpec targetSpec, string resultName)
        {
            return new LinkedTransferFlowSpec
            {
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
        /// Purchase counterpart of Sales, used by the four purchase factories. It sets the purchase
        /// TransferFrom type and IsSales to false.
        /// </summary>
        private static LinkedTransferFlowSpec Purchase(string name, string sourceDocument, string targetDocument, string transferFromName, InvoicingDocumentSpec targetSpec, string resultName)
        {
            return new LinkedTransferFlowSpec
            {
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
    /// Describes one invoicing document command. Whether the document is sales or purchase decides
    /// which party field it uses and whether it needs an explicit item account.
    /// </summary>
    private sealed class InvoicingDocumentSpec
    {
        /// <summary>
        /// Fully qualified command type name, stored as a string.
        /// </summary>
        public string CommandTypeName;
        public string ResultName;
        /// <summary>
        /// PascalCase property name paired with the camelCase command key: DebtorCode and
        /// debtorCode for sales, CreditorCode and creditorCode for purchase.
        /// </summary>
        public string PartyProperty;
        public string PartyCommandName;
        public bool IsPurchase;
        /// <summary>
        /// True only for the purchase invoice and cash purchase specs. It is always false for sales
        /// documents.
        /// </summary>
        public bool RequiresExplicitItemAccount;

        /// <summary>
        /// Eight sales document factories. Each one passes its command type and result key to
        /// Sales.
        /// </summary>
        public static InvoicingDocumentSpec SalesInvoice() { return Sales("TelroNex.Invoicing.Sales.Invoice.InvoiceCommand", "salesInvoice"); }
        public static InvoicingDocumentSpec SalesOrder() { return Sales("TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand", "salesOrder"); }
        public static InvoicingDocumentSpec DeliveryOrder() { return Sales("TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand", "deliveryOrder"); }
        public static InvoicingDocumentSpec CashSale() { return Sales("TelroNex.Invoicing.Sales.CashSale.CashSaleCommand", "cashSale"); }
        public static InvoicingDocumentSpec Quotation() { return Sales("TelroNex.Invoicing.Sales.Quotation.QuotationCommand", "quotation"); }
        public static InvoicingDocumentSpec AdvancedQuotation() { return Sales("TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand", "advancedQuotation"); }
        public static InvoicingDocumentSpec SalesCreditNote() { return Sales("TelroNex.Invoicing.Sales.CreditNote.CreditNoteCommand", "salesCreditNote"); }
        public static InvoicingDocumentSpec SalesDebitNote() { return Sales("TelroNex.Invoicing.Sales.DebitNote.DebitNoteCommand", "salesDebitNote"); }

        /// <summary>
        /// Five purchase document factories, built through Purchase.
        /// </summary>
        public static InvoicingDocumentSpec PurchaseOrder() { return Purchase("TelroNex.Invoicing.Purchase.PurchaseOrder.PurchaseOrderCommand", "purchaseOrder"); }
        public static InvoicingDocumentSpec GoodsReceivedNote() { return Purchase("TelroNex.Invoicing.Purchase.GoodsReceivedNote.GoodsReceivedNoteCommand", "goodsReceivedNote"); }
        public static InvoicingDocumentSpec PurchaseInvoice() { return Purchase("TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand", "purchaseInvoice"); }
        public static InvoicingDocumentSpec PurchaseReturn() { return Purchase("TelroNex.Invoicing.Purchase.PurchaseReturn.PurchaseReturnCommand", "purchaseReturn"); }
        public static InvoicingDocumentSpec CashPurchase() { return Purchase("TelroNex.Invoicing.Purchase.CashPurchase.CashPurchaseCommand", "cashPurchase"); }

        private static InvoicingDocumentSpec Sales(string commandTypeName, string resultName)
        {
            return new InvoicingDocumentSpec
            {
                CommandTypeName = commandTypeName,
                ResultName = resultName,
                PartyProperty = "DebtorCode",
                PartyCommandName = "debtorCode",
                IsPurchase = false,
                RequiresExplicitItemAccount = false
            };
        }

        /// <summary>
        /// RequiresExplicitItemAccount is worked out by comparing resultName strings.
        /// PurchaseInvoice() passes "purchaseInvoice", giving true; PurchaseReturn() passes
        /// "purchaseReturn", giving false. Renaming either of those two result keys silently
        /// changes the flag.
        /// </summary>
        private static InvoicingDocumentSpec Purchase(string commandTypeName, string resultName)
        {
            return new InvoicingDocumentSpec
            {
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
    /// Two fixed stock documents. Their command type and result key pairs are the same strings
    /// ForCommandType returns for "stock-receive" and "stock-issue", so keep them in step.
    /// </summary>
    private sealed class StockDocumentSpec
    {
        public string CommandTypeName;
        public string ResultName;

        public static StockDocumentSpec Receive() { return new StockDocumentSpec { CommandTypeName = "TelroNex.Stock.StockReceive.StockReceiveCommand", ResultName = "stockReceive" }; }
        public static StockDocumentSpec Issue() { return new StockDocumentSpec { CommandTypeName = "TelroNex.Stock.StockIssue.StockIssueCommand", ResultName = "stockIssue" }; }
    }

    /// <summary>
    /// Adds the name of the cost property to the command type and result key. Assembly and
    /// AssemblyOrder both use "AssemblyCost", while Disassembly uses "DisassemblyCost". The command
    /// strings match ForCommandType's assembly entries.
    /// </summary>
    private sealed class ManufacturingStockDocumentSpec
    {
        public string CommandTypeName;
        public string ResultName;
        public string CostPropertyName;

        public static ManufacturingStockDocumentSpec Assembly() { return new ManufacturingStockDocumentSpec { CommandTypeName = "TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand", ResultName = "stockAssembly", CostPropertyName = "AssemblyCost" }; }
        public static ManufacturingStockDocumentSpec AssemblyOrder() { return new ManufacturingStockDocumentSpec { CommandTypeName = "TelroNex.Manufacturing.StockAssemblyOrder.StockAssemblyOrderCommand", ResultName = "stockAssemblyOrder", CostPropertyName = "AssemblyCost" }; }
        public static ManufacturingStockDocumentSpec Disassembly() { return new ManufacturingStockDocumentSpec { CommandTypeName = "TelroNex.Manufacturing.StockDisassembly.StockDisassemblyCommand", ResultName = "stockDisassembly", CostPropertyName = "DisassemblyCost" }; }
    }

    private sealed class StockWriteOperationSpec
    {
        public string CommandTypeName;
        public string ResultName;

        /// <summary>
        /// Normalises commandType, strips an optional prefix, then matches the remainder against
        /// eleven fixed kebab-case names. For example, " Stock-Take " with prefix null becomes
        /// "stock-take" and maps to StockTake. "SDK-stock-issue" with prefix "sdk-" becomes
        /// "stock-issue".
        /// </summary>
        public static StockWriteOperationSpec ForCommandType(string commandType, string prefix)
        {
            // A null commandType becomes an empty string, and surrounding whitespace and case are
            // removed before any comparison.
            string value = (commandType ?? "").Trim().ToLowerInvariant();
            // The prefix is stripped once, only when it is non-empty and begins the value
            // (ignoring case). Neither the prefix nor the remainder is trimmed, so "sdk-
            // stock-take" with prefix "sdk-" leaves " stock-take" and falls through to the throw.
            if (!string.IsNullOrEmpty(prefix) && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                value = value.Substring(prefix.Length);
            // Each check is an exact equality test, so their order does not matter;
            // "stock-assembly-order" is never caught by the "stock-assembly" check.
            if (value == "stock-adjustment")
                return Spec("TelroNex.Stock.StockAdjustment.StockAdjustmentCommand", "stockAdjustment");
            if (value == "stock-receive")
                return Spec("TelroNex.Stock.StockReceive.StockReceiveCommand", "stockReceive");
            if (value == "stock-issue")
                return Spec("TelroNex.Stock.StockIssue.StockIssueCommand", "stockIssue");
            if (value == "stock-transfer")
                return Spec("TelroNex.Stock.StockTransfer.StockTransferCommand", "stockTransfer");
            // The result key is spelled "stockUomConversion", although the command type spells it
            // "UOM".
            if (value == "stock-uom-conversion")
                return Spec("TelroNex.Stock.StockUOMConversion.StockUOMConversionCommand", "stockUomConversion");
            if (value == "stock-take")
                return Spec("TelroNex.Stock.StockTake.StockTakeCommand", "stockTake");
            if (value == "stock-write-off")
                return Spec("TelroNex.Stock.StockWriteOff.StockWriteOffCommand", "stockWriteOff");
            if (value == "stock-update-cost")
                return Spec("TelroNex.Stock.StockUpdateCost.StockUpdateCostCommand", "stockUpdateCost");
            // The last three names map to manufacturing command types rather than stock ones.
            if (value == "stock-assembly")
                return Spec("TelroNex.Manufacturing.StockAssembly.StockAssemblyCommand", "stockAssembly");
            if (value == "stock-assembly-order")
                return Spec("TelroNex.Manufacturing.StockAssemblyOrder.StockAssemblyOrderCommand", "stockAssemblyOrder");
            if (value == "stock-disassembly")
                return Spec("TelroNex.Manufacturing.StockDisassembly.StockDisassemblyCommand", "stockDisassembly");
            // Reached for any unmatched value, including null, empty or whitespace input. The
            // message carries the caller's original string, not the normalised one.
            throw new InvalidOperationException("Unsupported stock write command: " + commandType);
        }

        private static StockWriteOperationSpec Spec(string commandTypeName, string resultName)
        {
            return new StockWriteOperationSpec { CommandTypeName = commandTypeName, ResultName = resultName };
        }
    }

    /// <summary>
    /// Describes one stock master-data kind. It holds the four list, get, create and update command
    /// names, the SDK member names for creating, fetching, saving and reading the table, and a
    /// column-to-command-key field map.
    /// </summary>
    private sealed class StockMaintenanceSpec
    {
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
        /// Alternative command keys that supply the record code, e.g. "code", "itemGroup" or
        /// "group" for item groups.
        /// </summary>
        public string[] CodeCommandNames;
        /// <summary>
        /// "LoadDefaultAccounts" for item groups; an empty string for types, brands and categories.
        /// </summary>
        public string LoadDefaultsMethodName;
        public StockMaintenanceFieldSpec[] Fields;

        /// <summary>
        /// Scans Specs in order and returns the first entry whose list, get, create or update name
        /// equals commandType. The comparison is an ordinal, case-sensitive == with no trimming:
        /// "get-stock-item-brand" finds the brand spec, while "Get-Stock-Item-Brand" or null
        /// returns null. The result is the shared table instance, not a copy.
        /// </summary>
        public static StockMaintenanceSpec ForCommand(string commandType)
        {
            foreach (StockMaintenanceSpec spec in Specs)
            {
                if (spec.ListCommand == commandType || spec.GetCommand == commandType || spec.CreateCommand == commandType || spec.UpdateCommand == commandType)
                    return spec;
            }
            return null;
        }

        /// <summary>
        /// Stores both arrays exactly as passed. When CommonStockSetupFields() is passed as a
        /// single array, C# uses that array directly as the params array.
        /// </summary>
        private static StockMaintenanceSpec Sdk(string listCommand, string getCommand, string createCommand, string updateCommand, string resultName, string commandTypeName, string newMethodName, string getMethodName, string saveMethodName, string tablePropertyName, string codeColumnName, string[] codeCommandNames, string loadDefaultsMethodName, params StockMaintenanceFieldSpec[] fields)
        {
            return new StockMaintenanceSpec
            {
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
        /// The first argument is the column name, and the rest are the accepted command keys. For
        /// example, Desc2 takes "desc2" or "description2".
        /// </summary>
        private static StockMaintenanceFieldSpec Field(string columnName, params string[] commandNames)
        {
            return new StockMaintenanceFieldSpec { ColumnName = columnName, CommandNames = commandNames };
        }

        /// <summary>
        /// Returns a new array on each call, so the type, brand and category specs each hold their
        /// own array with identical content.
        /// </summary>
        private static StockMaintenanceFieldSpec[] CommonStockSetupFields()
        {
            return new[]
            {
                Field("ShortCode", "shortCode"),
                Field("Description", "description"),
                Field("Desc2", "desc2", "description2"),
                Field("Note", "note")
            };
        }

        /// <summary>
        /// The table ForCommand scans. Every command name appears in only one entry, so the first
        /// match is also the only match. Adding an entry that reuses a name would shadow it,
        /// depending on position.
        /// </summary>
        private static readonly StockMaintenanceSpec[] Specs = new[]
        {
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
            Sdk("list-stock-item-types", "get-stock-item-type", "create-stock-item-type", "update-stock-item-type", "stockItemTypes", "TelroNex.Stock.ItemType.ItemTypeCommand", "NewItemType", "GetItemType", "SaveItemType", "ItemTypeTable", "ItemType", new[] { "code", "itemType", "type" }, "", CommonStockSetupFields()),
            Sdk("list-stock-item-brands", "get-stock-item-brand", "create-stock-item-brand", "update-stock-item-brand", "stockItemBrands", "TelroNex.Stock.ItemBrand.ItemBrandCommand", "NewItemBrand", "GetItemBrand", "SaveItemBrand", "ItemBrandTable", "ItemBrand", new[] { "code", "itemBrand", "brand" }, "", CommonStockSetupFields()),
            Sdk("list-stock-item-categories", "get-stock-item-category", "create-stock-item-category", "update-stock-item-category", "stockItemCategories", "TelroNex.Stock.ItemCategory.ItemCategoryCommand", "NewItemCategory", "GetItemCategory", "SaveItemCategory", "ItemCategoryTable", "ItemCategory", new[] { "code", "itemCategory", "category" }, "", CommonStockSetupFields())
        };
    }

    /// <summary>
    /// Pairs one column name with the command keys that can supply its value.
    /// </summary>
    private sealed class StockMaintenanceFieldSpec
    {
        public string ColumnName;
        public string[] CommandNames;
    }

    private sealed partial class TaxMaintenanceSpec
    {
        /// <summary>
        /// Must be assigned before ForCommand runs, because a foreach over a null array throws
        /// NullReferenceException.
        /// </summary>
        private static readonly TaxMaintenanceSpec[] Specs;

        public string ListCommand;
        public string GetCommand;
        public string CreateCommand;
        public string UpdateCommand;
        public string ResultName;
        public string CommandTypeName;
        public string LoadMethodName;
        public string NewMethodName;
        public string GetMethodName;
        public string SaveMethodName;
        public string TablePropertyName;
        public string CodeColumnName;
        public string[] CodeCommandNames;
        /// <summary>
        /// LookupColumns are set by both factories. ReadSqlCandidates is filled only by ReadOnly
        /// and is an empty, non-null array for Sdk specs.
        /// </summary>
        public string[] LookupColumns;
        public GeneralMaintenanceFieldSpec[] Fields;
        public string[] ReadSqlCandidates;
        /// <summary>
        /// True only for specs built by ReadOnly, which also supply GuardReason; Sdk sets it to
        /// false and the reason to an empty string.
        /// </summary>
        public bool Guarded;
        public string GuardReason;

        /// <summary>
        /// ReadOnly never sets CommandTypeName, so its specs report the fixed lookup label. Sdk
        /// specs report their command type unless it was passed as null or empty.
        /// </summary>
        public string Source
        {
            get { return string.IsNullOrEmpty(CommandTypeName) ? "TelroNex DBSetting.GetDataTable read-only lookup" : CommandTypeName; }
        }

        /// <summary>
        /// Same first-match, ordinal, case-sensitive scan as StockMaintenanceSpec.ForCommand. It
        /// returns a shared instance, or null when nothing matches.
        /// </summary>
        public static TaxMaintenanceSpec ForCommand(string commandType)
        {
            foreach (TaxMaintenanceSpec spec in Specs)
            {
                if (spec.ListCommand == commandType || spec.GetCommand == commandType || spec.CreateCommand == commandType || spec.UpdateCommand == commandType)
                    return spec;
            }
            return null;
        }

        /// <summary>
        /// Keeps the create and update names so ForCommand still resolves those commands to this
        /// spec, which Guarded marks as read-only. Fields is an empty array, and the command type
        /// and SDK member names stay null. The SQL candidates are kept in the order given.
        /// </summary>
        private static TaxMaintenanceSpec ReadOnly(
            string listCommand,
            string getCommand,
            string createCommand,
            string updateCommand,
            string resultName,
            string codeColumnName,
            string[] codeCommandNames,
            string[] lookupColumns,
            string guardReason,
            params string[] readSqlCandidates)
        {
            return new TaxMaintenanceSpec
            {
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
        /// Unguarded spec built from SDK member names. ReadSqlCandidates is a zero-length array
        /// rather than null, so callers can iterate it without a null check.
        /// </summary>
        private static TaxMaintenanceSpec Sdk(
            string listCommand,
            string getCommand,
            string createCommand,
            string updateCommand,
            string resultName,
            string commandTypeName,
            string loadMethodName,
            string newMethodName,
            string getMethodName,
            string saveMethodName,
            string tablePropertyName,
            string codeColumnName,
            string[] codeCommandNames,
            string[] lookupColumns,
            params GeneralMaintenanceFieldSpec[] fields)
        {
            return new TaxMaintenanceSpec
            {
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
