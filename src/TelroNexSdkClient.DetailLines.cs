/*
 * Reads and writes accounting data through a reflected SDK and plain SQL. One path saves a single
 * maintenance row: it builds the SDK entity, loads its table, finds or creates the row by its
 * code, converts each command value to the column's type, and saves, wrapping any failure with the
 * row and the table schema. A second path reads document detail lines from master/detail table
 * pairs with bound SQL and a row limit shared across documents. A third path pages invoice lines
 * from SDK report data sets or master-detail loads, resuming after a key the caller passes in.
 * Command lookup helpers try several key names in order and treat empty values as absent, and the
 * extraction helpers turn a result dictionary back into a list of row dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// With update false this inserts and with update true it edits, and the existence of a row for
    /// the code must agree with that choice, or an InvalidOperationException names the result and
    /// the code. The steps run in a fixed order: create the entity, Load, find the row, assign
    /// values, add the row if it is new, then Save.
    /// </summary>
    private IDictionary<string, object> SaveGeneralMaintenanceTable(GeneralMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        var commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        // The factory is looked up with the runtime types of session and dbSetting. If no method
        // matches, a MissingMethodException is thrown before any data is touched.
        var factory = commandType.GetMethod("CreateTermsMaint", BindingFlags.Public | BindingFlags.Static, null, new Type[] { session.GetType(), dbSetting.GetType() }, null);
        if (factory == null)
        {
            throw new MissingMethodException(commandType.FullName, "CreateTermsMaint(UserSession,DBSetting)");
        }
        var entity = Invoke(factory, null, new object[] { session, dbSetting });
        // Load runs before the table property is read, so the search below looks through the rows
        // the entity loaded.
        InvokeNoArg(entity, "Load");
        var table = GetProperty(entity, spec.TablePropertyName) as DataTable;
        if (table == null)
        {
            throw new MissingMemberException(entity.GetType().FullName, spec.TablePropertyName);
        }
        // The code comes from the first of spec.CodeCommandNames that holds a non-empty value.
        // FindRowByText trims and ignores case, so a sent "abc " finds a stored "ABC".
        var code = RequiredAny(command, spec.CodeCommandNames);
        var row = FindRowByText(table, new[] { spec.CodeColumnName }, code);
        if (update && row == null)
        {
            throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        if (!update && row != null)
        {
            throw new InvalidOperationException(spec.ResultName + " record already exists: " + code);
        }
        // isNew is kept because row is reassigned just below and can no longer show whether it
        // existed.
        var isNew = row == null;
        if (row == null)
        {
            row = table.NewRow();
        }
        try
        {
            // Only a new row takes the code as sent. On update the stored key keeps its case and
            // spacing.
            if (isNew) SetGeneralMaintenanceColumn(row, spec.CodeColumnName, code);
            // A field whose command names are all absent or empty leaves its column untouched, so
            // an update only changes the fields that were sent. A column the table lacks is
            // skipped by SetGeneralMaintenanceColumn without an error.
            foreach (var field in spec.Fields)
            {
                object value;
                if (TryCommandValue(command, field.CommandNames, out value))
                {
                    SetGeneralMaintenanceColumn(row, field.ColumnName, value);
                }
            }
            // A new row whose LastUpdate column exists but got no value is given 0.
            if (isNew && table.Columns.Contains("LastUpdate") && IsMissingColumnValue(row["LastUpdate"]))
            {
                SetGeneralMaintenanceColumn(row, "LastUpdate", 0);
            }
        }
        catch (Exception ex)
        {
            // The message carries the row as assigned so far and the schema as
            // "name:Type:allowNull=..." entries, which shows which column rejected a value. The
            // original exception stays as InnerException.
            throw new InvalidOperationException("TermsMaintenance row assignment failed. row=" + JsonWriter.Write(RowObject(row)) + "; schema=" + DescribeDataTableColumns(table), ex);
        }
        if (isNew)
        {
            try
            {
                // Table constraints such as non-null columns are checked when the row joins the
                // table, so a missing required value surfaces here rather than during assignment.
                table.Rows.Add(row);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("TermsMaintenance row add failed. row=" + JsonWriter.Write(RowObject(row)) + "; schema=" + DescribeDataTableColumns(table), ex);
            }
        }
        try
        {
            // Save runs for both paths. An updated row was edited in place and is already part of
            // the table.
            InvokeNoArg(entity, "Save");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("TermsMaintenance save failed. row=" + JsonWriter.Write(RowObject(row)) + "; schema=" + DescribeDataTableColumns(table), ex);
        }
        // "code" is the value as sent, not the stored key, and "updated" echoes the update flag.
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", spec.ResultName },
            { "saved", true },
            { "updated", update },
            { "code", code },
            { "codeField", spec.CodeColumnName },
            { "data", RowObject(row) }
        };
    }
    /// <summary>
    /// A string column named Code that allows nulls gives "Code:String:allowNull=True", and entries
    /// are joined by commas. A null table gives an empty string.
    /// </summary>
    private static string DescribeDataTableColumns(DataTable table)
    {
        if (table == null)
        {
            return "";
        }
        var columns = new List<string>();
        foreach (DataColumn column in table.Columns)
        {
            columns.Add(column.ColumnName + ":" + column.DataType.Name + ":allowNull=" + column.AllowDBNull.ToString(CultureInfo.InvariantCulture));
        }
        return string.Join(",", columns.ToArray());
    }
    /// <summary>
    /// Acts only on inserts into a table whose code column is PaymentMethod; updates and every
    /// other spec return at once.
    /// </summary>
    private void ApplyGeneralMaintenanceDefaults(GeneralMaintenanceSpec spec, DataRow row, bool update)
    {
        if (update || row == null || row.Table == null)
        {
            return;
        }
        if (spec.CodeColumnName != "PaymentMethod")
        {
            return;
        }
        // The first PaymentMethod row by AutoKey supplies values for the columns the new row left
        // blank, and values already set are kept. If that table has no rows, only the JournalType
        // default below applies.
        var existingRows = QueryDataTable("SELECT TOP 1 BankAccount,BankChargeAccount,BankChargePercent,MergeBankChargeTrans,SpecialAccType,JournalType,AcceptChequeNo,PaymentBy,ODLimit,PaymentFormatName,ReceiptFormatName,NextChequeNo,IsActive,PaymentType,MinBankCharge FROM PaymentMethod ORDER BY AutoKey");
        if (existingRows != null && existingRows.Rows.Count > 0)
        {
            foreach (DataColumn column in existingRows.Columns)
            {
                if (row.Table.Columns.Contains(column.ColumnName) && IsMissingColumnValue(row[column.ColumnName]))
                {
                    // The stored value is copied as is, without going through
                    // ConvertForDataColumn.
                    row[column.ColumnName] = existingRows.Rows[0][column.ColumnName];
                }
            }
        }
        // JournalType gets the default only if it is still blank after the copy above.
        if (row.Table.Columns.Contains("JournalType") && IsMissingColumnValue(row["JournalType"]))
        {
            SetGeneralMaintenanceColumn(row, "JournalType", GetDefaultJournalEntryJournalType());
        }
    }
    /// <summary>
    /// Whitespace counts as a value, and so do false and 0, which convert to "False" and "0".
    /// </summary>
    private static bool IsMissingColumnValue(object value)
    {
        return value == null || value == DBNull.Value || string.IsNullOrEmpty(Convert.ToString(value));
    }
    /// <summary>
    /// Prefers the entity's Row property, then the first row of the table, and otherwise appends a
    /// new empty row, so the caller gets a row that belongs to the table.
    /// </summary>
    private static DataRow GeneralMaintenanceRow(object entity, GeneralMaintenanceSpec spec)
    {
        var rowProperty = GetProperty(entity, "Row") as DataRow;
        if (rowProperty != null)
        {
            return rowProperty;
        }
        var table = GetProperty(entity, spec.TablePropertyName) as DataTable;
        if (table == null)
        {
            throw new MissingMemberException(entity.GetType().FullName, spec.TablePropertyName);
        }
        if (table.Rows.Count > 0)
        {
            return table.Rows[0];
        }
        var row = table.NewRow();
        table.Rows.Add(row);
        return row;
    }
    /// <summary>
    /// Does nothing for a null row, an empty column name or a column the table does not have, so
    /// callers can pass spec names freely.
    /// </summary>
    private static void SetGeneralMaintenanceColumn(DataRow row, string columnName, object value)
    {
        if (row == null || row.Table == null || string.IsNullOrEmpty(columnName) || !row.Table.Columns.Contains(columnName))
        {
            return;
        }
        var column = row.Table.Columns[columnName];
        row[column] = ConvertForDataColumn(column, value);
    }
    /// <summary>
    /// Turns a command value into the column's type. Null becomes DBNull, and string columns get
    /// invariant text.
    /// </summary>
    private static object ConvertForDataColumn(DataColumn column, object value)
    {
        if (value == null)
        {
            return DBNull.Value;
        }
        var type = Nullable.GetUnderlyingType(column.DataType) ?? column.DataType;
        // Invariant text keeps numbers culture-neutral; a decimal 1.5 becomes "1.5" under any
        // culture.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (type == typeof(string))
        {
            bool parsedBool;
            // A value true sent to a string column named IsActive becomes the text "True", which
            // parses as a bool, and the name starts with "Is", so the stored value is "T". The
            // same value in a column whose name does not start with "Is" stays "True".
            if (bool.TryParse(text, out parsedBool) && column.ColumnName.IndexOf("Is", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return parsedBool ? "T" : "F";
            }
            return text;
        }
        // A value already of the column's type, such as an int for an Int32 column, is passed
        // through unchanged.
        if (type.IsInstanceOfType(value))
        {
            return value;
        }
        if (type == typeof(bool))
        {
            return ParseBool(text, false);
        }
        if (type == typeof(int))
        {
            // Text that is not a whole number, such as "1.5", throws a FormatException here, and
            // SaveGeneralMaintenanceTable reports it with the row and schema.
            return int.Parse(text, CultureInfo.InvariantCulture);
        }
        if (type == typeof(long))
        {
            return long.Parse(text, CultureInfo.InvariantCulture);
        }
        if (type == typeof(decimal))
        {
            return ParseDecimal(text);
        }
        if (type == typeof(DateTime))
        {
            return ParseDate(text);
        }
        // Any other column type goes to Convert.ChangeType, which throws when no conversion
        // exists.
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Every column becomes a string, with null and DBNull turned into "". This feeds both saved
    /// results and error messages.
    /// </summary>
    private static IDictionary<string, object> RowObject(DataRow row)
    {
        var result = new Dictionary<string, object>();
        if (row == null || row.Table == null)
        {
            return result;
        }
        foreach (DataColumn column in row.Table.Columns)
        {
            var value = row[column];
            result[column.ColumnName] = value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        return result;
    }
    /// <summary>
    /// Rows are searched in table order, and within each row the listed columns in order, so the
    /// first match wins. Names of columns the table lacks are skipped.
    /// </summary>
    private static DataRow FindRowByText(DataTable table, string[] columns, string value)
    {
        if (table == null || columns == null)
        {
            return null;
        }
        var wanted = (value ?? "").Trim();
        foreach (DataRow row in table.Rows)
        {
            foreach (var column in columns)
            {
                if (!row.Table.Columns.Contains(column))
                {
                    continue;
                }
                // Convert.ToString turns DBNull into "", so a null or blank wanted value matches
                // an empty cell.
                var candidate = Convert.ToString(row[column], CultureInfo.InvariantCulture).Trim();
                if (string.Equals(candidate, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// Clone copies the columns and constraints but no rows, and ImportRow then copies the one
    /// row's values. A null row gives an empty table with the same columns.
    /// </summary>
    private static DataTable SingleRowTable(DataTable source, DataRow row)
    {
        if (source == null)
        {
            return null;
        }
        var table = source.Clone();
        if (row != null)
        {
            table.ImportRow(row);
        }
        return table;
    }
    /// <summary>
    /// Keys are tried in the order given. If none holds a value, the message lists them all, for
    /// example keys code and id give "Missing command value: code or id".
    /// </summary>
    private static string RequiredAny(IDictionary<string, object> command, params string[] keys)
    {
        var value = OptionalAny(command, keys, "");
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("Missing command value: " + string.Join(" or ", keys));
        }
        return value;
    }
    /// <summary>
    /// Returns the first non-empty value in key order. Convert.ToString is called without a culture
    /// here, so the current culture applies, unlike the invariant conversions elsewhere.
    /// </summary>
    private static string OptionalAny(IDictionary<string, object> command, string[] keys, string fallback)
    {
        object value;
        foreach (var key in keys)
        {
            if (command.TryGetValue(key, out value) && value != null && !string.IsNullOrEmpty(Convert.ToString(value)))
            {
                return Convert.ToString(value);
            }
        }
        return fallback;
    }
    /// <summary>
    /// Unlike OptionalAny, this hands back the original object, so typed values such as bool,
    /// decimal or DateTime reach ConvertForDataColumn unconverted. value is null when it returns
    /// false.
    /// </summary>
    private static bool TryCommandValue(IDictionary<string, object> command, string[] keys, out object value)
    {
        foreach (var key in keys)
        {
            if (command.TryGetValue(key, out value) && value != null && !string.IsNullOrEmpty(Convert.ToString(value)))
            {
                return true;
            }
        }
        value = null;
        return false;
    }
    /// <summary>
    /// Serves the read-*-detail-lines commands, which read every document of their module, or only
    /// the one named in "document", and the read-*-lines commands, which read one document. Each
    /// row holds the master DocNo, DocDate and party code, every detail column, and the Module,
    /// Document, MasterTable and DetailTable of its source. limit caps the rows over all documents.
    /// </summary>
    public IDictionary<string, object> ReadDocumentDetailLines(string type, IDictionary<string, object> command)
    {
        var limit = InvoicingListingLimit(command);
        var document = FirstCommandText(command, "document");
        var sources = new List<DetailLineSource>();
        foreach (var source in DetailLineSources())
        {
            // With type "read-sales-detail-lines" and no document, every Sales source is chosen;
            // with document "quotation" only QT is chosen. With type "read-ar-invoice-lines" no
            // module gives that detail-lines name, so only the ar-invoice source matches. Document
            // names are compared ignoring case, but type is compared exactly.
            if (type == "read-" + source.Module.ToLowerInvariant() + "-detail-lines" ? string.IsNullOrEmpty(document) || string.Equals(document, source.Document, StringComparison.OrdinalIgnoreCase) : type == "read-" + source.Document + "-lines")
            {
                sources.Add(source);
            }
        }
        // A document outside the named module also ends here, for example
        // "read-sales-detail-lines" with document "ap-invoice".
        if (sources.Count == 0) throw new InvalidOperationException("No document detail line source for " + type + (string.IsNullOrEmpty(document) ? "" : " and document " + document) + ".");
        var rows = new List<object>();
        var skipped = new List<string>();
        var truncated = false;
        foreach (var source in sources)
        {
            // room shrinks as rows collect. With limit 100, the first source asks for TOP 101, and
            // if 101 rows come back, truncated is set; each later source then has room 0 and asks
            // for TOP 1 only to detect more rows.
            var room = limit - rows.Count;
            var args = new List<object>();
            // One row more than there is room for is asked for, so a full page still tells
            // whether rows were left out.
            var sql = DetailLineSql(source, command, room + 1, args);
            DataTable table;
            try
            {
                table = QueryDataTable(sql, args.ToArray());
            }
            catch (Exception ex) when (sources.Count > 1)
            {
                // A read over several documents skips a document whose tables cannot be read. A
                // read of one document throws instead.
                skipped.Add(source.Document + " (" + ex.Message + ")");
                continue;
            }
            foreach (IDictionary<string, object> row in TableRows(table, room))
            {
                // Setting these keys replaces any detail column of the same name, so the four
                // source fields always describe where the row came from.
                row["Module"] = source.Module;
                row["Document"] = source.Document;
                row["MasterTable"] = source.MasterTable;
                row["DetailTable"] = source.DetailTable;
                rows.Add(row);
            }
            // The room + 1 TOP is what lets the count exceed room here.
            if (table != null && table.Rows.Count > room) truncated = true;
        }
        // "rows" holds the count and "data" the rows themselves. skippedDocuments joins "document
        // (message)" entries with "; " and is empty when nothing was skipped.
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "name", "documentDetailLines" },
            { "type", type },
            { "rows", rows.Count },
            { "truncated", truncated },
            { "limit", limit },
            { "data", rows.ToArray() },
            { "skippedDocuments", string.Join("; ", skipped.ToArray()) }
        };
    }

    /// <summary>
    /// Newest documents come first. Every filter value is bound as a ? parameter; only the fixed
    /// table and column names of the source are written into the text.
    /// </summary>
    private static string DetailLineSql(DetailLineSource source, IDictionary<string, object> command, int top, List<object> args)
    {
        // The order of these calls fixes the order of the ? markers, and args fills in the same
        // order, so the two stay paired only if a new filter is added through the same call.
        var clauses = new List<string>();
        AddDetailLineFilter(clauses, args, "M.DocNo = ?", FirstCommandText(command, "docNo"), false);
        // Either of two command names supplies each date bound, and both bounds are inclusive
        // through >= and <=.
        AddDetailLineFilter(clauses, args, "M.DocDate >= ?", FirstCommandText(command, "dateFrom", "fromDate"), true);
        AddDetailLineFilter(clauses, args, "M.DocDate <= ?", FirstCommandText(command, "dateTo", "toDate"), true);
        AddDetailLineFilter(clauses, args, "D.ItemCode = ?", FirstCommandText(command, "itemCode"), false);
        AddDetailLineFilter(clauses, args, "D.AccNo = ?", FirstCommandText(command, "accountNo", "accNo"), false);
        AddDetailLineFilter(clauses, args, "D.ProjNo = ?", FirstCommandText(command, "project", "projNo"), false);
        AddDetailLineFilter(clauses, args, "D.DeptNo = ?", FirstCommandText(command, "department", "deptNo"), false);
        AddDetailLineFilter(clauses, args, "D.Location = ?", FirstCommandText(command, "location"), false);
        var party = "";
        // Stock sources have an empty party column, so they select no party column and ignore any
        // debtorCode or creditorCode sent.
        if (!string.IsNullOrEmpty(source.PartyColumn))
        {
            party = "M." + source.PartyColumn + ", ";
            // The command key follows the column: DebtorCode reads "debtorCode", and any other
            // party column reads "creditorCode".
            AddDetailLineFilter(clauses, args, "M." + source.PartyColumn + " = ?", FirstCommandText(command, source.PartyColumn == "DebtorCode" ? "debtorCode" : "creditorCode"), false);
        }
        // For IV with no filters and top 51 the text is "SELECT TOP 51 M.DocNo, M.DocDate,
        // M.DebtorCode, D.* FROM IV M INNER JOIN IVDTL D ON D.DocKey = M.DocKey ORDER BY M.DocDate
        // DESC, M.DocNo DESC". The inner join leaves out masters that have no lines.
        return "SELECT TOP " + top.ToString(CultureInfo.InvariantCulture) + " M.DocNo, M.DocDate, " + party + "D.* FROM " + source.MasterTable + " M INNER JOIN " + source.DetailTable + " D ON D.DocKey = M.DocKey"
            + (clauses.Count == 0 ? "" : " WHERE " + string.Join(" AND ", clauses.ToArray()))
            + " ORDER BY M.DocDate DESC, M.DocNo DESC";
    }

    private static void AddDetailLineFilter(List<string> clauses, List<object> args, string clause, string value, bool date)
    {
        // A blank value adds no clause. Dates are bound as DateTime values.
        if (string.IsNullOrWhiteSpace(value)) return;
        // Clause and value are appended together, which keeps each ? aligned with its argument.
        clauses.Add(clause);
        args.Add(date ? (object)ParseDate(value) : value);
    }

    /// <summary>
    /// The Module and Document names build the command names: "read-" + module + "-detail-lines"
    /// and "read-" + document + "-lines". Stock documents have no party column.
    /// </summary>
    private static DetailLineSource[] DetailLineSources()
    {
        // Module names are lower-cased for the detail-lines command, so AR answers
        // "read-ar-detail-lines". Document names are used as written in "read-" + document +
        // "-lines".
        return new[]
        {
            new DetailLineSource("Sales", "sales-invoice", "IV", "IVDTL", "DebtorCode"),
            new DetailLineSource("Sales", "cash-sale", "CS", "CSDTL", "DebtorCode"),
            new DetailLineSource("Sales", "delivery-order", "DO", "DODTL", "DebtorCode"),
            new DetailLineSource("Sales", "sales-order", "SO", "SODTL", "DebtorCode"),
            new DetailLineSource("Sales", "quotation", "QT", "QTDTL", "DebtorCode"),
            new DetailLineSource("Sales", "advanced-quotation", "AQ", "AQDTL", "DebtorCode"),
            new DetailLineSource("Sales", "sales-credit-note", "CN", "CNDTL", "DebtorCode"),
            new DetailLineSource("Sales", "sales-debit-note", "DN", "DNDTL", "DebtorCode"),
            new DetailLineSource("Purchase", "purchase-invoice", "PI", "PIDTL", "CreditorCode"),
            new DetailLineSource("Purchase", "cash-purchase", "CP", "CPDTL", "CreditorCode"),
            new DetailLineSource("Purchase", "goods-received-note", "GR", "GRDTL", "CreditorCode"),
            new DetailLineSource("Purchase", "purchase-order", "PO", "PODTL", "CreditorCode"),
            new DetailLineSource("Purchase", "purchase-return", "PR", "PRDTL", "CreditorCode"),
            new DetailLineSource("Stock", "stock-adjustment", "StockAdjustment", "StockAdjustmentDTL", ""),
            new DetailLineSource("Stock", "stock-receive", "StockReceive", "StockReceiveDTL", ""),
            new DetailLineSource("Stock", "stock-issue", "StockIssue", "StockIssueDTL", ""),
            new DetailLineSource("Stock", "stock-transfer", "StockTransfer", "StockTransferDTL", ""),
            new DetailLineSource("Stock", "stock-uom-conversion", "StockUOMConversion", "StockUOMConversionDTL", ""),
            new DetailLineSource("Stock", "stock-take", "StockTake", "StockTakeDTL", ""),
            new DetailLineSource("Stock", "stock-write-off", "StockWriteOff", "StockWriteOffDTL", ""),
            new DetailLineSource("Stock", "stock-update-cost", "StockUpdateCost", "StockUpdateCostDTL", ""),
            new DetailLineSource("AR", "ar-invoice", "ARInvoice", "ARInvoiceDTL", "DebtorCode"),
            new DetailLineSource("AR", "ar-payment", "ARPayment", "ARPaymentDTL", "DebtorCode"),
            new DetailLineSource("AR", "ar-credit-note", "ARCN", "ARCNDTL", "DebtorCode"),
            new DetailLineSource("AR", "ar-debit-note", "ARDN", "ARDNDTL", "DebtorCode"),
            new DetailLineSource("AR", "ar-refund", "ARRefund", "ARRefundDTL", "DebtorCode"),
            new DetailLineSource("AP", "ap-invoice", "APInvoice", "APInvoiceDTL", "CreditorCode"),
            new DetailLineSource("AP", "ap-payment", "APPayment", "APPaymentDTL", "CreditorCode"),
            new DetailLineSource("AP", "ap-credit-note", "APCN", "APCNDTL", "CreditorCode"),
            new DetailLineSource("AP", "ap-debit-note", "APDN", "APDNDTL", "CreditorCode"),
            new DetailLineSource("AP", "ap-refund", "APRefund", "APRefundDTL", "CreditorCode")
        };
    }

    /// <summary>
    /// Returns one page of invoice lines for the command type. Specs that are not Invoicing go to
    /// the master-detail path; Invoicing specs load every master row, filter by date and docNo,
    /// sort by DocKey, and page through report data in chunks.
    /// </summary>
    public IDictionary<string, object> ReadOntologySdkInvoiceLines(string commandType, IDictionary<string, object> command)
    {
        var specification = OntologyInvoiceSpec.For(commandType);
        var pageSize = OntologyPageSize(command);
        // Both dates are cut to the day, and a document passes only if its day lies within them,
        // bounds included.
        var sourceType = OntologyCommandText(command, "sourceType"); var afterKey = OntologyCommandText(command, "afterKey"); var dateFrom = ParseDate(OntologyCommandText(command, "dateFrom")).Date; var dateTo = ParseDate(OntologyCommandText(command, "dateTo")).Date;
        if (!specification.Invoicing) return ReadOntologyArapInvoiceLines(specification, command, sourceType, afterKey, dateFrom, dateTo, pageSize);
        var invoicingType = TelroNexAssemblyLoader.RequireType(specification.TypeName); var invoicingCommand = CreateInvoicingCommand(invoicingType);
        var loadMethod = invoicingType.GetMethod("LoadAllMasterData", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(bool) }, null);
        if (loadMethod == null) throw new MissingMethodException(invoicingType.FullName, "LoadAllMasterData(string,bool)");
        var masterData = Invoke(loadMethod, invoicingCommand, new object[] { "DocKey,DocNo,DocDate," + specification.PartyColumn + ",Cancelled", false }) as DataTable;
        RequireOntologyInvoiceMasterColumns(masterData, specification);
        var masterRows = new List<DataRow>();
        foreach (DataRow row in masterData.Rows)
        {
            DateTime docDate;
            // A master row whose DocDate cannot be read is dropped rather than failing the read.
            if (!TryOntologyDate(row["DocDate"], out docDate) || docDate.Date < dateFrom || docDate.Date > dateTo)
            {
                continue;
            }
            var docNo = OntologyCommandText(command, "docNo");
            // docNo is matched whole, ignoring case, and a blank docNo keeps every dated row.
            if (!string.IsNullOrWhiteSpace(docNo) && !string.Equals(Convert.ToString(row["DocNo"], CultureInfo.InvariantCulture), docNo, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            masterRows.Add(row);
        }
        // DocKeys are sorted as ordinal strings, not numbers, so keys 9, 10 and 100 come out as
        // "10", "100", "9". The afterKey seek in ReadOntologyInvoicingReportPage compares with the
        // same rule, so seek and order agree.
        masterRows.Sort((left, right) => string.CompareOrdinal(Convert.ToString(left["DocKey"], CultureInfo.InvariantCulture), Convert.ToString(right["DocKey"], CultureInfo.InvariantCulture)));
        return ReadOntologyInvoicingReportPage(specification, command, sourceType, afterKey, pageSize, masterData.Rows.Count, masterRows);
    }

    /// <summary>
    /// Walks the sorted masters in chunks and collects lines after afterKey, stopping at pageSize +
    /// 1 lines so one extra line signals that more remain. sdkMasterRows is the master count before
    /// filtering.
    /// </summary>
    private IDictionary<string, object> ReadOntologyInvoicingReportPage(
        OntologyInvoiceSpec spec,
        IDictionary<string, object> command,
        string sourceType,
        string afterKey,
        int pageSize,
        int sdkMasterRows,
        IList<DataRow> masterRows)
    {
        var rows = new List<object>();
        var wantedDocKey = OntologyKeyPart(afterKey, "docKey");
        // An empty afterKey starts the page at the first line. Otherwise lines are skipped until
        // one whose base key equals afterKey has been seen.
        var afterFound = string.IsNullOrEmpty(afterKey);
        var start = 0;
        // A docKey part in afterKey lets the scan skip masters that sort before it. Without one,
        // the scan starts at the first master and relies on the key match alone.
        if (!afterFound && !string.IsNullOrEmpty(wantedDocKey))
        {
            // The seek stops at the first master whose DocKey is not below the wanted one, so the
            // afterKey's own document is loaded again and its lines are scanned for the exact key.
            while (start < masterRows.Count && string.CompareOrdinal(Convert.ToString(masterRows[start]["DocKey"], CultureInfo.InvariantCulture), wantedDocKey) < 0)
            {
                start++;
            }
        }
        // Masters go to the report 250 at a time, so 600 eligible masters load as 250, 250 and
        // 100. Chunking ends once pageSize + 1 lines are held.
        for (var offset = start; offset < masterRows.Count && rows.Count <= pageSize; offset += 250)
        {
            var take = Math.Min(250, masterRows.Count - offset);
            var docKeys = new long[take];
            for (var i = 0; i < take; i++)
            {
                // Convert.ToInt64 throws if a DocKey is not numeric.
                docKeys[i] = Convert.ToInt64(masterRows[offset + i]["DocKey"], CultureInfo.InvariantCulture);
            }
            var loaded = LoadOntologyInvoicingReportRows(spec, sourceType, command, docKeys);
            foreach (var row in loaded)
            {
                var key = OntologyBaseKey(sourceType, row);
                // Lines before afterKey, and the afterKey line itself, are skipped, so the page
                // starts right after it.
                if (!afterFound)
                {
                    if (string.Equals(key, afterKey, StringComparison.Ordinal))
                    {
                        afterFound = true;
                    }
                    continue;
                }
                rows.Add(row);
                // break only leaves the loop over this chunk; the outer condition then ends the
                // chunking.
                if (rows.Count > pageSize)
                {
                    break;
                }
            }
        }
        // Reached after scanning every remaining master without meeting afterKey.
        if (!afterFound)
        {
            throw new ArgumentException("afterKey was not found in the SDK invoice source: " + afterKey);
        }
        // rows can hold pageSize + 1 entries, and ontologyHasMore is true exactly then.
        // sdkEligibleMasterRows counts the masters left after the date and docNo filters.
        return new Dictionary<string, object>
        {
            { "ok", true },
            { "rows", rows.ToArray() },
            { "ontologyPageApplied", true },
            { "ontologyHasMore", rows.Count > pageSize },
            { "sdkMasterRows", sdkMasterRows },
            { "sdkEligibleMasterRows", masterRows.Count },
            { "source", spec.SourceMethod }
        };
    }

    /// <summary>
    /// Loads the report data set for one chunk of DocKeys, merges master columns into each detail
    /// line, applies the targeted filter, and sorts the lines by base key.
    /// </summary>
    private List<IDictionary<string, object>> LoadOntologyInvoicingReportRows(
        OntologyInvoiceSpec spec,
        string sourceType,
        IDictionary<string, object> command,
        long[] docKeys)
    {
        var reportType = TelroNexAssemblyLoader.RequireType(spec.ReportTypeName);
        var create = reportType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { session.GetType() }, null);
        if (create == null) throw new MissingMethodException(reportType.FullName, "Create(UserSession)");
        var report = Invoke(create, null, new object[] { session });
        MethodInfo reportMethod = null;
        // Takes the first public GetReportDataSource whose two parameters start with long[]. The
        // type of the second parameter is only learned at run time.
        foreach (var method in reportType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
        {
            var parameters = method.GetParameters();
            if (method.Name == "GetReportDataSource" && parameters.Length == 2 && parameters[0].ParameterType == typeof(long[]))
            {
                reportMethod = method;
                break;
            }
        }
        if (reportMethod == null) throw new MissingMethodException(reportType.FullName, "GetReportDataSource(long[],criteria)");
        // The criteria object comes from that type's parameterless constructor;
        // Activator.CreateInstance throws if there is none.
        var criteria = Activator.CreateInstance(reportMethod.GetParameters()[1].ParameterType);
        var dataSet = Invoke(reportMethod, report, new object[] { docKeys, criteria }) as DataSet;
        if (dataSet == null) throw new InvalidOperationException(spec.ReportTypeName + " returned no SDK report DataSet.");
        var masterTable = FindOntologyReportTable(dataSet, true);
        var detailTable = FindOntologyReportTable(dataSet, false);
        if (masterTable == null || detailTable == null) throw new InvalidOperationException(spec.ReportTypeName + " omitted SDK master/detail report tables.");
        var masters = new Dictionary<string, DataRow>(StringComparer.Ordinal);
        foreach (DataRow row in masterTable.Rows)
        {
            // Master rows are keyed by DocKey text, and a later row with the same key replaces an
            // earlier one.
            masters[Convert.ToString(row["DocKey"], CultureInfo.InvariantCulture)] = row;
        }
        var rows = new List<IDictionary<string, object>>();
        foreach (DataRow detail in detailTable.Rows)
        {
            var docKey = Convert.ToString(detail["DocKey"], CultureInfo.InvariantCulture);
            DataRow master;
            // A detail line whose DocKey has no master row is dropped.
            if (!masters.TryGetValue(docKey, out master)) continue;
            // Keys ignore case, so "docno" and "DocNo" share one entry.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn column in detailTable.Columns)
                values[column.ColumnName] = detail[column] == DBNull.Value ? "" : detail[column];
            // Master values fill only keys the detail lacks or left blank. A detail Description
            // "Bolt" is kept, while a blank detail Description takes the master's value; DBNull is
            // stored as "".
            foreach (DataColumn column in masterTable.Columns)
                if (!values.ContainsKey(column.ColumnName) || string.IsNullOrWhiteSpace(Convert.ToString(values[column.ColumnName], CultureInfo.InvariantCulture)))
                    values[column.ColumnName] = master[column] == DBNull.Value ? "" : master[column];
            // The source fields are set last, so they replace any report column with the same
            // name.
            values["Module"] = spec.Module; values["Document"] = spec.Document; values["MasterTable"] = spec.MasterTable; values["DetailTable"] = spec.DetailTable;
            if (OntologyInvoiceTargetMatches(sourceType, command, values)) rows.Add(values);
        }
        rows.Sort((left, right) => string.CompareOrdinal(OntologyBaseKey(sourceType, left), OntologyBaseKey(sourceType, right)));
        return rows;
    }

    /// <summary>
    /// The master table needs DocKey, DocNo and DocDate and must have no DtlKey. The detail table
    /// needs DocKey and DtlKey and may also carry master columns. The first table that fits, in
    /// data set order, is returned.
    /// </summary>
    private static DataTable FindOntologyReportTable(DataSet dataSet, bool master)
    {
        foreach (DataTable table in dataSet.Tables)
        {
            var hasMaster = table.Columns.Contains("DocKey") && table.Columns.Contains("DocNo") && table.Columns.Contains("DocDate");
            var hasDetail = table.Columns.Contains("DocKey") && table.Columns.Contains("DtlKey");
            if (master ? hasMaster && !hasDetail : hasDetail) return table;
        }
        return null;
    }

    /// <summary>
    /// Does one master-detail load over the whole source, then filters, sorts and pages in memory.
    /// There is no docKey seek, so the afterKey search always starts from the first line.
    /// </summary>
    private IDictionary<string, object> ReadOntologyArapInvoiceLines(OntologyInvoiceSpec spec, IDictionary<string, object> command, string sourceType, string afterKey, DateTime dateFrom, DateTime dateTo, int pageSize)
    {
        var dataAccess = CreateDataAccess(spec.TypeName);
        // String.Replace changes every "Data" in the name, so a load method named GetData becomes
        // GetMasterDetailData.
        var methodName = spec.LoadMethod.Replace("Data", "MasterDetailData");
        // SearchCriteria is resolved by name from the SDK assembly, and RequireType fails if it
        // cannot be found.
        var loadMethod = dataAccess.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string[]), typeof(string), typeof(string), TelroNexAssemblyLoader.RequireType("TelroNex.SearchFilter.SearchCriteria") }, null);
        if (loadMethod == null) throw new MissingMethodException(dataAccess.GetType().FullName, methodName + "(string[],string,string,SearchCriteria)");
        var fields = new List<string> {
            "M.DocKey AS DocKey", "M.DocNo AS DocNo", "M.DocDate AS DocDate", "M." + spec.PartyColumn + " AS " + spec.PartyColumn,
            "M.Cancelled AS Cancelled", "M.Description AS HeaderDescription", "M.CurrencyCode AS CurrencyCode",
            "D.DtlKey AS DtlKey", "D.Seq", "D.AccNo AS AccNo", "D.Description AS Description", "D.ProjNo AS ProjNo", "D.DeptNo AS DeptNo",
            "D.TaxCode AS TaxCode", "D.TaxRate AS TaxRate", "D.Tax AS Tax", "D.Amount AS Amount", "D.NetAmount AS NetAmount", "D.SubTotal AS SubTotal"
        };
        // Only AP documents add SupplierInvoiceNo to the selected fields.
        if (spec.Module == "AP") fields.Add("M.SupplierInvoiceNo AS SupplierInvoiceNo");
        // The "M" and "D" arguments match the alias prefixes in fields. The criteria is null.
        var table = Invoke(loadMethod, dataAccess, new object[] { fields.ToArray(), "M", "D", null }) as DataTable;
        if (table == null) throw new InvalidOperationException(spec.SourceMethod + " returned no SDK master-detail table.");
        var all = new List<IDictionary<string, object>>();
        var docNo = OntologyCommandText(command, "docNo");
        foreach (DataRow row in table.Rows)
        {
            DateTime docDate;
            if (!TryOntologyDate(row["DocDate"], out docDate) || docDate.Date < dateFrom || docDate.Date > dateTo) continue;
            if (!string.IsNullOrWhiteSpace(docNo) && !string.Equals(Convert.ToString(row["DocNo"], CultureInfo.InvariantCulture), docNo, StringComparison.OrdinalIgnoreCase)) continue;
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Every column is copied with DBNull turned into "", and the source fields below then
            // replace any column of the same name.
            foreach (DataColumn column in table.Columns) values[column.ColumnName] = row[column] == DBNull.Value ? "" : row[column];
            values["Module"] = spec.Module; values["Document"] = spec.Document; values["MasterTable"] = spec.MasterTable; values["DetailTable"] = spec.DetailTable;
            if (OntologyInvoiceTargetMatches(sourceType, command, values)) all.Add(values);
        }
        all.Sort((left, right) => string.CompareOrdinal(OntologyBaseKey(sourceType, left), OntologyBaseKey(sourceType, right)));
        var rows = new List<object>();
        // The paging matches the report path: skip up to and including afterKey, then take
        // pageSize + 1 lines.
        var afterFound = string.IsNullOrEmpty(afterKey);
        foreach (var row in all)
        {
            var key = OntologyBaseKey(sourceType, row);
            if (!afterFound)
            {
                if (string.Equals(key, afterKey, StringComparison.Ordinal)) afterFound = true;
                continue;
            }
            rows.Add(row);
            if (rows.Count > pageSize) break;
        }
        if (!afterFound) throw new ArgumentException("afterKey was not found in the SDK invoice source: " + afterKey);
        // sdkMasterDetailRows counts the lines the load returned before any date, docNo or target
        // filtering.
        return new Dictionary<string, object> { { "ok", true }, { "rows", rows.ToArray() }, { "ontologyPageApplied", true }, { "ontologyHasMore", rows.Count > pageSize }, { "sdkMasterDetailRows", table.Rows.Count }, { "source", spec.SourceMethod } };
    }

    /// <summary>
    /// Only DocKey, DocNo and DocDate are required; the party and Cancelled columns are not
    /// checked.
    /// </summary>
    private static void RequireOntologyInvoiceMasterColumns(DataTable masters, OntologyInvoiceSpec spec)
    {
        if (masters == null) throw new InvalidOperationException(spec.SourceMethod + " returned no SDK master table.");
        foreach (var column in new[] { "DocKey", "DocNo", "DocDate" }) if (!masters.Columns.Contains(column)) throw new InvalidOperationException(spec.SourceMethod + " omitted required SDK master column " + column + ".");
    }

    private static bool OntologyInvoiceTargetMatches(string sourceType, IDictionary<string, object> command, IDictionary<string, object> row)
    {
        // Unless refreshScope is "targeted", ignoring case, every line passes.
        if (!string.Equals(OntologyCommandText(command, "refreshScope"), "targeted", StringComparison.OrdinalIgnoreCase)) return true;
        var normalized = NormalizeOntologyRows(sourceType, new[] { row });
        // The line is normalized on its own and kept only when the target filter leaves exactly
        // that one line.
        return FilterOntologyTargetScope(sourceType, command, normalized).Count == 1;
    }

    /// <summary>
    /// The key holds "|"-separated name=value parts, and the first part whose prefix matches the
    /// name exactly, case included, wins. "a=1|docKey=42" with name docKey gives "42", and a
    /// missing name gives "".
    /// </summary>
    private static string OntologyKeyPart(string key, string name)
    {
        foreach (var part in (key ?? "").Split('|'))
        {
            var prefix = name + "=";
            // %23 and %7C are decoded before %25, so "%2523" decodes to the literal text "%23" and
            // not to "#".
            if (part.StartsWith(prefix, StringComparison.Ordinal)) return part.Substring(prefix.Length).Replace("%23", "#").Replace("%7C", "|").Replace("%25", "%");
        }
        return "";
    }

    /// <summary>
    /// Tries "rows", "data" and "details" in that order, then every other key in ordinal order, and
    /// returns the first row collection found. In a ReadDocumentDetailLines result "rows" is a
    /// count, so "data" is used. An empty list comes back when no key holds a collection.
    /// </summary>
    private static List<IDictionary<string, object>> ExtractOntologyRows(IDictionary<string, object> result)
    {
        object value;
        if (result.TryGetValue("rows", out value) && IsOntologyRowCollection(value)) return OntologyRows(value);
        if (result.TryGetValue("data", out value) && IsOntologyRowCollection(value)) return OntologyRows(value);
        if (result.TryGetValue("details", out value) && IsOntologyRowCollection(value)) return OntologyRows(value);
        var keys = new List<string>(result.Keys);
        keys.Sort(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            value = result[key];
            if (IsOntologyRowCollection(value)) return OntologyRows(value);
        }
        return new List<IDictionary<string, object>>();
    }

    private static bool IsOntologyRowCollection(object value)
    {
        // Strings are excluded because they enumerate characters, and dictionaries because they
        // enumerate key/value pairs.
        return value != null && !(value is string) && !(value is IDictionary) && value is IEnumerable;
    }

    private static List<IDictionary<string, object>> OntologyRows(object value)
    {
        var rows = new List<IDictionary<string, object>>();
        foreach (var item in (IEnumerable)value)
        {
            // Items that are not IDictionary<string, object>, such as DataRow values, are left out
            // without an error.
            var row = item as IDictionary<string, object>;
            if (row != null) rows.Add(row);
        }
        return rows;
    }
}
