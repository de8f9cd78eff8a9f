/*
 * Builds the UDF field calls and the small helper types that AR/AP, bank reconciliation and
 * receipt/payment commands use. The static constructor fills shared lookup tables: document-type
 * aliases, the field-catalog lock and cache time, a seed for temporary item keys, ontology sources
 * and per-target capability flags. The UDF methods resolve SDK types by full name through
 * TelroNexAssemblyLoader and call them by reflection, so a missing member shows up as a
 * MissingMethodException at call time. SaveUdfField opens a UDFTable, parses the type, looks up
 * the field, adds it only when needed, sets its properties, saves, and then reads it back through
 * a fresh UDFTable. Each public method returns a dictionary with "ok", "name" and an "sdkPath"
 * naming the SDK call used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient {
    /// <summary>
    /// Carries the outcome of an access-right update: whether anything changed and how many rows
    /// and admin rows were affected.
    /// </summary>
    private sealed class AccessRightUpdateResult {
        public bool Updated;
        public int Rows;
        public int AdminRows;
    }

    /// <summary>
    /// Carries a registration outcome together with the path written and the backup path.
    /// </summary>
    private sealed class RegistrationResult {
        public bool Registered;
        public string Path;
        public string BackupPath;
    }

    /// <summary>
    /// Maps an AR/AP mutation command to the data-access type name and the cancel and delete method
    /// names that are resolved by reflection; ResultName is the key used in the result.
    /// </summary>
    private sealed class ArapMutationSpec {
        public readonly string Type;
        public readonly string ResultName;
        public readonly string DataAccessType;
        public readonly string CancelMethod;
        public readonly string DeleteMethod;

        private ArapMutationSpec(
            string type,
            string resultName,
            string dataAccessType,
            string cancelMethod,
            string deleteMethod) {
            Type = type;
            ResultName = resultName;
            DataAccessType = dataAccessType;
            CancelMethod = cancelMethod;
            DeleteMethod = deleteMethod;
        }

        /// <summary>
        /// The prefix is removed without regard to case, and the remainder keeps its casing in
        /// Type. For example, "X-AR-Invoice" with prefix "x-" gives suffix "AR-Invoice", which
        /// lowercases to "ar-invoice". A command without the prefix is matched as given.
        /// </summary>
        public static ArapMutationSpec ForCommandType(string commandType, string prefix) {
            string suffix = (commandType ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? commandType.Substring(prefix.Length)
                : commandType;
            switch ((suffix ?? "").ToLowerInvariant()) {
                case "ar-invoice":
                    return new ArapMutationSpec(suffix, "arInvoice", "TelroNex.ARAP.ARInvoice.ARInvoiceDataAccess", "CancelARInvoice", "DeleteARInvoice");
                case "ap-invoice":
                    return new ArapMutationSpec(suffix, "apInvoice", "TelroNex.ARAP.APInvoice.APInvoiceDataAccess", "CancelAPInvoice", "DeleteAPInvoice");
                case "ar-payment":
                    return new ArapMutationSpec(suffix, "arPayment", "TelroNex.ARAP.ARPayment.ARPaymentDataAccess", "CancelARPayment", "DeleteARPayment");
                case "ap-payment":
                    return new ArapMutationSpec(suffix, "apPayment", "TelroNex.ARAP.APPayment.APPaymentDataAccess", "CancelAPPayment", "DeleteAPPayment");
                case "ar-refund":
                    return new ArapMutationSpec(suffix, "arRefund", "TelroNex.ARAP.ARRefund.ARRefundDataAccess", "CancelARRefund", "DeleteARRefund");
                case "ap-refund":
                    return new ArapMutationSpec(suffix, "apRefund", "TelroNex.ARAP.APRefund.APRefundDataAccess", "CancelAPRefund", "DeleteAPRefund");
                case "ar-credit-note":
                    return new ArapMutationSpec(suffix, "arCreditNote", "TelroNex.ARAP.ARCN.ARCNDataAccess", "CancelARCN", "DeleteARCN");
                case "ar-debit-note":
                    return new ArapMutationSpec(suffix, "arDebitNote", "TelroNex.ARAP.ARDN.ARDNDataAccess", "CancelARDN", "DeleteARDN");
                case "ap-credit-note":
                    return new ArapMutationSpec(suffix, "apCreditNote", "TelroNex.ARAP.APCN.APCNDataAccess", "CancelAPCN", "DeleteAPCN");
                case "ap-debit-note":
                    return new ArapMutationSpec(suffix, "apDebitNote", "TelroNex.ARAP.APDN.APDNDataAccess", "CancelAPDN", "DeleteAPDN");
                case "arap-contra":
                    return new ArapMutationSpec(suffix, "arapContra", "TelroNex.ARAP.Contra.ContraDataAccess", "CancelContra", "DeleteContra");
                // The exception message shows the full command type as received, not the stripped
                // suffix.
                default:
                    throw new InvalidOperationException("Unsupported AR/AP mutation command: " + commandType);
            }
        }
    }

    /// <summary>
    /// Normalizes a fallback posting account. A blank or whitespace AccNo or Source becomes "".
    /// AccNo is trimmed, but a non-blank Source is kept exactly as given.
    /// </summary>
    private sealed class PostingAccountFallback {
        public string AccNo { get; private set; }
        public string Source { get; private set; }

        public PostingAccountFallback(string accNo, string source) {
            AccNo = string.IsNullOrWhiteSpace(accNo) ? "" : accNo.Trim();
            Source = string.IsNullOrWhiteSpace(source) ? "" : source;
        }
    }

    /// <summary>
    /// Lists, for one AR/AP note kind, the SDK member names to call and the command keys that feed
    /// them. AR notes read debtorCode and taxDocNo, while AP notes read creditorCode and the
    /// supplier document numbers.
    /// </summary>
    private sealed class ArapNoteSpec {
        public string DataAccessType;
        public string NewMethod;
        public string SaveMethod;
        public string UpdateMethod;
        public string PartyProperty;
        public string PartyCommandName;
        public string ExternalDocProperty;
        public string ExternalDocCommandName;
        public string SourceInvoiceProperty;
        public string SourceInvoiceCommandName;
        public string DetailTableProperty;
        public string ResultName;
        public bool IsAP;
        public bool RequiresClassification;

        /// <summary>
        /// Any kind that is not AR credit note, AR debit note or AP credit note falls through to
        /// the AP debit note spec, so an unexpected enum value is never rejected here.
        /// </summary>
        public static ArapNoteSpec For(ArapNoteKind kind) {
            if (kind == ArapNoteKind.ARCreditNote) {
                return new ArapNoteSpec {
                    DataAccessType = "TelroNex.ARAP.ARCN.ARCNDataAccess",
                    NewMethod = "NewARCN",
                    SaveMethod = "SaveARCN",
                    UpdateMethod = "UpdateCreditNote",
                    PartyProperty = "DebtorCode",
                    PartyCommandName = "debtorCode",
                    ExternalDocProperty = "TaxDocNo",
                    ExternalDocCommandName = "taxDocNo",
                    SourceInvoiceProperty = "OurInvoiceNo",
                    SourceInvoiceCommandName = "ourInvoiceNo",
                    DetailTableProperty = "ARCNDTLTable",
                    ResultName = "arCreditNote",
                    IsAP = false,
                    RequiresClassification = true
                };
            }
            if (kind == ArapNoteKind.ARDebitNote) {
                return new ArapNoteSpec {
                    DataAccessType = "TelroNex.ARAP.ARDN.ARDNDataAccess",
                    NewMethod = "NewARDN",
                    SaveMethod = "SaveARDN",
                    UpdateMethod = "UpdateDN",
                    PartyProperty = "DebtorCode",
                    PartyCommandName = "debtorCode",
                    ExternalDocProperty = "TaxDocNo",
                    ExternalDocCommandName = "taxDocNo",
                    SourceInvoiceProperty = "OurInvoiceNo",
                    SourceInvoiceCommandName = "ourInvoiceNo",
                    DetailTableProperty = "ARDNDTLTable",
                    ResultName = "arDebitNote",
                    IsAP = false,
                    RequiresClassification = true
                };
            }
            if (kind == ArapNoteKind.APCreditNote) {
                return new ArapNoteSpec {
                    DataAccessType = "TelroNex.ARAP.APCN.APCNDataAccess",
                    NewMethod = "NewAPCN",
                    SaveMethod = "SaveAPCN",
                    UpdateMethod = "UpdateCreditNote",
                    PartyProperty = "CreditorCode",
                    PartyCommandName = "creditorCode",
                    ExternalDocProperty = "SupplierCNNo",
                    ExternalDocCommandName = "supplierCreditNoteNo",
                    SourceInvoiceProperty = "SupplierInvoiceNo",
                    SourceInvoiceCommandName = "supplierInvoiceNo",
                    DetailTableProperty = "APCNDTLTable",
                    ResultName = "apCreditNote",
                    IsAP = true,
                    RequiresClassification = false
                };
            }
            return new ArapNoteSpec {
                DataAccessType = "TelroNex.ARAP.APDN.APDNDataAccess",
                NewMethod = "NewAPDN",
                SaveMethod = "SaveAPDN",
                UpdateMethod = "UpdateDN",
                PartyProperty = "CreditorCode",
                PartyCommandName = "creditorCode",
                ExternalDocProperty = "SupplierDNNo",
                ExternalDocCommandName = "supplierDebitNoteNo",
                SourceInvoiceProperty = "SupplierInvoiceNo",
                SourceInvoiceCommandName = "supplierInvoiceNo",
                DetailTableProperty = "APDNDTLTable",
                ResultName = "apDebitNote",
                IsAP = true,
                RequiresClassification = false
            };
        }
    }

    /// <summary>
    /// Immutable description of where detail lines come from: the module and document plus the
    /// master table, the detail table and the column that names the party.
    /// </summary>
    private sealed class DetailLineSource {
        public readonly string Module;
        public readonly string Document;
        public readonly string MasterTable;
        public readonly string DetailTable;
        public readonly string PartyColumn;

        public DetailLineSource(string module, string document, string masterTable, string detailTable, string partyColumn) {
            Module = module;
            Document = document;
            MasterTable = masterTable;
            DetailTable = detailTable;
            PartyColumn = partyColumn;
        }
    }

    /// <summary>
    /// Criteria that pick out one bank-reconciliation row. Blank fields are ignored when matching,
    /// and Display is a readable key used in messages.
    /// </summary>
    private sealed class BankReconSelection {
        public string BankTransKey;
        public string SourceType;
        public string SourceKey;
        public string DtlKey;
        public string DocNo;
        public string LineNo;
        public string Display;

        /// <summary>
        /// Only BankTransKey is set here; the other criteria stay null, which Matches treats the
        /// same as blank.
        /// </summary>
        public static BankReconSelection FromBankTransKey(string bankTransKey) {
            string value = (bankTransKey ?? "").Trim();
            return new BankReconSelection {
                BankTransKey = value,
                Display = "BankTransKey=" + value
            };
        }

        /// <summary>
        /// Each field reads its camelCase key first and then its PascalCase key. A null or blank
        /// value under the first key falls through to the second.
        /// </summary>
        public static BankReconSelection From(IDictionary<string, object> values) {
            BankReconSelection selection = new BankReconSelection {
                BankTransKey = SelectionValue(values, "bankTransKey", "BankTransKey"),
                SourceType = SelectionValue(values, "sourceType", "SourceType"),
                SourceKey = SelectionValue(values, "sourceKey", "SourceKey"),
                DtlKey = SelectionValue(values, "dtlKey", "DtlKey"),
                DocNo = SelectionValue(values, "docNo", "DocNo"),
                LineNo = SelectionValue(values, "lineNo", "LineNo")
            };
            // At least one criterion must be present; otherwise a selection with nothing in it
            // would pass every per-field check.
            if (string.IsNullOrWhiteSpace(selection.BankTransKey)
                && string.IsNullOrWhiteSpace(selection.SourceType)
                && string.IsNullOrWhiteSpace(selection.SourceKey)
                && string.IsNullOrWhiteSpace(selection.DtlKey)
                && string.IsNullOrWhiteSpace(selection.DocNo)
                && string.IsNullOrWhiteSpace(selection.LineNo)) {
                throw new FormatException("Each clearedRows item must include bankTransKey, sourceType/sourceKey/dtlKey, docNo, or lineNo.");
            }
            selection.Display = selection.BuildDisplay();
            return selection;
        }

        /// <summary>
        /// Every criterion that was supplied must match, and the checks stop at the first mismatch.
        /// matchedAny makes an all-blank selection return false instead of matching every row.
        /// </summary>
        public bool Matches(DataRow row) {
            bool matchedAny = false;
            if (!MatchesValue(row, "BankTransKey", BankTransKey, ref matchedAny)) return false;
            if (!MatchesValue(row, "SourceType", SourceType, ref matchedAny)) return false;
            if (!MatchesValue(row, "SourceKey", SourceKey, ref matchedAny)) return false;
            if (!MatchesValue(row, "DtlKey", DtlKey, ref matchedAny)) return false;
            if (!MatchesValue(row, "DocNo", DocNo, ref matchedAny)) return false;
            // lineNo is not a column. MatchesValue compares it with the row's 1-based position in
            // its table, so the third row matches "3".
            if (!MatchesValue(row, "lineNo", LineNo, ref matchedAny)) return false;
            return matchedAny;
        }

        /// <summary>
        /// Example: BankTransKey "12" and DocNo "OR-1" give "BankTransKey=12/DocNo=OR-1". Blank
        /// parts are left out.
        /// </summary>
        private string BuildDisplay() {
            List<string> parts = new List<string>();
            AddPart(parts, "BankTransKey", BankTransKey);
            AddPart(parts, "SourceType", SourceType);
            AddPart(parts, "SourceKey", SourceKey);
            AddPart(parts, "DtlKey", DtlKey);
            AddPart(parts, "DocNo", DocNo);
            AddPart(parts, "lineNo", LineNo);
            return string.Join("/", parts.ToArray());
        }

        private static void AddPart(List<string> parts, string name, string value) {
            if (!string.IsNullOrWhiteSpace(value)) {
                parts.Add(name + "=" + value);
            }
        }

        /// <summary>
        /// Returns the first non-blank value found, trimmed and converted with the invariant
        /// culture, or "" if no key holds one.
        /// </summary>
        private static string SelectionValue(IDictionary<string, object> values, params string[] keys) {
            foreach (string key in keys) {
                object value;
                if (values.TryGetValue(key, out value) && value != null && !string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture))) {
                    return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// A blank expected value counts as a pass without setting matchedAny. The comparison trims
        /// both sides and ignores case. When the row's table has no such column, actual stays "",
        /// so a non-blank expected value cannot match.
        /// </summary>
        private static bool MatchesValue(DataRow row, string columnName, string expected, ref bool matchedAny) {
            if (string.IsNullOrWhiteSpace(expected)) {
                return true;
            }
            string actual = "";
            if (string.Equals(columnName, "lineNo", StringComparison.OrdinalIgnoreCase)) {
                actual = Convert.ToString(row.Table.Rows.IndexOf(row) + 1, CultureInfo.InvariantCulture);
            } else if (row.Table.Columns.Contains(columnName)) {
                // A DBNull cell converts to "", so it never equals a non-blank criterion.
                actual = Convert.ToString(row[columnName], CultureInfo.InvariantCulture);
            }
            bool matches = string.Equals((actual ?? "").Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
            if (matches) {
                matchedAny = true;
            }
            return matches;
        }
    }

    /// <summary>
    /// Immutable totals for the bank-reconciliation rows that were selected: how many, their summed
    /// payment amount and the row objects.
    /// </summary>
    private sealed class BankReconSelectionSummary {
        public int Count { get; private set; }
        public decimal PaymentTotal { get; private set; }
        public object[] Rows { get; private set; }

        public BankReconSelectionSummary(int count, decimal paymentTotal, object[] rows) {
            Count = count;
            PaymentTotal = paymentTotal;
            Rows = rows;
        }
    }

    private sealed partial class ReceiptPaymentBankCashSelection {
        /// <summary>
        /// Each selection grid travels with a layout string that describes its shape; the alternate
        /// pair offers a second shape of the same selection.
        /// </summary>
        private string[,] selection;
        private string selectionLayout;
        private string[,] alternateSelection;
        private string alternateSelectionLayout;
        private object[] accountNos;
        private string summary;

        public string[,] Selection {
            get { return selection; }
            private set { selection = value; }
        }

        public string SelectionLayout {
            get { return selectionLayout; }
            private set { selectionLayout = value; }
        }

        public string[,] AlternateSelection {
            get { return alternateSelection; }
            private set { alternateSelection = value; }
        }

        /// <summary>
        /// Both grids, their layouts, the account numbers and the summary are stored only through
        /// this constructor, because every setter is private.
        /// </summary>
        public ReceiptPaymentBankCashSelection(
            string[,] selection,
            string selectionLayout,
            string[,] alternateSelection,
            string alternateSelectionLayout,
            object[] accountNos,
            string summary) {
            Selection = selection;
            SelectionLayout = selectionLayout;
            AlternateSelection = alternateSelection;
            AlternateSelectionLayout = alternateSelectionLayout;
            AccountNos = accountNos;
            Summary = summary;
        }
    }

    static TelroNexSdkClient() {
        // Each row maps an alias on the left to a document-type code on the right. The three AR
        // invoice spellings map to one code and the three purchase/AP invoice spellings map to
        // another.
        ArapKnockOffDocTypeAliases = new string[,] {
            { "IV", "RI" },
            { "INVOICE", "RI" },
            { "ARINVOICE", "RI" },
            { "PI", "PB" },
            { "PURCHASEINVOICE", "PB" },
            { "APINVOICE", "PB" }
        };
        FieldCatalogLock = new object();
        // The catalog starts with DateTime.MinValue, the earliest time there is, as its cached
        // time.
        fieldCatalogCachedAtUtc = DateTime.MinValue;
        ItemTemporaryKeyLock = new object();
        // The seed is zero or negative and greater than -10^12, taken from the clock. For example,
        // if Ticks % 10^12 is 345, the seed is -345.
        itemTemporaryKeySeed = -Math.Abs(DateTime.UtcNow.Ticks % 1000000000000L);
        OntologySources = BuildOntologySources();
        // The keys are compared with ordinal, case-sensitive matching, so the target names must be
        // given exactly in the lowercase hyphenated form shown.
        OntologyTargetCapabilities =
            new Dictionary<string, OntologyTargetCapability>(StringComparer.Ordinal) {
                { "debtors", Cap(false, true, false, false, false) },
                { "creditors", Cap(false, true, false, false, false) },
                { "items", Cap(false, true, true, false, false) },
                { "locations", Cap(false, true, false, false, false) },
                { "currencies", Cap(false, true, false, false, false) },
                { "payment-methods", Cap(false, true, false, false, false) },
                { "projects", Cap(false, true, false, false, false) },
                { "sales-invoice-lines", Cap(true, true, true, true, false) },
                { "purchase-invoice-lines", Cap(true, true, true, true, false) },
                { "ar-invoice-lines", Cap(true, true, false, true, false) },
                { "ap-invoice-lines", Cap(true, true, false, true, false) },
                { "stock-movement-lines", Cap(true, false, true, true, false) },
                { "gl-accounts", Cap(false, true, false, false, false) },
                { "journal-entries", Cap(true, true, false, true, false) },
                { "tax-types", Cap(false, true, false, false, false) },
                { "einvoice-statuses", Cap(true, false, false, true, false) },
                { "bom-items", Cap(false, true, true, false, false) },
                { "document-linkage", Cap(false, false, false, true, true) }
            };
    }

    /// <summary>
    /// Loads one record through a command type and a view method that takes a single long key, and
    /// returns it as an entity detail result.
    /// </summary>
    private IDictionary<string, object> ViewProcessor(
        string name,
        string commandTypeName,
        string methodName,
        IDictionary<string, object> command) {
        // The key can arrive under any of four names, so one method can serve different processor
        // commands.
        string key = RequiredAny(command, "key", "processorKey", "gstKey", "sstKey");
        long value;
        // Only integer text in the invariant culture is accepted. Leading or trailing whitespace
        // and a sign are allowed, while "12.0" or "1,000" are rejected.
        if (!long.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
            throw new InvalidOperationException("Processor key must be a number: " + key);
        }
        Type commandType = TelroNexAssemblyLoader.RequireType(commandTypeName);
        object viewCommand = CreateTelroNexCommand(commandType);
        // Only an overload whose single parameter is exactly long is chosen, which avoids
        // ambiguity when the method has other overloads.
        MethodInfo method = viewCommand.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(long) }, null);
        if (method == null) {
            throw new MissingMethodException(viewCommand.GetType().FullName, methodName + "(long)");
        }
        // A null entity means the key did not resolve, and this is reported as not found instead
        // of returning an empty detail.
        object entity = Invoke(method, viewCommand, new object[] { value });
        if (entity == null) {
            throw new InvalidOperationException(name + " was not found: " + key);
        }
        return EntityDetailResult(name, entity, "key", key, commandTypeName + "." + methodName, DetailMaxTableRows(command));
    }

    /// <summary>
    /// Builds a failed result instead of throwing. Any operation other than the exact string
    /// "create" is reported as editBlocked.
    /// </summary>
    private static IDictionary<string, object> GuardedTaxMaintenanceBlocked(string commandType, TaxMaintenanceSpec spec, string operation) {
        return new Dictionary<string, object> {
            { "ok", false },
            { "name", spec.ResultName },
            { "type", commandType },
            { operation == "create" ? "createBlocked" : "editBlocked", true },
            { "reason", spec.GuardReason }
        };
    }

    public IDictionary<string, object> ListUdfTables(IDictionary<string, object> command) {
        object udfDataAccess = CreateUdfDataAccess();
        MethodInfo method = udfDataAccess.GetType().GetMethod("GetTableNames", BindingFlags.Public | BindingFlags.Instance);
        if (method == null) {
            throw new MissingMethodException(udfDataAccess.GetType().FullName, "GetTableNames()");
        }
        // The data access instance is created anew on each call.
        object result = Invoke(method, udfDataAccess, null);
        List<object> rows = new List<object>();
        IEnumerable enumerable = result as IEnumerable;
        // A string is left out on purpose: it is IEnumerable of characters and would otherwise be
        // listed one character per row. A null result gives an empty list.
        if (enumerable != null && !(result is string)) {
            foreach (object item in enumerable) {
                // A null table name becomes "" through Convert.ToString.
                rows.Add(Convert.ToString(item, CultureInfo.InvariantCulture));
            }
        }
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", "udfTables" },
            { "count", rows.Count },
            { "tables", rows.ToArray() },
            { "sdkPath", "TelroNex.UDF.Data.UDFDA.GetTableNames()" }
        };
    }

    public IDictionary<string, object> ListUdfDefinitions(IDictionary<string, object> command) {
        // tableName takes precedence; table is read only when tableName is blank.
        string tableName = Optional(command, "tableName", "");
        if (string.IsNullOrWhiteSpace(tableName)) {
            tableName = Optional(command, "table", "");
        }
        object udfDataAccess = CreateUdfDataAccess();
        MethodInfo method = udfDataAccess.GetType().GetMethod("GetUDF", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string) }, null);
        if (method == null) {
            throw new MissingMethodException(udfDataAccess.GetType().FullName, "GetUDF(string)");
        }
        // When a table is named, only that table's definitions are returned; otherwise every table
        // is listed and all of its rows are included.
        if (!string.IsNullOrWhiteSpace(tableName)) {
            DataTable rows = Invoke(method, udfDataAccess, new object[] { tableName }) as DataTable;
            IDictionary<string, object> result = TableResult("udfDefinitions", rows, -1);
            result["tableName"] = tableName;
            result["sdkPath"] = "TelroNex.UDF.Data.UDFDA.GetUDF(tableName)";
            return result;
        }

        // This calls back into ListUdfTables, which creates a second data access instance and
        // fetches the table names again.
        object[] tables = ListUdfTables(command)["tables"] as object[];
        List<object> definitions = new List<object>();
        foreach (object tableObject in tables ?? new object[0]) {
            string currentTable = Convert.ToString(tableObject, CultureInfo.InvariantCulture);
            // If GetUDF returns something other than a DataTable, the cast yields null and the
            // entry reports 0 rows.
            DataTable rows = Invoke(method, udfDataAccess, new object[] { currentTable }) as DataTable;
            definitions.Add(new Dictionary<string, object> {
                { "tableName", currentTable },
                { "rows", rows == null ? 0 : rows.Rows.Count },
                { "columns", TableColumns(rows) },
                { "data", TableRows(rows, rows == null ? 0 : rows.Rows.Count) }
            });
        }
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", "udfDefinitions" },
            { "tableCount", definitions.Count },
            { "definitions", definitions.ToArray() },
            { "sdkPath", "TelroNex.UDF.Data.UDFDA.GetUDF(tableName)" }
        };
    }

    public IDictionary<string, object> CreateUdfField(IDictionary<string, object> command) {
        return SaveUdfField(command, false);
    }

    public IDictionary<string, object> UpdateUdfField(IDictionary<string, object> command) {
        return SaveUdfField(command, true);
    }

    /// <summary>
    /// Serves both create and update. When create finds the field already there, it does not fail
    /// but updates the field in place, and the result reports alreadyExists = true.
    /// </summary>
    private IDictionary<string, object> SaveUdfField(IDictionary<string, object> command, bool update) {
        string tableName = RequiredAny(command, "tableName", "table");
        // Example: "UDF_Colour" and "Colour" both become "Colour", and the result reports
        // actualColumn as "UDF_Colour".
        string fieldName = NormalizeUdfFieldName(RequiredAny(command, "fieldName", "name"));
        string caption = Optional(command, "caption", fieldName);
        // The fallback order is fieldType, then typeName, then udfType, then "Text".
        string fieldType = Optional(command, "fieldType", Optional(command, "typeName", Optional(command, "udfType", "Text")));
        string size = Optional(command, "size", Optional(command, "textSize", "50"));
        Type udfTableType = TelroNexAssemblyLoader.RequireType("TelroNex.UDF.UDFTable");
        Type udfTypeType = TelroNexAssemblyLoader.RequireType("TelroNex.UDF.UDFType");
        // The UDFTable is built with the table name and the client's dbSetting, and later edits
        // and the Save call all act on this same instance.
        object udfTable = Activator.CreateInstance(udfTableType, tableName, dbSetting);
        // The type is resolved before the field lookup. An unparsable fieldType fails; only a blank
        // one or Text falls back to the first fallback that UDFType accepts, and the result still
        // echoes the requested fieldType string.
        object udfType = ParseUdfType(udfTypeType, fieldType);
        object existing = GetUdfDefinitionObject(udfTable, fieldName);
        bool alreadyExists = existing != null;

        // Add is called only for a new field on the create path. The definition is then looked up
        // again so the property edits below act on the added object.
        if (!update && !alreadyExists) {
            MethodInfo addMethod = udfTableType.GetMethod("Add", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(string), udfTypeType, typeof(string) }, null);
            if (addMethod == null) {
                throw new MissingMethodException(udfTableType.FullName, "Add(string,UDFType,string)");
            }
            Invoke(addMethod, udfTable, new object[] { fieldName, udfType, caption });
            existing = GetUdfDefinitionObject(udfTable, fieldName);
        } else if (update && !alreadyExists) {
            throw new InvalidOperationException("UDF field does not exist: " + tableName + "." + fieldName);
        }

        // existing can still be null after Add if the indexer lookup fails; in that case the edits
        // are skipped but Save still runs.
        if (existing != null) {
            SetPropertyIfExists(existing, "Caption", caption);
            SetPropertyIfExists(existing, "Description", Optional(command, "description", caption));
            int textSize;
            // Size is applied only when it parses as a positive integer. "0" or "abc" is ignored,
            // yet it is still echoed in the result.
            if (int.TryParse(size, NumberStyles.Integer, CultureInfo.InvariantCulture, out textSize) && textSize > 0) {
                SetNestedPropertyIfExists(existing, "TextProperties", "Size", textSize);
            }
        }

        MethodInfo saveMethod = udfTableType.GetMethod("Save", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
        if (saveMethod == null) {
            throw new MissingMethodException(udfTableType.FullName, "Save()");
        }
        Invoke(saveMethod, udfTable, null);

        // A new UDFTable is opened so the result reflects what was saved, not the in-memory edits.
        // definitionType is "" when the field cannot be read back.
        object refreshedTable = Activator.CreateInstance(udfTableType, tableName, dbSetting);
        object refreshed = GetUdfDefinitionObject(refreshedTable, fieldName);
        return new Dictionary<string, object> {
            { "ok", true },
            { "name", update ? "udfFieldUpdate" : "udfField" },
            { "saved", true },
            { "updated", update },
            { "alreadyExists", alreadyExists },
            { "tableName", tableName },
            { "fieldName", fieldName },
            { "actualColumn", "UDF_" + fieldName },
            { "caption", caption },
            { "fieldType", fieldType },
            { "size", size },
            { "definitionType", refreshed == null ? "" : refreshed.GetType().FullName },
            { "sdkPath", "TelroNex.UDF.UDFTable(tableName, DBSetting).Add/Save" }
        };
    }

    /// <summary>
    /// Looks up a static Create whose one parameter type is the runtime type of dbSetting, and
    /// calls it with that setting.
    /// </summary>
    private object CreateUdfDataAccess() {
        Type udfDataAccessType = TelroNexAssemblyLoader.RequireType("TelroNex.UDF.Data.UDFDA");
        MethodInfo createMethod = udfDataAccessType.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new Type[] { dbSetting.GetType() }, null);
        if (createMethod == null) {
            throw new MissingMethodException(udfDataAccessType.FullName, "Create(DBSetting)");
        }
        return Invoke(createMethod, null, new object[] { dbSetting });
    }

    /// <summary>
    /// The value is trimmed first and only one prefix is removed, so "UDF_UDF_x" becomes "UDF_x". A
    /// bare "UDF_" becomes empty and is rejected.
    /// </summary>
    private static string NormalizeUdfFieldName(string value) {
        string trimmed = (value ?? "").Trim();
        if (trimmed.StartsWith("UDF_", StringComparison.OrdinalIgnoreCase)) {
            trimmed = trimmed.Substring(4);
        }
        if (trimmed.Length == 0) {
            throw new InvalidOperationException("UDF fieldName is required.");
        }
        return trimmed;
    }

    /// <summary>
    /// Enum.Parse is case-insensitive and also accepts numeric strings. The requested name is tried
    /// first; only a blank name or Text goes on to the fixed fallbacks in order. This throws when
    /// none of the names tried parses.
    /// </summary>
    private static object ParseUdfType(Type udfTypeType, string typeName) {
        // Example: "Integer" is tried first and returned if it parses. If "Memo" fails to parse,
        // the loop breaks at once and throws. A blank name skips the first entry and starts at
        // "Text".
        string[] candidates = new string[]{ typeName, "Text", "String", "Char", "Memo", "Integer", "Decimal", "Date", "Boolean" };
        foreach (string candidate in candidates) {
            if (string.IsNullOrWhiteSpace(candidate)) {
                continue;
            }
            try {
                return Enum.Parse(udfTypeType, candidate, true);
            } catch {
                // Only a blank typeName or the default Text may fall back to the fixed candidates.
                if (!string.IsNullOrWhiteSpace(typeName) && !string.Equals(typeName, "Text", StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        throw new InvalidOperationException("Unsupported TelroNex UDF type: " + typeName);
    }

    /// <summary>
    /// Any exception from the string indexer becomes null, and SaveUdfField reads that null as
    /// "field does not exist".
    /// </summary>
    private static object GetUdfDefinitionObject(object udfTable, string fieldName) {
        // The property is looked up by its indexer name "Item" with a single string index
        // parameter.
        PropertyInfo item = udfTable.GetType().GetProperty("Item", BindingFlags.Public | BindingFlags.Instance, null, null, new Type[] { typeof(string) }, null);
        if (item == null || !item.CanRead) {
            return null;
        }
        try {
            return item.GetValue(udfTable, new object[] { fieldName });
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Sets a property on an object held by another property, such as TextProperties.Size. When the
    /// holder property yields null, nothing is set.
    /// </summary>
    private static void SetNestedPropertyIfExists(object target, string objectPropertyName, string valuePropertyName, object value) {
        object nested = GetProperty(target, objectPropertyName);
        if (nested == null) {
            return;
        }
        SetPropertyIfExists(nested, valuePropertyName, value);
    }
}
