/*
 * Holds lookup data that describes invoice sources and general maintenance record kinds for the
 * client. OntologyInvoiceSpec turns one of four command strings into table names, a party column,
 * a type name and a derived source-method description. OntologySourceDefinition and
 * OntologyTargetCapability are plain value holders whose fields are fixed when they are
 * constructed. The static constructor of GeneralMaintenanceSpec fills Specs once, with one entry
 * per maintenance kind, built through ReadOnly, TermsSdk and Sdk calls.
 */
using System;
using System.Data;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient {
  /// <summary>
  /// Describes one invoice source. Its fields are public and writable, but in this code they are
  /// only set by New through For, so every instance comes from one of the four supported command
  /// strings.
  /// </summary>
  private sealed class OntologyInvoiceSpec {
    public string Module;
    public string Document;
    public string MasterTable;
    public string DetailTable;
    public string PartyColumn;
    public string TypeName;
    /// <summary>
    /// Set only for the non-invoicing (AR/AP) sources, where New appends it, with "Data" rewritten,
    /// to form SourceMethod. The invoicing sources pass an empty string, which New never reads
    /// because the ternary takes the other branch.
    /// </summary>
    public string LoadMethod;
    public string SourceMethod;
    /// <summary>
    /// Left empty for the AR and AP sources.
    /// </summary>
    public string ReportTypeName;
    /// <summary>
    /// Chooses which of the two SourceMethod shapes New builds and whether ReportTypeName is
    /// filled.
    /// </summary>
    public bool Invoicing;
    /// <summary>
    /// Matches by exact, case-sensitive string equality, so "Read-Sales-Invoice-Lines" or a
    /// trailing space is rejected. Null matches no branch and reaches the throw, where string
    /// concatenation turns null into an empty string in the message.
    /// </summary>
    public static OntologyInvoiceSpec For(string commandType) {
      // The sales and purchase sources go through a command type with no load method and Invoicing
      // set to true, so their report type and source method come from the type name.
      if (commandType == "read-sales-invoice-lines") return New("Sales", "sales-invoice", "IV", "IVDTL", "DebtorCode", "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand", "", true);
      if (commandType == "read-purchase-invoice-lines") return New("Purchase", "purchase-invoice", "PI", "PIDTL", "CreditorCode", "TelroNex.Invoicing.Purchase.PurchaseInvoice.PurchaseInvoiceCommand", "", true);
      // The AR and AP sources use a data-access type plus a named load method, with Invoicing
      // false.
      if (commandType == "read-ar-invoice-lines") return New("AR", "ar-invoice", "ARInvoice", "ARInvoiceDTL", "DebtorCode", "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess", "LoadARInvoiceData", false);
      if (commandType == "read-ap-invoice-lines") return New("AP", "ap-invoice", "APInvoice", "APInvoiceDTL", "CreditorCode", "TelroNex.ARAP.APInvoice.APInvoiceDataAccess", "LoadAPInvoiceData", false);
      // Any command string other than the four above ends here, so callers get an
      // ArgumentException rather than a null spec.
      throw new ArgumentException("Unsupported SDK ontology invoice source: " + commandType);
    }
    /// <summary>
    /// Builds the derived strings with string.Replace, which rewrites every occurrence. Each shown
    /// name contains "Command" or "Data" only once. Sales example: "…Sales.Invoice.InvoiceCommand"
    /// gives ReportTypeName "…Sales.Invoice.InvoiceListingReport" and SourceMethod
    /// "…InvoiceCommand.LoadAllMasterData + …InvoiceListingReport.GetReportDataSource". AR example:
    /// "LoadARInvoiceData" becomes "LoadARInvoiceMasterDetailData", giving SourceMethod
    /// "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess.LoadARInvoiceMasterDetailData".
    /// </summary>
    private static OntologyInvoiceSpec New(string module, string document, string masterTable, string detailTable, string partyColumn, string typeName, string loadMethod, bool invoicing) {
      return new OntologyInvoiceSpec {Module = module, Document = document, MasterTable = masterTable, DetailTable = detailTable, PartyColumn = partyColumn, TypeName = typeName, LoadMethod = loadMethod, Invoicing = invoicing, ReportTypeName = invoicing ? typeName.Replace("Command", "ListingReport") : "", SourceMethod = typeName + (invoicing ? ".LoadAllMasterData + " + typeName.Replace("Command", "ListingReport") + ".GetReportDataSource" : "." + loadMethod.Replace("Data", "MasterDetailData"))};
    }
  }
  /// <summary>
  /// Immutable description of one source: every field is readonly and set only in the constructor,
  /// so a shared instance cannot be changed after creation.
  /// </summary>
  private sealed class OntologySourceDefinition {
    public readonly string SourceType;
    public readonly string Module;
    public readonly string Kind;
    public readonly string NativeCommand;
    public readonly bool PeriodRequired;
    public readonly string SourceMethod;
    /// <summary>
    /// Stores each argument as given, with no null or empty checks, so a missing value surfaces
    /// only where a caller reads it.
    /// </summary>
    public OntologySourceDefinition(string sourceType, string module, string kind, string nativeCommand, bool periodRequired, string sourceMethod) {
      SourceType = sourceType; Module = module; Kind = kind; NativeCommand = nativeCommand; PeriodRequired = periodRequired; SourceMethod = sourceMethod;
    }
  }
  /// <summary>
  /// Immutable set of five capability flags, fixed at construction.
  /// </summary>
  private sealed class OntologyTargetCapability {
    public readonly bool Transactional;
    public readonly bool Entity;
    public readonly bool Item;
    public readonly bool Document;
    public readonly bool DocumentRequired;
    /// <summary>
    /// Takes the flags positionally in the order transactional, entity, item, document,
    /// documentRequired. Swapping two bool arguments compiles without error, so call sites must
    /// keep this order.
    /// </summary>
    public OntologyTargetCapability(bool transactional, bool entity, bool item, bool document, bool documentRequired) {
      Transactional = transactional; Entity = entity; Item = item; Document = document; DocumentRequired = documentRequired;
    }
  }
  private sealed partial class GeneralMaintenanceSpec {
    /// <summary>
    /// Runs once, before the first use of GeneralMaintenanceSpec, so Specs is fully built before
    /// any lookup reads it. An exception thrown here would make the type unusable for the rest of
    /// the process.
    /// </summary>
    static GeneralMaintenanceSpec() {
      // Each entry pairs a list command, and for Sdk and TermsSdk entries create and update
      // commands, with a result name, a key column and key aliases. "code" is always the first
      // alias. The Sdk entries also name a command type, its load, new, get and save methods, and
      // a table name. The account-type entry goes through ReadOnly with only a list command and a
      // fixed SQL query. Credit terms go through TermsSdk with its own query. The project entry
      // passes an extra true before its fields. Each Field call maps one column to one or more
      // input names, e.g. "Phone1" accepts "phone" or "phone1".
      Specs = new GeneralMaintenanceSpec[] {
        ReadOnly("list-general-account-types", "generalAccountTypes", "AccType", new[] {"code", "accType", "accountType"}, "SELECT AccType, Description, Desc2, IsBSType, IsSystemType FROM AccType ORDER BY AccType"),
        TermsSdk("list-general-credit-terms", "create-general-credit-term", "update-general-credit-term", "generalCreditTerms", "DisplayTerm", new[] {"code", "displayTerm", "creditTerm", "term"}, "SELECT DisplayTerm, Terms, TermType, TermDays, DiscountDays, DiscountPercent FROM Terms ORDER BY DisplayTerm", GeneralMaintenanceFieldSpec.Field("Terms", "terms", "description"), GeneralMaintenanceFieldSpec.Field("TermType", "termType"), GeneralMaintenanceFieldSpec.Field("TermDays", "termDays", "days"), GeneralMaintenanceFieldSpec.Field("DiscountDays", "discountDays"), GeneralMaintenanceFieldSpec.Field("DiscountPercent", "discountPercent")),
        Sdk("list-general-addresses", "create-general-address", "update-general-address", "generalAddresses", "TelroNex.GeneralMaint.Address.AddressCommand", "LoadDataTableAddress", "NewAddress", "GetAddress", "SaveAddress", "AddressMaintenanceTable", "Name", new[] {"code", "addressName", "name"}, GeneralMaintenanceFieldSpec.Field("Address1", "address1"), GeneralMaintenanceFieldSpec.Field("Address2", "address2"), GeneralMaintenanceFieldSpec.Field("Address3", "address3"), GeneralMaintenanceFieldSpec.Field("Address4", "address4"), GeneralMaintenanceFieldSpec.Field("PostCode", "postCode", "postcode"), GeneralMaintenanceFieldSpec.Field("Contact", "contact"), GeneralMaintenanceFieldSpec.Field("Phone1", "phone", "phone1"), GeneralMaintenanceFieldSpec.Field("Phone2", "phone2"), GeneralMaintenanceFieldSpec.Field("Fax1", "fax", "fax1"), GeneralMaintenanceFieldSpec.Field("Fax2", "fax2")),
        Sdk("list-general-areas", "create-general-area", "update-general-area", "generalAreas", "TelroNex.GeneralMaint.Area.AreaCommand", "LoadDataTableArea", "NewArea", "GetArea", "SaveArea", "AreaMaintenanceTable", "AreaCode", new[] {"code", "areaCode"}, GeneralMaintenanceFieldSpec.Field("Description", "description"), GeneralMaintenanceFieldSpec.Field("Desc2", "desc2", "description2")),
        Sdk("list-general-cn-types", "create-general-cn-type", "update-general-cn-type", "generalCnTypes", "TelroNex.GeneralMaint.CNType.CreditNoteTypeCommand", "LoadBrowseTable", "NewCreditNoteType", "GetCreditNoteType", "SaveCreditNoteType", "CreditNoteTypeTable", "CNType", new[] {"code", "cnType"}, CommonDescriptionFields()),
        Sdk("list-general-creditor-types", "create-general-creditor-type", "update-general-creditor-type", "generalCreditorTypes", "TelroNex.GeneralMaint.CreditorType.CreditorTypeCommand", "LoadBrowseTable", "NewCreditorType", "GetCreditorType", "SaveCreditorType", "CreditorTypeTable", "CreditorType", new[] {"code", "creditorType"}, CommonDescriptionFields()),
        Sdk("list-general-currencies", "create-general-currency", "update-general-currency", "generalCurrencies", "TelroNex.GeneralMaint.Currency.CurrencyCommand", "LoadBrowseTable", "NewCurrency", "GetCurrency", "SaveCurrency", "CurrencyTable", "CurrencyCode", new[] {"code", "currencyCode"}, GeneralMaintenanceFieldSpec.Field("CurrencySymbol", "currencySymbol", "symbol"), GeneralMaintenanceFieldSpec.Field("CurrencyWord", "currencyWord"), GeneralMaintenanceFieldSpec.Field("CurrencyWord2", "currencyWord2"), GeneralMaintenanceFieldSpec.Field("BankBuyRate", "bankBuyRate"), GeneralMaintenanceFieldSpec.Field("BankSellRate", "bankSellRate"), GeneralMaintenanceFieldSpec.Field("FCGainAccount", "fcGainAccount"), GeneralMaintenanceFieldSpec.Field("FCLossAccount", "fcLossAccount"), GeneralMaintenanceFieldSpec.Field("GainLossJournalType", "gainLossJournalType")),
        Sdk("list-general-debtor-types", "create-general-debtor-type", "update-general-debtor-type", "generalDebtorTypes", "TelroNex.GeneralMaint.DebtorType.DebtorTypeCommand", "LoadBrowseTable", "NewDebtorType", "GetDebtorType", "SaveDebtorType", "DebtorTypeTable", "DebtorType", new[] {"code", "debtorType"}, CommonDescriptionFields()),
        Sdk("list-general-dn-types", "create-general-dn-type", "update-general-dn-type", "generalDnTypes", "TelroNex.GeneralMaint.DNType.DebitNoteTypeCommand", "LoadBrowseTable", "NewDebitNoteType", "GetDebitNoteType", "SaveDebitNoteType", "DNTypeTable", "DNType", new[] {"code", "dnType"}, CommonDescriptionFields()),
        Sdk("list-general-payment-methods", "create-general-payment-method", "update-general-payment-method", "generalPaymentMethods", "TelroNex.GeneralMaint.PaymentMethod.PaymentMethodCommand", "LoadBrowseTable", "NewPaymentMethod", "GetPaymentMethod", "SavePaymentMethod", "PaymentMethodTable", "PaymentMethod", new[] {"code", "paymentMethod"}, GeneralMaintenanceFieldSpec.Field("PaymentType", "paymentType"), GeneralMaintenanceFieldSpec.Field("PaymentBy", "paymentBy"), GeneralMaintenanceFieldSpec.Field("JournalType", "journalType"), GeneralMaintenanceFieldSpec.Field("BankAccount", "bankAccount"), GeneralMaintenanceFieldSpec.Field("BankChargeAccount", "bankChargeAccount"), GeneralMaintenanceFieldSpec.Field("BankChargePercent", "bankChargePercent"), GeneralMaintenanceFieldSpec.Field("MinBankCharge", "minBankCharge"), GeneralMaintenanceFieldSpec.Field("ODLimit", "odLimit"), GeneralMaintenanceFieldSpec.Field("NextChequeNo", "nextChequeNo"), GeneralMaintenanceFieldSpec.Field("AcceptChequeNo", "acceptChequeNo"), GeneralMaintenanceFieldSpec.Field("MergeBankChargeTrans", "mergeBankChargeTrans"), GeneralMaintenanceFieldSpec.Field("IsActive", "isActive")),
        Sdk("list-general-price-categories", "create-general-price-category", "update-general-price-category", "generalPriceCategories", "TelroNex.GeneralMaint.PriceCategory.PriceCategoryCommand", "LoadBrowseTable", "NewPriceCategory", "GetPriceCategory", "SavePriceCategory", "PriceCategoryTable", "PriceCategory", new[] {"code", "priceCategory"}, GeneralMaintenanceFieldSpec.Field("Description", "description"), GeneralMaintenanceFieldSpec.Field("DiscountPercent", "discountPercent"), GeneralMaintenanceFieldSpec.Field("DetailDiscount", "detailDiscount"), GeneralMaintenanceFieldSpec.Field("MarkupRatio", "markupRatio")),
        Sdk("list-general-projects", "create-general-project", "update-general-project", "generalProjects", "TelroNex.GeneralMaint.Project.ProjectDeptCommand", "LoadBrowseTable", "NewProject", "GetProject", "SaveProject", "ProjectTable", "ProjNo", new[] {"code", "projectNo", "projNo"}, true, GeneralMaintenanceFieldSpec.Field("ParentProjNo", "parentProjectNo", "parentProjNo", "parentCode"), GeneralMaintenanceFieldSpec.Field("Description", "description"), GeneralMaintenanceFieldSpec.Field("Desc2", "desc2", "description2"), GeneralMaintenanceFieldSpec.Field("IsActive", "isActive")),
        Sdk("list-general-purchase-agents", "create-general-purchase-agent", "update-general-purchase-agent", "generalPurchaseAgents", "TelroNex.GeneralMaint.PurchaseAgent.PurchaseAgentCommand", "LoadBrowseTable", "NewPurchaseAgent", "GetPurchaseAgent", "SavePurchaseAgent", "PurchaseAgentTable", "PurchaseAgent", new[] {"code", "purchaseAgent"}, CommonDescriptionFieldsWithSignature()),
        Sdk("list-general-sales-agents", "create-general-sales-agent", "update-general-sales-agent", "generalSalesAgents", "TelroNex.GeneralMaint.SalesAgent.SalesAgentCommand", "LoadBrowseTable", "NewSalesAgent", "GetSalesAgent", "SaveSalesAgent", "SalesAgentTable", "SalesAgent", new[] {"code", "salesAgent"}, GeneralMaintenanceFieldSpec.Field("Description", "description"), GeneralMaintenanceFieldSpec.Field("Desc2", "desc2", "description2"), GeneralMaintenanceFieldSpec.Field("EmailAddress", "emailAddress", "email"), GeneralMaintenanceFieldSpec.Field("ApproverEmailAddress", "approverEmailAddress")),
        Sdk("list-general-shipping-methods", "create-general-shipping-method", "update-general-shipping-method", "generalShippingMethods", "TelroNex.GeneralMaint.ShippingMethod.ShippingMethodCommand", "LoadBrowseTable", "NewShippingMethod", "GetShippingMethod", "SaveShippingMethod", "ShippingMethodTable", "ShippingMethod", new[] {"code", "shippingMethod"}, GeneralMaintenanceFieldSpec.Field("Description", "description"), GeneralMaintenanceFieldSpec.Field("IsActive", "isActive"))
      };
    }
  }
}
