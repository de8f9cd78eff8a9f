/*
 * Declares the tax maintenance specs and builds branch entries from a command. The first part is a
 * static table of four specs, one each for tax types, tax entities, tariff codes and withholding
 * tax codes. The second part is an iterator that turns a command dictionary into branch
 * dictionaries. It passes on an explicit "branches" list when one has items. Otherwise, if the
 * command has any delivery or branch code key, it builds a single branch from the command's flat
 * keys. Each spec is built through Sdk, and its fields through GeneralMaintenanceFieldSpec.Field.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    private sealed partial class TaxMaintenanceSpec
    {
        /// <summary>
        /// Each entry passes the same values in the same order: four hyphenated command names, a
        /// camel-case collection name, a dotted command type name, four method names, a table name
        /// and a key column. Then come two arrays of candidate names, one camel-case and one
        /// column-style, and last the field mappings. Each Field call pairs a column name with one
        /// or more camel-case names. For example, "TaxRate" can be given as "taxRate", "rate" or
        /// "percentage". The tax entity spec lists both "ID" and "Id" spellings, so either casing
        /// is covered.
        /// </summary>
        private static readonly TaxMaintenanceSpec[] Specs = new TaxMaintenanceSpec[]
        {
            Sdk("list-tax-types", "get-tax-type", "create-tax-type", "update-tax-type",
                "taxTypes",
                "TelroNex.Tax.TaxCodeMaintenance.TaxCodeCommand",
                "LoadBrowseTable", "NewTaxCode", "GetTaxCode", "SaveTaxCode",
                "TaxCodeTable", "TaxCode",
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
            Sdk("list-tax-entities", "get-tax-entity", "create-tax-entity", "update-tax-entity",
                "taxEntities",
                "TelroNex.Tax.TaxEntityMaintenance.TaxEntityCommand",
                "LoadDataTable", "New", "Edit", "Save",
                "TaxEntityTable", "TaxEntityID",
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
            Sdk("list-tariff-codes", "get-tariff-code", "create-tariff-code", "update-tariff-code",
                "tariffCodes",
                "TelroNex.GeneralMaint.Tariff.TariffCommand",
                "LoadBrowseTable", "NewTariff", "GetTariff", "SaveTariff",
                "TariffTable", "TariffCode",
                new[] { "code", "tariffCode" },
                new[] { "TariffCode" },
                GeneralMaintenanceFieldSpec.Field("Description", "description"),
                GeneralMaintenanceFieldSpec.Field("TaxType", "taxType", "taxCode"),
                GeneralMaintenanceFieldSpec.Field("BankChargeTaxType", "bankChargeTaxType"),
                GeneralMaintenanceFieldSpec.Field("WithholdingTaxCode", "withholdingTaxCode"),
                GeneralMaintenanceFieldSpec.Field("WithholdingTaxRate", "withholdingTaxRate")),
            Sdk("list-withholding-tax-codes", "get-withholding-tax-code", "create-withholding-tax-code", "update-withholding-tax-code",
                "withholdingTaxCodes",
                "TelroNex.Tax.WithholdingTax.WithholdingTaxCommand",
                "LoadBrowseTable", "NewWithholdingTax", "GetWithholdingTax", "SaveWithholdingTax",
                "WithholdingTaxTable", "WithholdingTaxCode",
                new[] { "code", "withholdingTaxCode" },
                new[] { "WithholdingTaxCode" },
                GeneralMaintenanceFieldSpec.Field("WithholdingTaxRate", "withholdingTaxRate", "rate"),
                GeneralMaintenanceFieldSpec.Field("WithholdingTaxAccNo", "withholdingTaxAccNo", "accountNo"),
                GeneralMaintenanceFieldSpec.Field("Description", "description"))
        };
    }

    /// <summary>
    /// This is an iterator, so nothing is read from the command until a caller enumerates it. Each
    /// new enumeration reads the command again. A command yields either every item of its
    /// "branches" list or at most one built branch, never both.
    /// </summary>
    private static IEnumerable<IDictionary<string, object>> BranchSdkEntries(IDictionary<string, object> command)
    {
        // The flag records whether the branches list produced anything. This is needed because an
        // iterator cannot ask the sequence whether it is empty before looping over it. With the
        // flag, an empty "branches" list also falls through to the built branch.
        var yielded = false;
        foreach (var branch in CommandObjectList(command, "branches"))
        {
            yielded = true;
            yield return branch;
        }
        // Only the address, post code, contact and branchCode keys listed here trigger the built
        // branch. A command that carries only delivery phone, email, mobile, tax entity or "code"
        // keys yields nothing. This holds even though those keys are read below once a branch is
        // built.
        if (!yielded && HasArapCommandAny(command, "deliveryAddress1", "deliverAddress1", "deliveryAddr1", "deliverAddr1", "deliveryAddr2", "deliverAddr2", "deliveryAddress2", "deliverAddress2", "deliveryAddr3", "deliverAddr3", "deliveryAddress3", "deliverAddress3", "deliveryAddr4", "deliverAddr4", "deliveryAddress4", "deliverAddress4", "deliveryPostCode", "deliverPostCode", "deliveryContact", "deliverContact", "branchCode"))
        {
            // Each value takes the text of the first listed key that the command carries.
            // branchCode falls back to "HQ", and branchName falls back to the companyName text.
            // For example, a command with deliveryAddress1 "Lot 5" and companyName "Acme", but no
            // branch code keys, yields branchCode "HQ", branchName "Acme" and address1 "Lot 5".
            // isActive is always set, as the string "true" rather than a boolean.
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
