/*
 * Drives the report commands end to end: the tests create documents in a fresh book through
 * ProgramRunner's execute, then export PDFs or HTML, or read report rows, and check what comes
 * back. Run splices a new commandId into single-quoted command text. Out builds file paths inside
 * the runner's folder. Exported ties an export result to its file by hash, and PdfText then checks
 * the PDF's structure and pulls out the strings it shows. StatementBook lays down a fixed set of
 * debtor and creditor documents, which the statement test reads back for a March to April period.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// The report jobs on the SDK stand-in, run through the console's execute: document PDFs under the
/// book's report layouts, debtor and creditor statements, and the sales reports; with the layout
/// fallback, the refusals, and the statement rules (balance brought forward, open items, aging,
/// zero balances) they rest on.
/// </summary>
public sealed class ReportStandInTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own runner, scratch
    /// folder and book.
    /// </summary>
    private readonly ProgramRunner runner = new ProgramRunner();

    public ReportStandInTests()
    {
        // Configures company acme on book ACME; the document numbers asserted below assume this
        // book starts empty.
        runner.UseStandIn();
    }

    public void Dispose()
    {
        // Restores the config path variable, clears the other variables and deletes the scratch
        // folder, books included.
        runner.Dispose();
    }

    /// <summary>
    /// Runs one command written with ' for ", under a fresh commandId.
    /// </summary>
    private Dictionary<string, object> Run(string command, int exitCode = 0)
    {
        // The command must begin with "{": Substring(1) drops that brace so the commandId can be
        // spliced in front of the remaining fields. Because every ' becomes ", command text cannot
        // carry a literal apostrophe.
        return runner.Execute("{\"commandId\":\"" + Guid.NewGuid().ToString("N") + "\"," + command.Replace('\'', '"').Substring(1), exitCode);
    }

    private string Out(string name)
    {
        // Forward slashes keep the path valid inside the JSON string, where a backslash would
        // start an escape.
        return Path.Combine(runner.Folder, name).Replace("\\", "/");
    }

    private static List<object> Data(IDictionary<string, object> result)
    {
        // Parsed arrays come back as List<object>, and each row is cast to a dictionary by the
        // callers.
        return (List<object>)result["data"];
    }

    /// <summary>
    /// Checks the file is a whole PDF (header, every cross-reference offset at its object, stream
    /// lengths, trailer, end marker) and returns the text it shows, one shown string per line.
    /// </summary>
    private static string PdfText(string path)
    {
        // The xref offsets and /Length values count bytes but are used as string indexes below, so
        // these checks hold only while the decoding maps each byte to one char.
        string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF-1.4\n", pdf);
        // The file must end exactly with this trailer, the xref start offset and %%EOF; group 1 is
        // the object count and group 2 is the xref offset.
        Match end = Regex.Match(pdf, @"trailer\n<< /Size (\d+) /Root 1 0 R /Info 5 0 R >>\nstartxref\n(\d+)\n%%EOF\n$");
        Assert.True(end.Success);
        string xref = pdf.Substring(int.Parse(end.Groups[2].Value));
        // Size counts entry 0, the free head of the list, which is why the in-use entries checked
        // next number Size - 1.
        Assert.StartsWith("xref\n0 " + end.Groups[1].Value + "\n0000000000 65535 f \n", xref);
        MatchCollection offsets = Regex.Matches(xref, @"(\d{10}) 00000 n \n");
        Assert.Equal(int.Parse(end.Groups[1].Value) - 1, offsets.Count);
        // Entry i must point at the start of object i + 1; with a Size of 6, for example, five
        // offsets must land on objects 1 to 5 in order.
        for (int i = 0; i < offsets.Count; i++) Assert.StartsWith((i + 1) + " 0 obj\n", pdf.Substring(int.Parse(offsets[i].Groups[1].Value)));
        // The bytes after each dictionary's declared Length must be exactly "\nendstream", which
        // catches a stream whose length is off in either direction.
        foreach (Match stream in Regex.Matches(pdf, @"/Length (\d+) >>\nstream\n"))
            Assert.Equal("\nendstream", pdf.Substring(stream.Index + stream.Length + int.Parse(stream.Groups[1].Value), 10));
        // Collects each literal string drawn with Tj and removes its backslash escapes, so \( and
        // \\ come back as ( and \.
        return string.Join("\n", Regex.Matches(pdf, @"\(((?:\\.|[^\\)])*)\) Tj").Cast<Match>().Select(shown => Regex.Replace(shown.Groups[1].Value, @"\\(.)", "$1")));
    }

    private static string Sha256(string path)
    {
        // Lowercase hex of the file's bytes, the form the export's artifact sha256 is compared
        // against.
        using (SHA256 sha = SHA256.Create()) return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Checks the export's file and artifact and returns the text the PDF shows.
    /// </summary>
    private static string Exported(IDictionary<string, object> result, string reportName)
    {
        Assert.Equal(reportName, result["reportName"]);
        string path = (string)result["out"];
        // The artifact's hash must match the file as written, not just name a path.
        Assert.Equal(Sha256(path), ((IDictionary<string, object>)result["artifact"])["sha256"]);
        return PdfText(path);
    }

    [Fact]
    public void DocumentPdfsPrintTheSavedDocumentUnderTheFirstBookLayout()
    {
        // Lines shared by the invoice and the purchase order: 3 x 2.5 and 10 x 0.3.
        string twoLines = "'lines':[{'itemCode':'00001','qty':3,'unitPrice':2.5},{'itemCode':'00002','qty':10,'unitPrice':0.3}]";
        Run("{'type':'create-sales-invoice','debtorCode':'300-A001'," + twoLines + "}");
        // Four units at 2.5 make 10, which the single cash payment of 10 covers.
        Run("{'type':'create-cash-sale','debtorCode':'300-B001','lines':[{'itemCode':'00001','qty':4,'unitPrice':2.5}],'payments':[{'paymentMethod':'CASH','amount':10}]}");
        Run("{'type':'create-purchase-order','creditorCode':'400-A001'," + twoLines + "}");
        Run("{'type':'create-gl-cash-book-receipt','description':'Counter sale','amount':'150','paymentMethod':'CASH'}");
        Run("{'type':'create-journal-entry','description':'Owner capital','lines':[{'accNo':'310-0000','debit':'1000.50'},{'accNo':'200-0000','credit':'1000.50'}]}");
        Run("{'type':'create-ar-payment','debtorCode':'300-B001','amount':'30','description':'Deposit in'}");
        Run("{'type':'create-ap-credit-note','creditorCode':'400-B001','amount':'12','description':'Damaged goods'}");
        Run("{'type':'create-stock-adjustment','location':'HQ','description':'Recount','lines':[{'itemCode':'00004','qty':'5','unitCost':'0.2'}]}");

        // Each row holds the command text without its closing brace, the layout name the export
        // must report, and a string its PDF must show.
        var exports = new[]
        {
            new[] { "{'type':'sales-invoice-telronex-pdf','docNo':'IV-000001'", "Invoice", "Steel Nut M8" },
            new[] { "{'type':'sales-document-telronex-pdf','document':'cash-sale','docNo':'CS-000001'", "Cash Sale", "CASH" },
            new[] { "{'type':'purchase-document-telronex-pdf','document':'po','docNo':'PO-000001'", "Purchase Order", "400-A001" },
            new[] { "{'type':'gl-document-telronex-pdf','docNo':'OR-000001'", "OR - Half Page", "Counter sale" },
            new[] { "{'type':'gl-document-telronex-pdf','document':'journal-entry','docNo':'JE-000001'", "Journal Voucher (Half)", "1,000.50" },
            new[] { "{'type':'arap-document-telronex-pdf','document':'ar-payment','docNo':'ARPM-000001'", "AR Payment Listing", "Deposit in" },
            new[] { "{'type':'arap-document-telronex-pdf','document':'ap-credit-note','docNo':'APCN-000001'", "AP Credit Note", "Damaged goods" },
            new[] { "{'type':'stock-document-telronex-pdf','document':'stock-adjustment','docNo':'SA-000001'", "Stock Adjustment", "Recount" }
        };
        foreach (string[] export in exports)
        {
            string docNo = Regex.Match(export[0], "'docNo':'([^']+)'").Groups[1].Value;
            // Closes the command by appending the out path, then checks that the file, hash and
            // layout name agree before reading the text.
            string text = Exported(Run(export[0] + ",'out':'" + Out(docNo + ".pdf") + "'}"), export[1]);
            // Appears on every layout, together with the document number.
            Assert.Contains("Stand-in Trading", text);
            Assert.Contains(docNo, text);
            Assert.Contains(export[2], text);
        }
    }

    [Fact]
    public void ExportsFallBackToTheBookLayoutsAndRefuseWhatTheyCannotPrint()
    {
        // The invoice layouts are listed in this order, and the fourth one reports "Report" as its
        // Source.
        var templates = Run("{'type':'list-telronex-report-templates','document':'invoice'}");
        Assert.Equal(new object[] { "Full Tax Invoice", "Invoice", "Invoice - Half Page", "Invoice (Stand-in Letterhead)" }, Data(templates).Select(row => ((IDictionary<string, object>)row)["ReportName"]).ToArray());
        Assert.Equal("Report", ((IDictionary<string, object>)Data(templates)[3])["Source"]);
        // Numbers parse as decimals, so counts are compared as 4m rather than 4.
        Assert.Equal(4m, Run("{'type':'list-telronex-report-templates','document':'creditor-statement'}")["rows"]);

        // A long document with characters PDF strings escape still makes a whole file over pages.
        string lines = string.Join(",", Enumerable.Range(1, 90).Select(i => "{'itemCode':'00002','qty':1,'unitPrice':0.3,'description':'Nut (" + i + ") \\\\ \u00e9'}"));
        // The C# "\\\\" is a JSON-escaped backslash, so each description holds one backslash,
        // parentheses and é, all of which the PDF string must escape or encode; 90 such lines
        // force a second page.
        Run("{'type':'create-sales-invoice','debtorCode':'300-A001','lines':[" + lines + "]}");
        string path = Out("long.pdf");
        // The lowercase docNo still finds IV-000001.
        string text = Exported(Run("{'type':'sales-invoice-telronex-pdf','docNo':'iv-000001','reportName':'Invoice - Half Page','out':'" + path + "'}"), "Invoice - Half Page");
        Assert.Contains("Nut (90) \\ \u00e9", text);
        // Each page object carries "/Type /Page /Parent", so two matches mean two pages.
        Assert.Equal(2, Regex.Matches(File.ReadAllText(path), "/Type /Page /Parent").Count);
        Assert.Equal("Invoice (Stand-in Letterhead)", Run("{'type':'sales-invoice-telronex-pdf','docNo':'IV-000001','reportName':'Invoice (Stand-in Letterhead)','out':'" + path + "'}")["reportName"]);
        // An unknown layout name does not fail the export; it prints under "Invoice" and reports
        // that name back.
        Assert.Equal("Invoice", Run("{'type':'sales-invoice-telronex-pdf','docNo':'IV-000001','reportName':'No Such Layout','out':'" + path + "'}")["reportName"]);

        // Refusals exit with 2, so Execute reads their JSON from stderr.
        Assert.Contains("IV document was not found: IV-000404", (string)Run("{'type':'sales-invoice-telronex-pdf','docNo':'IV-000404','out':'" + path + "'}", 2)["message"]);
        Run("{'type':'create-gl-cash-book-payment','description':'Rent','amount':'300','paymentMethod':'CASH'}");
        // PV-000001 is a cash book payment, so the official-receipt export refuses it.
        Assert.Contains("Cash book entry PV-000001 is not a CashReceipt", (string)Run("{'type':'gl-document-telronex-pdf','document':'official-receipt','docNo':'PV-000001','out':'" + path + "'}", 2)["message"]);
        Assert.Contains("Document was not found for PDF export: ARInvoice ARIV-000404", (string)Run("{'type':'arap-document-telronex-pdf','document':'ar-invoice','docNo':'ARIV-000404'}", 2)["message"]);
        Assert.Contains("TelroNex document was not found for PDF export: SI-000404", (string)Run("{'type':'stock-document-telronex-pdf','document':'stock-issue','docNo':'SI-000404'}", 2)["message"]);
    }

    /// <summary>
    /// 300-B001: an invoice of 100 before the period, one of 50 in it, a payment of 120 knocking
    /// off 100 and 20 of them, and a credit note of 12; 300-A001: an invoice of 40 in the period,
    /// paid in full; 400-B001: a supplier invoice of 45.
    /// </summary>
    private void StatementBook()
    {
        // Dated before the period, so it reaches the statement only through the balance brought
        // forward.
        string first = (string)Run("{'type':'create-ar-invoice','debtorCode':'300-B001','docDate':'2026-01-10','amount':'100'}")["docNo"];
        string second = (string)Run("{'type':'create-ar-invoice','debtorCode':'300-B001','docDate':'2026-03-05','amount':'50'}")["docNo"];
        // Knocks off all of the first invoice and 20 of the second, so 30 of the second stays open
        // and none of the payment is left unapplied.
        Run("{'type':'create-ar-payment','debtorCode':'300-B001','docDate':'2026-03-20','amount':'120','knockOffs':[{'docType':'RI','docNo':'" + first + "','amount':'100'},{'docType':'RI','docNo':'" + second + "','amount':'20'}]}");
        Run("{'type':'create-ar-credit-note','debtorCode':'300-B001','docDate':'2026-04-02','amount':'12'}");
        // Fully paid inside the period, which gives this debtor a zero balance despite activity.
        string paid = (string)Run("{'type':'create-ar-invoice','debtorCode':'300-A001','docDate':'2026-04-01','amount':'40'}")["docNo"];
        Run("{'type':'create-ar-payment','debtorCode':'300-A001','docDate':'2026-04-15','amount':'40','knockOffs':[{'docType':'RI','docNo':'" + paid + "','amount':'40'}]}");
        Run("{'type':'create-ap-invoice','creditorCode':'400-B001','supplierInvoiceNo':'S-77','docDate':'2026-04-03','amount':'45'}");
    }

    private string StatementHtml(string fields)
    {
        // A fresh file name for each call keeps one statement's HTML from being read as another's.
        string path = Out(Guid.NewGuid().ToString("N") + ".html");
        // The statement fields sit in a nested payload rather than at the top level of the
        // command.
        Run("{'type':'statement-report-html','payload':{'fromDate':'2026-03-01','toDate':'2026-04-30','out':'" + path + "'," + fields + "}}");
        return File.ReadAllText(path);
    }

    [Fact]
    public void StatementsBringTheBalanceForwardAndAgeWhatIsStillOpen()
    {
        StatementBook();
        const string period = "'fromDate':'2026-03-01','toDate':'2026-04-30'";
        var debtor = Run("{'type':'debtor-statement-report','debtorCode':'300-b001'," + period + "}");
        // Traced: 100 brought forward, plus 50, minus the payment of 120, minus the credit note of
        // 12, gives 18.
        Assert.Equal(18m, ((IDictionary<string, object>)Data(debtor)[0])["Balance"]);
        // The middle table's 4 rows match the brought-forward line plus the three documents dated
        // in the period.
        Assert.Equal(new object[] { 1m, 4m, 1m }, ((List<object>)debtor["tables"]).Select(table => ((IDictionary<string, object>)table)["rows"]).ToArray());

        string html = StatementHtml("'debtorCode':'300-B001'");
        Assert.Contains("<td>2026-03-01</td><td></td><td>Balance B/F</td><td>300-B001</td><td></td><td class=\"num\">100.00</td><td class=\"num\">0.00</td><td class=\"num\">100.00</td>", html);
        // After the payment, the running balance falls from 150 to 30.
        Assert.Contains("<td>Payment</td><td>300-B001</td><td></td><td class=\"num\">0.00</td><td class=\"num\">120.00</td><td class=\"num\">30.00</td>", html);
        // The unapplied credit note ages as -12 in Aging0, and the 30 still open on the second
        // invoice ages in Aging1; -12 + 30 is the balance of 18.
        Assert.Contains("<td>Aging0</td><td class=\"num\">-12.00</td></tr><tr><td>Aging1</td><td class=\"num\">30.00</td>", html);
        Assert.Contains("<td>TotalOverDue</td><td class=\"num\">30.00</td></tr><tr><td>Balance</td><td class=\"num\">18.00</td>", html);

        // Open items only: what the payment left of the second invoice, and the credit note.
        string open = StatementHtml("'debtorCode':'300-B001','statementType':'open-item'");
        Assert.DoesNotContain("Balance B/F", open);
        // The first invoice and the payment are fully knocked off and drop out; what remains runs
        // 30, then 30 - 12 = 18.
        Assert.Contains("<td class=\"num\">30.00</td><td class=\"num\">0.00</td><td class=\"num\">30.00</td>", open);
        Assert.Contains("<td class=\"num\">0.00</td><td class=\"num\">12.00</td><td class=\"num\">18.00</td>", open);

        // 300-A001 owes nothing but was active in the period; a creditor's invoice is a credit.
        Func<string, object[]> parties = fields => Data(Run("{'type':'debtor-statement-report'," + fields + "}")).Select(row => ((IDictionary<string, object>)row)["AccNo"]).ToArray();
        // 300-A001 ends the period at zero but had documents in it, so the default keeps it.
        Assert.Equal(new object[] { "300-A001", "300-B001" }, parties(period));
        Assert.Equal(new object[] { "300-B001" }, parties(period + ",'zeroBalanceMethod':'exclude'"));
        // May has no documents: 300-B001 stays because it still owes 18, while 300-A001, zero and
        // inactive, is left out unless zero balances are included.
        Assert.Equal(new object[] { "300-B001" }, parties("'fromDate':'2026-05-01','toDate':'2026-05-31'"));
        Assert.Equal(new object[] { "300-A001", "300-B001" }, parties("'fromDate':'2026-05-01','toDate':'2026-05-31','zeroBalanceMethod':'include'"));
        var creditor = Run("{'type':'creditor-statement-report','creditorCode':'400-B001'," + period + "}");
        // The supplier invoice of 45 is the creditor's whole balance and appears in the credit
        // column.
        Assert.Equal(45m, ((IDictionary<string, object>)Data(creditor)[0])["Balance"]);
        Assert.Contains("<td>Invoice</td><td>400-B001</td><td></td><td class=\"num\">0.00</td><td class=\"num\">45.00</td>", StatementHtml("'document':'creditor-statement','creditorCode':'400-B001'"));

        // This export also takes its fields inside a payload, and it reports a statement type
        // alongside the layout name.
        var pdf = Run("{'type':'arap-statement-telronex-pdf','payload':{'debtorCode':'300-B001'," + period + ",'out':'" + Out("statement.pdf") + "'}}");
        Assert.Equal("Debtor Statement", pdf["reportType"]);
        string text = Exported(pdf, "Debtor Statement - 12 Months");
        // The PDF prints the requested period and opens with the balance brought forward.
        Assert.Contains("2026-03-01 to 2026-04-30", text);
        Assert.Contains("Balance B/F", text);
    }

    [Fact]
    public void SalesReportsReadTheInvoiceAndCashSaleTables()
    {
        Run("{'type':'create-sales-invoice','debtorCode':'300-A001','docDate':'2026-02-01','lines':[{'itemCode':'00001','qty':3,'unitPrice':2.5},{'itemCode':'00002','qty':1,'unitPrice':0.3}]}");
        Run("{'type':'create-sales-invoice','debtorCode':'300-A001','docDate':'2026-02-09','lines':[{'itemCode':'00001','qty':2,'unitPrice':2.5}]}");
        Run("{'type':'create-cash-sale','debtorCode':'300-B001','docDate':'2026-02-05','lines':[{'itemCode':'00001','qty':9,'unitPrice':2}],'payments':[{'paymentMethod':'CASH','amount':18}]}");
        // Dated in June, outside every range queried below, so it must not count.
        Run("{'type':'create-sales-invoice','debtorCode':'300-B001','docDate':'2026-06-01','lines':[{'itemCode':'00001','qty':50,'unitPrice':1}]}");

        var sales = Run("{'type':'read-item-sales-by-customer','itemCode':'00001','fromDate':'2026-01-01','toDate':'2026-03-31'}");
        var rows = Data(sales).Cast<IDictionary<string, object>>().ToList();
        // 300-B001's cash sale of 9 x 2 = 18 outranks 300-A001's 12.5, consistent with rows
        // ordered by amount.
        Assert.Equal(new object[] { "300-B001", "300-A001" }, rows.Select(row => row["DebtorCode"]).ToArray());
        // 300-A001's two invoices give qty 3 + 2 = 5, amount 7.5 + 5 = 12.5 and 2 documents, with
        // the customer name joined in.
        Assert.Equal(new object[] { 5m, 12.5m, 2m, "Alpha Retail Sdn Bhd" }, new[] { rows[1]["TotalQty"], rows[1]["TotalAmount"], rows[1]["DocumentCount"], rows[1]["CompanyName"] });
        // Without cash sales, only 300-A001's invoices are left for item 00001.
        Assert.Equal(1m, Run("{'type':'read-item-sales-by-customer','itemCode':'00001','fromDate':'2026-01-01','toDate':'2026-03-31','includeCashSales':false}")["rows"]);

        string path = Out("sales.html");
        var report = Run("{'type':'sales-report-html','fromDate':'2026-02-01','toDate':'2026-02-28','out':'" + path + "'}");
        Assert.Equal(new object[] { 2m, 3m }, new[] { report["rows"], report["sourceRows"] });
        // 12.80 is 7.80 + 5.00 from the two February invoices, so the cash sale's 18 is not in
        // this total.
        Assert.Contains("<div class=\"label\">Total</div><div class=\"value\">12.80</div>", File.ReadAllText(path));
    }
}
