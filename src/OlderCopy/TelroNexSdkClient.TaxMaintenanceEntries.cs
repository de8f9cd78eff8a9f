/*
 * Declares the tax-related maintenance specs as static data and turns a flat command's delivery
 * fields into branch records. Four spec entries are built through the Sdk factory, one each for
 * tax types, tax entities, tariff codes and withholding tax codes. CommandObjectList first passes
 * on any branch objects the command already lists under "branches". Only when there are none, and
 * the command carries at least one delivery or branch field, does it build a single branch from
 * the command's top-level fields. Both members are static and share no state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO.Compression;

internal sealed partial class TelroNexSdkClient
{
    private sealed partial class TaxMaintenanceSpec
    {
        /// <summary>
        /// Holds one entry per maintained record kind, and the array order is the order they are
        /// declared in. Each entry names four operations, a collection name, a command type, four
        /// method names, a table and a key column. Then come two arrays of alternative names, one
        /// of camelCase request keys and one of column names. Each trailing Field call pairs a
        /// column name with the request keys accepted for it. For example, "TaxRate" can be
        /// supplied as "taxRate", "rate" or "percentage", and several entries reuse a short key
        /// such as "accountNo" or "description".
        /// </summary>
        private static readonly TaxMaintenanceSpec[] Specs = new[]
        {
            Sdk(
                "list-tax-types",
                "get-tax-type",
                "create-tax-type",
                "update-tax-type",
                "taxTypes",
                "TelroNex.Tax.TaxCodeMaintenance.TaxCodeCommand",
                "LoadBrowseTable",
                "NewTaxCode",
                "GetTaxCode",
                "SaveTaxCode",
                "TaxCodeTable",
                "TaxCode",
                new[] { "code", "taxType", "taxCode" },
                new[] { "TaxCode", "TaxType" },
                GeneralMaintenanceFieldSpec.Field("Description", "description"),
                GeneralMaintenanceFieldSpec.Field("TaxRate", "taxRate", "rate", "percentage"),
                GeneralMaintenanceFieldSpec.Field("IsActive", "isActive"),
                GeneralMaintenanceFieldSpec.Field("IsDefault", "isDefault"),
                GeneralMaintenanceFieldSpec.Field("TaxAccNo", "taxAccNo", "accountNo"),
                GeneralMaintenanceFieldSpec.Field("GovtTaxCode", "govtTaxCode"),
                GeneralMaintenanceFieldSpec.Field("SupplyPurchase", "supplyPurchase"),
                GeneralMaintenanceFieldSpec.Field("IsZeroRate", "isZeroRate"),
                GeneralMaintenanceFieldSpec.Field("UseTrxTaxAccNo", "useTrxTaxAccNo"),
                GeneralMaintenanceFieldSpec.Field("AccountingBasis", "accountingBasis"),
                GeneralMaintenanceFieldSpec.Field("AddToCost", "addToCost")),
            Sdk(
                "list-tax-entities",
                "get-tax-entity",
                "create-tax-entity",
                "update-tax-entity",
                "taxEntities",
                "TelroNex.Tax.TaxEntityMaintenance.TaxEntityCommand",
                "LoadDataTable",
                "New",
                "Edit",
                "Save",
                "TaxEntityTable",
                "TaxEntityID",
                new[] { "code", "taxEntityID", "taxEntityId", "id", "name", "companyName" },
                new[] { "TaxEntityID", "TaxEntityId", "EntityID", "EntityId", "Name", "CompanyName" },
                GeneralMaintenanceFieldSpec.Field("Name", "name", "companyName"),
                GeneralMaintenanceFieldSpec.Field("TIN", "tin"),
                GeneralMaintenanceFieldSpec.Field("TaxBranchID", "taxBranchID", "taxBranchId"),
                GeneralMaintenanceFieldSpec.Field("IdentityNo", "identityNo", "registrationNo", "brn"),
                GeneralMaintenanceFieldSpec.Field("TradeName", "tradeName"),
                GeneralMaintenanceFieldSpec.Field("BusinessActivityDesc", "businessActivityDesc"),
                GeneralMaintenanceFieldSpec.Field("Address", "address"),
                GeneralMaintenanceFieldSpec.Field("PostCode", "postCode"),
                GeneralMaintenanceFieldSpec.Field("Phone", "phone"),
                GeneralMaintenanceFieldSpec.Field("EmailAddress", "emailAddress", "email"),
                GeneralMaintenanceFieldSpec.Field("TaxCategory", "taxCategory"),
                GeneralMaintenanceFieldSpec.Field("TaxClassification", "taxClassification"),
                GeneralMaintenanceFieldSpec.Field("ServiceTaxRegisterNo", "serviceTaxRegisterNo"),
                GeneralMaintenanceFieldSpec.Field("SalesTaxRegisterNo", "salesTaxRegisterNo"),
                GeneralMaintenanceFieldSpec.Field("TourismTaxRegisterNo", "tourismTaxRegisterNo"),
                GeneralMaintenanceFieldSpec.Field("GSTRegisterNo", "gstRegisterNo"),
                GeneralMaintenanceFieldSpec.Field("MSICCode", "msicCode"),
                GeneralMaintenanceFieldSpec.Field("IdentityType", "identityType"),
                GeneralMaintenanceFieldSpec.Field("City", "city"),
                GeneralMaintenanceFieldSpec.Field("StateCode", "stateCode"),
                GeneralMaintenanceFieldSpec.Field("CountryCode", "countryCode")),
            Sdk(
                "list-tariff-codes",
                "get-tariff-code",
                "create-tariff-code",
                "update-tariff-code",
                "tariffCodes",
                "TelroNex.GeneralMaint.Tariff.TariffCommand",
                "LoadBrowseTable",
                "NewTariff",
                "GetTariff",
                "SaveTariff",
                "TariffTable",
                "TariffCode",
                new[] { "code", "tariffCode" },
                new[] { "TariffCode" },
                GeneralMaintenanceFieldSpec.Field("Description", "description"),
                GeneralMaintenanceFieldSpec.Field("TaxType", "taxType", "taxCode"),
                GeneralMaintenanceFieldSpec.Field("BankChargeTaxType", "bankChargeTaxType"),
                GeneralMaintenanceFieldSpec.Field("WithholdingTaxCode", "withholdingTaxCode"),
                GeneralMaintenanceFieldSpec.Field("WithholdingTaxRate", "withholdingTaxRate")),
            Sdk(
                "list-withholding-tax-codes",
                "get-withholding-tax-code",
                "create-withholding-tax-code",
                "update-withholding-tax-code",
                "withholdingTaxCodes",
                "TelroNex.Tax.WithholdingTax.WithholdingTaxCommand",
                "LoadBrowseTable",
                "NewWithholdingTax",
                "GetWithholdingTax",
                "SaveWithholdingTax",
                "WithholdingTaxTable",
                "WithholdingTaxCode",
                new[] { "code", "withholdingTaxCode" },
                new[] { "WithholdingTaxCode" },
                GeneralMaintenanceFieldSpec.Field("WithholdingTaxRate", "withholdingTaxRate", "rate"),
                GeneralMaintenanceFieldSpec.Field("WithholdingTaxAccNo", "withholdingTaxAccNo", "accountNo"),
                GeneralMaintenanceFieldSpec.Field("Description", "description"))
        };
    }

    /// <summary>
    /// Yields branch dictionaries for a command, lazily through an iterator, so nothing is read
    /// until the caller enumerates. Listed branches from the two-argument overload take priority
    /// over anything built from flat fields. When there are no listed branches and no trigger
    /// field, the sequence is empty.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> CommandObjectList(IDictionary<string, object> command)
    {
        // Records whether the "branches" list produced at least one item, so the flat-field
        // fallback below is skipped whenever it did.
        bool hasBranches = false;
        // Each item from the two-argument overload is yielded as it is, without being copied or
        // merged with the command's top-level fields.
        foreach (IDictionary<string, object> deliveryAddress in CommandObjectList(command, "branches"))
        {
            // Set before the yield, so the flag is correct even if the caller stops enumerating
            // after the first branch.
            hasBranches = true;
            yield return deliveryAddress;
        }

        // Only the listed address, post code, contact and "branchCode" keys trigger the fallback.
        // A command that has only "phone1", "emailAddress", "mobile" or a tax entity ID, for
        // instance, yields no branch at all. Several spellings are accepted, such as
        // "deliveryAddr1" and "deliverAddress1".
        if (!hasBranches && HasArapCommandAny(command,
            "deliveryAddress1", "deliverAddress1", "deliveryAddr1", "deliverAddr1", "deliveryAddr2",
            "deliverAddr2", "deliveryAddress2", "deliverAddress2", "deliveryAddr3", "deliverAddr3",
            "deliveryAddress3", "deliverAddress3", "deliveryAddr4", "deliverAddr4", "deliveryAddress4",
            "deliverAddress4", "deliveryPostCode", "deliverPostCode", "deliveryContact",
            "deliverContact", "branchCode"))
        {
            // Builds one branch, picking each value from the first of several candidate keys.
            // Delivery-prefixed keys come before general ones such as "phone1" or "email". The
            // code is looked up under "branchCode", the delivery variants and then "code", with
            // "HQ" passed ahead of the key list. The name is looked up under "branchName" and its
            // variants, with the "companyName" text passed ahead of them. For example,
            // {companyName: "Acme", deliveryAddr1: "1 Main St"} gives branchCode "HQ", branchName
            // "Acme" and address1 "1 Main St". "isActive" is always the string "true", not a
            // boolean.
            yield return new Dictionary<string, object>
            {
                { "branchCode", FirstArapCommandTextOrDefault(command, "HQ", "branchCode", "deliveryBranchCode", "deliverBranchCode", "code") },
                { "branchName", FirstArapCommandTextOrDefault(command, FirstArapCommandText(command, "companyName"), "branchName", "deliveryBranchName", "deliverBranchName") },
                { "address1", FirstArapCommandText(command, "deliveryAddress1", "deliverAddress1", "deliveryAddr1", "deliverAddr1") },
                { "address2", FirstArapCommandText(command, "deliveryAddress2", "deliverAddress2", "deliveryAddr2", "deliverAddr2") },
                { "address3", FirstArapCommandText(command, "deliveryAddress3", "deliverAddress3", "deliveryAddr3", "deliverAddr3") },
                { "address4", FirstArapCommandText(command, "deliveryAddress4", "deliverAddress4", "deliveryAddr4", "deliverAddr4") },
                { "postCode", FirstArapCommandText(command, "deliveryPostCode", "deliverPostCode", "deliveryPostcode", "deliverPostcode") },
                { "contact", FirstArapCommandText(command, "deliveryContact", "deliverContact", "contactPerson", "attention", "contact") },
                { "phone1", FirstArapCommandText(command, "deliveryPhone1", "deliverPhone1", "phone1") },
                { "phone2", FirstArapCommandText(command, "deliveryPhone2", "deliverPhone2", "phone2") },
                { "emailAddress", FirstArapCommandText(command, "deliveryEmailAddress", "deliverEmailAddress", "emailAddress", "email") },
                { "mobile", FirstArapCommandText(command, "deliveryMobile", "deliverMobile", "mobile", "mobilePhone") },
                { "taxEntityID", FirstArapCommandText(command, "deliveryTaxEntityID", "deliveryTaxEntityId", "taxEntityID", "taxEntityId") },
                { "isActive", "true" }
            };
        }
    }
}
