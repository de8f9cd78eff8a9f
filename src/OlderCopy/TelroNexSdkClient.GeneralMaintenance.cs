/*
 * Inserts or updates one row of a terms-maintenance DataTable reached by reflection, then saves it
 * and returns a snapshot of the row. SaveGeneralMaintenanceTable finds the row by its code and
 * copies each command field through SetGeneralMaintenanceColumn, which converts values via
 * ConvertForDataColumn. On inserts of payment methods, ApplyGeneralMaintenanceDefaults then fills
 * blank columns. Failures while assigning, adding or saving are rethrown together with the row's
 * values and the table schema. The remaining helpers read command values by alias, turn rows into
 * string dictionaries and copy a row into a new one-row table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// The spec names the SDK type, the table property, the code column and its command aliases,
    /// and the field mappings. With update set, the code must already exist; without it, the code
    /// must be new.
    /// </summary>
    private IDictionary<string, object> SaveGeneralMaintenanceTable(GeneralMaintenanceSpec spec, IDictionary<string, object> command, bool update)
    {
        var termsType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
        // The object is built by the static factory from the current session and database setting,
        // and it must be loaded before its table holds the existing rows.
        MethodInfo create = termsType.GetMethod("CreateTermsMaint", BindingFlags.Public | BindingFlags.Static, null, new[] { session.GetType(), dbSetting.GetType() }, null)
            ?? throw new MissingMethodException(termsType.FullName, "CreateTermsMaint(UserSession,DBSetting)");
        object terms = Invoke(create, null, session, dbSetting);
        InvokeNoArg(terms, "Load");
        var table = GetProperty(terms, spec.TablePropertyName) as DataTable
            ?? throw new MissingMemberException(terms.GetType().FullName, spec.TablePropertyName);
        // Throws when no alias carries a non-empty value, so an empty code never reaches the
        // lookup.
        string code = RequiredAny(command, spec.CodeCommandNames);
        // The match ignores case and surrounding spaces, so " ab01 " finds a stored "AB01" and
        // counts as a duplicate on insert.
        DataRow row = FindRowByText(table, new[] { spec.CodeColumnName }, code);
        if (update && row == null)
        {
            throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
        }
        if (!update && row != null)
        {
            throw new InvalidOperationException(spec.ResultName + " record already exists: " + code);
        }
        // The new row is detached until it is added below, so it is not yet part of the table.
        bool isNew = row == null;
        if (row == null)
        {
            row = table.NewRow();
        }
        try
        {
            // Writes the code only on a new row. On update the stored key keeps its case and spacing.
            if (isNew)
            {
                SetGeneralMaintenanceColumn(row, spec.CodeColumnName, code);
            }
            foreach (GeneralMaintenanceFieldSpec field in spec.Fields)
            {
                object value;
                // A field whose aliases are all absent or empty is skipped, which leaves the
                // existing value on update and the column default on insert.
                if (TryCommandValue(command, field.CommandNames, out value))
                {
                    SetGeneralMaintenanceColumn(row, field.ColumnName, value);
                }
            }
            // Runs after the command fields are applied, so it only fills columns the command left
            // blank.
            ApplyGeneralMaintenanceDefaults(spec, row, update);
            // A new row with a blank LastUpdate gets 0; an update keeps the stored value.
            if (isNew && table.Columns.Contains("LastUpdate") && IsMissingColumnValue(row["LastUpdate"]))
            {
                SetGeneralMaintenanceColumn(row, "LastUpdate", 0);
            }
        }
        catch (Exception ex)
        {
            // Conversion errors, such as int.Parse on "12.5", land here, and the message carries
            // every column value and the whole schema.
            throw new InvalidOperationException(
                "TermsMaintenance row assignment failed. row=" + JsonWriter.Write(RowObject(row)) + "; schema=" + DescribeDataTableColumns(table),
                ex);
        }
        // An existing row is already in the table, so only a new row is added.
        if (isNew)
        {
            try
            {
                table.Rows.Add(row);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "TermsMaintenance row add failed. row=" + JsonWriter.Write(RowObject(row)) + "; schema=" + DescribeDataTableColumns(table),
                    ex);
            }
        }
        try
        {
            // The changed table is persisted only here; an exception from any earlier step ends
            // the method before this call.
            InvokeNoArg(terms, "Save");
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "TermsMaintenance save failed. row=" + JsonWriter.Write(RowObject(row)) + "; schema=" + DescribeDataTableColumns(table),
                ex);
        }

        // The data entry is taken after Save, so it shows the values the table holds once the save
        // has run.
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
    /// Produces entries such as "Code:String:allowNull=False", joined by commas; a null table gives
    /// an empty string.
    /// </summary>
    private static string DescribeDataTableColumns(DataTable table)
    {
        if (table == null)
        {
            return "";
        }
        var parts = new List<string>();
        foreach (DataColumn column in table.Columns)
        {
            parts.Add(column.ColumnName + ":" + column.DataType.Name + ":allowNull=" + column.AllowDBNull.ToString(CultureInfo.InvariantCulture));
        }
        return string.Join(",", parts.ToArray());
    }
    /// <summary>
    /// Does nothing on update and for any spec whose code column is not PaymentMethod.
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

        // The first existing payment method by AutoKey acts as a template; with no rows, only the
        // JournalType fallback below applies.
        DataTable defaults = QueryDataTable("SELECT TOP 1 BankAccount,BankChargeAccount,BankChargePercent,MergeBankChargeTrans,SpecialAccType,JournalType,AcceptChequeNo,PaymentBy,ODLimit,PaymentFormatName,ReceiptFormatName,NextChequeNo,IsActive,PaymentType,MinBankCharge FROM PaymentMethod ORDER BY AutoKey");
        if (defaults != null && defaults.Rows.Count > 0)
        {
            foreach (DataColumn column in defaults.Columns)
            {
                // Only columns the target table has and that are still blank are copied, so values
                // from the command stay.
                if (row.Table.Columns.Contains(column.ColumnName) && IsMissingColumnValue(row[column.ColumnName]))
                {
                    row[column.ColumnName] = defaults.Rows[0][column.ColumnName];
                }
            }
        }
        if (row.Table.Columns.Contains("JournalType") && IsMissingColumnValue(row["JournalType"]))
        {
            SetGeneralMaintenanceColumn(row, "JournalType", GetDefaultJournalEntryJournalType());
        }
    }

    /// <summary>
    /// Zero and false count as present, because their text is not empty.
    /// </summary>
    private static bool IsMissingColumnValue(object value)
    {
        return value == null || value == DBNull.Value || string.IsNullOrEmpty(Convert.ToString(value));
    }

    /// <summary>
    /// Uses the entity's Row property when it is a DataRow, then the first row of the spec's table,
    /// and otherwise adds an empty row to that table.
    /// </summary>
    private static DataRow GeneralMaintenanceRow(object entity, GeneralMaintenanceSpec spec)
    {
        DataRow row = GetProperty(entity, "Row") as DataRow;
        if (row != null)
        {
            return row;
        }
        DataTable table = GetProperty(entity, spec.TablePropertyName) as DataTable
            ?? throw new MissingMemberException(entity.GetType().FullName, spec.TablePropertyName);
        if (table.Rows.Count > 0)
        {
            return table.Rows[0];
        }
        row = table.NewRow();
        table.Rows.Add(row);
        return row;
    }

    private static void SetGeneralMaintenanceColumn(DataRow row, string columnName, object value)
    {
        // Unknown or empty column names are ignored, so a spec can list columns that some tables
        // lack.
        if (row == null || row.Table == null || string.IsNullOrEmpty(columnName) || !row.Table.Columns.Contains(columnName))
        {
            return;
        }
        DataColumn column = row.Table.Columns[columnName];
        row[column] = ConvertForDataColumn(column, value);
    }

    /// <summary>
    /// Null becomes DBNull. Text is produced with the invariant culture before parsing, so 1.5m
    /// becomes "1.5" whatever the machine's locale is.
    /// </summary>
    private static object ConvertForDataColumn(DataColumn column, object value)
    {
        if (value == null)
        {
            return DBNull.Value;
        }
        Type target = Nullable.GetUnderlyingType(column.DataType) ?? column.DataType;
        string text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (target == typeof(string))
        {
            bool parsedBool;
            // Only for string columns whose names start with "Is", in any case: "true" becomes "T"
            // and "False" becomes "F", while a column such as Remark keeps "true".
            if (bool.TryParse(text, out parsedBool) && column.ColumnName.IndexOf("Is", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return parsedBool ? "T" : "F";
            }
            return text;
        }
        // A value already of the column type is stored unchanged, with no round trip through text.
        if (target.IsInstanceOfType(value))
        {
            return value;
        }
        if (target == typeof(bool))
        {
            return ParseBool(text, false);
        }
        // Unlike the other branches, int and long use plain Parse, so bad text throws here.
        if (target == typeof(int))
        {
            return int.Parse(text, CultureInfo.InvariantCulture);
        }
        if (target == typeof(long))
        {
            return long.Parse(text, CultureInfo.InvariantCulture);
        }
        if (target == typeof(decimal))
        {
            return ParseDecimal(text);
        }
        if (target == typeof(DateTime))
        {
            return ParseDate(text);
        }
        // Any other target type falls back to Convert.ChangeType on the original value.
        return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    private static IDictionary<string, object> RowObject(DataRow row)
    {
        var result = new Dictionary<string, object>();
        if (row == null || row.Table == null)
        {
            return result;
        }
        foreach (DataColumn column in row.Table.Columns)
        {
            object value = row[column];
            // Every value becomes invariant-culture text, and DBNull becomes an empty string, so
            // the result can be serialized without type information.
            result[column.ColumnName] = value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        return result;
    }
    /// <summary>
    /// Scans rows in table order and returns the first row where any listed column matches; columns
    /// missing from the table are skipped.
    /// </summary>
    private static DataRow FindRowByText(DataTable table, string[] columns, string value)
    {
        if (table == null || columns == null)
        {
            return null;
        }
        string expected = (value ?? "").Trim();
        foreach (DataRow row in table.Rows)
        {
            foreach (string column in columns)
            {
                if (row.Table.Columns.Contains(column) &&
                    string.Equals(Convert.ToString(row[column], CultureInfo.InvariantCulture).Trim(), expected, StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Clone copies only the schema, so the result holds just the imported row, or no rows when row
    /// is null.
    /// </summary>
    private static DataTable SingleRowTable(DataTable source, DataRow row)
    {
        if (source == null)
        {
            return null;
        }
        DataTable table = source.Clone();
        if (row != null)
        {
            table.ImportRow(row);
        }
        return table;
    }

    /// <summary>
    /// The message lists every alias, for example "Missing command value: code or Code".
    /// </summary>
    private static string RequiredAny(IDictionary<string, object> command, string[] keys)
    {
        string value = OptionalAny(command, keys, "");
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("Missing command value: " + string.Join(" or ", keys));
        }
        return value;
    }

    /// <summary>
    /// Aliases are tried in order, and a key that is present but null or empty falls through to the
    /// next one.
    /// </summary>
    private static string OptionalAny(IDictionary<string, object> command, string[] keys, string fallback)
    {
        foreach (string key in keys)
        {
            object value;
            if (command.TryGetValue(key, out value) && value != null && !string.IsNullOrEmpty(Convert.ToString(value)))
            {
                return Convert.ToString(value);
            }
        }
        return fallback;
    }

    /// <summary>
    /// Unlike OptionalAny, this returns the raw object, so typed values such as numbers or booleans
    /// reach ConvertForDataColumn unchanged.
    /// </summary>
    private static bool TryCommandValue(IDictionary<string, object> command, string[] keys, out object value)
    {
        foreach (string key in keys)
        {
            if (command.TryGetValue(key, out value) && value != null && !string.IsNullOrEmpty(Convert.ToString(value)))
            {
                return true;
            }
        }
        value = null;
        return false;
    }
}
