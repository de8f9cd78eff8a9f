/*
 * Drives the general-ledger, cash-book, bank-reconciliation, chart-of-accounts, tax and e-invoice
 * command types through runner.Execute. The constructor calls UseStandIn first, so every command
 * runs against that book. Run builds each command's JSON from a type, a fresh GUID commandId and
 * extra fields written with single quotes, and passes the exit code it expects; Refusal expects 2
 * and returns the message. Rows, Lines and Balance unpack the data array, line arrays and account
 * balance. Each test expects document numbers to start at 000001 and balances at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// The connector's general ledger, tax settings and e-invoice jobs on the SDK stand-in, run
/// through the console's execute: journal entries, the cash book, bank reconciliations, the chart
/// of accounts, and the rules they rest on.
/// </summary>
public sealed class GlStandInTests : IDisposable
{
    private readonly ProgramRunner runner = new ProgramRunner();

    public GlStandInTests()
    {
        // This must run before any Execute, so that every command goes to the book UseStandIn sets
        // up.
        runner.UseStandIn();
    }

    public void Dispose()
    {
        runner.Dispose();
    }

    /// <summary>
    /// Runs one command; fields are JSON members written with ' for ".
    /// </summary>
    private Dictionary<string, object> Run(string type, string fields = "", int exitCode = 0)
    {
        // Every ' becomes ", so field values cannot hold an apostrophe. Empty fields add nothing;
        // otherwise a comma joins them after commandId.
        string extra = fields.Length == 0 ? "" : "," + fields.Replace('\'', '"');
        // The "N" format gives 32 hex digits without dashes, so each command has a distinct
        // commandId.
        return runner.Execute("{\"type\":\"" + type + "\",\"commandId\":\"" + Guid.NewGuid().ToString("N") + "\"" + extra + "}", exitCode);
    }

    private string Refusal(string type, string fields)
    {
        // Exit code 2 is required, and the refusal text is read from message.
        return (string)Run(type, fields, 2)["message"];
    }

    private static List<IDictionary<string, object>> Rows(IDictionary<string, object> result)
    {
        // data must be a List<object> of dictionaries, or the cast throws and fails the test.
        return ((List<object>)result["data"]).Cast<IDictionary<string, object>>().ToList();
    }

    private static List<IDictionary<string, object>> Lines(IDictionary<string, object> result, string key = "lines")
    {
        // key picks other line arrays, such as paymentLines on cash-book entries.
        return ((List<object>)result[key]).Cast<IDictionary<string, object>>().ToList();
    }

    private decimal Balance(string accNo)
    {
        // The balance comes back as a decimal, debit minus credit, as the figures below show.
        return (decimal)Run("read-gl-account-balance", "'accNo':'" + accNo + "'")["balance"];
    }

    [Fact]
    public void JournalEntriesMoveBalancesAndAreReadUpdatedVoidedAndDeleted()
    {
        Assert.Equal(0m, Balance("310-0000"));
        // Two lines of 1000.50, debit 310-0000 and credit 200-0000, balance exactly.
        var capital = Run("create-journal-entry", "'description':'Owner capital','lines':[{'accNo':'310-0000','debit':'1000.50'},{'accNo':'200-0000','credit':'1000.50'}]");
        Assert.Equal("JE-000001", capital["docNo"]);
        Assert.Equal("GENERAL", capital["journalType"]);
        // The shorthand debitAccNo, creditAccNo and amount makes a two-line entry, here crediting
        // 300 to 310-0000.
        var rent = Run("create-journal-entry", "'description':'Rent','debitAccNo':'900-0000','creditAccNo':'310-0000','amount':'300'");
        Assert.Equal("JE-000002", rent["docNo"]);
        // 310-0000 is 1000.50 debit minus 300 credit = 700.5; 200-0000 is only credited, so
        // -1000.5.
        Assert.Equal(700.5m, Balance("310-0000"));
        Assert.Equal(-1000.5m, Balance("200-0000"));

        // Validate answers ok without saving; the listing still has two entries.
        Assert.Equal(true, Run("validate-journal-entry", "'debitAccNo':'900-0000','creditAccNo':'310-0000','amount':'1'")["ok"]);
        var read = Run("get-journal-entry", "'docNo':'JE-000001'");
        Assert.Equal("Owner capital", read["description"]);
        // Lines keep the given order, with AccNo keys capitalised.
        Assert.Equal(new object[] { "310-0000", "200-0000" }, Lines(read).Select(line => line["AccNo"]));
        Assert.Equal(2m, Run("list-journal-entries")["rows"]);

        // New lines replace the old ones, so 310-0000 becomes 1000.5 - 350 = 650.5.
        var updated = Run("update-journal-entry", "'docNo':'JE-000002','description':'Rent December','lines':[{'accNo':'900-0000','debit':'350'},{'accNo':'310-0000','credit':'350'}]");
        Assert.Equal("header/simple+lines", updated["updatedFields"]);
        // docKey 2 reaches JE-000002 as well as its docNo.
        Assert.Equal("Rent December", Run("get-journal-entry", "'docKey':'2'")["description"]);
        Assert.Equal(650.5m, Balance("310-0000"));

        // Voiding removes the entry's effect, so the balance returns to 1000.5.
        Assert.Equal(true, Run("void-journal-entry", "'docNo':'JE-000002'")["ok"]);
        Assert.Equal(1000.5m, Balance("310-0000"));
        // Voiding it again answers ok false instead of failing.
        Assert.Equal(false, Run("void-journal-entry", "'docNo':'JE-000002'")["ok"]);
        Assert.Equal("JE-000002", Rows(Run("list-journal-entries", "'status':'cancelled'")).Single()["DocNo"]);
        // A voided entry cannot be edited; the job reports editBlocked instead of a refusal.
        Assert.Equal(true, Run("update-journal-entry", "'docNo':'JE-000002','description':'Again'")["editBlocked"]);

        // A voided entry can still be deleted; a second delete is refused with the not-found
        // message.
        Assert.Equal(true, Run("delete-journal-entry", "'docKey':'2'")["deleted"]);
        Assert.Equal(1m, Run("list-journal-entries")["rows"]);
        Assert.Equal("Journal entry was not found: 2", Refusal("delete-journal-entry", "'docKey':'2'"));
    }

    [Fact]
    public void JournalEntriesMustBalanceAndUseKnownAccountsAndNumbers()
    {
        // Debit 100 against credit 99.99 is refused, and nothing is stored.
        Assert.Equal("Journal entry is not balanced. Total debit 100 does not equal total credit 99.99.",
            Refusal("create-journal-entry", "'lines':[{'accNo':'310-0000','debit':'100'},{'accNo':'200-0000','credit':'99.99'}]"));
        Assert.Equal(0m, Run("list-journal-entries")["rows"]);
        // An unknown account is refused with its number in the message.
        Assert.Contains("was not found: 999-9999", Refusal("create-journal-entry", "'lines':[{'accNo':'999-9999','debit':'5'},{'accNo':'310-0000','credit':'5'}]"));

        Run("create-journal-entry", "'docNo':'JV-1','debitAccNo':'900-0000','creditAccNo':'310-0000','amount':'40'");
        // The second JV-1 is refused for its number, though it gives no amount.
        Assert.Equal("Document number JV-1 already exists.", Refusal("create-journal-entry", "'docNo':'JV-1','debitAccNo':'900-0000','creditAccNo':'310-0000'"));
        // A line patch that leaves the entry unbalanced is refused and the stored lines stay.
        Assert.Equal("Journal entry is not balanced. Total debit 45 does not equal total credit 40.",
            Refusal("update-journal-entry", "'docNo':'JV-1','detailMode':'append','lines':[{'accNo':'900-0000','debit':'5'}]"));
        // detailCount comes back as the string "2", so the refused append left the stored lines as
        // they were.
        Assert.Equal("2", Run("get-journal-entry", "'docNo':'JV-1'")["detailCount"]);
        // 310-0000 was only credited 40, so its balance is -40.
        Assert.Equal(-40m, Balance("310-0000"));
        // Update mode patches lines by lineNo; both sides at 45 balance, and 310-0000 becomes -45.
        Run("update-journal-entry", "'docNo':'JV-1','detailMode':'update','lines':[{'lineNo':1,'debit':'45'},{'lineNo':2,'credit':'45'}]");
        Assert.Equal(-45m, Balance("310-0000"));
    }

    [Fact]
    public void CashBookEntriesAreCreatedReadListedUpdatedVoidedAndDeleted()
    {
        // Two lines of 300 and 20.50 total 320.50, paid by one BANK row that carries a cheque
        // number.
        var payment = Run("create-gl-cash-book-payment", "'description':'Office rent','dealWith':'Landlord','lines':[{'accNo':'900-0000','amount':'300'},{'accNo':'900-0000','amount':'20.50'}],"
            + "'payments':[{'paymentMethod':'BANK','amount':'320.50','chequeNo':'CHQ1001'}]");
        Assert.Equal("PV-000001", payment["docNo"]);
        // totalPayment is text and keeps both decimals, "320.50".
        Assert.Equal("320.50", payment["totalPayment"]);
        // With only amount and method, a receipt gets a single line on 500-0000; receipts are
        // numbered OR- and payments PV-.
        var receipt = Run("create-gl-cash-book-receipt", "'description':'Cash sale','amount':'150','paymentMethod':'CASH'");
        Assert.Equal("OR-000001", receipt["docNo"]);
        Assert.Equal("500-0000", Lines(receipt).Single()["AccNo"]);
        // Validate jobs answer ok for amount-only payloads without storing them; the listing later
        // counts only two documents.
        Assert.Equal(true, Run("validate-gl-cash-book-payment", "'amount':'10'")["ok"]);
        Assert.Equal(true, Run("validate-gl-cash-book-receipt", "'amount':'10'")["ok"]);

        var read = Run("get-gl-cash-book-entry", "'docNo':'PV-000001'");
        Assert.Equal("Landlord", read["dealWith"]);
        Assert.Equal(2, Lines(read).Count);
        Assert.Equal("CHQ1001", Lines(read, "paymentLines").Single()["ChequeNo"]);
        Assert.Equal(2m, Run("list-gl-cash-book-documents")["rows"]);
        var bankCash = Rows(Run("list-gl-bank-cash-accounts"));
        // Only 310-0000 and 320-0000 are bank or cash accounts here.
        Assert.Equal(new object[] { "310-0000", "320-0000" }, bankCash.Select(row => row["AccNo"]));
        // The book has 14 cash-flow account rows.
        Assert.Equal(14m, Run("read-gl-cash-flow-accounts")["rows"]);
        var entries = Rows(Run("list-gl-cash-book-entries"));
        // Entries list the payment first; each row fills Receipt or Payment and leaves the other
        // 0.
        Assert.Equal(new object[] { 0m, 150m }, entries.Select(row => row["Receipt"]));
        Assert.Equal(new object[] { 320.5m, 0m }, entries.Select(row => row["Payment"]));

        // Lines and payments are replaced with one 400 line paid by one 400 row.
        var updated = Run("update-gl-cash-book-entry", "'docNo':'PV-000001','note':'December','lines':[{'accNo':'900-0000','amount':'400'}],'payments':[{'paymentMethod':'BANK','amount':'400'}]");
        Assert.Equal("400", updated["netTotal"]);
        // docKey 1 reaches PV-000001; the note is read from the data object.
        Assert.Equal("December", ((IDictionary<string, object>)Run("get-gl-cash-book-entry", "'docKey':'1'")["data"])["Note"]);

        // After the receipt is voided, only PV-000001 counts as active, and the voided receipt can
        // then be deleted.
        Assert.Equal(true, Run("void-gl-cash-book-entry", "'docNo':'OR-000001'")["ok"]);
        Assert.Equal("PV-000001", Rows(Run("list-gl-cash-book-documents", "'status':'active'")).Single()["DocNo"]);
        Assert.Equal(true, Run("delete-gl-cash-book-entry", "'docNo':'OR-000001'")["deleted"]);
        Assert.Equal(1m, Run("list-gl-cash-book-documents")["rows"]);
    }

    [Fact]
    public void CashBookPaymentRowsMustPayTheLinesThroughKnownMethods()
    {
        // The lines total 100 but the payments 60, so Validate's false becomes the refusal
        // message.
        Assert.Equal("TelroNex CashBook.Validate returned false.", Refusal("validate-gl-cash-book-payment", "'lines':[{'accNo':'900-0000','amount':'100'}],'payments':[{'paymentMethod':'BANK','amount':'60'}]"));
        // An unknown payment method is refused, and neither refusal stored a document.
        Assert.Equal("Payment method was not found: NOPE", Refusal("create-gl-cash-book-receipt", "'amount':'10','paymentMethod':'NOPE'"));
        Assert.Equal(0m, Run("list-gl-cash-book-documents")["rows"]);

        // A payment with only an amount defaults its line to 610-0000.
        Assert.Equal("610-0000", Lines(Run("validate-gl-cash-book-payment", "'amount':'10'")).Single()["AccNo"]);

        // Lines of 100 + 50 are paid by one 150 row.
        Run("create-gl-cash-book-payment", "'lines':[{'accNo':'900-0000','amount':'100'},{'accNo':'900-0000','amount':'50'}],'payments':[{'paymentMethod':'BANK','amount':'150'}]");
        // A line edit that the payment rows no longer pay is refused and the stored entry stays.
        Assert.Equal("TelroNex CashBook.Validate returned false.", Refusal("update-gl-cash-book-entry", "'docNo':'PV-000001','detailMode':'update','lines':[{'lineNo':2,'amount':'60'}]"));
        var read = Run("get-gl-cash-book-entry", "'docNo':'PV-000001'");
        // The stored total and line amounts, kept as strings, are unchanged.
        Assert.Equal("150", read["netTotal"]);
        Assert.Equal(new object[] { "100", "50" }, Lines(read).Select(line => line["Amount"]));
    }

    [Fact]
    public void BankReconciliationsClearTheTickedBankTransactions()
    {
        // Only the BANK payment and BANK receipt post to 310-0000; the CASH receipt does not.
        Run("create-gl-cash-book-payment", "'amount':'400','paymentMethod':'BANK','chequeNo':'CHQ1'");
        Run("create-gl-cash-book-receipt", "'amount':'1000','paymentMethod':'BANK'");
        Run("create-gl-cash-book-receipt", "'amount':'50','paymentMethod':'CASH'");
        var uncleared = Rows(Run("list-gl-bank-reconciliation-uncleared", "'accNo':'310-0000'"));
        // Uncleared rows come receipt first, so index 1 is the cheque payment.
        Assert.Equal(new object[] { "OR-000001", "PV-000001" }, uncleared.Select(row => row["DocNo"]));
        string chequeKey = Convert.ToString(uncleared[1]["BankTransKey"]);
        // The recon date is today in yyyy-MM-dd; account and date together identify the
        // reconciliation.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        string recon = "'accNo':'310-0000','reconDate':'" + today + "'";

        // The selected keys are a comma-separated string here. Validate builds a New draft with
        // one ticked row but saves nothing, so two rows stay uncleared.
        var draft = Run("validate-gl-bank-reconciliation", recon + ",'selectedBankTransKeys':'" + chequeKey + "'");
        Assert.Equal("New", draft["bankReconState"]);
        Assert.Equal(1m, draft["selectedRowCount"]);
        Assert.Equal(2m, Run("list-gl-bank-reconciliation-uncleared", "'accNo':'310-0000'")["rows"]);

        // Saving with the cheque ticked and balance -400 clears it, leaving only the receipt.
        Assert.Equal(true, Run("create-gl-bank-reconciliation", recon + ",'selectedBankTransKeys':'" + chequeKey + "','actualBalance':'-400'")["saved"]);
        Assert.Equal("OR-000001", Rows(Run("list-gl-bank-reconciliation-uncleared", "'accNo':'310-0000'")).Single()["DocNo"]);
        // A second reconciliation for the same account and date is refused.
        Assert.Contains("already exists", Refusal("create-gl-bank-reconciliation", recon + ",'selectedBankTransKeys':'" + chequeKey + "','actualBalance':'-400'"));
        var stored = Run("get-gl-bank-reconciliation", recon);
        // Lines follow the uncleared order: receipt unticked F, cheque ticked T.
        Assert.Equal(new object[] { "F", "T" }, Lines(stored).Select(line => line["Tick"]));
        Assert.Equal("-400", ((IDictionary<string, object>)stored["data"])["ActualBankStatementBalance"]);

        // selectedBankTransKeys also accepts a JSON array. Ticking both clears every row, and the
        // statement balance becomes 1000 - 400 = 600.
        Run("update-gl-bank-reconciliation", recon + ",'selectedBankTransKeys':[" + chequeKey + "," + uncleared[0]["BankTransKey"] + "],'actualBalance':'600'");
        Assert.Equal(0m, Run("list-gl-bank-reconciliation-uncleared", "'accNo':'310-0000'")["rows"]);
        var listed = Rows(Run("list-gl-bank-reconciliations")).Single();
        Assert.Equal(2m, listed["ClearedCount"]);
        Assert.Equal(600m, listed["ActualBankStatementBalance"]);

        // Voiding is blocked, while deleting needs confirmDelete true and returns both rows to
        // uncleared.
        Assert.Equal(true, Run("void-gl-bank-reconciliation", recon)["voidBlocked"]);
        Assert.Equal(true, Run("delete-gl-bank-reconciliation", recon + ",'confirmDelete':true")["deleted"]);
        Assert.Equal(2m, Run("list-gl-bank-reconciliation-uncleared", "'accNo':'310-0000'")["rows"]);
        Assert.Contains("was not found for 310-0000", Refusal("get-gl-bank-reconciliation", recon));
        // An account outside the chart is refused for validate too.
        Assert.Equal("GL account was not found: 399-0000", Refusal("validate-gl-bank-reconciliation", "'accNo':'399-0000','reconDate':'" + today + "'"));
    }

    [Fact]
    public void ChequeAndReceiptPaymentListingsFollowTheirCriteria()
    {
        // Three documents fall inside the window built below, and the last receipt falls after it.
        Run("create-gl-cash-book-payment", "'docDate':'2026-03-02','amount':'400','paymentMethod':'BANK','chequeNo':'CHQ1'");
        Run("create-gl-cash-book-payment", "'docDate':'2026-03-20','amount':'25','paymentMethod':'CASH','chequeNo':'CASH-CHQ'");
        Run("create-gl-cash-book-receipt", "'docDate':'2026-03-05','amount':'70','paymentMethod':'BANK','chequeNo':'PBB77'");
        Run("create-gl-cash-book-receipt", "'docDate':'2026-04-01','amount':'90','paymentMethod':'BANK'");
        // The first receipt, the only received cheque, is voided.
        Run("void-gl-cash-book-entry", "'docNo':'OR-000001'");
        string march = "'fromDate':'2026-03-01','toDate':'2026-03-31'";

        Func<string, IEnumerable<object>> cheques = criteria => Rows(Run("list-gl-cheques", march + criteria)).Select(row => row["ChequeNo"]);
        // By default, issued cheques come from both bank and cash accounts, in date order.
        Assert.Equal(new object[] { "CHQ1", "CASH-CHQ" }, cheques(""));
        // showCashAccount false drops the cheque on the cash account.
        Assert.Equal(new object[] { "CHQ1" }, cheques(",'showCashAccount':'false'"));
        // Received cheques list nothing while the only one is voided; cancelled and all include
        // it.
        Assert.Empty(cheques(",'chequeOption':'received'"));
        Assert.Equal(new object[] { "PBB77" }, cheques(",'chequeOption':'received','cancelled':'cancelled'"));
        Assert.Equal(new object[] { "PBB77" }, cheques(",'chequeOption':'received','cancelled':'all'"));

        Func<string, IEnumerable<object>> entries = criteria => Rows(Run("list-gl-cash-book-entries", criteria)).Select(row => row["DocNo"]);
        // Voided OR-000001 is not listed, so only the two payments fall in the window.
        Assert.Equal(new object[] { "PV-000001", "PV-000002" }, entries(march));
        // accountNo narrows the list to entries on that bank or cash account.
        Assert.Equal(new object[] { "PV-000001" }, entries(march + ",'accountNo':'310-0000'"));
        Assert.Equal(new object[] { "OR-000002" }, entries("'fromDate':'2026-04-01','toDate':'2026-04-30'"));
        // An account that is not bank or cash is refused.
        Assert.Contains("No bank/cash accounts matched", Refusal("list-gl-cash-book-entries", "'accountNo':'900-0000'"));
    }

    [Fact]
    public void TheChartOfAccountsIsReadAndExtended()
    {
        // limit caps the returned rows at 3.
        Assert.Equal(3m, Run("read-chart-accounts", "'limit':'3'")["returnedRows"]);
        Assert.Equal("Bank", Rows(Run("get-gl-account", "'accNo':'310-0000'")).Single()["Description"]);
        Assert.Equal("GL account was not found: 311-0000", Refusal("get-gl-account", "'accNo':'311-0000'"));

        // The code SBK is reported back as the special type name Bank, and parentAccNo is stored.
        var bank = Run("create-gl-account", "'accNo':'311-0000','description':'Maybank current','accType':'CA','parentAccNo':'310-0000','specialAccType':'SBK'");
        Assert.Equal("Bank", bank["specialAccType"]);
        Assert.Equal("310-0000", Rows(Run("get-gl-account", "'accNo':'311-0000'")).Single()["ParentAccNo"]);
        // A duplicate account number is refused, as is an unknown account type.
        Assert.Equal("GL account 311-0000 already exists.", Refusal("create-gl-account", "'accNo':'311-0000','description':'Again','accType':'CA'"));
        Assert.Equal("Account type was not found: ZZ", Refusal("create-gl-account", "'accNo':'312-0000','description':'Odd','accType':'ZZ'"));

        // One call creates both accounts, each with its own special type.
        var assets = Run("create-fixed-asset-gl-accounts", "'fixedAssetAccNo':'150-0000','fixedAssetDescription':'Motor vehicles','accumulatedDepreciationAccNo':'150-1000',"
            + "'accumulatedDepreciationDescription':'Accumulated depreciation','accType':'FA'");
        Assert.Equal("AccumulatedDepreciation", ((IDictionary<string, object>)assets["accumulatedDepreciationAccount"])["specialAccType"]);
        Assert.Equal("FixedAsset", Rows(Run("get-gl-account", "'accNo':'150-0000'")).Single()["SpecialAccType"]);
        // The chart had 14 accounts; adding 311-0000, 150-0000 and 150-1000 gives 17.
        Assert.Equal(17m, Run("read-chart-accounts")["rows"]);
    }

    [Fact]
    public void TaxAndEInvoiceReadsAnswerFromTheBookAndTheirWritesAreBlocked()
    {
        // The GST settings come back as a table whose first column is GSTSettingName.
        Assert.Equal("GSTSettingName", ((List<object>)Run("read-gst-settings")["columns"])[0]);
        // SST settings are name/value rows; the register number is read by name.
        Assert.Equal("W10-2601-32000001", Rows(Run("read-sst-settings")).Single(row => (string)row["SSTSettingName"] == "SSTRegisterNo")["SSTSettingValue"]);
        // There are no GST processors and one SST processor, so getting GST key 1 is refused.
        Assert.Equal(0m, Run("list-gst-processors")["rows"]);
        Assert.Equal(1m, Run("list-sst-processors")["rows"]);
        Assert.Equal("SST-02 January - February 2026", Run("get-sst-processor", "'key':'1'")["description"]);
        Assert.Equal("gstProcessor was not found: 1", Refusal("get-gst-processor", "'key':'1'"));
        // Each tax write answers ok false rather than a refusal, with the default exit code 0.
        foreach (string write in new[] { "update-gst-settings", "update-sst-settings", "create-gst-processor", "update-sst-processor", "create-sst-payment" })
            Assert.Equal(false, Run(write)["ok"]);

        // The setting is read from the data object's Environment field.
        Assert.Equal("Sandbox", ((IDictionary<string, object>)Run("einvoice.setting.get")["data"])["Environment"]);
        foreach (string read in new[] { "einvoice.status.list", "einvoice.consolidated.list", "einvoice.self-billed.list", "einvoice.supplier-item-mapping.list" })
            Assert.Equal(0m, Run(read)["rows"]);
        Assert.Equal("EInvoiceSupplierItemMapping", Run("einvoice.supplier-item-mapping.list")["source"]);
        // Submit, cancel and draft actions exit 0 but report eInvoiceActionBlocked true.
        foreach (string action in new[] { "einvoice.submit", "einvoice.cancel", "einvoice.consolidated.create-draft" })
            Assert.Equal(true, Run(action)["eInvoiceActionBlocked"]);
    }
}
