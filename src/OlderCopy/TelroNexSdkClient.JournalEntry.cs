/*
 * Carries out the client's journal-entry and cash-book operations by reaching SDK command types
 * through reflection, looking each one up by its full type name. Every public method follows the
 * same path: resolve the command type, create a command object, and locate the document by numeric
 * docKey or by docNo, with docKey taking precedence. It then calls Delete or CancelDocument, or it
 * opens the document with Edit (falling back to View), writes header and detail values,
 * recalculates, validates, calls EndEdit and saves. New journal entries go through
 * BuildJournalEntry, which saves only on request and wraps a NullReferenceException from Save with
 * a snapshot of the document. Results go back to callers as string-keyed dictionaries that echo
 * the inputs and name the SDK call used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;

internal sealed partial class TelroNexSdkClient
    {
        /// <summary>
        /// Hard-deletes a cash book document. The value returned by Delete is not inspected, so
        /// "ok" and "deleted" are reported as true whenever the reflective call does not throw.
        /// </summary>
        public IDictionary<string, object> DeleteGLCashBookEntry(IDictionary<string, object> command)
        {
            // Cash book commands are created through CreateTelroNexCommand, while the journal
            // entry methods below use CreateJournalEntryCommand.
            var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
            var sdkCommand = CreateTelroNexCommand(commandType);
            var docKey = Optional(command, "docKey", "");
            var docNo = Optional(command, "docNo", "");
            // At least one identifier must be non-blank. A value made only of whitespace counts as
            // missing, so {"docNo":"  "} fails here before any SDK call.
            if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo))
            {
                throw new InvalidOperationException("Missing command value: docNo or docKey");
            }

            // docKey wins when both are given. With docKey "42" and docNo "JE-1", Delete(long 42)
            // is called and docNo is only echoed back in the result.
            if (!string.IsNullOrWhiteSpace(docKey))
            {
                long key;
                // NumberStyles.Integer accepts surrounding whitespace and a leading sign under the
                // invariant culture. "12.0", "1,000" and values beyond the range of long all fail
                // and raise FormatException instead of reaching the SDK.
                if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
                {
                    throw new FormatException("Cash book docKey must be a whole number.");
                }

                // The overload is matched by its parameter list, so only a public instance Delete
                // taking a long is chosen here. The string overload is looked up separately in the
                // else branch.
                var deleteByKey = commandType.GetMethod(
                    "Delete",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(long) },
                    null);
                if (deleteByKey == null) throw new MissingMethodException(commandType.FullName, "Delete(long)");
                Invoke(deleteByKey, sdkCommand, new object[] { key });
            }
            else
            {
                var deleteByDocNo = commandType.GetMethod(
                    "Delete",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(string) },
                    null);
                if (deleteByDocNo == null) throw new MissingMethodException(commandType.FullName, "Delete(string)");
                Invoke(deleteByDocNo, sdkCommand, new object[] { docNo });
            }

            // The result echoes both identifiers exactly as the caller sent them, including a
            // blank one, and points callers to the cancellation operation when an audit trail is
            // needed.
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "name", "glCashBookEntryDelete" },
                { "deleted", true },
                { "operation", "delete" },
                { "docNo", docNo },
                { "docKey", docKey },
                { "operationUsed", "CashBookCommand.Delete" },
                { "auditWarning", "Cash book delete uses TelroNex hard delete. Use void-gl-cash-book-entry when the accounting audit trail must keep a cancelled document." }
            };
        }

        /// <summary>
        /// Voids a journal entry through CancelDocument. The caller supplies the operation label,
        /// which is echoed back unchanged so one method can serve several operation names.
        /// </summary>
        public IDictionary<string, object> CancelJournalEntry(IDictionary<string, object> command, string operation)
        {
            var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
            var sdkCommand = CreateJournalEntryCommand(commandType);
            var docKey = Optional(command, "docKey", "");
            var docNo = Optional(command, "docNo", "");
            if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo))
            {
                throw new InvalidOperationException("Missing command value: docNo or docKey");
            }

            object result;
            if (!string.IsNullOrWhiteSpace(docKey))
            {
                long key;
                if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
                {
                    throw new FormatException("Journal entry docKey must be a whole number.");
                }

                var cancelByKey = commandType.GetMethod(
                    "CancelDocument",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(long) },
                    null);
                if (cancelByKey == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(long)");
                // Unlike the delete methods, this method keeps the return value because it decides
                // the "ok" flag below.
                result = Invoke(cancelByKey, sdkCommand, new object[] { key });
            }
            else
            {
                var cancelByDocNo = commandType.GetMethod(
                    "CancelDocument",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(string) },
                    null);
                if (cancelByDocNo == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(string)");
                result = Invoke(cancelByDocNo, sdkCommand, new object[] { docNo });
            }

            // "ok" is false only when CancelDocument returns a boolean false. A true, a null or
            // any non-boolean return yields true, so for example a returned false gives ok=false
            // and a returned null gives ok=true.
            return new Dictionary<string, object>
            {
                { "ok", !(result is bool) || (bool)result },
                { "name", "journalEntryCancellation" },
                { "operation", operation },
                { "docNo", docNo },
                { "docKey", docKey },
                { "operationUsed", "JournalEntryCommand.CancelDocument" },
                { "auditNote", "Journal entry void uses TelroNex cancellation semantics to keep the accounting audit trail." }
            };
        }

        /// <summary>
        /// Hard-deletes a journal entry. The lookup and precedence rules match the cash book
        /// delete, and the Delete return value is likewise ignored.
        /// </summary>
        public IDictionary<string, object> DeleteJournalEntry(IDictionary<string, object> command)
        {
            var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
            var sdkCommand = CreateJournalEntryCommand(commandType);
            var docKey = Optional(command, "docKey", "");
            var docNo = Optional(command, "docNo", "");
            if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo))
            {
                throw new InvalidOperationException("Missing command value: docNo or docKey");
            }

            if (!string.IsNullOrWhiteSpace(docKey))
            {
                long key;
                if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
                {
                    throw new FormatException("Journal entry docKey must be a whole number.");
                }

                var deleteByKey = commandType.GetMethod(
                    "Delete",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(long) },
                    null);
                if (deleteByKey == null) throw new MissingMethodException(commandType.FullName, "Delete(long)");
                Invoke(deleteByKey, sdkCommand, new object[] { key });
            }
            else
            {
                var deleteByDocNo = commandType.GetMethod(
                    "Delete",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(string) },
                    null);
                if (deleteByDocNo == null) throw new MissingMethodException(commandType.FullName, "Delete(string)");
                Invoke(deleteByDocNo, sdkCommand, new object[] { docNo });
            }

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "name", "journalEntryDelete" },
                { "deleted", true },
                { "operation", "delete" },
                { "docNo", docNo },
                { "docKey", docKey },
                { "operationUsed", "JournalEntryCommand.Delete" },
                { "auditWarning", "Journal entry delete uses TelroNex hard delete. Use void-journal-entry when the accounting audit trail must keep a cancelled document." }
            };
        }

        /// <summary>
        /// Edits an existing journal entry in a fixed order: open the document, write header
        /// fields, native master fields and the detail patch, recalculate, check balance, call
        /// EndEdit, then Save. Recalculation comes before ValidateJournalBalance so the balance
        /// check runs against totals that include the patched lines.
        /// </summary>
        public IDictionary<string, object> UpdateJournalEntry(IDictionary<string, object> command)
        {
            var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
            var sdkCommand = CreateJournalEntryCommand(commandType);
            // Fails if neither identifier is given, if docKey is not a whole number, or if the SDK
            // returns no document.
            var journalEntry = EditDocumentByDocKeyOrDocNo(commandType, sdkCommand, command, "journal entry");
            // Each header property is written only when the command carries that key, so fields
            // left out of the command keep their stored values.
            SetPropertyIfCommandValueIfExists(journalEntry, "DocDate", command, "docDate");
            SetPropertyIfCommandValueIfExists(journalEntry, "Description", command, "description");
            SetPropertyIfCommandValueIfExists(journalEntry, "JournalType", command, "journalType");
            SetPropertyIfCommandValueIfExists(journalEntry, "Ref", command, "ref");
            SetPropertyIfCommandValueIfExists(journalEntry, "Note", command, "note");
            var nativeFieldWrites = ApplyNativeMasterFields(journalEntry, command);
            var detailEdit = ApplyGLJournalDetailPatch(journalEntry, command);
            // RecalculateNetTotal and EndEdit are optional here and are skipped if the document
            // type lacks them, while Save is required.
            InvokeNoArgIfExists(journalEntry, "RecalculateNetTotal");
            ValidateJournalBalance(journalEntry);
            InvokeNoArgIfExists(journalEntry, "EndEdit");
            InvokeNoArg(journalEntry, "Save");
            // The operationUsed label is fixed, whichever Edit or View overload actually opened
            // the document.
            var result = JournalEntryResult("journalEntryUpdate", journalEntry, "TelroNex.GL.JournalEntry.JournalEntryCommand.Edit(string) + Save");
            AddNativeFieldWriteResult(result, nativeFieldWrites, journalEntry);
            result["saved"] = true;
            result["detailEdit"] = detailEdit;
            // Reports lines as updated only when the detail patch result holds a boolean true
            // under "requested". A "none" mode or an empty line list leaves it at "header/simple".
            result["updatedFields"] = detailEdit["requested"] is bool && (bool)detailEdit["requested"] ? "header/simple+lines" : "header/simple";
            return result;
        }

        /// <summary>
        /// Edits a cash book entry in the same order as the journal update. It adds
        /// UpdateTotalPayment after recalculation and uses ValidateIfAvailable in place of the
        /// journal balance check.
        /// </summary>
        public IDictionary<string, object> UpdateGLCashBookEntry(IDictionary<string, object> command)
        {
            var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
            var sdkCommand = CreateTelroNexCommand(commandType);
            var cashBook = EditDocumentByDocKeyOrDocNo(commandType, sdkCommand, command, "cash book entry");
            ApplyGLCashBookHeaderFields(cashBook, command);
            var nativeFieldWrites = ApplyNativeMasterFields(cashBook, command);
            var detailEdit = ApplyGLCashBookDetailPatch(cashBook, command);
            InvokeNoArgIfExists(cashBook, "RecalculateNetTotal");
            InvokeNoArgIfExists(cashBook, "UpdateTotalPayment");
            ValidateIfAvailable(cashBook, "TelroNex CashBook.Validate returned false.");
            InvokeNoArgIfExists(cashBook, "EndEdit");
            InvokeNoArg(cashBook, "Save");
            var result = GLCashBookEntryResult("glCashBookEntryUpdate", cashBook, "TelroNex.GL.CashBook.CashBookCommand.Edit(string) + Save");
            AddNativeFieldWriteResult(result, nativeFieldWrites, cashBook);
            result["saved"] = true;
            result["detailEdit"] = detailEdit;
            // Here "requested" can be true because of line changes, payment changes or both, which
            // is why the label names lines and payments together.
            result["updatedFields"] = detailEdit["requested"] is bool && (bool)detailEdit["requested"] ? "header/simple+lines/payments" : "header/simple";
            return result;
        }

        /// <summary>
        /// Creates a new journal entry. When save is false the entry is built and validated but not
        /// saved, which makes this a dry run whose result name becomes "journalEntryValidation".
        /// </summary>
        private IDictionary<string, object> BuildJournalEntry(IDictionary<string, object> command, bool save)
        {
            var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
            var sdkCommand = CreateJournalEntryCommand(commandType);
            var addNew = commandType.GetMethod(
                "AddNew",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new[] { typeof(bool) },
                null);
            if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew(bool)");

            // AddNew is called with true. The returned object is the document that all later
            // property writes, detail additions and the Save call act on.
            var journalEntry = Invoke(addNew, sdkCommand, new object[] { true });
            // When docDate is absent, today's date is formatted as yyyy-MM-dd with the invariant
            // culture and passed through ParseDate, so default and supplied dates take the same
            // parsing path.
            SetProperty(journalEntry, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
            // The journal type falls back to the configured default. If that default is also
            // empty, the pre-save check rejects the entry when saving.
            SetProperty(journalEntry, "JournalType", Optional(command, "journalType", GetDefaultJournalEntryJournalType()));
            SetPropertyIfCommandValue(journalEntry, "DocNo", command, "docNo");
            SetPropertyIfCommandValue(journalEntry, "Description", command, "description");
            // PostGLAndTaxTrans is forced to true only when the document type exposes it.
            SetPropertyIfExists(journalEntry, "PostGLAndTaxTrans", true);
            var nativeFieldWrites = ApplyNativeMasterFields(journalEntry, command);
            AddJournalEntryDetails(journalEntry, command);
            // Unlike the update path, RecalculateNetTotal is required here and a missing method
            // throws. The totals are recomputed after the details are added and before Validate
            // runs.
            InvokeNoArg(journalEntry, "RecalculateNetTotal");
            var validate = journalEntry.GetType().GetMethod(
                "Validate",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                Type.EmptyTypes,
                null);
            if (validate == null) throw new MissingMethodException(journalEntry.GetType().FullName, "Validate()");
            var valid = Invoke(validate, journalEntry, null);
            // Only a boolean false counts as failure. A null or non-boolean return from Validate
            // lets the build continue.
            if (valid is bool && !(bool)valid)
            {
                throw new InvalidOperationException("TelroNex journal entry validation returned false.");
            }

            if (save)
            {
                // The stricter pre-save checks, including account lookups, run only when saving,
                // so a dry run never needs the accounts to exist.
                ValidateJournalEntryPreSave(journalEntry, command);
                try
                {
                    InvokeNoArg(journalEntry, "Save");
                }
                catch (NullReferenceException ex)
                {
                    throw WrapJournalEntrySaveException(ex, journalEntry, command);
                }
            }

            var result = JournalEntryResult(save ? "journalEntry" : "journalEntryValidation", journalEntry, "TelroNex.GL.JournalEntry.JournalEntryCommand.AddNew");
            AddNativeFieldWriteResult(result, nativeFieldWrites, journalEntry);
            result["saved"] = save;
            return result;
        }

        /// <summary>
        /// Rejects a save when the journal type is blank, when no detail table is found or it has
        /// zero rows, or when any row lacks an account number. Each row's account is passed to
        /// EnsureGLAccountExists, so an account used on three rows is checked three times.
        /// </summary>
        private void ValidateJournalEntryPreSave(object journal, IDictionary<string, object> command)
        {
            var journalType = Convert.ToString(GetProperty(journal, "JournalType"));
            if (string.IsNullOrWhiteSpace(journalType))
            {
                throw new InvalidOperationException("Journal entry journalType is empty. Configure TelroNex Journal Entry default journal type or send journalType.");
            }

            var detail = FindDetailTable(journal);
            if (detail == null || detail.Rows.Count == 0)
            {
                throw new InvalidOperationException("Journal entry requires at least one detail line.");
            }

            foreach (DataRow row in detail.Rows)
            {
                // The account number is read under whichever of the three column names the detail
                // table carries, matching the diagnostics below.
                var accNo = FirstTableValue(row, detail, "AccNo", "AccountNo", "GLAccNo");
                if (string.IsNullOrWhiteSpace(accNo))
                {
                    throw new InvalidOperationException("Journal entry detail line is missing accountNo/AccNo. Send payload accNo, accountNo, or lines[].accNo.");
                }

                EnsureGLAccountExists(accNo);
            }
        }

        /// <summary>
        /// Builds a replacement exception whose message combines guidance with a snapshot of the
        /// document. The original exception is kept as the inner exception so its stack trace is
        /// preserved.
        /// </summary>
        private Exception WrapJournalEntrySaveException(Exception ex, object journal, IDictionary<string, object> command)
        {
            var diagnostics = JournalEntryDiagnostics(journal, command);
            return new InvalidOperationException(
                "Journal entry save failed inside TelroNex SDK. The connector built and validated the journal entry, "
                + "but TelroNex returned System.NullReferenceException during Save. Check TelroNex API/Control API license "
                + "or write permission, journal type, document numbering, GL account settings, period lock, and tax settings. "
                + "Diagnostics: " + diagnostics,
                ex);
        }

        /// <summary>
        /// Builds a one-line snapshot of the document for error messages. Posting accounts are
        /// listed once each in order of first appearance, so rows on accounts 1000, 2000 and 1000
        /// give "1000,2000".
        /// </summary>
        private string JournalEntryDiagnostics(object journal, IDictionary<string, object> command)
        {
            var accounts = new List<string>();
            var detail = FindDetailTable(journal);
            if (detail != null)
            {
                foreach (DataRow row in detail.Rows)
                {
                    var value = FirstTableValue(row, detail, "AccNo", "AccountNo", "GLAccNo");
                    if (!string.IsNullOrWhiteSpace(value) && !accounts.Contains(value))
                    {
                        accounts.Add(value);
                    }
                }
            }

            // The format is "key=value" pairs separated by "; ". It reads header properties
            // through GetPropertyText and ends with the per-line dump.
            return "docNo=" + GetPropertyText(journal, "DocNo")
                + "; docKey=" + GetPropertyText(journal, "DocKey")
                + "; docDate=" + GetPropertyText(journal, "DocDate")
                + "; journalType=" + GetPropertyText(journal, "JournalType")
                + "; currencyCode=" + GetPropertyText(journal, "CurrencyCode")
                + "; currencyRate=" + GetPropertyText(journal, "CurrencyRate")
                + "; totalDR=" + GetPropertyText(journal, "TotalDR")
                + "; totalCR=" + GetPropertyText(journal, "TotalCR")
                + "; detailCount=" + (detail == null ? 0 : detail.Rows.Count).ToString(CultureInfo.InvariantCulture)
                + "; postingAccounts=" + string.Join(",", accounts.ToArray())
                + "; lines=" + JournalEntryLineDiagnostics(detail);
        }

        /// <summary>
        /// Returns "none" for a missing or empty table. Otherwise each row becomes
        /// "#n{AccNo=...,DR=...,...}", numbered from 1 and joined with "|", so two rows give
        /// "#1{...}|#2{...}".
        /// </summary>
        private static string JournalEntryLineDiagnostics(DataTable table)
        {
            if (table == null || table.Rows.Count == 0)
            {
                return "none";
            }

            var lines = new List<string>();
            var index = 0;
            foreach (DataRow row in table.Rows)
            {
                index++;
                lines.Add("#" + index.ToString(CultureInfo.InvariantCulture)
                    + "{AccNo=" + FirstTableValue(row, table, "AccNo", "AccountNo", "GLAccNo")
                    + ",DR=" + TableValue(row, table, "DR")
                    + ",CR=" + TableValue(row, table, "CR")
                    + ",TotalDR=" + TableValue(row, table, "TotalDR")
                    + ",TotalCR=" + TableValue(row, table, "TotalCR")
                    + ",TaxCode=" + TableValue(row, table, "TaxCode")
                    + ",TaxableDR=" + TableValue(row, table, "TaxableDR")
                    + ",TaxableCR=" + TableValue(row, table, "TaxableCR")
                    + "}");
            }

            return string.Join("|", lines.ToArray());
        }

        /// <summary>
        /// Finds a public static Create overload by using the runtime types of the session and
        /// dbSetting fields as the parameter list, then invokes it with a null target because the
        /// method is static. Both fields must be non-null, since GetType on a null reference
        /// throws.
        /// </summary>
        private object CreateJournalEntryCommand(Type commandType)
        {
            var create = commandType.GetMethod(
                "Create",
                BindingFlags.Static | BindingFlags.Public,
                null,
                new[] { session.GetType(), dbSetting.GetType() },
                null);
            if (create == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession,DBSetting)");
            return Invoke(create, null, new object[] { session, dbSetting });
        }

        /// <summary>
        /// Read-only counterpart of the edit lookup below. It applies the same identifier rules and
        /// docKey precedence, has no fallback overload, and throws "not found" when View returns
        /// null.
        /// </summary>
        private object ViewDocumentByDocKeyOrDocNo(Type commandType, object sdkCommand, IDictionary<string, object> command, string documentName)
        {
            var docKey = Optional(command, "docKey", "");
            var docNo = Optional(command, "docNo", "");
            if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo))
            {
                throw new InvalidOperationException("Missing command value: docNo or docKey");
            }

            object document;
            if (!string.IsNullOrWhiteSpace(docKey))
            {
                long key;
                if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
                {
                    throw new FormatException(documentName + " docKey must be a whole number.");
                }

                var viewByKey = commandType.GetMethod(
                    "View",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(long) },
                    null);
                if (viewByKey == null) throw new MissingMethodException(commandType.FullName, "View(long)");
                document = Invoke(viewByKey, sdkCommand, new object[] { key });
            }
            else
            {
                var viewByDocNo = commandType.GetMethod(
                    "View",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(string) },
                    null);
                if (viewByDocNo == null) throw new MissingMethodException(commandType.FullName, "View(string)");
                document = Invoke(viewByDocNo, sdkCommand, new object[] { docNo });
            }

            if (document == null)
            {
                throw new InvalidOperationException(documentName + " was not found.");
            }

            return document;
        }

        /// <summary>
        /// Opens a document for changes and prefers Edit, falling back to View with the same kind
        /// of identifier. For example, docKey "42" with no Edit(long) calls View(42). A failed key
        /// lookup never falls back to docNo.
        /// </summary>
        private object EditDocumentByDocKeyOrDocNo(Type commandType, object sdkCommand, IDictionary<string, object> command, string documentName)
        {
            var docKey = Optional(command, "docKey", "");
            var docNo = Optional(command, "docNo", "");
            if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo))
            {
                throw new InvalidOperationException("Missing command value: docNo or docKey");
            }

            object document;
            if (!string.IsNullOrWhiteSpace(docKey))
            {
                long key;
                if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out key))
                {
                    throw new FormatException(documentName + " docKey must be a whole number.");
                }

                var editByKey = commandType.GetMethod(
                    "Edit",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(long) },
                    null);
                if (editByKey != null)
                {
                    document = Invoke(editByKey, sdkCommand, new object[] { key });
                }
                else
                {
                    var viewByKey = commandType.GetMethod(
                        "View",
                        BindingFlags.Instance | BindingFlags.Public,
                        null,
                        new[] { typeof(long) },
                        null);
                    if (viewByKey == null) throw new MissingMethodException(commandType.FullName, "Edit(long) or View(long)");
                    document = Invoke(viewByKey, sdkCommand, new object[] { key });
                }
            }
            else
            {
                var editByDocNo = commandType.GetMethod(
                    "Edit",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    new[] { typeof(string) },
                    null);
                if (editByDocNo != null)
                {
                    document = Invoke(editByDocNo, sdkCommand, new object[] { docNo });
                }
                else
                {
                    var viewByDocNo = commandType.GetMethod(
                        "View",
                        BindingFlags.Instance | BindingFlags.Public,
                        null,
                        new[] { typeof(string) },
                        null);
                    if (viewByDocNo == null) throw new MissingMethodException(commandType.FullName, "Edit(string) or View(string)");
                    document = Invoke(viewByDocNo, sdkCommand, new object[] { docNo });
                }
            }

            // A null from either Edit or View ends the update here, before any field is written.
            if (document == null)
            {
                throw new InvalidOperationException(documentName + " was not found or cannot be edited.");
            }

            return document;
        }

        /// <summary>
        /// Applies line changes to a journal entry. The mode defaults to "replace" when lines are
        /// supplied and to "none" otherwise, and it is trimmed and lower-cased so " Append "
        /// becomes "append". An empty line list changes nothing, whatever the mode.
        /// </summary>
        private IDictionary<string, object> ApplyGLJournalDetailPatch(object journal, IDictionary<string, object> command)
        {
            var lines = JournalLineObjects(command);
            var mode = Optional(command, "detailMode", lines == null ? "none" : "replace").Trim().ToLowerInvariant();
            if (mode == "none" || lines == null || lines.Count == 0)
            {
                return DetailPatchResult(mode, false, 0);
            }

            var changedLines = 0;
            // Modes are checked in turn, and an unsupported mode reaches the final else and throws
            // before any detail has been touched.
            if (mode == "replace")
            {
                // Replace clears all existing details and then rebuilds them from the command
                // through AddJournalEntryDetails, which reads the lines from the command again.
                // The count reported is the number of supplied lines.
                InvokeNoArg(journal, "ClearDetails");
                AddJournalEntryDetails(journal, command);
                changedLines = lines.Count;
            }
            else if (mode == "append" || mode == "add")
            {
                // Append adds a fresh detail for each supplied line and fills it with the same
                // value rules used by update.
                foreach (var line in lines)
                {
                    ApplyJournalEntryDetailValues(AddGLGenericDetail(journal), line);
                    changedLines++;
                }
            }
            else if (mode == "update" || mode == "edit")
            {
                foreach (var line in lines)
                {
                    // Update locates an existing detail for each line through EditGenericDetail
                    // and overwrites only the values that line supplies.
                    ApplyJournalEntryDetailValues(EditGenericDetail(journal, line, "journal entry detail"), line);
                    changedLines++;
                }
            }
            else if (mode == "delete" || mode == "remove")
            {
                // Deletions run in the order returned by InDeleteOrder, not in the order the lines
                // were supplied.
                foreach (var line in InDeleteOrder(lines))
                {
                    DeleteGenericDetail(journal, line, "journal entry detail");
                    changedLines++;
                }
            }
            else
            {
                throw new InvalidOperationException("Unsupported journal entry detailMode: " + mode);
            }

            return DetailPatchResult(mode, true, changedLines);
        }

        /// <summary>
        /// Writes one detail line, setting each property only when the line carries one of the
        /// listed keys and the detail exposes that property. For example,
        /// {"accountNo":"1000","dr":100} sets AccNo and DR and leaves CR and the other fields
        /// untouched.
        /// </summary>
        private void ApplyJournalEntryDetailValues(object detail, IDictionary<string, object> line)
        {
            SetPropertyIfLineValueIfExists(detail, "AccNo", line, "accNo", "accountNo", "AccNo");
            SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription", "Description");
            SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo", "ProjNo");
            SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo", "DeptNo");
            SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode", "TaxCode");
            SetPropertyIfLineValueIfExists(detail, "TaxableAmt", line, "taxableAmt", "taxableAmount");
            // DR is written only when one of the debit keys is present, so an update that sends
            // only a credit keeps the stored debit.
            if (HasLine(line, "debit", "dr", "debitAmount", "Debit"))
            {
                SetPropertyIfExists(detail, "DR", LineDecimal(line, "debit", "dr", "debitAmount", "Debit"));
            }

            if (HasLine(line, "credit", "cr", "creditAmount", "Credit"))
            {
                SetPropertyIfExists(detail, "CR", LineDecimal(line, "credit", "cr", "creditAmount", "Credit"));
            }

            // Native detail fields are applied after the named properties, so their writes land
            // last. EndEdit then closes the line.
            ApplyNativeDetailFields(detail, line);
            InvokeNoArgIfExists(detail, "EndEdit");
        }

        /// <summary>
        /// Applies line and payment changes to a cash book, with one detailMode covering both
        /// lists. Lines come from "lines" or "details", and payments from any of the three payment
        /// keys.
        /// </summary>
        private IDictionary<string, object> ApplyGLCashBookDetailPatch(object cashBook, IDictionary<string, object> command)
        {
            var lines = CashBookLineObjects(command, "lines", "details");
            var payments = CashBookLineObjects(command, "payments", "paymentDetails", "paymentLines");
            var mode = Optional(command, "detailMode", lines == null && payments == null ? "none" : "replace").Trim().ToLowerInvariant();
            // Unlike the journal patch, there is no check for empty lists here, so a supplied but
            // empty list still counts as requested.
            if (mode == "none" || (lines == null && payments == null))
            {
                return DetailPatchResult(mode, false, 0);
            }

            var changedLines = 0;
            if (lines != null)
            {
                // The reported count is the sum of what the two helpers return, so for example 2
                // changed lines plus 1 changed payment gives 3.
                changedLines += ApplyGLCashBookLinePatch(cashBook, lines, mode);
            }

            if (payments != null)
            {
                changedLines += ApplyGLCashBookPaymentPatch(cashBook, payments, mode);
            }

            return DetailPatchResult(mode, true, changedLines);
        }
    }
