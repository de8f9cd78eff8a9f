using System;
using System.Collections.Generic;
using Xunit;

/// <summary>
/// The AR/AP document jobs on the SDK stand-in, run through the console's execute: each document
/// family's life cycle, knock-offs with the outstanding balances they leave, and the knock-off
/// rules those rest on.
/// </summary>
public sealed class ArapStandInTests : IDisposable
{
    private readonly ProgramRunner runner = new ProgramRunner();

    public ArapStandInTests()
    {
        runner.UseStandIn();
    }

    public void Dispose()
    {
        // xUnit calls this after each test, so the runner lives exactly as long as one test.
        runner.Dispose();
    }

    /// <summary>
    /// Runs one command written with ' for ", under a fresh commandId.
    /// </summary>
    private Dictionary<string, object> Run(string command, int exitCode = 0)
    {
        // Every ' becomes ", so a value can't hold an apostrophe; Substring(1) drops the leading {
        // so the commandId can go first. For example, "{'type':'list-ar-invoices'}" is sent as
        // {"commandId":"<32 hex digits>","type":"list-ar-invoices"}. exitCode goes to Execute as
        // well; the failing cases pass 2 and read "message".
        return runner.Execute("{\"commandId\":\"" + Guid.NewGuid().ToString("N") + "\"," + command.Replace('\'', '"').Substring(1), exitCode);
    }

    private static IDictionary<string, object> Item(IDictionary<string, object> result, string key, int index)
    {
        // Throws rather than returning null when the key is missing or the value is not a list of
        // dictionaries.
        return (IDictionary<string, object>)((List<object>)result[key])[index];
    }

    /// <summary>
    /// Validates, creates two (# in the fields becomes 1 and 2), lists, gets, reads the lines,
    /// updates, voids and deletes documents of one type, with the refusals for a void or deleted
    /// document; the book keeps the void one.
    /// </summary>
    private void RunLifecycle(string type, string plural, string fields, bool hasLines = true)
    {
        // The validation uses # as 0, so it differs from the two creates, and saved false shows
        // that it stores nothing; the count of 2 below depends on that.
        Assert.Equal(false, Run("{'type':'validate-" + type + "'," + fields.Replace("#", "0") + "}")["saved"]);
        string first = (string)Run("{'type':'create-" + type + "'," + fields.Replace("#", "1") + ",'description':'First'}")["docNo"];
        string second = (string)Run("{'type':'create-" + type + "'," + fields.Replace("#", "2") + ",'description':'Second'}")["docNo"];
        // Numbers come back as decimals, so counts are compared to 2m rather than 2.
        Assert.Equal(2m, Run("{'type':'list-" + plural + "'}")["rows"]);
        Assert.Equal("First", Run("{'type':'get-" + type + "','docNo':'" + first + "'}")["description"]);
        // Skipped for types without lines (contras); row 0 of the first document's lines carries
        // its DocNo.
        if (hasLines) Assert.Equal(first, Item(Run("{'type':'read-" + type + "-lines','docNo':'" + first + "'}"), "data", 0)["DocNo"]);
        Assert.Equal(true, Run("{'type':'update-" + type + "','docNo':'" + first + "','description':'Changed','ref':'R-1'}")["ok"]);
        Assert.Equal("Changed", Run("{'type':'get-" + type + "','docNo':'" + first + "'}")["description"]);

        Assert.Equal(true, Run("{'type':'void-" + type + "','docNo':'" + second + "'}")["ok"]);
        // Row 0 being the voided second document relies on the listing putting the later document
        // first.
        Assert.Equal("T", Item(Run("{'type':'list-" + plural + "'}"), "data", 0)["Cancelled"]);
        // A second void doesn't fail; it reports alreadyVoidOrCannotCancel and exits 0.
        Assert.Equal(true, Run("{'type':'void-" + type + "','docNo':'" + second + "'}")["alreadyVoidOrCannotCancel"]);
        Assert.Equal(true, Run("{'type':'update-" + type + "','docNo':'" + second + "','description':'Late'}")["editBlocked"]);
        // The unvoided first document is deleted; the voided second one stays in the book.
        Assert.Equal(true, Run("{'type':'delete-" + type + "','docNo':'" + first + "'}")["ok"]);
        // After the delete, both get and a repeated delete exit with 2 and "was not found".
        Assert.Contains("was not found", (string)Run("{'type':'get-" + type + "','docNo':'" + first + "'}", 2)["message"]);
        Assert.Contains("was not found", (string)Run("{'type':'delete-" + type + "','docNo':'" + first + "'}", 2)["message"]);
    }

    [Fact]
    public void InvoicesGoThroughTheirLifecycleAndVerifyAfterSave()
    {
        // For AP, # makes the supplier invoice numbers S-0, S-1 and S-2 distinct, which matters
        // because a duplicate supplierInvoiceNo for a creditor is refused (see below).
        RunLifecycle("ar-invoice", "ar-invoices", "'debtorCode':'300-A001','lines':[{'amount':'100','taxAmount':'6'},{'accountNo':'520-0000','amount':'20'}]");
        RunLifecycle("ap-invoice", "ap-invoices", "'creditorCode':'400-A001','supplierInvoiceNo':'S-#','amount':'80'");

        var ar = Run("{'type':'create-ar-invoice','debtorCode':'300-B001','lines':[{'amount':'10.50','taxAmount':'0.63'}],'verifyAfterSave':true}");
        // netTotal is amount plus tax, returned as text: 10.50 + 0.63 = 11.13.
        Assert.Equal("11.13", ar["netTotal"]);
        Assert.Equal(true, ((IDictionary<string, object>)ar["readBack"])["matched"]);
        var ap = Run("{'type':'create-ap-invoice','creditorCode':'400-B001','supplierInvoiceNo':'B-9','amount':'45','verifyAfterSave':true}");
        Assert.Equal(true, ((IDictionary<string, object>)ap["readBack"])["matched"]);
        // An AP invoice can be found by creditor and supplier invoice number instead of by docNo.
        Assert.Equal("C.O.D.", Run("{'type':'get-ap-invoice','creditorCode':'400-B001','supplierInvoiceNo':'B-9'}")["displayTerm"]);

        Assert.Contains("AP invoice already exists for supplierInvoiceNo B-9", (string)Run("{'type':'create-ap-invoice','creditorCode':'400-B001','supplierInvoiceNo':'B-9','amount':'1'}", 2)["message"]);
        Assert.Contains("Debtor was not found: 300-NOPE", (string)Run("{'type':'create-ar-invoice','debtorCode':'300-NOPE','amount':'1'}", 2)["message"]);
        // Reusing an existing docNo is refused even when the supplier invoice number is new.
        Assert.Contains("APInvoice " + ap["docNo"] + " already exists", (string)Run("{'type':'create-ap-invoice','creditorCode':'400-B001','supplierInvoiceNo':'B-10','docNo':'" + ap["docNo"] + "','amount':'1'}", 2)["message"]);
        // Voiding by creditor and supplier invoice number goes through the three-string cancel
        // overload, which operationUsed names.
        Assert.Equal("CancelAPInvoice(String,String,String)", Run("{'type':'void-ap-invoice','creditorCode':'400-B001','supplierInvoiceNo':'B-9'}")["operationUsed"]);
    }

    [Fact]
    public void PaymentsAndRefundsGoThroughTheirLifecycle()
    {
        // # makes the cheque numbers distinct for each document.
        RunLifecycle("ar-payment", "ar-payments", "'debtorCode':'300-A001','amount':'50','paymentMethod':'BANK','chequeNo':'C-#'");
        RunLifecycle("ap-payment", "ap-payments", "'creditorCode':'400-A001','amount':'50'");
        RunLifecycle("ar-refund", "ar-refunds", "'debtorCode':'300-A001','amount':'5'");
        RunLifecycle("ap-refund", "ap-refunds", "'creditorCode':'400-A001','amount':'5'");

        string docNo = (string)Run("{'type':'create-ar-payment','debtorCode':'300-B001','amount':'30'}")["docNo"];
        // paymentLines replace the document's lines: 20 + 15 gives 35 in place of the 30 it was
        // created with.
        Run("{'type':'update-ar-payment','docNo':'" + docNo + "','paymentLines':[{'paymentMethod':'BANK','amount':'20'},{'amount':'15'}]}");
        var payment = Run("{'type':'get-ar-payment','docNo':'" + docNo + "'}");
        Assert.Equal("35", payment["paymentAmt"]);
        Assert.Equal("BANK", Item(payment, "lines", 0)["PaymentMethod"]);
        // With detailMode update, amount 25 gives 40 = 25 + 15, which matches the first line
        // taking the new amount and keeping BANK while the 15 line stays.
        Run("{'type':'update-ar-payment','docNo':'" + docNo + "','detailMode':'update','amount':'25'}");
        payment = Run("{'type':'get-ar-payment','docNo':'" + docNo + "'}");
        Assert.Equal(new object[] { "40", "BANK" }, new object[] { payment["paymentAmt"], Item(payment, "lines", 0)["PaymentMethod"] });
        Assert.Contains("Payment method was not found in TelroNex: NOPE", (string)Run("{'type':'create-ap-payment','creditorCode':'400-A001','paymentMethod':'NOPE'}", 2)["message"]);
    }

    [Fact]
    public void CreditAndDebitNotesGoThroughTheirLifecycle()
    {
        RunLifecycle("ar-credit-note", "ar-credit-notes", "'debtorCode':'300-A001','amount':'12','reason':'Returned'");
        RunLifecycle("ar-debit-note", "ar-debit-notes", "'debtorCode':'300-A001','amount':'12','taxDocNo':'T-#'");
        RunLifecycle("ap-credit-note", "ap-credit-notes", "'creditorCode':'400-A001','amount':'12','supplierCreditNoteNo':'SC-#'");
        RunLifecycle("ap-debit-note", "ap-debit-notes", "'creditorCode':'400-A001','amount':'12','supplierDebitNoteNo':'SD-#'");

        string docNo = (string)Run("{'type':'create-ar-credit-note','debtorCode':'300-B001','amount':'12'}")["docNo"];
        // The new lines replace the single 12 line: two rows, 40 + 2 + 0.12 = 42.12.
        Run("{'type':'update-ar-credit-note','docNo':'" + docNo + "','lines':[{'amount':'40'},{'amount':'2','taxAmount':'0.12'}]}");
        var note = Run("{'type':'get-ar-credit-note','docNo':'" + docNo + "'}");
        Assert.Equal(2m, note["detailRows"]);
        Assert.Equal("42.12", note["netTotal"]);
    }

    [Fact]
    public void ContrasGoThroughTheirLifecycle()
    {
        // Contras pass false, so their lifecycle skips reading lines.
        RunLifecycle("arap-contra", "arap-contras", "'debtorCode':'300-A001','creditorCode':'400-A001','amount':'30'", false);
        // Asking a contra for a knock-off is refused outright rather than ignored.
        Assert.Contains("contra invoice knock-off is not enabled yet", (string)Run("{'type':'create-arap-contra','debtorCode':'300-A001','creditorCode':'400-A001','amount':'30','knockOffAmount':'5'}", 2)["message"]);
        Assert.Contains("Creditor was not found: 400-NOPE", (string)Run("{'type':'create-arap-contra','debtorCode':'300-A001','creditorCode':'400-NOPE'}", 2)["message"]);
    }

    [Fact]
    public void DepositsAreCreatedListedAndReadBack()
    {
        Assert.Equal("arDepositValidation", Run("{'type':'validate-ar-deposit','debtorCode':'300-A001','amount':'250'}")["name"]);
        string docNo = (string)Run("{'type':'create-ar-deposit','debtorCode':'300-A001','amount':'250','paymentMethod':'BANK','chequeNo':'D-1','description':'Advance'}")["docNo"];
        // paymentAmount is taken in place of amount; the count of 2 below includes this deposit.
        Run("{'type':'create-ar-deposit','debtorCode':'300-B001','paymentAmount':'75'}");
        Assert.Equal(2m, Run("{'type':'list-ar-deposits'}")["rows"]);
        var deposit = Run("{'type':'get-ar-deposit','docNo':'" + docNo + "'}");
        Assert.Equal("250", deposit["paymentAmount"]);
        Assert.Equal("D-1", Item(deposit, "lines", 0)["ChequeNo"]);

        // The create result already carries the paymentAmount, so no get is needed.
        Assert.Equal("40", Run("{'type':'create-ap-deposit','creditorCode':'400-A001','amount':'40'}")["paymentAmount"]);
        Assert.Equal(1m, Run("{'type':'list-ap-deposits'}")["rows"]);
        Assert.Contains("AP deposit was not found", (string)Run("{'type':'get-ap-deposit','docNo':'NOPE'}", 2)["message"]);
    }

    [Fact]
    public void PaymentsKnockOffInvoicesAndTheOutstandingBalancesFollow()
    {
        string first = (string)Run("{'type':'create-ar-invoice','debtorCode':'300-A001','amount':'100'}")["docNo"];
        string second = (string)Run("{'type':'create-ar-invoice','debtorCode':'300-A001','amount':'50'}")["docNo"];
        // Invoices of 100 and 50; the 120 payment knocks 100 off the first and 20 off the second.
        var payment = Run("{'type':'create-ar-payment','debtorCode':'300-A001','amount':'120','knockOffs':[{'docType':'RI','docNo':'" + first + "','amount':'100'},{'docType':'RI','docNo':'" + second + "','amount':'20'}]}");
        Assert.Equal(2m, payment["knockOffAppliedCount"]);
        Assert.Equal("120", payment["knockOffAmt"]);

        var outstanding = Run("{'type':'read-ar-outstanding','debtorCode':'300-A001'}");
        // The first invoice is fully paid and drops out; only the second is left, with 50 − 20 =
        // 30.
        Assert.Equal(1m, outstanding["rows"]);
        Assert.Equal(second, Item(outstanding, "data", 0)["DocNo"]);
        Assert.Equal(30m, Item(outstanding, "data", 0)["Outstanding"]);
        Assert.Equal("30", Run("{'type':'read-ar-outstanding-documents','debtorCode':'300-A001'}")["totalOutstanding"]);
        Assert.Equal(2m, Run("{'type':'get-ar-payment','docNo':'" + payment["docNo"] + "'}")["paidDocumentsRows"]);
        var lines = Run("{'type':'read-ar-detail-lines','debtorCode':'300-A001'}");
        // The two invoices and the payment; the payment comes last, at row 2.
        Assert.Equal(3m, lines["rows"]);
        Assert.Equal("ar-payment", Item(lines, "data", 2)["Document"]);

        // The new knockOffs replace the old ones: only 60 off the first invoice, so 40 + 50 = 90
        // is outstanding.
        Run("{'type':'update-ar-payment','docNo':'" + payment["docNo"] + "','knockOffs':[{'docType':'RI','docNo':'" + first + "','amount':'60'}]}");
        Assert.Equal("90", Run("{'type':'read-ar-outstanding-documents','debtorCode':'300-A001'}")["totalOutstanding"]);
        Run("{'type':'void-ar-payment','docNo':'" + payment["docNo"] + "'}");
        // Voiding the payment releases every knock-off: 100 + 50 = 150. No debtorCode is given,
        // but only 300-A001 has documents in this test.
        Assert.Equal("150", Run("{'type':'read-ar-outstanding-documents'}")["totalOutstanding"]);

        string bill = (string)Run("{'type':'create-ap-invoice','creditorCode':'400-A001','supplierInvoiceNo':'S-1','amount':'80'}")["docNo"];
        // A single knock-off can be given through the knockOffDocType, knockOffDocNo and
        // knockOffAmount keys instead of a list: 80 − 50 leaves 30.
        Run("{'type':'create-ap-payment','creditorCode':'400-A001','amount':'50','knockOffDocType':'PI','knockOffDocNo':'" + bill + "','knockOffAmount':'50'}");
        Assert.Equal(30m, Item(Run("{'type':'read-ap-outstanding','creditorCode':'400-A001'}"), "data", 0)["Outstanding"]);
        Assert.Equal("30", Run("{'type':'read-ap-outstanding-documents','creditorCode':'400-A001'}")["totalOutstanding"]);
        // The bill and the payment.
        Assert.Equal(2m, Run("{'type':'read-ap-detail-lines'}")["rows"]);
    }

    [Fact]
    public void KnockOffsTakeOnlyTheDocumentTypesAndAmountsThatFit()
    {
        string invoice = (string)Run("{'type':'create-ar-invoice','debtorCode':'300-A001','amount':'100'}")["docNo"];
        string other = (string)Run("{'type':'create-ar-invoice','debtorCode':'300-B001','amount':'70'}")["docNo"];
        // The note of 30 tries five knock-offs against the 100 invoice of 300-A001 and the 70
        // invoice of 300-B001.
        var note = Run("{'type':'create-ar-credit-note','debtorCode':'300-A001','amount':'30','knockOffs':["
            + "{'docType':'invoice','docNo':'" + invoice + "','amount':'10'},{'docType':'credit-note','docNo':'" + invoice + "','amount':'5'},"
            + "{'docType':'RI','docNo':'" + other + "','amount':'5'},{'docType':'IV','docNo':'" + invoice + "','amount':'0'},"
            + "{'docType':'IV','docNo':'" + invoice + "','amount':'25'}]}");
        // "invoice" is accepted as a document type; 10 is applied.
        Assert.Equal(true, Item(note, "knockOffs", 0)["applied"]);
        Assert.Equal("RC", Item(note, "knockOffs", 1)["docType"]);
        // "credit-note" is read as RC, and an RC knock-off aimed at an invoice's number is not
        // applied.
        Assert.Equal(false, Item(note, "knockOffs", 1)["applied"]);
        // RI is a valid invoice type (it applies in the test above), so this one fails because the
        // invoice belongs to the other debtor.
        Assert.Equal(false, Item(note, "knockOffs", 2)["applied"]);
        Assert.Equal("amount must be greater than zero", Item(note, "knockOffs", 3)["skipReason"]);
        // 10 + 25 = 35 would exceed the note's 30, so this knock-off is not applied.
        Assert.Equal(false, Item(note, "knockOffs", 4)["applied"]);

        string payment = "{'type':'create-ar-payment','debtorCode':'300-A001','amount':'500','knockOffDocType':'IV','knockOffDocNo':'" + invoice + "','knockOffAmount':'";
        // After the note's 10, the invoice has 90 outstanding, so 95 is refused even though the
        // payment of 500 could cover it, while 90 fits.
        Assert.Equal(0m, Run(payment + "95'}")["knockOffAppliedCount"]);
        Assert.Equal(1m, Run(payment + "90'}")["knockOffAppliedCount"]);
        // "credit note" with a space is also accepted, and the 20 left unapplied on the note (30 −
        // 10) can be refunded.
        Assert.Equal(1m, Run("{'type':'create-ar-refund','debtorCode':'300-A001','amount':'20','knockOffDocType':'credit note','knockOffDocNo':'" + note["docNo"] + "','knockOffAmount':'20'}")["knockOffAppliedCount"]);
        Assert.Equal("20", Run("{'type':'get-ar-credit-note','docNo':'" + note["docNo"] + "'}")["refundAmt"]);

        // The invoice now has knock-offs against it, so the void reports alreadyVoidOrCannotCancel
        // and the delete below fails with exit 2.
        Assert.Equal(true, Run("{'type':'void-ar-invoice','docNo':'" + invoice + "'}")["alreadyVoidOrCannotCancel"]);
        Assert.Contains("Cannot delete ARInvoice " + invoice, (string)Run("{'type':'delete-ar-invoice','docNo':'" + invoice + "'}", 2)["message"]);
    }
}
