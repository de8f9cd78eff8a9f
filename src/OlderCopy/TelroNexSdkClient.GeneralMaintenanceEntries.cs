/*
 * Holds fixed lookup data for reading invoices and for general maintenance records.
 * OntologyInvoiceSpec.For maps one of four invoice-line command names to table, party-column, type
 * and method names, and derives the report type and a source-method description from them. The
 * static constructor of GeneralMaintenanceSpec builds Specs once, before the type is first used.
 * Each entry pairs command names and a result key with a key column, the input names accepted for
 * that key, and the fields that can be written. OntologySourceDefinition and
 * OntologyTargetCapability are read-only holders of names and flags.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Describes one invoice source. Every instance comes from New, reached through For, so the
    /// derived fields always agree with TypeName, LoadMethod and Invoicing.
    /// </summary>
    private sealed class OntologyInvoiceSpec
    {
        public string Module;
        public string Document;
        /// <summary>
        /// Header table of the source, for example IV for sales invoices and ARInvoice for AR
        /// invoices.
        /// </summary>
        public string MasterTable;
        /// <summary>
        /// Line table for the same source, named as the header table plus DTL.
        /// </summary>
        public string DetailTable;
        /// <summary>
        /// Column naming the trading party: DebtorCode for sales and AR, CreditorCode for purchase
        /// and AP.
        /// </summary>
        public string PartyColumn;
        public string TypeName;
        /// <summary>
        /// Empty for the two sources with Invoicing set; they are read through LoadAllMasterData
        /// and the listing report instead.
        /// </summary>
        public string LoadMethod;
        /// <summary>
        /// Text built by New that names the type and method(s) used to load data, joined with " + "
        /// when two are involved.
        /// </summary>
        public string SourceMethod;
        /// <summary>
        /// Set only when Invoicing is true; otherwise an empty string.
        /// </summary>
        public string ReportTypeName;
        /// <summary>
        /// True for the sales and purchase sources, false for AR and AP.
        /// </summary>
        public bool Invoicing;

        /// <summary>
        /// Compares commandType against four exact, case-sensitive names and returns a new spec on
        /// each call. Any other value, including null or a different letter case, throws
        /// ArgumentException with the value appended to the message.
        /// </summary>
        public static OntologyInvoiceSpec For(string commandType)
        {
            // The empty load method and true Invoicing flag make New derive a listing report type
            // from the command type.
            if (commandType == "read-sales-invoice-lines") return New("Sales", "sales-invoice", "IV", "IVDTL", "DebtorCode", "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand", "", true);
            if (commandType == "read-purchase-invoice-lines") return New("Purchase", "purchase-invoice", "PI", "PIDTL", "CreditorCode", "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand", "", true);
            // The AR and AP sources name a data-access type and a load method, and have no report
            // type.
            if (commandType == "read-ar-invoice-lines") return New("AR", "ar-invoice", "ARInvoice", "ARInvoiceDTL", "DebtorCode", "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess", "LoadARInvoiceData", false);
            if (commandType == "read-ap-invoice-lines") return New("AP", "ap-invoice", "APInvoice", "APInvoiceDTL", "CreditorCode", "TelroNex.ARAP.APInvoice.APInvoiceDataAccess", "LoadAPInvoiceData", false);
            throw new ArgumentException("Unsupported SDK ontology invoice source: " + commandType);
        }

        /// <summary>
        /// Takes the raw names and fills the two derived fields; callers pass an empty loadMethod
        /// exactly when invoicing is true.
        /// </summary>
        private static OntologyInvoiceSpec New(string module, string document, string masterTable, string detailTable, string partyColumn, string typeName, string loadMethod, bool invoicing)
        {
            // String.Replace changes every occurrence, not just the suffix. For sales,
            // "...Sales.Invoice.InvoiceCommand" gives the report type
            // "...Sales.Invoice.InvoiceListingReport" and SourceMethod
            // "...InvoiceCommand.LoadAllMasterData + ...InvoiceListingReport.GetReportDataSource".
            // For AR, "LoadARInvoiceData" becomes "LoadARInvoiceMasterDetailData", so SourceMethod
            // is "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess.LoadARInvoiceMasterDetailData".
            return new OntologyInvoiceSpec
            {
                Module = module,
                Document = document,
                MasterTable = masterTable,
                DetailTable = detailTable,
                PartyColumn = partyColumn,
                TypeName = typeName,
                LoadMethod = loadMethod,
                Invoicing = invoicing,
                ReportTypeName = invoicing ? typeName.Replace("Command", "ListingReport") : "",
                SourceMethod = typeName + (invoicing ? ".LoadAllMasterData + " + typeName.Replace("Command", "ListingReport") + ".GetReportDataSource" : "." + loadMethod.Replace("Data", "MasterDetailData"))
            };
        }
    }

    private sealed partial class GeneralMaintenanceSpec
    {
        /// <summary>
        /// Runs once per application domain, before the first access to the type, and fills Specs
        /// with 15 entries. Account types is the only ReadOnly entry: it has a list command and a
        /// SELECT, with no create or update command. Credit terms is the only TermsSdk entry: it
        /// has three commands, a SELECT and field mappings. The other 13 are Sdk entries with list,
        /// create and update command names, a result key, a type name, five method names, a table
        /// name, a key column, key aliases and fields. Each command name appears in exactly one
        /// entry.
        /// </summary>
        static GeneralMaintenanceSpec()
        {
            // In each Field call the first argument is a column name. For credit terms these match
            // the columns of its SELECT; the remaining arguments are the input names accepted for
            // that column. Several entries accept more than one name for one column, such as
            // "phone" or "phone1" for Phone1.
            Specs = new[]
            {
                ReadOnly("list-general-account-types", "generalAccountTypes", "AccType",
                    new[] { "code", "accType", "accountType" },
                    "SELECT AccType, Description, Desc2, IsBSType, IsSystemType FROM AccType ORDER BY AccType"),
                TermsSdk("list-general-credit-terms", "create-general-credit-term", "update-general-credit-term", "generalCreditTerms", "DisplayTerm",
                    new[] { "code", "displayTerm", "creditTerm", "term" },
                    "SELECT DisplayTerm, Terms, TermType, TermDays, DiscountDays, DiscountPercent FROM Terms ORDER BY DisplayTerm",
                    GeneralMaintenanceFieldSpec.Field("Terms", "terms", "description"),
                    GeneralMaintenanceFieldSpec.Field("TermType", "termType"),
                    GeneralMaintenanceFieldSpec.Field("TermDays", "termDays", "days"),
                    GeneralMaintenanceFieldSpec.Field("DiscountDays", "discountDays"),
                    GeneralMaintenanceFieldSpec.Field("DiscountPercent", "discountPercent")),
                Sdk("list-general-addresses", "create-general-address", "update-general-address", "generalAddresses",
                    "TelroNex.GeneralMaint.Address.AddressCommand", "LoadDataTableAddress", "NewAddress", "GetAddress", "SaveAddress", "AddressMaintenanceTable",
                    "Name", new[] { "code", "addressName", "name" },
                    GeneralMaintenanceFieldSpec.Field("Address1", "address1"),
                    GeneralMaintenanceFieldSpec.Field("Address2", "address2"),
                    GeneralMaintenanceFieldSpec.Field("Address3", "address3"),
                    GeneralMaintenanceFieldSpec.Field("Address4", "address4"),
                    GeneralMaintenanceFieldSpec.Field("PostCode", "postCode", "postcode"),
                    GeneralMaintenanceFieldSpec.Field("Contact", "contact"),
                    GeneralMaintenanceFieldSpec.Field("Phone1", "phone", "phone1"),
                    GeneralMaintenanceFieldSpec.Field("Phone2", "phone2"),
                    GeneralMaintenanceFieldSpec.Field("Fax1", "fax", "fax1"),
                    GeneralMaintenanceFieldSpec.Field("Fax2", "fax2")),
                Sdk("list-general-areas", "create-general-area", "update-general-area", "generalAreas",
                    "TelroNex.GeneralMaint.Area.AreaCommand", "LoadDataTableArea", "NewArea", "GetArea", "SaveArea", "AreaMaintenanceTable",
                    "AreaCode", new[] { "code", "areaCode" },
                    GeneralMaintenanceFieldSpec.Field("Description", "description"),
                    GeneralMaintenanceFieldSpec.Field("Desc2", "desc2", "description2")),
                Sdk("list-general-cn-types", "create-general-cn-type", "update-general-cn-type", "generalCnTypes",
                    "TelroNex.GeneralMaint.CNType.CreditNoteTypeCommand", "LoadBrowseTable", "NewCreditNoteType", "GetCreditNoteType", "SaveCreditNoteType", "CreditNoteTypeTable",
                    "CNType", new[] { "code", "cnType" }, CommonDescriptionFields()),
                Sdk("list-general-creditor-types", "create-general-creditor-type", "update-general-creditor-type", "generalCreditorTypes",
                    "TelroNex.GeneralMaint.CreditorType.CreditorTypeCommand", "LoadBrowseTable", "NewCreditorType", "GetCreditorType", "SaveCreditorType", "CreditorTypeTable",
                    "CreditorType", new[] { "code", "creditorType" }, CommonDescriptionFields()),
                Sdk("list-general-currencies", "create-general-currency", "update-general-currency", "generalCurrencies",
                    "TelroNex.GeneralMaint.Currency.CurrencyCommand", "LoadBrowseTable", "NewCurrency", "GetCurrency", "SaveCurrency", "CurrencyTable",
                    "CurrencyCode", new[] { "code", "currencyCode" },
                    GeneralMaintenanceFieldSpec.Field("CurrencySymbol", "currencySymbol", "symbol"),
                    GeneralMaintenanceFieldSpec.Field("CurrencyWord", "currencyWord"),
                    GeneralMaintenanceFieldSpec.Field("CurrencyWord2", "currencyWord2"),
                    GeneralMaintenanceFieldSpec.Field("BankBuyRate", "bankBuyRate"),
                    GeneralMaintenanceFieldSpec.Field("BankSellRate", "bankSellRate"),
                    GeneralMaintenanceFieldSpec.Field("FCGainAccount", "fcGainAccount"),
                    GeneralMaintenanceFieldSpec.Field("FCLossAccount", "fcLossAccount"),
                    GeneralMaintenanceFieldSpec.Field("GainLossJournalType", "gainLossJournalType")),
                Sdk("list-general-debtor-types", "create-general-debtor-type", "update-general-debtor-type", "generalDebtorTypes",
                    "TelroNex.GeneralMaint.DebtorType.DebtorTypeCommand", "LoadBrowseTable", "NewDebtorType", "GetDebtorType", "SaveDebtorType", "DebtorTypeTable",
                    "DebtorType", new[] { "code", "debtorType" }, CommonDescriptionFields()),
                Sdk("list-general-dn-types", "create-general-dn-type", "update-general-dn-type", "generalDnTypes",
                    "TelroNex.GeneralMaint.DNType.DebitNoteTypeCommand", "LoadBrowseTable", "NewDebitNoteType", "GetDebitNoteType", "SaveDebitNoteType", "DNTypeTable",
                    "DNType", new[] { "code", "dnType" }, CommonDescriptionFields()),
                Sdk("list-general-payment-methods", "create-general-payment-method", "update-general-payment-method", "generalPaymentMethods",
                    "TelroNex.GeneralMaint.PaymentMethod.PaymentMethodCommand", "LoadBrowseTable", "NewPaymentMethod", "GetPaymentMethod", "SavePaymentMethod", "PaymentMethodTable",
                    "PaymentMethod", new[] { "code", "paymentMethod" },
                    GeneralMaintenanceFieldSpec.Field("PaymentType", "paymentType"),
                    GeneralMaintenanceFieldSpec.Field("PaymentBy", "paymentBy"),
                    GeneralMaintenanceFieldSpec.Field("JournalType", "journalType"),
                    GeneralMaintenanceFieldSpec.Field("BankAccount", "bankAccount"),
                    GeneralMaintenanceFieldSpec.Field("BankChargeAccount", "bankChargeAccount"),
                    GeneralMaintenanceFieldSpec.Field("BankChargePercent", "bankChargePercent"),
                    GeneralMaintenanceFieldSpec.Field("MinBankCharge", "minBankCharge"),
                    GeneralMaintenanceFieldSpec.Field("ODLimit", "odLimit"),
                    GeneralMaintenanceFieldSpec.Field("NextChequeNo", "nextChequeNo"),
                    GeneralMaintenanceFieldSpec.Field("AcceptChequeNo", "acceptChequeNo"),
                    GeneralMaintenanceFieldSpec.Field("MergeBankChargeTrans", "mergeBankChargeTrans"),
                    GeneralMaintenanceFieldSpec.Field("IsActive", "isActive")),
                Sdk("list-general-price-categories", "create-general-price-category", "update-general-price-category", "generalPriceCategories",
                    "TelroNex.GeneralMaint.PriceCategory.PriceCategoryCommand", "LoadBrowseTable", "NewPriceCategory", "GetPriceCategory", "SavePriceCategory", "PriceCategoryTable",
                    "PriceCategory", new[] { "code", "priceCategory" },
                    GeneralMaintenanceFieldSpec.Field("Description", "description"),
                    GeneralMaintenanceFieldSpec.Field("DiscountPercent", "discountPercent"),
                    GeneralMaintenanceFieldSpec.Field("DetailDiscount", "detailDiscount"),
                    GeneralMaintenanceFieldSpec.Field("MarkupRatio", "markupRatio")),
                Sdk("list-general-projects", "create-general-project", "update-general-project", "generalProjects",
                    "TelroNex.GeneralMaint.Project.ProjectDeptCommand", "LoadBrowseTable", "NewProject", "GetProject", "SaveProject", "ProjectTable",
                    "ProjNo", new[] { "code", "projectNo", "projNo" }, true,
                    GeneralMaintenanceFieldSpec.Field("ParentProjNo", "parentProjectNo", "parentProjNo", "parentCode"),
                    GeneralMaintenanceFieldSpec.Field("Description", "description"),
                    GeneralMaintenanceFieldSpec.Field("Desc2", "desc2", "description2"),
                    GeneralMaintenanceFieldSpec.Field("IsActive", "isActive")),
                Sdk("list-general-purchase-agents", "create-general-purchase-agent", "update-general-purchase-agent", "generalPurchaseAgents",
                    "TelroNex.GeneralMaint.PurchaseAgent.PurchaseAgentCommand", "LoadBrowseTable", "NewPurchaseAgent", "GetPurchaseAgent", "SavePurchaseAgent", "PurchaseAgentTable",
                    "PurchaseAgent", new[] { "code", "purchaseAgent" }, CommonDescriptionFieldsWithSignature()),
                Sdk("list-general-sales-agents", "create-general-sales-agent", "update-general-sales-agent", "generalSalesAgents",
                    "TelroNex.GeneralMaint.SalesAgent.SalesAgentCommand", "LoadBrowseTable", "NewSalesAgent", "GetSalesAgent", "SaveSalesAgent", "SalesAgentTable",
                    "SalesAgent", new[] { "code", "salesAgent" },
                    GeneralMaintenanceFieldSpec.Field("Description", "description"),
                    GeneralMaintenanceFieldSpec.Field("Desc2", "desc2", "description2"),
                    GeneralMaintenanceFieldSpec.Field("EmailAddress", "emailAddress", "email"),
                    GeneralMaintenanceFieldSpec.Field("ApproverEmailAddress", "approverEmailAddress")),
                Sdk("list-general-shipping-methods", "create-general-shipping-method", "update-general-shipping-method", "generalShippingMethods",
                    "TelroNex.GeneralMaint.ShippingMethod.ShippingMethodCommand", "LoadBrowseTable", "NewShippingMethod", "GetShippingMethod", "SaveShippingMethod", "ShippingMethodTable",
                    "ShippingMethod", new[] { "code", "shippingMethod" },
                    GeneralMaintenanceFieldSpec.Field("Description", "description"),
                    GeneralMaintenanceFieldSpec.Field("IsActive", "isActive"))
            };
        }
    }

    /// <summary>
    /// Read-only bundle of names for one data source, plus a flag telling whether a period is
    /// required.
    /// </summary>
    private sealed class OntologySourceDefinition
    {
        /// <summary>
        /// Four names declared together; like the other fields they can only be set by the
        /// constructor.
        /// </summary>
        public readonly string SourceType, Module, Kind, NativeCommand;
        public readonly string SourceMethod;
        public readonly bool PeriodRequired;
        /// <summary>
        /// Assigns each argument to its field with no checks, so null or empty values are stored as
        /// given.
        /// </summary>
        public OntologySourceDefinition(string sourceType, string module, string kind, string nativeCommand, bool periodRequired, string sourceMethod)
        {
            SourceType = sourceType; Module = module; Kind = kind; NativeCommand = nativeCommand; PeriodRequired = periodRequired; SourceMethod = sourceMethod;
        }
    }

    private sealed partial class OntologyTargetCapability
    {
        /// <summary>
        /// Five capability flags. Being readonly, they can only be set at declaration or in a
        /// constructor; any flag left unset reads as false.
        /// </summary>
        public readonly bool Transactional, Entity, Item, Document, DocumentRequired;
    }
}
