using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// The connector's POS jobs on the SDK stand-in, run through the console's execute with the POS
/// backend path on the stand-in folder: the cash receipt listing of the seeded transactions of 2
/// and 3 March 2026 and the raw bundle of one transaction, and the rules they rest on.
/// </summary>
public sealed class PosStandInTests : IDisposable
{
    /// <summary>
    /// Several facts share this two-day window; Run turns each ' into " before the JSON is read.
    /// </summary>
    private const string Range = "'fromDate':'2026-03-02','toDate':'2026-03-03'";
    private readonly ProgramRunner runner = new ProgramRunner();

    public PosStandInTests()
    {
        runner.UseStandIn();
        Environment.SetEnvironmentVariable("TELRONEX_POS_BACKEND_PATH", Environment.GetEnvironmentVariable("TELRONEX_ACCOUNTING_PATH"));
    }

    public void Dispose()
    {
        // The runner's Dispose does not reset this variable, and the variable is process-wide, so
        // it is cleared here before the runner is disposed.
        Environment.SetEnvironmentVariable("TELRONEX_POS_BACKEND_PATH", null);
        runner.Dispose();
    }

    /// <summary>
    /// Runs one command; fields are JSON members written with ' for ".
    /// </summary>
    private Dictionary<string, object> Run(string type, string fields, int exitCode = 0)
    {
        // Every apostrophe becomes a double quote, so field values cannot contain one. For
        // example, 'docKey':'2' is sent as "docKey":"2".
        return runner.Execute("{\"type\":\"" + type + "\",\"commandId\":\"" + Guid.NewGuid().ToString("N") + "\"," + fields.Replace('\'', '"') + "}", exitCode);
    }

    private string Refusal(string type, string fields)
    {
        // A refusal must exit with 2, and its message is read from the JSON printed on stderr.
        return (string)Run(type, fields, 2)["message"];
    }

    private static List<IDictionary<string, object>> Rows(IDictionary<string, object> result, string table)
    {
        // Each table is an object whose data member holds the rows; the casts throw if the printed
        // shape differs.
        return ((List<object>)((IDictionary<string, object>)result[table])["data"]).Cast<IDictionary<string, object>>().ToList();
    }

    /// <summary>
    /// The transactions listed, once each, as DocNo or DocNo/GroupBy.
    /// </summary>
    private List<string> Listed(string fields, bool withGroup = false)
    {
        // A group is appended only on request, which gives entries such as A1-000001/HQ.
        return Rows(Run("list-pos-raw-transactions", fields), "distinctTransactions").Select(row => row["DocNo"] + (withGroup ? "/" + row["GroupBy"] : "")).ToList();
    }

    [Fact]
    public void CashReceiptsAreListedByStatusGroupAndSort()
    {
        var listed = Run("list-pos-raw-transactions", Range);
        Assert.Equal("env:TELRONEX_POS_BACKEND_PATH", listed["posInstallSource"]);
        // The seven rows come from five transactions: B1-000001 has two payments and B1-000002 was
        // paid twice.
        Assert.Equal(7m, listed["rows"]);
        Assert.Equal(7m, listed["paymentRows"]);
        // Cancelled A1-000002 is left out by default, and the order is not DocNo order.
        Assert.Equal(new[] { "A1-000001", "B1-000001", "B1-000002", "A1-000003", "A1-000004" }, Rows(listed, "distinctTransactions").Select(row => row["DocNo"]));
        var split = Rows(listed, "transactions").Where(row => (string)row["DocNo"] == "B1-000001").ToList();
        Assert.Equal(new object[] { "CASH", "BANK" }, split.Select(row => row["PaymentMethod"]));
        Assert.Equal(new object[] { 20m, 30m }, split.Select(row => row["PaymentAmt"]));

        // The location groups come first (HQ before STORE), and each group is then sorted by
        // document number.
        Assert.Equal(new[] { "A1-000001/HQ", "A1-000003/HQ", "A1-000004/HQ", "B1-000001/STORE", "B1-000002/STORE" },
            Listed(Range + ",'groupBy':'location','sortBy':'DocumentNo'", true));
        Assert.Equal(new[] { "A1-000001/2026-03-02", "A1-000002/2026-03-02", "B1-000001/2026-03-02", "B1-000002/2026-03-02", "A1-000003/2026-03-03", "A1-000004/2026-03-03" },
            Listed(Range + ",'groupBy':'Date','sortBy':'DocumentNo','status':'All'", true));
        Assert.Equal(new[] { "A1-000002" }, Listed(Range + ",'transactionStatus':'Cancelled'"));

        // The next three messages are .NET Enum.Parse failures, so status, groupBy and sortBy are
        // parsed as enums.
        Assert.Equal("Requested value 'Open' was not found.", Refusal("list-pos-raw-transactions", "'status':'Open'"));
        Assert.Equal("Requested value 'Item' was not found.", Refusal("list-pos-raw-transactions", "'groupBy':'Item'"));
        Assert.Equal("Requested value 'Amount' was not found.", Refusal("list-pos-raw-transactions", "'sortBy':'Amount'"));
        // dateType is checked separately and names both allowed values in its message.
        Assert.Equal("filterByDateType must be PaymentTime or DocumentDate: Shift", Refusal("list-pos-raw-transactions", "'dateType':'Shift'"));
    }

    [Fact]
    public void OneTransactionIsReadByDocKeyOrGuid()
    {
        var sale = Run("get-pos-raw-transaction", "'docKey':'2'");
        Assert.Equal("B1-000001", sale["docNo"]);
        Assert.Equal(50m, sale["finalTotal"]);
        Assert.Equal(2m, sale["lineRows"]);
        Assert.Equal(2m, sale["paymentRows"]);
        // The asserted key order is header, lines, payments.
        Assert.Equal(new[] { "PosTable", "PosDtlTable", "PosPaymentTable" }, ((IDictionary<string, object>)sale["tables"]).Keys);
        Assert.Equal(new object[] { "00002", "00003" }, Rows((IDictionary<string, object>)sale["tables"], "PosDtlTable").Select(line => line["ItemCode"]));

        var order = Run("get-pos-raw-transaction", "'guid':'5E0C3A10-7B1D-4C2E-9F00-000000000004'");
        Assert.Equal("B1-000002", order["docNo"]);
        Assert.Equal(4m, order["docKey"]);

        Assert.Equal("POS transaction was not found: DocKey 99", Refusal("get-pos-raw-transaction", "'docKey':'99'"));
        // Only the start of the message is checked, so the echoed GUID's casing is not.
        Assert.StartsWith("POS transaction was not found: Guid", Refusal("get-pos-raw-transaction", "'guid':'5e0c3a10-7b1d-4c2e-9f00-000000000099'"));
        Assert.Equal("docKey must be a number for get-pos-raw-transaction.", Refusal("get-pos-raw-transaction", "'docKey':'A1-000001'"));
        Assert.Equal("guid must be a valid GUID for get-pos-raw-transaction.", Refusal("get-pos-raw-transaction", "'guid':'nope'"));
    }

    [Fact]
    public void TheDateWindowAndKindsChooseThePaymentsListed()
    {
        // A business day closing at 02:00 takes the 01:30 sale of the next calendar day.
        Assert.Equal(new[] { "A1-000001", "B1-000001", "B1-000002", "A1-000003" }, Listed("'businessDate':'2026-03-02','closeTime':'02:00'"));

        // The sales order B1-000002 of 2 March was paid on both days: by payment time 3 March
        // lists it with both payments unless asked for the day's payments only; by document date
        // it belongs to 2 March.
        var march3 = Run("list-pos-raw-transactions", "'fromDate':'2026-03-03'");
        // Both of B1-000002's payments appear under 3 March, the day of its later payment.
        Assert.Equal(2, Rows(march3, "paymentDetails").Count(row => (string)row["DocNo"] == "B1-000002"));
        var dayOnly = Run("list-pos-raw-transactions", "'fromDate':'2026-03-03','showAllSalesOrderPayment':'false'");
        Assert.Equal(new object[] { 60m }, Rows(dayOnly, "paymentDetails").Where(row => (string)row["DocNo"] == "B1-000002").Select(row => row["PaymentAmt"]));
        Assert.Equal(new[] { "A1-000003", "A1-000004" }, Listed("'fromDate':'2026-03-03','dateType':'DocumentDate'"));

        // Turning off sales orders drops only B1-000002; turning off cash sales keeps only it.
        Assert.Equal(new[] { "A1-000001", "B1-000001", "A1-000003", "A1-000004" }, Listed(Range + ",'includeSalesOrder':'false'"));
        Assert.Equal(new[] { "B1-000002" }, Listed(Range + ",'includeCashSale':'false'"));
    }
}
