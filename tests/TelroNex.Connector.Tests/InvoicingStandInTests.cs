using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// The connector's sales and purchase document jobs on the SDK stand-in, run through the
/// console's execute: each document's lifecycle, the transfers between documents, and the line,
/// total and transfer rules they rest on.
/// </summary>
public sealed class InvoicingStandInTests : IDisposable
{
    /// <summary>
    /// Two item lines totalling 10.5: 3 × 2.5 = 7.5 and 10 × 0.3 = 3. Many of the expected totals
    /// below are derived from it.
    /// </summary>
    private const string TwoLines = "'lines':[{'itemCode':'00001','qty':3,'unitPrice':2.5},{'itemCode':'00002','qty':10,'unitPrice':0.3}]";
    private readonly ProgramRunner runner = new ProgramRunner();

    public InvoicingStandInTests()
    {
        runner.UseStandIn();
    }

    public void Dispose()
    {
        runner.Dispose();
    }

    /// <summary>
    /// Runs one command written with single quotes for JSON's double quotes.
    /// </summary>
    private Dictionary<string, object> Run(string type, string fields, int exitCode = 0)
    {
        // Every single quote becomes a double quote, so field values written here cannot hold an
        // apostrophe. Run("get-quotation", "'docNo':'QT-000001'") sends
        // {"type":"get-quotation","commandId":"<32 hex digits>","docNo":"QT-000001"}. The exitCode
        // is passed on to the runner, and failing cases pass 2.
        return runner.Execute(("{'type':'" + type + "','commandId':'" + Guid.NewGuid().ToString("N") + "'," + fields + "}").Replace('\'', '"'), exitCode);
    }

    private static List<object> List(IDictionary<string, object> result, string key)
    {
        return (List<object>)result[key];
    }

    /// <summary>
    /// Takes row index from the list under key. The default is a document's lines, while list and
    /// read commands put their rows under data.
    /// </summary>
    private static IDictionary<string, object> Line(IDictionary<string, object> result, int index, string key = "lines")
    {
        return (IDictionary<string, object>)List(result, key)[index];
    }

    private static decimal Amount(IDictionary<string, object> result, string key)
    {
        // Totals come back as strings and are parsed with the invariant culture, so a decimal
        // point reads the same on any machine.
        return decimal.Parse((string)result[key], System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Party(string document)
    {
        // Purchase-side names (purchase-*, goods-received-note, cash-purchase) take creditor
        // 400-A001, and every other document takes debtor 300-A001.
        return document.StartsWith("purchase-") || document.StartsWith("goods-") || document == "cash-purchase" ? "'creditorCode':'400-A001'" : "'debtorCode':'300-A001'";
    }

    [Theory]
    [InlineData("sales-invoice", "IV")]
    [InlineData("sales-order", "SO")]
    [InlineData("delivery-order", "DO")]
    [InlineData("cash-sale", "CS")]
    [InlineData("quotation", "QT")]
    [InlineData("advanced-quotation", "AQ")]
    [InlineData("sales-credit-note", "CN")]
    [InlineData("sales-debit-note", "DN")]
    [InlineData("purchase-order", "PO")]
    [InlineData("goods-received-note", "GR")]
    [InlineData("purchase-invoice", "PI")]
    [InlineData("purchase-return", "PR")]
    [InlineData("cash-purchase", "CP")]
    public void EachDocumentIsCreatedReadChangedVoidedAndDeleted(string document, string prefix)
    {
        string party = Party(document);
        var first = Run("create-" + document, party + ",'description':'First'," + TwoLines);
        Assert.Equal(prefix + "-000001", first["docNo"]);
        Assert.Equal(10.5m, Amount(first, "finalTotal"));
        // The second document's last line gives only an item code, with no quantity or price; only
        // the number it gets is checked.
        Assert.Equal(prefix + "-000002", Run("create-" + document, party + ",'lines':[{'itemCode':'00003','qty':2,'unitPrice':1.2},{'itemCode':'00001'}]")["docNo"]);

        // Lists come newest first, so row 0 is -000002.
        var listed = Run("list-" + document + "s", "'limit':'10'");
        Assert.Equal(2m, listed["rows"]);
        Assert.Equal(prefix + "-000002", Line(listed, 0, "data")["DocNo"]);
        var viewed = Run("get-" + document, "'docNo':'" + prefix + "-000001'");
        Assert.Equal("document", viewed["viewMode"]);
        Assert.Equal("First", viewed["description"]);
        // The second line of -000001 was sent without a description, yet it reads back with one.
        Assert.Equal("Steel Nut M8", Line(viewed, 1)["Description"]);
        var lines = Run("read-" + document + "-lines", "'docNo':'" + prefix + "-000002'");
        Assert.Equal(2m, lines["rows"]);
        Assert.Equal("00003", Line(lines, 0, "data")["ItemCode"]);
        // Validation takes the same party and lines but saves nothing and returns no document
        // number.
        var validation = Run("validate-" + document, party + "," + TwoLines);
        Assert.Equal(false, validation["saved"]);
        Assert.Equal("", validation["docNo"]);

        var updated = Run("update-" + document, "'docNo':'" + prefix + "-000001','description':'Changed','lines':[{'lineNo':2,'qty':20}]");
        Assert.Equal(13.5m, Amount(updated, "finalTotal"));
        Assert.Equal("Changed", Run("get-" + document, "'docNo':'" + prefix + "-000001'")["description"]);
        // An unknown number is reported through the documentNotFound flag, not through a failing
        // exit code.
        Assert.Equal(true, Run("update-" + document, "'docNo':'" + prefix + "-999999','description':'x'")["documentNotFound"]);

        // Cash sales and cash purchases refuse both cancel and void, and report blocked flags
        // instead.
        if (prefix == "CS" || prefix == "CP")
        {
            Assert.Equal(true, Run("cancel-" + document, "'docNo':'" + prefix + "-000001'")["cancelBlocked"]);
            Assert.Equal(true, Run("void-" + document, "'docNo':'" + prefix + "-000001'")["voidBlocked"]);
        }
        else
        {
            // Void answers with cancelled as the string True. A second cancel then reports the
            // document as already void, and the voided document can no longer be edited.
            Assert.Equal("True", Run("void-" + document, "'docNo':'" + prefix + "-000001'")["cancelled"]);
            var again = Run("cancel-" + document, "'docNo':'" + prefix + "-000001'");
            Assert.Equal(true, again["alreadyVoidOrCannotCancel"]);
            Assert.Contains("already void", (string)again["reason"]);
            Assert.Equal(true, Run("update-" + document, "'docNo':'" + prefix + "-000001','description':'x'")["editBlocked"]);
        }
        // Delete still works after a void or a refused cancel. The list drops to the one remaining
        // document, and a second delete exits with code 2 and a not-found message.
        Assert.Equal(true, Run("delete-" + document, "'docNo':'" + prefix + "-000001'")["deleted"]);
        Assert.Equal(1m, Run("list-" + document + "s", "'limit':'10'")["rows"]);
        Assert.Contains("Document was not found: " + prefix + "-000001", (string)Run("delete-" + document, "'docNo':'" + prefix + "-000001'", 2)["message"]);
    }

    [Fact]
    public void TransfersCopyTheSourceLinesIntoANewDocument()
    {
        // Creates one source of each kind, each numbered -000001 in its own series and each
        // carrying TwoLines.
        foreach (string source in new[] { "quotation", "sales-order", "delivery-order", "sales-invoice", "purchase-order", "goods-received-note", "purchase-invoice" })
            Run("create-" + source, Party(source) + "," + TwoLines);
        // Each key is the suffix of a transfer command, and each value is its source's prefix,
        // whose -000001 becomes fromDocNo. Quotations, sales orders and purchase orders act as the
        // source more than once.
        var flows = new Dictionary<string, string>
        {
            { "quotation-to-sales-order", "QT" }, { "quotation-to-delivery-order", "QT" }, { "quotation-to-sales-invoice", "QT" },
            { "sales-order-to-delivery-order", "SO" }, { "sales-order-to-sales-invoice", "SO" }, { "delivery-order-to-sales-invoice", "DO" },
            { "sales-invoice-to-sales-credit-note", "IV" }, { "purchase-order-to-goods-received-note", "PO" }, { "purchase-order-to-purchase-invoice", "PO" },
            { "goods-received-note-to-purchase-invoice", "GR" }, { "purchase-invoice-to-purchase-return", "PI" }
        };
        foreach (var flow in flows)
        {
            // A full transfer copies both lines, so the total stays 10.5, and each line records
            // the source's number and type.
            var transfer = Run("transfer-" + flow.Key, "'fromDocNo':'" + flow.Value + "-000001','description':'From " + flow.Value + "'");
            Assert.Equal(true, transfer["transferred"]);
            Assert.Equal(10.5m, Amount(transfer, "finalTotal"));
            Assert.Equal(flow.Value + "-000001", Line(transfer, 1)["FromDocNo"]);
            Assert.Equal(flow.Value, Line(transfer, 1)["FromDocType"]);
        }
        // A sales order transferred to a purchase order takes the creditor given in the command.
        Assert.Equal("400-B001", Run("transfer-sales-order-to-purchase-order", "'fromDocNo':'SO-000001','creditorCode':'400-B001'")["creditorCode"]);

        var partial = Run("partial-transfer-document", "'fromDocument':'sales-order','toDocument':'sales-invoice','fromDocNo':'SO-000001','qty':'2','lines':[{'lineNo':1}]");
        Assert.Equal(1m, partial["transferredRows"]);
        Assert.Equal(5m, Amount(partial, "finalTotal"));
        // The reverse is not carried out; the answer is a code plus the transfer methods that are
        // available.
        var reverse = Run("reverse-document-transfer", "'fromDocument':'sales-order','toDocument':'sales-invoice','docNo':'" + partial["docNo"] + "'");
        Assert.Equal("reverseTransferNotProven", reverse["code"]);
        Assert.Contains("PartialTransfer", List(reverse, "availableTransferMethods"));
        // GR-000001 was created first and GR-000002 by the purchase-order transfer above.
        // Rebuilding that existing note is refused, while createReplacement builds a new note,
        // GR-000003, from both lines of PO-000001.
        Assert.Equal("rebuildLinkedDocumentLinesBlocked", Run("rebuild-linked-document-lines", "'flow':'PurchaseOrderToGoodsReceivedNote','docNo':'GR-000002'")["name"]);
        var replacement = Run("rebuild-linked-document-lines", "'flow':'PurchaseOrderToGoodsReceivedNote','fromDocNo':'PO-000001','createReplacement':true");
        Assert.Equal(2m, replacement["transferredRows"]);
        Assert.Equal("GR-000003", replacement["docNo"]);
    }

    [Fact]
    public void TransferOptionsAndPartialQuantitiesAreChecked()
    {
        Run("create-sales-order", "'debtorCode':'300-A001'," + TwoLines);
        // An option outside the known names fails with an enum parse message and exit code 2,
        // while FullDetails is accepted.
        Assert.Contains("Requested value 'Outstanding' was not found", (string)Run("transfer-sales-order-to-sales-invoice", "'fromDocNo':'SO-000001','transferOption':'Outstanding'", 2)["message"]);
        Assert.Equal(true, Run("transfer-sales-order-to-sales-invoice", "'fromDocNo':'SO-000001','transferOption':'FullDetails'")["transferred"]);

        string partial = "'fromDocument':'sales-order','toDocument':'delivery-order','fromDocNo':'SO-000001'";
        // A quantity of 11 is more than either line holds (3 and 10); no row is transferred and
        // the command fails.
        Assert.Contains("No source detail rows were partial transferred from SO-000001", (string)Run("partial-transfer-document", partial + ",'qty':'11'", 2)["message"]);
        // Lines can also be chosen by detail key, read back here from the order's second line.
        // With no quantity the whole line moves: 10 × 0.3 = 3.
        string secondKey = (string)Line(Run("get-sales-order", "'docNo':'SO-000001'"), 1)["DtlKey"];
        var byKey = Run("partial-transfer-document", partial + ",'lines':[{'dtlKey':'" + secondKey + "'}]");
        Assert.Equal(1m, byKey["transferredRows"]);
        Assert.Equal("00002", Line(byKey, 0)["ItemCode"]);
        Assert.Equal(3m, Amount(byKey, "finalTotal"));

        // A missing or cancelled source stops both full and partial transfers with exit code 2.
        Assert.Contains("transfer source document was not found: SO-NOPE", (string)Run("transfer-sales-order-to-delivery-order", "'fromDocNo':'SO-NOPE'", 2)["message"]);
        Run("cancel-sales-order", "'docNo':'SO-000001'");
        Assert.Contains("Transfer source SO SO-000001 is cancelled.", (string)Run("transfer-sales-order-to-delivery-order", "'fromDocNo':'SO-000001'", 2)["message"]);
        Assert.Contains("Transfer source SO SO-000001 is cancelled.", (string)Run("partial-transfer-document", partial, 2)["message"]);
    }

    [Fact]
    public void LinesNeedKnownPartiesItemsAndAnArray()
    {
        // Each bad input fails with exit code 2 and a message that names it, and validate fails
        // the same way create does.
        Assert.Contains("Debtor code was not found: 300-NOPE", (string)Run("create-sales-invoice", "'debtorCode':'300-NOPE'," + TwoLines, 2)["message"]);
        // Party codes are looked up on their own side, so a debtor code given as a creditor is not
        // found.
        Assert.Contains("Creditor code was not found: 300-A001", (string)Run("create-purchase-order", "'creditorCode':'300-A001'," + TwoLines, 2)["message"]);
        Assert.Contains("Item code was not found: NOPE", (string)Run("create-delivery-order", "'debtorCode':'300-A001','lines':[{'itemCode':'NOPE'}]", 2)["message"]);
        Assert.Contains("Debtor code was not found: 300-NOBODY", (string)Run("validate-sales-order", "'debtorCode':'300-NOBODY'," + TwoLines, 2)["message"]);
        Assert.Contains("Item code was not found: NO-SUCH", (string)Run("validate-sales-invoice", "'debtorCode':'300-A001','lines':[{'itemCode':'NO-SUCH'}]", 2)["message"]);
        Assert.Contains("Missing command value: debtorCode", (string)Run("create-quotation", TwoLines, 2)["message"]);
        Assert.Contains("Sales/Purchase lines must be an array.", (string)Run("create-sales-order", "'debtorCode':'300-A001','lines':'00001'", 2)["message"]);
        // A sales order refuses payment lines, which the cash sale further down accepts.
        Assert.Contains("payment detail API is not exposed", (string)Run("create-sales-order", "'debtorCode':'300-A001'," + TwoLines + ",'payments':[{'amount':1}]", 2)["message"]);

        // A chosen number is kept as given. Reusing it for another debtor is refused, and the list
        // still holds one order.
        Run("create-sales-order", "'debtorCode':'300-A001','docNo':'SO-WEB-1'," + TwoLines);
        Assert.Contains("Document number SO-WEB-1 already exists.", (string)Run("create-sales-order", "'debtorCode':'300-B001','docNo':'SO-WEB-1'," + TwoLines, 2)["message"]);
        Assert.Equal(1m, Run("list-sales-orders", "'limit':'5'")["rows"]);
    }

    [Fact]
    public void TotalsFollowTheLinesTheConnectorWrites()
    {
        // Three kinds of line: an item at 3 × 2.5 = 7.5, an account line of 20, and an item whose
        // given amount 9 is used instead of 2 × 5 = 10. Together 7.5 + 20 + 9 = 36.5.
        var order = Run("create-sales-order", "'debtorCode':'300-A001','lines':[{'itemCode':'00001','qty':3,'unitPrice':2.5},"
            + "{'accNo':'500-0000','description':'Fitting','amount':20},{'itemCode':'00002','qty':2,'unitPrice':5,'amount':9}]");
        Assert.Equal(36.5m, Amount(order, "finalTotal"));
        Assert.Equal("500-0000", Line(order, 1)["AccNo"]);
        // Changing the quantity on the account line leaves its fixed amount, and so the total,
        // unchanged.
        Assert.Equal(36.5m, Amount(Run("update-sales-order", "'docNo':'SO-000001','lines':[{'lineNo':2,'qty':3}]"), "finalTotal"));
        Assert.Equal(38m, Amount(Run("update-sales-order", "'docNo':'SO-000001','lines':[{'lineNo':1,'unitPrice':3}]"), "finalTotal"));
        Assert.Equal(29m, Amount(Run("update-sales-order", "'docNo':'SO-000001','detailMode':'delete','lines':[{'lineNo':3}]"), "finalTotal"));
        var appended = Run("update-sales-order", "'docNo':'SO-000001','detailMode':'append','lines':[{'itemCode':'00003','qty':4,'unitPrice':1.25}]");
        Assert.Equal(34m, Amount(appended, "finalTotal"));
        Assert.Equal("3", appended["detailCount"]);
        Assert.Equal(20m, Amount(Run("update-sales-order", "'docNo':'SO-000001','detailMode':'delete','lines':[{'lineNo':1},{'lineNo':3}]"), "finalTotal"));

        foreach (string document in new[] { "sales-invoice", "purchase-invoice" })
        {
            // verifyAfterSave reads the saved document back and reports whether it matched what
            // was written.
            var readBack = (IDictionary<string, object>)Run("create-" + document, Party(document) + ",'verifyAfterSave':true," + TwoLines)["readBack"];
            Assert.Equal(true, readBack["attempted"]);
            Assert.Equal(true, readBack["matched"]);
        }
        // Payments of 6 + 4 cover the 4 × 2.5 = 10 total, and the second payment keeps its cheque
        // number.
        var cash = Run("create-cash-sale", "'debtorCode':'300-B001','lines':[{'itemCode':'00001','qty':4,'unitPrice':2.5}],'payments':[{'paymentMethod':'CASH','amount':6},{'paymentMethod':'BANK','amount':4,'chequeNo':'000123'}]");
        Assert.Equal(2, List(cash, "paymentLines").Count);
        Assert.Equal("000123", Line(cash, 1, "paymentLines")["ChequeNo"]);

        // The middle record has an unknown debtor. It fails alone while the other two are saved,
        // which together with the invoice from the loop above makes three.
        var bulk = Run("bulk-create", "'operation':'create-sales-invoice','records':[{'debtorCode':'300-A001'," + TwoLines + "},{'debtorCode':'300-NOPE'," + TwoLines
            + "},{'debtorCode':'300-B001','lines':[{'itemCode':'00003','qty':1,'unitPrice':1.2}]}]");
        Assert.Equal(2m, bulk["success"]);
        Assert.Equal(1m, bulk["failed"]);
        Assert.Equal(3m, Run("list-sales-invoices", "'limit':'10'")["rows"]);
    }

    [Fact]
    public void DetailLineReadsFilterEveryDocumentOfAModule()
    {
        // Item 00002 appears on both the invoice and the cash sale. Only the cash sale carries
        // project P1, and the purchase order gives creditor 400-A001 two lines.
        Run("create-sales-invoice", "'debtorCode':'300-A001'," + TwoLines);
        Run("create-cash-sale", "'debtorCode':'300-B001','lines':[{'itemCode':'00002','qty':1,'unitPrice':0.3,'projNo':'P1'}]");
        Run("create-purchase-order", "'creditorCode':'400-A001'," + TwoLines);
        Run("create-cash-purchase", "'creditorCode':'400-B001','lines':[{'itemCode':'00002','qty':5,'unitPrice':0.1}]");

        var sales = Run("read-sales-detail-lines", "'itemCode':'00002'");
        Assert.Equal(2m, sales["rows"]);
        Assert.Equal(new[] { "cash-sale", "sales-invoice" }, List(sales, "data").Select(row => (string)((IDictionary<string, object>)row)["Document"]).OrderBy(name => name));
        Assert.Equal("300-B001", Line(Run("read-sales-detail-lines", "'projNo':'P1'"), 0, "data")["DebtorCode"]);
        // A limit of 1 against the order's two lines returns one row and marks the read as
        // truncated.
        var purchases = Run("read-purchase-detail-lines", "'creditorCode':'400-A001','limit':'1'");
        Assert.Equal(1m, purchases["rows"]);
        Assert.Equal(true, purchases["truncated"]);
        Assert.Equal(1m, Run("read-purchase-detail-lines", "'document':'cash-purchase'")["rows"]);
    }
}
