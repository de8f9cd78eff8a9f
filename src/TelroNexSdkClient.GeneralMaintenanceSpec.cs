/*
 * Defines descriptor types for maintenance commands. Small records describe a requested write and
 * turn it into a string-keyed result dictionary, with the verification outcome (found, actual)
 * passed in only at that point. GeneralMaintenanceFieldSpec maps one table column to the command
 * option names that may supply it. GeneralMaintenanceSpec holds the per-entity settings that name
 * a command type, its load/new/get/save methods, its table property, code column, fields and read
 * SQL. ForCommand finds the entry for an incoming command name by scanning the static Specs table,
 * and the ReadOnly, Sdk and TermsSdk factories build those entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;

internal sealed partial class TelroNexSdkClient
{
    private sealed partial class ReceiptPaymentBankCashSelection
    {
        public string AlternateSelectionLayout
        {
            // The setter is private, so only code inside this class can replace the value; callers
            // outside can only read it.
            get { return alternateSelectionLayout; }
            private set { alternateSelectionLayout = value; }
        }

        public object[] AccountNos
        {
            get { return accountNos; }
            private set { accountNos = value; }
        }

        public string Summary
        {
            get { return summary; }
            private set { summary = value; }
        }
    }

    private sealed class ArapMasterWrite
    {
        /// <summary>
        /// Kept separate from the public properties so the constructor can swap in an empty array
        /// when it is given null.
        /// </summary>
        private readonly string[] candidateProperties;

        public ArapMasterWrite(string commandName, string expectedValue, string propertyName, string[] candidateProperties)
        {
            CommandName = commandName;
            ExpectedValue = expectedValue;
            PropertyName = propertyName;
            // Normalising null to an empty array means ToResult always reports an array under
            // "candidateProperties", never null. The array reference itself is stored, not a copy.
            this.candidateProperties = candidateProperties ?? new string[0];
        }

        public string CommandName { get; private set; }
        public string ExpectedValue { get; private set; }
        public string PropertyName { get; private set; }

        /// <summary>
        /// The observed value is passed in at report time rather than stored, so one write
        /// descriptor can be reported against whatever was read back.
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

    private sealed class ArapMasterChildWrite
    {
        /// <summary>
        /// Attempted and Reason record whether the write was tried and why; whether the child row
        /// was later found is supplied separately to ToResult.
        /// </summary>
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
        /// Combines the stored request data with the lookup result into one dictionary whose keys
        /// are fixed camelCase strings.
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

    private sealed class ItemChildWrite
    {
        /// <summary>
        /// Derives the table and key column from kind. Exactly "uoms" (ordinal, case-sensitive)
        /// selects ItemUomTable keyed by UOM. Any other kind, including "UOMs" or null, selects
        /// ItemSubCodeTable keyed by SubCode.
        /// </summary>
        public ItemChildWrite(string kind, string key, string verifyColumn, string expectedValue, bool attempted, string reason)
            : this(kind, kind == "uoms" ? "ItemUomTable" : "ItemSubCodeTable", kind == "uoms" ? "UOM" : "SubCode", key, verifyColumn, expectedValue, attempted, reason)
        {
        }

        /// <summary>
        /// Full form for callers that name the table and key column explicitly.
        /// </summary>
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
        /// Reports the expected value against the actual value read back from VerifyColumn,
        /// together with whether the keyed row was found.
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

    private sealed class GeneralMaintenanceFieldSpec
    {
        public string ColumnName;
        /// <summary>
        /// Several names may map to one column, for example "desc2" and "description2" both feeding
        /// Desc2.
        /// </summary>
        public string[] CommandNames;

        /// <summary>
        /// Because commandNames is params, a call with no names produces an empty array, not null.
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
        /// Lookup table that ForCommand scans in order; the first matching entry wins.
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
        /// <summary>
        /// Option names that may supply the value for CodeColumnName, in the same way as a field
        /// spec's CommandNames.
        /// </summary>
        public string[] CodeCommandNames;
        public GeneralMaintenanceFieldSpec[] Fields;
        public string ReadSql;
        /// <summary>
        /// Set only through the Sdk overload that takes isProject; the shorter overload passes
        /// false.
        /// </summary>
        public bool IsProject;
        public bool IsReadOnly;
        public bool IsTableMaintenance;

        /// <summary>
        /// Matches with case-sensitive string equality against the list command, the get command
        /// derived from it, and the create and update commands. Returns null when no spec matches.
        /// Every scanned spec needs a non-null ListCommand, because GetCommand calls string methods
        /// on it.
        /// </summary>
        public static GeneralMaintenanceSpec ForCommand(string commandType)
        {
            foreach (var spec in Specs)
            {
                if (spec.ListCommand == commandType ||
                    spec.GetCommand() == commandType ||
                    spec.CreateCommand == commandType ||
                    spec.UpdateCommand == commandType)
                {
                    return spec;
                }
            }

            return null;
        }

        /// <summary>
        /// Computed on each call from ListCommand, not stored, so ForCommand re-derives it for
        /// every spec it checks.
        /// </summary>
        public string GetCommand()
        {
            return ToGetCommand(ListCommand);
        }

        /// <summary>
        /// Strips a "list-general-" prefix (matched case-insensitively) and turns the plural noun
        /// into a singular. For example, "list-general-currencies" becomes "currency", then
        /// "get-general-currency". If the prefix is absent, the whole string is used as the noun.
        /// </summary>
        private static string ToGetCommand(string listCommand)
        {
            var singular = listCommand.StartsWith("list-general-", StringComparison.OrdinalIgnoreCase)
                ? listCommand.Substring("list-general-".Length)
                : listCommand;
            string noun;
            // The "ies" rule runs first, so "categories" gives "category" and not "categorie".
            if (singular.EndsWith("ies", StringComparison.OrdinalIgnoreCase))
            {
                noun = singular.Substring(0, singular.Length - 3) + "y";
            }
            else if (singular.EndsWith("sses", StringComparison.OrdinalIgnoreCase))
            {
                noun = singular.Substring(0, singular.Length - 2);
            }
            else if (singular.EndsWith("s", StringComparison.OrdinalIgnoreCase))
            {
                noun = singular.Substring(0, singular.Length - 1);
            }
            else
            {
                noun = singular;
            }

            return "get-general-" + noun;
        }

        /// <summary>
        /// Read-only entries leave create, update and SDK method names unset, so ForCommand matches
        /// them only by list or get command. Data comes from ReadSql, and the field list is empty.
        /// </summary>
        private static GeneralMaintenanceSpec ReadOnly(string listCommand, string resultName, string codeColumnName, string[] codeCommandNames, string sql)
        {
            return new GeneralMaintenanceSpec
            {
                ListCommand = listCommand,
                ResultName = resultName,
                ReadSql = sql,
                IsReadOnly = true,
                Fields = new GeneralMaintenanceFieldSpec[0],
                CodeColumnName = codeColumnName,
                CodeCommandNames = codeCommandNames
            };
        }

        private static GeneralMaintenanceSpec Sdk(
            string listCommand,
            string createCommand,
            string updateCommand,
            string resultName,
            string commandTypeName,
            string loadMethodName,
            string newMethodName,
            string getMethodName,
            string saveMethodName,
            string tablePropertyName,
            string codeColumnName,
            string[] codeCommandNames,
            params GeneralMaintenanceFieldSpec[] fields)
        {
            // Convenience overload that fixes isProject to false and forwards everything else
            // unchanged.
            return Sdk(listCommand, createCommand, updateCommand, resultName, commandTypeName, loadMethodName, newMethodName, getMethodName, saveMethodName, tablePropertyName, codeColumnName, codeCommandNames, false, fields);
        }

        /// <summary>
        /// Builds an editable SDK-backed entry. ReadSql is left unset here, unlike the ReadOnly and
        /// TermsSdk factories.
        /// </summary>
        private static GeneralMaintenanceSpec Sdk(
            string listCommand,
            string createCommand,
            string updateCommand,
            string resultName,
            string commandTypeName,
            string loadMethodName,
            string newMethodName,
            string getMethodName,
            string saveMethodName,
            string tablePropertyName,
            string codeColumnName,
            string[] codeCommandNames,
            bool isProject,
            params GeneralMaintenanceFieldSpec[] fields)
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

        private static GeneralMaintenanceSpec TermsSdk(
            string listCommand,
            string createCommand,
            string updateCommand,
            string resultName,
            string codeColumnName,
            string[] codeCommandNames,
            string sql,
            params GeneralMaintenanceFieldSpec[] fields)
        {
            // Terms entries share one command type, the Load/Save methods and the DataTableTerms
            // table property. They set no New or Get method names. They also carry ReadSql and are
            // flagged IsTableMaintenance.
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
        /// Returns a new array on each call, so specs built from it never share field arrays with
        /// one another.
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
        /// Same three fields as CommonDescriptionFields, with Signature added as a fourth.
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
