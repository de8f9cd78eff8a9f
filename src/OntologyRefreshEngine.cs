/*
 * Runs one refresh of a company's ontology store while holding a database lease, reading each
 * requested source type page by page through the injected reader. Each page's rows are staged into
 * the run's generation in one store transaction, together with that source's encoded cursor and a
 * "running" run record, so a later run can resume from the saved cursor. Initial refreshes of
 * transactional sources walk backwards from a 36-month window in year-long steps. Daily refreshes
 * move forward with an overlap. The generation and all cursors are promoted, and the run
 * completed, only when no source ended partial. Every store write first asserts the lease.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

internal sealed class OntologyRefreshEngine
{
    private readonly OntologyStore store;
    /// <summary>
    /// Takes the command built by BuildSourceCommand and returns an envelope whose ok, rows,
    /// hasMore, nextKey, coverage and observedAtUtc entries ProcessSource reads.
    /// </summary>
    private readonly Func<IDictionary<string, object>, IDictionary<string, object>> sourceReader;
    /// <summary>
    /// Both acquiring and each Renew set the lease expiry to the current time plus this span.
    /// </summary>
    private readonly TimeSpan leaseDuration;
    public OntologyRefreshEngine(OntologyStore store,
        Func<IDictionary<string, object>, IDictionary<string, object>> sourceReader)
        : this(store, sourceReader, TimeSpan.FromMinutes(30))
    {
    }

    internal OntologyRefreshEngine(OntologyStore store,
        Func<IDictionary<string, object>, IDictionary<string, object>> sourceReader,
        TimeSpan leaseDuration)
    {
        if (store == null) throw new ArgumentNullException("store");
        if (sourceReader == null) throw new ArgumentNullException("sourceReader");
        this.store = store;
        this.sourceReader = sourceReader;
        if (leaseDuration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("leaseDuration");
        this.leaseDuration = leaseDuration;
    }

    public IDictionary<string, object> Refresh(OntologyRefreshRequest request)
    {
        // The context is built before the lease is requested.
        OntologyRefreshContext context = OntologyRefreshPlanner.Validate(store, request);
        // The using block releases the lease on every exit, including a rethrown exception;
        // TryAcquire returns null when the store refuses the lease.
        using (OntologyRefreshLease lease = OntologyRefreshLease.TryAcquire(store, leaseDuration))
        {
            if (lease == null)
                throw new OntologyRefreshBusyException("An ontology refresh is already running for company '" +
                    store.CompanyId + "' and database '" + store.DatabasePath + "'.");
            // The context starts as "queued", so this call writes the record without a status
            // transition.
            SaveRun(context, "queued", null, false, lease);
            // A request cancelled before any read goes straight from queued to cancelled, which
            // CanTransition allows.
            if (request.CancellationToken.IsCancellationRequested)
            {
                SaveRun(context, "cancelled", null, true, lease);
                return Result(context, "cancelled", null);
            }
            SaveRun(context, "running", null, false, lease);
            try
            {
                // Sources are read one after another in context order, and cancellation is checked
                // between them.
                foreach (string source in context.SourceTypes)
                {
                    request.CancellationToken.ThrowIfCancellationRequested();
                    ProcessSource(context, source, lease);
                }
                request.CancellationToken.ThrowIfCancellationRequested();
                // ProcessSource sets Partial when any source's last cursor is partial. The staged
                // generation then stays unpromoted, and StartingPeriod re-reads that period on the
                // next run.
                if (context.Partial)
                {
                    SaveRun(context, "partial", null, true, lease);
                    return Result(context, "partial", null);
                }
                PromoteAndComplete(context, lease);
                return Result(context, "completed", null);
            }
            catch (OntologyRefreshLeaseLostException)
            {
                throw;
            }
            catch (OperationCanceledException canceled)
            {
                // Cancellation during reads is moved from running to cancelled and reported as a
                // result instead of being thrown.
                SaveRun(context, "cancelled", null, true, lease);
                return Result(context, "cancelled", canceled);
            }
            catch (Exception exception)
            {
                // Any other failure is recorded with its message. If this write itself throws,
                // that exception escapes Refresh.
                SaveRun(context, "failed", exception.Message, true, lease);
                return Result(context, "failed", exception);
            }
        }
    }

    public IDictionary<string, object> Status()
    {
        // Fixed keys are added to whatever the store returns and replace any entries with the same
        // names.
        IDictionary<string, object> status = store.RefreshStatus();
        status["ok"] = true;
        status["localOnly"] = true;
        status["stateVersion"] = 2;
        return status;
    }

    /// <summary>
    /// Allowed moves are queued to running or cancelled, and running to partial, completed, failed
    /// or cancelled. Every other pair is refused, so terminal states never change; for example,
    /// partial to completed returns false.
    /// </summary>
    public static bool CanTransition(string from, string to)
    {
        if (from == "queued") return to == "running" || to == "cancelled";
        if (from == "running")
        {
            return to == "partial" || to == "completed" || to == "failed" || to == "cancelled";
        }
        return false;
    }

    private void ProcessSource(OntologyRefreshContext context, string sourceType, OntologyRefreshLease lease)
    {
        bool transactional = OntologyRefreshPlanner.IsTransactional(sourceType);
        string watermarkName = WatermarkName(context, sourceType);
        // The cursor is stored under a name derived from the refresh type and source, so a later
        // run of the same kind finds it.
        OntologyRefreshCursor cursor = LoadCursor(watermarkName);
        if (cursor != null)
        {
            // A resumed cursor is registered so that promotion rewrites it, and its unpromoted
            // generation is adopted.
            context.Cursors[watermarkName] = cursor;
            AdoptGeneration(context, cursor);
        }

        OntologyRefreshPeriod period = StartingPeriod(context, transactional, cursor);
        // A stored partial flag carries forward only while its period is unfinished, so resuming a
        // half-read partial period keeps the source partial.
        bool sourcePartial = cursor != null && !cursor.Complete && cursor.Partial;
        while (period != null)
        {
            // Reading resumes after the stored key only when the cursor belongs to this exact
            // period and is unfinished; otherwise it starts from the first page.
            string afterKey = cursor != null && cursor.Matches(period) && !cursor.Complete
                ? cursor.AfterKey : "";
            // Records whether this period has produced rows or was resumed mid-way; an initial
            // period that never did is treated as the end of history.
            bool page = !string.IsNullOrEmpty(afterKey);
            string observedWatermark = cursor == null ? "" : cursor.WatermarkDate;
            bool hasMore;
            do
            {
                context.Request.CancellationToken.ThrowIfCancellationRequested();
                // The lease is renewed before each read, so a read loop longer than the lease
                // duration still keeps it.
                lease.Renew();
                var response = sourceReader(BuildSourceCommand(context, sourceType, period, afterKey));
                if (response == null) throw new InvalidOperationException("Source reader returned no envelope for " + sourceType + ".");
                if (!Boolean(response, "ok")) throw new InvalidOperationException("Source reader reported an unsuccessful read for " + sourceType + ": " + Text(response, "message"));
                var rows = Rows(response);
                hasMore = Boolean(response, "hasMore");
                string nextKey = Text(response, "nextKey");
                // These two checks stop an endless loop. A page claiming more must return a
                // non-blank key that differs from the one just sent; for example, afterKey "k5"
                // with nextKey "k5" throws.
                if (hasMore && string.IsNullOrWhiteSpace(nextKey)) throw new InvalidOperationException("Source page for " + sourceType + " hasMore without nextKey.");
                if (hasMore && string.Equals(nextKey, afterKey, StringComparison.Ordinal)) throw new InvalidOperationException("Source page for " + sourceType + " did not advance nextKey.");
                bool sourceReportedPartial = CoverageStatus(response) == "partial";
                // When the envelope has no parsable observedAtUtc, the page is stamped with the
                // run's as-of time.
                DateTime observedUtc = DateValue(response, "observedAtUtc", context.AsOfUtc);
                page = page || rows.Count > 0;
                var next = new OntologyRefreshCursor
                {
                    RefreshType = context.RefreshType,
                    PeriodStart = period.Start,
                    PeriodEnd = period.End,
                    AfterKey = hasMore ? nextKey : "",
                    Complete = !hasMore,
                    HistoryExhausted = context.RefreshType == "initial" && transactional && !hasMore && !page,
                    WatermarkDate = !hasMore && context.RefreshType == "daily" && period.End.HasValue ? OntologyRefreshPlanner.DateText(period.End.Value) : observedWatermark,
                    GenerationId = context.GenerationId,
                    Promoted = false,
                    Partial = sourcePartial || sourceReportedPartial
                };
                // The page is committed before the in-memory cursor advances, so a failed commit
                // leaves the context at the previous page.
                SavePage(context, sourceType, watermarkName, next, rows, observedUtc, lease);
                cursor = next;
                sourcePartial = cursor.Partial;
                context.Cursors[watermarkName] = cursor;
                context.Request.CancellationToken.ThrowIfCancellationRequested();
                afterKey = nextKey;
            } while (hasMore);

            // A partial source stops here, so no further periods are read until the next run.
            if (cursor.Partial)
            {
                period = null;
            }
            else if (context.RefreshType == "initial" && transactional && !cursor.HistoryExhausted)
            {
                // The next initial window is the year ending the day before the current start. For
                // example, a start of 1 March gives an earlier date of 28 February and a window
                // from 1 March of the prior year to that day.
                DateTime earlier = period.Start.Value.AddDays(-1);
                period = new OntologyRefreshPeriod(earlier.AddYears(-1).AddDays(1), earlier);
                cursor = NewCursor(context, period, cursor.WatermarkDate);
                sourcePartial = false;
            }
            else if (context.RefreshType == "daily" && transactional &&
                     period.End.Value < context.AsOfUtc.Date)
            {
                DateTime latest = context.AsOfUtc.Date;
                DateTime overlap = period.End.Value.AddDays(-(context.OverlapDays - 1));
                if (overlap > latest) overlap = latest;
                period = new OntologyRefreshPeriod(overlap, latest);
                cursor = NewCursor(context, period, cursor.WatermarkDate);
                sourcePartial = false;
            }
            else
            {
                period = null;
            }
        }
        // The source's final cursor decides whether it adds to the run-wide partial flag.
        if (cursor != null) context.Partial = context.Partial || cursor.Partial;
    }

    private void SavePage(OntologyRefreshContext context, string sourceType,
        string watermarkName, OntologyRefreshCursor cursor,
        IList<IDictionary<string, object>> rows, DateTime observedUtc,
        OntologyRefreshLease lease)
    {
        // Counts are computed ahead of the transaction, written into the run record inside it, and
        // applied to the context only after it commits.
        int prospectivePages = context.Pages + 1;
        int prospectiveRows = context.Rows + rows.Count;
        store.ExecuteTransaction(delegate(OntologyStoreTransaction transaction)
        {
            transaction.AssertRefreshLease(lease.OwnerToken, DateTime.UtcNow);
            foreach (var row in rows)
            {
                if (OntologyRefreshPlanner.IsTransactional(sourceType))
                    transaction.StageEvent(context.GenerationId, ToEvent(context, sourceType, row, observedUtc));
                else
                    transaction.StageEntity(context.GenerationId, ToEntity(sourceType, row, observedUtc));
            }
            // The cursor is saved in the same transaction as its rows, so the resume point never
            // gets ahead of or behind the staged data.
            transaction.SaveSourceWatermark(new OntologySourceWatermarkRecord
            {
                CompanyId = store.CompanyId, SourceName = watermarkName,
                WatermarkValue = cursor.Encode(), ObservedUtc = observedUtc,
                TimestampSource = OntologyWatermarkTimestampSources.ObservedPage
            });
            transaction.SaveRefreshRun(RunRecord(context, "running", null, false, prospectivePages, prospectiveRows));
        });
        context.Pages = prospectivePages;
        context.Rows = prospectiveRows;
    }

    /// <summary>
    /// Promotes the generation, marks and rewrites every cursor the run touched, and writes the
    /// completed record in one transaction. The context's status changes only after that commit.
    /// </summary>
    private void PromoteAndComplete(OntologyRefreshContext context, OntologyRefreshLease lease)
    {
        if (!CanTransition(context.Status, "completed"))
            throw new InvalidOperationException("Invalid ontology refresh transition: " +
                context.Status + " -> completed.");
        store.ExecuteTransaction(delegate(OntologyStoreTransaction transaction)
        {
            transaction.AssertRefreshLease(lease.OwnerToken, DateTime.UtcNow);
            transaction.PromoteRefreshGeneration(context.GenerationId);
            foreach (var pair in context.Cursors)
            {
                pair.Value.Promoted = true;
                transaction.SaveSourceWatermark(new OntologySourceWatermarkRecord
                {
                    CompanyId = store.CompanyId, SourceName = pair.Key,
                    WatermarkValue = pair.Value.Encode(), ObservedUtc = DateTime.UtcNow,
                    TimestampSource = OntologyWatermarkTimestampSources.RefreshCompletion
                });
            }
            transaction.SaveRefreshRun(RunRecord(context, "completed", null, true, context.Pages, context.Rows));
        });
        context.Status = "completed";
    }

    private void SaveRun(OntologyRefreshContext context, string status,
        string error, bool completed, OntologyRefreshLease lease)
    {
        // Writing the current status again is not a transition and skips the check, which lets
        // Refresh persist the initial "queued" record.
        bool transition = !string.Equals(context.Status, status, StringComparison.Ordinal);
        if (transition && !CanTransition(context.Status, status))
            throw new InvalidOperationException("Invalid ontology refresh transition: " + context.Status + " -> " + status + ".");
        store.ExecuteTransaction(delegate(OntologyStoreTransaction transaction)
        {
            transaction.AssertRefreshLease(lease.OwnerToken, DateTime.UtcNow);
            transaction.SaveRefreshRun(RunRecord(context, status, error, completed, context.Pages, context.Rows));
        });
        if (transition) context.Status = status;
    }

    private OntologyRefreshRunRecord RunRecord(OntologyRefreshContext context,
        string status, string error, bool completed, int pages, int rows)
    {
        // CompletedUtc is stamped only for final writes, and Details repeat the counts passed in,
        // not necessarily the context's.
        return new OntologyRefreshRunRecord
        {
            RefreshRunId = context.RunId,
            CompanyId = store.CompanyId,
            RefreshType = context.RefreshType,
            Status = status,
            StartedUtc = context.StartedUtc,
            CompletedUtc = completed ? (DateTime?)DateTime.UtcNow : null,
            ErrorMessage = error,
            Details = new Dictionary<string, object>
            {
                { "stateVersion", 2 },
                { "localOnly", true },
                { "generationId", context.GenerationId },
                { "pagesCommitted", pages },
                { "rowsCommitted", rows },
                { "sourceCount", context.SourceTypes.Count },
                { "asOfUtc", context.AsOfUtc.ToString("o", CultureInfo.InvariantCulture) }
            }
        };
    }

    private OntologyRefreshPeriod StartingPeriod(OntologyRefreshContext context,
        bool transactional, OntologyRefreshCursor cursor)
    {
        // Targeted and non-transactional sources read their whole range once. They are skipped
        // only when an unpromoted cursor shows that range already fully and non-partially staged.
        if (context.RefreshType == "targeted")
            return cursor != null && !cursor.Promoted && cursor.Complete && !cursor.Partial
                ? null
                : new OntologyRefreshPeriod(context.Request.DateFrom, context.Request.DateTo);
        if (!transactional)
            return cursor != null && !cursor.Promoted && cursor.Complete && !cursor.Partial
                ? null
                : new OntologyRefreshPeriod(null, null);
        if (context.RefreshType == "initial")
        {
            if (cursor != null)
            {
                // For initial runs, an unpromoted partial period is read again. Exhausted history
                // stops reading, and an unfinished period resumes. Otherwise reading moves to the
                // year before the cursor's start.
                if (!cursor.Promoted && cursor.Complete && cursor.Partial)
                    return new OntologyRefreshPeriod(cursor.PeriodStart, cursor.PeriodEnd);
                if (cursor.HistoryExhausted)
                    return null;
                if (!cursor.Complete)
                    return new OntologyRefreshPeriod(cursor.PeriodStart, cursor.PeriodEnd);
                DateTime earlier = cursor.PeriodStart.Value.AddDays(-1);
                return new OntologyRefreshPeriod(
                    earlier.AddYears(-1).AddDays(1), earlier);
            }
            DateTime anchor = context.AsOfUtc.Date;
            // The first initial window covers 36 months ending today. For example, an as-of date
            // of 15 March gives 16 March three years earlier through 15 March.
            return new OntologyRefreshPeriod(anchor.AddMonths(-36).AddDays(1), anchor);
        }
        // Daily runs resume an unfinished period first.
        if (cursor != null && !cursor.Complete)
            return new OntologyRefreshPeriod(cursor.PeriodStart, cursor.PeriodEnd);
        // An unpromoted finished daily period is retried if it was partial, or extended to today
        // if it ended earlier; otherwise there is nothing left to read.
        if (cursor != null && !cursor.Promoted && cursor.Complete)
        {
            if (cursor.Partial)
                return new OntologyRefreshPeriod(cursor.PeriodStart, cursor.PeriodEnd);
            if (cursor.PeriodEnd.HasValue && cursor.PeriodEnd.Value < context.AsOfUtc.Date)
            {
                DateTime overlap = cursor.PeriodEnd.Value.AddDays(-(context.OverlapDays - 1));
                return new OntologyRefreshPeriod(overlap, context.AsOfUtc.Date);
            }
            return null;
        }
        // After promotion, or with no cursor, reading starts OverlapDays−1 days before the
        // watermark, or before today. With OverlapDays 1 it starts on the watermark date itself.
        DateTime latest = context.AsOfUtc.Date;
        DateTime start = cursor != null && !string.IsNullOrEmpty(cursor.WatermarkDate)
            ? OntologyRefreshPlanner.ParseDate(cursor.WatermarkDate).AddDays(-(context.OverlapDays - 1))
            : latest.AddDays(-(context.OverlapDays - 1));
        // The start is capped at today, for example when OverlapDays is 0 and the start would
        // otherwise fall after today.
        if (start > latest) start = latest;
        return new OntologyRefreshPeriod(start, latest);
    }

    private IDictionary<string, object> BuildSourceCommand(OntologyRefreshContext context,
        string sourceType, OntologyRefreshPeriod period, string afterKey)
    {
        // Keys are case-insensitive, and pageSize is sent as invariant text. afterKey and the
        // optional filters are included only when they are non-blank, and filters are trimmed.
        var command = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        command["type"] = "read-ontology-source";
        command["companyId"] = store.CompanyId;
        command["sourceType"] = sourceType;
        command["pageSize"] = context.PageSize.ToString(CultureInfo.InvariantCulture);
        command["refreshScope"] = context.RefreshType;
        if (!string.IsNullOrEmpty(afterKey)) command["afterKey"] = afterKey;
        if (period.Start.HasValue) command["dateFrom"] = OntologyRefreshPlanner.DateText(period.Start.Value);
        if (period.End.HasValue) command["dateTo"] = OntologyRefreshPlanner.DateText(period.End.Value);
        Add(command, "entityId", context.Request.EntityId);
        Add(command, "itemCode", context.Request.ItemCode);
        Add(command, "document", context.Request.DocumentType);
        Add(command, "docNo", context.Request.DocumentNo);
        return command;
    }

    private void AdoptGeneration(OntologyRefreshContext context, OntologyRefreshCursor cursor)
    {
        // Promoted cursors, and cursors without a generation, leave the run's generation as it is.
        if (cursor.Promoted || string.IsNullOrWhiteSpace(cursor.GenerationId)) return;
        // Before any page is written, and with only this cursor registered by the caller, the run
        // continues the stored generation. Any later source holding a different unpromoted
        // generation throws.
        bool firstUnpromoted = context.Pages == 0 && context.Rows == 0 && context.Cursors.Count <= 1;
        if (firstUnpromoted) context.GenerationId = cursor.GenerationId;
        else if (!string.Equals(context.GenerationId, cursor.GenerationId, StringComparison.Ordinal))
            throw new InvalidOperationException("Refresh sources contain conflicting unpromoted generations.");
    }

    private OntologyRefreshCursor NewCursor(OntologyRefreshContext context,
        OntologyRefreshPeriod period, string watermarkDate)
    {
        // A fresh cursor for the next period keeps the watermark date and has no resume key.
        return new OntologyRefreshCursor
        {
            RefreshType = context.RefreshType,
            PeriodStart = period.Start,
            PeriodEnd = period.End,
            AfterKey = "",
            Complete = false,
            WatermarkDate = watermarkDate,
            GenerationId = context.GenerationId
        };
    }

    private string WatermarkName(OntologyRefreshContext context, string sourceType)
    {
        // Targeted runs hash their date range and filters, so each distinct targeted request keeps
        // its own cursor. Other runs share one scope, for example
        // "refresh-v1:daily:<source>:account-book".
        string scope = context.RefreshType == "targeted"
            ? Hash(OntologyRefreshPlanner.DateText(context.Request.DateFrom) + "|" +
                OntologyRefreshPlanner.DateText(context.Request.DateTo) + "|" +
                context.Request.EntityId + "|" + context.Request.ItemCode + "|" +
                context.Request.DocumentType + "|" + context.Request.DocumentNo)
            : "account-book";
        return "refresh-v1:" + context.RefreshType + ":" + sourceType + ":" + scope;
    }

    private OntologyRefreshCursor LoadCursor(string sourceName)
    {
        OntologySourceWatermarkRecord record = store.ReadSourceWatermark(sourceName);
        // A missing or blank stored value is treated as no cursor.
        return record == null || string.IsNullOrWhiteSpace(record.WatermarkValue) ? null
            : OntologyRefreshCursor.Decode(record.WatermarkValue);
    }

    private OntologyEventRecord ToEvent(OntologyRefreshContext context, string sourceType,
        IDictionary<string, object> row, DateTime observedUtc)
    {
        // The key, preferably taken from the row's canonical values, is required because the
        // record id is a hash of the lowercased company, the source type and this key, so a
        // re-read row maps to the same id.
        string key = CanonicalText(row, "key");
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Source row from " + sourceType + " has no deterministic canonical key.");
        // Only an exact yyyy-MM-dd date is used; anything else falls back to the run's as-of time.
        DateTime eventUtc = CanonicalDate(row, "date", context.AsOfUtc);
        return new OntologyEventRecord
        {
            EventId = "event-" + Hash(store.CompanyId.ToLowerInvariant() + "|" +
                sourceType + "|" + key),
            CompanyId = store.CompanyId,
            EventType = sourceType,
            SourceSystem = "telronex-local",
            SourceRecordType = sourceType,
            SourceRecordId = key,
            EventTimeUtc = eventUtc,
            ObservedTimeUtc = observedUtc,
            KnowledgeTimeUtc = observedUtc,
            VerificationStatus = "source-record",
            Confidence = 1.0,
            Attributes = Copy(row)
        };
    }

    private OntologyEntityRecord ToEntity(string sourceType, IDictionary<string, object> row,
        DateTime observedUtc)
    {
        string key = CanonicalText(row, "key");
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Source row from " + sourceType + " has no deterministic canonical key.");
        // A missing code falls back to the key, and a missing name falls back to the code.
        string code = CanonicalText(row, "code");
        if (string.IsNullOrWhiteSpace(code)) code = key;
        string name = CanonicalText(row, "name");
        if (string.IsNullOrWhiteSpace(name)) name = code;
        return new OntologyEntityRecord
        {
            EntityId = "entity-" + Hash(store.CompanyId.ToLowerInvariant() + "|" +
                sourceType + "|" + key),
            CompanyId = store.CompanyId,
            EntityType = sourceType,
            CanonicalCode = code,
            DisplayName = name,
            Status = CanonicalText(row, "status"),
            SourceSystem = "telronex-local",
            SourceRecordType = sourceType,
            SourceRecordId = key,
            VerificationStatus = "source-record",
            Confidence = 1.0,
            FirstSeenUtc = observedUtc,
            LastSeenUtc = observedUtc,
            Attributes = Copy(row)
        };
    }

    private static IDictionary<string, object> Result(OntologyRefreshContext context,
        string status, Exception error)
    {
        var result = new Dictionary<string, object>();
        // ok is true only for completed and partial runs; error type and message are added only
        // when an exception is passed.
        result["ok"] = status == "completed" || status == "partial";
        result["localOnly"] = true;
        result["refreshRunId"] = context.RunId;
        result["refreshType"] = context.RefreshType;
        result["status"] = status;
        result["pagesCommitted"] = context.Pages;
        result["rowsCommitted"] = context.Rows;
        result["stateVersion"] = 2;
        if (error != null)
        {
            result["errorType"] = error.GetType().FullName;
            result["message"] = error.Message;
        }
        return result;
    }

    private static IList<IDictionary<string, object>> Rows(IDictionary<string, object> response)
    {
        var rows = new List<IDictionary<string, object>>();
        object value;
        // Missing or null rows mean an empty page. A string is rejected even though it is
        // enumerable, and every item must be a dictionary.
        if (!response.TryGetValue("rows", out value) || value == null) return rows;
        var enumerable = value as System.Collections.IEnumerable;
        if (enumerable == null || value is string)
            throw new InvalidOperationException("Source rows must be an array.");
        foreach (object item in enumerable)
        {
            var row = item as IDictionary<string, object>;
            if (row == null) throw new InvalidOperationException("Source row must be an object.");
            rows.Add(row);
        }
        return rows;
    }

    private static string CoverageStatus(IDictionary<string, object> response)
    {
        object value;
        var coverage = response.TryGetValue("coverage", out value)
            ? value as IDictionary<string, object> : null;
        // Without a coverage dictionary the status is empty, which ProcessSource treats as not
        // partial.
        return coverage == null ? "" : Text(coverage, "status").ToLowerInvariant();
    }

    private static bool Boolean(IDictionary<string, object> values, string name)
    {
        object value;
        if (!values.TryGetValue(name, out value) || value == null) return false;
        if (value is bool) return (bool)value;
        bool parsed;
        // Non-bool values are true only when their text parses as true, which bool.TryParse
        // matches case-insensitively; a value such as 1 gives false.
        return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) && parsed;
    }

    private static string Text(IDictionary<string, object> values, string name)
    {
        object value;
        // A missing entry, a null entry or a null dictionary yields an empty string.
        return values == null || !values.TryGetValue(name, out value) || value == null ? ""
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    private static string CanonicalText(IDictionary<string, object> row, string name)
    {
        object value;
        var canonical = row.TryGetValue("canonical", out value) ? value as IDictionary<string, object> : null;
        string canonicalValue = canonical == null ? "" : Text(canonical, name);
        // A value under the row's canonical dictionary wins; an empty one falls back to the
        // top-level entry of the same name.
        return canonicalValue.Length == 0 ? Text(row, name) : canonicalValue;
    }

    private static DateTime CanonicalDate(IDictionary<string, object> row, string name, DateTime fallback)
    {
        DateTime value;
        string text = CanonicalText(row, name);
        return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)
            ? DateTime.SpecifyKind(value.Date, DateTimeKind.Utc) : fallback;
    }

    private static DateTime DateValue(IDictionary<string, object> values, string name, DateTime fallback)
    {
        DateTime value;
        // This parse is lenient about format, and the result is adjusted to UTC.
        return DateTime.TryParse(Text(values, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value)
            ? value : fallback;
    }

    private static IDictionary<string, object> Copy(IDictionary<string, object> row)
    {
        // Keys become case-insensitive, so a row with keys differing only in case makes the
        // Dictionary constructor throw.
        return new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
    }

    private static void Add(IDictionary<string, object> values, string name, string value)
    {
        // Blank filters are left out.
        if (!string.IsNullOrWhiteSpace(value)) values[name] = value.Trim();
    }

    private static string Hash(string value)
    {
        // Produces 64 lowercase hex characters from the UTF-8 bytes, treating null as empty.
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
            var text = new StringBuilder(hash.Length * 2);
            foreach (byte item in hash) text.Append(item.ToString("x2", CultureInfo.InvariantCulture));
            return text.ToString();
        }
    }
}
