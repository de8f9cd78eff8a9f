internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Copies each source entry into target unless its key is one of five structural keys, and only
    /// when target does not already hold that key, so values already in target win. A null target
    /// or source makes the call do nothing. Whether a key counts as "already present" follows
    /// target's own key comparer.
    /// </summary>
    private static void CopyNativeDetailFields(System.Collections.Generic.IDictionary<string, object> target, System.Collections.Generic.IDictionary<string, object> source)
    {
        if (target == null || source == null) return;

        foreach (System.Collections.Generic.KeyValuePair<string, object> item in source)
        {
            // These five keys, compared ignoring case, are never copied, so "Lines" or "DETAILS"
            // in source are skipped as well.
            if (string.Equals(item.Key, "match", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Key, "fields", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Key, "nativeFields", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Key, "lines", System.StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Key, "details", System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // First writer wins. If target has Qty=2 and source has Qty=5, target keeps 2.
            if (!target.ContainsKey(item.Key))
            {
                target[item.Key] = item.Value;
            }
        }
    }

    /// <summary>
    /// Does nothing when result or report is null; in that case target is not checked either.
    /// </summary>
    private static void AddNativeFieldWriteResult(System.Collections.Generic.IDictionary<string, object> result, NativeFieldWriteReport report, object target)
    {
        if (result == null || report == null) return;
        // VerifyAgainst runs before ToDictionary, so the dictionary stored under nativeFieldWrite
        // is taken after the check against target.
        report.VerifyAgainst(target);
        result["nativeFieldWrite"] = report.ToDictionary();
    }

    /// <summary>
    /// Looks up a public instance property by exact, case-sensitive name. A missing or write-only
    /// property gives "" rather than null, so callers that run Convert.ToString and then
    /// IsNullOrEmpty treat an absent property and an empty one alike. A null target throws
    /// NullReferenceException at GetType.
    /// </summary>
    private static object GetProperty(object target, string name)
    {
        System.Reflection.PropertyInfo property = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        if (property == null || !property.CanRead) return "";
        return property.GetValue(target, null);
    }

    /// <summary>
    /// Unwraps Nullable&lt;T&gt; so that, for example, decimal? is handled as decimal. A null value
    /// returns null for any property type. A value already of the target type is returned
    /// unchanged.
    /// </summary>
    private static object ConvertForProperty(System.Type propertyType, object value)
    {
        System.Type underlying = System.Nullable.GetUnderlyingType(propertyType);
        System.Type target = underlying == null ? propertyType : underlying;

        if (value == null) return null;
        if (target.IsInstanceOfType(value)) return value;
        // Decimal and DateTime values are first turned into invariant text and then parsed. For a
        // decimal? property, the double 3.75 becomes "3.75" and then 3.75m.
        if (target == typeof(decimal)) return ParseDecimal(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        if (target == typeof(System.DateTime)) return ParseDate(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        // Convert.ToBoolean accepts the strings "true"/"false" in any case, and treats any nonzero
        // number as true.
        if (target == typeof(bool)) return System.Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
        // Every other type goes through ChangeType with the invariant culture. That call throws
        // when the value cannot be converted.
        return System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Asks the command object itself, through its public parameterless GetDefaultSalesCode. Unlike
    /// the purchase overload, a missing method throws here instead of falling back to account
    /// settings.
    /// </summary>
    private static string GetDefaultSalesCode(object invoiceCommand)
    {
        System.Reflection.MethodInfo method = invoiceCommand.GetType().GetMethod("GetDefaultSalesCode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, System.Type.EmptyTypes, null);
        if (method == null) throw new System.MissingMethodException(invoiceCommand.GetType().FullName, "GetDefaultSalesCode");
        // Convert.ToString turns a null return into "", so the emptiness check below also catches
        // null.
        string result = System.Convert.ToString(Invoke(method, invoiceCommand));
        if (string.IsNullOrEmpty(result))
        {
            throw new System.InvalidOperationException("TelroNex did not return a default sales account code.");
        }
        return result;
    }

    /// <summary>
    /// Reads only PurchaseAccNo from the default account settings. There is no secondary property
    /// to fall back to.
    /// </summary>
    private string GetDefaultPurchaseCode()
    {
        object defaultSettings = GetDefaultAccountSettings();
        string result = System.Convert.ToString(GetProperty(defaultSettings, "PurchaseAccNo"));
        if (string.IsNullOrEmpty(result))
        {
            throw new System.InvalidOperationException("TelroNex did not return a default purchase account code.");
        }
        return result;
    }

    /// <summary>
    /// Tries SaleAccNo first and then DefaultAccountAccNo, throwing only when both come back empty.
    /// Each call fetches the settings again through GetOrCreate.
    /// </summary>
    private string GetDefaultSaleCode()
    {
        object defaultSettings = GetDefaultAccountSettings();
        string result = System.Convert.ToString(GetProperty(defaultSettings, "SaleAccNo"));
        if (string.IsNullOrEmpty(result))
        {
            result = System.Convert.ToString(GetProperty(defaultSettings, "DefaultAccountAccNo"));
        }
        if (string.IsNullOrEmpty(result))
        {
            throw new System.InvalidOperationException("TelroNex did not return a default sales account code.");
        }
        return result;
    }

    /// <summary>
    /// Prefers the command's own GetDefaultPurchaseCode. When that method is absent or returns null
    /// or "", it falls back to the settings-based overload. Exceptions thrown by the invoked method
    /// are not caught.
    /// </summary>
    private string GetDefaultPurchaseCode(object purchaseCommand)
    {
        System.Reflection.MethodInfo method = purchaseCommand.GetType().GetMethod("GetDefaultPurchaseCode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, System.Type.EmptyTypes, null);
        if (method != null)
        {
            string result = System.Convert.ToString(Invoke(method, purchaseCommand));
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
        }

        return GetDefaultPurchaseCode();
    }

    private string GetFirstPaymentMethod()
    {
        // Builds the SDK's payment data access object by type name through CreateDataAccess.
        object access = CreateDataAccess("TelroNex.ARAP.ARPayment.ARPaymentDataAccess");
        System.Reflection.MethodInfo getData = access.GetType().GetMethod("GetPaymentMethodData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, System.Type.EmptyTypes, null);
        if (getData == null) throw new System.MissingMethodException(access.GetType().FullName, "GetPaymentMethodData");
        // A result that is not a DataTable is treated like an empty table and ends in the
        // exception below.
        System.Data.DataTable table = Invoke(getData, access) as System.Data.DataTable;
        if (table != null)
        {
            // Rows are scanned in order, and each row's columns are tried in this priority. The
            // first non-empty value wins. If row 0 has an empty PaymentMethod but Code "X1", the
            // result is "X1". A whitespace-only value counts here, unlike in PaymentMethodCodes.
            string[] columns = new string[] { "PaymentMethod", "PaymentMethodCode", "Code", "AccNo" };
            foreach (System.Data.DataRow row in table.Rows)
            {
                foreach (string column in columns)
                {
                    if (!table.Columns.Contains(column)) continue;
                    string value = System.Convert.ToString(row[column]);
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }
        }
        throw new System.InvalidOperationException("TelroNex did not return any payment method.");
    }

    /// <summary>
    /// A null or blank payment method is accepted without any lookup. Otherwise the name must match
    /// one of the collected codes, ignoring case, or an exception lists up to five suggestions.
    /// </summary>
    private void EnsurePaymentMethodExists(string paymentMethod)
    {
        if (string.IsNullOrWhiteSpace(paymentMethod)) return;

        System.Data.DataTable table = LoadPaymentMethodTable();
        System.Collections.Generic.List<string> codes = PaymentMethodCodes(table);
        foreach (string code in codes)
        {
            if (string.Equals(code, paymentMethod, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        System.Collections.Generic.List<string> suggestions = PaymentMethodSuggestions(paymentMethod, codes);
        // With no codes available at all, the message has no "Try one of" part.
        string suffix = suggestions.Count == 0 ? "" : " Try one of: " + string.Join(", ", suggestions.ToArray()) + ".";
        throw new System.InvalidOperationException("Payment method was not found in TelroNex: " + paymentMethod + "." + suffix + " Use read-payment-methods to list exact PaymentMethod codes.");
    }

    /// <summary>
    /// Returns null when the SDK call yields something other than a DataTable; PaymentMethodCodes
    /// turns null into an empty list.
    /// </summary>
    private System.Data.DataTable LoadPaymentMethodTable()
    {
        object access = CreateDataAccess("TelroNex.ARAP.ARPayment.ARPaymentDataAccess");
        System.Reflection.MethodInfo getData = access.GetType().GetMethod("GetPaymentMethodData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, System.Type.EmptyTypes, null);
        if (getData == null) throw new System.MissingMethodException(access.GetType().FullName, "GetPaymentMethodData");
        return Invoke(getData, access) as System.Data.DataTable;
    }

    /// <summary>
    /// Collects at most one code per row: the first column in priority order whose value is
    /// non-blank and not already in the list. If a row's PaymentMethod "CASH" was already seen but
    /// its Code is "C1", then "C1" is added for that row.
    /// </summary>
    private static System.Collections.Generic.List<string> PaymentMethodCodes(System.Data.DataTable table)
    {
        System.Collections.Generic.List<string> codes = new System.Collections.Generic.List<string>();
        if (table == null) return codes;
        string[] columns = new string[] { "PaymentMethod", "PaymentMethodCode", "Code", "AccNo" };
        foreach (System.Data.DataRow row in table.Rows)
        {
            foreach (string column in columns)
            {
                if (!table.Columns.Contains(column)) continue;
                string value = System.Convert.ToString(row[column]);
                if (!string.IsNullOrWhiteSpace(value) && !codes.Contains(value))
                {
                    codes.Add(value);
                    // Stops at the first column added, so later columns of the same row are not
                    // collected.
                    break;
                }
            }
        }
        return codes;
    }

    /// <summary>
    /// Builds up to five suggestions in two passes. The first pass keeps codes related to the
    /// request. The second pads with the remaining codes in list order. The result is therefore
    /// empty only when available is empty.
    /// </summary>
    private static System.Collections.Generic.List<string> PaymentMethodSuggestions(string requested, System.Collections.Generic.List<string> available)
    {
        System.Collections.Generic.List<string> suggestions = new System.Collections.Generic.List<string>();
        // The request is trimmed and lowercased, while each available code is only lowercased.
        string normalizedRequested = requested == null ? "" : requested.Trim().ToLowerInvariant();
        foreach (string item in available)
        {
            string normalized = item.ToLowerInvariant();
            // A match is containment in either direction or a shared token. For "Bank Transfer",
            // the code "BANK" matches because "bank" is inside the request, and "TRANSFER-01"
            // matches through the token "transfer". An empty request would match every code, since
            // any string contains "".
            if (normalized.Contains(normalizedRequested) || normalizedRequested.Contains(normalized) || SharesUsefulToken(normalizedRequested, normalized))
            {
                suggestions.Add(item);
            }
            // Returns as soon as five matches are found, so later codes are never compared.
            if (suggestions.Count >= 5) return suggestions;
        }
        foreach (string item in available)
        {
            // Codes already suggested are skipped, so the padding adds no duplicates.
            if (!suggestions.Contains(item)) suggestions.Add(item);
            if (suggestions.Count >= 5) break;
        }
        return suggestions;
    }

    /// <summary>
    /// Splits only left on runs of characters outside a-z and 0-9. Left is expected lowercase, so
    /// uppercase letters would act as separators. Then it checks whether right contains any token
    /// of three or more characters. Tokens such as "cc", and the empty token made by a leading
    /// separator, never count.
    /// </summary>
    private static bool SharesUsefulToken(string left, string right)
    {
        string[] parts = System.Text.RegularExpressions.Regex.Split(left, "[^a-z0-9]+");
        foreach (string part in parts)
        {
            if (part.Length >= 3 && right.Contains(part)) return true;
        }
        return false;
    }

    /// <summary>
    /// Falls back from SaleReturnAccNo to SaleAccNo to DefaultAccountAccNo, throwing only when all
    /// three are empty.
    /// </summary>
    private string GetDefaultSaleReturnCode()
    {
        object defaultSettings = GetDefaultAccountSettings();
        string result = System.Convert.ToString(GetProperty(defaultSettings, "SaleReturnAccNo"));
        if (string.IsNullOrEmpty(result))
        {
            result = System.Convert.ToString(GetProperty(defaultSettings, "SaleAccNo"));
        }
        if (string.IsNullOrEmpty(result))
        {
            result = System.Convert.ToString(GetProperty(defaultSettings, "DefaultAccountAccNo"));
        }
        if (string.IsNullOrEmpty(result))
        {
            throw new System.InvalidOperationException("TelroNex did not return a default sales return account code.");
        }
        return result;
    }

    /// <summary>
    /// Precedence is: the command's journalType, then a JournalType already on the note, then a
    /// default. When isAP is false, the default comes from the journal entry settings, not from
    /// GetDefaultARInvoiceJournalType.
    /// </summary>
    private void ApplyJournalType(object note, System.Collections.Generic.IDictionary<string, object> command, bool isAP)
    {
        // Optional gives "" for a missing or null key, so an explicit empty journalType behaves as
        // if it were absent.
        string jt = Optional(command, "journalType", "");
        if (!string.IsNullOrEmpty(jt))
        {
            SetProperty(note, "JournalType", jt);
            return;
        }

        // GetProperty yields "" when the note has no JournalType property, so that case also goes
        // on to write the default.
        string existing = System.Convert.ToString(GetProperty(note, "JournalType"));
        if (!string.IsNullOrEmpty(existing))
        {
            return;
        }

        SetProperty(note, "JournalType", isAP ? GetDefaultAPInvoiceJournalType() : GetDefaultJournalEntryJournalType());
    }

    /// <summary>
    /// A classification given in the command is always applied. Without one, the default is looked
    /// up only when required is true. When it is false, the detail is left untouched.
    /// </summary>
    private void ApplyClassificationIfNeeded(object detail, System.Collections.Generic.IDictionary<string, object> command, bool required)
    {
        string classification = Optional(command, "classification", "");
        if (string.IsNullOrEmpty(classification) && required)
        {
            classification = GetDefaultTaxClassification();
        }

        if (!string.IsNullOrEmpty(classification))
        {
            SetPropertyIfExists(detail, "Classification", classification);
        }
    }

    /// <summary>
    /// Reads the public static field Others from the SDK's classification constants type. A missing
    /// type or any exception is logged to standard error, and a missing or empty field falls back
    /// without a log. In both cases the fixed code below is returned.
    /// </summary>
    private string GetDefaultTaxClassification()
    {
        try
        {
            System.Type constantsType = TelroNexAssemblyLoader.RequireType("TelroNex.Accounting.EInvoice.Constants.ClassificationCode");
            System.Reflection.FieldInfo othersField = constantsType.GetField("Others", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            string others = othersField == null ? "" : System.Convert.ToString(othersField.GetValue(null));
            if (!string.IsNullOrEmpty(others))
            {
                return others;
            }
        }
        catch (System.Exception ex)
        {
            System.Console.Error.WriteLine("Warning: TelroNex tax classification lookup failed: " + ex.GetType().FullName + ": " + ex.Message);
        }

        return "022";
    }

    private object GetDefaultAccountSettings()
    {
        // Looks up the static GetOrCreate overload whose single parameter matches the runtime type
        // of the client's dbSetting. Passing null as the target makes Invoke call it statically.
        System.Type settingType = TelroNexAssemblyLoader.RequireType("TelroNex.Settings.DefaultAccountSetting");
        System.Reflection.MethodInfo method = settingType.GetMethod("GetOrCreate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new System.Type[] { dbSetting.GetType() }, null);
        if (method == null) throw new System.MissingMethodException(settingType.FullName, "GetOrCreate(DBSetting)");
        return Invoke(method, null, dbSetting);
    }

    /// <summary>
    /// Tries DefaultAPInvoiceJournalType and then LastSavedAPInvoiceJournalType. Unlike the AR
    /// version, any lookup failure or empty result propagates as an exception.
    /// </summary>
    private string GetDefaultAPInvoiceJournalType()
    {
        System.Type settingType = TelroNexAssemblyLoader.RequireType("TelroNex.Settings.APInvoiceSetting");
        System.Reflection.MethodInfo method = settingType.GetMethod("GetOrCreate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new System.Type[] { dbSetting.GetType() }, null);
        if (method == null) throw new System.MissingMethodException(settingType.FullName, "GetOrCreate(DBSetting)");
        object setting = Invoke(method, null, dbSetting);
        string result = System.Convert.ToString(GetProperty(setting, "DefaultAPInvoiceJournalType"));
        if (string.IsNullOrEmpty(result))
        {
            result = System.Convert.ToString(GetProperty(setting, "LastSavedAPInvoiceJournalType"));
        }
        if (string.IsNullOrEmpty(result))
        {
            throw new System.InvalidOperationException("TelroNex did not return a default AP invoice journal type.");
        }
        return result;
    }

    /// <summary>
    /// Every failure inside the try is swallowed: missing type or method, an exception from the
    /// SDK, or both properties empty. Control then falls to the journal entry default, which can
    /// itself throw.
    /// </summary>
    private string GetDefaultARInvoiceJournalType()
    {
        try
        {
            System.Type settingType = TelroNexAssemblyLoader.RequireType("TelroNex.Settings.ARInvoiceSetting");
            System.Reflection.MethodInfo method = settingType.GetMethod("GetOrCreate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new System.Type[] { dbSetting.GetType() }, null);
            if (method == null) throw new System.MissingMethodException(settingType.FullName, "GetOrCreate(DBSetting)");
            object setting = Invoke(method, null, dbSetting);
            string result = System.Convert.ToString(GetProperty(setting, "DefaultARInvoiceJournalType"));
            if (string.IsNullOrEmpty(result))
            {
                result = System.Convert.ToString(GetProperty(setting, "LastSavedARInvoiceJournalType"));
            }
            if (!string.IsNullOrEmpty(result)) return result;
        }
        catch
        {
        }
        return GetDefaultJournalEntryJournalType();
    }

    /// <summary>
    /// Uses the same Default-then-LastSaved order as the AP and AR lookups, and throws when both
    /// are empty.
    /// </summary>
    private string GetDefaultJournalEntryJournalType()
    {
        System.Type settingType = TelroNexAssemblyLoader.RequireType("TelroNex.Settings.JournalEntrySetting");
        System.Reflection.MethodInfo method = settingType.GetMethod("GetOrCreate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new System.Type[] { dbSetting.GetType() }, null);
        if (method == null) throw new System.MissingMethodException(settingType.FullName, "GetOrCreate(DBSetting)");
        object setting = Invoke(method, null, dbSetting);

        string result = System.Convert.ToString(GetProperty(setting, "DefaultJournalEntryJournalType"));
        if (string.IsNullOrEmpty(result))
        {
            result = System.Convert.ToString(GetProperty(setting, "LastSavedJournalEntryJournalType"));
        }
        if (string.IsNullOrEmpty(result))
        {
            throw new System.InvalidOperationException("TelroNex did not return a default journal entry journal type.");
        }
        return result;
    }

    /// <summary>
    /// Returns 0 when the property is missing, null or not a DataTable, because GetProperty's ""
    /// fails the cast.
    /// </summary>
    private static int GetTableRowCount(object target, string propertyName)
    {
        System.Data.DataTable table = GetProperty(target, propertyName) as System.Data.DataTable;
        return table == null ? 0 : table.Rows.Count;
    }

    /// <summary>
    /// Picks a detail table by precedence. First comes a non-empty table whose property name
    /// contains "DTL" or "Detail". Next is a table found by the DataSet search. After that comes
    /// the first empty detail-named table, and last the first readable DataTable of any name.
    /// Getters that throw are skipped. Properties are visited in the order reflection lists them.
    /// </summary>
    private static System.Data.DataTable FindDetailTable(object target)
    {
        System.Data.DataTable fallback = null;
        System.Data.DataTable emptyDetailFallback = null;
        System.Reflection.PropertyInfo[] properties = target.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        foreach (System.Reflection.PropertyInfo property in properties)
        {
            if (!property.CanRead || property.PropertyType != typeof(System.Data.DataTable)) continue;
            System.Data.DataTable table;
            try
            {
                table = property.GetValue(target, null) as System.Data.DataTable;
            }
            catch
            {
                continue;
            }
            if (table == null) continue;
            // The general fallback is the first readable table of any name, including detail-named
            // ones.
            if (fallback == null) fallback = table;

            string propertyName = property.Name;
            if (propertyName.IndexOf("DTL", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                propertyName.IndexOf("Detail", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (table.Rows.Count > 0)
                {
                    return table;
                }
                if (emptyDetailFallback == null) emptyDetailFallback = table;
            }
        }

        System.Data.DataTable dataSetDetail = FindDetailTableInDataSet(target);
        // FindDetailTableInDataSet only ever returns a table with rows, so whenever it finds one,
        // that table beats both fallbacks. Example: MasterTable has 3 rows, DetailTable has 0, and
        // a DataSet holds a 4-row "ItemDTL". The result is "ItemDTL".
        if (dataSetDetail != null && (fallback == null || fallback.Rows.Count == 0 || dataSetDetail.Rows.Count > 0))
        {
            return dataSetDetail;
        }

        if (emptyDetailFallback != null)
        {
            return emptyDetailFallback;
        }
        return fallback;
    }

    /// <summary>
    /// Only properties declared with exactly the DataSet type are searched; typed subclasses are
    /// not. In each data set, a non-empty detail-named table wins, then the first non-empty table
    /// of any name. A data set with no rows moves the search to the next property, and null means
    /// no rows were found anywhere.
    /// </summary>
    private static System.Data.DataTable FindDetailTableInDataSet(object target)
    {
        System.Reflection.PropertyInfo[] properties = target.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        foreach (System.Reflection.PropertyInfo property in properties)
        {
            if (!property.CanRead || property.PropertyType != typeof(System.Data.DataSet)) continue;
            System.Data.DataSet dataSet;
            try
            {
                dataSet = property.GetValue(target, null) as System.Data.DataSet;
            }
            catch
            {
                continue;
            }
            if (dataSet == null) continue;

            System.Data.DataTable firstNonEmpty = null;
            foreach (System.Data.DataTable table in dataSet.Tables)
            {
                // The first non-empty table is recorded before the name test, so a detail-named
                // table later in the same set still wins over it.
                if (firstNonEmpty == null && table.Rows.Count > 0) firstNonEmpty = table;
                if ((table.TableName.IndexOf("DTL", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                     table.TableName.IndexOf("Detail", System.StringComparison.OrdinalIgnoreCase) >= 0) &&
                    table.Rows.Count > 0)
                {
                    return table;
                }
            }
            if (firstNonEmpty != null) return firstNonEmpty;
        }

        return null;
    }

    /// <summary>
    /// Returns "" for a missing property, and also when the getter throws or the target is null.
    /// The catch absorbs those errors.
    /// </summary>
    private static string GetPropertyText(object target, string name)
    {
        try
        {
            return System.Convert.ToString(GetProperty(target, name));
        }
        catch
        {
            return "";
        }
    }

    private static string FirstPropertyText(object target, params string[] names)
    {
        // The value has already been through JsonValue, so a DateTime arrives here as ISO text.
        // Nothing found gives "".
        object value = FirstPropertyValue(target, names);
        return value == null ? "" : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries names in order, ignoring case. It skips indexers, unreadable properties, throwing
    /// getters, and null or DBNull values, and returns the first usable value in JsonValue form.
    /// For ("DocNo", "DocumentNo"), where DocNo is null and DocumentNo is "INV-1", the result is
    /// "INV-1". A null target or no usable name gives null.
    /// </summary>
    private static object FirstPropertyValue(object target, params string[] names)
    {
        if (target == null) return null;
        foreach (string name in names)
        {
            System.Reflection.PropertyInfo property = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
            if (property == null || !property.CanRead || property.GetIndexParameters().Length > 0) continue;
            try
            {
                object value = property.GetValue(target, null);
                if (value != null && value != System.DBNull.Value) return JsonValue(value);
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Gathers every readable, non-indexed public property whose name contains any fragment,
    /// ignoring case. Null and DBNull are kept as entries with null values. Simple values are
    /// converted through JsonValue. Tables, entities and collections are left out, and so is any
    /// property whose getter throws. Keys are the exact property names.
    /// </summary>
    private static System.Collections.Generic.IDictionary<string, object> FilteredSimpleProperties(object target, string[] nameFragments)
    {
        System.Collections.Generic.Dictionary<string, object> values = new System.Collections.Generic.Dictionary<string, object>();
        if (target == null) return values;
        System.Reflection.PropertyInfo[] properties = target.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        foreach (System.Reflection.PropertyInfo property in properties)
        {
            if (!property.CanRead || property.GetIndexParameters().Length > 0) continue;
            if (!PropertyNameMatches(property.Name, nameFragments)) continue;
            try
            {
                object value = property.GetValue(target, null);
                if (value == null || value == System.DBNull.Value || IsSimpleJsonValue(value))
                {
                    values[property.Name] = JsonValue(value);
                }
            }
            catch
            {
            }
        }
        return values;
    }

    /// <summary>
    /// An empty fragment list matches nothing. An empty-string fragment matches every name, because
    /// IndexOf with "" returns 0.
    /// </summary>
    private static bool PropertyNameMatches(string propertyName, string[] fragments)
    {
        foreach (string fragment in fragments)
        {
            if (propertyName.IndexOf(fragment, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads only row 0 and adds a "firstLine"-prefixed key, such as firstLineItemCode, for each
    /// listed column the table has. Convert.ToString is called without a culture here, so numbers
    /// follow the current culture and DBNull becomes "".
    /// </summary>
    private static void AddFirstLineFields(System.Collections.Generic.IDictionary<string, object> result, System.Data.DataTable table)
    {
        if (table == null || table.Rows.Count == 0) return;
        System.Data.DataRow row = table.Rows[0];
        string[] columns = new string[] { "ItemCode", "AccNo", "Description", "Qty", "UnitPrice", "SubTotal", "Amount", "UOM", "Location", "BatchNo" };
        foreach (string column in columns)
        {
            if (table.Columns.Contains(column))
            {
                result["firstLine" + column] = System.Convert.ToString(row[column]);
            }
        }
    }

    /// <summary>
    /// Turns each row into a dictionary with a 1-based lineNo and every column as invariant text;
    /// null and DBNull become "". The "lines" key is always set, and is an empty array when table
    /// is null. A column literally named lineNo overwrites the counter, since columns are written
    /// after it.
    /// </summary>
    private static void AddLineItems(System.Collections.Generic.IDictionary<string, object> result, System.Data.DataTable table)
    {
        System.Collections.Generic.List<object> lines = new System.Collections.Generic.List<object>();
        if (table != null)
        {
            int lineNo = 1;
            foreach (System.Data.DataRow row in table.Rows)
            {
                System.Collections.Generic.Dictionary<string, object> line = new System.Collections.Generic.Dictionary<string, object>();
                line["lineNo"] = lineNo;
                foreach (System.Data.DataColumn column in table.Columns)
                {
                    object value = row[column];
                    line[column.ColumnName] = value == null || value == System.DBNull.Value
                        ? ""
                        : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }
                AddLineUdfValues(line);
                lines.Add(line);
                lineNo++;
            }
        }
        result["lines"] = lines.ToArray();
    }

    /// <summary>
    /// Groups "UDF_"-prefixed columns under userDefinedFields with the prefix removed, so
    /// UDF_Colour appears as Colour. The original UDF_ keys stay on the line. Because the grouping
    /// dictionary ignores case, UDF_colour and udf_Colour collide and the later one wins.
    /// </summary>
    private static void AddLineUdfValues(System.Collections.Generic.IDictionary<string, object> line)
    {
        System.Collections.Generic.Dictionary<string, object> udfValues = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.Generic.KeyValuePair<string, object> item in line)
        {
            if (item.Key.StartsWith("UDF_", System.StringComparison.OrdinalIgnoreCase))
            {
                udfValues[item.Key.Substring(4)] = item.Value;
            }
        }
        // Line is written only after the loop ends, because adding a key to a Dictionary while
        // enumerating it throws InvalidOperationException.
        if (udfValues.Count > 0)
        {
            line["userDefinedFields"] = udfValues;
        }
    }

    /// <summary>
    /// Works like AddLineItems, with the same 1-based lineNo and "" for null, but without UDF
    /// grouping, and stores the array under the caller's key.
    /// </summary>
    private static void AddNamedTableItems(System.Collections.Generic.IDictionary<string, object> result, string key, System.Data.DataTable table)
    {
        System.Collections.Generic.List<object> items = new System.Collections.Generic.List<object>();
        if (table != null)
        {
            int itemNo = 1;
            foreach (System.Data.DataRow row in table.Rows)
            {
                System.Collections.Generic.Dictionary<string, object> item = new System.Collections.Generic.Dictionary<string, object>();
                item["lineNo"] = itemNo;
                foreach (System.Data.DataColumn column in table.Columns)
                {
                    object value = row[column];
                    item[column.ColumnName] = value == null || value == System.DBNull.Value
                        ? ""
                        : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                }
                items.Add(item);
                itemNo++;
            }
        }
        result[key] = items.ToArray();
    }

    /// <summary>
    /// A missing key, a null value, or a value that converts to "" all throw with the key name.
    /// Whitespace-only text is accepted.
    /// </summary>
    private static string Required(System.Collections.Generic.IDictionary<string, object> command, string key)
    {
        string value = Optional(command, key, "");
        if (string.IsNullOrEmpty(value))
        {
            throw new System.InvalidOperationException("Missing command value: " + key);
        }
        return value;
    }

    /// <summary>
    /// A null value counts as missing. Non-string values are converted with Convert.ToString under
    /// the current culture. A null command throws.
    /// </summary>
    private static string Optional(System.Collections.Generic.IDictionary<string, object> command, string key, string fallback)
    {
        object value;
        return command.TryGetValue(key, out value) && value != null ? System.Convert.ToString(value) : fallback;
    }

    /// <summary>
    /// Parses with the invariant culture, so culture-specific day and month orders are not applied.
    /// Bad text throws FormatException, and null throws ArgumentNullException.
    /// </summary>
    private static System.DateTime ParseDate(string value)
    {
        return System.DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the invariant culture, so "." is the decimal separator and "," groups thousands:
    /// "1,234.5" gives 1234.5m. Bad text throws.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        return decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Blank text gives fallback. bool.TryParse then accepts "true"/"false" in any case with
    /// surrounding spaces. After that come 1/yes/y and 0/no/n, ignoring case. Anything else, such
    /// as "2" or "maybe", also gives fallback.
    /// </summary>
    private static bool ParseBool(string value, bool fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        bool parsed;
        if (bool.TryParse(value, out parsed)) return parsed;
        if (string.Equals(value, "1", System.StringComparison.OrdinalIgnoreCase) || string.Equals(value, "yes", System.StringComparison.OrdinalIgnoreCase) || string.Equals(value, "y", System.StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(value, "0", System.StringComparison.OrdinalIgnoreCase) || string.Equals(value, "no", System.StringComparison.OrdinalIgnoreCase) || string.Equals(value, "n", System.StringComparison.OrdinalIgnoreCase)) return false;
        return fallback;
    }

    /// <summary>
    /// Row values stay text, so the parsed flag is written back as "true" or "false".
    /// </summary>
    private static string ParseBoolText(string value, bool fallback)
    {
        return ParseBool(value, fallback) ? "true" : "false";
    }

    /// <summary>
    /// Reflection wraps whatever the SDK throws in a TargetInvocationException, so the inner
    /// exception is rethrown with its own stack trace and callers see the SDK's own error.
    /// </summary>
    private static object Invoke(System.Reflection.MethodInfo method, object target, params object[] args)
    {
        try
        {
            // A method with no parameters is called with an empty args array, which Invoke
            // accepts.
            return method.Invoke(target, args);
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Capture plus Throw rethrows the SDK's exception without losing its original stack
            // trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            // Throw is an ordinary void call as far as the language knows, so this rethrow ends
            // the catch block without needing a return value. It only runs if Throw were to
            // return.
            throw;
        }
    }

    /// <summary>
    /// Constructor counterpart of the method Invoke above, unwrapping TargetInvocationException the
    /// same way.
    /// </summary>
    private static object Invoke(System.Reflection.ConstructorInfo constructor, params object[] args)
    {
        try
        {
            return constructor.Invoke(args);
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    /// <summary>
    /// Calls the public parameterless instance method; a missing method throws
    /// MissingMethodException.
    /// </summary>
    private static object InvokeNoArg(object target, string methodName)
    {
        System.Reflection.MethodInfo method = target.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, System.Type.EmptyTypes, null);
        if (method == null) throw new System.MissingMethodException(target.GetType().FullName, methodName + "()");
        return Invoke(method, target);
    }

    /// <summary>
    /// Same as InvokeNoArg, but a null target or a missing method is skipped and gives null.
    /// </summary>
    private static object InvokeNoArgIfExists(object target, string methodName)
    {
        if (target == null) return null;
        System.Reflection.MethodInfo method = target.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, System.Type.EmptyTypes, null);
        return method == null ? null : Invoke(method, target);
    }

    /// <summary>
    /// Strings, bools, numbers, dates, GUIDs and enums are simple; DataTables, SDK entities and
    /// collections are not.
    /// </summary>
    private static bool IsSimpleJsonValue(object value)
    {
        // Char counts as simple here, and primitives such as int and double pass the final
        // IsPrimitive test.
        return value is string || value is bool || value is char || value is decimal || value is System.DateTime || value is System.Guid || value is System.TimeSpan || value is System.Enum
            || (value != null && value.GetType().IsPrimitive);
    }

    /// <summary>
    /// DBNull becomes null, enums, GUIDs and other non-simple values their invariant text, and
    /// dates ISO-8601 text; strings, bools and numbers pass through for JsonWriter.
    /// </summary>
    private static object JsonValue(object value)
    {
        if (value == null || value == System.DBNull.Value) return null;
        // The format has no fraction or offset, so milliseconds and the DateTime kind are dropped
        // from the text.
        if (value is System.DateTime) return ((System.DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // Char is primitive but excluded here, so it falls to the text branch as a one-character
        // string.
        if (value is string || value is bool || value is decimal || (value.GetType().IsPrimitive && !(value is char))) return value;
        return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sums rows across all tables. A null dataSet throws, which DataSetResult avoids by checking
    /// first.
    /// </summary>
    private static int TotalRows(System.Data.DataSet dataSet)
    {
        int rows = 0;
        foreach (System.Data.DataTable table in dataSet.Tables) rows += table.Rows.Count;
        return rows;
    }

    /// <summary>
    /// Matches names ignoring case. Enum.Parse also accepts numeric text and comma-separated names,
    /// and throws ArgumentException on anything else.
    /// </summary>
    private static object ParseEnum(string typeName, string value)
    {
        System.Type type = TelroNexAssemblyLoader.RequireType(typeName);
        return System.Enum.Parse(type, value, true);
    }

    /// <summary>
    /// Blank or unparseable text yields the first entry of Enum.GetValues instead of throwing. Only
    /// an enum with no members throws. Numeric text still parses, even when no member has that
    /// value.
    /// </summary>
    private static object ParseEnumOrFirst(string typeName, string value)
    {
        System.Type type = TelroNexAssemblyLoader.RequireType(typeName);
        if (!string.IsNullOrWhiteSpace(value))
        {
            try
            {
                return System.Enum.Parse(type, value, true);
            }
            catch (System.ArgumentException)
            {
            }
        }

        System.Array values = System.Enum.GetValues(type);
        if (values.Length == 0)
        {
            throw new System.InvalidOperationException("Enum has no values: " + type.FullName);
        }
        return values.GetValue(0);
    }

    /// <summary>
    /// Merges accountNo and accountNos into one set that ignores case. accountNo "300-000" together
    /// with accountNos "300-000; 400-100" gives {"300-000", "400-100"}.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> ParseRequestedAccountNos(System.Collections.Generic.IDictionary<string, object> command)
    {
        System.Collections.Generic.HashSet<string> values = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        AddCsvValues(values, Optional(command, "accountNo", ""));
        AddCsvValues(values, Optional(command, "accountNos", ""));
        return values;
    }

    private static void AddCsvValues(System.Collections.Generic.HashSet<string> values, string text)
    {
        // Splits on commas, semicolons and line breaks, trims each part, and drops blanks. On a
        // case-only duplicate, HashSet.Add keeps the first spelling.
        foreach (string item in (text ?? "").Split(new char[] { ',', ';', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = item.Trim();
            if (!string.IsNullOrEmpty(trimmed))
            {
                values.Add(trimmed);
            }
        }
    }

    /// <summary>
    /// Only "received", "receive" or "chequereceived" (after trimming and lowercasing) select
    /// ChequeReceived. Any other input, including null, selects ChequeIssued.
    /// </summary>
    private static string ChequeOptionName(string value)
    {
        string normalized = (value ?? "").Trim().ToLowerInvariant();
        if (normalized == "received" || normalized == "receive" || normalized == "chequereceived") return "ChequeReceived";
        return "ChequeIssued";
    }

    /// <summary>
    /// "all" and the two spellings of cancelled are recognised; every other value, including null,
    /// gives UnCancelled.
    /// </summary>
    private static string CancelledOptionName(string value)
    {
        string normalized = (value ?? "").Trim().ToLowerInvariant();
        if (normalized == "all") return "All";
        if (normalized == "cancelled" || normalized == "canceled") return "Cancelled";
        return "UnCancelled";
    }

    private static System.Collections.Generic.IDictionary<string, object> DataSetResult(string name, System.Data.DataSet dataSet)
    {
        // -1 means no row limit.
        return DataSetResult(name, dataSet, -1);
    }

    /// <summary>
    /// The row fields describe only the first non-empty table, while totalRows counts every table.
    /// Example: with tables A (0 rows), B (7) and C (2), and maxRows 5, the result has rows 7,
    /// returnedRows 5, truncated true and totalRows 9, and "tables" lists all three.
    /// </summary>
    private static System.Collections.Generic.IDictionary<string, object> DataSetResult(string name, System.Data.DataSet dataSet, int maxRows)
    {
        System.Data.DataTable table = FirstDataTable(dataSet);
        System.Collections.Generic.IDictionary<string, object> result = TableResult(name, table, maxRows);
        result["totalRows"] = dataSet == null ? 0 : TotalRows(dataSet);
        result["tables"] = DataSetTableSummaries(dataSet);
        return result;
    }

    /// <summary>
    /// Returns the first table with rows. If every table is empty it returns Tables[0], and with no
    /// tables or a null set it returns null.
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

    private static object[] DataSetTableSummaries(System.Data.DataSet dataSet)
    {
        // A null data set gives an empty summary array rather than null.
        if (dataSet == null) return new object[0];
        System.Collections.Generic.List<object> tables = new System.Collections.Generic.List<object>();
        foreach (System.Data.DataTable table in dataSet.Tables)
        {
            tables.Add(new System.Collections.Generic.Dictionary<string, object>
            {
                { "name", table.TableName },
                { "rows", table.Rows.Count },
                { "columns", TableColumns(table) }
            });
        }
        return tables.ToArray();
    }

    private static System.Collections.Generic.IDictionary<string, object> TableResult(string name, System.Data.DataTable table)
    {
        return TableResult(name, table, -1);
    }

    /// <summary>
    /// maxRows -1 returns every row. Other negative values clamp to 0, so maxRows -3 on 7 rows
    /// gives returnedRows 0 with truncated true. A null table reports 0 rows with empty columns and
    /// data.
    /// </summary>
    private static System.Collections.Generic.IDictionary<string, object> TableResult(string name, System.Data.DataTable table, int maxRows)
    {
        int totalRows = table == null ? 0 : table.Rows.Count;
        int returnedRows = maxRows == -1 ? totalRows : System.Math.Min(totalRows, System.Math.Max(0, maxRows));
        System.Collections.Generic.Dictionary<string, object> result = new System.Collections.Generic.Dictionary<string, object>
        {
            { "ok", true },
            { "name", name },
            { "rows", totalRows },
            { "returnedRows", returnedRows },
            { "truncated", totalRows > returnedRows },
            { "columns", TableColumns(table) },
            { "data", TableRows(table, returnedRows) }
        };
        if (table != null && table.Rows.Count > 0)
        {
            foreach (System.Data.DataColumn column in table.Columns)
            {
                // For these listed columns, row 0's value is copied as "first"+name, for example
                // firstDocNo. Convert.ToString is called without a culture, so the text follows
                // the current culture.
                if (column.ColumnName == "AccNo" || column.ColumnName == "CompanyName" || column.ColumnName == "ItemCode" || column.ColumnName == "PackageCode" || column.ColumnName == "Location" || column.ColumnName == "Description" || column.ColumnName == "DocNo" || column.ColumnName == "DocKey" || column.ColumnName == "DocDate" || column.ColumnName == "DebtorCode" || column.ColumnName == "CreditorCode")
                {
                    result["first" + column.ColumnName] = System.Convert.ToString(table.Rows[0][column]);
                }
            }
        }
        return result;
    }

    private static object[] TableColumns(System.Data.DataTable table)
    {
        if (table == null) return new object[0];
        System.Collections.Generic.List<object> columns = new System.Collections.Generic.List<object>();
        foreach (System.Data.DataColumn column in table.Columns)
        {
            columns.Add(column.ColumnName);
        }
        return columns.ToArray();
    }

    /// <summary>
    /// Returns nothing when maxRows is 0 or less, so TableResult passes the resolved returnedRows,
    /// never -1. Values go through JsonValue, so numbers and bools keep their types, unlike the
    /// all-text rows of AddLineItems.
    /// </summary>
    private static object[] TableRows(System.Data.DataTable table, int maxRows)
    {
        if (table == null || maxRows <= 0) return new object[0];
        System.Collections.Generic.List<object> rows = new System.Collections.Generic.List<object>();
        for (int r = 0; r < table.Rows.Count && r < maxRows; r++)
        {
            System.Data.DataRow row = table.Rows[r];
            System.Collections.Generic.Dictionary<string, object> item = new System.Collections.Generic.Dictionary<string, object>();
            foreach (System.Data.DataColumn column in table.Columns)
            {
                item[column.ColumnName] = JsonValue(row[column]);
            }
            rows.Add(item);
        }
        return rows.ToArray();
    }
}
