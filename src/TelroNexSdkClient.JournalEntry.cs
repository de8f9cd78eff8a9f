/*
 * Deletes, cancels, creates and edits general-ledger journal entries and cash book entries by
 * calling command types of the TelroNex SDK through reflection, and returns a string-keyed result
 * dictionary for each. Each public operation resolves the SDK command type by name, creates a
 * command object, and finds the document by a numeric docKey or, failing that, a docNo. Updates
 * then follow a fixed sequence on the loaded document: header fields, native master fields, a
 * detail patch, recalculation, validation, EndEdit and Save. New journal entries are built by
 * BuildJournalEntry, which checks the entry before saving and, when the SDK's Save throws a
 * NullReferenceException, adds diagnostics to the error.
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
    /// Hard-deletes a cash book entry; docKey takes precedence over docNo when both are sent, so
    /// {docKey:"42", docNo:"CB-1"} calls Delete(42). The return value of Delete is not read, so the
    /// result reports ok and deleted whenever the call returns without throwing.
    /// </summary>
    public IDictionary<string, object> DeleteGLCashBookEntry(IDictionary<string, object> command)
    {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        var sdkCommand = CreateTelroNexCommand(commandType);
        var docKey = Optional(command, "docKey", "");
        var docNo = Optional(command, "docNo", "");
        if (string.IsNullOrWhiteSpace(docKey) && string.IsNullOrWhiteSpace(docNo))
        {
            throw new InvalidOperationException("Missing command value: docNo or docKey");
        }

        if (!string.IsNullOrWhiteSpace(docKey))
        {
            long parsedDocKey;
            // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " 42 "
            // and "-5" parse. "4.0" and values beyond the long range fail and raise
            // FormatException.
            if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDocKey))
            {
                throw new FormatException("Cash book docKey must be a whole number.");
            }

            // The explicit parameter array selects the Delete(long) overload exactly; without it,
            // an ambiguous match between Delete(long) and Delete(string) would be possible.
            var deleteByKey = commandType.GetMethod("Delete", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (deleteByKey == null) throw new MissingMethodException(commandType.FullName, "Delete(long)");
            Invoke(deleteByKey, sdkCommand, parsedDocKey);
        }
        else
        {
            var deleteByNo = commandType.GetMethod("Delete", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (deleteByNo == null) throw new MissingMethodException(commandType.FullName, "Delete(string)");
            Invoke(deleteByNo, sdkCommand, docNo);
        }

        // Both docNo and docKey are echoed as received, so one of them is an empty string when the
        // caller sent only the other.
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
    /// Cancels (voids) a journal entry rather than removing it; operation is only echoed into the
    /// result, so callers can tag the same cancellation as "void" or "cancel".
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

        object cancelled;
        if (!string.IsNullOrWhiteSpace(docKey))
        {
            long parsedDocKey;
            if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDocKey))
            {
                throw new FormatException("Journal entry docKey must be a whole number.");
            }

            var cancelByKey = commandType.GetMethod("CancelDocument", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (cancelByKey == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(long)");
            // CancelDocument's return value is kept because it may report failure as a bool rather
            // than by throwing.
            cancelled = Invoke(cancelByKey, sdkCommand, parsedDocKey);
        }
        else
        {
            var cancelByNo = commandType.GetMethod("CancelDocument", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (cancelByNo == null) throw new MissingMethodException(commandType.FullName, "CancelDocument(string)");
            cancelled = Invoke(cancelByNo, sdkCommand, docNo);
        }

        // ok is false only when CancelDocument returned the boolean false; a null or non-bool
        // return counts as success.
        return new Dictionary<string, object>
        {
            { "ok", !(cancelled is bool) || (bool)cancelled },
            { "name", "journalEntryCancellation" },
            { "operation", operation },
            { "docNo", docNo },
            { "docKey", docKey },
            { "operationUsed", "JournalEntryCommand.CancelDocument" },
            { "auditNote", "Journal entry void uses TelroNex cancellation semantics to keep the accounting audit trail." }
        };
    }

    /// <summary>
    /// Journal-entry counterpart of DeleteGLCashBookEntry, with the same docKey-over-docNo choice
    /// and the same unconditional success result after Delete returns.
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
            long parsedDocKey;
            if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDocKey))
            {
                throw new FormatException("Journal entry docKey must be a whole number.");
            }

            var deleteByKey = commandType.GetMethod("Delete", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (deleteByKey == null) throw new MissingMethodException(commandType.FullName, "Delete(long)");
            Invoke(deleteByKey, sdkCommand, parsedDocKey);
        }
        else
        {
            var deleteByNo = commandType.GetMethod("Delete", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (deleteByNo == null) throw new MissingMethodException(commandType.FullName, "Delete(string)");
            Invoke(deleteByNo, sdkCommand, docNo);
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
    /// Edits an existing journal entry in place. Header fields are only touched when present in the
    /// command, so an omitted description keeps its stored value.
    /// </summary>
    public IDictionary<string, object> UpdateJournalEntry(IDictionary<string, object> command)
    {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
        var sdkCommand = CreateJournalEntryCommand(commandType);
        var journal = EditDocumentByDocKeyOrDocNo(commandType, sdkCommand, command, "journal entry");
        SetPropertyIfCommandValueIfExists(journal, "DocDate", command, "docDate");
        SetPropertyIfCommandValueIfExists(journal, "Description", command, "description");
        SetPropertyIfCommandValueIfExists(journal, "JournalType", command, "journalType");
        SetPropertyIfCommandValueIfExists(journal, "Ref", command, "ref");
        SetPropertyIfCommandValueIfExists(journal, "Note", command, "note");
        // Native master fields are applied after the named header fields, so they are written last
        // for any property both paths set.
        var nativeResult = ApplyNativeMasterFields(journal, command);
        var detailResult = ApplyGLJournalDetailPatch(journal, command);
        // Totals are recalculated after the detail patch and before the balance check, so the
        // check sees the patched lines rather than the totals loaded from storage.
        InvokeNoArgIfExists(journal, "RecalculateNetTotal");
        ValidateJournalBalance(journal);
        InvokeNoArgIfExists(journal, "EndEdit");
        // Save is required, unlike the optional EndEdit, so a journal object without Save fails
        // here after all edits have been applied in memory.
        InvokeNoArg(journal, "Save");

        var result = JournalEntryResult("journalEntryUpdate", journal, "TelroNex.GL.JournalEntry.JournalEntryCommand.Edit(string) + Save");
        AddNativeFieldWriteResult(result, nativeResult, journal);
        result["saved"] = true;
        result["detailEdit"] = detailResult;
        // updatedFields reads the requested flag from the patch result. Example: detailMode "none"
        // yields "header/simple", while any applied line patch yields "header/simple+lines".
        result["updatedFields"] = ((detailResult["requested"] is bool) && ((bool)detailResult["requested"])) ? "header/simple+lines" : "header/simple";
        return result;
    }

    /// <summary>
    /// Cash book version of UpdateJournalEntry; it also refreshes payment totals and uses the
    /// optional Validate, whose false result raises the given message.
    /// </summary>
    public IDictionary<string, object> UpdateGLCashBookEntry(IDictionary<string, object> command)
    {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.CashBook.CashBookCommand");
        var sdkCommand = CreateTelroNexCommand(commandType);
        var cashBook = EditDocumentByDocKeyOrDocNo(commandType, sdkCommand, command, "cash book entry");
        ApplyGLCashBookHeaderFields(cashBook, command);
        var nativeResult = ApplyNativeMasterFields(cashBook, command);
        var detailResult = ApplyGLCashBookDetailPatch(cashBook, command);
        InvokeNoArgIfExists(cashBook, "RecalculateNetTotal");
        // UpdateTotalPayment runs after the detail patch because payments may have been replaced,
        // added or removed by ApplyGLCashBookDetailPatch.
        InvokeNoArgIfExists(cashBook, "UpdateTotalPayment");
        ValidateIfAvailable(cashBook, "TelroNex CashBook.Validate returned false.");
        InvokeNoArgIfExists(cashBook, "EndEdit");
        InvokeNoArg(cashBook, "Save");

        var result = GLCashBookEntryResult("glCashBookEntryUpdate", cashBook, "TelroNex.GL.CashBook.CashBookCommand.Edit(string) + Save");
        AddNativeFieldWriteResult(result, nativeResult, cashBook);
        result["saved"] = true;
        result["detailEdit"] = detailResult;
        result["updatedFields"] = ((detailResult["requested"] is bool) && ((bool)detailResult["requested"])) ? "header/simple+lines/payments" : "header/simple";
        return result;
    }

    /// <summary>
    /// Builds a new journal entry and either saves it (save true) or stops after validation (save
    /// false), returning the same result shape with saved set to match and name "journalEntry" or
    /// "journalEntryValidation".
    /// </summary>
    private IDictionary<string, object> BuildJournalEntry(IDictionary<string, object> command, bool save)
    {
        var commandType = TelroNexAssemblyLoader.RequireType("TelroNex.GL.JournalEntry.JournalEntryCommand");
        var sdkCommand = CreateJournalEntryCommand(commandType);
        var addNew = commandType.GetMethod("AddNew", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(bool) }, null);
        if (addNew == null) throw new MissingMethodException(commandType.FullName, "AddNew(bool)");

        // AddNew(true) returns the new journal object that every later property and method call
        // acts on.
        var journal = Invoke(addNew, sdkCommand, true);
        // When docDate is absent, today's date is formatted as yyyy-MM-dd with the invariant
        // culture, so ParseDate always receives the same text shape whatever the machine locale.
        SetProperty(journal, "DocDate", ParseDate(Optional(command, "docDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        SetProperty(journal, "JournalType", Optional(command, "journalType", GetDefaultJournalEntryJournalType()));
        // DocNo is only set when sent, leaving the SDK's own document numbering in effect
        // otherwise.
        SetPropertyIfCommandValue(journal, "DocNo", command, "docNo");
        SetPropertyIfCommandValue(journal, "Description", command, "description");
        SetPropertyIfExists(journal, "PostGLAndTaxTrans", true);

        var nativeResult = ApplyNativeMasterFields(journal, command);
        AddJournalEntryDetails(journal, command);
        // RecalculateNetTotal is required here and must run after the details are added so that
        // Validate checks the final totals.
        InvokeNoArg(journal, "RecalculateNetTotal");

        var validate = journal.GetType().GetMethod("Validate", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
        if (validate == null) throw new MissingMethodException(journal.GetType().FullName, "Validate()");
        // Only a boolean false fails validation; a void or non-bool Validate result is treated as
        // passing.
        var valid = Invoke(validate, journal, (object[])null);
        if (valid is bool && !((bool)valid))
        {
            throw new InvalidOperationException("TelroNex journal entry validation returned false.");
        }

        if (save)
        {
            // The stricter pre-save checks run only when saving, so a validation-only call can
            // return a result for an entry with an empty journal type or unknown accounts.
            ValidateJournalEntryPreSave(journal, command);
            try
            {
                InvokeNoArg(journal, "Save");
            }
            catch (NullReferenceException ex)
            {
                throw WrapJournalEntrySaveException(ex, journal, command);
            }
        }

        var result = JournalEntryResult(save ? "journalEntry" : "journalEntryValidation", journal, "TelroNex.GL.JournalEntry.JournalEntryCommand.AddNew");
        AddNativeFieldWriteResult(result, nativeResult, journal);
        result["saved"] = save;
        return result;
    }

    /// <summary>
    /// Checks run in order: a non-empty JournalType, at least one detail row, then an account
    /// number on every row, each checked with EnsureGLAccountExists. The first failure stops the
    /// loop, so later rows are not examined.
    /// </summary>
    private void ValidateJournalEntryPreSave(object journal, IDictionary<string, object> command)
    {
        var journalType = Convert.ToString(GetProperty(journal, "JournalType"));
        if (string.IsNullOrWhiteSpace(journalType))
        {
            throw new InvalidOperationException("Journal entry journalType is empty. Configure TelroNex Journal Entry default journal type or send journalType.");
        }

        var table = FindDetailTable(journal);
        if (table == null || table.Rows.Count == 0)
        {
            throw new InvalidOperationException("Journal entry requires at least one detail line.");
        }

        foreach (DataRow row in table.Rows)
        {
            // The account column is read from the first of AccNo, AccountNo or GLAccNo that
            // FirstTableValue finds, matching the column names different detail tables may use.
            var accNo = FirstTableValue(row, table, "AccNo", "AccountNo", "GLAccNo");
            if (string.IsNullOrWhiteSpace(accNo))
            {
                throw new InvalidOperationException("Journal entry detail line is missing accountNo/AccNo. Send payload accNo, accountNo, or lines[].accNo.");
            }

            EnsureGLAccountExists(accNo);
        }
    }

    /// <summary>
    /// Returns rather than throws the exception so the caller's throw statement keeps the control
    /// flow visible. The original exception is attached as the inner exception.
    /// </summary>
    private Exception WrapJournalEntrySaveException(Exception ex, object journal, IDictionary<string, object> command)
    {
        var diagnostics = JournalEntryDiagnostics(journal, command);
        return new InvalidOperationException("Journal entry save failed inside TelroNex SDK. The connector built and validated the journal entry, but TelroNex returned System.NullReferenceException during Save. Check TelroNex API/Control API license or write permission, journal type, document numbering, GL account settings, period lock, and tax settings. Diagnostics: " + diagnostics, ex);
    }

    /// <summary>
    /// Assembles a single-line text of header values, distinct posting accounts and per-line
    /// amounts for error messages. Example: rows with accounts 1000, 2000 and 1000 give
    /// postingAccounts=1000,2000, in first-seen order.
    /// </summary>
    private string JournalEntryDiagnostics(object journal, IDictionary<string, object> command)
    {
        var accounts = new List<string>();
        var table = FindDetailTable(journal);
        if (table != null)
        {
            foreach (DataRow row in table.Rows)
            {
                var accNo = FirstTableValue(row, table, "AccNo", "AccountNo", "GLAccNo");
                if (!string.IsNullOrWhiteSpace(accNo) && !accounts.Contains(accNo))
                {
                    accounts.Add(accNo);
                }
            }
        }
        return "docNo=" + GetPropertyText(journal, "DocNo")
            + "; docKey=" + GetPropertyText(journal, "DocKey")
            + "; docDate=" + GetPropertyText(journal, "DocDate")
            + "; journalType=" + GetPropertyText(journal, "JournalType")
            + "; currencyCode=" + GetPropertyText(journal, "CurrencyCode")
            + "; currencyRate=" + GetPropertyText(journal, "CurrencyRate")
            + "; totalDR=" + GetPropertyText(journal, "TotalDR")
            + "; totalCR=" + GetPropertyText(journal, "TotalCR")
            + "; detailCount=" + (table == null ? 0 : table.Rows.Count).ToString(CultureInfo.InvariantCulture)
            + "; postingAccounts=" + string.Join(",", accounts.ToArray())
            + "; lines=" + JournalEntryLineDiagnostics(table);
    }

    /// <summary>
    /// Formats each detail row as #n{AccNo=...,DR=...,...} with a 1-based index, joined by "|", or
    /// returns "none" for a missing or empty table.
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
    /// Calls the static Create overload whose parameter types equal the runtime types of the
    /// client's session and dbSetting values; an overload declared with base types would not match
    /// this exact lookup.
    /// </summary>
    private object CreateJournalEntryCommand(Type commandType)
    {
        var method = commandType.GetMethod("Create", BindingFlags.Static | BindingFlags.Public, null, new[] { session.GetType(), dbSetting.GetType() }, null);
        if (method == null) throw new MissingMethodException(commandType.FullName, "Create(UserSession,DBSetting)");
        // A null target is passed because Create is static.
        return Invoke(method, null, session, dbSetting);
    }

    /// <summary>
    /// Loads a document read-only through View, using the same docKey-over-docNo rule and parse
    /// checks as the public operations. A null return becomes a "not found" error named after
    /// documentName.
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
            long parsedDocKey;
            if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDocKey))
            {
                throw new FormatException(documentName + " docKey must be a whole number.");
            }

            var viewByKey = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (viewByKey == null) throw new MissingMethodException(commandType.FullName, "View(long)");
            document = Invoke(viewByKey, sdkCommand, parsedDocKey);
        }
        else
        {
            var viewByNo = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (viewByNo == null) throw new MissingMethodException(commandType.FullName, "View(string)");
            document = Invoke(viewByNo, sdkCommand, docNo);
        }
        if (document == null)
        {
            throw new InvalidOperationException(documentName + " was not found.");
        }
        return document;
    }

    /// <summary>
    /// Loads a document for editing, preferring Edit and falling back to View for the same key
    /// form. MissingMethodException is raised only when neither overload exists.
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
            long parsedDocKey;
            if (!long.TryParse(docKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedDocKey))
            {
                throw new FormatException(documentName + " docKey must be a whole number.");
            }

            var editByKey = commandType.GetMethod("Edit", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
            if (editByKey != null)
            {
                document = Invoke(editByKey, sdkCommand, parsedDocKey);
            }
            else
            {
                var viewByKey = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(long) }, null);
                if (viewByKey == null) throw new MissingMethodException(commandType.FullName, "Edit(long) or View(long)");
                document = Invoke(viewByKey, sdkCommand, parsedDocKey);
            }
        }
        else
        {
            var editByNo = commandType.GetMethod("Edit", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
            if (editByNo != null)
            {
                document = Invoke(editByNo, sdkCommand, docNo);
            }
            else
            {
                var viewByNo = commandType.GetMethod("View", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
                if (viewByNo == null) throw new MissingMethodException(commandType.FullName, "Edit(string) or View(string)");
                document = Invoke(viewByNo, sdkCommand, docNo);
            }
        }
        // A null document covers both a missing document and one the SDK refuses to open, hence
        // the combined message.
        if (document == null)
        {
            throw new InvalidOperationException(documentName + " was not found or cannot be edited.");
        }
        return document;
    }

    /// <summary>
    /// Applies the command's detail lines to a journal according to detailMode, returning a summary
    /// with the mode, whether a patch was requested and how many lines were handled.
    /// </summary>
    private IDictionary<string, object> ApplyGLJournalDetailPatch(object journal, IDictionary<string, object> command)
    {
        var lines = JournalLineObjects(command);
        // The mode is trimmed and lower-cased, so " Append " matches "append". It defaults to
        // "replace" when lines are sent and "none" otherwise.
        var mode = Optional(command, "detailMode", lines == null ? "none" : "replace").Trim().ToLowerInvariant();
        // An explicit mode with an empty lines list is reported as not requested and does nothing,
        // even for an unknown mode that would otherwise throw.
        if (mode == "none" || lines == null || lines.Count == 0)
        {
            return DetailPatchResult(mode, false, 0);
        }

        var applied = 0;
        if (mode == "replace")
        {
            // Replace clears every existing detail and rebuilds them from the whole command.
            // applied counts the lines from JournalLineObjects; example: three lines give
            // applied=3.
            InvokeNoArg(journal, "ClearDetails");
            AddJournalEntryDetails(journal, command);
            applied = lines.Count;
        }
        else if (mode == "append" || mode == "add")
        {
            foreach (var line in lines)
            {
                ApplyJournalEntryDetailValues(AddGLGenericDetail(journal), line);
                applied++;
            }
        }
        else if (mode == "update" || mode == "edit")
        {
            foreach (var line in lines)
            {
                // Each update line must identify an existing detail for EditGenericDetail; the
                // same line then supplies the new values.
                ApplyJournalEntryDetailValues(EditGenericDetail(journal, line, "journal entry detail"), line);
                applied++;
            }
        }
        else if (mode == "delete" || mode == "remove")
        {
            // Deletions run in the order InDeleteOrder returns, not necessarily the order the
            // lines were sent.
            foreach (var line in InDeleteOrder(lines))
            {
                DeleteGenericDetail(journal, line, "journal entry detail");
                applied++;
            }
        }
        else
        {
            throw new InvalidOperationException("Unsupported journal entry detailMode: " + mode);
        }

        return DetailPatchResult(mode, true, applied);
    }

    /// <summary>
    /// Copies one payload line onto a detail object, accepting several key spellings per field. A
    /// field whose keys are all absent is left unchanged.
    /// </summary>
    private void ApplyJournalEntryDetailValues(object detail, IDictionary<string, object> line)
    {
        SetPropertyIfLineValueIfExists(detail, "AccNo", line, "accNo", "accountNo", "AccNo");
        SetPropertyIfLineValueIfExists(detail, "Description", line, "description", "lineDescription", "Description");
        SetPropertyIfLineValueIfExists(detail, "ProjNo", line, "projNo", "projectNo", "ProjNo");
        SetPropertyIfLineValueIfExists(detail, "DeptNo", line, "deptNo", "departmentNo", "DeptNo");
        SetPropertyIfLineValueIfExists(detail, "TaxCode", line, "taxCode", "TaxCode");
        SetPropertyIfLineValueIfExists(detail, "TaxableAmt", line, "taxableAmt", "taxableAmount");
        // Debit and credit are set independently, so a line with only debit: 100 sets DR to 100
        // and keeps the detail's existing CR.
        if (HasLine(line, "debit", "dr", "debitAmount", "Debit"))
        {
            SetPropertyIfExists(detail, "DR", LineDecimal(line, "debit", "dr", "debitAmount", "Debit"));
        }
        if (HasLine(line, "credit", "cr", "creditAmount", "Credit"))
        {
            SetPropertyIfExists(detail, "CR", LineDecimal(line, "credit", "cr", "creditAmount", "Credit"));
        }
        // Native detail fields run after the named fields and before EndEdit, so everything is
        // written before the detail edit is closed.
        ApplyNativeDetailFields(detail, line);
        InvokeNoArgIfExists(detail, "EndEdit");
    }

    /// <summary>
    /// Patches cash book lines and payments with one shared detailMode. applied is their sum;
    /// example: two lines and one payment give applied=3.
    /// </summary>
    private IDictionary<string, object> ApplyGLCashBookDetailPatch(object cashBook, IDictionary<string, object> command)
    {
        var lines = CashBookLineObjects(command, "lines", "details");
        var payments = CashBookLineObjects(command, "payments", "paymentDetails", "paymentLines");
        // The default mode is "replace" when either list is sent, so sending only payments still
        // replaces payments by default.
        var mode = Optional(command, "detailMode", (lines == null && payments == null) ? "none" : "replace").Trim().ToLowerInvariant();
        if (mode == "none" || (lines == null && payments == null))
        {
            return DetailPatchResult(mode, false, 0);
        }

        var applied = 0;
        // Lines are patched before payments, and a list that was not sent is left untouched.
        if (lines != null)
        {
            applied += ApplyGLCashBookLinePatch(cashBook, lines, mode);
        }
        if (payments != null)
        {
            applied += ApplyGLCashBookPaymentPatch(cashBook, payments, mode);
        }
        return DetailPatchResult(mode, true, applied);
    }
}
