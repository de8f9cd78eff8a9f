/*
 * Turns objects and data tables loaded by reflection from the TelroNex assemblies into plain
 * dictionaries and arrays for command results. It also fills in default account codes, journal
 * types, payment methods and tax classifications when a command leaves them out. Most lookups find
 * a public member by name at run time and then go through a chain of fallback property names
 * before they throw an InvalidOperationException. Command values arrive as an IDictionary<string,
 * object> and are read through Optional and Required. Tables are flattened into rows keyed by
 * column name, with a few well-known columns also copied out as "first…" summary keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Merges top-level fields from source into target without overwriting anything target already
    /// holds. When either dictionary is null, nothing happens.
    /// </summary>
    private static void CopyNativeDetailFields(
        IDictionary<string, object> target,
        IDictionary<string, object> source)
    {
        if (target == null || source == null) return;
        foreach (KeyValuePair<string, object> field in source)
        {
            // These keys carry nested structures such as line arrays and match data, so they are
            // skipped rather than copied, case-insensitively. A source key "Lines" is skipped just
            // as "lines" is.
            if (string.Equals(field.Key, "match", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(field.Key, "fields", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(field.Key, "nativeFields", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(field.Key, "lines", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(field.Key, "details", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // The first value for a key wins, so fields the caller set before this call always
            // override the source.
            if (!target.ContainsKey(field.Key)) target[field.Key] = field.Value;
        }
    }

    /// <summary>
    /// Stores the write report under "nativeFieldWrite" in the result. VerifyAgainst runs before
    /// ToDictionary so that the stored dictionary reflects the check against the object that was
    /// written.
    /// </summary>
    private static void AddNativeFieldWriteResult(
        IDictionary<string, object> result,
        NativeFieldWriteReport report,
        object target)
    {
        if (result == null || report == null) return;
        report.VerifyAgainst(target);
        result["nativeFieldWrite"] = report.ToDictionary();
    }

    /// <summary>
    /// Reads a public instance property by exact name. It returns an empty string, not null, when
    /// the property is absent or has no getter, so callers that wrap it in Convert.ToString get ""
    /// and fall through to their next candidate name.
    /// </summary>
    private static object GetProperty(object target, string name)
    {
        PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property == null || !property.CanRead) return "";
        return property.GetValue(target, null);
    }

    /// <summary>
    /// Converts a loosely typed value, often a string from a command, to a property's type,
    /// unwrapping Nullable&lt;T&gt; first so that decimal? is handled like decimal.
    /// </summary>
    private static object ConvertForProperty(Type propertyType, object value)
    {
        Type nullable = Nullable.GetUnderlyingType(propertyType);
        Type actual = nullable != null ? nullable : propertyType;
        // A null value comes back as null whatever the target type, and a value that already has
        // the right type is returned unchanged.
        if (value == null) return null;
        if (actual.IsInstanceOfType(value)) return value;
        // Decimals and dates go through their invariant-culture string form, so "12.50" becomes
        // 12.50m whatever the machine's locale, and a badly formed string throws a
        // FormatException.
        if (actual == typeof(decimal)) return ParseDecimal(Convert.ToString(value, CultureInfo.InvariantCulture));
        if (actual == typeof(DateTime)) return ParseDate(Convert.ToString(value, CultureInfo.InvariantCulture));
        if (actual == typeof(bool)) return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        // Any other type, such as int or string, is handled by Convert.ChangeType with the
        // invariant culture, which throws when the value cannot be converted.
        return Convert.ChangeType(value, actual, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Asks the invoice command object for its default sales account code through its public
    /// parameterless GetDefaultSalesCode method. It throws when that method is missing or returns
    /// an empty code.
    /// </summary>
    private static string GetDefaultSalesCode(object invoiceCommand)
    {
        MethodInfo method = invoiceCommand.GetType().GetMethod(
            "GetDefaultSalesCode",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            Type.EmptyTypes,
            null);
        if (method == null) throw new MissingMethodException(invoiceCommand.GetType().FullName, "GetDefaultSalesCode");

        string value = Convert.ToString(Invoke(method, invoiceCommand, null));
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("TelroNex did not return a default sales account code.");
        }
        return value;
    }

    /// <summary>
    /// Reads PurchaseAccNo from the shared default account settings and throws when it is empty,
    /// since there is no further fallback here.
    /// </summary>
    private string GetDefaultPurchaseCode()
    {
        object settings = GetDefaultAccountSettings();
        string value = Convert.ToString(GetProperty(settings, "PurchaseAccNo"));
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("TelroNex did not return a default purchase account code.");
        }
        return value;
    }

    /// <summary>
    /// Tries SaleAccNo first and then DefaultAccountAccNo, and throws only when both are empty.
    /// </summary>
    private string GetDefaultSaleCode()
    {
        object settings = GetDefaultAccountSettings();
        string value = Convert.ToString(GetProperty(settings, "SaleAccNo"));
        if (string.IsNullOrEmpty(value))
        {
            value = Convert.ToString(GetProperty(settings, "DefaultAccountAccNo"));
        }
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("TelroNex did not return a default sales account code.");
        }
        return value;
    }

    /// <summary>
    /// Prefers the purchase command's own GetDefaultPurchaseCode method. When that method is
    /// missing or returns an empty string, it falls back to the settings-based overload, which can
    /// still throw.
    /// </summary>
    private string GetDefaultPurchaseCode(object purchaseCommand)
    {
        MethodInfo method = purchaseCommand.GetType().GetMethod(
            "GetDefaultPurchaseCode",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            Type.EmptyTypes,
            null);
        if (method != null)
        {
            string value = Convert.ToString(Invoke(method, purchaseCommand, null));
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return GetDefaultPurchaseCode();
    }

    /// <summary>
    /// Returns the first non-empty payment method code in the payment method table. Rows are read
    /// in order, and within each row the column names are tried in the order listed.
    /// </summary>
    private string GetFirstPaymentMethod()
    {
        object dataAccess = CreateDataAccess("TelroNex.ARAP.ARPayment.ARPaymentDataAccess");
        MethodInfo method = dataAccess.GetType().GetMethod(
            "GetPaymentMethodData",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            Type.EmptyTypes,
            null);
        if (method == null) throw new MissingMethodException(dataAccess.GetType().FullName, "GetPaymentMethodData");
        System.Data.DataTable table = Invoke(method, dataAccess, null) as System.Data.DataTable;

        if (table != null)
        {
            foreach (System.Data.DataRow row in table.Rows)
            {
                // A row whose PaymentMethod is empty can still supply its Code or AccNo before the
                // next row is looked at.
                string[] names = new string[] { "PaymentMethod", "PaymentMethodCode", "Code", "AccNo" };
                foreach (string name in names)
                {
                    if (table.Columns.Contains(name))
                    {
                        string value = Convert.ToString(row[name]);
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
            }
        }

        throw new InvalidOperationException("TelroNex did not return any payment method.");
    }

    /// <summary>
    /// Checks that a payment method code exists in TelroNex before it is used. When it is unknown,
    /// the exception message carries up to five suggestions.
    /// </summary>
    private void EnsurePaymentMethodExists(string paymentMethod)
    {
        // A null or blank code counts as nothing to check and passes.
        if (string.IsNullOrWhiteSpace(paymentMethod)) return;

        System.Data.DataTable table = LoadPaymentMethodTable();
        List<string> available = PaymentMethodCodes(table);
        foreach (string existing in available)
        {
            // The comparison ignores case, so "cash" matches an existing "CASH".
            if (string.Equals(existing, paymentMethod, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        List<string> suggestions = PaymentMethodSuggestions(paymentMethod, available);
        // When there are no suggestions, the sentence is left out of the message entirely rather
        // than left as an empty list.
        string suggestText = suggestions.Count == 0 ? "" : " Try one of: " + string.Join(", ", suggestions.ToArray()) + ".";
        throw new InvalidOperationException(
            "Payment method was not found in TelroNex: " + paymentMethod + "." +
            suggestText + " Use read-payment-methods to list exact PaymentMethod codes.");
    }

    /// <summary>
    /// Loads the payment method table from the ARPaymentDataAccess object. This can return null
    /// when the call returns something that is not a DataTable.
    /// </summary>
    private System.Data.DataTable LoadPaymentMethodTable()
    {
        object dataAccess = CreateDataAccess("TelroNex.ARAP.ARPayment.ARPaymentDataAccess");
        MethodInfo method = dataAccess.GetType().GetMethod(
            "GetPaymentMethodData",
            BindingFlags.Instance | BindingFlags.Public,
            null,
            Type.EmptyTypes,
            null);
        if (method == null) throw new MissingMethodException(dataAccess.GetType().FullName, "GetPaymentMethodData");
        return Invoke(method, dataAccess, null) as System.Data.DataTable;
    }

    /// <summary>
    /// Builds one code per row from the first listed column that holds a new, non-blank value. The
    /// list keeps first-seen order.
    /// </summary>
    private static List<string> PaymentMethodCodes(System.Data.DataTable table)
    {
        List<string> result = new List<string>();
        if (table == null) return result;
        foreach (System.Data.DataRow row in table.Rows)
        {
            string[] names = new string[] { "PaymentMethod", "PaymentMethodCode", "Code", "AccNo" };
            foreach (string name in names)
            {
                if (!table.Columns.Contains(name)) continue;
                string value = Convert.ToString(row[name]);
                // The duplicate check is case-sensitive. When a row's PaymentMethod duplicates an
                // earlier code, the same row can still add its PaymentMethodCode, Code or AccNo
                // instead.
                if (string.IsNullOrWhiteSpace(value) || result.Contains(value)) continue;
                result.Add(value);
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Picks up to five codes to offer for an unknown payment method. Close matches come first, and
    /// then other codes pad the list in table order.
    /// </summary>
    private static List<string> PaymentMethodSuggestions(string requested, List<string> available)
    {
        List<string> result = new List<string>();
        // The requested text is trimmed and lower-cased. An empty request makes every code match,
        // because every string contains "".
        string needle = requested == null ? "" : requested.Trim().ToLowerInvariant();
        foreach (string value in available)
        {
            string lower = value.ToLowerInvariant();
            // For example, a request of "Cash Sales" becomes "cash sales". The code "CASH" matches
            // because the request contains "cash", and "PETTY-CASH" matches because it shares the
            // token "cash".
            if (lower.Contains(needle) || needle.Contains(lower) || SharesUsefulToken(needle, lower))
            {
                result.Add(value);
            }
            // The check comes after the add, so the first pass stops as soon as five matches are
            // collected.
            if (result.Count >= 5) return result;
        }
        // When fewer than five codes matched, the list is padded with codes that did not match,
        // skipping those already in it.
        foreach (string value in available)
        {
            if (!result.Contains(value)) result.Add(value);
            if (result.Count >= 5) break;
        }
        return result;
    }

    /// <summary>
    /// Reports whether any alphanumeric token of at least three characters in left appears in
    /// right. For "ab cheque" the token "ab" is ignored and only "cheque" is searched for. The
    /// split pattern only keeps lower-case letters, so callers pass lower-cased text.
    /// </summary>
    private static bool SharesUsefulToken(string left, string right)
    {
        string[] tokens = System.Text.RegularExpressions.Regex.Split(left, "[^a-z0-9]+");
        foreach (string token in tokens)
        {
            if (token.Length < 3) continue;
            if (right.Contains(token)) return true;
        }
        return false;
    }

    /// <summary>
    /// Default account for sales returns. It tries SaleReturnAccNo, then SaleAccNo, then
    /// DefaultAccountAccNo, and throws only when all three are empty.
    /// </summary>
    private string GetDefaultSaleReturnCode()
    {
        object settings = GetDefaultAccountSettings();
        string value = Convert.ToString(GetProperty(settings, "SaleReturnAccNo"));
        if (string.IsNullOrEmpty(value))
        {
            value = Convert.ToString(GetProperty(settings, "SaleAccNo"));
        }
        if (string.IsNullOrEmpty(value))
        {
            value = Convert.ToString(GetProperty(settings, "DefaultAccountAccNo"));
        }
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("TelroNex did not return a default sales return account code.");
        }
        return value;
    }

    /// <summary>
    /// Sets JournalType on a note. A non-empty journalType in the command wins and overrides any
    /// existing value.
    /// </summary>
    private void ApplyJournalType(object note, IDictionary<string, object> command, bool isAP)
    {
        string value = Optional(command, "journalType", "");
        if (!string.IsNullOrEmpty(value))
        {
            SetProperty(note, "JournalType", value);
            return;
        }

        // A journal type already on the note is kept when the command does not give one.
        string current = Convert.ToString(GetProperty(note, "JournalType"));
        if (!string.IsNullOrEmpty(current)) return;

        // Only when both the command and the note are empty is a default looked up. An exception
        // from that lookup propagates to the caller.
        SetProperty(note, "JournalType", isAP ? GetDefaultAPInvoiceJournalType() : GetDefaultJournalEntryJournalType());
    }

    /// <summary>
    /// Sets Classification on a detail when the command supplies one. When the command does not and
    /// required is true, the default tax classification is used instead. When it is not required
    /// and absent, the detail is left untouched.
    /// </summary>
    private void ApplyClassificationIfNeeded(object detail, IDictionary<string, object> command, bool required)
    {
        string value = Optional(command, "classification", "");
        if (string.IsNullOrEmpty(value) && required)
        {
            value = GetDefaultTaxClassification();
        }
        if (!string.IsNullOrEmpty(value))
        {
            SetPropertyIfExists(detail, "Classification", value);
        }
    }
    /// <summary>
    /// Reads the public static Others field from the ClassificationCode constants type. A lookup
    /// failure is written to standard error as a warning instead of being thrown.
    /// </summary>
    private string GetDefaultTaxClassification()
    {
        try
        {
            Type constants = TelroNexAssemblyLoader.RequireType("TelroNex.Accounting.EInvoice.Constants.ClassificationCode");
            FieldInfo field = constants.GetField("Others", BindingFlags.Static | BindingFlags.Public);
            string value = field == null ? "" : Convert.ToString(field.GetValue(null));
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Warning: TelroNex tax classification lookup failed: " + ex.GetType().FullName + ": " + ex.Message);
        }
        // This fixed code is returned when the field is missing, empty or could not be read, so
        // the method always returns a non-empty string.
        return "022";
    }

    /// <summary>
    /// Calls the static GetOrCreate of DefaultAccountSetting, choosing the overload that takes the
    /// runtime type of dbSetting. Because of that, dbSetting must be non-null before any default
    /// account lookup runs.
    /// </summary>
    private object GetDefaultAccountSettings()
    {
        Type settingType = TelroNexAssemblyLoader.RequireType("TelroNex.Settings.DefaultAccountSetting");
        MethodInfo method = settingType.GetMethod(
            "GetOrCreate",
            BindingFlags.Static | BindingFlags.Public,
            null,
            new Type[] { dbSetting.GetType() },
            null);

        if (method == null) throw new MissingMethodException(settingType.FullName, "GetOrCreate(DBSetting)");
        return Invoke(method, null, new object[] { dbSetting });
    }

    /// <summary>
    /// Reads DefaultAPInvoiceJournalType and falls back to LastSavedAPInvoiceJournalType. It throws
    /// when both are empty or when the settings type or method cannot be found.
    /// </summary>
    private string GetDefaultAPInvoiceJournalType()
    {
        Type settingType = TelroNexAssemblyLoader.RequireType("TelroNex.Settings.APInvoiceSetting");
        MethodInfo method = settingType.GetMethod(
            "GetOrCreate",
            BindingFlags.Static | BindingFlags.Public,
            null,
            new Type[] { dbSetting.GetType() },
            null);

        if (method == null) throw new MissingMethodException(settingType.FullName, "GetOrCreate(DBSetting)");
        object setting = Invoke(method, null, new object[] { dbSetting });
        string value = Convert.ToString(GetProperty(setting, "DefaultAPInvoiceJournalType"));
        if (string.IsNullOrEmpty(value))
        {
            value = Convert.ToString(GetProperty(setting, "LastSavedAPInvoiceJournalType"));
        }
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("TelroNex did not return a default AP invoice journal type.");
        }
        return value;
    }

    /// <summary>
    /// Tries the invoice settings in the same way as the AP variant. Any exception, including a
    /// missing type or method, is swallowed and treated as no value. The journal entry default is
    /// then used, and that lookup can still throw.
    /// </summary>
    private string GetDefaultARInvoiceJournalType()
    {
        try
        {
            Type settingType = TelroNexAssemblyLoader.RequireType("TelroNex.Settings.ARInvoiceSetting");
            MethodInfo method = settingType.GetMethod(
                "GetOrCreate",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new Type[] { dbSetting.GetType() },
                null);
            if (method == null) throw new MissingMethodException(settingType.FullName, "GetOrCreate(DBSetting)");
            object setting = Invoke(method, null, new object[] { dbSetting });
            string value = Convert.ToString(GetProperty(setting, "DefaultARInvoiceJournalType"));
            if (string.IsNullOrEmpty(value))
            {
                value = Convert.ToString(GetProperty(setting, "LastSavedARInvoiceJournalType"));
            }
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        catch
        {
        }

        return GetDefaultJournalEntryJournalType();
    }

    /// <summary>
    /// Journal entry journal type. It tries the Default property, then the LastSaved one, and
    /// throws when both are empty. It is also the final fallback for the other journal type
    /// lookups.
    /// </summary>
    private string GetDefaultJournalEntryJournalType()
    {
        Type settingType = TelroNexAssemblyLoader.RequireType("TelroNex.Settings.JournalEntrySetting");
        MethodInfo method = settingType.GetMethod(
            "GetOrCreate",
            BindingFlags.Static | BindingFlags.Public,
            null,
            new Type[] { dbSetting.GetType() },
            null);

        if (method == null) throw new MissingMethodException(settingType.FullName, "GetOrCreate(DBSetting)");
        object setting = Invoke(method, null, new object[] { dbSetting });
        string value = Convert.ToString(GetProperty(setting, "DefaultJournalEntryJournalType"));
        if (string.IsNullOrEmpty(value))
        {
            value = Convert.ToString(GetProperty(setting, "LastSavedJournalEntryJournalType"));
        }
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("TelroNex did not return a default journal entry journal type.");
        }
        return value;
    }

    /// <summary>
    /// Returns 0 when the property is missing, null or not a DataTable, because the empty string
    /// from GetProperty fails the DataTable cast.
    /// </summary>
    private static int GetTableRowCount(object target, string propertyName)
    {
        System.Data.DataTable table = GetProperty(target, propertyName) as System.Data.DataTable;
        return table == null ? 0 : table.Rows.Count;
    }

    /// <summary>
    /// Finds the table that holds a document's detail lines, trying several places in order. A
    /// non-empty DataTable property whose name contains "DTL" or "Detail" wins at once. Next comes
    /// a table found in a DataSet property. The last resort is the first such named table even when
    /// empty, or else the first DataTable property of any name.
    /// </summary>
    private static System.Data.DataTable FindDetailTable(object target)
    {
        System.Data.DataTable firstTable = null;
        System.Data.DataTable firstNamedTable = null;
        PropertyInfo[] properties = target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
        foreach (PropertyInfo property in properties)
        {
            if (!property.CanRead || property.PropertyType != typeof(System.Data.DataTable)) continue;
            System.Data.DataTable table;
            // A getter that throws only skips that property, so one broken property does not stop
            // the search.
            try
            {
                table = property.GetValue(target, null) as System.Data.DataTable;
            }
            catch
            {
                continue;
            }
            if (table == null) continue;
            if (firstTable == null) firstTable = table;
            string name = property.Name;
            if (name.IndexOf("DTL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Detail", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (table.Rows.Count > 0) return table;
                if (firstNamedTable == null) firstNamedTable = table;
            }
        }

        System.Data.DataTable dataSetTable = FindDetailTableInDataSet(target);
        // The DataSet table is used when there were no direct tables, when the first direct table
        // is empty, or when the DataSet table has rows. For example, a direct table with 3 rows
        // and an empty DataSet table keeps the direct table.
        if (dataSetTable != null && (firstTable == null || firstTable.Rows.Count == 0 || dataSetTable.Rows.Count > 0))
        {
            return dataSetTable;
        }

        return firstNamedTable != null ? firstNamedTable : firstTable;
    }

    /// <summary>
    /// Searches every DataSet property. It returns the first non-empty table named with "DTL" or
    /// "Detail", and otherwise the first non-empty table of that DataSet. A DataSet whose tables
    /// are all empty is skipped.
    /// </summary>
    private static System.Data.DataTable FindDetailTableInDataSet(object target)
    {
        PropertyInfo[] properties = target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
        foreach (PropertyInfo property in properties)
        {
            if (!property.CanRead || property.PropertyType != typeof(System.Data.DataSet)) continue;
            System.Data.DataSet ds;
            try
            {
                ds = property.GetValue(target, null) as System.Data.DataSet;
            }
            catch
            {
                continue;
            }
            if (ds == null) continue;

            System.Data.DataTable fallback = null;
            foreach (System.Data.DataTable table in ds.Tables)
            {
                // The fallback only records non-empty tables, so a named but empty table is never
                // returned from here.
                if (fallback == null && table.Rows.Count > 0) fallback = table;
                if ((table.TableName.IndexOf("DTL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     table.TableName.IndexOf("Detail", StringComparison.OrdinalIgnoreCase) >= 0) &&
                    table.Rows.Count > 0)
                {
                    return table;
                }
            }
            if (fallback != null) return fallback;
        }
        return null;
    }

    /// <summary>
    /// Same as GetProperty but never throws. A failing getter or a null target yields "".
    /// </summary>
    private static string GetPropertyText(object target, string name)
    {
        try
        {
            return Convert.ToString(GetProperty(target, name));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the first non-null value among the named properties as invariant-culture text, or ""
    /// when none has a value.
    /// </summary>
    private static string FirstPropertyText(object target, params string[] names)
    {
        object value = FirstPropertyValue(target, names);
        return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries each name in order, ignoring case. Properties that are missing, write-only or indexed
    /// are skipped, and so are null or DBNull values and getters that throw. The first usable value
    /// is passed through JsonValue before it is returned.
    /// </summary>
    private static object FirstPropertyValue(object target, params string[] names)
    {
        if (target == null) return null;
        foreach (string name in names)
        {
            PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (property == null || !property.CanRead || property.GetIndexParameters().Length > 0) continue;
            try
            {
                object value = property.GetValue(target, null);
                if (value != null && value != DBNull.Value) return JsonValue(value);
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Collects every readable, non-indexed public property whose name contains any of the
    /// fragments. Only null, DBNull or simple JSON values are kept. Unlike FirstPropertyValue, null
    /// and DBNull entries are included here, while complex values and throwing getters are left
    /// out.
    /// </summary>
    private static IDictionary<string, object> FilteredSimpleProperties(object target, string[] nameFragments)
    {
        Dictionary<string, object> result = new Dictionary<string, object>();
        if (target == null) return result;

        foreach (PropertyInfo property in target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0 || !PropertyNameMatches(property.Name, nameFragments)) continue;
            try
            {
                object value = property.GetValue(target, null);
                if (value == null || value == DBNull.Value || IsSimpleJsonValue(value))
                {
                    result[property.Name] = JsonValue(value);
                }
            }
            catch
            {
            }
        }

        return result;
    }

    /// <summary>
    /// Substring match that ignores case. The fragment "doc" matches both "DocNo" and
    /// "ParentDocKey". An empty fragments array matches nothing.
    /// </summary>
    private static bool PropertyNameMatches(string propertyName, string[] fragments)
    {
        foreach (string fragment in fragments)
        {
            if (propertyName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Copies the listed columns of the first row only, as string values under keys such as
    /// "firstLineItemCode". Columns the table lacks are skipped, and a null or empty table adds
    /// nothing.
    /// </summary>
    private static void AddFirstLineFields(IDictionary<string, object> result, System.Data.DataTable table)
    {
        if (table == null || table.Rows.Count == 0) return;

        System.Data.DataRow row = table.Rows[0];
        string[] wanted = new string[]
        {
            "ItemCode", "AccNo", "Description", "Qty", "UnitPrice", "SubTotal", "Amount", "UOM", "Location", "BatchNo"
        };
        foreach (string column in wanted)
        {
            if (table.Columns.Contains(column))
            {
                result["firstLine" + column] = Convert.ToString(row[column]);
            }
        }
    }

    /// <summary>
    /// Always sets "lines", as an empty array when the table is null or has no rows. Each row
    /// becomes a dictionary with a 1-based lineNo plus every column as invariant-culture text, with
    /// DBNull turned into "".
    /// </summary>
    private static void AddLineItems(IDictionary<string, object> result, System.Data.DataTable table)
    {
        List<object> lines = new List<object>();
        if (table != null)
        {
            int lineNo = 1;
            foreach (System.Data.DataRow row in table.Rows)
            {
                Dictionary<string, object> line = new Dictionary<string, object>();
                line["lineNo"] = lineNo;
                foreach (System.Data.DataColumn column in table.Columns)
                {
                    object value = row[column];
                    line[column.ColumnName] = value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                // This runs after all columns are copied so that every UDF_ column is present to
                // be grouped.
                AddLineUdfValues(line);
                lines.Add(line);
                lineNo++;
            }
        }
        result["lines"] = lines.ToArray();
    }

    /// <summary>
    /// Groups columns named with the UDF_ prefix under "userDefinedFields" with the prefix removed.
    /// For example, "UDF_Colour" = "Red" adds userDefinedFields["Colour"] = "Red", and the original
    /// key stays on the line.
    /// </summary>
    private static void AddLineUdfValues(IDictionary<string, object> line)
    {
        // The grouping dictionary ignores case, so "UDF_Colour" and "udf_colour" share one key and
        // the later one wins.
        Dictionary<string, object> udfs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, object> pair in line)
        {
            if (pair.Key.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase))
            {
                udfs[pair.Key.Substring(4)] = pair.Value;
            }
        }
        // The key is added only when at least one such column exists. Adding it after the loop
        // avoids changing the line while it is being enumerated.
        if (udfs.Count > 0) line["userDefinedFields"] = udfs;
    }

    /// <summary>
    /// Flattens a table the same way AddLineItems does, with a 1-based lineNo and columns as text,
    /// but under the caller's key and without UDF grouping.
    /// </summary>
    private static void AddNamedTableItems(IDictionary<string, object> result, string key, System.Data.DataTable table)
    {
        List<object> items = new List<object>();
        if (table != null)
        {
            int lineNo = 1;
            foreach (System.Data.DataRow row in table.Rows)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item["lineNo"] = lineNo;
                foreach (System.Data.DataColumn column in table.Columns)
                {
                    object value = row[column];
                    item[column.ColumnName] = value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                items.Add(item);
                lineNo++;
            }
        }
        result[key] = items.ToArray();
    }

    /// <summary>
    /// Throws when the key is absent, null or empty. A whitespace-only value still passes.
    /// </summary>
    private static string Required(IDictionary<string, object> command, string key)
    {
        string value = Optional(command, key, "");
        if (string.IsNullOrEmpty(value))
        {
            throw new InvalidOperationException("Missing command value: " + key);
        }
        return value;
    }

    /// <summary>
    /// Returns the fallback only when the key is absent or its value is null. An empty string is
    /// returned as "". Other values go through Convert.ToString with the current culture.
    /// </summary>
    private static string Optional(IDictionary<string, object> command, string key, string fallback)
    {
        object value;
        return command.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
    }

    /// <summary>
    /// Invariant-culture parse. Text it cannot read throws a FormatException, and null throws an
    /// ArgumentNullException.
    /// </summary>
    private static DateTime ParseDate(string value)
    {
        return DateTime.Parse(value, CultureInfo.InvariantCulture);
    }

    private static decimal ParseDecimal(string value)
    {
        return decimal.Parse(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts "true" or "false" in any case, plus 1, yes, y, 0, no and n. Blank or unrecognised
    /// text gives the fallback, so "maybe" with fallback false returns false.
    /// </summary>
    private static bool ParseBool(string value, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        bool parsed;
        if (bool.TryParse(value, out parsed)) return parsed;
        if (string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "y", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(value, "0", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "no", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "n", StringComparison.OrdinalIgnoreCase)) return false;
        return fallback;
    }

    /// <summary>
    /// Resolves the enum type from the TelroNex assemblies and parses the name while ignoring case.
    /// An unknown name throws an ArgumentException.
    /// </summary>
    private static object ParseEnum(string typeName, string value)
    {
        Type enumType = TelroNexAssemblyLoader.RequireType(typeName);
        return Enum.Parse(enumType, value, true);
    }

    /// <summary>
    /// Like ParseEnum, but a blank or unparsable value gives the first entry of Enum.GetValues
    /// instead of throwing. A numeric string is still accepted by Enum.Parse as it stands.
    /// </summary>
    private static object ParseEnumOrFirst(string typeName, string value)
    {
        Type enumType = TelroNexAssemblyLoader.RequireType(typeName);
        if (!string.IsNullOrWhiteSpace(value))
        {
            try
            {
                return Enum.Parse(enumType, value, true);
            }
            catch (ArgumentException)
            {
            }
        }

        Array values = Enum.GetValues(enumType);
        if (values.Length == 0)
        {
            throw new InvalidOperationException("Enum has no values: " + enumType.FullName);
        }
        return values.GetValue(0);
    }

    /// <summary>
    /// Merges the accountNo and accountNos command values into one set that ignores case. For
    /// example, "A100, a100;B200" gives the set {A100, B200}.
    /// </summary>
    private static HashSet<string> ParseRequestedAccountNos(IDictionary<string, object> command)
    {
        HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddCsvValues(result, Optional(command, "accountNo", ""));
        AddCsvValues(result, Optional(command, "accountNos", ""));
        return result;
    }

    private static void AddCsvValues(HashSet<string> values, string text)
    {
        // Commas, semicolons and line breaks all separate values. Entries that are empty after
        // trimming are dropped.
        foreach (string value in (text ?? "").Split(new char[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = value.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                values.Add(trimmed);
            }
        }
    }

    /// <summary>
    /// Maps received, receive or chequereceived, in any case and with surrounding spaces, to
    /// ChequeReceived. Any other input, including null, gives ChequeIssued.
    /// </summary>
    private static string ChequeOptionName(string value)
    {
        string normalized = (value ?? "").Trim().ToLowerInvariant();
        if (normalized == "received" || normalized == "receive" || normalized == "chequereceived")
        {
            return "ChequeReceived";
        }
        return "ChequeIssued";
    }

    /// <summary>
    /// Returns All or Cancelled for the words it recognises, accepting both spellings of cancelled.
    /// Anything else, including null, gives UnCancelled.
    /// </summary>
    private static string CancelledOptionName(string value)
    {
        string normalized = (value ?? "").Trim().ToLowerInvariant();
        if (normalized == "all") return "All";
        if (normalized == "cancelled" || normalized == "canceled") return "Cancelled";
        return "UnCancelled";
    }

    /// <summary>
    /// A maxRows of -1 means no row limit.
    /// </summary>
    private static IDictionary<string, object> DataSetResult(string name, System.Data.DataSet dataSet)
    {
        return DataSetResult(name, dataSet, -1);
    }

    /// <summary>
    /// Describes a DataSet by the first table with rows and adds totalRows and a summary of every
    /// table. A null DataSet still gives an ok result with zero rows.
    /// </summary>
    private static IDictionary<string, object> DataSetResult(string name, System.Data.DataSet dataSet, int maxRows)
    {
        System.Data.DataTable first = FirstDataTable(dataSet);
        IDictionary<string, object> result = TableResult(name, first, maxRows);
        result["totalRows"] = dataSet == null ? 0 : TotalRows(dataSet);
        result["tables"] = DataSetTableSummaries(dataSet);
        return result;
    }

    /// <summary>
    /// Prefers the first table that has rows. When all are empty it returns the first table, and
    /// when there are none it returns null.
    /// </summary>
    private static System.Data.DataTable FirstDataTable(System.Data.DataSet dataSet)
    {
        if (dataSet == null) return null;
        foreach (System.Data.DataTable table in dataSet.Tables)
        {
            if (table != null && table.Rows.Count > 0) return table;
        }
        return dataSet.Tables.Count > 0 ? dataSet.Tables[0] : null;
    }

    /// <summary>
    /// One entry per table with its name, row count and column names, in DataSet order.
    /// </summary>
    private static object[] DataSetTableSummaries(System.Data.DataSet dataSet)
    {
        if (dataSet == null) return new object[0];
        List<object> tables = new List<object>();
        foreach (System.Data.DataTable table in dataSet.Tables)
        {
            tables.Add(new Dictionary<string, object>() {
                { "name", table.TableName },
                { "rows", table.Rows.Count },
                { "columns", TableColumns(table) }
            });
        }
        return tables.ToArray();
    }

    private static IDictionary<string, object> TableResult(string name, System.Data.DataTable table)
    {
        return TableResult(name, table, -1);
    }

    /// <summary>
    /// Builds the result for one table. A maxRows of -1 returns all rows, and any other value is
    /// clamped to between 0 and the row count. For example, 25 rows with maxRows 10 give
    /// returnedRows 10 and truncated true, and maxRows -5 gives returnedRows 0 with an empty data
    /// array.
    /// </summary>
    private static IDictionary<string, object> TableResult(string name, System.Data.DataTable table, int maxRows)
    {
        int rows = table == null ? 0 : table.Rows.Count;
        int returnedRows = maxRows == -1 ? rows : Math.Min(rows, Math.Max(0, maxRows));
        Dictionary<string, object> result = new Dictionary<string, object>() {
            { "ok", true },
            { "name", name },
            { "rows", rows },
            { "returnedRows", returnedRows },
            { "truncated", rows > returnedRows },
            { "columns", TableColumns(table) },
            { "data", TableRows(table, returnedRows) }
        };

        // Copies the first row's value of certain well-known columns to keys such as "firstDocNo"
        // so callers need not open the data array. Column names are matched exactly, including
        // case.
        if (table != null && table.Rows.Count > 0)
        {
            foreach (System.Data.DataColumn column in table.Columns)
            {
                if (column.ColumnName == "AccNo" ||
                    column.ColumnName == "CompanyName" ||
                    column.ColumnName == "ItemCode" ||
                    column.ColumnName == "PackageCode" ||
                    column.ColumnName == "Location" ||
                    column.ColumnName == "Description" ||
                    column.ColumnName == "DocNo" ||
                    column.ColumnName == "DocKey" ||
                    column.ColumnName == "DocDate" ||
                    column.ColumnName == "DebtorCode" ||
                    column.ColumnName == "CreditorCode")
                {
                    result["first" + column.ColumnName] = Convert.ToString(table.Rows[0][column]);
                }
            }
        }

        return result;
    }

    private static object[] TableColumns(System.Data.DataTable table)
    {
        if (table == null) return new object[0];
        List<object> columns = new List<object>();
        foreach (System.Data.DataColumn column in table.Columns)
        {
            columns.Add(column.ColumnName);
        }
        return columns.ToArray();
    }

    /// <summary>
    /// Returns at most maxRows rows, each passed through JsonValue column by column. A null table
    /// or a limit of zero or less gives an empty array.
    /// </summary>
    private static object[] TableRows(System.Data.DataTable table, int maxRows)
    {
        if (table == null || maxRows <= 0) return new object[0];
        List<object> rows = new List<object>();
        for (int index = 0; index < table.Rows.Count && index < maxRows; index++)
        {
            System.Data.DataRow row = table.Rows[index];
            Dictionary<string, object> item = new Dictionary<string, object>();
            foreach (System.Data.DataColumn column in table.Columns)
            {
                item[column.ColumnName] = JsonValue(row[column]);
            }
            rows.Add(item);
        }
        return rows.ToArray();
    }
}
