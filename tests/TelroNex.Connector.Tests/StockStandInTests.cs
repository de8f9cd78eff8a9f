using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

/// <summary>
/// The stock and manufacturing documents, item packages, maintenance tables and user-defined
/// fields of the SDK stand-in, run through the console's execute as a user would.
/// </summary>
public sealed class StockStandInTests : IDisposable
{
    private readonly ProgramRunner runner = new ProgramRunner();
    /// <summary>
    /// Counts commands so each id is unique within a test: the first command gets "s-1", the next
    /// "s-2".
    /// </summary>
    private int commandNo;

    public StockStandInTests()
    {
        runner.UseStandIn();
    }

    public void Dispose()
    {
        runner.Dispose();
    }

    /// <summary>
    /// Runs a command written with single quotes, with a fresh commandId.
    /// </summary>
    private Dictionary<string, object> Run(string json, int exitCode = 0)
    {
        // Substring(1) drops the leading brace, so json must begin with "{". For example, with
        // commandNo at 0, "{'type':'x'}" becomes {"commandId":"s-1","type":"x"}. Every single
        // quote is replaced, so a value can never contain an apostrophe. Failure cases pass
        // exitCode 2 and then read "message" from the result.
        return runner.Execute("{\"commandId\":\"s-" + ++commandNo + "\"," + json.Substring(1).Replace('\'', '"'), exitCode);
    }

    private static List<IDictionary<string, object>> Rows(IDictionary<string, object> result, string key = "data")
    {
        // Throws if the key is absent or does not hold a List<object> of dictionaries.
        return ((List<object>)result[key]).Cast<IDictionary<string, object>>().ToList();
    }

    private decimal Balance(string itemCode, string location, string uom)
    {
        var balance = Run("{'type':'stock-balance','itemCode':'" + itemCode + "','location':'" + location + "'}");
        // Picks the row for one UOM. SingleOrDefault returns 0 when that UOM has no row and throws
        // if it has two.
        return Rows(balance).Where(row => (string)row["UOM"] == uom).Select(row => (decimal)row["Qty"]).SingleOrDefault();
    }

    [Fact]
    public void StockReceivesAreListedReadUpdatedVoidedAndDeleted()
    {
        // The total is 2 because 10 × 0.2 = 2 and the second line has no unitCost. Bolts at HQ go
        // from the starting 500 to 510.
        var created = Run("{'type':'create-stock-receive','location':'HQ','lines':[{'itemCode':'00001','qty':'10','unitCost':'0.2'},{'itemCode':'00004','qty':'3'}]}");
        Assert.Equal("SR-000001", created["docNo"]);
        Assert.Equal(2m, decimal.Parse((string)created["total"], CultureInfo.InvariantCulture));
        Assert.Equal(510m, Balance("00001", "HQ", "PCS"));
        // A caller-supplied docNo is kept instead of drawing the next SR number.
        Assert.Equal("GRN-77", Run("{'type':'create-stock-receive','docNo':'GRN-77','location':'STORE','lines':[{'itemCode':'00002','qty':'5'}]}")["docNo"]);
        Assert.Equal(2m, Run("{'type':'list-stock-receives'}")["rows"]);
        // Three movement rows: two lines from SR-000001 plus one from GRN-77.
        Assert.Equal(3m, Run("{'type':'read-stock-movement'}")["rows"]);
        // Lower case "sr-000001" finds SR-000001, so the lookup ignores case.
        var got = Run("{'type':'get-stock-receive','docNo':'sr-000001'}");
        Assert.Equal("General Stock Item", Rows(got, "lines")[1]["Description"]);
        Assert.Equal("UNIT", Rows(got, "lines")[1]["UOM"]);
        Assert.Equal(2m, Run("{'type':'read-stock-receive-lines','docNo':'SR-000001'}")["rows"]);
        Assert.Equal(3m, Run("{'type':'read-stock-detail-lines'}")["rows"]);
        // Validation returns saved=false and stores nothing, as the empty issue list below
        // confirms.
        var validated = Run("{'type':'validate-stock-issue','location':'HQ','lines':[{'itemCode':'00001','qty':'1'}]}");
        Assert.Equal(false, validated["saved"]);
        Assert.Equal(0m, Run("{'type':'list-stock-issues'}")["rows"]);

        var updated = Run("{'type':'update-stock-receive','docNo':'SR-000001','note':'Counted','lines':[{'lineNo':1,'qty':'12'}]}");
        Assert.Equal("update", ((IDictionary<string, object>)updated["detailEdit"])["mode"]);
        Assert.Equal(512m, Balance("00001", "HQ", "PCS"));
        Run("{'type':'update-stock-receive','docNo':'SR-000001','detailMode':'append','lines':[{'itemCode':'00002','qty':'5','unitCost':'0.1'}]}");
        // Total after the append: 12 × 0.2 + 3 × 0 + 5 × 0.1 = 2.9.
        Assert.Equal(2.9m, decimal.Parse((string)Run("{'type':'get-stock-receive','docNo':'SR-000001'}")["total"], CultureInfo.InvariantCulture));
        Run("{'type':'update-stock-receive','docNo':'SR-000001','detailMode':'delete','lines':[{'lineNo':1},{'lineNo':2}]}");
        Assert.Equal(0.5m, decimal.Parse((string)Run("{'type':'get-stock-receive','docNo':'SR-000001'}")["total"], CultureInfo.InvariantCulture));
        // An update with no fields at all comes back with editBlocked=true.
        Assert.Equal(true, Run("{'type':'update-stock-receive','docNo':'SR-000001'}")["editBlocked"]);
        Assert.Equal(true, Run("{'type':'void-stock-receive','docNo':'SR-000001'}")["ok"]);
        // After the void, bolts at HQ are back at the starting 500.
        Assert.Equal(500m, Balance("00001", "HQ", "PCS"));
        Assert.Equal(true, Run("{'type':'delete-stock-receive','docNo':'GRN-77'}")["ok"]);
        // Once GRN-77 is deleted, reading it fails with exit code 2.
        Assert.Contains("stock document was not found: GRN-77", (string)Run("{'type':'get-stock-receive','docNo':'GRN-77'}", 2)["message"]);
    }

    [Fact]
    public void AVoidDocumentIsNeitherSavedNorVoidedAgainAndLinesNeedKnownItemsAndNumbers()
    {
        Run("{'type':'create-stock-issue','docNo':'SI-9','location':'HQ','lines':[{'itemCode':'00002','qty':'1'}]}");
        // "si-9" clashes with the existing "SI-9", so the duplicate check ignores case. The
        // message echoes the casing that was requested.
        Assert.Contains("StockIssue si-9 already exists", (string)Run("{'type':'create-stock-issue','docNo':'si-9','lines':[{'itemCode':'00002'}]}", 2)["message"]);
        // Validation fails on an unknown item with exit code 2, instead of returning saved=false.
        Assert.Contains("Item was not found: NOPE", (string)Run("{'type':'validate-stock-issue','lines':[{'itemCode':'NOPE'}]}", 2)["message"]);
        // docKey 1 is the SI-9 just created, as the blocked update below relies on.
        Run("{'type':'void-stock-issue','docKey':'1'}");
        var update = Run("{'type':'update-stock-issue','docNo':'SI-9','remark1':'late'}");
        Assert.Equal(true, update["editBlocked"]);
        Assert.Contains("void document SI-9", (string)update["reason"]);
        // A second void is not an error; it is reported through alreadyVoidOrCannotCancel.
        Assert.Equal(true, Run("{'type':'void-stock-issue','docNo':'SI-9'}")["alreadyVoidOrCannotCancel"]);
        Assert.Contains("StockIssue document was not found: SI-8", (string)Run("{'type':'delete-stock-issue','docNo':'SI-8'}", 2)["message"]);
    }

    /// <summary>
    /// Each document type has its own builder in the connector and moves stock its own way; the
    /// book starts with 500 bolts (00001) at HQ in PCS.
    /// </summary>
    [Theory]
    [InlineData("stock-adjustment", "'lines':[{'itemCode':'00001','qty':'-5','location':'HQ'}]", 495)]
    [InlineData("stock-issue", "'location':'HQ','lines':[{'itemCode':'00001','qty':'5'}]", 495)]
    [InlineData("stock-write-off", "'location':'HQ','lines':[{'itemCode':'00001','qty':'5'}]", 495)]
    [InlineData("stock-transfer", "'fromLocation':'HQ','toLocation':'STORE','lines':[{'itemCode':'00001','qty':'5'}]", 495)]
    [InlineData("stock-take", "'location':'HQ','lines':[{'itemCode':'00001','balQty':'500','physicalQty':'497'}]", 497)]
    [InlineData("stock-uom-conversion", "'location':'HQ','lines':[{'itemCode':'00001','fromUom':'PCS','fromQty':'100','toUom':'BOX','toQty':'1'}]", 400)]
    [InlineData("stock-update-cost", "'lines':[{'itemCode':'00001','oldCost':'0.2','newCost':'0.25'}]", 500)]
    public void EachStockDocumentKeepsItsLinesAndMovesStockItsWay(string document, string fields, int hqBolts)
    {
        // Command names are built from the noun: create-, get-, read-…-lines. The get uses the
        // docNo the create returned.
        var created = Run("{'type':'create-" + document + "'," + fields + "}");
        var got = Run("{'type':'get-" + document + "','docNo':'" + created["docNo"] + "'}");
        Assert.Equal("00001", got["firstLineItemCode"]);
        // One row in total, because each case runs in a fresh instance with only this document.
        Assert.Equal(1m, Run("{'type':'read-" + document + "-lines'}")["rows"]);
        // Expected HQ bolts per case: 500 - 5 = 495 for adjustment, issue, write-off and transfer.
        // The stock take sets the physical 497. The UOM conversion moves 100 PCS into BOX, leaving
        // 400. The cost update leaves the quantity at 500.
        Assert.Equal((decimal)hqBolts, Balance("00001", "HQ", "PCS"));
    }

    [Fact]
    public void ManufacturingDocumentsAssembleAndDisassembleTheirItems()
    {
        // Building 4 of 00003 consumes 4 bolts and 4 of 00002. The total is 4 × 0.2 + 4 × 0.1 =
        // 1.2.
        var assembly = Run("{'type':'create-stock-assembly','itemCode':'00003','location':'HQ','qty':'4','lines':[{'detailItemCode':'00001','qty':'4','itemCost':'0.2'},{'detailItemCode':'00002','qty':'4','itemCost':'0.1'}]}");
        Assert.Equal("AS-000001", assembly["docNo"]);
        Assert.Equal(1.2m, decimal.Parse((string)assembly["total"], CultureInfo.InvariantCulture));
        // 24 SET after adding 4 implies 20 at the start; bolts drop 500 - 4 = 496.
        Assert.Equal(24m, Balance("00003", "HQ", "SET"));
        Assert.Equal(496m, Balance("00001", "HQ", "PCS"));
        // The assembly order moves no stock. The balances below only reflect the disassembly: 24 -
        // 1 = 23 SET and 496 + 1 = 497 bolts.
        Run("{'type':'create-stock-assembly-order','itemCode':'00003','location':'HQ','qty':'9'}");
        Run("{'type':'create-stock-disassembly','itemCode':'00003','location':'HQ','qty':'1','lines':[{'detailItemCode':'00001','qty':'1'}]}");
        Assert.Equal(23m, Balance("00003", "HQ", "SET"));
        Assert.Equal(497m, Balance("00001", "HQ", "PCS"));

        Assert.Equal(1m, Run("{'type':'list-stock-assembly-orders'}")["rows"]);
        var got = Run("{'type':'get-stock-assembly','docNo':'AS-000001'}");
        Assert.Equal("00003", got["itemCode"]);
        // detailCount comes back as the string "2", not as a number.
        Assert.Equal("2", got["detailCount"]);
        Assert.Equal("Checked", Run("{'type':'update-stock-assembly','docNo':'AS-000001','description':'Checked'}")["description"]);
        // docKey 1 is AS-000001; voiding it removes its 4 SET, so 23 - 4 = 19.
        Run("{'type':'void-stock-assembly','docKey':'1'}");
        Assert.Equal(19m, Balance("00003", "HQ", "SET"));
        Run("{'type':'delete-stock-disassembly','docNo':'DS-000001'}");
        Assert.Equal(0m, Run("{'type':'list-stock-disassemblies'}")["rows"]);
        Assert.Equal("00003", Rows(Run("{'type':'list-bom-items'}"))[0]["ItemCode"]);
        // Validating an order for an unknown item reports ok=true, while the create below fails on
        // the same item.
        Assert.Equal(true, Run("{'type':'validate-stock-assembly-order','itemCode':'NOPE','location':'HQ'}")["ok"]);
        Assert.Contains("Item was not found: NOPE", (string)Run("{'type':'create-stock-assembly-order','itemCode':'NOPE','location':'HQ'}", 2)["message"]);
    }

    [Fact]
    public void ItemPackagesAreCreatedListedAndReadByCode()
    {
        var created = Run("{'type':'create-item-package','packageCode':'PK1','description':'Bolt pack','itemCode':'00001','qty':'10','lineUnitPrice':'0.5'}");
        // netTotal = 10 × 0.5 = 5.
        Assert.Equal(5m, decimal.Parse((string)created["netTotal"], CultureInfo.InvariantCulture));
        Assert.Equal("PK1", Rows(Run("{'type':'list-item-packages'}"))[0]["PackageCode"]);
        // The lower-case code finds PK1, and the UOM is taken from item 00001.
        var got = Run("{'type':'get-item-package','packageCode':'pk1'}");
        Assert.Equal("PK1", got["packageCode"]);
        Assert.Equal("PCS", got["firstLineUOM"]);
        // Validating a duplicate code returns saved=false without an error, whereas the create on
        // the next line fails.
        Assert.Equal(false, Run("{'type':'validate-item-package','packageCode':'PK1','description':'Again','itemCode':'00002'}")["saved"]);
        Assert.Contains("ItemPackage PK1 already exists", (string)Run("{'type':'create-item-package','packageCode':'PK1','description':'Again','itemCode':'00002'}", 2)["message"]);
        Assert.Contains("Item was not found: NOPE", (string)Run("{'type':'create-item-package','packageCode':'PK2','description':'Bad','itemCode':'NOPE'}", 2)["message"]);
    }

    /// <summary>
    /// Every maintenance spec names its own SDK methods and table; a create, an update of one
    /// field and a get of each find the one record.
    /// </summary>
    [Theory]
    [InlineData("list-general-addresses", "general-address", "name", "contact", "Ah Kow")]
    [InlineData("list-general-areas", "general-area", "areaCode", "description", "North")]
    [InlineData("list-general-cn-types", "general-cn-type", "cnType", "description", "Returns")]
    [InlineData("list-general-creditor-types", "general-creditor-type", "creditorType", "desc2", "Local")]
    [InlineData("list-general-currencies", "general-currency", "currencyCode", "bankBuyRate", "4.125")]
    [InlineData("list-general-dn-types", "general-dn-type", "dnType", "description", "Late fee")]
    [InlineData("list-general-debtor-types", "general-debtor-type", "debtorType", "description", "Retail")]
    [InlineData("list-general-payment-methods", "general-payment-method", "paymentMethod", "bankAccount", "310-0000")]
    [InlineData("list-general-price-categories", "general-price-category", "priceCategory", "markupRatio", "1.25")]
    [InlineData("list-general-purchase-agents", "general-purchase-agent", "purchaseAgent", "signature", "Ali")]
    [InlineData("list-general-sales-agents", "general-sales-agent", "salesAgent", "email", "siti@example.com")]
    [InlineData("list-general-shipping-methods", "general-shipping-method", "shippingMethod", "description", "Courier")]
    [InlineData("list-general-projects", "general-project", "projectNo", "description", "Fit-out")]
    [InlineData("list-general-credit-terms", "general-credit-term", "displayTerm", "termDays", "45")]
    [InlineData("list-stock-item-brands", "stock-item-brand", "itemBrand", "note", "House brand")]
    [InlineData("list-stock-item-categories", "stock-item-category", "itemCategory", "shortCode", "FM")]
    [InlineData("list-stock-item-groups", "stock-item-group", "itemGroup", "salesAccNo", "520-0000")]
    [InlineData("list-stock-item-types", "stock-item-type", "itemType", "description", "Service")]
    [InlineData("list-tax-codes", "tax-code", "taxCode", "taxRate", "8.25")]
    [InlineData("list-tariff-codes", "tariff-code", "tariffCode", "withholdingTaxCode", "W10")]
    [InlineData("list-withholding-tax-codes", "withholding-tax-code", "withholdingTaxCode", "rate", "10.5")]
    public void EachMaintenanceTableCreatesUpdatesAndGetsItsRecords(string list, string noun, string codeKey, string field, string value)
    {
        int before = Rows(Run("{'type':'" + list + "'}")).Count;
        // A create reports updated=false, and the update that follows reports updated=true.
        Assert.Equal(false, Run("{'type':'create-" + noun + "','" + codeKey + "':'X1'}")["updated"]);
        Assert.Equal(true, Run("{'type':'update-" + noun + "','" + codeKey + "':'X1','" + field + "':'" + value + "'}")["updated"]);
        // get- takes the generic "code" key, while create and update take the table's own code
        // key. The whole result is serialized because field names differ per table.
        Assert.Contains(value, JsonWriter.Write(Run("{'type':'get-" + noun + "','code':'X1'}")));
        Assert.Equal(before + 1, Rows(Run("{'type':'" + list + "'}")).Count);
        Assert.Contains("already exists", (string)Run("{'type':'create-" + noun + "','" + codeKey + "':'X1'}", 2)["message"]);
        // Updating a missing code fails rather than creating it.
        Assert.Contains("not found: X2", (string)Run("{'type':'update-" + noun + "','" + codeKey + "':'X2','" + field + "':'" + value + "'}", 2)["message"]);
    }

    [Theory]
    [InlineData("create-stock-item-type")]
    [InlineData("get-stock-item-type")]
    public void StockItemTypesDoNotTakeTheCommandTypeAsTheirCode(string command)
    {
        // Without a code value both commands fail; the command's own type value is never used as
        // the code.
        Assert.Contains("Missing command value: code", (string)Run("{'type':'" + command + "'}", 2)["message"]);
    }

    [Fact]
    public void AccountTypesAreReadOnlyProjectsNeedTheirParentAndTaxEntitiesAreNumbered()
    {
        // The get returns a list of rows, read here through "data".
        Assert.Equal("CA", Rows(Run("{'type':'get-general-account-type','code':'CA'}"))[0]["AccType"]);
        // Account types refuse a create and report createBlocked instead of failing.
        Assert.Equal(true, Run("{'type':'create-general-account-type','code':'XX'}")["createBlocked"]);
        Run("{'type':'create-general-project','projectNo':'P1'}");
        // The child project records its parent in ParentProjNo.
        Assert.Equal("P1", ((IDictionary<string, object>)Run("{'type':'create-general-project','projectNo':'P1-A','parentProjectNo':'P1'}")["data"])["ParentProjNo"]);
        Assert.Contains("Parent project was not found: P9", (string)Run("{'type':'create-general-project','projectNo':'P9-A','parentProjectNo':'P9'}", 2)["message"]);
        // A payment method created without a bankAccount comes back with BankAccount "320-0000".
        Assert.Equal("320-0000", ((IDictionary<string, object>)Run("{'type':'create-general-payment-method','paymentMethod':'CARD'}")["data"])["BankAccount"]);

        // Tax entities are numbered in creation order, and the number is returned as a string.
        Assert.Equal("1", Run("{'type':'create-tax-entity','name':'Acme Sdn Bhd','tin':'C123'}")["code"]);
        Assert.Equal("2", Run("{'type':'create-tax-entity','name':'Beta Trading'}")["code"]);
        Assert.Equal(true, Run("{'type':'update-tax-entity','taxEntityID':'2','city':'Ipoh'}")["updated"]);
        // The entity updated by its number is found again by its name through "code".
        Assert.Equal("Ipoh", Rows(Run("{'type':'get-tax-entity','code':'Beta Trading'}"))[0]["City"]);
        Assert.Equal(2, Rows(Run("{'type':'list-tax-entities'}")).Count);
    }

    [Fact]
    public void UserDefinedFieldsAreDefinedAndWrittenAsColumnsOfTheRecordsRow()
    {
        var tables = (List<object>)Run("{'type':'list-udf-tables'}")["tables"];
        Assert.Contains("Debtor", tables);
        Assert.Contains("StockReceiveDTL", tables);
        // The field name Region is stored under the column UDF_Region.
        Assert.Equal("UDF_Region", Run("{'type':'create-udf-field','tableName':'Debtor','fieldName':'Region','caption':'Sales region','fieldType':'String'}")["actualColumn"]);
        // The table name is matched without regard to case, and the prefixed column name finds the
        // same field.
        Assert.Equal(true, Run("{'type':'update-udf-field','tableName':'debtor','fieldName':'UDF_Region','caption':'Region'}")["alreadyExists"]);
        // Single: after the create and the update, Debtor holds exactly one definition.
        var region = Rows(Run("{'type':'list-udf-definitions','tableName':'Debtor'}")).Single();
        Assert.Equal("String", region["Type"]);
        Assert.Equal("Region", region["Caption"]);

        // Tier was never defined, yet writing it leaves a definition behind, as the list of Region
        // and Tier below shows.
        var debtor = Run("{'type':'create-debtor','accNo':'300-U001','companyName':'Udf Co','userDefinedFields':{'Region':'North','Tier':'Gold'}}");
        var debtorRows = (IDictionary<string, object>)((IDictionary<string, object>)debtor["writeVerification"])["childRows"];
        Assert.Equal(2, ((List<object>)debtorRows["verified"]).Count);
        Assert.Equal(new[] { "Region", "Tier" }, Rows(Run("{'type':'list-udf-definitions','tableName':'Debtor'}")).Select(row => (string)row["FieldName"]));
        var item = Run("{'type':'create-item','itemCode':'U100','description':'Udf item','userDefinedFields':{'Colour':'Red'}}");
        var itemRows = (IDictionary<string, object>)((IDictionary<string, object>)item["writeVerification"])["childRows"];
        Assert.Equal("Red", Rows(itemRows, "verified")[0]["actual"]);
        Assert.Equal(true, Run("{'type':'update-item','itemCode':'U100','userDefinedFields':{'Colour':'Blue'}}")["ok"]);
        Assert.Equal(true, Run("{'type':'create-creditor','accNo':'400-U001','companyName':'Udf Supplier','userDefinedFields':{'Rating':'5'}}")["ok"]);

        // Colour was defined for Item, not Debtor, so it is unknown on Debtor.
        Assert.Contains("UDF field does not exist: Debtor.Colour", (string)Run("{'type':'update-udf-field','tableName':'Debtor','fieldName':'Colour'}", 2)["message"]);
        Assert.Contains("Unsupported TelroNex UDF type: Colour", (string)Run("{'type':'create-udf-field','tableName':'Debtor','fieldName':'Shade','fieldType':'Colour'}", 2)["message"]);
        Assert.Contains("UDF table was not found: NoTable", (string)Run("{'type':'create-udf-field','tableName':'NoTable','fieldName':'X'}", 2)["message"]);
        // A field name with a space is rejected by the naming rule.
        Assert.Contains("letter followed by letters", (string)Run("{'type':'create-udf-field','tableName':'Item','fieldName':'bad name'}", 2)["message"]);
    }
}
