/*
 * Defines small nested helpers that hold captured values so other code can pass a single method
 * around as a comparison, callback or deferred call. Two comparers order dictionaries by the
 * ordinal value of OntologyBaseKey for a stored source type. Two hand-written iterator state
 * machines lazily yield, respectively, the dictionaries stored under one key of a command and the
 * trimmed tokens of a delimited string. Three buffers turn (field, expected, attempted, reason)
 * callbacks into write records or failure messages. The remaining closures store a spec, the
 * client and sometimes a command, and forward them to the client's list, view, build, cancel and
 * delete methods; every public field must be assigned before the forwarding method is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed partial class TelroNexSdkClient
{
    /// <summary>
    /// Orders two record dictionaries by comparing their OntologyBaseKey strings ordinally, so the
    /// order ignores culture: for example "B" sorts before "a" because uppercase letters have lower
    /// character codes.
    /// </summary>
    private sealed class OntologyOrdinalComparer
    {
        /// <summary>
        /// Must be assigned before Compare is used; both records are keyed with this same source
        /// type.
        /// </summary>
        public string sourceType;

        public int Compare(IDictionary<string, object> left, IDictionary<string, object> right)
        {
            return string.CompareOrdinal(TelroNexSdkClient.OntologyBaseKey(sourceType, left), TelroNexSdkClient.OntologyBaseKey(sourceType, right));
        }
    }

    /// <summary>
    /// Uses the same comparison as OntologyOrdinalComparer: the ordinal order of OntologyBaseKey
    /// under the stored source type.
    /// </summary>
    private sealed class OntologyArapSortScope
    {
        public string sourceType;

        public int Compare(IDictionary<string, object> left, IDictionary<string, object> right)
        {
            return string.CompareOrdinal(TelroNexSdkClient.OntologyBaseKey(sourceType, left), TelroNexSdkClient.OntologyBaseKey(sourceType, right));
        }
    }

    /// <summary>
    /// Lazily yields the dictionaries stored under one key of a command. A single nested dictionary
    /// is yielded once, and each dictionary element of an enumerable value is yielded in turn.
    /// State -2 marks a fresh enumerable, 0 ready to start, 1 after yielding the single dictionary,
    /// 2 walking the inner enumerator, 3 paused after yielding an element, and -1 finished.
    /// </summary>
    private sealed class CommandObjectEnumerator : IEnumerable<IDictionary<string, object>>, IEnumerable, IEnumerator<IDictionary<string, object>>, IDisposable, IEnumerator
    {
        private IDictionary<string, object> current;

        private int state;

        private int initialThreadId;

        /// <summary>
        /// MoveNext reads command and key; GetEnumerator fills them from commandCopy and lookupKey,
        /// so callers set those two fields before enumerating.
        /// </summary>
        public IDictionary<string, object> command;

        public IDictionary<string, object> commandCopy;

        public string key;

        public string lookupKey;

        /// <summary>
        /// The fields below hold working values across MoveNext calls, so the walk can resume where
        /// the previous call stopped.
        /// </summary>
        public object rawValue;

        public IDictionary<string, object> nestedDictionary;

        public IEnumerable nestedEnumerable;

        public object item;

        public IDictionary<string, object> itemDictionary;

        public IEnumerator itemEnumerator;

        public IDisposable itemDisposable;

        IDictionary<string, object> IEnumerator<IDictionary<string, object>>.Current
        {
            [DebuggerHidden]
            get { return current; }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get { return current; }
        }

        [DebuggerHidden]
        public CommandObjectEnumerator(int e)
        {
            state = e;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        IEnumerator<IDictionary<string, object>> IEnumerable<IDictionary<string, object>>.GetEnumerator()
        {
            CommandObjectEnumerator enumerator;
            // Reuses this instance only on the creating thread and only the first time, because
            // state then moves to 0. A second foreach, or one on another thread, gets a fresh
            // instance, so the two walks never share position fields.
            if (Environment.CurrentManagedThreadId == initialThreadId && state == -2)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new CommandObjectEnumerator(0);
            }

            enumerator.command = commandCopy;
            enumerator.key = lookupKey;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<IDictionary<string, object>>)this).GetEnumerator();
        }

        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // A missing key, a null value or a string yields nothing. A string is an
                        // IEnumerable too, but its characters are never dictionaries.
                        if (!command.TryGetValue(key, out rawValue) || rawValue == null || rawValue is string)
                        {
                            return false;
                        }

                        // This check must come before the IEnumerable test below, because a
                        // dictionary is itself enumerable and would otherwise be walked as
                        // key-value pairs, none of which are dictionaries. State 1 makes the next
                        // call end the sequence after this single result.
                        nestedDictionary = rawValue as IDictionary<string, object>;
                        if (nestedDictionary != null)
                        {
                            current = nestedDictionary;
                            state = 1;
                            return true;
                        }

                        // A value that is neither a dictionary nor enumerable, such as a number,
                        // yields nothing.
                        nestedEnumerable = rawValue as IEnumerable;
                        if (nestedEnumerable == null)
                        {
                            return false;
                        }

                        itemEnumerator = nestedEnumerable.GetEnumerator();
                        state = 2;
                        break;
                    case 1:
                        state = -1;
                        return false;
                    // Resumes the inner walk after an element was yielded.
                    case 3:
                        state = 2;
                        break;
                    default:
                        return false;
                }

                // Elements that are not IDictionary<string, object>, including nulls, are skipped.
                // For example, a list holding a dictionary, 5, null and another dictionary yields
                // the two dictionaries.
                while (itemEnumerator.MoveNext())
                {
                    item = itemEnumerator.Current;
                    itemDictionary = item as IDictionary<string, object>;
                    if (itemDictionary != null)
                    {
                        current = itemDictionary;
                        state = 3;
                        return true;
                    }
                }

                // After the last element, the inner enumerator is released and state -1 makes
                // later calls return false.
                ReleaseEnumerator();
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            // Restarting is not supported; call GetEnumerator again to walk the value a second
            // time.
            throw new NotSupportedException();
        }

        void IDisposable.Dispose()
        {
            // Only states 2 and 3 hold an inner enumerator. In every other state there is nothing
            // to release.
            switch (state)
            {
                case 3:
                case 2:
                    break;
                default:
                    return;
            }
            try
            {
            }
            finally
            {
                ReleaseEnumerator();
            }
        }

        /// <summary>
        /// State is set to -1 before the inner enumerator is disposed, so the walk counts as
        /// finished even if that Dispose throws. The non-generic enumerator is disposed only when
        /// it implements IDisposable.
        /// </summary>
        private void ReleaseEnumerator()
        {
            state = -1;
            itemDisposable = itemEnumerator as IDisposable;
            if (itemDisposable != null)
            {
                itemDisposable.Dispose();
            }
        }
    }

    /// <summary>
    /// Adds one ItemChildWrite per callback, with fixed collection and type arguments and the field
    /// name passed twice. The writes list must be assigned by the caller, because the constructor
    /// leaves it null.
    /// </summary>
    private sealed class ItemChildWriteBuffer
    {
        public IList<ItemChildWrite> writes;

        public ItemChildWriteBuffer()
        {
        }

        /// <summary>
        /// Every call adds a record whether or not the write was attempted; the attempted flag and
        /// the reason are stored as given.
        /// </summary>
        public void RecordItemChildWrite(string field, string expected, bool attempted, string reason)
        {
            writes.Add(new ItemChildWrite("userDefinedFields", "UDF", "Field", field, field, expected, attempted, reason));
        }
    }

    /// <summary>
    /// Adds one ArapMasterChildWrite per callback, under the fixed "userDefinedFields" collection.
    /// As above, writes must be assigned before the first call.
    /// </summary>
    private sealed class ArapMasterChildWriteBuffer
    {
        public IList<ArapMasterChildWrite> writes;

        public ArapMasterChildWriteBuffer()
        {
        }

        public void RecordArapMasterChildWrite(string field, string expected, bool attempted, string reason)
        {
            writes.Add(new ArapMasterChildWrite("userDefinedFields", field, expected, attempted, reason));
        }
    }

    /// <summary>
    /// Collects messages only for writes that were not attempted. The expected value is ignored,
    /// and failures must be assigned by the caller.
    /// </summary>
    private sealed class FailureRecorder
    {
        public List<string> failures;

        public FailureRecorder()
        {
        }

        /// <summary>
        /// Example: ("Code", "X", false, "read-only") adds "Code: read-only", while the same call
        /// with attempted set to true adds nothing.
        /// </summary>
        public void RecordFailure(string field, string expected, bool attempted, string reason)
        {
            if (!attempted)
            {
                failures.Add(field + ": " + reason);
            }
        }
    }

    /// <summary>
    /// Defers loading the sales credit note listing. It passes a fixed listing name, the spec's
    /// command type and null as the third argument; spec and client must be set first.
    /// </summary>
    private sealed class SalesCreditNoteListClosure
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public SalesCreditNoteListClosure()
        {
        }

        public IDictionary<string, object> LoadSalesCreditNotes()
        {
            return client.LoadInvoicingCommandListing("salesCreditNotes", spec.CommandTypeName, null);
        }
    }

    /// <summary>
    /// Same deferred listing call, with the sales debit note listing name.
    /// </summary>
    private sealed class SalesDebitNoteListClosure
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public SalesDebitNoteListClosure()
        {
        }

        public IDictionary<string, object> LoadSalesDebitNotes()
        {
            return client.LoadInvoicingCommandListing("salesDebitNotes", spec.CommandTypeName, null);
        }
    }

    /// <summary>
    /// Same deferred listing call, with the purchase return listing name.
    /// </summary>
    private sealed class PurchaseReturnListClosure
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public PurchaseReturnListClosure()
        {
        }

        public IDictionary<string, object> LoadPurchaseReturns()
        {
            return client.LoadInvoicingCommandListing("purchaseReturns", spec.CommandTypeName, null);
        }
    }

    /// <summary>
    /// Same deferred listing call, with the cash purchase listing name.
    /// </summary>
    private sealed class CashPurchaseListClosure
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public CashPurchaseListClosure()
        {
        }

        public IDictionary<string, object> LoadCashPurchases()
        {
            return client.LoadInvoicingCommandListing("cashPurchases", spec.CommandTypeName, null);
        }
    }

    /// <summary>
    /// Defers viewing one document. It forwards the stored command with the spec's result name and
    /// command type, so all three fields must be set before the call.
    /// </summary>
    private sealed class SalesCreditNoteGetClosure
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public SalesCreditNoteGetClosure()
        {
        }

        public IDictionary<string, object> ViewDocument2()
        {
            return client.ViewInvoicingDocument(spec.ResultName, spec.CommandTypeName, command);
        }
    }

    /// <summary>
    /// Same deferred view call as SalesCreditNoteGetClosure, reading the same three fields.
    /// </summary>
    private sealed class SalesDebitNoteGetClosure
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public SalesDebitNoteGetClosure()
        {
        }

        public IDictionary<string, object> ViewDocument3()
        {
            return client.ViewInvoicingDocument(spec.ResultName, spec.CommandTypeName, command);
        }
    }

    /// <summary>
    /// Same deferred view call, forwarding the stored spec, client and command.
    /// </summary>
    private sealed class PurchaseReturnGetClosure
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public PurchaseReturnGetClosure()
        {
        }

        public IDictionary<string, object> ViewDocument4()
        {
            return client.ViewInvoicingDocument(spec.ResultName, spec.CommandTypeName, command);
        }
    }

    /// <summary>
    /// Same deferred view call, forwarding the stored spec, client and command.
    /// </summary>
    private sealed class CashPurchaseGetClosure
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public CashPurchaseGetClosure()
        {
        }

        public IDictionary<string, object> ViewDocument5()
        {
            return client.ViewInvoicingDocument(spec.ResultName, spec.CommandTypeName, command);
        }
    }

    /// <summary>
    /// Defers building a document from the stored command and spec, with the boolean argument
    /// false. The Query, Fetch and Lookup variants below do exactly the same.
    /// </summary>
    private sealed class BuildDocumentRequest
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public BuildDocumentRequest()
        {
        }

        public IDictionary<string, object> BuildDocument()
        {
            // The false here is the only difference from the Forced variants further down, which
            // pass true.
            return client.BuildInvoicingDocument(command, false, spec);
        }
    }

    private sealed class BuildDocumentQuery
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public BuildDocumentQuery()
        {
        }

        public IDictionary<string, object> BuildDocument()
        {
            return client.BuildInvoicingDocument(command, false, spec);
        }
    }

    private sealed class BuildDocumentFetch
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public BuildDocumentFetch()
        {
        }

        public IDictionary<string, object> BuildDocument()
        {
            return client.BuildInvoicingDocument(command, false, spec);
        }
    }

    private sealed class BuildDocumentLookup
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public BuildDocumentLookup()
        {
        }

        public IDictionary<string, object> BuildDocument()
        {
            return client.BuildInvoicingDocument(command, false, spec);
        }
    }

    /// <summary>
    /// Defers the same build call as the classes above, but passes true as the boolean argument.
    /// Its Query, Fetch and Lookup variants below are identical.
    /// </summary>
    private sealed class BuildDocumentForcedRequest
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public BuildDocumentForcedRequest()
        {
        }

        public IDictionary<string, object> BuildDocument()
        {
            return client.BuildInvoicingDocument(command, true, spec);
        }
    }

    /// <summary>
    /// Same build call with true, forwarding the stored command and spec.
    /// </summary>
    private sealed class BuildDocumentForcedQuery
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public BuildDocumentForcedQuery()
        {
        }

        public IDictionary<string, object> BuildDocument()
        {
            return client.BuildInvoicingDocument(command, true, spec);
        }
    }

    /// <summary>
    /// Same build call with true, forwarding the stored command and spec.
    /// </summary>
    private sealed class BuildDocumentForcedFetch
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public BuildDocumentForcedFetch()
        {
        }

        public IDictionary<string, object> BuildDocument()
        {
            return client.BuildInvoicingDocument(command, true, spec);
        }
    }

    /// <summary>
    /// Same build call with true, forwarding the stored command and spec.
    /// </summary>
    private sealed class BuildDocumentForcedLookup
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public BuildDocumentForcedLookup()
        {
        }

        public IDictionary<string, object> BuildDocument()
        {
            return client.BuildInvoicingDocument(command, true, spec);
        }
    }

    /// <summary>
    /// Defers cancelling a document. It forwards the stored command and spec unchanged; the Query,
    /// Fetch and CashPurchase variants below behave the same.
    /// </summary>
    private sealed class CancelDocumentRequest
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public CancelDocumentRequest()
        {
        }

        public IDictionary<string, object> CancelDocument2()
        {
            return client.CancelInvoicingDocument(command, spec);
        }
    }

    private sealed class CancelDocumentQuery
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public CancelDocumentQuery()
        {
        }

        public IDictionary<string, object> CancelDocument3()
        {
            return client.CancelInvoicingDocument(command, spec);
        }
    }

    private sealed class CancelDocumentFetch
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public CancelDocumentFetch()
        {
        }

        public IDictionary<string, object> CancelDocument4()
        {
            return client.CancelInvoicingDocument(command, spec);
        }
    }

    /// <summary>
    /// Same deferred cancel call, forwarding the stored command and spec.
    /// </summary>
    private sealed class CancelCashPurchaseScope
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public CancelCashPurchaseScope()
        {
        }

        public IDictionary<string, object> CancelDocument5()
        {
            return client.CancelInvoicingDocument(command, spec);
        }
    }

    /// <summary>
    /// Defers deleting a document. It forwards the stored command and spec unchanged; the three
    /// variants below behave the same.
    /// </summary>
    private sealed class DeleteDocumentRequest
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public DeleteDocumentRequest()
        {
        }

        public IDictionary<string, object> DeleteDocument()
        {
            return client.DeleteInvoicingDocument(command, spec);
        }
    }

    private sealed class DeleteDocumentQuery
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public DeleteDocumentQuery()
        {
        }

        public IDictionary<string, object> DeleteDocument()
        {
            return client.DeleteInvoicingDocument(command, spec);
        }
    }

    private sealed class DeleteDocumentFetch
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public DeleteDocumentFetch()
        {
        }

        public IDictionary<string, object> DeleteDocument()
        {
            return client.DeleteInvoicingDocument(command, spec);
        }
    }

    /// <summary>
    /// Same deferred delete call, forwarding the stored command and spec.
    /// </summary>
    private sealed class DeleteCashPurchaseScope
    {
        public InvoicingDocumentSpec spec;

        public TelroNexSdkClient client;

        public IDictionary<string, object> command;

        public DeleteCashPurchaseScope()
        {
        }

        public IDictionary<string, object> DeleteDocument()
        {
            return client.DeleteInvoicingDocument(command, spec);
        }
    }

    /// <summary>
    /// Lazily splits a string on commas, semicolons, carriage returns and line feeds, and yields
    /// each piece trimmed, skipping empty ones. For example, "a, b;;\r\n c ," yields "a", "b" and
    /// "c". State -2 marks a fresh enumerable, 0 ready, 1 scanning, 2 paused after a yield, and -1
    /// finished.
    /// </summary>
    private sealed class DelimitedValueEnumerator : IEnumerable<string>, IEnumerable, IEnumerator<string>, IDisposable, IEnumerator
    {
        private string current;

        private int state;

        private int initialThreadId;

        /// <summary>
        /// MoveNext reads value; GetEnumerator copies it from sourceValue, so callers set
        /// sourceValue before enumerating.
        /// </summary>
        public string value;

        public string sourceValue;

        public string item;

        public string trimmedItem;

        public string[] parts;

        public int index;

        string IEnumerator<string>.Current
        {
            [DebuggerHidden]
            get { return current; }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get { return current; }
        }

        [DebuggerHidden]
        public DelimitedValueEnumerator(int e)
        {
            state = e;
            initialThreadId = Environment.CurrentManagedThreadId;
        }

        [DebuggerHidden]
        IEnumerator<string> IEnumerable<string>.GetEnumerator()
        {
            DelimitedValueEnumerator enumerator;
            // Reuses this instance only on the creating thread and only once. Later or
            // cross-thread enumerations get their own instance, so index and parts are never
            // shared.
            if (Environment.CurrentManagedThreadId == initialThreadId && state == -2)
            {
                state = 0;
                enumerator = this;
            }
            else
            {
                enumerator = new DelimitedValueEnumerator(0);
            }

            enumerator.value = sourceValue;
            return enumerator;
        }

        [DebuggerHidden]
        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<string>)this).GetEnumerator();
        }

        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // A null, empty or whitespace-only input yields nothing and is never
                        // split.
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            return false;
                        }

                        state = 1;
                        // RemoveEmptyEntries drops zero-length pieces between adjacent delimiters,
                        // but a piece made only of spaces survives the split, hence the trim check
                        // below. Tabs are not delimiters, so "a\tb" stays one token.
                        parts = value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        index = 0;
                        break;
                    // Resuming after a yield first steps past the token that was just returned.
                    case 2:
                        state = 1;
                        index++;
                        break;
                    default:
                        return false;
                }

                while (index < parts.Length)
                {
                    item = parts[index];
                    trimmedItem = item.Trim();
                    // A blank piece, such as the spaces in "a,  ,b", trims to empty and is skipped
                    // without ending the sequence.
                    if (!string.IsNullOrEmpty(trimmedItem))
                    {
                        current = trimmedItem;
                        state = 2;
                        return true;
                    }

                    index++;
                }

                // Reaching the end of parts marks the enumerator finished, so later calls return
                // false.
                ReleaseEnumerator();
                return false;
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only states 1 and 2 are mid-walk. Disposing just marks the enumerator finished, because
        /// it holds no inner resources.
        /// </summary>
        void IDisposable.Dispose()
        {
            switch (state)
            {
                case 2:
                case 1:
                    break;
                default:
                    return;
            }
            ReleaseEnumerator();
        }

        private void ReleaseEnumerator()
        {
            state = -1;
        }
    }
}
