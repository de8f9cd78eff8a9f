/*
 * Filters ontology rows down to a targeted scope and reads POS cash-receipt listings and single
 * POS transactions by reflection on types resolved by name at runtime. It also resolves POS date
 * windows, including business days that run past midnight, lists report templates through SQL,
 * writes an HTML sales report to disk, and routes PDF export commands to spec-driven exporters.
 * Both POS entry points call EnsurePosDllsLoaded before resolving any type by name. Command values
 * are read from string-keyed dictionaries through PosText, which takes a key, an alias and a
 * fallback. Each entry point returns a dictionary with "ok", "name" and fields specific to that
 * call.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Filtering applies only when refreshScope is "targeted", compared case-insensitively, and the
    /// source type is not "document-linkage". In every other case the rows come back unchanged in a
    /// new list. Each of entityId, itemCode, docNo and document is a separate filter, and a blank
    /// value switches that filter off. A row is kept only if it passes every filter that is active.
    /// For example, with entityId "C001" and everything else blank, the only rows kept are those
    /// where one of the listed canonical names or the raw fallback equals C001.
    /// </summary>
    static System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> FilterOntologyTargetScope(
        string sourceType,
        System.Collections.Generic.IDictionary<string, object> command,
        System.Collections.Generic.IList<System.Collections.Generic.IDictionary<string, object>> rows) {
        // The pass-through path still copies the rows, so a caller can add to or remove from the
        // result without changing the input list.
        if (!string.Equals(OntologyCommandText(command, "refreshScope"), "targeted", System.StringComparison.OrdinalIgnoreCase)
            || sourceType == "document-linkage") return new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>(rows);
        string entityId = OntologyCommandText(command, "entityId"), itemCode = OntologyCommandText(command, "itemCode"), document = OntologyCommandText(command, "document"), docNo = OntologyCommandText(command, "docNo");
        System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>> valid = new System.Collections.Generic.List<System.Collections.Generic.IDictionary<string, object>>();
        foreach (System.Collections.Generic.IDictionary<string, object> row in rows) {
            // The entity filter checks seven canonical names because one id may be stored as an
            // account, customer, supplier, project or location code.
            if (!string.IsNullOrWhiteSpace(entityId) && !MatchesOntologyTarget(row, entityId, "key", "code", "accountNo", "customerCode", "supplierCode", "projectCode", "locationCode")) continue;
            if (!string.IsNullOrWhiteSpace(itemCode) && !MatchesOntologyTarget(row, itemCode, "itemCode", "code")) continue;
            if (!string.IsNullOrWhiteSpace(docNo) && !MatchesOntologyTarget(row, docNo, "code", "documentNo")) continue;
            // The document filter compares document types rather than codes, so it uses the source
            // type and the row's source reference instead of MatchesOntologyTarget.
            if (!string.IsNullOrWhiteSpace(document) && !OntologyDocumentTypeMatches(sourceType, row, document)) continue;
            valid.Add(row);
        }
        return valid;
    }
    /// <summary>
    /// The canonical names are tried in order, and the first case-insensitive match returns true.
    /// If none match, the method compares the expected text with the single value that
    /// TryOntologyValue yields for a fixed list of raw column names. That raw list is the same for
    /// every kind of target, so a raw Code or DocNo column can satisfy an entity, item or
    /// document-number filter.
    /// </summary>
    static bool MatchesOntologyTarget(
        System.Collections.Generic.IDictionary<string, object> row,
        string expected,
        params string[] canonicalNames) {
        foreach (string name in canonicalNames) if (string.Equals(OntologyCanonicalText(row, name), expected, System.StringComparison.OrdinalIgnoreCase)) return true;
        object value;
        if (TryOntologyValue(row, new[] { "DocNo", "DocumentNo", "ItemCode", "Code", "AccNo", "DebtorCode", "CreditorCode" }, out value)) return string.Equals(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), expected, System.StringComparison.OrdinalIgnoreCase);
        return false;
    }
    static bool OntologyDocumentTypeMatches(string sourceType, System.Collections.Generic.IDictionary<string, object> row, string expected) {
        // A source type ending in "-lines" is reduced to its header type, so "sales-invoice-lines"
        // becomes "sales-invoice". Any other source type gives "", and that never equals the
        // non-blank value this method is called with.
        string primary = sourceType.EndsWith("-lines", System.StringComparison.Ordinal)
            ? sourceType.Substring(0, sourceType.Length - "-lines".Length) : "";
        if (string.Equals(primary, expected, System.StringComparison.OrdinalIgnoreCase)) return true;
        object canonical;
        // The fallback walks row["canonical"]["sourceReference"]["documentType"]. A missing key or
        // a layer that is not a dictionary leaves source null, and the method then returns false.
        System.Collections.Generic.IDictionary<string, object> canonicalMap =
            row.TryGetValue("canonical", out canonical) ? canonical as System.Collections.Generic.IDictionary<string, object> : null;
        System.Collections.Generic.IDictionary<string, object> source = canonicalMap != null && canonicalMap.TryGetValue("sourceReference", out canonical)
            ? canonical as System.Collections.Generic.IDictionary<string, object> : null;
        return source != null && string.Equals(OntologyCommandText(source, "documentType"), expected, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolves the report, filter and three enum types by name, then builds the report through its
    /// static Create method with the session. It calls the 14-argument Inquire and reads back three
    /// DataTable properties. Values for the status, group and sort enums are parsed
    /// case-insensitively, and Enum.Parse throws on a name that is not defined.
    /// </summary>
    public System.Collections.Generic.IDictionary<string, object> ListPosRawTransactions(System.Collections.Generic.IDictionary<string, object> command) {
        EnsurePosDllsLoaded();
        var reportType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.Report.CashReceipt.CashReceiptReport");
        var filterType = TelroNexAssemblyLoader.RequireType("TelroNex.SearchFilter.Filter");
        var statusType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.TransactionStatusOption");
        var groupType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.CashReceiptReportGroupByOption");
        var sortType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.CashReceiptReportSortByOption");
        var createMethod = reportType.GetMethod("Create", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        var report = Invoke(createMethod, null, new object[] { session });
        var range = PosBusinessDateRange(command);
        var fromDate = range.FromDate;
        var toDate = range.ToDate;
        var dateType = PosText(command, "filterByDateType", "dateType", "PaymentTime");
        // Row limits default to 100 and are capped at MaxOntologyPageSize. PosMaxRows turns zero
        // or a negative value into the cap.
        var maxRows = PosMaxRows(command, 100, MaxOntologyPageSize);
        // The filter is built with two empty strings, and each of the five filter arguments below
        // is a separate result of Copy on that same empty filter.
        var emptyFilter = Activator.CreateInstance(filterType, "", "");
        var copyMethod = filterType.GetMethod("Copy", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (copyMethod == null) throw new MissingMethodException(filterType.FullName, "Copy");
        // Inquire is located by its parameter shape rather than by exact signature; see
        // FindPosCashReceiptInquire for the positions it checks.
        var inquireMethod = FindPosCashReceiptInquire(reportType, statusType, groupType, sortType, filterType);
        // Argument order must match the positions checked in FindPosCashReceiptInquire. Positions
        // 0–1 are the dates, 2–6 the filters, 7 the status, 8 the group and 9 the sort, followed
        // by three flags and the date-type text. The defaults are Valid, None, DocumentDate, true
        // for each flag, and PaymentTime.
        Invoke(inquireMethod, report, new object[] {
            fromDate, toDate, Invoke(copyMethod, emptyFilter, null), Invoke(copyMethod, emptyFilter, null), Invoke(copyMethod, emptyFilter, null), Invoke(copyMethod, emptyFilter, null), Invoke(copyMethod, emptyFilter, null),
            Enum.Parse(statusType, PosText(command, "transactionStatus", "status", "Valid"), true),
            Enum.Parse(groupType, PosText(command, "groupBy", "groupByOption", "None"), true),
            Enum.Parse(sortType, PosText(command, "sortBy", "sortByOption", "DocumentDate"), true),
            PosBool(command, "includeCashSale", true),
            PosBool(command, "includeSalesOrder", true),
            PosBool(command, "showAllSalesOrderPayment", true),
            dateType
        });
        // These properties are read only after Inquire has run. A missing property, or one that is
        // not a DataTable, gives null, and the counts below then report 0.
        var dataTable = GetPropertyValue(report, "CashReceiptReportDataTable") as System.Data.DataTable;
        var paymentTable = GetPropertyValue(report, "PaymentDetailDataTable") as System.Data.DataTable;
        var distinctTable = GetPropertyValue(report, "CashReceiptReportDistinctDataTable") as System.Data.DataTable;
        // TableResult receives maxRows, while "rows", "paymentRows" and "distinctRows" are taken
        // from the full tables. The counts can therefore be larger than the rows returned.
        return new System.Collections.Generic.Dictionary<string, object> {
            { "ok", true },
            { "name", "posRawTransactions" },
            { "source", "TelroNex.POS.Report.CashReceipt.CashReceiptReport.Inquire" },
            { "sourceMode", "dll-only" },
            { "posInstallPath", TelroNexAssemblyLoader.TelroNexPosInstallPath },
            { "posInstallSource", TelroNexAssemblyLoader.TelroNexPosInstallSource },
            { "fromDate", fromDate.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) },
            { "toDate", toDate.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) },
            { "businessDateMode", range.BusinessDateMode },
            { "businessDate", range.BusinessDate },
            { "businessDayStartTime", range.BusinessDayStartTime },
            { "businessDayEndTime", range.BusinessDayEndTime },
            { "businessDayEndNextDay", range.BusinessDayEndNextDay },
            { "filterByDateType", dateType },
            { "transactions", TableResult("CashReceiptReportDataTable", dataTable, maxRows) },
            { "paymentDetails", TableResult("PaymentDetailDataTable", paymentTable, maxRows) },
            { "distinctTransactions", TableResult("CashReceiptReportDistinctDataTable", distinctTable, maxRows) },
            { "rows", dataTable == null ? 0 : dataTable.Rows.Count },
            { "paymentRows", paymentTable == null ? 0 : paymentTable.Rows.Count },
            { "distinctRows", distinctTable == null ? 0 : distinctTable.Rows.Count }
        };
    }

    /// <summary>
    /// Builds a PosCommand from the session and dbSetting and loads one transaction with the GetPos
    /// overload that matches the identifier given. The result summarises DocNo, DocKey, FinalTotal
    /// and the line and payment counts, and includes every DataTable property of the loaded entity.
    /// </summary>
    public System.Collections.Generic.IDictionary<string, object> GetPosRawTransaction(System.Collections.Generic.IDictionary<string, object> command) {
        EnsurePosDllsLoaded();
        var posType = TelroNexAssemblyLoader.RequireType("TelroNex.POS.Data.PosCommand");
        // The constructor is looked up with the runtime types of session and dbSetting. If no
        // constructor fits, the method throws MissingMethodException rather than trying another
        // overload.
        var constructor = posType.GetConstructor(new Type[] { session.GetType(), dbSetting.GetType() });
        if (constructor == null) throw new MissingMethodException(posType.FullName, ".ctor(UserSession,DBSetting)");
        object pos = Invoke(constructor, new object[] { session, dbSetting });
        string docKeyText = PosText(command, "docKey", "DocKey", "");
        object entity;
        // docKey takes precedence, and guid is read only when docKey is blank. The docKey text
        // must be a plain invariant integer, so "12.0" or "1,200" is rejected.
        if (!string.IsNullOrWhiteSpace(docKeyText)) {
            long docKey;
            if (!long.TryParse(docKeyText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out docKey)) {
                throw new InvalidOperationException("docKey must be a number for get-pos-raw-transaction.");
            }
            var getPosByKey = posType.GetMethod("GetPos", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(long) }, null);
            if (getPosByKey == null) throw new MissingMethodException(posType.FullName, "GetPos(long)");
            entity = Invoke(getPosByKey, pos, new object[] { docKey });
        } else {
            string guidText = PosText(command, "guid", "Guid", "");
            if (string.IsNullOrWhiteSpace(guidText)) {
                throw new InvalidOperationException("get-pos-raw-transaction requires docKey or guid. Call list-pos-raw-transactions first if you only know DocNo.");
            }
            Guid guid;
            if (!Guid.TryParse(guidText, out guid)) {
                throw new InvalidOperationException("guid must be a valid GUID for get-pos-raw-transaction.");
            }
            var getPosByGuid = posType.GetMethod("GetPos", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new Type[] { typeof(Guid) }, null);
            if (getPosByGuid == null) throw new MissingMethodException(posType.FullName, "GetPos(Guid)");
            entity = Invoke(getPosByGuid, pos, new object[] { guid });
        }
        return new System.Collections.Generic.Dictionary<string, object> {
            { "ok", true },
            { "name", "posRawTransaction" },
            { "source", "TelroNex.POS.Data.PosCommand.GetPos" },
            { "sourceMode", "dll-only" },
            { "posInstallPath", TelroNexAssemblyLoader.TelroNexPosInstallPath },
            { "posInstallSource", TelroNexAssemblyLoader.TelroNexPosInstallSource },
            { "docNo", System.Convert.ToString(GetPropertyValue(entity, "DocNo"), System.Globalization.CultureInfo.InvariantCulture) },
            { "docKey", JsonValue(GetPropertyValue(entity, "DocKey")) },
            { "finalTotal", JsonValue(GetPropertyValue(entity, "FinalTotal")) },
            { "lineRows", TableRowCount(GetPropertyValue(entity, "PosDtlTable") as System.Data.DataTable) },
            { "paymentRows", TableRowCount(GetPropertyValue(entity, "PosPaymentTable") as System.Data.DataTable) },
            { "tables", PosRawTables(entity) }
        };
    }

    /// <summary>
    /// Each POS entry point calls this before resolving types, passing the configured POS install
    /// path.
    /// </summary>
    void EnsurePosDllsLoaded() {
        TelroNexAssemblyLoader.InitializePos(config.TelroNexPosInstallPath);
    }
    /// <summary>
    /// Scans the public instance methods named Inquire for one with exactly 14 parameters.
    /// Positions 0–1 must be DateTime, 2 and 6 the filter type, and 7–9 the status, group and sort
    /// enums. Positions 3–5 and 10–13 are not checked. The first match is returned, and if none
    /// fits the method throws MissingMethodException.
    /// </summary>
    static System.Reflection.MethodInfo FindPosCashReceiptInquire(Type reportType, Type statusType, Type groupType, Type sortType, Type filterType) {
        foreach (var method in reportType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) {
            if (method.Name != "Inquire") continue;
            var parameters = method.GetParameters();
            if (parameters.Length != 14) continue;
            if (parameters[0].ParameterType != typeof(DateTime) || parameters[1].ParameterType != typeof(DateTime)) continue;
            if (parameters[2].ParameterType != filterType || parameters[6].ParameterType != filterType) continue;
            if (parameters[7].ParameterType != statusType || parameters[8].ParameterType != groupType || parameters[9].ParameterType != sortType) continue;
            return method;
        }
        throw new MissingMethodException(reportType.FullName, "Inquire(DateTime,DateTime,Filter...,TransactionStatusOption,CashReceiptReportGroupByOption,CashReceiptReportSortByOption,...)");
    }
    /// <summary>
    /// Collects every public instance property whose declared type is exactly DataTable; a property
    /// declared as a subclass does not pass the != test. Results are keyed by property name without
    /// regard to case. No row limit is passed to TableResult here.
    /// </summary>
    static System.Collections.Generic.IDictionary<string, object> PosRawTables(object pos) {
        var tables = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var property in pos.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)) {
            if (property.PropertyType != typeof(System.Data.DataTable)) continue;
            var table = GetPropertyValue(pos, property.Name) as System.Data.DataTable;
            tables[property.Name] = TableResult(property.Name, table);
        }
        return tables;
    }
    static int TableRowCount(System.Data.DataTable table) {
        return table == null ? 0 : table.Rows.Count;
    }
    /// <summary>
    /// Returns null for a null target or when no public instance property has that name. An
    /// exception thrown by the getter is not caught.
    /// </summary>
    static object GetPropertyValue(object target, string propertyName) {
        if (target == null) return null;
        var prop = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        return prop == null ? null : prop.GetValue(target, null);
    }
    /// <summary>
    /// The key is tried before the alias, and a null value counts as absent. An empty alias skips
    /// the alias lookup. A present empty string is returned as "" instead of falling through to the
    /// alias. Values are converted with the invariant culture, so the double 1.5 becomes "1.5".
    /// </summary>
    static string PosText(System.Collections.Generic.IDictionary<string, object> command, string key, string alias, string fallback) {
        object value;
        if (command != null && command.TryGetValue(key, out value) && value != null) return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(alias) && command != null && command.TryGetValue(alias, out value) && value != null) return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        return fallback;
    }
    /// <summary>
    /// Blank text gives the fallback; any other text goes to ParseDate.
    /// </summary>
    static DateTime PosDate(System.Collections.Generic.IDictionary<string, object> command, string key, string alias, DateTime fallback) {
        var text = PosText(command, key, alias, "");
        return string.IsNullOrWhiteSpace(text) ? fallback : ParseDate(text);
    }
    /// <summary>
    /// Picks one of three modes in priority order. In exact mode, set by fromDateTime or
    /// toDateTime, a missing start is today at midnight and a missing end is the last tick of the
    /// start's day. In business-day mode, set by businessDate or any start, end or end-hour field,
    /// the day is taken from businessDate, then fromDate, then today. Otherwise the range covers
    /// whole days from fromDate through toDate, and toDate defaults to fromDate.
    /// </summary>
    static PosDateRange PosBusinessDateRange(System.Collections.Generic.IDictionary<string, object> command) {
        string exactFrom = PosText(command, "fromDateTime", "dateTimeFrom", "");
        string exactTo = PosText(command, "toDateTime", "dateTimeTo", "");
        if (!string.IsNullOrWhiteSpace(exactFrom) || !string.IsNullOrWhiteSpace(exactTo)) {
            DateTime from = string.IsNullOrWhiteSpace(exactFrom) ? DateTime.Today : ParseDate(exactFrom);
            DateTime toExact = string.IsNullOrWhiteSpace(exactTo) ? from.Date.AddDays(1).AddTicks(-1) : ParseDate(exactTo);
            if (toExact < from) throw new InvalidOperationException("toDateTime must be on or after fromDateTime.");
            return new PosDateRange(from, toExact, false, "", "", "", false);
        }
        string businessDate = PosText(command, "businessDate", "posBusinessDate", "");
        bool usingBusinessDate = !string.IsNullOrWhiteSpace(businessDate);
        bool customDayHours = !string.IsNullOrWhiteSpace(PosText(command, "businessDayStartTime", "openTime", "")) ||
            !string.IsNullOrWhiteSpace(PosText(command, "businessDayEndTime", "closeTime", "")) ||
            !string.IsNullOrWhiteSpace(PosText(command, "businessDayEndHour", "closeHour", ""));
        if (usingBusinessDate || customDayHours) {
            // The business day comes from businessDate when it is given; otherwise fromDate is
            // used, so custom hours with only fromDate still anchor on that day.
            DateTime day = usingBusinessDate ? ParseDate(businessDate).Date : PosDate(command, "fromDate", "dateFrom", DateTime.Today).Date;
            string dayStart = PosText(command, "businessDayStartTime", "openTime", "00:00");
            string dayEndText = PosBusinessDayEndText(command);
            DateTime from = day.Add(ParsePosTime(dayStart));
            TimeSpan dayEnd = ParsePosTime(dayEndText);
            DateTime to = day.Add(dayEnd);
            bool endNextDay = PosBusinessDayEndNextDay(command, dayEnd);
            // The end moves to the next day when the flag says so or when it would not be after
            // the start. For example, start 10:00 with end hour 2 gives end 02:00. Since 02:00 is
            // within six hours, the window runs from 10:00 on day D to 02:00 on day D+1. A start
            // of 22:00 with an explicit end of 21:00 and the flag false still moves the end to the
            // next day.
            if (endNextDay || to <= from) to = to.AddDays(1);
            return new PosDateRange(from, to, true, day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), dayStart, dayEndText, endNextDay);
        }
        DateTime rangeFrom = PosDate(command, "fromDate", "dateFrom", DateTime.Today).Date;
        // Adding a day and subtracting one tick makes the end inclusive up to 23:59:59.9999999 of
        // toDate.
        DateTime rangeTo = PosDate(command, "toDate", "dateTo", rangeFrom).Date.AddDays(1).AddTicks(-1);
        return new PosDateRange(rangeFrom, rangeTo, false, "", "", "", false);
    }
    /// <summary>
    /// An explicit end time wins. Otherwise an end hour from 0 to 23 becomes "HH:00", so 2 gives
    /// "02:00". With neither, the end is "23:59:59". A non-integer hour or one outside the range
    /// throws.
    /// </summary>
    static string PosBusinessDayEndText(System.Collections.Generic.IDictionary<string, object> command) {
        string time = PosText(command, "businessDayEndTime", "closeTime", "");
        if (!string.IsNullOrWhiteSpace(time)) return time;
        string hourText = PosText(command, "businessDayEndHour", "closeHour", "");
        if (string.IsNullOrWhiteSpace(hourText)) return "23:59:59";
        int hour;
        if (!int.TryParse(hourText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out hour) || hour < 0 || hour > 23) {
            throw new InvalidOperationException("businessDayEndHour must be between 0 and 23.");
        }
        return hour.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":00";
    }
    /// <summary>
    /// An explicit flag is parsed by ParseBool with true as its default. Without a flag, the end
    /// falls on the next day only when an end time or hour was supplied and it is at most 06:00, so
    /// 05:00 gives true and 07:00 gives false. The default 23:59:59 end never sets this.
    /// </summary>
    static bool PosBusinessDayEndNextDay(System.Collections.Generic.IDictionary<string, object> command, TimeSpan endTime) {
        string text = PosText(command, "businessDayEndNextDay", "closeNextDay", "");
        if (!string.IsNullOrWhiteSpace(text)) return ParseBool(text, true);
        return (!string.IsNullOrWhiteSpace(PosText(command, "businessDayEndTime", "closeTime", "")) ||
                !string.IsNullOrWhiteSpace(PosText(command, "businessDayEndHour", "closeHour", ""))) &&
            endTime <= TimeSpan.FromHours(6);
    }
    static TimeSpan ParsePosTime(string value) {
        if (string.IsNullOrWhiteSpace(value)) return TimeSpan.Zero;
        TimeSpan time;
        // TimeSpan parsing accepts a day component, so "1.02:00" parses as 26 hours and is
        // rejected by the one-day bound.
        if (TimeSpan.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out time)) {
            if (time < TimeSpan.Zero || time >= TimeSpan.FromDays(1)) throw new InvalidOperationException("POS business-day time must be between 00:00 and 23:59:59.");
            return time;
        }
        DateTime product;
        // Text that is not a TimeSpan, such as "2:00 PM", is tried as a date-time, and only its
        // time of day is kept, here 14:00.
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out product)) {
            return product.TimeOfDay;
        }
        throw new InvalidOperationException("POS business-day time must use HH:mm or HH:mm:ss, for example 02:00.");
    }
    /// <summary>
    /// Only the exact key is read, with no alias. Blank text gives the fallback, and other text
    /// goes to ParseBool with the same fallback.
    /// </summary>
    static bool PosBool(System.Collections.Generic.IDictionary<string, object> command, string key, bool fallback) {
        var text = PosText(command, key, "", "");
        return string.IsNullOrWhiteSpace(text) ? fallback : ParseBool(text, fallback);
    }
    /// <summary>
    /// The first non-blank of maxRows, limit, take and top is used. Text that is not an integer
    /// gives the fallback, and zero or a negative value gives the cap. For example, take=5000 with
    /// a cap of 1000 gives 1000, and maxRows=0 gives 1000.
    /// </summary>
    static int PosMaxRows(System.Collections.Generic.IDictionary<string, object> command, int fallback, int maxAllowed) {
        var text = PosText(command, "maxRows", "", "");
        if (string.IsNullOrWhiteSpace(text)) text = PosText(command, "limit", "", "");
        if (string.IsNullOrWhiteSpace(text)) text = PosText(command, "take", "", "");
        if (string.IsNullOrWhiteSpace(text)) text = PosText(command, "top", "", "");
        int value;
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) return fallback;
        if (value <= 0) return maxAllowed;
        return Math.Min(value, maxAllowed);
    }

    public System.Collections.Generic.IDictionary<string, object> ListTelroNexReportTemplates(System.Collections.Generic.IDictionary<string, object> command) {
        // The value is parsed as a decimal, truncated and raised to at least 1, so "2.9" gives 2
        // and "0" gives 1.
        int maxRows = Math.Max(1, (int)ParseDecimal(Optional(command, "maxRows", "500")));
        string where = TelroNexReportTemplateFilter(command);
        string whereSql = string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where;
        string top = maxRows.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The same WHERE text is placed inside both branches of the UNION ALL, so it must be valid
        // against both DefaultReport and Report. TOP applies after the union and ordering, and
        // each row is tagged with the table it came from.
        string sql = "SELECT TOP " + top + " Source, ReportType, ReportName, AutoKey FROM (" +
            "SELECT 'DefaultReport' AS Source, ReportType, ReportName, AutoKey FROM DefaultReport" + whereSql +
            " UNION ALL SELECT 'Report' AS Source, ReportType, ReportName, AutoKey FROM Report" + whereSql +
            ") R ORDER BY ReportType, Source, ReportName";
        var templates = TableResult("telronexReportTemplates", QueryDataTable(sql), -1);
        // The filter is echoed back as "all" when no condition was built.
        templates["filter"] = string.IsNullOrWhiteSpace(where) ? "all" : where;
        templates["usage"] = "Pick one ReportName from data, then pass it as reportName to an TelroNex PDF/report command.";
        // These fixed examples show the command shapes a caller can send next; they are not read
        // from the database.
        templates["examples"] = new object[] {
            new System.Collections.Generic.Dictionary<string, object>{
                {"type","sales-document-telronex-pdf"},{"document","invoice"},{"docNo","IV-000001"},{"reportName","Invoice"}
            },
            new System.Collections.Generic.Dictionary<string, object>{
                {"type","arap-document-telronex-pdf"},{"document","ar-payment"},{"docNo","OR-000001"},{"reportName","AR Payment Listing"}
            },
            new System.Collections.Generic.Dictionary<string, object>{
                {"type","list-telronex-report-templates"},{"document","statement"}
            }
        };
        return templates;
    }

    /// <summary>
    /// Maps the document name to a title and an invoicing command type, and throws
    /// ArgumentException for an unknown name. It loads the master table with fixed columns, counts
    /// the rows that fall within the optional date bounds, renders HTML and writes it to disk as
    /// UTF-8. Invoice and sales-invoice keep the initial defaults.
    /// </summary>
    public System.Collections.Generic.IDictionary<string, object> BuildSalesReportHtml(System.Collections.Generic.IDictionary<string, object> command) {
        string document = Optional(command, "document", "invoice").Trim().ToLowerInvariant();
        string title = "Sales Invoice Report";
        string commandType = "TelroNex.Invoicing.Sales.Invoice.InvoiceCommand";
        if (document.Equals("order", StringComparison.OrdinalIgnoreCase) || document.Equals("sales-order", StringComparison.OrdinalIgnoreCase)) {
            title = "Sales Order Report";
            commandType = "TelroNex.Invoicing.Sales.SalesOrder.SalesOrderCommand";
        }
        else if (document.Equals("delivery-order", StringComparison.OrdinalIgnoreCase) || document.Equals("do", StringComparison.OrdinalIgnoreCase)) {
            title = "Delivery Order Report";
            commandType = "TelroNex.Invoicing.Sales.DeliveryOrder.DeliveryOrderCommand";
        }
        else if (document.Equals("cash-sale", StringComparison.OrdinalIgnoreCase) || document.Equals("cash", StringComparison.OrdinalIgnoreCase)) {
            title = "Cash Sale Report";
            commandType = "TelroNex.Invoicing.Sales.CashSale.CashSaleCommand";
        }
        else if (document.Equals("quotation", StringComparison.OrdinalIgnoreCase) || document.Equals("quote", StringComparison.OrdinalIgnoreCase)) {
            title = "Quotation Report";
            commandType = "TelroNex.Invoicing.Sales.Quotation.QuotationCommand";
        }
        else if (document.Equals("advanced-quotation", StringComparison.OrdinalIgnoreCase) || document.Equals("aq", StringComparison.OrdinalIgnoreCase)) {
            title = "Advanced Quotation Report";
            commandType = "TelroNex.Invoicing.Sales.AdvancedQuotation.AdvancedQuotationCommand";
        }
        else if (!document.Equals("invoice", StringComparison.OrdinalIgnoreCase) && !document.Equals("sales-invoice", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Unknown sales report document: " + document);

        string fromText = Optional(command, "fromDate", "");
        string toText = Optional(command, "toDate", "");
        DateTime fromDate;
        DateTime toDate;
        // Blank or unparsable dates make TryParse return false, and that side of the range is then
        // left open in counting and rendering.
        bool fromOk = DateTime.TryParse(fromText, CultureInfo.InvariantCulture, DateTimeStyles.None, out fromDate);
        bool toOk = DateTime.TryParse(toText, CultureInfo.InvariantCulture, DateTimeStyles.None, out toDate);
        int maxRows = ParseOptionalInt(Optional(command, "maxRows", "1000"), 1000);

        DataTable table = LoadInvoicingMasterTable(commandType, "DocNo,DocDate,DebtorCode,DebtorName,Description,FinalTotal,NetTotal,Total,Cancelled");
        int includedRows = CountIncludedRows(table, fromOk, fromDate, toOk, toDate);
        // The rendered count is capped only for a positive maxRows. For example, 1500 included
        // rows with maxRows 1000 renders 1000 and sets "truncated" to true. With maxRows 0 or
        // less, all included rows are rendered.
        int renderedRows = maxRows > 0 && includedRows > maxRows ? maxRows : includedRows;
        string html = BuildSalesReportHtmlDocument(title, table, fromOk, fromDate, toOk, toDate, maxRows);
        string outPath = ResolveOutputPath(Optional(command, "out", DefaultReportPath("sales-report.html")));
        // The directory is created only when the full path has a non-empty parent.
        string dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(dir)) {
            Directory.CreateDirectory(dir);
        }
        // Encoding.UTF8 makes WriteAllText start the file with a byte-order mark.
        File.WriteAllText(outPath, html, Encoding.UTF8);
        return new System.Collections.Generic.Dictionary<string, object> {
            { "ok", true },
            { "name", "salesReport" },
            { "format", "html" },
            { "document", document },
            { "title", title },
            { "rows", includedRows },
            { "renderedRows", renderedRows },
            { "truncated", maxRows > 0 && includedRows > maxRows },
            { "maxRows", maxRows },
            { "sourceRows", table == null ? 0 : table.Rows.Count },
            { "fromDate", fromOk ? fromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
            { "toDate", toOk ? toDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "" },
            { "out", Path.GetFullPath(outPath) }
        };
    }

    public System.Collections.Generic.IDictionary<string, object> ExportSalesInvoiceTelroNexPdf(System.Collections.Generic.IDictionary<string, object> command) {
        // The default output name is fixed and does not depend on any document value in the
        // command.
        return ExportSalesDocumentTelroNexPdf(command, "invoice", DefaultReportPath("sales-invoice-telronex.pdf"));
    }

    public System.Collections.Generic.IDictionary<string, object> ExportSalesDocumentTelroNexPdf(System.Collections.Generic.IDictionary<string, object> command) {
        // The document defaults to "invoice". The raw text is passed on for the spec, while only
        // the default file name uses the normalized form.
        string document = Optional(command, "document", "invoice");
        // The default file name is built from the normalized document name plus "-telronex.pdf".
        return ExportSalesDocumentTelroNexPdf(command, document, DefaultReportPath(NormalizeSalesDocument(document) + "-telronex.pdf"));
    }

    System.Collections.Generic.IDictionary<string, object> ExportSalesDocumentTelroNexPdf(System.Collections.Generic.IDictionary<string, object> command, string document, string defaultPath) {
        // Both sales overloads end here: ForSales chooses the report spec, and the shared exporter
        // receives the default path and the result name.
        return ExportDocumentTelroNexPdf(command, TelroNexDocumentReportSpec.ForSales(document), defaultPath, "salesDocumentTelroNexPdf");
    }

    public System.Collections.Generic.IDictionary<string, object> ExportPurchaseDocumentTelroNexPdf(System.Collections.Generic.IDictionary<string, object> command) {
        string document = Optional(command, "document", "purchase-invoice");
        // The default file name comes from NormalizePurchaseDocument, so aliases of one document
        // type share a default file.
        return ExportDocumentTelroNexPdf(command, TelroNexDocumentReportSpec.ForPurchase(document), DefaultReportPath(NormalizePurchaseDocument(document) + "-telronex.pdf"), "purchaseDocumentTelroNexPdf");
    }

    public System.Collections.Generic.IDictionary<string, object> ExportStockDocumentTelroNexPdf(System.Collections.Generic.IDictionary<string, object> command) {
        string document = Optional(command, "document", "stock-adjustment");
        // Stock documents use the ForStock spec and the report-tool exporter. The default file
        // name uses spec.Document rather than the raw command text.
        ArapDocumentPdfSpec spec = ArapDocumentPdfSpec.ForStock(document);
        return ExportReportToolDocumentPdf(command, spec, DefaultReportPath(spec.Document + "-telronex.pdf"), "stockDocumentTelroNexPdf");
    }

    public System.Collections.Generic.IDictionary<string, object> ExportArapDocumentTelroNexPdf(System.Collections.Generic.IDictionary<string, object> command) {
        string document = Optional(command, "document", "ar-payment");
        // AR and AP documents resolve through ArapDocumentPdfSpec.For, with the default name again
        // taken from spec.Document.
        ArapDocumentPdfSpec spec = ArapDocumentPdfSpec.For(document);
        return ExportReportToolDocumentPdf(command, spec, DefaultReportPath(spec.Document + "-telronex.pdf"), "arapDocumentTelroNexPdf");
    }
}
