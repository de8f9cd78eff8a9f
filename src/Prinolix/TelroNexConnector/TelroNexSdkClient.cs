/*
 * Writes item child rows, user-defined fields and general maintenance records into TelroNex SDK
 * objects through reflection, and reads them back to check the result. The item apply methods turn
 * each entry of a command list into a row of a DataTable exposed by the item, and record every
 * outcome as an ItemChildWrite. VerifyItemChildRows later walks that same list, looking rows up by
 * key column or reading UDFs through the entity's Item indexer, and compares values with
 * ValuesMatch. The UDF writes share ApplyUdfWritesCore, which reports each field through a
 * recorder delegate so the item, ArapMasterChildWrite and throwing callers can each handle
 * outcomes their own way. New item child rows draw keys from a static seed guarded by a lock, and
 * SaveGeneralMaintenance loads or creates a record, fills its row from spec-driven command fields,
 * and saves it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Prinolix.TelroNexConnector
{
    internal sealed partial class TelroNexSdkClient
    {
        /// <summary>
        /// Appends one new row to the item's ItemOpeningBalance table for every entry in the
        /// command's openingBalances list, and records one ItemChildWrite per entry whether it
        /// succeeded or not. Rows are never matched against existing ones, so two entries with the
        /// same location yield two rows. An empty or absent list records nothing.
        /// </summary>
        private static void ApplyItemOpeningBalanceRows(object item, IDictionary<string, object> command, IList<ItemChildWrite> writes, string itemCode)
        {
            var table = GetProperty(item, "ItemOpeningBalance") as DataTable;
            foreach (var row in CommandObjectList(command, "openingBalances"))
            {
                // The null check sits inside the loop so that each requested entry gets its own
                // failed write. With no entries nothing is recorded, even when the table is
                // missing.
                if (table == null)
                {
                    writes.Add(new ItemChildWrite("openingBalances", "ItemOpeningBalance", "Location", "", "", "", false, "ItemOpeningBalance not exposed by TelroNex DLL."));
                    continue;
                }

                var location = ObjectText(row, "location");
                // A blank location skips only this entry, so one bad entry does not stop the later
                // ones.
                if (string.IsNullOrWhiteSpace(location))
                {
                    writes.Add(new ItemChildWrite("openingBalances", "ItemOpeningBalance", "Location", "", "", "", false, "location is required."));
                    continue;
                }

                // Each row gets a fresh temporary key from NewItemTemporaryKey and a new Guid, and
                // Seq is fixed at 1. The optional columns are filled only when the entry supplies
                // one of the listed names.
                DataRow dataRow = table.NewRow();
                SetTableValue(dataRow, "ItemOpeningKey", NewItemTemporaryKey());
                SetTableValue(dataRow, "ItemCode", itemCode);
                SetTableValue(dataRow, "UOM", ObjectText(row, "uom", "UOM"));
                SetTableValue(dataRow, "Location", location);
                SetRowValueIfPresent(dataRow, row, "BatchNo", "batchNo");
                SetTableValue(dataRow, "Seq", 1);
                SetRowValueIfPresent(dataRow, row, "Qty", "qty");
                SetRowValueIfPresent(dataRow, row, "Cost", "cost", "unitCost");
                SetTableValue(dataRow, "LastUpdate", 0);
                SetTableValue(dataRow, "Guid", Guid.NewGuid());
                SetRowValueIfPresent(dataRow, row, "ProjNo", "project", "projNo", "projectNo");
                SetRowValueIfPresent(dataRow, row, "DeptNo", "department", "deptNo");
                SetRowValueIfPresent(dataRow, row, "DocDate", "docDate");
                table.Rows.Add(dataRow);
                // The write records Location as both the lookup column and the checked column, so
                // VerifyItemChildRows passes when a row with this location exists in the table.
                writes.Add(new ItemChildWrite("openingBalances", "ItemOpeningBalance", "Location", location, "Location", location, true, ""));
            }
        }

        /// <summary>
        /// Upserts BOM components into ItemBOMTable, keyed by SubItemCode. An entry whose code
        /// already has a row updates that row; otherwise a new row is added. The component code is
        /// read from subItemCode, componentItemCode or itemCode.
        /// </summary>
        private static void ApplyItemBomChildRows(object item, IDictionary<string, object> command, IList<ItemChildWrite> writes, string itemCode)
        {
            var table = GetProperty(item, "ItemBOMTable") as DataTable;
            foreach (var row in CommandObjectList(command, "bomRows"))
            {
                if (table == null)
                {
                    writes.Add(new ItemChildWrite("bomRows", "ItemBOMTable", "SubItemCode", "", "", "", false, "ItemBOMTable not exposed by TelroNex DLL."));
                    continue;
                }

                var subItemCode = ObjectText(row, "subItemCode", "componentItemCode", "itemCode");
                if (string.IsNullOrWhiteSpace(subItemCode))
                {
                    writes.Add(new ItemChildWrite("bomRows", "ItemBOMTable", "SubItemCode", "", "", "", false, "subItemCode is required."));
                    continue;
                }

                var dataRow = FindRowByText(table, new[] { "SubItemCode" }, subItemCode) ?? table.NewRow();
                // A row from NewRow stays Detached until it is added, which tells a fresh row from
                // one found in the table. Only fresh rows get a temporary key; existing rows keep
                // the key they have.
                var isNewRow = dataRow.RowState == DataRowState.Detached;
                if (isNewRow)
                {
                    SetTableValue(dataRow, "ItemBOMKey", NewItemTemporaryKey());
                }

                SetTableValue(dataRow, "ItemCode", itemCode);
                SetTableValue(dataRow, "SubItemCode", subItemCode);
                SetRowValueIfPresent(dataRow, row, "Qty", "qty");
                SetRowValueIfPresent(dataRow, row, "OverheadCost", "overheadCost");
                SetRowValueIfPresent(dataRow, row, "Seq", "seq");
                SetRowValueIfPresent(dataRow, row, "CostFraction", "costFraction");
                SetRowValueIfPresent(dataRow, row, "ItemSubCodeDesc", "description", "itemSubCodeDesc");
                // Found rows already belong to the table, and adding them again would throw, so
                // only a new row is added, after all its values are set.
                if (isNewRow)
                {
                    table.Rows.Add(dataRow);
                }

                writes.Add(new ItemChildWrite("bomRows", "ItemBOMTable", "SubItemCode", subItemCode, "SubItemCode", subItemCode, true, ""));
            }
        }

        /// <summary>
        /// Upserts replacement items keyed by ReplacementItemCode in the same way as the BOM rows.
        /// New rows here get AutoKey -1 instead of a key from NewItemTemporaryKey.
        /// </summary>
        private static void ApplyItemReplacementRows(object item, IDictionary<string, object> command, IList<ItemChildWrite> writes, string itemCode)
        {
            var table = GetProperty(item, "ItemReplacementTable") as DataTable;
            foreach (var row in CommandObjectList(command, "replacements"))
            {
                if (table == null)
                {
                    writes.Add(new ItemChildWrite("replacements", "ItemReplacementTable", "ReplacementItemCode", "", "", "", false, "ItemReplacementTable not exposed by TelroNex DLL."));
                    continue;
                }

                var replacementItemCode = ObjectText(row, "replacementItemCode", "itemCode");
                if (string.IsNullOrWhiteSpace(replacementItemCode))
                {
                    writes.Add(new ItemChildWrite("replacements", "ItemReplacementTable", "ReplacementItemCode", "", "", "", false, "replacementItemCode is required."));
                    continue;
                }

                var dataRow = FindRowByText(table, new[] { "ReplacementItemCode" }, replacementItemCode) ?? table.NewRow();
                var isNewRow = dataRow.RowState == DataRowState.Detached;
                SetTableValue(dataRow, "ItemCode", itemCode);
                SetTableValue(dataRow, "ReplacementItemCode", replacementItemCode);
                SetRowValueIfPresent(dataRow, row, "ReplacementDegree", "replacementDegree", "degree");
                SetRowValueIfPresent(dataRow, row, "Note", "note", "remark");
                if (isNewRow)
                {
                    SetTableValue(dataRow, "AutoKey", -1L);
                    table.Rows.Add(dataRow);
                }

                writes.Add(new ItemChildWrite("replacements", "ItemReplacementTable", "ReplacementItemCode", replacementItemCode, "ReplacementItemCode", replacementItemCode, true, ""));
            }
        }

        /// <summary>
        /// Hands out temporary item keys by decrementing the shared itemTemporaryKeySeed under
        /// ItemTemporaryKeyLock, so each call returns one less than the call before: a seed of -5
        /// yields -6, then -7. The lock keeps two concurrent callers here from reading the same
        /// value.
        /// </summary>
        private static long NewItemTemporaryKey()
        {
            lock (ItemTemporaryKeyLock)
            {
                itemTemporaryKeySeed--;
                return itemTemporaryKeySeed;
            }
        }

        /// <summary>
        /// Re-checks each recorded write against the item and sorts its result into verified or
        /// failed. The returned "ok" is true only when nothing failed, which includes an empty
        /// writes list.
        /// </summary>
        private static IDictionary<string, object> VerifyItemChildRows(object item, IList<ItemChildWrite> writes)
        {
            var verified = new List<object>();
            var failed = new List<object>();
            foreach (var write in writes)
            {
                // Writes that were never attempted fail at once with an empty actual value, and
                // nothing is read back for them.
                if (!write.Attempted)
                {
                    failed.Add(write.ToResult(false, ""));
                    continue;
                }

                // Only the exact kind "userDefinedFields" is read through the entity's UDF
                // indexer. Row UDF checks added by AddDataRowUdfVerifications carry a suffixed
                // kind such as "bomRows.userDefinedFields", so they take the table path below.
                if (write.Kind == "userDefinedFields")
                {
                    var actual = GetUdfValue(item, write.Key);
                    var ok = ValuesMatch(write.ExpectedValue, actual);
                    if (ok)
                    {
                        verified.Add(write.ToResult(true, actual));
                    }
                    else
                    {
                        failed.Add(write.ToResult(false, actual));
                    }
                    continue;
                }

                // The row is found by KeyColumn and Key, and a missing table or row fails the
                // write. If the verify column is empty or is not in the table, finding the row is
                // enough to pass.
                var table = GetProperty(item, write.TableName) as DataTable;
                var dataRow = table == null ? null : FindRowByText(table, new[] { write.KeyColumn }, write.Key);
                var actualText = "";
                var rowOk = dataRow != null;
                if (rowOk && !string.IsNullOrEmpty(write.VerifyColumn) && table.Columns.Contains(write.VerifyColumn))
                {
                    actualText = System.Convert.ToString(dataRow[write.VerifyColumn], CultureInfo.InvariantCulture);
                    rowOk = ValuesMatch(write.ExpectedValue, actualText);
                }

                if (rowOk)
                {
                    verified.Add(write.ToResult(true, actualText));
                }
                else
                {
                    failed.Add(write.ToResult(false, actualText));
                }
            }

            return new Dictionary<string, object>
            {
                { "ok", failed.Count == 0 },
                { "verified", verified },
                { "failed", failed }
            };
        }

        /// <summary>
        /// Compares an expected value with what was read back, and an empty expected value always
        /// passes. When both sides parse as invariant decimals they compare as numbers, so "1.50"
        /// matches "1.5" and, under NumberStyles.Any, "1,000" matches "1000". Otherwise it falls
        /// back to an ordinal text compare that ignores case, where "abc" matches "ABC".
        /// </summary>
        private static bool ValuesMatch(string expected, string actual)
        {
            if (string.IsNullOrEmpty(expected))
            {
                return true;
            }

            decimal expectedDecimal;
            decimal actualDecimal;
            if (
                decimal.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out expectedDecimal)
                && decimal.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out actualDecimal))
            {
                return expectedDecimal == actualDecimal;
            }

            return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records UDF writes for items. An absent or null command key records nothing, and a value
        /// that is not an object records one failed write keyed by the command key. Otherwise each
        /// field goes through ApplyUdfWritesCore, and each outcome becomes one ItemChildWrite with
        /// no verify column.
        /// </summary>
        private static void ApplyUdfWrites(object entity, IDictionary<string, object> command, IList<ItemChildWrite> writes, string commandKey)
        {
            object values;
            if (!command.TryGetValue(commandKey, out values) || values == null)
            {
                return;
            }

            var udfValues = values as IDictionary<string, object>;
            if (udfValues == null)
            {
                writes.Add(new ItemChildWrite("userDefinedFields", "UDF", "Field", commandKey, "", "", false, "userDefinedFields must be an object."));
                return;
            }

            ApplyUdfWritesCore(entity, udfValues, (fieldName, expectedValue, attempted, error) =>
                writes.Add(new ItemChildWrite("userDefinedFields", "UDF", "Field", fieldName, "", expectedValue, attempted, error)));
        }

        /// <summary>
        /// Follows the same flow as the item overload but records ArapMasterChildWrite entries.
        /// Only the recording differs; the writing itself is done in ApplyUdfWritesCore.
        /// </summary>
        private static void ApplyUdfWrites(object entity, IDictionary<string, object> command, IList<ArapMasterChildWrite> writes, string commandKey)
        {
            object values;
            if (!command.TryGetValue(commandKey, out values) || values == null)
            {
                return;
            }

            var udfValues = values as IDictionary<string, object>;
            if (udfValues == null)
            {
                writes.Add(new ArapMasterChildWrite("userDefinedFields", commandKey, "", false, "userDefinedFields must be an object."));
                return;
            }

            ApplyUdfWritesCore(entity, udfValues, (fieldName, expectedValue, attempted, error) =>
                writes.Add(new ArapMasterChildWrite("userDefinedFields", fieldName, expectedValue, attempted, error)));
        }

        /// <summary>
        /// Writes each field through the public instance Item indexer of the entity's UDF object,
        /// using reflection, and reports every field to the recorder, attempted or not. If the UDF
        /// property or a writable indexer is missing, every field is reported as not attempted with
        /// the same reason.
        /// </summary>
        private static void ApplyUdfWritesCore(object entity, IDictionary<string, object> fields, UdfWriteRecorder recorder)
        {
            var udf = GetProperty(entity, "UDF");
            if (udf == null)
            {
                foreach (var item in fields)
                {
                    recorder(item.Key, System.Convert.ToString(item.Value, CultureInfo.InvariantCulture), false, "UDF property not exposed by TelroNex DLL.");
                }

                return;
            }

            var indexer = udf.GetType().GetProperty("Item", BindingFlags.Public | BindingFlags.Instance);
            if (indexer == null || !indexer.CanWrite)
            {
                foreach (var item in fields)
                {
                    recorder(item.Key, System.Convert.ToString(item.Value, CultureInfo.InvariantCulture), false, "UDF indexer is not writable.");
                }

                return;
            }

            foreach (var item in fields)
            {
                var expectedValue = System.Convert.ToString(item.Value, CultureInfo.InvariantCulture);
                // Each field is set inside its own try, so a rejected field is reported and the
                // loop goes on to the remaining fields.
                try
                {
                    indexer.SetValue(udf, item.Value, new object[] { item.Key });
                    recorder(item.Key, expectedValue, true, "");
                }
                catch (Exception ex)
                {
                    // Reflection wraps setter exceptions in TargetInvocationException, so the
                    // innermost message is the one that states the real reason.
                    recorder(item.Key, expectedValue, false, ExceptionRootMessage(ex));
                }
            }
        }

        /// <summary>
        /// A strict form of the UDF write, used where a partial write must stop the operation. A
        /// userDefinedFields value that is not an object, or any field that was not written, throws
        /// one InvalidOperationException. With context "Item" and two failing fields, the message
        /// reads "Item UDF write failed: A: reason; B: reason".
        /// </summary>
        private static void ApplyObjectUdfValuesOrThrow(object entity, IDictionary<string, object> source, string context)
        {
            object values;
            if (!source.TryGetValue("userDefinedFields", out values) || values == null)
            {
                return;
            }

            var udfValues = values as IDictionary<string, object>;
            if (udfValues == null)
            {
                throw new InvalidOperationException(context + " userDefinedFields must be an object.");
            }

            var failures = new List<string>();
            ApplyUdfWritesCore(entity, udfValues, (fieldName, expectedValue, attempted, error) =>
            {
                if (!attempted)
                {
                    failures.Add(fieldName + ": " + error);
                }
            });

            if (failures.Count > 0)
            {
                throw new InvalidOperationException(context + " UDF write failed: " + string.Join("; ", failures.ToArray()));
            }
        }

        /// <summary>
        /// Puts UDF values straight into DataRow columns that carry a UDF_ prefix: key "Color" goes
        /// to column "UDF_Color", while "udf_Color" is used as given. Unlike ApplyUdfWrites, a
        /// value that is not an object is ignored and nothing is recorded.
        /// </summary>
        private static void ApplyDataRowUdfValues(DataRow row, IDictionary<string, object> source)
        {
            object values;
            if (!source.TryGetValue("userDefinedFields", out values) || values == null)
            {
                return;
            }

            var udfValues = values as IDictionary<string, object>;
            if (udfValues == null)
            {
                return;
            }

            foreach (var item in udfValues)
            {
                var columnName = item.Key.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase) ? item.Key : "UDF_" + item.Key;
                SetTableValue(row, columnName, item.Value);
            }
        }

        /// <summary>
        /// Adds one verification write per requested UDF, using the same prefix rule as
        /// ApplyDataRowUdfValues so the checked column is the one that was written. Each write is
        /// marked attempted, and its kind gets a ".userDefinedFields" suffix, which makes
        /// VerifyItemChildRows check the row column rather than the UDF indexer.
        /// </summary>
        private static void AddDataRowUdfVerifications(IList<ItemChildWrite> writes, string kind, string tableName, string keyColumn, string key, IDictionary<string, object> source)
        {
            object values;
            if (!source.TryGetValue("userDefinedFields", out values) || values == null)
            {
                return;
            }

            var udfValues = values as IDictionary<string, object>;
            if (udfValues == null)
            {
                return;
            }

            foreach (var item in udfValues)
            {
                var columnName = item.Key.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase) ? item.Key : "UDF_" + item.Key;
                var expectedValue = System.Convert.ToString(item.Value, CultureInfo.InvariantCulture);
                writes.Add(new ItemChildWrite(kind + ".userDefinedFields", tableName, keyColumn, key, columnName, expectedValue, true, ""));
            }
        }

        /// <summary>
        /// Reads one UDF through the Item indexer and returns it as invariant text. A missing UDF
        /// object, an unreadable indexer or any exception yields "", which ValuesMatch counts as a
        /// mismatch unless nothing was expected.
        /// </summary>
        private static string GetUdfValue(object entity, string fieldName)
        {
            var udf = GetProperty(entity, "UDF");
            if (udf == null)
            {
                return "";
            }

            var indexer = udf.GetType().GetProperty("Item", BindingFlags.Public | BindingFlags.Instance);
            if (indexer == null || !indexer.CanRead)
            {
                return "";
            }

            try
            {
                var value = indexer.GetValue(udf, new object[] { fieldName });
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Echoes back only the UDF names the caller sent, each read fresh from the entity. Keys
        /// are compared without case, so "color" and "Color" in one request collapse into a single
        /// entry.
        /// </summary>
        private static void AddRequestedUdfValues(IDictionary<string, object> result, object entity, IDictionary<string, object> source)
        {
            object values;
            if (!source.TryGetValue("userDefinedFields", out values) || values == null)
            {
                return;
            }

            var udfValues = values as IDictionary<string, object>;
            if (udfValues == null)
            {
                return;
            }

            var output = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in udfValues)
            {
                output[item.Key] = GetUdfValue(entity, item.Key);
            }

            result["userDefinedFields"] = output;
        }

        /// <summary>
        /// Adds every UDF defined for tableName to the result when any of the four include keys
        /// turns the flag on. A blank table name still adds an empty userDefinedFields map and an
        /// empty table name, so callers get both keys whenever the flag is on.
        /// </summary>
        private void AddIncludedUdfValues(IDictionary<string, object> result, object entity, string tableName, IDictionary<string, object> command)
        {
            if (!CommandBool(command, false, "includeUdf", "includeUDF", "includeUserDefinedFields", "includeUserDefined"))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(tableName))
            {
                result["userDefinedFields"] = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                result["userDefinedFieldTable"] = "";
                return;
            }

            var names = UdfFieldNames(tableName);
            var output = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                output[name] = GetUdfValue(entity, name);
            }

            result["userDefinedFieldTable"] = tableName;
            result["userDefinedFields"] = output;
        }

        /// <summary>
        /// Lists the UDF field names defined for a table by calling GetUDF(string) on the UDF data
        /// access object through reflection. Each row's name is taken by FirstTableValue from the
        /// listed candidate columns and loses any UDF_ prefix. Each name is kept once, in
        /// first-seen order, compared without case. A missing method, a result that is not a table,
        /// or any exception gives an empty array.
        /// </summary>
        private string[] UdfFieldNames(string tableName)
        {
            try
            {
                var dataAccess = CreateUdfDataAccess();
                var method = dataAccess.GetType().GetMethod("GetUDF", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                if (method == null)
                {
                    return new string[0];
                }

                var table = Invoke(method, dataAccess, new object[] { tableName }) as DataTable;
                if (table == null)
                {
                    return new string[0];
                }

                var output = new List<string>();
                foreach (DataRow dataRow in table.Rows)
                {
                    var name = FirstTableValue(dataRow, table, "FieldName", "Name", "Field", "ColumnName", "UDFName");
                    name = NormalizeUdfFieldNameForRead(name);
                    if (!string.IsNullOrWhiteSpace(name) && !ContainsIgnoreCase(output, name))
                    {
                        output.Add(name);
                    }
                }

                return output.ToArray();
            }
            catch
            {
                return new string[0];
            }
        }

        /// <summary>
        /// Treats null as empty, trims the name, and drops a leading UDF_ written in any case, so "
        /// udf_Size " becomes "Size".
        /// </summary>
        private static string NormalizeUdfFieldNameForRead(string fieldName)
        {
            fieldName = (fieldName ?? "").Trim();
            return fieldName.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase)
                ? fieldName.Substring(4)
                : fieldName;
        }

        /// <summary>
        /// The first key in keys that the command contains decides the result, even when later keys
        /// are also present. A null command or no matching key returns fallback. For example, with
        /// both includeUdf and includeUDF present, only includeUdf is read.
        /// </summary>
        private static bool CommandBool(IDictionary<string, object> command, bool fallback, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (command != null && command.ContainsKey(key))
                {
                    return ParseBool(Optional(command, key, fallback ? "true" : "false"), fallback);
                }
            }

            return fallback;
        }

        private static bool ContainsIgnoreCase(IEnumerable<string> values, string target)
        {
            foreach (var item in values)
            {
                if (string.Equals(item, target, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks InnerException to the end of the chain and returns that message. For a
        /// TargetInvocationException wrapping an ArgumentException, it returns the
        /// ArgumentException's text.
        /// </summary>
        private static string ExceptionRootMessage(Exception ex)
        {
            var current = ex;
            while (current.InnerException != null)
            {
                current = current.InnerException;
            }

            return current.Message;
        }

        /// <summary>
        /// Builds the maintenance command object for a spec. Project specs are created through the
        /// static Create(ProjectType, session) overload with ProjectType.Project, matched against
        /// the session's runtime type. Every other spec goes through CreateTelroNexCommand.
        /// </summary>
        private object CreateGeneralMaintenanceCommand(GeneralMaintenanceSpec spec)
        {
            var commandType = TelroNexAssemblyLoader.RequireType(spec.CommandTypeName);
            if (spec.IsProject)
            {
                var projectTypeType = TelroNexAssemblyLoader.RequireType("TelroNex.GeneralMaint.Project.ProjectType");
                var create = commandType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { projectTypeType, session.GetType() }, null);
                if (create == null) throw new MissingMethodException(commandType.FullName, "Create(ProjectType,UserSession)");
                return Invoke(create, null, Enum.Parse(projectTypeType, "Project"), session);
            }

            return CreateTelroNexCommand(commandType);
        }

        /// <summary>
        /// Creates or updates one general maintenance record and returns a summary that holds the
        /// saved row. Table maintenance specs are handed off whole to SaveGeneralMaintenanceTable.
        /// For other specs the record comes from the spec's get method on update, or from its new
        /// method on create, and then its row is filled and saved.
        /// </summary>
        private IDictionary<string, object> SaveGeneralMaintenance(GeneralMaintenanceSpec spec, IDictionary<string, object> command, bool update)
        {
            if (spec.IsTableMaintenance)
            {
                return SaveGeneralMaintenanceTable(spec, command, update);
            }

            var commandInstance = CreateGeneralMaintenanceCommand(spec);
            // The code is required in both modes: on update it selects the record, and on create
            // it is written to the code column.
            var code = RequiredAny(command, spec.CodeCommandNames);
            object result;
            if (update)
            {
                var get = commandInstance.GetType().GetMethod(spec.GetMethodName, BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                if (get == null) throw new MissingMethodException(commandInstance.GetType().FullName, spec.GetMethodName + "(string)");
                result = Invoke(get, commandInstance, code);
                // A null from the get method means no record has this code, and the update stops
                // before any field is written.
                if (result == null) throw new InvalidOperationException(spec.ResultName + " record was not found: " + code);
            }
            else if (spec.IsProject)
            {
                var levelType = TelroNexAssemblyLoader.RequireType("TelroNex.GeneralMaint.Project.ProjectLevel");
                var method = commandInstance.GetType().GetMethod(spec.NewMethodName, BindingFlags.Public | BindingFlags.Instance, null, new[] { levelType, typeof(string) }, null);
                if (method == null) throw new MissingMethodException(commandInstance.GetType().FullName, spec.NewMethodName + "(ProjectLevel,string)");
                var parentProjectNo = OptionalAny(command, new[] { "parentProjectNo", "parentProjNo", "parentCode" }, "");
                // A project with no parent is created at the Top level, and one with a parent at
                // the Sub level. The parent number is read from parentProjectNo, parentProjNo or
                // parentCode.
                result = Invoke(method, commandInstance, Enum.Parse(levelType, string.IsNullOrEmpty(parentProjectNo) ? "Top" : "Sub"), parentProjectNo);
            }
            else
            {
                var method = commandInstance.GetType().GetMethod(spec.NewMethodName, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (method == null) throw new MissingMethodException(commandInstance.GetType().FullName, spec.NewMethodName + "()");
                result = Invoke(method, commandInstance, null);
            }

            var dataRow = GeneralMaintenanceRow(result, spec);
            // The code column is written only on create. On update the stored code keeps its case
            // and spacing.
            if (!update) SetGeneralMaintenanceColumn(dataRow, spec.CodeColumnName, code);
            // Only fields present in the command are written, so on update any column the command
            // leaves out keeps its stored value.
            foreach (var field in spec.Fields)
            {
                object value;
                if (TryCommandValue(command, field.CommandNames, out value))
                {
                    SetGeneralMaintenanceColumn(dataRow, field.ColumnName, value);
                }
            }

            // Defaults, then UDF columns, then native master fields are applied after the explicit
            // fields and before the save.
            ApplyGeneralMaintenanceDefaults(spec, dataRow, update);
            ApplyDataRowUdfValues(dataRow, command);
            ApplyNativeMasterFields(result, command);

            // A save method on the command that takes one argument is called with the record. Any
            // other shape, or no such method at all, falls back to calling Save() on the record
            // itself.
            var saveMethod = commandInstance.GetType().GetMethod(spec.SaveMethodName, BindingFlags.Public | BindingFlags.Instance);
            if (saveMethod != null && saveMethod.GetParameters().Length == 1)
            {
                Invoke(saveMethod, commandInstance, result);
            }
            else
            {
                InvokeNoArg(result, "Save");
            }

            // The data entry is the row as RowObject renders it after the save, and code echoes
            // the value taken from the request.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "name", spec.ResultName },
                { "saved", true },
                { "updated", update },
                { "code", code },
                { "codeField", spec.CodeColumnName },
                { "data", RowObject(dataRow) }
            };
        }
    }
}
