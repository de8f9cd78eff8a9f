/*
 * Holds small result records that pack the outcome of a write check into string-keyed
 * dictionaries, and a table of general maintenance specs that map command names to columns, SQL
 * and SDK member names. ForCommand scans the static Specs array and returns the first spec whose
 * list, get, create or update command equals the requested name. The get command is not stored; it
 * is derived from the list command each time. The static factories build read-only specs,
 * SDK-backed specs and terms table specs, sharing common description field lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Security.Cryptography;

internal sealed partial class TelroNexSdkClient
{
    private sealed partial class ReceiptPaymentBankCashSelection
    {
        /// <summary>
        /// Exposes the fc backing field; the private setter means only this class can replace the
        /// array.
        /// </summary>
        public object[] AccountNos
        {
            get { return fc; }
            private set { fc = value; }
        }

        /// <summary>
        /// Exposes the fd backing field; only this class can assign it.
        /// </summary>
        public string Summary
        {
            get { return fd; }
            private set { fd = value; }
        }
    }

    /// <summary>
    /// Records one expected property value for a command so it can later be reported next to the
    /// value actually read back.
    /// </summary>
    private sealed class ArapMasterWrite
    {
        /// <summary>
        /// Never null after construction, so ToResult always reports an array.
        /// </summary>
        private readonly string[] candidateProperties;

        public ArapMasterWrite(string commandName, string expectedValue, string propertyName, string[] candidateProperties)
        {
            CommandName = commandName;
            ExpectedValue = expectedValue;
            PropertyName = propertyName;
            this.candidateProperties = candidateProperties ?? new string[0];
        }

        public string CommandName { get; private set; }
        public string ExpectedValue { get; private set; }
        public string PropertyName { get; private set; }

        /// <summary>
        /// The actual value is passed in only at check time, so one instance can be reported
        /// against whatever was read back.
        /// </summary>
        public IDictionary<string, object> ToResult(string actual)
        {
            return new Dictionary<string, object>
            {
                { "commandName", CommandName },
                { "expected", ExpectedValue },
                { "propertyName", PropertyName },
                { "actual", actual },
                { "candidateProperties", candidateProperties }
            };
        }
    }

    /// <summary>
    /// Describes one child record write; whether the child was found is supplied only when the
    /// result is built.
    /// </summary>
    private sealed class ArapMasterChildWrite
    {
        public ArapMasterChildWrite(string kind, string key, string value, bool attempted, string reason)
        {
            Kind = kind;
            Key = key;
            Value = value;
            Attempted = attempted;
            Reason = reason;
        }

        public string Kind { get; private set; }
        public string Key { get; private set; }
        public string Value { get; private set; }
        public bool Attempted { get; private set; }
        public string Reason { get; private set; }

        /// <summary>
        /// Keys are camelCase and fixed, so consumers of the dictionary rely on these exact
        /// spellings.
        /// </summary>
        public IDictionary<string, object> ToResult(bool found)
        {
            return new Dictionary<string, object>
            {
                { "kind", Kind },
                { "key", Key },
                { "value", Value },
                { "attempted", Attempted },
                { "found", found },
                { "reason", Reason }
            };
        }
    }

    /// <summary>
    /// Describes one item child row write and the table, key column and verify column used to look
    /// it back up.
    /// </summary>
    private sealed class ItemChildWrite
    {
        /// <summary>
        /// Chooses the table and key column from kind with a case-sensitive match: "uoms" gives
        /// ItemUomTable and UOM; any other value, including "UOMs" or null, gives ItemSubCodeTable
        /// and SubCode.
        /// </summary>
        public ItemChildWrite(string kind, string key, string verifyColumn, string expectedValue, bool attempted, string reason)
            : this(kind, kind == "uoms" ? "ItemUomTable" : "ItemSubCodeTable", kind == "uoms" ? "UOM" : "SubCode", key, verifyColumn, expectedValue, attempted, reason)
        {
        }

        public ItemChildWrite(string kind, string tableName, string keyColumn, string key, string verifyColumn, string expectedValue, bool attempted, string reason)
        {
            Kind = kind;
            TableName = tableName;
            KeyColumn = keyColumn;
            Key = key;
            VerifyColumn = verifyColumn;
            ExpectedValue = expectedValue;
            Attempted = attempted;
            Reason = reason;
        }

        public string Kind { get; private set; }
        public string TableName { get; private set; }
        public string KeyColumn { get; private set; }
        public string Key { get; private set; }
        public string VerifyColumn { get; private set; }
        public string ExpectedValue { get; private set; }
        public bool Attempted { get; private set; }
        public string Reason { get; private set; }

        /// <summary>
        /// Found and actual come from the later lookup, while the rest echoes what was recorded at
        /// write time.
        /// </summary>
        public IDictionary<string, object> ToResult(bool found, string actual)
        {
            return new Dictionary<string, object>
            {
                { "kind", Kind },
                { "tableName", TableName },
                { "keyColumn", KeyColumn },
                { "key", Key },
                { "verifyColumn", VerifyColumn },
                { "expected", ExpectedValue },
                { "actual", actual },
                { "attempted", Attempted },
                { "found", found },
                { "reason", Reason }
            };
        }
    }

    /// <summary>
    /// Maps one table column to the input names that may carry its value.
    /// </summary>
    private sealed class GeneralMaintenanceFieldSpec
    {
        public string ColumnName;
        public string[] CommandNames;

        /// <summary>
        /// The params list lets one column accept several names, for example Desc2 with "desc2" or
        /// "description2".
        /// </summary>
        public static GeneralMaintenanceFieldSpec Field(string columnName, params string[] commandNames)
        {
            return new GeneralMaintenanceFieldSpec
            {
                ColumnName = columnName,
                CommandNames = commandNames
            };
        }
    }

    private sealed partial class GeneralMaintenanceSpec
    {
        /// <summary>
        /// Scanned in order by ForCommand, so where two specs share a command name the earlier one
        /// wins.
        /// </summary>
        private static readonly GeneralMaintenanceSpec[] Specs;

        public string ListCommand;
        public string CreateCommand;
        public string UpdateCommand;
        public string ResultName;
        public string CommandTypeName;
        public string LoadMethodName;
        public string NewMethodName;
        public string GetMethodName;
        public string SaveMethodName;
        public string TablePropertyName;
        public string CodeColumnName;
        public string[] CodeCommandNames;
        public GeneralMaintenanceFieldSpec[] Fields;
        /// <summary>
        /// Set by the read-only and terms factories; Sdk specs leave it null.
        /// </summary>
        public string ReadSql;
        public bool IsProject;
        public bool IsReadOnly;
        /// <summary>
        /// Marks specs built by TermsSdk, which edit rows of a DataTableTerms table rather than
        /// single records.
        /// </summary>
        public bool IsTableMaintenance;

        /// <summary>
        /// Compares with ==, so matching is ordinal and case-sensitive; returns null when no spec
        /// claims the name.
        /// </summary>
        public static GeneralMaintenanceSpec ForCommand(string commandType)
        {
            foreach (var spec in Specs)
            {
                if (spec.ListCommand == commandType || spec.GetCommand() == commandType || spec.CreateCommand == commandType || spec.UpdateCommand == commandType)
                {
                    return spec;
                }
            }

            return null;
        }

        /// <summary>
        /// Recomputed on every call, including once per spec inside ForCommand.
        /// </summary>
        public string GetCommand()
        {
            return ToGetCommand(ListCommand);
        }

        /// <summary>
        /// Strips the "list-general-" prefix ignoring case, turns the plural into a singular, then
        /// adds "get-general-".
        /// </summary>
        private static string ToGetCommand(string listCommand)
        {
            var singular = listCommand.StartsWith("list-general-", StringComparison.OrdinalIgnoreCase) ? listCommand.Substring("list-general-".Length) : listCommand;

            string resourceName;
            // Example: "list-general-currencies" becomes "currencies", then "currency", giving
            // "get-general-currency".
            if (singular.EndsWith("ies", StringComparison.OrdinalIgnoreCase))
            {
                resourceName = singular.Substring(0, singular.Length - 3) + "y";
            }
            else if (singular.EndsWith("sses", StringComparison.OrdinalIgnoreCase))
            {
                resourceName = singular.Substring(0, singular.Length - 2);
            }
            else if (singular.EndsWith("s", StringComparison.OrdinalIgnoreCase))
            {
                resourceName = singular.Substring(0, singular.Length - 1);
            }
            else
            {
                resourceName = singular;
            }

            return "get-general-" + resourceName;
        }

        /// <summary>
        /// Leaves create, update and all SDK member names null, so ForCommand can only select such
        /// a spec by its list or get command.
        /// </summary>
        private static GeneralMaintenanceSpec ReadOnly(string listCommand, string resultName, string codeColumnName, string[] codeCommandNames, string sql)
        {
            return new GeneralMaintenanceSpec
            {
                ListCommand = listCommand,
                ResultName = resultName,
                ReadSql = sql,
                IsReadOnly = true,
                Fields = new GeneralMaintenanceFieldSpec[] { },
                CodeColumnName = codeColumnName,
                CodeCommandNames = codeCommandNames
            };
        }

        /// <summary>
        /// Calls with a trailing field list bind here and get IsProject false; passing a bool
        /// before the fields selects the other overload.
        /// </summary>
        private static GeneralMaintenanceSpec Sdk(string listCommand, string createCommand, string updateCommand, string resultName, string commandTypeName, string loadMethodName, string newMethodName, string getMethodName, string saveMethodName, string tablePropertyName, string codeColumnName, string[] codeCommandNames, params GeneralMaintenanceFieldSpec[] fields)
        {
            return Sdk(listCommand, createCommand, updateCommand, resultName, commandTypeName, loadMethodName, newMethodName, getMethodName, saveMethodName, tablePropertyName, codeColumnName, codeCommandNames, false, fields);
        }

        private static GeneralMaintenanceSpec Sdk(string listCommand, string createCommand, string updateCommand, string resultName, string commandTypeName, string loadMethodName, string newMethodName, string getMethodName, string saveMethodName, string tablePropertyName, string codeColumnName, string[] codeCommandNames, bool isProject, params GeneralMaintenanceFieldSpec[] fields)
        {
            return new GeneralMaintenanceSpec
            {
                ListCommand = listCommand,
                CreateCommand = createCommand,
                UpdateCommand = updateCommand,
                ResultName = resultName,
                CommandTypeName = commandTypeName,
                LoadMethodName = loadMethodName,
                NewMethodName = newMethodName,
                GetMethodName = getMethodName,
                SaveMethodName = saveMethodName,
                TablePropertyName = tablePropertyName,
                CodeColumnName = codeColumnName,
                CodeCommandNames = codeCommandNames,
                Fields = fields,
                IsProject = isProject,
                IsReadOnly = false
            };
        }

        /// <summary>
        /// Fixes the terms maintenance type, its Load and Save methods and the DataTableTerms
        /// property; no new or get method is set, and ReadSql supplies the read query.
        /// </summary>
        private static GeneralMaintenanceSpec TermsSdk(string listCommand, string createCommand, string updateCommand, string resultName, string codeColumnName, string[] codeCommandNames, string sql, params GeneralMaintenanceFieldSpec[] fields)
        {
            return new GeneralMaintenanceSpec
            {
                ListCommand = listCommand,
                CreateCommand = createCommand,
                UpdateCommand = updateCommand,
                ResultName = resultName,
                CommandTypeName = "TelroNex.GeneralMaint.Terms.TermsMaintenance",
                LoadMethodName = "Load",
                SaveMethodName = "Save",
                TablePropertyName = "DataTableTerms",
                CodeColumnName = codeColumnName,
                CodeCommandNames = codeCommandNames,
                Fields = fields,
                ReadSql = sql,
                IsReadOnly = false,
                IsTableMaintenance = true
            };
        }

        /// <summary>
        /// Returns a fresh array on every call, so specs built from it never share one array
        /// instance.
        /// </summary>
        private static GeneralMaintenanceFieldSpec[] CommonDescriptionFields()
        {
            return new[]
            {
                GeneralMaintenanceFieldSpec.Field("Description", "description"),
                GeneralMaintenanceFieldSpec.Field("Desc2", "desc2", "description2"),
                GeneralMaintenanceFieldSpec.Field("IsActive", "isActive")
            };
        }

        /// <summary>
        /// Same fields as CommonDescriptionFields plus Signature, again as a new array each call.
        /// </summary>
        private static GeneralMaintenanceFieldSpec[] CommonDescriptionFieldsWithSignature()
        {
            return new[]
            {
                GeneralMaintenanceFieldSpec.Field("Description", "description"),
                GeneralMaintenanceFieldSpec.Field("Desc2", "desc2", "description2"),
                GeneralMaintenanceFieldSpec.Field("IsActive", "isActive"),
                GeneralMaintenanceFieldSpec.Field("Signature", "signature")
            };
        }
    }
}
