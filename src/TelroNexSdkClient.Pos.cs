/*
 * Exposes POS, report-template, sales-report and document-export commands on the SDK client. Each
 * command takes a dictionary of loosely named options and returns a result dictionary. The two POS
 * commands load the POS assemblies first, then reach their types, constructors and methods only
 * through reflection. Listing runs the cash-receipt report's Inquire over a window computed by
 * PosBusinessDateRange, while fetching loads one POS document by docKey or guid and returns its
 * tables. Option lookups go through PosText, which the date, time, boolean and row-limit helpers
 * build on; the HTML commands write their file after creating its folder, and the PDF and
 * statement commands choose a spec and hand off to shared exporters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Runs the POS cash-receipt report through reflection and returns its three result tables,
    /// plus the resolved window and options echoed back. The POS assemblies must be loaded before
    /// any RequireType call, which is why EnsurePosDllsLoaded comes first.
    /// </summary>
    public IDictionary<string, object> ListPosRawTransactions(IDictionary<string, object> command)
    {
        EnsurePosDllsLoaded();
        Type reportType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.Report.CashReceipt.CashReceiptReport");
        Type filterType = TelroNexAssemblyLoader.RequireType("TelroNex.SearchFilter.Filter");
        Type statusType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.TransactionStatusOption");
        Type groupType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.CashReceiptReportGroupByOption");
        Type sortType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.CashReceiptReportSortByOption");
        // The report instance comes from its public static Create factory, which is passed the
        // current session.
        MethodInfo create = reportType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static);
        object report = Invoke(create, null, new object[] { session });

        // The window is resolved once, and the same from and to values go both to Inquire and into
        // the result, so the echoed dates are exactly those queried.
        var range = PosBusinessDateRange(command);
        DateTime from = range.FromDate;
        DateTime to = range.ToDate;
        string filterByDateType = PosText(command, "filterByDateType", "dateType", "PaymentTime");
        // Defaults to 100 rows and never exceeds 1000; see PosMaxRows for how blank, zero and
        // large values are handled.
        int maxRows = PosMaxRows(command, 100, 1000);

        // A filter built from two empty strings serves as a template, and each filter argument
        // below gets its own Copy of it rather than sharing one instance.
        var filter = Activator.CreateInstance(filterType, "", "");
        MethodInfo copy = filterType.GetMethod("Copy", BindingFlags.Public | BindingFlags.Instance);
        if (copy == null) throw new MissingMethodException(filterType.FullName, "Copy");

        // Argument order must match the 14-parameter overload chosen by FindPosCashReceiptInquire:
        // two dates, five filters, status, group, sort, three flags and the date-type name. The
        // enum texts are parsed case-insensitively, so "valid" works for Valid, but a name the
        // enum lacks makes Enum.Parse throw.
        MethodInfo inquire = FindPosCashReceiptInquire(reportType, statusType, groupType, sortType, filterType);
        Invoke(
            inquire,
            report,
            new object[]
            {
                from,
                to,
                Invoke(copy, filter, null),
                Invoke(copy, filter, null),
                Invoke(copy, filter, null),
                Invoke(copy, filter, null),
                Invoke(copy, filter, null),
                Enum.Parse(statusType, PosText(command, "transactionStatus", "status", "Valid"), true),
                Enum.Parse(groupType, PosText(command, "groupBy", "groupByOption", "None"), true),
                Enum.Parse(sortType, PosText(command, "sortBy", "sortByOption", "DocumentDate"), true),
                PosBool(command, "includeCashSale", true),
                PosBool(command, "includeSalesOrder", true),
                PosBool(command, "showAllSalesOrderPayment", true),
                filterByDateType
            });

        // Results are read back from properties after Inquire. A missing property or a
        // non-DataTable value yields null, which the row counts below turn into 0.
        DataTable txTable = GetPropertyValue(report, "CashReceiptReportDataTable") as DataTable;
        DataTable paymentTable = GetPropertyValue(report, "PaymentDetailDataTable") as DataTable;
        DataTable distinctTable = GetPropertyValue(report, "CashReceiptReportDistinctDataTable") as DataTable;

        var result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "posRawTransactions" },
            { "source", "TelroNex.POS.Report.CashReceipt.CashReceiptReport.Inquire" },
            { "sourceMode", "dll-only" },
            { "posInstallPath", TelroNexAssemblyLoader.TelroNexPosInstallPath },
            { "posInstallSource", TelroNexAssemblyLoader.TelroNexPosInstallSource },
            { "fromDate", from.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) },
            { "toDate", to.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) },
            { "businessDateMode", range.BusinessDateMode },
            { "businessDate", range.BusinessDate },
            { "businessDayStartTime", range.BusinessDayStartTime },
            { "businessDayEndTime", range.BusinessDayEndTime },
            { "businessDayEndNextDay", range.BusinessDayEndNextDay },
            { "filterByDateType", filterByDateType },
            { "transactions", TableResult("CashReceiptReportDataTable", txTable, maxRows) },
            { "paymentDetails", TableResult("PaymentDetailDataTable", paymentTable, maxRows) },
            { "distinctTransactions", TableResult("CashReceiptReportDistinctDataTable", distinctTable, maxRows) }
        };
        // Counts are taken from the tables themselves, not from the TableResult output built with
        // maxRows.
        result["rows"] = txTable == null ? 0 : txTable.Rows.Count;
        result["paymentRows"] = paymentTable == null ? 0 : paymentTable.Rows.Count;
        result["distinctRows"] = distinctTable == null ? 0 : distinctTable.Rows.Count;
        return result;
    }

    /// <summary>
    /// Loads one POS document through PosCommand and reports its key fields and every DataTable it
    /// exposes. A non-blank docKey takes priority, guid is consulted only when docKey is absent or
    /// blank, and having neither throws.
    /// </summary>
    public IDictionary<string, object> GetPosRawTransaction(IDictionary<string, object> command)
    {
        EnsurePosDllsLoaded();
        Type posCommandType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.Data.PosCommand");
        // The constructor is looked up by the runtime types of the session and database setting
        // objects.
        ConstructorInfo ctor = posCommandType.GetConstructor(new Type[] { session.GetType(), dbSetting.GetType() });
        if (ctor == null) throw new MissingMethodException(posCommandType.FullName, ".ctor(UserSession,DBSetting)");
        object posCommand = Invoke(ctor, new object[] { session, dbSetting });

        string docKeyText = PosText(command, "docKey", "DocKey", "");
        object pos;
        if (!string.IsNullOrWhiteSpace(docKeyText))
        {
            long docKey;
            // Uses invariant integer parsing, so "42" passes while "42.0" or "1,000" is rejected.
            if (!long.TryParse(docKeyText, NumberStyles.Integer, CultureInfo.InvariantCulture, out docKey))
            {
                throw new InvalidOperationException("docKey must be a number for get-pos-raw-transaction.");
            }

            // The long overload is requested by parameter type so it is not confused with the Guid
            // overload of the same name.
            MethodInfo getByKey = posCommandType.GetMethod("GetPos", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(long) }, null);
            if (getByKey == null) throw new MissingMethodException(posCommandType.FullName, "GetPos(long)");
            pos = Invoke(getByKey, posCommand, new object[] { docKey });
        }
        else
        {
            string guidText = PosText(command, "guid", "Guid", "");
            if (string.IsNullOrWhiteSpace(guidText))
            {
                throw new InvalidOperationException("get-pos-raw-transaction requires docKey or guid. Call list-pos-raw-transactions first if you only know DocNo.");
            }

            Guid guid;
            // Guid.TryParse accepts the usual text forms, with or without hyphens or braces.
            if (!Guid.TryParse(guidText, out guid))
            {
                throw new InvalidOperationException("guid must be a valid GUID for get-pos-raw-transaction.");
            }

            MethodInfo getByGuid = posCommandType.GetMethod("GetPos", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Guid) }, null);
            if (getByGuid == null) throw new MissingMethodException(posCommandType.FullName, "GetPos(Guid)");
            pos = Invoke(getByGuid, posCommand, new object[] { guid });
        }

        // Fields are read by property name, so if pos is null or lacks a property the lookup
        // yields null; docNo then becomes an empty string and the row counts become 0.
        var result = new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "posRawTransaction" },
            { "source", "TelroNex.POS.Data.PosCommand.GetPos" },
            { "sourceMode", "dll-only" },
            { "posInstallPath", TelroNexAssemblyLoader.TelroNexPosInstallPath },
            { "posInstallSource", TelroNexAssemblyLoader.TelroNexPosInstallSource },
            { "docNo", Convert.ToString(GetPropertyValue(pos, "DocNo"), CultureInfo.InvariantCulture) },
            { "docKey", JsonValue(GetPropertyValue(pos, "DocKey")) },
            { "finalTotal", JsonValue(GetPropertyValue(pos, "FinalTotal")) },
            { "lineRows", TableRowCount(GetPropertyValue(pos, "PosDtlTable") as DataTable) },
            { "paymentRows", TableRowCount(GetPropertyValue(pos, "PosPaymentTable") as DataTable) },
            { "tables", PosRawTables(pos) }
        };
        return result;
    }

    /// <summary>
    /// Passes the configured POS install path to the loader before any POS type is requested.
    /// </summary>
    private void EnsurePosDllsLoaded()
    {
        TelroNexAssemblyLoader.InitializePos(config.TelroNexPosInstallPath);
    }

    /// <summary>
    /// Picks the Inquire overload by shape rather than by full signature. It must have 14
    /// parameters, with DateTime at positions 0 and 1, the filter type at 2 and 6, and status,
    /// group and sort at 7 to 9. Positions 3 to 5 and 10 to 13 are not checked, and the first
    /// matching method wins. If none matches, a MissingMethodException describing the expected
    /// shape is thrown.
    /// </summary>
    private static MethodInfo FindPosCashReceiptInquire(Type reportType, Type statusType, Type groupType, Type sortType, Type filterType)
    {
        foreach (MethodInfo method in reportType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            if (method.Name != "Inquire") continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 14) continue;
            if (parameters[0].ParameterType != typeof(DateTime) || parameters[1].ParameterType != typeof(DateTime)) continue;
            if (parameters[2].ParameterType != filterType || parameters[6].ParameterType != filterType) continue;
            if (parameters[7].ParameterType != statusType || parameters[8].ParameterType != groupType || parameters[9].ParameterType != sortType) continue;
            return method;
        }

        throw new MissingMethodException(
            reportType.FullName,
            "Inquire(DateTime,DateTime,Filter...,TransactionStatusOption,CashReceiptReportGroupByOption,CashReceiptReportSortByOption,...)");
    }

    /// <summary>
    /// Collects every public instance property whose declared type is exactly DataTable, keyed by
    /// property name with case-insensitive lookup. Properties typed as object or as a subclass are
    /// skipped.
    /// </summary>
    private static IDictionary<string, object> PosRawTables(object pos)
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (PropertyInfo prop in pos.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (prop.PropertyType != typeof(DataTable)) continue;
            DataTable table = GetPropertyValue(pos, prop.Name) as DataTable;
            result[prop.Name] = TableResult(prop.Name, table);
        }
        return result;
    }

    private static int TableRowCount(DataTable table)
    {
        return table == null ? 0 : table.Rows.Count;
    }

    /// <summary>
    /// Returns null when the target is null or has no public instance property of that name, so
    /// callers can probe optional properties without throwing.
    /// </summary>
    private static object GetPropertyValue(object target, string propertyName)
    {
        if (target == null) return null;
        PropertyInfo prop = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        return prop == null ? null : prop.GetValue(target, null);
    }

    /// <summary>
    /// Looks up key first and alias second, skipping missing or null values; the fallback applies
    /// only when neither yields a value. A present but blank value is returned as is, which is why
    /// callers test for whitespace themselves. An empty alias disables the second lookup.
    /// </summary>
    private static string PosText(IDictionary<string, object> command, string key, string alias, string fallback)
    {
        object value;
        if (command != null && command.TryGetValue(key, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture);
        if (!String.IsNullOrEmpty(alias) && command != null && command.TryGetValue(alias, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture);
        return fallback;
    }

    /// <summary>
    /// Missing or blank text gives the fallback, and any other text goes to ParseDate.
    /// </summary>
    private static DateTime PosDate(IDictionary<string, object> command, string key, string alias, DateTime fallback)
    {
        string text = PosText(command, key, alias, "");
        return String.IsNullOrWhiteSpace(text) ? fallback : ParseDate(text);
    }

    /// <summary>
    /// Chooses one of three modes in priority order: exact date-times, a business-day window, or
    /// whole calendar days. The first mode found wins, so fromDateTime or toDateTime overrides
    /// every business-day and fromDate option.
    /// </summary>
    private static PosDateRange PosBusinessDateRange(IDictionary<string, object> command)
    {
        string fromDateTime = PosText(command, "fromDateTime", "dateTimeFrom", "");
        string toDateTime = PosText(command, "toDateTime", "dateTimeTo", "");
        if (!String.IsNullOrWhiteSpace(fromDateTime) || !String.IsNullOrWhiteSpace(toDateTime))
        {
            // With only toDateTime, from defaults to the start of today. With only fromDateTime,
            // to runs to the last tick of that day, so a 09:30 start on day D ends at D
            // 23:59:59.9999999.
            DateTime exactFrom = String.IsNullOrWhiteSpace(fromDateTime) ? DateTime.Today : ParseDate(fromDateTime);
            DateTime exactTo = String.IsNullOrWhiteSpace(toDateTime) ? exactFrom.Date.AddDays(1).AddTicks(-1) : ParseDate(toDateTime);
            if (exactTo < exactFrom) throw new InvalidOperationException("toDateTime must be on or after fromDateTime.");
            return new PosDateRange(exactFrom, exactTo, false, "", "", "", false);
        }

        string businessDate = PosText(command, "businessDate", "posBusinessDate", "");
        // Any one of these options switches to window mode, even when businessDate itself is
        // absent.
        bool businessDayWindow =
            !String.IsNullOrWhiteSpace(businessDate) ||
            !String.IsNullOrWhiteSpace(PosText(command, "businessDayStartTime", "openTime", "")) ||
            !String.IsNullOrWhiteSpace(PosText(command, "businessDayEndTime", "closeTime", "")) ||
            !String.IsNullOrWhiteSpace(PosText(command, "businessDayEndHour", "closeHour", ""));
        if (businessDayWindow)
        {
            // Without businessDate, the day comes from fromDate or else today, with any time part
            // dropped.
            DateTime businessDay = String.IsNullOrWhiteSpace(businessDate)
                ? PosDate(command, "fromDate", "dateFrom", DateTime.Today).Date
                : ParseDate(businessDate).Date;
            string businessStart = PosText(command, "businessDayStartTime", "openTime", "00:00");
            string businessEnd = PosBusinessDayEndText(command);
            DateTime start = businessDay.Add(ParsePosTime(businessStart));
            TimeSpan endTime = ParsePosTime(businessEnd);
            DateTime end = businessDay.Add(endTime);
            // Example: opening at 10:00 with businessDayEndHour 2 gives an end of "02:00". An
            // explicit end at or before 06:00 counts as next day, so the window runs from D 10:00
            // to D+1 02:00.
            bool endNextDay = PosBusinessDayEndNextDay(command, endTime);
            // Even without the next-day flag, an end at or before the start is moved a day later;
            // for example, 22:00 to 21:00 ends at 21:00 the next day. At most one day is added.
            if (endNextDay || end <= start) end = end.AddDays(1);
            return new PosDateRange(
                start,
                end,
                true,
                businessDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                businessStart,
                businessEnd,
                endNextDay
            );
        }

        // Plain mode uses whole days, so fromDate D with no toDate covers D 00:00 through the last
        // tick of D, and toDate is inclusive.
        DateTime from = PosDate(command, "fromDate", "dateFrom", DateTime.Today).Date;
        DateTime to = PosDate(command, "toDate", "dateTo", from).Date.AddDays(1).AddTicks(-1);
        return new PosDateRange(from, to, false, "", "", "", false);
    }

    /// <summary>
    /// An explicit end time wins over an end hour, and with neither the day closes at 23:59:59. A
    /// non-integer hour or one outside 0 to 23 throws. A valid hour becomes two-digit HH:00 text,
    /// so 2 gives "02:00".
    /// </summary>
    private static string PosBusinessDayEndText(IDictionary<string, object> command)
    {
        string endTime = PosText(command, "businessDayEndTime", "closeTime", "");
        if (!String.IsNullOrWhiteSpace(endTime)) return endTime;

        string endHourText = PosText(command, "businessDayEndHour", "closeHour", "");
        if (String.IsNullOrWhiteSpace(endHourText)) return "23:59:59";
        int endHour;
        if (!int.TryParse(endHourText, NumberStyles.Integer, CultureInfo.InvariantCulture, out endHour) || endHour < 0 || endHour > 23)
        {
            throw new InvalidOperationException("businessDayEndHour must be between 0 and 23.");
        }
        return endHour.ToString("00", CultureInfo.InvariantCulture) + ":00";
    }

    /// <summary>
    /// An explicit flag decides outright, parsed by ParseBool with true as its fallback. Otherwise
    /// the end moves to the next day only when the caller supplied an end time or hour at or before
    /// 06:00, so the default 23:59:59 never moves.
    /// </summary>
    private static bool PosBusinessDayEndNextDay(IDictionary<string, object> command, TimeSpan endTime)
    {
        string explicitNextDay = PosText(command, "businessDayEndNextDay", "closeNextDay", "");
        if (!String.IsNullOrWhiteSpace(explicitNextDay)) return ParseBool(explicitNextDay, true);
        bool explicitEnd =
            !String.IsNullOrWhiteSpace(PosText(command, "businessDayEndTime", "closeTime", "")) ||
            !String.IsNullOrWhiteSpace(PosText(command, "businessDayEndHour", "closeHour", ""));
        return explicitEnd && endTime <= TimeSpan.FromHours(6);
    }

    /// <summary>
    /// Blank text means midnight. Text is tried first as a TimeSpan, which must lie within one day,
    /// so "1.02:00" is rejected. Text that fails as a TimeSpan is tried as a date-time and only its
    /// time of day is kept, so "2:00 PM" gives 14:00.
    /// </summary>
    private static TimeSpan ParsePosTime(string value)
    {
        if (String.IsNullOrWhiteSpace(value)) return TimeSpan.Zero;
        TimeSpan time;
        if (TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out time))
        {
            if (time < TimeSpan.Zero || time >= TimeSpan.FromDays(1)) throw new InvalidOperationException("POS business-day time must be between 00:00 and 23:59:59.");
            return time;
        }

        DateTime parsed;
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out parsed))
        {
            return parsed.TimeOfDay;
        }
        throw new InvalidOperationException("POS business-day time must use HH:mm or HH:mm:ss, for example 02:00.");
    }

    /// <summary>
    /// Reads only the exact key, with no alias. Blank means the fallback, and other text goes to
    /// ParseBool with the same fallback.
    /// </summary>
    private static bool PosBool(IDictionary<string, object> command, string key, bool fallback)
    {
        string text = PosText(command, key, "", "");
        return String.IsNullOrWhiteSpace(text) ? fallback : ParseBool(text, fallback);
    }

    /// <summary>
    /// Checks maxRows, limit, take and top in that order and uses the first non-blank one. Missing
    /// or non-integer text gives the fallback, zero or a negative value gives the ceiling, and
    /// larger values are clamped. With 100 and 1000, "abc" gives 100, "0" gives 1000 and "5000"
    /// gives 1000.
    /// </summary>
    private static int PosMaxRows(IDictionary<string, object> command, int fallback, int maxAllowed)
    {
        string text = PosText(command, "maxRows", "", "");
        if (String.IsNullOrWhiteSpace(text)) text = PosText(command, "limit", "", "");
        if (String.IsNullOrWhiteSpace(text)) text = PosText(command, "take", "", "");
        if (String.IsNullOrWhiteSpace(text)) text = PosText(command, "top", "", "");
        int value;
        if (!Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return fallback;
        if (value <= 0) return maxAllowed;
        return Math.Min(value, maxAllowed);
    }

    /// <summary>
    /// Lists report templates from the DefaultReport and Report tables in one UNION ALL query,
    /// tagging each row with its table in Source. maxRows is floored at 1 and truncated by the int
    /// cast, so "12.9" gives 12. The same where condition is applied to both halves, and the
    /// combined rows are sorted by type, source and name before TOP applies.
    /// </summary>
    public IDictionary<string, object> ListTelroNexReportTemplates(IDictionary<string, object> command)
    {
        int maxRows = Math.Max(1, (int)ParseDecimal(Optional(command, "maxRows", "500")));
        string where = TelroNexReportTemplateFilter(command);
        string whereClause = String.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where;
        string maxText = maxRows.ToString(CultureInfo.InvariantCulture);
        string sql = "SELECT TOP " + maxText + " Source, ReportType, ReportName, AutoKey FROM (" +
            "SELECT 'DefaultReport' AS Source, ReportType, ReportName, AutoKey FROM DefaultReport" + whereClause +
            " UNION ALL SELECT 'Report' AS Source, ReportType, ReportName, AutoKey FROM Report" + whereClause +
            ") R ORDER BY ReportType, Source, ReportName";
        var result = TableResult("telronexReportTemplates", QueryDataTable(sql), -1);
        result["filter"] = String.IsNullOrWhiteSpace(where) ? "all" : where;
        result["usage"] = "Pick one ReportName from data, then pass it as reportName to an TelroNex PDF/report command.";
        // The examples show callers how a chosen ReportName is passed on; they are fixed and do
        // not depend on the query.
        result["examples"] = new object[]
        {
            new Dictionary<string, object> { { "type", "sales-document-telronex-pdf" }, { "document", "invoice" }, { "docNo", "IV-000001" }, { "reportName", "Invoice" } },
            new Dictionary<string, object> { { "type", "arap-document-telronex-pdf" }, { "document", "ar-payment" }, { "docNo", "OR-000001" }, { "reportName", "AR Payment Listing" } },
            new Dictionary<string, object> { { "type", "list-telronex-report-templates" }, { "document", "statement" } }
        };
        return result;
    }

    /// <summary>
    /// Renders a sales document listing as an HTML file and reports how many rows matched, how many
    /// were written and where the file went.
    /// </summary>
    public IDictionary<string, object> BuildSalesReportHtml(IDictionary<string, object> command)
    {
        string document = Optional(command, "document", "invoice").Trim().ToLowerInvariant();
        string title = "Sales Invoice Report";
        string sourceType = "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand";
        // Document names accept short aliases, such as "do" for delivery orders or "aq" for
        // advanced quotations, and invoice is the default. Any other name throws before data is
        // loaded.
        if (document == "order" || document == "sales-order") { title = "Sales Order Report"; sourceType = "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand"; }
        else if (document == "delivery-order" || document == "do") { title = "Delivery Order Report"; sourceType = "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand"; }
        else if (document == "cash-sale" || document == "cash") { title = "Cash Sale Report"; sourceType = "TelroNex.Invoicing.Sales.CashSale.CashSaleCommand"; }
        else if (document == "quotation" || document == "quote") { title = "Quotation Report"; sourceType = "TelroNex.Invoicing.Sales.Quotation.QuotationCommand"; }
        else if (document == "advanced-quotation" || document == "aq") { title = "Advanced Quotation Report"; sourceType = "TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand"; }
        else if (document != "invoice" && document != "sales-invoice") { throw new ArgumentException("Unknown sales report document: " + document); }

        string fromText = Optional(command, "fromDate", "");
        string toText = Optional(command, "toDate", "");
        DateTime rangeFrom;
        DateTime rangeTo;
        // A blank or unparseable date leaves that side of the range open, which is signalled by
        // the hasFrom or hasTo flag rather than by an exception.
        bool hasFrom = DateTime.TryParse(fromText, CultureInfo.InvariantCulture, DateTimeStyles.None, out rangeFrom);
        bool hasTo = DateTime.TryParse(toText, CultureInfo.InvariantCulture, DateTimeStyles.None, out rangeTo);
        int maxRows = ParseOptionalInt(Optional(command, "maxRows", "1000"), 1000);

        DataTable source = LoadInvoicingMasterTable(sourceType, "DocNo,DocDate,DebtorCode,DebtorName,Description,FinalTotal,NetTotal,Total,Cancelled");
        int includedRows = CountIncludedRows(source, hasFrom, rangeFrom, hasTo, rangeTo);
        // A maxRows of zero or less means no cap here. With 1500 matching rows and maxRows 1000,
        // renderedRows is 1000 and truncated is true.
        int renderedRows = maxRows > 0 && includedRows > maxRows ? maxRows : includedRows;
        string html = BuildSalesReportHtmlDocument(title, source, hasFrom, rangeFrom, hasTo, rangeTo, maxRows);

        // The parent folder is created first so that writing into a new folder does not make
        // WriteAllText fail.
        string path = ResolveOutputPath(Optional(command, "out", DefaultReportPath("sales-report.html")));
        string parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!String.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        File.WriteAllText(path, html, Encoding.UTF8);

        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "salesReport" },
            { "format", "html" },
            { "document", document },
            { "title", title },
            { "rows", includedRows },
            { "renderedRows", renderedRows },
            { "truncated", maxRows > 0 && includedRows > maxRows },
            { "maxRows", maxRows },
            { "sourceRows", source == null ? 0 : source.Rows.Count },
            { "fromDate", hasFrom ? rangeFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
            { "toDate", hasTo ? rangeTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
            { "out", Path.GetFullPath(path) }
        };
    }

    /// <summary>
    /// Fixed to the invoice document, with its own default file name.
    /// </summary>
    public IDictionary<string, object> ExportSalesInvoiceTelroNexPdf(IDictionary<string, object> command)
    {
        return ExportSalesDocumentTelroNexPdf(command, "invoice", DefaultReportPath("sales-invoice-telronex.pdf"));
    }

    /// <summary>
    /// The default file name is the normalized document name followed by "-telronex.pdf".
    /// </summary>
    public IDictionary<string, object> ExportSalesDocumentTelroNexPdf(IDictionary<string, object> command)
    {
        string document = Optional(command, "document", "invoice");
        return ExportSalesDocumentTelroNexPdf(command, document, DefaultReportPath(NormalizeSalesDocument(document) + "-telronex.pdf"));
    }

    /// <summary>
    /// Resolves the sales report spec for the document and hands off to the shared exporter under
    /// the result name salesDocumentTelroNexPdf.
    /// </summary>
    private IDictionary<string, object> ExportSalesDocumentTelroNexPdf(IDictionary<string, object> command, string document, string defaultPath)
    {
        TelroNexDocumentReportSpec spec = TelroNexDocumentReportSpec.ForSales(document);
        return ExportDocumentTelroNexPdf(command, spec, defaultPath, "salesDocumentTelroNexPdf");
    }

    /// <summary>
    /// Follows the same flow as the sales export but uses the purchase spec, with purchase-invoice
    /// as the default document.
    /// </summary>
    public IDictionary<string, object> ExportPurchaseDocumentTelroNexPdf(IDictionary<string, object> command)
    {
        string document = Optional(command, "document", "purchase-invoice");
        TelroNexDocumentReportSpec spec = TelroNexDocumentReportSpec.ForPurchase(document);
        return ExportDocumentTelroNexPdf(command, spec, DefaultReportPath(NormalizePurchaseDocument(document) + "-telronex.pdf"), "purchaseDocumentTelroNexPdf");
    }

    /// <summary>
    /// Stock and AR/AP exports use a different spec type and exporter, and they name the default
    /// file after the spec's Document rather than the raw input.
    /// </summary>
    public IDictionary<string, object> ExportStockDocumentTelroNexPdf(IDictionary<string, object> command)
    {
        string document = Optional(command, "document", "stock-adjustment");
        ArapDocumentPdfSpec spec = ArapDocumentPdfSpec.ForStock(document);
        return ExportReportToolDocumentPdf(command, spec, DefaultReportPath(spec.Document + "-telronex.pdf"), "stockDocumentTelroNexPdf");
    }

    public IDictionary<string, object> ExportArapDocumentTelroNexPdf(IDictionary<string, object> command)
    {
        string document = Optional(command, "document", "ar-payment");
        ArapDocumentPdfSpec spec = ArapDocumentPdfSpec.For(document);
        return ExportReportToolDocumentPdf(command, spec, DefaultReportPath(spec.Document + "-telronex.pdf"), "arapDocumentTelroNexPdf");
    }

    /// <summary>
    /// Runs the shared statement builder with debtor set to true.
    /// </summary>
    public IDictionary<string, object> BuildDebtorStatementReport(IDictionary<string, object> command)
    {
        return BuildArapStatementReport(command, true);
    }

    /// <summary>
    /// Runs the shared statement builder with debtor set to false.
    /// </summary>
    public IDictionary<string, object> BuildCreditorStatementReport(IDictionary<string, object> command)
    {
        return BuildArapStatementReport(command, false);
    }

    /// <summary>
    /// Options such as document, maxRows and out are read from the PayloadOrCommand result, while
    /// the statement data is built from the command as given. Any document other than the four
    /// creditor and supplier names yields a debtor statement.
    /// </summary>
    public IDictionary<string, object> BuildStatementReportHtml(IDictionary<string, object> command)
    {
        IDictionary<string, object> input = PayloadOrCommand(command);
        string document = Optional(input, "document", "debtor-statement").Trim().ToLowerInvariant();
        bool debtor = document != "creditor-statement" && document != "creditor" && document != "supplier-statement" && document != "supplier";
        StatementReportData data = BuildArapStatementData(command, debtor);
        int maxRows = ParseOptionalInt(Optional(input, "maxRows", "2000"), 2000);
        string title = debtor ? "Debtor Statement" : "Creditor Statement";
        string html = BuildStatementReportHtmlDocument(title, data, maxRows);
        string path = ResolveOutputPath(Optional(input, "out", DefaultReportPath((debtor ? "debtor" : "creditor") + "-statement-report.html")));
        string parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!String.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
        File.WriteAllText(path, html, Encoding.UTF8);
        // The byte count is read from the file just written.
        string full = Path.GetFullPath(path);
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "statementReportHtml" },
            { "type", "statement-report-html" },
            { "format", "html" },
            { "engine", "telronex-sdk" },
            { "document", debtor ? "debtor-statement" : "creditor-statement" },
            { "fromDate", data.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "toDate", data.ToDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            { "partyCode", data.PartyCode },
            { "statementType", data.StatementType },
            { "zeroBalanceMethod", data.ZeroBalanceMethod },
            { "bytes", new FileInfo(full).Length },
            { "out", full },
            { "tables", StatementTableSummary(data.DataSet) }
        };
    }

    /// <summary>
    /// Document text is trimmed and lower-cased, and its underscores and spaces become hyphens
    /// before matching. So "Creditor_Statement" or "supplier statement" selects the creditor side,
    /// and anything else gives a debtor statement.
    /// </summary>
    public IDictionary<string, object> ExportArapStatementTelroNexPdf(IDictionary<string, object> command)
    {
        IDictionary<string, object> input = PayloadOrCommand(command);
        string document = Optional(input, "document", "debtor-statement");
        bool debtor = document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-") != "creditor-statement"
            && document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-") != "creditor"
            && document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-") != "supplier-statement"
            && document.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-") != "supplier";
        return ExportStatementTelroNexPdf(command, debtor);
    }
}
