/*
 * Persists one company's ontology in a single SQLite file. Initialize checks the migration ledger
 * against user_version, applies schema versions 1 to 4 in order, and must succeed before any other
 * call, because every other call goes through EnsureReady. Each operation takes the instance lock,
 * opens its own unpooled connection and disposes it at the end, so nothing stays open between
 * calls. Writes either run alone or through ExecuteTransaction, whose wrapper carries one
 * connection and transaction that the internal Write methods take as arguments. Refresh runs
 * coordinate through a lease row and stage entities and events under a generation id before
 * promoting them. Document links, data-quality results and workflow cases keep every distinct
 * payload as a hashed snapshot, then fold those snapshots into one live row and mark disagreement
 * with the requires_review status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>SQLite-backed ontology, evidence, metric, and workflow store. Serializes access within the process and enables WAL with a busy timeout for multi-process access.</summary>
sealed class OntologyStore : IDisposable, IOntologyRecommendationStore {
    private const int BusyTimeoutMilliseconds = 5000;
    /// <summary>
    /// Guards every method that touches the database or the lifecycle flags. Each locked block
    /// opens and disposes its own connection, so one instance never runs two statements at once.
    /// Separate instances and other processes are coordinated only by SQLite's file locking and the
    /// busy timeout.
    /// </summary>
    private readonly object syncRoot = new object();
    /// <summary>
    /// Scope of the store. Write methods stamp rows with this value rather than the record's
    /// CompanyId, after ValidateCompany has checked that the two match exactly, case included. The
    /// lease methods use a trimmed, lower-cased form of it as the lease key instead.
    /// </summary>
    private readonly string companyId;
    /// <summary>
    /// Absolute path fixed at construction. The database file is created on first open, and
    /// Initialize creates its folder if needed.
    /// </summary>
    private readonly string databasePath;
    /// <summary>
    /// Set only at the end of a successful Initialize and cleared by Dispose. EnsureReady refuses
    /// work while it is false, so a failed migration leaves the store unusable rather than
    /// half-ready.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Once set it is never cleared. Later calls that reach EnsureReady or EnsureNotDisposed throw
    /// ObjectDisposedException, while ReleaseRefreshLease returns without doing anything.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Only validates and records the scope and path; no file is touched until Initialize. A null,
    /// empty or whitespace companyId or databasePath throws ArgumentException.
    /// </summary>
    public OntologyStore(string companyId, string databasePath) {
        RequireText(companyId, "companyId");
        RequireText(databasePath, "databasePath");
        this.companyId = companyId;
        // Path.GetFullPath resolves a relative path against the current directory once, here, so a
        // later change of working directory does not move the database.
        this.databasePath = Path.GetFullPath(databasePath);
    }
    internal string CompanyId { get { return companyId; } }
    internal string DatabasePath { get { return databasePath; } }
    public void Initialize() {
        lock (syncRoot) {
            EnsureNotDisposed();
            string directory = Path.GetDirectoryName(databasePath);
            // Path.GetDirectoryName returns null for a root path. There is then no folder to
            // create, so the call stops here with a clear message.
            if (string.IsNullOrEmpty(directory)) throw new InvalidOperationException("Ontology database path has no parent directory.");
            // SQLite creates the database file on open but not missing folders. CreateDirectory
            // does nothing when the folder already exists.
            Directory.CreateDirectory(directory);
            using (var connection = OpenConnection()) {
                // A brand-new file reads user_version 0 and has no ledger table, which
                // ValidateSchemaVersionState accepts as the empty starting state.
                int userVersion = ReadUserVersion(connection);
                bool migrationLedgerExists = TableExists(connection, "ontology_migration");
                // Without a ledger table the ledger version counts as 0. With one, its rows must
                // form an unbroken run from version 1 with matching checksums, or
                // InvalidDataException ends the call.
                int ledgerVersion = migrationLedgerExists ? ReadAndValidateMigrationLedger(connection) : 0;
                // Example: user_version 3 with a ledger ending at 2 throws, and so does
                // user_version 2 with no ledger table. user_version 0 with no ledger passes, and
                // every migration below then runs.
                ValidateSchemaVersionState(userVersion, ledgerVersion, migrationLedgerExists);
                ExecuteScalar(connection, null, "PRAGMA journal_mode=WAL;");
                // Each step commits its own transaction and raises user_version by one, so the
                // chain resumes where it stopped. Example: a database at version 2 runs only
                // ApplyVersion3 and ApplyVersion4. If version 4 fails, version 3 stays committed,
                // the exception leaves Initialize, and initialized stays false.
                if (userVersion < 1) ApplyVersion1(connection);
                if (userVersion < 2) ApplyVersion2(connection);
                if (userVersion < 3) ApplyVersion3(connection);
                if (userVersion < 4) ApplyVersion4(connection);
                // Runs after the migrations and checks that every table named in
                // OntologySchema.RequiredTables exists. A missing table throws here even though
                // the recorded versions agreed.
                ValidateRequiredTables(connection);
                // Makes sure a company_profile row exists for this store's company. An existing
                // row is left as it is.
                EnsureCompanyProfile(connection);
            }
            // Reached only when every step above has succeeded.
            initialized = true;
        }
    }
    /// <summary>
    /// Each of these single-record writes gets its own connection and transaction through
    /// ExecuteTransaction and commits at once. To write many records with one commit, call
    /// ExecuteTransaction directly and do the writes through the wrapper it supplies.
    /// </summary>
    public void UpsertEntity(OntologyEntityRecord value) { ExecuteTransaction(transaction => transaction.UpsertEntity(value)); }
    public void UpsertRelationship(OntologyRelationshipRecord value) { ExecuteTransaction(transaction => transaction.UpsertRelationship(value)); }
    public void SaveDocumentLink(OntologyDocumentLinkRecord value) { ExecuteTransaction(transaction => transaction.SaveDocumentLink(value)); }
    public void SaveDataQualityResult(OntologyDataQualityResultRecord value) { ExecuteTransaction(transaction => transaction.SaveDataQualityResult(value)); }
    public void SaveWorkflowCase(OntologyWorkflowCase value) { ExecuteTransaction(transaction => transaction.SaveWorkflowCase(value)); }
    public void AppendEvent(OntologyEventRecord value) { ExecuteTransaction(transaction => transaction.AppendEvent(value)); }

    /// <summary>
    /// Checks the metric before any lock or connection is taken. An unregistered code, a status
    /// that disagrees with the registered one, or an unknown evidence status therefore fails
    /// without touching the database. WriteMetric repeats these checks, which also covers metrics
    /// written inside a caller's ExecuteTransaction.
    /// </summary>
    public void SaveMetric(OntologyMetricValue value) {
        if (value == null) throw new ArgumentNullException("value");
        // The definition found for this code and calculation version supplies the ResultStatus
        // that ValidateMetricResultState compares the value's status against.
        OntologyMetricDefinition definition = OntologyMetricEngine.RequireRegistered(value.MetricCode, value.CalculationVersion);
        ValidateMetricResultState(value, definition);
        ValidateMetricEvidenceStatus(value.EvidenceStatus);
        ExecuteTransaction(transaction => transaction.SaveMetric(value));
    }

    /// <summary>
    /// Returns the last stored watermark for one source of this company, or null when that source
    /// has never been written. A row whose watermark_value is NULL comes back with an empty
    /// WatermarkValue, so a missing source and an empty watermark stay distinguishable.
    /// </summary>
    internal OntologySourceWatermarkRecord ReadSourceWatermark(string sourceName) {
        RequireText(sourceName, "sourceName");
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand()) {
                command.CommandText = @"
SELECT watermark_value, observed_utc
FROM source_watermark
WHERE company_id = @company_id AND source_name = @source_name;";
                AddParameter(command, "@company_id", companyId);
                AddParameter(command, "@source_name", sourceName);
                using (var reader = command.ExecuteReader()) {
                    if (!reader.Read()) return null;
                    return new OntologySourceWatermarkRecord {
                        CompanyId = companyId,
                        SourceName = sourceName,
                        WatermarkValue = reader.IsDBNull(0) ? "" : reader.GetString(0),
                        ObservedUtc = ParseUtc(reader.GetString(1))
                    };
                }
            }
        }
    }

    /// <summary>
    /// Reports the watermark count and the latest refresh run for this company as a flat
    /// dictionary, for status display. The dictionary has the same keys whether or not a run
    /// exists.
    /// </summary>
    internal IDictionary<string, object> RefreshStatus() {
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection()) {
                var result = new Dictionary<string, object>();
                result["companyId"] = companyId;
                result["databasePath"] = databasePath;
                // watermarkCount is the long that CountCompanyRows returns, limited to this
                // company's rows.
                result["watermarkCount"] = CountCompanyRows(connection, "source_watermark");
                using (var command = connection.CreateCommand()) {
                    // The newest run is chosen by started_utc. UtcText writes that as fixed-width
                    // ISO text ending in Z, so text order equals time order. refresh_run_id DESC
                    // breaks ties between runs started at the same tick.
                    command.CommandText = @"
SELECT refresh_run_id, refresh_type, status, started_utc, completed_utc, error_message, details_json
FROM refresh_run
WHERE company_id = @company_id
ORDER BY started_utc DESC, refresh_run_id DESC
LIMIT 1;";
                    AddParameter(command, "@company_id", companyId);
                    using (var reader = command.ExecuteReader()) {
                        if (reader.Read()) {
                            // refresh_type, status, started_utc and details_json are NOT NULL in
                            // the schema, so they are read without null checks. completed_utc and
                            // error_message may be NULL and are reported as empty text.
                            result["refreshRunId"] = reader.GetString(0);
                            result["refreshType"] = reader.GetString(1);
                            result["status"] = reader.GetString(2);
                            result["startedUtc"] = reader.GetString(3);
                            result["completedUtc"] = reader.IsDBNull(4) ? "" : reader.GetString(4);
                            result["errorMessage"] = reader.IsDBNull(5) ? "" : reader.GetString(5);
                            result["detailsJson"] = reader.GetString(6);
                        } else {
                            result["refreshRunId"] = "";
                            result["refreshType"] = "";
                            result["status"] = "never-run";
                            result["startedUtc"] = "";
                            result["completedUtc"] = "";
                            result["errorMessage"] = "";
                            result["detailsJson"] = "{}";
                        }
                    }
                }
                return result;
            }
        }
    }



    /// <summary>
    /// Runs the action against one connection and one transaction under the instance lock. If the
    /// action returns, the transaction commits; if it throws, it rolls back and the exception is
    /// rethrown. Everything written through the wrapper therefore lands together or not at all.
    /// Another public method of the store called from inside the action opens a second connection
    /// outside this transaction.
    /// </summary>
    public void ExecuteTransaction(Action<OntologyStoreTransaction> action) {
        if (action == null) throw new ArgumentNullException("action");
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var transaction = (SQLiteTransaction)connection.BeginTransaction()) {
                // The wrapper receives this store, the open connection and the transaction. The
                // internal Write methods take that same connection and transaction as arguments
                // and bind every command to the transaction.
                var scoped = new OntologyStoreTransaction(this, connection, transaction);
                try {
                    action(scoped);
                    transaction.Commit();
                } catch {
                    try { transaction.Rollback(); } catch (SQLiteException) { /* Preserve the original write failure. */ }
                    throw;
                } finally { scoped.Complete(); }
            }
        }
    }


    /// <summary>
    /// Claims the company's refresh lease for ownerToken until expiresUtc in one upsert. A missing
    /// row is inserted. An existing row is taken over only when its expiry is at or before nowUtc.
    /// Returns true when this call now holds the lease. It returns false while any current lease
    /// exists, including one already held by the same owner, since the takeover condition looks
    /// only at the expiry.
    /// </summary>
    internal bool TryAcquireRefreshLease(string ownerToken, DateTime nowUtc, DateTime expiresUtc) {
        RequireText(ownerToken, "ownerToken");
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var transaction = (SQLiteTransaction)connection.BeginTransaction(IsolationLevel.Serializable)) {
                using (var command = CreateCommand(connection, transaction, @"
INSERT INTO refresh_lease(company_key, owner_token, acquired_utc, expires_utc)
VALUES (@company_key, @owner_token, @now_utc, @expires_utc)
ON CONFLICT(company_key) DO UPDATE SET
    owner_token = excluded.owner_token,
    acquired_utc = excluded.acquired_utc,
    expires_utc = excluded.expires_utc
WHERE refresh_lease.expires_utc <= @now_utc;")) {
                    // The key is trimmed and lower-cased here, and the column also compares with
                    // NOCASE. Company ids that differ only in case or surrounding spaces therefore
                    // share one lease.
                    AddParameter(command, "@company_key", companyId.Trim().ToLowerInvariant());
                    AddParameter(command, "@owner_token", ownerToken);
                    AddParameter(command, "@now_utc", UtcText(nowUtc));
                    AddParameter(command, "@expires_utc", UtcText(expiresUtc));
                    // SQLite reports one changed row for both the fresh insert and the takeover.
                    // It reports zero when the WHERE clause blocked the update.
                    bool acquired = command.ExecuteNonQuery() == 1;
                    transaction.Commit();
                    return acquired;
                }
            }
        }
    }

    /// <summary>
    /// Extends the lease only while this owner still holds it and it has not expired at nowUtc. It
    /// returns false once the lease has lapsed, even if no other owner took it, and false when
    /// another owner holds it. A null ownerToken binds as NULL, which matches no row, so the call
    /// then returns false.
    /// </summary>
    internal bool RenewRefreshLease(string ownerToken, DateTime nowUtc, DateTime expiresUtc) {
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand()) {
                // expires_utc>@now_utc is strict, so a lease expiring exactly at nowUtc can no
                // longer be renewed. TryAcquireRefreshLease treats that same instant as free to
                // take over, so the two methods agree.
                command.CommandText = "UPDATE refresh_lease SET expires_utc=@expires_utc\nWHERE company_key=@company_key AND owner_token=@owner_token AND expires_utc>@now_utc;";
                AddParameter(command, "@expires_utc", UtcText(expiresUtc));
                AddParameter(command, "@now_utc", UtcText(nowUtc));
                AddParameter(command, "@company_key", companyId.Trim().ToLowerInvariant());
                AddParameter(command, "@owner_token", ownerToken);
                // Exactly one changed row means the renewal took. The key is the table's primary
                // key, so no more than one row can match.
                return command.ExecuteNonQuery() == 1;
            }
        }
    }

    /// <summary>
    /// Drops the lease row only if ownerToken still owns it, so a worker whose lease was already
    /// taken over cannot remove the new owner's lease. It returns quietly after Dispose or before
    /// Initialize, so it can run in cleanup code without failing for that reason.
    /// </summary>
    internal void ReleaseRefreshLease(string ownerToken) {
        lock (syncRoot) {
            if (disposed || !initialized) return;
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand()) {
                command.CommandText = "DELETE FROM refresh_lease WHERE company_key=@company_key AND owner_token=@owner_token;";
                AddParameter(command, "@company_key", companyId.Trim().ToLowerInvariant());
                AddParameter(command, "@owner_token", ownerToken);
                // The number of deleted rows is ignored: releasing a lease that was already lost
                // or never held is not an error.
                command.ExecuteNonQuery();
            }
        }
    }
    /// <summary>
    /// Runs one of a fixed set of named read-only queries for this company and returns each row as
    /// a dictionary from column name to value. The SQL text comes only from BuildQuery; caller
    /// values reach the database only as bound parameters.
    /// </summary>
    public IList<IDictionary<string, object>> Query(string queryName, IDictionary<string, object> parameters) {
        RequireText(queryName, "queryName");
        // A null parameter set means no filters and the default limit of 100.
        if (parameters == null) parameters = new Dictionary<string, object>();
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand()) {
                // BuildQuery both returns the SQL and adds the filter parameters to this command,
                // so it must run before ExecuteReader. An unknown query name throws
                // ArgumentException here, before any statement runs.
                command.CommandText = BuildQuery(command, queryName, parameters);
                // Every query text filters on company_id = @company_id and ends with LIMIT @limit,
                // so these two parameters are bound for all of them.
                AddParameter(command, "@company_id", companyId);
                // QueryLimit throws for a limit outside 1..1000 before anything is read.
                AddParameter(command, "@limit", QueryLimit(parameters));
                var records = new List<IDictionary<string, object>>();
                using (var reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        // Keys ignore case, so both entity_id and ENTITY_ID find the column.
                        // Because the queries use SELECT *, the keys are the table's own column
                        // names.
                        var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; ++i) {
                            object value = reader.GetValue(i);
                            // SQL NULL becomes a C# null rather than DBNull, so callers can use
                            // ordinary null checks.
                            record[reader.GetName(i)] = value == DBNull.Value ? null : value;
                        }
                        records.Add(record);
                    }
                }
                return records;
            }
        }
    }

    /// <summary>
    /// Reports the connection settings and per-table row counts for this company.
    /// </summary>
    public IDictionary<string, object> Status() {
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection()) {
                var result = new Dictionary<string, object>();
                result["companyId"] = companyId;
                result["databasePath"] = databasePath;
                result["schemaVersion"] = Convert.ToInt32(ExecuteScalar(connection, null, "PRAGMA user_version;"), CultureInfo.InvariantCulture);
                result["journalMode"] = Convert.ToString(ExecuteScalar(connection, null, "PRAGMA journal_mode;"), CultureInfo.InvariantCulture);
                result["foreignKeys"] = Convert.ToInt32(ExecuteScalar(connection, null, "PRAGMA foreign_keys;"), CultureInfo.InvariantCulture);
                result["busyTimeoutMilliseconds"] = Convert.ToInt32(ExecuteScalar(connection, null, "PRAGMA busy_timeout;"), CultureInfo.InvariantCulture);
                // Counts cover only this company's rows. Staging, lease, snapshot, evidence and
                // action tables are not included.
                result["entityCount"] = CountCompanyRows(connection, "entity");
                result["relationshipCount"] = CountCompanyRows(connection, "relationship");
                result["documentLinkCount"] = CountCompanyRows(connection, "document_link");
                result["eventCount"] = CountCompanyRows(connection, "business_event");
                result["metricValueCount"] = CountCompanyRows(connection, "metric_value");
                result["dataQualityResultCount"] = CountCompanyRows(connection, "data_quality_result");
                result["workflowCaseCount"] = CountCompanyRows(connection, "workflow_case");
                return result;
            }
        }
    }

    /// <summary>
    /// Only sets the flags. No connection is held between calls, so there is nothing to close.
    /// Dispose may be called more than once, and later data calls fail in EnsureReady.
    /// </summary>
    public void Dispose() {
        lock (syncRoot) {
            disposed = true;
            initialized = false;
        }
    }

    /// <summary>
    /// Inserts or updates one entity, keyed by this company and EntityId, on the caller's
    /// connection and transaction. The entity table also allows only one row per entity type and
    /// canonical code. A new EntityId with an existing type and code therefore fails with a
    /// constraint error instead of updating. PromoteRefreshGeneration deletes such rows before it
    /// inserts staged entities.
    /// </summary>
    internal void WriteEntity(SQLiteConnection connection, SQLiteTransaction transaction, OntologyEntityRecord value) {
        if (value == null) throw new ArgumentNullException("value");
        // Rejects a record stamped for another company before anything is bound.
        ValidateCompany(value.CompanyId);
        RequireText(value.EntityId, "value.EntityId");
        RequireText(value.EntityType, "value.EntityType");
        RequireText(value.CanonicalCode, "value.CanonicalCode");
        RequireText(value.VerificationStatus, "value.VerificationStatus");
        // Confidence must be a finite number from 0 to 1 inclusive.
        ValidateConfidence(value.Confidence, "value.Confidence");
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO entity (
    company_id, entity_id, entity_type, canonical_code, display_name, status,
    source_system, source_record_type, source_record_id, first_seen_utc, last_seen_utc,
    valid_from_utc, valid_until_utc, verification_status, confidence, attributes_json
) VALUES (
    @company_id, @entity_id, @entity_type, @canonical_code, @display_name, @status,
    @source_system, @source_record_type, @source_record_id, @first_seen_utc, @last_seen_utc,
    @valid_from_utc, @valid_until_utc, @verification_status, @confidence, @attributes_json
)
ON CONFLICT(company_id, entity_id) DO UPDATE SET
    entity_type = excluded.entity_type,
    canonical_code = excluded.canonical_code,
    display_name = excluded.display_name,
    status = excluded.status,
    source_system = excluded.source_system,
    source_record_type = excluded.source_record_type,
    source_record_id = excluded.source_record_id,
    first_seen_utc = excluded.first_seen_utc,
    last_seen_utc = excluded.last_seen_utc,
    valid_from_utc = excluded.valid_from_utc,
    valid_until_utc = excluded.valid_until_utc,
    verification_status = excluded.verification_status,
    confidence = excluded.confidence,
    attributes_json = excluded.attributes_json;")) {
            AddParameter(command, "@company_id", companyId);
            AddParameter(command, "@entity_id", value.EntityId);
            AddParameter(command, "@entity_type", value.EntityType);
            AddParameter(command, "@canonical_code", value.CanonicalCode);
            // Display name, status and the source references are nullable columns; a null value is
            // stored as SQL NULL.
            AddParameter(command, "@display_name", value.DisplayName);
            AddParameter(command, "@status", value.Status);
            AddParameter(command, "@source_system", value.SourceSystem);
            AddParameter(command, "@source_record_type", value.SourceRecordType);
            AddParameter(command, "@source_record_id", value.SourceRecordId);
            // Both seen times are required and are stored as UTC ISO text. The validity window may
            // be open at either end, and a missing bound is stored as NULL.
            AddParameter(command, "@first_seen_utc", UtcText(value.FirstSeenUtc));
            AddParameter(command, "@last_seen_utc", UtcText(value.LastSeenUtc));
            AddParameter(command, "@valid_from_utc", NullableUtcText(value.ValidFromUtc));
            AddParameter(command, "@valid_until_utc", NullableUtcText(value.ValidUntilUtc));
            AddParameter(command, "@verification_status", value.VerificationStatus);
            AddParameter(command, "@confidence", value.Confidence);
            // A null attribute map is stored as an empty JSON object, which is also the column's
            // default.
            AddParameter(command, "@attributes_json", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Fence for refresh writes. Inside the caller's transaction, it confirms that ownerToken still
    /// holds an unexpired lease at nowUtc, and otherwise throws OntologyRefreshLeaseLostException.
    /// Because it runs in the same transaction, the exception makes ExecuteTransaction roll back
    /// the writes already made in that transaction.
    /// </summary>
    internal void AssertRefreshLease(SQLiteConnection connection, SQLiteTransaction transaction, string ownerToken, DateTime nowUtc) {
        RequireText(ownerToken, "ownerToken");
        using (var command = CreateCommand(connection, transaction, @"
SELECT COUNT(*) FROM refresh_lease
WHERE company_key=@company_key AND owner_token=@owner_token AND expires_utc>@now_utc;")) {
            AddParameter(command, "@company_key", companyId.Trim().ToLowerInvariant());
            AddParameter(command, "@owner_token", ownerToken);
            AddParameter(command, "@now_utc", UtcText(nowUtc));
            // COUNT is 0 when the lease has expired, with its expiry at or before nowUtc, or when
            // it was taken over or released. The key is the primary key, so the count is at most
            // 1.
            if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                throw new OntologyRefreshLeaseLostException("The ontology refresh write was fenced because its database lease is no longer current.");
        }
    }

    /// <summary>
    /// Upserts one relationship keyed by this company and RelationshipId. Foreign keys are on, so
    /// both endpoint entities must already exist for this company or the statement fails. A second
    /// relationship id with the same source, predicate and target also fails, because the upsert
    /// handles only the id conflict and not the table's unique triple.
    /// </summary>
    internal void WriteRelationship(SQLiteConnection connection, SQLiteTransaction transaction, OntologyRelationshipRecord value) {
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.RelationshipId, "value.RelationshipId");
        RequireText(value.SourceEntityId, "value.SourceEntityId");
        RequireText(value.Predicate, "value.Predicate");
        RequireText(value.TargetEntityId, "value.TargetEntityId");
        RequireText(value.VerificationStatus, "value.VerificationStatus");
        ValidateConfidence(value.Confidence, "value.Confidence");
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO relationship (
    company_id, relationship_id, source_entity_id, predicate, target_entity_id,
    valid_from_utc, valid_until_utc, first_observed_utc, last_observed_utc,
    observation_count, quantity_total, amount_total, verification_status, confidence,
    evidence_ids_json, attributes_json
) VALUES (
    @company_id, @relationship_id, @source_entity_id, @predicate, @target_entity_id,
    @valid_from_utc, @valid_until_utc, @first_observed_utc, @last_observed_utc,
    @observation_count, @quantity_total, @amount_total, @verification_status, @confidence,
    @evidence_ids_json, @attributes_json
)
ON CONFLICT(company_id, relationship_id) DO UPDATE SET
    source_entity_id = excluded.source_entity_id,
    predicate = excluded.predicate,
    target_entity_id = excluded.target_entity_id,
    valid_from_utc = excluded.valid_from_utc,
    valid_until_utc = excluded.valid_until_utc,
    first_observed_utc = excluded.first_observed_utc,
    last_observed_utc = excluded.last_observed_utc,
    observation_count = excluded.observation_count,
    quantity_total = excluded.quantity_total,
    amount_total = excluded.amount_total,
    verification_status = excluded.verification_status,
    confidence = excluded.confidence,
    evidence_ids_json = excluded.evidence_ids_json,
    attributes_json = excluded.attributes_json;")) {
            AddParameter(command, "@company_id", companyId);
            AddParameter(command, "@relationship_id", value.RelationshipId);
            AddParameter(command, "@source_entity_id", value.SourceEntityId);
            AddParameter(command, "@predicate", value.Predicate);
            AddParameter(command, "@target_entity_id", value.TargetEntityId);
            // The validity bounds may be open. The first and last observation times are required.
            AddParameter(command, "@valid_from_utc", NullableUtcText(value.ValidFromUtc));
            AddParameter(command, "@valid_until_utc", NullableUtcText(value.ValidUntilUtc));
            AddParameter(command, "@first_observed_utc", UtcText(value.FirstObservedUtc));
            AddParameter(command, "@last_observed_utc", UtcText(value.LastObservedUtc));
            AddParameter(command, "@observation_count", value.ObservationCount);
            AddParameter(command, "@quantity_total", value.QuantityTotal);
            AddParameter(command, "@amount_total", value.AmountTotal);
            AddParameter(command, "@verification_status", value.VerificationStatus);
            AddParameter(command, "@confidence", value.Confidence);
            // Evidence ids are stored as a JSON array, an empty one when the list is null. Unlike
            // the snapshot writers, this method does no sorting or de-duplication.
            AddParameter(command, "@evidence_ids_json", JsonWriter.Write(value.EvidenceIds ?? new List<string>()));
            AddParameter(command, "@attributes_json", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Checks a document link, then hands it to WriteDocumentLinkSnapshot. That method stores a
    /// hashed snapshot and rewrites the live row from all snapshots of the link id.
    /// </summary>
    internal void WriteDocumentLink(SQLiteConnection connection, SQLiteTransaction transaction, OntologyDocumentLinkRecord value) {
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.DocumentLinkId, "value.DocumentLinkId");
        RequireText(value.SourceDocumentId, "value.SourceDocumentId");
        RequireText(value.TargetDocumentId, "value.TargetDocumentId");
        RequireText(value.LinkType, "value.LinkType");
        RequireText(value.VerificationStatus, "value.VerificationStatus");
        ValidateConfidence(value.Confidence, "value.Confidence");
        WriteDocumentLinkSnapshot(connection, transaction, value);
    }

    /// <summary>
    /// Checks a data-quality result, then hands it to WriteDataQualitySnapshot, which merges it
    /// with any earlier snapshots of the same result id.
    /// </summary>
    internal void WriteDataQualityResult(SQLiteConnection connection, SQLiteTransaction transaction, OntologyDataQualityResultRecord value) {
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.DataQualityResultId, "value.DataQualityResultId");
        RequireText(value.CheckCode, "value.CheckCode");
        RequireText(value.EntityScope, "value.EntityScope");
        RequireText(value.Status, "value.Status");
        RequireText(value.Severity, "value.Severity");
        // A negative affected count is rejected; zero is allowed.
        if (value.AffectedCount < 0L) throw new ArgumentOutOfRangeException("value.AffectedCount");
        // Coverage uses the same inclusive 0-to-1 check as confidence.
        ValidateConfidence(value.Coverage, "value.Coverage");
        WriteDataQualitySnapshot(connection, transaction, value);
    }

    /// <summary>
    /// Upserts one business event keyed by this company and EventId. EntityId may be null. When it
    /// is set, the foreign key requires that entity to exist for this company.
    /// </summary>
    internal void WriteEvent(SQLiteConnection connection, SQLiteTransaction transaction, OntologyEventRecord value) {
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.EventId, "value.EventId");
        RequireText(value.EventType, "value.EventType");
        RequireText(value.VerificationStatus, "value.VerificationStatus");
        ValidateConfidence(value.Confidence, "value.Confidence");
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO business_event (
    company_id, event_id, event_type, source_system, source_record_type, source_record_id,
    entity_id, event_time_utc, posting_time_utc, observed_time_utc, knowledge_time_utc,
    verification_status, confidence, attributes_json
) VALUES (
    @company_id, @event_id, @event_type, @source_system, @source_record_type, @source_record_id,
    @entity_id, @event_time_utc, @posting_time_utc, @observed_time_utc, @knowledge_time_utc,
    @verification_status, @confidence, @attributes_json
)
ON CONFLICT(company_id, event_id) DO UPDATE SET
    event_type = excluded.event_type,
    source_system = excluded.source_system,
    source_record_type = excluded.source_record_type,
    source_record_id = excluded.source_record_id,
    entity_id = excluded.entity_id,
    event_time_utc = excluded.event_time_utc,
    posting_time_utc = excluded.posting_time_utc,
    observed_time_utc = excluded.observed_time_utc,
    knowledge_time_utc = excluded.knowledge_time_utc,
    verification_status = excluded.verification_status,
    confidence = excluded.confidence,
    attributes_json = excluded.attributes_json;")) {
            AddParameter(command, "@company_id", companyId);
            AddParameter(command, "@event_id", value.EventId);
            AddParameter(command, "@event_type", value.EventType);
            AddParameter(command, "@source_system", value.SourceSystem);
            AddParameter(command, "@source_record_type", value.SourceRecordType);
            AddParameter(command, "@source_record_id", value.SourceRecordId);
            AddParameter(command, "@entity_id", value.EntityId);
            // Event and observation times are required. Posting and knowledge times may be absent
            // and are stored as NULL.
            AddParameter(command, "@event_time_utc", UtcText(value.EventTimeUtc));
            AddParameter(command, "@posting_time_utc", NullableUtcText(value.PostingTimeUtc));
            AddParameter(command, "@observed_time_utc", UtcText(value.ObservedTimeUtc));
            AddParameter(command, "@knowledge_time_utc", NullableUtcText(value.KnowledgeTimeUtc));
            AddParameter(command, "@verification_status", value.VerificationStatus);
            AddParameter(command, "@confidence", value.Confidence);
            AddParameter(command, "@attributes_json", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes an entity to the staging table under generationId instead of the live entity table.
    /// The stage table has no unique type-and-code constraint and no foreign keys, so a generation
    /// can be filled in any order and rewritten before PromoteRefreshGeneration moves it live.
    /// </summary>
    internal void WriteStagedEntity(SQLiteConnection connection, SQLiteTransaction transaction, string generationId, OntologyEntityRecord value) {
        RequireText(generationId, "generationId");
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.EntityId, "value.EntityId"); RequireText(value.EntityType, "value.EntityType");
        RequireText(value.CanonicalCode, "value.CanonicalCode"); RequireText(value.VerificationStatus, "value.VerificationStatus");
        ValidateConfidence(value.Confidence, "value.Confidence");
        // A repeated EntityId within the same generation overwrites the earlier staged row. Rows
        // of other generations are untouched.
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO refresh_stage_entity (
    company_id, generation_id, entity_id, entity_type, canonical_code, display_name, status,
    source_system, source_record_type, source_record_id, first_seen_utc, last_seen_utc,
    valid_from_utc, valid_until_utc, verification_status, confidence, attributes_json
) VALUES (
    @company_id, @generation_id, @entity_id, @entity_type, @canonical_code, @display_name, @status,
    @source_system, @source_record_type, @source_record_id, @first_seen_utc, @last_seen_utc,
    @valid_from_utc, @valid_until_utc, @verification_status, @confidence, @attributes_json
)
ON CONFLICT(company_id, generation_id, entity_id) DO UPDATE SET
    entity_type=excluded.entity_type, canonical_code=excluded.canonical_code, display_name=excluded.display_name,
    status=excluded.status, source_system=excluded.source_system, source_record_type=excluded.source_record_type,
    source_record_id=excluded.source_record_id, first_seen_utc=excluded.first_seen_utc,
    last_seen_utc=excluded.last_seen_utc, valid_from_utc=excluded.valid_from_utc,
    valid_until_utc=excluded.valid_until_utc, verification_status=excluded.verification_status,
    confidence=excluded.confidence, attributes_json=excluded.attributes_json;")) {
            AddParameter(command, "@company_id", companyId); AddParameter(command, "@generation_id", generationId);
            AddParameter(command, "@entity_id", value.EntityId); AddParameter(command, "@entity_type", value.EntityType);
            AddParameter(command, "@canonical_code", value.CanonicalCode); AddParameter(command, "@display_name", value.DisplayName);
            AddParameter(command, "@status", value.Status); AddParameter(command, "@source_system", value.SourceSystem);
            AddParameter(command, "@source_record_type", value.SourceRecordType); AddParameter(command, "@source_record_id", value.SourceRecordId);
            AddParameter(command, "@first_seen_utc", UtcText(value.FirstSeenUtc)); AddParameter(command, "@last_seen_utc", UtcText(value.LastSeenUtc));
            AddParameter(command, "@valid_from_utc", NullableUtcText(value.ValidFromUtc)); AddParameter(command, "@valid_until_utc", NullableUtcText(value.ValidUntilUtc));
            AddParameter(command, "@verification_status", value.VerificationStatus); AddParameter(command, "@confidence", value.Confidence);
            AddParameter(command, "@attributes_json", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Counterpart of WriteStagedEntity for events: the event is staged under generationId and
    /// keyed by event id within that generation, with no foreign key to entities.
    /// </summary>
    internal void WriteStagedEvent(SQLiteConnection connection, SQLiteTransaction transaction, string generationId, OntologyEventRecord value) {
        RequireText(generationId, "generationId");
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.EventId, "value.EventId"); RequireText(value.EventType, "value.EventType");
        RequireText(value.VerificationStatus, "value.VerificationStatus"); ValidateConfidence(value.Confidence, "value.Confidence");
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO refresh_stage_event (
    company_id, generation_id, event_id, event_type, source_system, source_record_type,
    source_record_id, entity_id, event_time_utc, posting_time_utc, observed_time_utc,
    knowledge_time_utc, verification_status, confidence, attributes_json
) VALUES (
    @company_id, @generation_id, @event_id, @event_type, @source_system, @source_record_type,
    @source_record_id, @entity_id, @event_time_utc, @posting_time_utc, @observed_time_utc,
    @knowledge_time_utc, @verification_status, @confidence, @attributes_json
)
ON CONFLICT(company_id, generation_id, event_id) DO UPDATE SET
    event_type=excluded.event_type, source_system=excluded.source_system,
    source_record_type=excluded.source_record_type, source_record_id=excluded.source_record_id,
    entity_id=excluded.entity_id, event_time_utc=excluded.event_time_utc,
    posting_time_utc=excluded.posting_time_utc, observed_time_utc=excluded.observed_time_utc,
    knowledge_time_utc=excluded.knowledge_time_utc, verification_status=excluded.verification_status,
    confidence=excluded.confidence, attributes_json=excluded.attributes_json;")) {
            AddParameter(command, "@company_id", companyId); AddParameter(command, "@generation_id", generationId);
            AddParameter(command, "@event_id", value.EventId); AddParameter(command, "@event_type", value.EventType);
            AddParameter(command, "@source_system", value.SourceSystem); AddParameter(command, "@source_record_type", value.SourceRecordType);
            AddParameter(command, "@source_record_id", value.SourceRecordId); AddParameter(command, "@entity_id", value.EntityId);
            AddParameter(command, "@event_time_utc", UtcText(value.EventTimeUtc)); AddParameter(command, "@posting_time_utc", NullableUtcText(value.PostingTimeUtc));
            AddParameter(command, "@observed_time_utc", UtcText(value.ObservedTimeUtc)); AddParameter(command, "@knowledge_time_utc", NullableUtcText(value.KnowledgeTimeUtc));
            AddParameter(command, "@verification_status", value.VerificationStatus); AddParameter(command, "@confidence", value.Confidence);
            AddParameter(command, "@attributes_json", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Moves one staged generation into the live tables inside the caller's transaction, in a fixed
    /// order. First it deletes colliding live rows, then upserts entities, then upserts events,
    /// then deletes the generation's stage rows. Through the caller's transaction, all four steps
    /// land together or not at all.
    /// </summary>
    internal void PromoteRefreshGeneration(SQLiteConnection connection, SQLiteTransaction transaction, string generationId) {
        RequireText(generationId, "generationId");
        // Deletes live entities that share a staged entity's type and canonical code under a
        // different id. The entity table allows only one row per type and code, so the insert
        // would otherwise fail. It likewise deletes live events that share a staged event's source
        // record type and id under another event id. Example: live E1 and staged E2 are both of
        // type customer with code C01; E1 is deleted and E2 is inserted.
        using (var remove = CreateCommand(connection, transaction, @"
DELETE FROM entity
WHERE company_id=@company_id
  AND EXISTS (
    SELECT 1 FROM refresh_stage_entity staged
    WHERE staged.company_id=entity.company_id AND staged.generation_id=@generation_id
      AND staged.entity_type=entity.entity_type AND staged.canonical_code=entity.canonical_code
      AND staged.entity_id<>entity.entity_id
  );
DELETE FROM business_event
WHERE company_id=@company_id
  AND EXISTS (
    SELECT 1 FROM refresh_stage_event staged
    WHERE staged.company_id=business_event.company_id AND staged.generation_id=@generation_id
      AND staged.source_record_type=business_event.source_record_type
      AND staged.source_record_id=business_event.source_record_id
      AND staged.event_id<>business_event.event_id
  );")) { AddParameter(remove, "@company_id", companyId); AddParameter(remove, "@generation_id", generationId); remove.ExecuteNonQuery(); }
        // Entities go in before events because business_event rows point at entity rows through a
        // foreign key. A staged entity whose id is already live updates that row in place.
        using (var entities = CreateCommand(connection, transaction, @"
INSERT INTO entity(company_id, entity_id, entity_type, canonical_code, display_name, status,
 source_system, source_record_type, source_record_id, first_seen_utc, last_seen_utc,
 valid_from_utc, valid_until_utc, verification_status, confidence, attributes_json)
SELECT company_id, entity_id, entity_type, canonical_code, display_name, status,
 source_system, source_record_type, source_record_id, first_seen_utc, last_seen_utc,
 valid_from_utc, valid_until_utc, verification_status, confidence, attributes_json
FROM refresh_stage_entity WHERE company_id=@company_id AND generation_id=@generation_id
ON CONFLICT(company_id, entity_id) DO UPDATE SET
 entity_type=excluded.entity_type, canonical_code=excluded.canonical_code, display_name=excluded.display_name,
 status=excluded.status, source_system=excluded.source_system, source_record_type=excluded.source_record_type,
 source_record_id=excluded.source_record_id, first_seen_utc=excluded.first_seen_utc,
 last_seen_utc=excluded.last_seen_utc, valid_from_utc=excluded.valid_from_utc,
 valid_until_utc=excluded.valid_until_utc, verification_status=excluded.verification_status,
 confidence=excluded.confidence, attributes_json=excluded.attributes_json;")) {
            AddParameter(entities, "@company_id", companyId); AddParameter(entities, "@generation_id", generationId); entities.ExecuteNonQuery(); }
        // Events are upserted by event id once the entities they may reference are in place.
        using (var events = CreateCommand(connection, transaction, @"
INSERT INTO business_event(company_id, event_id, event_type, source_system, source_record_type,
 source_record_id, entity_id, event_time_utc, posting_time_utc, observed_time_utc,
 knowledge_time_utc, verification_status, confidence, attributes_json)
SELECT company_id, event_id, event_type, source_system, source_record_type,
 source_record_id, entity_id, event_time_utc, posting_time_utc, observed_time_utc,
 knowledge_time_utc, verification_status, confidence, attributes_json
FROM refresh_stage_event WHERE company_id=@company_id AND generation_id=@generation_id
ON CONFLICT(company_id, event_id) DO UPDATE SET
 event_type=excluded.event_type, source_system=excluded.source_system,
 source_record_type=excluded.source_record_type, source_record_id=excluded.source_record_id,
 entity_id=excluded.entity_id, event_time_utc=excluded.event_time_utc,
 posting_time_utc=excluded.posting_time_utc, observed_time_utc=excluded.observed_time_utc,
 knowledge_time_utc=excluded.knowledge_time_utc, verification_status=excluded.verification_status,
 confidence=excluded.confidence, attributes_json=excluded.attributes_json;")) {
            AddParameter(events, "@company_id", companyId); AddParameter(events, "@generation_id", generationId); events.ExecuteNonQuery(); }
        // Only this generation's stage rows are deleted; stage rows of other generations stay.
        using (var clear = CreateCommand(connection, transaction, "DELETE FROM refresh_stage_entity WHERE company_id=@company_id AND generation_id=@generation_id; DELETE FROM refresh_stage_event WHERE company_id=@company_id AND generation_id=@generation_id;")) {
            AddParameter(clear, "@company_id", companyId); AddParameter(clear, "@generation_id", generationId); clear.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Upserts one metric value in the caller's transaction, after first upserting the registered
    /// definition it was computed with. Besides SaveMetric's checks, this method requires non-blank
    /// code, scope, calculation version and status, and coverage and confidence within 0..1. Direct
    /// transactional calls are therefore held to the same rules.
    /// </summary>
    internal void WriteMetric(SQLiteConnection connection, SQLiteTransaction transaction, OntologyMetricValue value) {
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.MetricCode, "value.MetricCode");
        RequireText(value.EntityScope, "value.EntityScope");
        RequireText(value.CalculationVersion, "value.CalculationVersion");
        RequireText(value.Status, "value.Status");
        ValidateConfidence(value.Coverage, "value.Coverage");
        ValidateConfidence(value.Confidence, "value.Confidence");
        OntologyMetricDefinition definition = OntologyMetricEngine.RequireRegistered(value.MetricCode, value.CalculationVersion);
        ValidateMetricResultState(value, definition);
        ValidateMetricEvidenceStatus(value.EvidenceStatus);
        // Writing the definition first means every stored value has a definition row for this
        // company, metric code and formula version.
        WriteMetricDefinition(connection, transaction, definition);
        // The key is company, metric, scope, period start and end, and as-of time.
        // calculation_version is not part of it, so rewriting the same key with another version
        // replaces the earlier value.
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO metric_value (
    company_id, metric_code, entity_scope, period_start_utc, period_end_utc, as_of_utc,
    value, unit, calculation_version, sample_size, coverage, confidence, status,
    evidence_status, evidence_query, attributes_json
) VALUES (
    @company_id, @metric_code, @entity_scope, @period_start_utc, @period_end_utc, @as_of_utc,
    @value, @unit, @calculation_version, @sample_size, @coverage, @confidence, @status,
    @evidence_status, @evidence_query, @attributes_json
)
ON CONFLICT(company_id, metric_code, entity_scope, period_start_utc, period_end_utc, as_of_utc) DO UPDATE SET
    value = excluded.value,
    unit = excluded.unit,
    calculation_version = excluded.calculation_version,
    sample_size = excluded.sample_size,
    coverage = excluded.coverage,
    confidence = excluded.confidence,
    status = excluded.status,
    evidence_status = excluded.evidence_status,
    evidence_query = excluded.evidence_query,
    attributes_json = excluded.attributes_json;")) {
            AddParameter(command, "@company_id", companyId);
            AddParameter(command, "@metric_code", value.MetricCode);
            AddParameter(command, "@entity_scope", value.EntityScope);
            // The period bounds are stored through UtcText. HasMaterializedMetrics finds these
            // rows only when it is given the same instants.
            AddParameter(command, "@period_start_utc", UtcText(value.PeriodStartUtc));
            AddParameter(command, "@period_end_utc", UtcText(value.PeriodEndUtc));
            AddParameter(command, "@as_of_utc", UtcText(value.AsOfUtc));
            AddParameter(command, "@value", value.Value);
            AddParameter(command, "@unit", value.Unit);
            AddParameter(command, "@calculation_version", value.CalculationVersion);
            AddParameter(command, "@sample_size", value.SampleSize);
            AddParameter(command, "@coverage", value.Coverage);
            AddParameter(command, "@confidence", value.Confidence);
            AddParameter(command, "@status", value.Status);
            AddParameter(command, "@evidence_status", value.EvidenceStatus);
            AddParameter(command, "@evidence_query", value.EvidenceQuery);
            AddParameter(command, "@attributes_json", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts the watermark for one source of this company. A null WatermarkValue is stored as
    /// NULL and read back as empty text by ReadSourceWatermark.
    /// </summary>
    internal void WriteSourceWatermark(SQLiteConnection connection, SQLiteTransaction transaction, OntologySourceWatermarkRecord value) {
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.SourceName, "value.SourceName");
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO source_watermark(company_id, source_name, watermark_value, observed_utc)
VALUES (@company_id, @source_name, @watermark_value, @observed_utc)
ON CONFLICT(company_id, source_name) DO UPDATE SET
    watermark_value = excluded.watermark_value,
    observed_utc = excluded.observed_utc;")) {
            AddParameter(command, "@company_id", companyId);
            AddParameter(command, "@source_name", value.SourceName);
            AddParameter(command, "@watermark_value", value.WatermarkValue);
            AddParameter(command, "@observed_utc", UtcText(value.ObservedUtc));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts a refresh run by id, so the same run id can be written again with a new status,
    /// completion time, error and details. RefreshStatus picks the newest run by start time.
    /// </summary>
    internal void WriteRefreshRun(SQLiteConnection connection, SQLiteTransaction transaction, OntologyRefreshRunRecord value) {
        if (value == null) throw new ArgumentNullException("value");
        ValidateCompany(value.CompanyId);
        RequireText(value.RefreshRunId, "value.RefreshRunId");
        RequireText(value.RefreshType, "value.RefreshType");
        RequireText(value.Status, "value.Status");
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO refresh_run(company_id, refresh_run_id, refresh_type, status, started_utc, completed_utc, error_message, details_json)
VALUES (@company_id, @refresh_run_id, @refresh_type, @status, @started_utc, @completed_utc, @error_message, @details_json)
ON CONFLICT(company_id, refresh_run_id) DO UPDATE SET
    refresh_type = excluded.refresh_type,
    status = excluded.status,
    started_utc = excluded.started_utc,
    completed_utc = excluded.completed_utc,
    error_message = excluded.error_message,
    details_json = excluded.details_json;")) {
            AddParameter(command, "@company_id", companyId);
            AddParameter(command, "@refresh_run_id", value.RefreshRunId);
            AddParameter(command, "@refresh_type", value.RefreshType);
            AddParameter(command, "@status", value.Status);
            AddParameter(command, "@started_utc", UtcText(value.StartedUtc));
            // CompletedUtc stays NULL until it is set, and RefreshStatus reports it as empty text.
            AddParameter(command, "@completed_utc", NullableUtcText(value.CompletedUtc));
            AddParameter(command, "@error_message", value.ErrorMessage);
            AddParameter(command, "@details_json", JsonWriter.Write(value.Details ?? new Dictionary<string, object>()));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Stores the registered definition for this company, keyed by metric code and formula version.
    /// The definition's own key-value map is copied into an ordinal-sorted dictionary. Then
    /// requiredEvidence and resultStatus are set from the definition's properties, overriding any
    /// entries of the same name.
    /// </summary>
    private void WriteMetricDefinition(SQLiteConnection connection, SQLiteTransaction transaction, OntologyMetricDefinition definition) {
        var serializedDefinition = new SortedDictionary<string, object>(StringComparer.Ordinal);
        // A null Definition map is allowed and yields a JSON object holding only the two keys set
        // below.
        if (definition.Definition != null) foreach (var item in definition.Definition) serializedDefinition[item.Key] = item.Value;
        serializedDefinition["requiredEvidence"] = definition.RequiredEvidence;
        serializedDefinition["resultStatus"] = definition.ResultStatus;
        // Rewriting the same code and formula version refreshes every descriptive column. A new
        // formula version adds a row beside the old one; version 2 of the schema made that key
        // possible.
        using (var command = CreateCommand(connection, transaction, @"
INSERT INTO metric_definition (
    company_id, metric_code, display_name, grain, unit, formula_version,
    minimum_sample_size, definition_json
) VALUES (
    @company_id, @metric_code, @display_name, @grain, @unit, @formula_version,
    @minimum_sample_size, @definition_json
)
ON CONFLICT(company_id, metric_code, formula_version) DO UPDATE SET
    display_name = excluded.display_name,
    grain = excluded.grain,
    unit = excluded.unit,
    minimum_sample_size = excluded.minimum_sample_size,
    definition_json = excluded.definition_json;")) {
            AddParameter(command, "@company_id", companyId);
            AddParameter(command, "@metric_code", definition.MetricCode);
            AddParameter(command, "@display_name", definition.DisplayName);
            AddParameter(command, "@grain", definition.Grain);
            AddParameter(command, "@unit", definition.Unit);
            AddParameter(command, "@formula_version", definition.FormulaVersion);
            AddParameter(command, "@minimum_sample_size", definition.MinimumSampleSize);
            AddParameter(command, "@definition_json", JsonWriter.Write(serializedDefinition));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Opens a fresh connection for one operation, and the caller disposes it at the end of its
    /// block. Pooling is off, so disposing closes the file. foreign_keys and busy_timeout are
    /// per-connection settings in SQLite, so they are set on every open rather than once in
    /// Initialize.
    /// </summary>
    private SQLiteConnection OpenConnection() {
        var builder = new SQLiteConnectionStringBuilder {
            DataSource = databasePath,
            Version = 3,
            Pooling = false
        };
        var connection = new SQLiteConnection(builder.ConnectionString);
        connection.Open();
        ExecuteNonQuery(connection, null, "PRAGMA foreign_keys=ON;");
        ExecuteNonQuery(connection, null, "PRAGMA busy_timeout=" + BusyTimeoutMilliseconds.ToString(CultureInfo.InvariantCulture) + ";");
        return connection;
    }

    /// <summary>
    /// Creates the base schema and records version 1, all in one transaction on the given
    /// connection. If any statement fails, none of the tables, the ledger row or the user_version
    /// change remain.
    /// </summary>
    private static void ApplyVersion1(SQLiteConnection connection) {
        using (var transaction = connection.BeginTransaction()) {
            try {
                // Only the ledger table uses IF NOT EXISTS. The other tables are created without
                // it, so they must not exist yet when version 1 runs.
                ExecuteNonQuery(connection, transaction, @"
CREATE TABLE IF NOT EXISTS ontology_migration (
    version INTEGER NOT NULL PRIMARY KEY,
    checksum TEXT NOT NULL,
    applied_utc TEXT NOT NULL
);");
                // Every table starts its primary key with company_id, so rows of different
                // companies can share one file without clashing. The foreign keys are composite,
                // so a child row can point only at a parent of the same company.
                ExecuteNonQuery(connection, transaction, @"
CREATE TABLE company_profile (
    company_id TEXT NOT NULL PRIMARY KEY,
    display_name TEXT,
    base_currency TEXT,
    time_zone_id TEXT,
    updated_utc TEXT NOT NULL,
    attributes_json TEXT NOT NULL DEFAULT '{}'
);

CREATE TABLE source_capability (
    company_id TEXT NOT NULL,
    source_name TEXT NOT NULL,
    capability_name TEXT NOT NULL,
    status TEXT NOT NULL,
    observed_utc TEXT NOT NULL,
    details_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, source_name, capability_name)
);

CREATE TABLE source_watermark (
    company_id TEXT NOT NULL,
    source_name TEXT NOT NULL,
    watermark_value TEXT,
    observed_utc TEXT NOT NULL,
    PRIMARY KEY (company_id, source_name)
);

CREATE TABLE refresh_run (
    company_id TEXT NOT NULL,
    refresh_run_id TEXT NOT NULL,
    refresh_type TEXT NOT NULL,
    status TEXT NOT NULL,
    started_utc TEXT NOT NULL,
    completed_utc TEXT,
    error_message TEXT,
    details_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, refresh_run_id)
);

CREATE TABLE entity (
    company_id TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    entity_type TEXT NOT NULL,
    canonical_code TEXT NOT NULL,
    display_name TEXT,
    status TEXT,
    source_system TEXT,
    source_record_type TEXT,
    source_record_id TEXT,
    first_seen_utc TEXT NOT NULL,
    last_seen_utc TEXT NOT NULL,
    valid_from_utc TEXT,
    valid_until_utc TEXT,
    verification_status TEXT NOT NULL,
    confidence REAL NOT NULL,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, entity_id),
    UNIQUE (company_id, entity_type, canonical_code)
);

CREATE TABLE entity_alias (
    company_id TEXT NOT NULL,
    alias_id TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    alias_type TEXT NOT NULL,
    alias_value TEXT NOT NULL,
    source_system TEXT,
    first_seen_utc TEXT NOT NULL,
    last_seen_utc TEXT NOT NULL,
    verification_status TEXT NOT NULL,
    confidence REAL NOT NULL,
    PRIMARY KEY (company_id, alias_id),
    UNIQUE (company_id, alias_type, alias_value),
    FOREIGN KEY (company_id, entity_id) REFERENCES entity(company_id, entity_id)
);

CREATE TABLE relationship (
    company_id TEXT NOT NULL,
    relationship_id TEXT NOT NULL,
    source_entity_id TEXT NOT NULL,
    predicate TEXT NOT NULL,
    target_entity_id TEXT NOT NULL,
    valid_from_utc TEXT,
    valid_until_utc TEXT,
    first_observed_utc TEXT NOT NULL,
    last_observed_utc TEXT NOT NULL,
    observation_count INTEGER NOT NULL,
    quantity_total NUMERIC,
    amount_total NUMERIC,
    verification_status TEXT NOT NULL,
    confidence REAL NOT NULL,
    evidence_ids_json TEXT NOT NULL DEFAULT '[]',
    PRIMARY KEY (company_id, relationship_id),
    UNIQUE (company_id, source_entity_id, predicate, target_entity_id),
    FOREIGN KEY (company_id, source_entity_id) REFERENCES entity(company_id, entity_id),
    FOREIGN KEY (company_id, target_entity_id) REFERENCES entity(company_id, entity_id)
);

CREATE TABLE business_event (
    company_id TEXT NOT NULL,
    event_id TEXT NOT NULL,
    event_type TEXT NOT NULL,
    source_system TEXT,
    source_record_type TEXT,
    source_record_id TEXT,
    entity_id TEXT,
    event_time_utc TEXT NOT NULL,
    posting_time_utc TEXT,
    observed_time_utc TEXT NOT NULL,
    knowledge_time_utc TEXT,
    verification_status TEXT NOT NULL,
    confidence REAL NOT NULL,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, event_id),
    FOREIGN KEY (company_id, entity_id) REFERENCES entity(company_id, entity_id)
);

CREATE TABLE document_link (
    company_id TEXT NOT NULL,
    document_link_id TEXT NOT NULL,
    source_document_id TEXT NOT NULL,
    target_document_id TEXT NOT NULL,
    link_type TEXT NOT NULL,
    verification_status TEXT NOT NULL,
    confidence REAL NOT NULL,
    observed_utc TEXT NOT NULL,
    evidence_ids_json TEXT NOT NULL DEFAULT '[]',
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, document_link_id)
);

CREATE TABLE evidence (
    company_id TEXT NOT NULL,
    evidence_id TEXT NOT NULL,
    evidence_type TEXT NOT NULL,
    source_system TEXT,
    source_record_type TEXT,
    source_record_id TEXT,
    observed_utc TEXT NOT NULL,
    verification_status TEXT NOT NULL,
    confidence REAL NOT NULL,
    payload_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, evidence_id)
);

CREATE TABLE metric_definition (
    company_id TEXT NOT NULL,
    metric_code TEXT NOT NULL,
    display_name TEXT,
    grain TEXT NOT NULL,
    unit TEXT,
    formula_version TEXT NOT NULL,
    minimum_sample_size INTEGER NOT NULL,
    definition_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, metric_code)
);

CREATE TABLE metric_value (
    company_id TEXT NOT NULL,
    metric_code TEXT NOT NULL,
    entity_scope TEXT NOT NULL,
    period_start_utc TEXT NOT NULL,
    period_end_utc TEXT NOT NULL,
    as_of_utc TEXT NOT NULL,
    value NUMERIC,
    unit TEXT,
    calculation_version TEXT NOT NULL,
    sample_size INTEGER NOT NULL,
    coverage REAL NOT NULL,
    confidence REAL NOT NULL,
    status TEXT NOT NULL,
    evidence_query TEXT,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, metric_code, entity_scope, period_start_utc, period_end_utc, as_of_utc)
);

CREATE TABLE baseline (
    company_id TEXT NOT NULL,
    baseline_id TEXT NOT NULL,
    metric_code TEXT NOT NULL,
    entity_scope TEXT NOT NULL,
    period_start_utc TEXT NOT NULL,
    period_end_utc TEXT NOT NULL,
    value NUMERIC,
    calculation_version TEXT NOT NULL,
    confidence REAL NOT NULL,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, baseline_id)
);

CREATE TABLE forecast (
    company_id TEXT NOT NULL,
    forecast_id TEXT NOT NULL,
    metric_code TEXT NOT NULL,
    entity_scope TEXT NOT NULL,
    forecast_for_utc TEXT NOT NULL,
    as_of_utc TEXT NOT NULL,
    value NUMERIC,
    lower_bound NUMERIC,
    upper_bound NUMERIC,
    calculation_version TEXT NOT NULL,
    confidence REAL NOT NULL,
    status TEXT NOT NULL,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, forecast_id)
);

CREATE TABLE finding (
    company_id TEXT NOT NULL,
    finding_id TEXT NOT NULL,
    finding_type TEXT NOT NULL,
    entity_scope TEXT NOT NULL,
    severity TEXT NOT NULL,
    status TEXT NOT NULL,
    detected_utc TEXT NOT NULL,
    resolved_utc TEXT,
    confidence REAL NOT NULL,
    evidence_ids_json TEXT NOT NULL DEFAULT '[]',
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, finding_id)
);

CREATE TABLE risk (
    company_id TEXT NOT NULL,
    risk_id TEXT NOT NULL,
    risk_type TEXT NOT NULL,
    entity_scope TEXT NOT NULL,
    severity TEXT NOT NULL,
    status TEXT NOT NULL,
    detected_utc TEXT NOT NULL,
    probability REAL NOT NULL,
    impact_amount NUMERIC,
    confidence REAL NOT NULL,
    evidence_ids_json TEXT NOT NULL DEFAULT '[]',
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, risk_id)
);

CREATE TABLE recommendation (
    company_id TEXT NOT NULL,
    recommendation_id TEXT NOT NULL,
    recommendation_type TEXT NOT NULL,
    entity_scope TEXT NOT NULL,
    status TEXT NOT NULL,
    priority TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    expires_utc TEXT,
    confidence REAL NOT NULL,
    evidence_ids_json TEXT NOT NULL DEFAULT '[]',
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, recommendation_id)
);

CREATE TABLE recommendation_decision (
    company_id TEXT NOT NULL,
    decision_id TEXT NOT NULL,
    recommendation_id TEXT NOT NULL,
    decision TEXT NOT NULL,
    decided_by TEXT NOT NULL,
    decided_utc TEXT NOT NULL,
    reason TEXT,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, decision_id),
    FOREIGN KEY (company_id, recommendation_id) REFERENCES recommendation(company_id, recommendation_id)
);

CREATE TABLE action_proposal (
    company_id TEXT NOT NULL,
    action_proposal_id TEXT NOT NULL,
    recommendation_id TEXT,
    command_type TEXT NOT NULL,
    status TEXT NOT NULL,
    created_utc TEXT NOT NULL,
    approved_utc TEXT,
    approved_by TEXT,
    payload_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, action_proposal_id),
    FOREIGN KEY (company_id, recommendation_id) REFERENCES recommendation(company_id, recommendation_id)
);

CREATE TABLE action_execution (
    company_id TEXT NOT NULL,
    action_execution_id TEXT NOT NULL,
    action_proposal_id TEXT NOT NULL,
    status TEXT NOT NULL,
    started_utc TEXT NOT NULL,
    completed_utc TEXT,
    command_id TEXT,
    result_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, action_execution_id),
    FOREIGN KEY (company_id, action_proposal_id) REFERENCES action_proposal(company_id, action_proposal_id)
);

CREATE TABLE outcome_measurement (
    company_id TEXT NOT NULL,
    outcome_measurement_id TEXT NOT NULL,
    recommendation_id TEXT NOT NULL,
    metric_code TEXT NOT NULL,
    measured_utc TEXT NOT NULL,
    before_value NUMERIC,
    after_value NUMERIC,
    status TEXT NOT NULL,
    confidence REAL NOT NULL,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, outcome_measurement_id),
    FOREIGN KEY (company_id, recommendation_id) REFERENCES recommendation(company_id, recommendation_id)
);

CREATE TABLE data_quality_result (
    company_id TEXT NOT NULL,
    data_quality_result_id TEXT NOT NULL,
    check_code TEXT NOT NULL,
    entity_scope TEXT NOT NULL,
    status TEXT NOT NULL,
    severity TEXT NOT NULL,
    checked_utc TEXT NOT NULL,
    affected_count INTEGER NOT NULL,
    coverage REAL NOT NULL,
    details_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, data_quality_result_id)
);

CREATE INDEX ix_source_capability_company_status ON source_capability(company_id, status);
CREATE INDEX ix_source_watermark_company_time ON source_watermark(company_id, observed_utc);
CREATE INDEX ix_refresh_run_company_time ON refresh_run(company_id, started_utc);
CREATE INDEX ix_entity_company_type_code ON entity(company_id, entity_type, canonical_code);
CREATE INDEX ix_entity_company_last_seen ON entity(company_id, last_seen_utc);
CREATE INDEX ix_entity_alias_company_entity ON entity_alias(company_id, entity_id);
CREATE INDEX ix_relationship_company_source ON relationship(company_id, source_entity_id, predicate);
CREATE INDEX ix_relationship_company_target ON relationship(company_id, target_entity_id, predicate);
CREATE INDEX ix_relationship_company_time ON relationship(company_id, last_observed_utc);
CREATE INDEX ix_business_event_company_entity_time ON business_event(company_id, entity_id, event_time_utc);
CREATE INDEX ix_business_event_company_type_time ON business_event(company_id, event_type, event_time_utc);
CREATE INDEX ix_document_link_company_source ON document_link(company_id, source_document_id);
CREATE INDEX ix_document_link_company_target ON document_link(company_id, target_document_id);
CREATE INDEX ix_evidence_company_source ON evidence(company_id, source_record_type, source_record_id);
CREATE INDEX ix_evidence_company_time ON evidence(company_id, observed_utc);
CREATE INDEX ix_metric_value_company_metric_time ON metric_value(company_id, metric_code, period_end_utc, as_of_utc);
CREATE INDEX ix_baseline_company_metric_time ON baseline(company_id, metric_code, period_end_utc);
CREATE INDEX ix_forecast_company_metric_time ON forecast(company_id, metric_code, forecast_for_utc, as_of_utc);
CREATE INDEX ix_finding_company_status_time ON finding(company_id, status, detected_utc);
CREATE INDEX ix_risk_company_status_time ON risk(company_id, status, detected_utc);
CREATE INDEX ix_recommendation_company_status_time ON recommendation(company_id, status, created_utc);
CREATE INDEX ix_recommendation_decision_company_time ON recommendation_decision(company_id, decided_utc);
CREATE INDEX ix_action_proposal_company_status_time ON action_proposal(company_id, status, created_utc);
CREATE INDEX ix_action_execution_company_status_time ON action_execution(company_id, status, started_utc);
CREATE INDEX ix_outcome_measurement_company_time ON outcome_measurement(company_id, measured_utc);
CREATE INDEX ix_data_quality_company_status_time ON data_quality_result(company_id, status, checked_utc);
");
                // The checksum text must equal OntologySchema.ChecksumForVersion(1). Otherwise
                // ReadAndValidateMigrationLedger rejects this database on the next Initialize.
                using (var migration = CreateCommand(connection, transaction, "INSERT INTO ontology_migration(version, checksum, applied_utc) VALUES (@version, @checksum, @applied_utc);")) {
                    AddParameter(migration, "@version", 1);
                    AddParameter(migration, "@checksum", "ontology-schema-v1-2026-08-03");
                    AddParameter(migration, "@applied_utc", UtcText(DateTime.UtcNow));
                    migration.ExecuteNonQuery();
                }
                // Written inside the same transaction as the ledger row, so user_version and the
                // ledger move together and ValidateSchemaVersionState keeps finding them equal.
                ExecuteNonQuery(connection, transaction, "PRAGMA user_version=1;");
                transaction.Commit();
            } catch {
                try { transaction.Rollback(); } catch (SQLiteException) { /* Preserve the original migration failure. */ }
                throw;
            }
        }
    }

    /// <summary>
    /// Version 2 widens metric_definition's primary key to include formula_version, so several
    /// formula versions of one metric can be kept. It also adds evidence_status to metric_value.
    /// </summary>
    private static void ApplyVersion2(SQLiteConnection connection) {
        using (var transaction = connection.BeginTransaction()) {
            try {
                // SQLite cannot change a table's primary key in place, so the table is rebuilt:
                // create the new shape, copy every row, drop the old table and rename the new one.
                // Existing metric values get evidence_status requires_review from the column
                // default, a value ValidateMetricEvidenceStatus also accepts.
                ExecuteNonQuery(connection, transaction, @"
CREATE TABLE metric_definition_v2 (
    company_id TEXT NOT NULL,
    metric_code TEXT NOT NULL,
    display_name TEXT,
    grain TEXT NOT NULL,
    unit TEXT,
    formula_version TEXT NOT NULL,
    minimum_sample_size INTEGER NOT NULL,
    definition_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, metric_code, formula_version)
);

INSERT INTO metric_definition_v2 (
    company_id, metric_code, display_name, grain, unit, formula_version,
    minimum_sample_size, definition_json
)
SELECT
    company_id, metric_code, display_name, grain, unit, formula_version,
    minimum_sample_size, definition_json
FROM metric_definition;

DROP TABLE metric_definition;
ALTER TABLE metric_definition_v2 RENAME TO metric_definition;
ALTER TABLE metric_value ADD COLUMN evidence_status TEXT NOT NULL DEFAULT 'requires_review';
");
                using (var migration = CreateCommand(connection, transaction, "INSERT INTO ontology_migration(version, checksum, applied_utc) VALUES (@version, @checksum, @applied_utc);")) {
                    AddParameter(migration, "@version", 2);
                    AddParameter(migration, "@checksum", "ontology-schema-v2-metric-definition-version-key-2026-08-03");
                    AddParameter(migration, "@applied_utc", UtcText(DateTime.UtcNow));
                    migration.ExecuteNonQuery();
                }
                ExecuteNonQuery(connection, transaction, "PRAGMA user_version=2;");
                transaction.Commit();
            } catch {
                try { transaction.Rollback(); } catch (SQLiteException) { /* Preserve the original migration failure. */ }
                throw;
            }
        }
    }

    /// <summary>
    /// Version 3 adds the staging tables used by WriteStagedEntity, WriteStagedEvent and
    /// PromoteRefreshGeneration, and the lease table used by the refresh lease methods.
    /// </summary>
    private static void ApplyVersion3(SQLiteConnection connection) {
        using (var transaction = connection.BeginTransaction()) {
            try {
                // The staging tables mirror entity and business_event, with generation_id added to
                // the key and without their unique and foreign-key constraints. refresh_lease
                // holds one row per company key, and COLLATE NOCASE makes that key ignore case.
                ExecuteNonQuery(connection, transaction, @"
CREATE TABLE refresh_stage_entity (
    company_id TEXT NOT NULL,
    generation_id TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    entity_type TEXT NOT NULL,
    canonical_code TEXT NOT NULL,
    display_name TEXT,
    status TEXT,
    source_system TEXT,
    source_record_type TEXT,
    source_record_id TEXT,
    first_seen_utc TEXT NOT NULL,
    last_seen_utc TEXT NOT NULL,
    valid_from_utc TEXT,
    valid_until_utc TEXT,
    verification_status TEXT NOT NULL,
    confidence REAL NOT NULL,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, generation_id, entity_id)
);

CREATE TABLE refresh_stage_event (
    company_id TEXT NOT NULL,
    generation_id TEXT NOT NULL,
    event_id TEXT NOT NULL,
    event_type TEXT NOT NULL,
    source_system TEXT,
    source_record_type TEXT,
    source_record_id TEXT,
    entity_id TEXT,
    event_time_utc TEXT NOT NULL,
    posting_time_utc TEXT,
    observed_time_utc TEXT NOT NULL,
    knowledge_time_utc TEXT,
    verification_status TEXT NOT NULL,
    confidence REAL NOT NULL,
    attributes_json TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (company_id, generation_id, event_id)
);

CREATE TABLE refresh_lease (
    company_key TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    owner_token TEXT NOT NULL,
    acquired_utc TEXT NOT NULL,
    expires_utc TEXT NOT NULL
);

CREATE INDEX ix_refresh_stage_entity_generation ON refresh_stage_entity(company_id, generation_id);
CREATE INDEX ix_refresh_stage_event_generation ON refresh_stage_event(company_id, generation_id);
CREATE INDEX ix_refresh_lease_expiry ON refresh_lease(expires_utc);
");
                using (var migration = CreateCommand(connection, transaction, "INSERT INTO ontology_migration(version, checksum, applied_utc) VALUES (@version, @checksum, @applied_utc);")) {
                    AddParameter(migration, "@version", 3); AddParameter(migration, "@checksum", "ontology-schema-v3-refresh-generation-lease-2026-08-04");
                    AddParameter(migration, "@applied_utc", UtcText(DateTime.UtcNow)); migration.ExecuteNonQuery();
                }
                ExecuteNonQuery(connection, transaction, "PRAGMA user_version=3;");
                transaction.Commit();
            } catch {
                try { transaction.Rollback(); } catch (SQLiteException) { /* Preserve the original migration failure. */ }
                throw;
            }
        }
    }

    /// <summary>
    /// Version 4 adds relationship attributes, calculation versions for document links and
    /// data-quality results, the workflow_case table and the snapshot table. It also backfills one
    /// snapshot for each existing document link and data-quality result.
    /// </summary>
    private static void ApplyVersion4(SQLiteConnection connection) {
        using (var transaction = connection.BeginTransaction()) {
            try {
                // Existing rows get calculation version legacy-v3 from the column default, and
                // each is copied into ontology_persistence_snapshot under the hash legacy-v3-
                // followed by its id. These backfilled rows count as snapshots. The first later
                // write of such an id with a different payload hash therefore makes
                // LoadSnapshotAggregate see two snapshots, which marks the row as conflicted.
                ExecuteNonQuery(connection, transaction, @"
ALTER TABLE relationship ADD COLUMN attributes_json TEXT NOT NULL DEFAULT '{}';
ALTER TABLE document_link ADD COLUMN calculation_version TEXT NOT NULL DEFAULT 'legacy-v3';
ALTER TABLE data_quality_result ADD COLUMN calculation_version TEXT NOT NULL DEFAULT 'legacy-v3';

CREATE TABLE workflow_case (
    company_id TEXT NOT NULL,
    case_id TEXT NOT NULL,
    workflow_type TEXT NOT NULL,
    variant TEXT NOT NULL,
    definition_version TEXT NOT NULL,
    state TEXT NOT NULL,
    effective_from_utc TEXT,
    effective_until_utc TEXT,
    first_observed_utc TEXT NOT NULL,
    last_observed_utc TEXT NOT NULL,
    document_ids_json TEXT NOT NULL DEFAULT '[]',
    missing_stages_json TEXT NOT NULL DEFAULT '[]',
    evidence_ids_json TEXT NOT NULL DEFAULT '[]',
    attributes_json TEXT NOT NULL DEFAULT '{}',
    snapshot_hash TEXT NOT NULL,
    PRIMARY KEY (company_id, case_id)
);

CREATE TABLE ontology_persistence_snapshot (
    company_id TEXT NOT NULL,
    record_type TEXT NOT NULL,
    record_id TEXT NOT NULL,
    snapshot_hash TEXT NOT NULL,
    calculation_version TEXT NOT NULL,
    source_id TEXT,
    target_id TEXT,
    record_subtype TEXT,
    authority_status TEXT,
    result_status TEXT,
    confidence REAL,
    observed_utc TEXT NOT NULL,
    effective_from_utc TEXT,
    effective_until_utc TEXT,
    first_observed_utc TEXT,
    last_observed_utc TEXT,
    numeric_value NUMERIC,
    coverage REAL,
    record_ids_json TEXT NOT NULL DEFAULT '[]',
    missing_ids_json TEXT NOT NULL DEFAULT '[]',
    evidence_ids_json TEXT NOT NULL DEFAULT '[]',
    payload_json TEXT NOT NULL,
    PRIMARY KEY (company_id, record_type, record_id, snapshot_hash)
);

INSERT INTO ontology_persistence_snapshot(
    company_id, record_type, record_id, snapshot_hash, calculation_version,
    source_id, target_id, record_subtype, authority_status, confidence, observed_utc,
    record_ids_json, missing_ids_json, evidence_ids_json, payload_json
)
SELECT
    company_id, 'document_link', document_link_id, 'legacy-v3-' || document_link_id, calculation_version,
    source_document_id, target_document_id, link_type, verification_status, confidence, observed_utc,
    '[]', '[]', evidence_ids_json, attributes_json
FROM document_link;

INSERT INTO ontology_persistence_snapshot(
    company_id, record_type, record_id, snapshot_hash, calculation_version,
    source_id, target_id, record_subtype, result_status, observed_utc, numeric_value, coverage,
    record_ids_json, missing_ids_json, evidence_ids_json, payload_json
)
SELECT
    company_id, 'data_quality_result', data_quality_result_id, 'legacy-v3-' || data_quality_result_id, calculation_version,
    check_code, entity_scope, severity, status, checked_utc, affected_count, coverage,
    '[]', '[]', '[]', details_json
FROM data_quality_result;

CREATE INDEX ix_workflow_case_company_type_time ON workflow_case(company_id, workflow_type, last_observed_utc);
CREATE INDEX ix_persistence_snapshot_record ON ontology_persistence_snapshot(company_id, record_type, record_id, snapshot_hash);
");
                // As with every migration, the checksum must match
                // OntologySchema.ChecksumForVersion for this version, or the next Initialize
                // rejects the file.
                using (var migration = CreateCommand(connection, transaction, "INSERT INTO ontology_migration(version, checksum, applied_utc) VALUES (@version, @checksum, @applied_utc);")) {
                    AddParameter(migration, "@version", 4);
                    AddParameter(migration, "@checksum", "ontology-schema-v4-workflow-conflict-snapshots-backfill-2026-08-04");
                    AddParameter(migration, "@applied_utc", UtcText(DateTime.UtcNow));
                    migration.ExecuteNonQuery();
                }
                ExecuteNonQuery(connection, transaction, "PRAGMA user_version=4;");
                transaction.Commit();
            } catch {
                try { transaction.Rollback(); } catch (SQLiteException) { /* Preserve the original migration failure. */ }
                throw;
            }
        }
    }

    /// <summary>
    /// Reads the ledger in version order and requires the sequence 1, 2, 3 and so on with no gap,
    /// no version above 4, and each checksum matching OntologySchema. Returns the highest version,
    /// or 0 for an empty ledger. Example: rows 1, 2, 4 fail at the third row with missing version
    /// 3, while rows 1, 2 return 2.
    /// </summary>
    private static int ReadAndValidateMigrationLedger(SQLiteConnection connection) {
        // highest tracks the last accepted version; expected is the version the next row must
        // carry.
        int highest = 0, expected = 1;
        using (var command = connection.CreateCommand()) {
            command.CommandText = "SELECT version, checksum FROM ontology_migration ORDER BY version;";
            using (var reader = command.ExecuteReader()) {
                while (reader.Read()) {
                    int version = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
                    string checksum = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
                    // A version outside 1..4 is not one this code can migrate from, so opening
                    // stops.
                    if (version < 1 || version > 4) throw new InvalidDataException("Ontology migration ledger contains unsupported version " + version.ToString(CultureInfo.InvariantCulture) + ".");
                    if (version != expected) throw new InvalidDataException("Ontology migration ledger is missing version " + expected.ToString(CultureInfo.InvariantCulture) + ".");
                    // Ordinal comparison: the stored text must match exactly, case included.
                    if (!string.Equals(checksum, OntologySchema.ChecksumForVersion(version), StringComparison.Ordinal)) throw new InvalidDataException("Ontology migration ledger checksum mismatch for version " + version.ToString(CultureInfo.InvariantCulture) + ".");
                    highest = version; expected++;
                }
            }
        }
        return highest;
    }

    private static int ReadUserVersion(SQLiteConnection connection) {
        return Convert.ToInt32(ExecuteScalar(connection, null, "PRAGMA user_version;"), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stored times end in Z, so AssumeUniversal only matters for text without a zone.
    /// AdjustToUniversal gives the result the Utc kind.
    /// </summary>
    private static DateTime ParseUtc(string value) {
        return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }

    /// <summary>
    /// Accepts only user_version 0 to 4, and requires it to equal the ledger's highest version. A
    /// positive user_version with no ledger table is also rejected. Example: (0, 0, false) passes
    /// for a new file, (4, 4, true) passes for a current one, and (2, 1, true) throws.
    /// </summary>
    private static void ValidateSchemaVersionState(int userVersion, int ledgerVersion, bool migrationLedgerExists) {
        if (userVersion < 0 || userVersion > 4) throw new InvalidDataException("Ontology database uses unsupported schema version " + userVersion.ToString(CultureInfo.InvariantCulture) + ".");
        if (userVersion != ledgerVersion || (userVersion > 0 && !migrationLedgerExists)) throw new InvalidDataException("Ontology database user_version " + userVersion.ToString(CultureInfo.InvariantCulture) + " does not match migration ledger version " + ledgerVersion.ToString(CultureInfo.InvariantCulture) + ".");
    }

    /// <summary>
    /// Looks the name up in sqlite_master filtered to type table, so a view or index with that name
    /// does not count.
    /// </summary>
    private static bool TableExists(SQLiteConnection connection, string tableName) {
        using (var command = connection.CreateCommand()) {
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name;";
            AddParameter(command, "@name", tableName);
            return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
        }
    }

    private static void ValidateRequiredTables(SQLiteConnection connection) {
        foreach (string table in OntologySchema.RequiredTables) {
            using (var command = connection.CreateCommand()) {
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @name;";
                AddParameter(command, "@name", table);
                if (Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 1) throw new InvalidDataException("Ontology schema version is recorded but table is missing: " + table + ".");
            }
        }
    }

    /// <summary>
    /// INSERT OR IGNORE creates the profile once, with only the id, update time and empty
    /// attributes. Later Initialize calls leave an existing row unchanged, including its
    /// updated_utc.
    /// </summary>
    private void EnsureCompanyProfile(SQLiteConnection connection) {
        using (var command = connection.CreateCommand()) {
            command.CommandText = @"
INSERT OR IGNORE INTO company_profile(company_id, updated_utc, attributes_json)
VALUES (@company_id, @updated_utc, '{}');";
            AddParameter(command, "@company_id", companyId);
            AddParameter(command, "@updated_utc", UtcText(DateTime.UtcNow));
            command.ExecuteNonQuery();
        }
    }

    private string BuildQuery(SQLiteCommand command, string queryName, IDictionary<string, object> parameters) {
        // The query name ignores case and outer spaces. Filter keys are still looked up with
        // whatever comparer the caller's dictionary uses.
        string normalized = queryName.Trim().ToLowerInvariant();
        string query;
        switch (normalized) {
            case "entities":
                query = "SELECT * FROM entity WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "entityType", "entity_type", "=");
                query += OptionalFilter(command, parameters, "canonicalCode", "canonical_code", "=");
                // afterUtc is inclusive (>=). A DateTime value is converted by OptionalFilter to
                // the stored UTC text form.
                query += OptionalFilter(command, parameters, "afterUtc", "last_seen_utc", ">=");
                return query + " ORDER BY entity_type, canonical_code LIMIT @limit;";
            case "relationships":
                query = "SELECT * FROM relationship WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "predicate", "predicate", "=");
                query += OptionalFilter(command, parameters, "sourceEntityId", "source_entity_id", "=");
                query += OptionalFilter(command, parameters, "targetEntityId", "target_entity_id", "=");
                query += OptionalFilter(command, parameters, "afterUtc", "last_observed_utc", ">=");
                return query + " ORDER BY last_observed_utc, relationship_id LIMIT @limit;";
            case "document-links":
                query = "SELECT * FROM document_link WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "linkType", "link_type", "=");
                query += OptionalFilter(command, parameters, "sourceDocumentId", "source_document_id", "=");
                query += OptionalFilter(command, parameters, "targetDocumentId", "target_document_id", "=");
                query += OptionalFilter(command, parameters, "afterUtc", "observed_utc", ">=");
                return query + " ORDER BY observed_utc, document_link_id LIMIT @limit;";
            case "events":
                query = "SELECT * FROM business_event WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "eventType", "event_type", "=");
                query += OptionalFilter(command, parameters, "entityId", "entity_id", "=");
                // fromUtc and toUtc are both inclusive, and either may be given alone.
                query += OptionalFilter(command, parameters, "fromUtc", "event_time_utc", ">=");
                query += OptionalFilter(command, parameters, "toUtc", "event_time_utc", "<=");
                return query + " ORDER BY event_time_utc, event_id LIMIT @limit;";
            case "evidence":
                query = "SELECT * FROM evidence WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "evidenceId", "evidence_id", "=");
                query += OptionalFilter(command, parameters, "sourceRecordType", "source_record_type", "=");
                query += OptionalFilter(command, parameters, "sourceRecordId", "source_record_id", "=");
                return query + " ORDER BY observed_utc, evidence_id LIMIT @limit;";
            case "metrics":
                query = "SELECT * FROM metric_value WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "metricCode", "metric_code", "=");
                object prefix;
                // metricPrefix becomes a LIKE pattern by appending %. LIKE also treats % and _
                // inside the prefix as wildcards, and SQLite's LIKE ignores ASCII case by default.
                // Example: prefix sales. matches sales.total and SALES.count.
                if (parameters.TryGetValue("metricPrefix", out prefix) && prefix != null) {
                    AddParameter(command, "@query_metricPrefix", Convert.ToString(prefix, CultureInfo.InvariantCulture) + "%");
                    query += " AND metric_code LIKE @query_metricPrefix";
                }
                query += OptionalFilter(command, parameters, "entityScope", "entity_scope", "=");
                query += OptionalFilter(command, parameters, "fromUtc", "period_end_utc", ">=");
                query += OptionalFilter(command, parameters, "toUtc", "period_end_utc", "<=");
                return query + " ORDER BY period_end_utc, metric_code LIMIT @limit;";
            case "findings":
                query = "SELECT * FROM finding WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "findingId", "finding_id", "=");
                query += OptionalFilter(command, parameters, "status", "status", "=");
                query += OptionalFilter(command, parameters, "severity", "severity", "=");
                query += OptionalFilter(command, parameters, "entityScope", "entity_scope", "=");
                // Findings and recommendations list newest first; entities sort by type and code,
                // and the other queries list oldest first.
                return query + " ORDER BY detected_utc DESC, finding_id LIMIT @limit;";
            case "recommendations":
                query = "SELECT * FROM recommendation WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "recommendationId", "recommendation_id", "=");
                query += OptionalFilter(command, parameters, "status", "status", "=");
                query += OptionalFilter(command, parameters, "entityScope", "entity_scope", "=");
                return query + " ORDER BY created_utc DESC, recommendation_id LIMIT @limit;";
            case "data-quality-results":
                query = "SELECT * FROM data_quality_result WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "checkCode", "check_code", "=");
                query += OptionalFilter(command, parameters, "status", "status", "=");
                query += OptionalFilter(command, parameters, "entityScope", "entity_scope", "=");
                query += OptionalFilter(command, parameters, "afterUtc", "checked_utc", ">=");
                return query + " ORDER BY checked_utc, data_quality_result_id LIMIT @limit;";
            case "workflow-cases":
                query = "SELECT * FROM workflow_case WHERE company_id = @company_id";
                query += OptionalFilter(command, parameters, "workflowType", "workflow_type", "=");
                query += OptionalFilter(command, parameters, "state", "state", "=");
                query += OptionalFilter(command, parameters, "afterUtc", "last_observed_utc", ">=");
                return query + " ORDER BY last_observed_utc, case_id LIMIT @limit;";
            default:
                throw new ArgumentException("Unknown ontology query: " + queryName + ".", "queryName");
        }
    }

    private static string OptionalFilter(SQLiteCommand command, IDictionary<string, object> parameters, string parameterName, string columnName, string operation) {
        object value;
        if (!parameters.TryGetValue(parameterName, out value) || value == null) return string.Empty;
        string sqlParameter = "@query_" + parameterName;
        // DateTime values become the same UTC text the writers store, so the text comparison
        // follows time order. Values of other types, date strings included, are bound as they are.
        if (value is DateTime) value = UtcText((DateTime)value);
        AddParameter(command, sqlParameter, value);
        return " AND " + columnName + " " + operation + " " + sqlParameter;
    }

    /// <summary>
    /// limit defaults to 100 when absent or null, and must lie in 1..1000 after conversion.
    /// Convert.ToInt32 throws for text that is not a number and rounds a fractional number to the
    /// nearest even integer, so 2.5 becomes 2.
    /// </summary>
    private static int QueryLimit(IDictionary<string, object> parameters) {
        object value;
        int limit = parameters.TryGetValue("limit", out value) && value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 100;
        if (limit < 1 || limit > 1000) throw new ArgumentOutOfRangeException("parameters", "Ontology query limit must be between 1 and 1000.");
        return limit;
    }

    /// <summary>
    /// The table name is concatenated into the SQL because SQLite parameters cannot stand for
    /// identifiers; every caller in this class passes a literal table name. Returns the count of
    /// this company's rows as a long.
    /// </summary>
    private long CountCompanyRows(SQLiteConnection connection, string tableName) {
        using (var command = connection.CreateCommand()) {
            command.CommandText = "SELECT COUNT(*) FROM " + tableName + " WHERE company_id = @company_id;";
            AddParameter(command, "@company_id", companyId);
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    private static SQLiteCommand CreateCommand(SQLiteConnection connection, SQLiteTransaction transaction, string sql) {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        return command;
    }

    /// <summary>
    /// Runs one statement, or several separated by semicolons as the migrations do, and disposes
    /// the command afterwards.
    /// </summary>
    private static void ExecuteNonQuery(SQLiteConnection connection, SQLiteTransaction transaction, string sql) {
        using (var command = CreateCommand(connection, transaction, sql)) {
            command.ExecuteNonQuery();
        }
    }

    private static object ExecuteScalar(SQLiteConnection connection, SQLiteTransaction transaction, string sql) {
        using (var command = CreateCommand(connection, transaction, sql)) {
            return command.ExecuteScalar();
        }
    }

    /// <summary>
    /// Null becomes DBNull.Value so the parameter binds SQL NULL. With AddWithValue, the parameter
    /// type follows the .NET type of the value.
    /// </summary>
    private static void AddParameter(SQLiteCommand command, string name, object value) {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Ordinal comparison: a store for co1 refuses a record for CO1, and a null CompanyId is always
    /// refused because the store's own id is never null.
    /// </summary>
    private void ValidateCompany(string valueCompanyId) {
        if (!string.Equals(companyId, valueCompanyId, StringComparison.Ordinal)) {
            throw new InvalidOperationException("Ontology record company id does not match the store scope.");
        }
    }

    /// <summary>
    /// Inclusive range: 0 and 1 pass, while -0.01 and 1.01 throw. NaN is checked explicitly because
    /// every comparison with NaN is false and it would otherwise pass the range test.
    /// </summary>
    private static void ValidateConfidence(double value, string parameterName) {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0 || value > 1.0) {
            throw new ArgumentOutOfRangeException(parameterName, "Value must be between 0 and 1.");
        }
    }
    /// <summary>
    /// A metric's status must equal the registered ResultStatus exactly. The one exception is an
    /// attribute runtimeStatusAuthority with value metric-result-v2, which allows exact,
    /// calculated, estimated, partial, requires_review or unavailable. Example: with registered
    /// status calculated, a value with status estimated throws InvalidOperationException unless
    /// that attribute is present.
    /// </summary>
    private static void ValidateMetricResultState(OntologyMetricValue value, OntologyMetricDefinition definition) {
        if (string.Equals(value.Status, definition.ResultStatus, StringComparison.Ordinal)) return;
        object authority;
        if (value.Attributes != null && value.Attributes.TryGetValue("runtimeStatusAuthority", out authority)
            && string.Equals(Convert.ToString(authority, CultureInfo.InvariantCulture), "metric-result-v2", StringComparison.Ordinal)
            && (string.Equals(value.Status, "exact", StringComparison.Ordinal)
             || string.Equals(value.Status, "calculated", StringComparison.Ordinal)
             || string.Equals(value.Status, "estimated", StringComparison.Ordinal)
             || string.Equals(value.Status, "partial", StringComparison.Ordinal)
             || string.Equals(value.Status, "requires_review", StringComparison.Ordinal)
             || string.Equals(value.Status, "unavailable", StringComparison.Ordinal))) return;
        throw new InvalidOperationException("Metric result status '" + value.Status + "' does not match registered status '" + definition.ResultStatus + "'.");
    }

    /// <summary>
    /// The evidence status must be one of six exact, case-sensitive words. Null, or Verified with a
    /// capital letter, throws ArgumentException.
    /// </summary>
    private static void ValidateMetricEvidenceStatus(string evidenceStatus) {
        if (!string.Equals(evidenceStatus, "verified", StringComparison.Ordinal)
            && !string.Equals(evidenceStatus, "reconciled", StringComparison.Ordinal)
            && !string.Equals(evidenceStatus, "partial", StringComparison.Ordinal)
            && !string.Equals(evidenceStatus, "provisional", StringComparison.Ordinal)
            && !string.Equals(evidenceStatus, "unavailable", StringComparison.Ordinal)
            && !string.Equals(evidenceStatus, "requires_review", StringComparison.Ordinal)) {
            throw new ArgumentException("Metric evidence status must be verified, reconciled, partial, provisional, unavailable, or requires_review.", "value.EvidenceStatus");
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only text all count as missing.
    /// </summary>
    private static void RequireText(string value, string parameterName) {
        if (string.IsNullOrWhiteSpace(value)) {
            throw new ArgumentException("A non-empty value is required.", parameterName);
        }
    }

    /// <summary>
    /// Writes ISO 8601 round-trip text in UTC with seven fractional digits and a trailing Z, so
    /// stored times compare correctly as text. ToUniversalTime treats a DateTime of unspecified
    /// kind as local time and shifts it, so values of kind Utc are stored unchanged.
    /// </summary>
    private static string UtcText(DateTime value) {
        return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing value binds DBNull, so the column receives SQL NULL.
    /// </summary>
    private static object NullableUtcText(DateTime? value) {
        return value.HasValue ? UtcText(value.Value) : (object)DBNull.Value;
    }

    /// <summary>
    /// Guard for all data access: throws ObjectDisposedException after Dispose and
    /// InvalidOperationException before a successful Initialize.
    /// </summary>
    private void EnsureReady() {
        EnsureNotDisposed();
        if (!initialized) throw new InvalidOperationException("Ontology store has not been initialized.");
    }

    private void EnsureNotDisposed() {
        if (disposed) throw new ObjectDisposedException("OntologyStore");
    }

    /// <summary>
    /// Inserts a new action proposal. A duplicate id for this company fails on the primary key. A
    /// non-null RecommendationId must name an existing recommendation because of the foreign key.
    /// The payload is serialized with OntologyWorkflowPersistence.CanonicalJson, the same
    /// serializer the snapshot payloads use.
    /// </summary>
    public void InsertActionProposal(OntologyActionProposalRecord value) {
        if (value == null) throw new ArgumentNullException("value");
        // Validation runs before the lock, so a bad record fails without opening a connection.
        ValidateCompany(value.CompanyId); RequireText(value.ActionProposalId, "value.ActionProposalId"); RequireText(value.CommandType, "value.CommandType"); RequireText(value.Status, "value.Status");
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand()) { command.CommandText = "INSERT INTO action_proposal(company_id,action_proposal_id,recommendation_id,command_type,status,created_utc,approved_utc,approved_by,payload_json) VALUES(@company,@id,@recommendation,@command,@status,@created,@approved,@approvedBy,@payload);"; AddParameter(command,"@company",companyId); AddParameter(command,"@id",value.ActionProposalId); AddParameter(command,"@recommendation",value.RecommendationId); AddParameter(command,"@command",value.CommandType); AddParameter(command,"@status",value.Status); AddParameter(command,"@created",UtcText(value.CreatedUtc)); AddParameter(command,"@approved",NullableUtcText(value.ApprovedUtc)); AddParameter(command,"@approvedBy",value.ApprovedBy); AddParameter(command,"@payload",OntologyWorkflowPersistence.CanonicalJson(value.Payload ?? new Dictionary<string,object>())); command.ExecuteNonQuery(); }
        }
    }
    /// <summary>
    /// Moves a proposal from draft to approved and records who approved it and when. The
    /// status='draft' condition makes approval one-way: an already approved, missing or
    /// otherwise-stated proposal updates no row, and the call throws.
    /// </summary>
    public void ApproveActionProposal(string actionProposalId, string approvedBy, DateTime approvedUtc) { RequireText(actionProposalId, "actionProposalId"); RequireText(approvedBy, "approvedBy");
        lock (syncRoot) {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand()) { command.CommandText = "UPDATE action_proposal SET status='approved',approved_utc=@utc,approved_by=@actor WHERE company_id=@company AND action_proposal_id=@id AND status='draft';"; AddParameter(command,"@utc",UtcText(approvedUtc)); AddParameter(command,"@actor",approvedBy); AddParameter(command,"@company",companyId); AddParameter(command,"@id",actionProposalId); if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Action proposal is not in draft state."); }
        }
    }
    /// <summary>
    /// Sets any non-blank status without checking the current one, so it can move a proposal in any
    /// direction. It throws only when no proposal with that id exists for this company.
    /// </summary>
    public void UpdateActionProposalStatus(string actionProposalId,string status){RequireText(actionProposalId,"actionProposalId");RequireText(status,"status");lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="UPDATE action_proposal SET status=@status WHERE company_id=@company AND action_proposal_id=@id;";AddParameter(command,"@status",status);AddParameter(command,"@company",companyId);AddParameter(command,"@id",actionProposalId);if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("Action proposal was not found.");}}}
    /// <summary>
    /// INSERT OR REPLACE removes any row with the same execution id and inserts the new one. Every
    /// column is therefore replaced, including ones left null in the new record. The proposal it
    /// names must exist for this company because of the foreign key.
    /// </summary>
    public void UpsertActionExecution(OntologyActionExecutionRecord value){if(value==null)throw new ArgumentNullException("value");ValidateCompany(value.CompanyId);RequireText(value.ActionExecutionId,"value.ActionExecutionId");RequireText(value.ActionProposalId,"value.ActionProposalId");RequireText(value.Status,"value.Status");lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="INSERT OR REPLACE INTO action_execution(company_id,action_execution_id,action_proposal_id,status,started_utc,completed_utc,command_id,result_json) VALUES(@company,@id,@proposal,@status,@started,@completed,@command,@result);";AddParameter(command,"@company",companyId);AddParameter(command,"@id",value.ActionExecutionId);AddParameter(command,"@proposal",value.ActionProposalId);AddParameter(command,"@status",value.Status);AddParameter(command,"@started",UtcText(value.StartedUtc));AddParameter(command,"@completed",NullableUtcText(value.CompletedUtc));AddParameter(command,"@command",value.CommandId);AddParameter(command,"@result",OntologyWorkflowPersistence.CanonicalJson(value.Result??new Dictionary<string,object>()));command.ExecuteNonQuery();}}}
    /// <summary>
    /// Records an execution only if its id is new. INSERT OR IGNORE leaves an existing row
    /// untouched and the method then returns false, so a true result means this call created the
    /// row.
    /// </summary>
    public bool TryInsertActionExecution(OntologyActionExecutionRecord value){if(value==null)throw new ArgumentNullException("value");ValidateCompany(value.CompanyId);RequireText(value.ActionExecutionId,"value.ActionExecutionId");RequireText(value.ActionProposalId,"value.ActionProposalId");RequireText(value.Status,"value.Status");lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="INSERT OR IGNORE INTO action_execution(company_id,action_execution_id,action_proposal_id,status,started_utc,completed_utc,command_id,result_json) VALUES(@company,@id,@proposal,@status,@started,@completed,@command,@result);";AddParameter(command,"@company",companyId);AddParameter(command,"@id",value.ActionExecutionId);AddParameter(command,"@proposal",value.ActionProposalId);AddParameter(command,"@status",value.Status);AddParameter(command,"@started",UtcText(value.StartedUtc));AddParameter(command,"@completed",NullableUtcText(value.CompletedUtc));AddParameter(command,"@command",value.CommandId);AddParameter(command,"@result",OntologyWorkflowPersistence.CanonicalJson(value.Result??new Dictionary<string,object>()));return command.ExecuteNonQuery()==1;}}}
    /// <summary>
    /// Returns all of this company's proposals, oldest first by created time then id. The payload
    /// JSON is read back as a dictionary, and an empty one when the text is blank or not an object.
    /// </summary>
    public IList<OntologyActionProposalRecord> ReadActionProposals(){var result=new List<OntologyActionProposalRecord>();lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="SELECT action_proposal_id,recommendation_id,command_type,status,created_utc,approved_utc,approved_by,payload_json FROM action_proposal WHERE company_id=@company ORDER BY created_utc,action_proposal_id;";AddParameter(command,"@company",companyId);using(var reader=command.ExecuteReader())while(reader.Read())result.Add(new OntologyActionProposalRecord{ActionProposalId=reader.GetString(0),CompanyId=companyId,RecommendationId=reader.IsDBNull(1)?null:reader.GetString(1),CommandType=reader.GetString(2),Status=reader.GetString(3),CreatedUtc=ParseIntelligenceUtc(reader.GetString(4)),ApprovedUtc=reader.IsDBNull(5)?(DateTime?)null:ParseIntelligenceUtc(reader.GetString(5)),ApprovedBy=reader.IsDBNull(6)?null:reader.GetString(6),Payload=ReadActionObject(reader.GetString(7))});}}return result;}
    /// <summary>
    /// Returns all of this company's executions, ordered by start time then id. The result JSON is
    /// read the same way as proposal payloads.
    /// </summary>
    public IList<OntologyActionExecutionRecord> ReadActionExecutions(){var result=new List<OntologyActionExecutionRecord>();lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="SELECT action_execution_id,action_proposal_id,status,started_utc,completed_utc,command_id,result_json FROM action_execution WHERE company_id=@company ORDER BY started_utc,action_execution_id;";AddParameter(command,"@company",companyId);using(var reader=command.ExecuteReader())while(reader.Read())result.Add(new OntologyActionExecutionRecord{ActionExecutionId=reader.GetString(0),CompanyId=companyId,ActionProposalId=reader.GetString(1),Status=reader.GetString(2),StartedUtc=ParseIntelligenceUtc(reader.GetString(3)),CompletedUtc=reader.IsDBNull(4)?(DateTime?)null:ParseIntelligenceUtc(reader.GetString(4)),CommandId=reader.IsDBNull(5)?null:reader.GetString(5),Result=ReadActionObject(reader.GetString(6))});}}return result;}
    /// <summary>
    /// The text is wrapped as the value of a one-key object before parsing. Only an object found
    /// under that key is returned; anything else yields an empty dictionary.
    /// </summary>
    private static IDictionary<string,object> ReadActionObject(string json){if(string.IsNullOrWhiteSpace(json))return new Dictionary<string,object>();var root=SimpleJsonParser.ParseObjectValues("{\"value\":"+json+"}");object value;return root.TryGetValue("value",out value)?value as IDictionary<string,object>??new Dictionary<string,object>():new Dictionary<string,object>();}
    /// <summary>
    /// Upserts a baseline by id with INSERT OR REPLACE, so a second write replaces the whole row.
    /// Only the company, id and confidence are checked here. A null metric code, scope or
    /// calculation version fails on the NOT NULL columns, which have no default for REPLACE to fall
    /// back on.
    /// </summary>
    public void UpsertBaseline(OntologyBaselineRecord value){if(value==null)throw new ArgumentNullException("value");ValidateCompany(value.CompanyId);RequireText(value.BaselineId,"value.BaselineId");lock(syncRoot)
        {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT OR REPLACE INTO baseline(company_id,baseline_id,metric_code,entity_scope,period_start_utc,period_end_utc,value,calculation_version,confidence,attributes_json) VALUES(@company,@id,@metric,@scope,@start,@end,@value,@version,@confidence,@attributes);";
                AddParameter(command, "@company", companyId); AddParameter(command, "@id", value.BaselineId); AddParameter(command, "@metric", value.MetricCode); AddParameter(command, "@scope", value.EntityScope);
                AddParameter(command, "@start", UtcText(value.PeriodStartUtc)); AddParameter(command, "@end", UtcText(value.PeriodEndUtc)); AddParameter(command, "@value", value.Value);
                // Confidence is checked before ExecuteNonQuery, so an out-of-range value throws
                // with nothing written, even though some parameters were already bound.
                AddParameter(command, "@version", value.CalculationVersion); ValidateConfidence(value.Confidence, "value.Confidence"); AddParameter(command, "@confidence", value.Confidence);
                AddParameter(command, "@attributes", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
                command.ExecuteNonQuery();
            }
        }
    }
    /// <summary>
    /// Upserts a forecast by id, replacing the whole row on repeat. Metric code, scope, calculation
    /// version and status are NOT NULL columns, so null values there fail at execution.
    /// </summary>
    public void UpsertForecast(OntologyForecastRecord value){if(value==null)throw new ArgumentNullException("value");ValidateCompany(value.CompanyId);RequireText(value.ForecastId,"value.ForecastId");lock(syncRoot)
        {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT OR REPLACE INTO forecast(company_id,forecast_id,metric_code,entity_scope,forecast_for_utc,as_of_utc,value,lower_bound,upper_bound,calculation_version,confidence,status,attributes_json) VALUES(@company,@id,@metric,@scope,@for,@asof,@value,@lower,@upper,@version,@confidence,@status,@attributes);";
                AddParameter(command, "@company", companyId); AddParameter(command, "@id", value.ForecastId); AddParameter(command, "@metric", value.MetricCode); AddParameter(command, "@scope", value.EntityScope);
                AddParameter(command, "@for", UtcText(value.ForecastForUtc)); AddParameter(command, "@asof", UtcText(value.AsOfUtc)); AddParameter(command, "@value", value.Value); AddParameter(command, "@lower", value.LowerBound);
                AddParameter(command, "@upper", value.UpperBound); AddParameter(command, "@version", value.CalculationVersion); ValidateConfidence(value.Confidence, "value.Confidence"); AddParameter(command, "@confidence", value.Confidence);
                AddParameter(command, "@status", value.Status); AddParameter(command, "@attributes", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
                command.ExecuteNonQuery();
            }
        }
    }
    /// <summary>
    /// Upserts a finding by id with whole-row replacement. A null ResolvedUtc stores NULL, so
    /// rewriting a resolved finding without that time clears it.
    /// </summary>
    public void UpsertFinding(OntologyFindingRecord value){if(value==null)throw new ArgumentNullException("value");ValidateCompany(value.CompanyId);RequireText(value.FindingId,"value.FindingId");lock(syncRoot)
        {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT OR REPLACE INTO finding(company_id,finding_id,finding_type,entity_scope,severity,status,detected_utc,resolved_utc,confidence,evidence_ids_json,attributes_json) VALUES(@company,@id,@type,@scope,@severity,@status,@detected,@resolved,@confidence,@evidence,@attributes);";
                AddParameter(command, "@company", companyId); AddParameter(command, "@id", value.FindingId); AddParameter(command, "@type", value.FindingType); AddParameter(command, "@scope", value.EntityScope);
                AddParameter(command, "@severity", value.Severity); AddParameter(command, "@status", value.Status); AddParameter(command, "@detected", UtcText(value.DetectedUtc)); AddParameter(command, "@resolved", NullableUtcText(value.ResolvedUtc));
                ValidateConfidence(value.Confidence, "value.Confidence"); AddParameter(command, "@confidence", value.Confidence); AddParameter(command, "@evidence", JsonWriter.Write(value.EvidenceIds ?? new List<string>())); AddParameter(command, "@attributes", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
                command.ExecuteNonQuery();
            }
        }
    }
    /// <summary>
    /// Upserts a recommendation by id with whole-row replacement. Evidence ids and attributes are
    /// written as given, and ReadRecommendations normalizes the evidence list on the way back.
    /// </summary>
    public void UpsertRecommendation(OntologyRecommendationRecord value){if(value==null)throw new ArgumentNullException("value");ValidateCompany(value.CompanyId);RequireText(value.RecommendationId,"value.RecommendationId");lock(syncRoot)
        {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT OR REPLACE INTO recommendation(company_id,recommendation_id,recommendation_type,entity_scope,status,priority,created_utc,expires_utc,confidence,evidence_ids_json,attributes_json) VALUES(@company,@id,@type,@scope,@status,@priority,@created,@expires,@confidence,@evidence,@attributes);";
                AddParameter(command, "@company", companyId); AddParameter(command, "@id", value.RecommendationId); AddParameter(command, "@type", value.RecommendationType); AddParameter(command, "@scope", value.EntityScope);
                AddParameter(command, "@status", value.Status); AddParameter(command, "@priority", value.Priority); AddParameter(command, "@created", UtcText(value.CreatedUtc)); AddParameter(command, "@expires", NullableUtcText(value.ExpiresUtc));
                ValidateConfidence(value.Confidence, "value.Confidence"); AddParameter(command, "@confidence", value.Confidence); AddParameter(command, "@evidence", JsonWriter.Write(value.EvidenceIds ?? new List<string>())); AddParameter(command, "@attributes", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
                command.ExecuteNonQuery();
            }
        }
    }
    /// <summary>
    /// Appends a decision; this class never updates decisions. A repeated decision id fails on the
    /// primary key, and the recommendation must already exist because of the foreign key.
    /// </summary>
    public void AppendRecommendationDecision(OntologyRecommendationDecisionRecord value){if(value==null)throw new ArgumentNullException("value");ValidateCompany(value.CompanyId);RequireText(value.DecisionId,"value.DecisionId");lock(syncRoot)
        {
            EnsureReady();
            using (var connection = OpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO recommendation_decision(company_id,decision_id,recommendation_id,decision,decided_by,decided_utc,reason,attributes_json) VALUES(@company,@id,@recommendation,@decision,@actor,@utc,@reason,@attributes);";
                AddParameter(command, "@company", companyId); AddParameter(command, "@id", value.DecisionId); AddParameter(command, "@recommendation", value.RecommendationId); AddParameter(command, "@decision", value.Decision);
                AddParameter(command, "@actor", value.DecidedBy); AddParameter(command, "@utc", UtcText(value.DecidedUtc)); AddParameter(command, "@reason", value.Reason); AddParameter(command, "@attributes", JsonWriter.Write(value.Attributes ?? new Dictionary<string, object>()));
                command.ExecuteNonQuery();
            }
        }
    }
    /// <summary>
    /// Reads every recommendation of this company, ordered by id. Evidence ids come back sorted,
    /// de-duplicated and without blanks through ReadStringList, so they can differ from the list
    /// that was written.
    /// </summary>
    public IList<OntologyRecommendationRecord> ReadRecommendations(){var records=new List<OntologyRecommendationRecord>();lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="SELECT recommendation_id,recommendation_type,entity_scope,status,priority,created_utc,expires_utc,confidence,evidence_ids_json,attributes_json FROM recommendation WHERE company_id=@company ORDER BY recommendation_id;";AddParameter(command,"@company",companyId);using(var reader=command.ExecuteReader())while(reader.Read())records.Add(new OntologyRecommendationRecord{RecommendationId=reader.GetString(0),CompanyId=companyId,RecommendationType=reader.GetString(1),EntityScope=reader.GetString(2),Status=reader.GetString(3),Priority=reader.GetString(4),CreatedUtc=ParseIntelligenceUtc(reader.GetString(5)),ExpiresUtc=reader.IsDBNull(6)?(DateTime?)null:ParseIntelligenceUtc(reader.GetString(6)),Confidence=reader.GetDouble(7),EvidenceIds=ReadStringList(reader.GetString(8)),Attributes=ReadAttributes(reader.GetString(9))});}}return records;}
    /// <summary>
    /// Reads every finding of this company, ordered by id, with the same evidence-id and attribute
    /// handling as ReadRecommendations.
    /// </summary>
    public IList<OntologyFindingRecord> ReadFindings(){var records=new List<OntologyFindingRecord>();lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="SELECT finding_id,finding_type,entity_scope,severity,status,detected_utc,resolved_utc,confidence,evidence_ids_json,attributes_json FROM finding WHERE company_id=@company ORDER BY finding_id;";AddParameter(command,"@company",companyId);using(var reader=command.ExecuteReader())while(reader.Read())records.Add(new OntologyFindingRecord{FindingId=reader.GetString(0),CompanyId=companyId,FindingType=reader.GetString(1),EntityScope=reader.GetString(2),Severity=reader.GetString(3),Status=reader.GetString(4),DetectedUtc=ParseIntelligenceUtc(reader.GetString(5)),ResolvedUtc=reader.IsDBNull(6)?(DateTime?)null:ParseIntelligenceUtc(reader.GetString(6)),Confidence=reader.GetDouble(7),EvidenceIds=ReadStringList(reader.GetString(8)),Attributes=ReadAttributes(reader.GetString(9))});}}return records;}
    /// <summary>
    /// Reads every decision of this company, ordered by decision time and then id. A NULL reason is
    /// returned as null.
    /// </summary>
    public IList<OntologyRecommendationDecisionRecord> ReadRecommendationDecisions(){var records=new List<OntologyRecommendationDecisionRecord>();lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="SELECT decision_id,recommendation_id,decision,decided_by,decided_utc,reason,attributes_json FROM recommendation_decision WHERE company_id=@company ORDER BY decided_utc,decision_id;";AddParameter(command,"@company",companyId);using(var reader=command.ExecuteReader())while(reader.Read())records.Add(new OntologyRecommendationDecisionRecord{DecisionId=reader.GetString(0),CompanyId=companyId,RecommendationId=reader.GetString(1),Decision=reader.GetString(2),DecidedBy=reader.GetString(3),DecidedUtc=ParseIntelligenceUtc(reader.GetString(4)),Reason=reader.IsDBNull(5)?null:reader.GetString(5),Attributes=ReadAttributes(reader.GetString(6))});}}return records;}
    /// <summary>
    /// Blank text, or JSON that is not an object, yields an empty dictionary rather than null.
    /// </summary>
    private static IDictionary<string,object> ReadAttributes(string json){if(string.IsNullOrWhiteSpace(json))return new Dictionary<string,object>();object raw=DeserializeJson(json);var dictionary=raw as IDictionary<string,object>;return dictionary??new Dictionary<string,object>();}
    /// <summary>
    /// Normalizes a JSON array: items become invariant-culture strings, blanks are dropped,
    /// duplicates removed and the rest sorted ordinally. Example: ["b","a","b",""] becomes a, b. A
    /// value that is not a list yields an empty list.
    /// </summary>
    private static IList<string> ReadStringList(string json){object raw=DeserializeJson(string.IsNullOrWhiteSpace(json)?"[]":json);var values=raw as IEnumerable<object>;return values==null?new List<string>():values.Select(item=>Convert.ToString(item,CultureInfo.InvariantCulture)).Where(item=>!string.IsNullOrWhiteSpace(item)).Distinct(StringComparer.Ordinal).OrderBy(item=>item,StringComparer.Ordinal).ToList();}
    /// <summary>
    /// Wraps the text as the value of a one-key object for the object parser, and returns what it
    /// finds under that key, or null.
    /// </summary>
    private static object DeserializeJson(string json){var wrapper=SimpleJsonParser.ParseObjectValues("{\"value\":"+json+"}");return wrapper.ContainsKey("value")?wrapper["value"]:null;}
    /// <summary>
    /// RoundtripKind keeps the zone written in the text, and ToUniversalTime converts to UTC. Times
    /// written by UtcText end in Z and come back unchanged; text without a zone is taken as local
    /// time.
    /// </summary>
    private static DateTime ParseIntelligenceUtc(string value){return DateTime.Parse(value,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind).ToUniversalTime();}
    /// <summary>
    /// True when any metric value exists for exactly this period. Both bounds are compared as
    /// UtcText strings, so a period that differs by one tick counts as not materialized.
    /// </summary>
    internal bool HasMaterializedMetrics(DateTime periodStartUtc,DateTime periodEndUtc){lock(syncRoot){EnsureReady();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="SELECT COUNT(*) FROM metric_value\nWHERE company_id=@company_id AND period_start_utc=@period_start_utc AND period_end_utc=@period_end_utc;";AddParameter(command,"@company_id",companyId);AddParameter(command,"@period_start_utc",UtcText(periodStartUtc));AddParameter(command,"@period_end_utc",UtcText(periodEndUtc));return Convert.ToInt64(command.ExecuteScalar(),CultureInfo.InvariantCulture)>0;}}}
    /// <summary>
    /// Loads all live entities of this company into a dictionary keyed by EntityKey, for
    /// materialization. Only core columns are read: attributes come back empty and the validity
    /// window is not loaded, and NULL text becomes empty. Two entities whose type and code differ
    /// only in case or outer spaces share a key, and the one read last wins.
    /// </summary>
    internal IDictionary<string,OntologyEntityRecord> ReadMaterializationEntities(){lock(syncRoot){EnsureReady();var result=new Dictionary<string,OntologyEntityRecord>(StringComparer.OrdinalIgnoreCase);using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText="SELECT entity_id,entity_type,canonical_code,display_name,status,\nsource_system,source_record_type,source_record_id,first_seen_utc,last_seen_utc,\nverification_status,confidence FROM entity WHERE company_id=@company_id;";AddParameter(command,"@company_id",companyId);using(var reader=command.ExecuteReader())while(reader.Read()){var value=new OntologyEntityRecord{EntityId=reader.GetString(0),CompanyId=companyId,EntityType=reader.GetString(1),CanonicalCode=reader.GetString(2),DisplayName=reader.IsDBNull(3)?"": reader.GetString(3),Status=reader.IsDBNull(4)?"":reader.GetString(4),SourceSystem=reader.IsDBNull(5)?"":reader.GetString(5),SourceRecordType=reader.IsDBNull(6)?"":reader.GetString(6),SourceRecordId=reader.IsDBNull(7)?"":reader.GetString(7),FirstSeenUtc=ParseUtc(reader.GetString(8)),LastSeenUtc=ParseUtc(reader.GetString(9)),VerificationStatus=reader.GetString(10),Confidence=reader.GetDouble(11),Attributes=new Dictionary<string,object>()};result[EntityKey(value.EntityType,value.CanonicalCode)]=value;}}return result;}}
    /// <summary>
    /// Reads events whose event_time_utc lies in [fromUtc, toUtc], both ends inclusive, oldest
    /// first. Each business field is pulled from attributes_json with SQLite's json_extract.
    /// COALESCE prefers the canonical path and falls back to a flat attribute name. The cancelled
    /// flag defaults to 0 when absent. Codes are trimmed with CleanCode, amounts parsed by
    /// DecimalValue and the flag by BooleanValue.
    /// </summary>
    internal IList<OntologyMaterializationEvent> ReadMaterializationEvents(DateTime fromUtc,DateTime toUtc){lock(syncRoot){EnsureReady();var result=new List<OntologyMaterializationEvent>();using(var connection=OpenConnection())using(var command=connection.CreateCommand()){command.CommandText=@"
SELECT event_id,event_type,event_time_utc,verification_status,confidence,
 COALESCE(json_extract(attributes_json,'$.canonical.sourceReference.documentNo'),json_extract(attributes_json,'$.DocNo')),
 COALESCE(json_extract(attributes_json,'$.canonical.sourceReference.detailKey'),json_extract(attributes_json,'$.DtlKey')),
 COALESCE(json_extract(attributes_json,'$.canonical.customerCode'),json_extract(attributes_json,'$.DebtorCode')),
 COALESCE(json_extract(attributes_json,'$.canonical.supplierCode'),json_extract(attributes_json,'$.CreditorCode')),
 COALESCE(json_extract(attributes_json,'$.canonical.itemCode'),json_extract(attributes_json,'$.ItemCode')),
 COALESCE(json_extract(attributes_json,'$.canonical.accountNo'),json_extract(attributes_json,'$.AccNo')),
 COALESCE(json_extract(attributes_json,'$.canonical.locationCode'),json_extract(attributes_json,'$.Location')),
 COALESCE(json_extract(attributes_json,'$.canonical.projectCode'),json_extract(attributes_json,'$.ProjNo')),
 COALESCE(json_extract(attributes_json,'$.canonical.uom'),json_extract(attributes_json,'$.UOM')),
 COALESCE(json_extract(attributes_json,'$.canonical.currency'),json_extract(attributes_json,'$.CurrencyCode')),
 COALESCE(json_extract(attributes_json,'$.canonical.status'),json_extract(attributes_json,'$.DocStatus')),
 COALESCE(json_extract(attributes_json,'$.canonical.taxCode'),json_extract(attributes_json,'$.TaxCode')),
 COALESCE(json_extract(attributes_json,'$.canonical.einvoiceStatus'),json_extract(attributes_json,'$.EInvoiceStatus')),
 COALESCE(json_extract(attributes_json,'$.canonical.quantity'),json_extract(attributes_json,'$.Qty')),
 COALESCE(json_extract(attributes_json,'$.canonical.unitPrice'),json_extract(attributes_json,'$.UnitPrice')),
 COALESCE(json_extract(attributes_json,'$.canonical.unitCost'),json_extract(attributes_json,'$.UnitCost')),
 COALESCE(json_extract(attributes_json,'$.canonical.amount'),json_extract(attributes_json,'$.Amount')),
 COALESCE(json_extract(attributes_json,'$.canonical.taxAmount'),json_extract(attributes_json,'$.Tax')),
 COALESCE(json_extract(attributes_json,'$.Cancelled'),0),
 COALESCE(json_extract(attributes_json,'$.canonical.sourceReference.documentType'),json_extract(attributes_json,'$.Document')),
 json_extract(attributes_json,'$.FromDocType'),json_extract(attributes_json,'$.FromDocNo')
FROM business_event
WHERE company_id=@company_id AND event_time_utc>=@from_utc AND event_time_utc<=@to_utc
ORDER BY event_time_utc,event_id;";AddParameter(command,"@company_id",companyId);AddParameter(command,"@from_utc",UtcText(fromUtc));AddParameter(command,"@to_utc",UtcText(toUtc));using(var reader=command.ExecuteReader())while(reader.Read())result.Add(new OntologyMaterializationEvent{EventId=Text(reader,0),EventType=Text(reader,1),EventTimeUtc=ParseUtc(Text(reader,2)),VerificationStatus=Text(reader,3),Confidence=Convert.ToDouble(reader.GetValue(4),CultureInfo.InvariantCulture),DocumentNo=Text(reader,5),DetailId=Text(reader,6),CustomerCode=CleanCode(Text(reader,7)),SupplierCode=CleanCode(Text(reader,8)),ItemCode=CleanCode(Text(reader,9)),AccountNo=CleanCode(Text(reader,10)),LocationCode=CleanCode(Text(reader,11)),ProjectCode=CleanCode(Text(reader,12)),Uom=CleanCode(Text(reader,13)),Currency=CleanCode(Text(reader,14)),Status=Text(reader,15),TaxCode=CleanCode(Text(reader,16)),EinvoiceStatus=Text(reader,17),Quantity=DecimalValue(reader,18),UnitPrice=DecimalValue(reader,19),UnitCost=DecimalValue(reader,20),Amount=DecimalValue(reader,21),TaxAmount=DecimalValue(reader,22),Cancelled=BooleanValue(reader,23),DocumentType=Text(reader,24),FromDocumentType=CleanCode(Text(reader,25)),FromDocumentNo=CleanCode(Text(reader,26))});}return result;}}
    /// <summary>
    /// Builds the lookup key for an entity: the type trimmed and lower-cased, a bar, then the code
    /// trimmed and upper-cased. Example: (" Customer ", "c01 ") gives customer|C01. A null part
    /// counts as empty.
    /// </summary>
    internal static string EntityKey(string type,string code){return (type??"").Trim().ToLowerInvariant()+"|"+CleanCode(code).ToUpperInvariant();}
    /// <summary>
    /// NULL reads as empty text. Other values, numbers included, are converted with the invariant
    /// culture.
    /// </summary>
    private static string Text(SQLiteDataReader reader,int index){return reader.IsDBNull(index)?"":Convert.ToString(reader.GetValue(index),CultureInfo.InvariantCulture);}
    /// <summary>
    /// Null becomes empty text. Otherwise only outer whitespace is removed, and case is kept.
    /// </summary>
    private static string CleanCode(string value){return (value??"").Trim();}
    /// <summary>
    /// NULL, or text that does not parse as a plain invariant-culture number, gives null instead of
    /// throwing. Example: 12.50 gives 12.50 and abc gives null.
    /// </summary>
    private static decimal? DecimalValue(SQLiteDataReader reader,int index){if(reader.IsDBNull(index))return null;decimal value;return decimal.TryParse(Convert.ToString(reader.GetValue(index),CultureInfo.InvariantCulture),NumberStyles.Number,CultureInfo.InvariantCulture,out value)?value:(decimal?)null;}
    /// <summary>
    /// BooleanValue reads T, Y or yes as true and F, N, no or empty as false, ignoring case, then
    /// tries true/false text, then any nonzero number; so 1 is true and 0.0 or unknown text is
    /// false. WriteWorkflowCase snapshots a sorted payload that includes lastObservedUtc, then
    /// rebuilds the live row from all snapshots. With several snapshots, state becomes
    /// requires_review and the attributes hold the conflict summary. Dates take the widest range,
    /// the id lists their union, and snapshot_hash the AggregateHash.
    /// </summary>
    private static bool BooleanValue(SQLiteDataReader reader,int index){if(reader.IsDBNull(index))return false;object raw=reader.GetValue(index);string value=Convert.ToString(raw,CultureInfo.InvariantCulture).Trim();if(string.Equals(value,"T",StringComparison.OrdinalIgnoreCase)||string.Equals(value,"Y",StringComparison.OrdinalIgnoreCase)||string.Equals(value,"yes",StringComparison.OrdinalIgnoreCase))return true;if(string.Equals(value,"F",StringComparison.OrdinalIgnoreCase)||string.Equals(value,"N",StringComparison.OrdinalIgnoreCase)||string.Equals(value,"no",StringComparison.OrdinalIgnoreCase)||value.Length==0)return false;bool parsedBoolean;if(bool.TryParse(value,out parsedBoolean))return parsedBoolean;decimal numeric;return decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out numeric)&&numeric!=0m;}internal void WriteWorkflowCase(SQLiteConnection connection,SQLiteTransaction transaction,OntologyWorkflowCase value){if(value==null)throw new ArgumentNullException("value");ValidateCompany(value.CompanyId);RequireText(value.CaseId,"value.CaseId");RequireText(value.WorkflowType,"value.WorkflowType");RequireText(value.Variant,"value.Variant");RequireText(value.DefinitionVersion,"value.DefinitionVersion");RequireText(value.State,"value.State");var documentIds=SortedDistinct(value.DocumentIds);var missingIds=SortedDistinct(value.MissingStages);var evidenceIds=SortedDistinct(value.EvidenceIds);var payload=new SortedDictionary<string,object>(StringComparer.Ordinal){{"attributes",value.Attributes??new Dictionary<string,object>()},{"caseId",value.CaseId},{"companyId",value.CompanyId},{"definitionVersion",value.DefinitionVersion},{"documentIds",documentIds},{"effectiveFromUtc",NullableSnapshotUtc(value.EffectiveFromUtc)},{"effectiveUntilUtc",NullableSnapshotUtc(value.EffectiveUntilUtc)},{"evidenceIds",evidenceIds},{"firstObservedUtc",UtcText(value.FirstObservedUtc)},{"lastObservedUtc",UtcText(value.LastObservedUtc)},{"missingStages",missingIds},{"state",value.State},{"variant",value.Variant},{"workflowType",value.WorkflowType}};var snapshot=new PersistenceSnapshot{SourceId=value.WorkflowType,TargetId=value.Variant,Subtype=value.DefinitionVersion,ResultStatus=value.State,CalculationVersion=value.DefinitionVersion,ObservedUtc=value.LastObservedUtc,EffectiveFromUtc=value.EffectiveFromUtc,EffectiveUntilUtc=value.EffectiveUntilUtc,FirstObservedUtc=value.FirstObservedUtc,LastObservedUtc=value.LastObservedUtc,RecordIds=documentIds,MissingIds=missingIds,EvidenceIds=evidenceIds,PayloadJson=OntologyWorkflowPersistence.CanonicalJson(payload)};InsertSnapshot(connection,transaction,"workflow_case",value.CaseId,snapshot);var aggregate=LoadSnapshotAggregate(connection,transaction,"workflow_case",value.CaseId);bool conflict=aggregate.Count>1;string attributesJson=conflict?ConflictAttributesJson("workflow_case",aggregate):OntologyWorkflowPersistence.CanonicalJson(value.Attributes??new Dictionary<string,object>());using(var command=CreateCommand(connection,transaction,@"
INSERT INTO workflow_case(company_id, case_id, workflow_type, variant, definition_version, state,
 effective_from_utc, effective_until_utc, first_observed_utc, last_observed_utc,
 document_ids_json, missing_stages_json, evidence_ids_json, attributes_json, snapshot_hash)
VALUES(@company_id,@record_id,@source_id,@target_id,@subtype,@state,@effective_from,@effective_until,
 @first_observed,@last_observed,@record_ids,@missing_ids,@evidence_ids,@attributes,@snapshot_hash)
ON CONFLICT(company_id,case_id) DO UPDATE SET
 workflow_type=excluded.workflow_type, variant=excluded.variant, definition_version=excluded.definition_version,
 state=excluded.state, effective_from_utc=excluded.effective_from_utc, effective_until_utc=excluded.effective_until_utc,
 first_observed_utc=excluded.first_observed_utc, last_observed_utc=excluded.last_observed_utc,
 document_ids_json=excluded.document_ids_json, missing_stages_json=excluded.missing_stages_json,
 evidence_ids_json=excluded.evidence_ids_json, attributes_json=excluded.attributes_json, snapshot_hash=excluded.snapshot_hash;")){BindAggregateIdentity(command,value.CaseId,aggregate);AddParameter(command,"@state",conflict?"requires_review":First(aggregate.Results));AddParameter(command,"@effective_from",NullableUtcText(aggregate.MinimumEffectiveFromUtc));AddParameter(command,"@effective_until",NullableUtcText(aggregate.MaximumEffectiveUntilUtc));AddParameter(command,"@first_observed",UtcText(aggregate.MinimumFirstObservedUtc??aggregate.MinimumObservedUtc));AddParameter(command,"@last_observed",UtcText(aggregate.MaximumLastObservedUtc??aggregate.MaximumObservedUtc));AddParameter(command,"@record_ids",JsonWriter.Write(ToList(aggregate.RecordIds)));AddParameter(command,"@missing_ids",JsonWriter.Write(ToList(aggregate.MissingIds)));AddParameter(command,"@evidence_ids",JsonWriter.Write(ToList(aggregate.EvidenceIds)));AddParameter(command,"@attributes",attributesJson);AddParameter(command,"@snapshot_hash",AggregateHash(aggregate));command.ExecuteNonQuery();}}
    /// <summary>
    /// Stores a document link as a snapshot and rebuilds the live row from every snapshot of its
    /// id. calculationVersion comes from the link's attributes, or unspecified. The payload
    /// includes observedUtc, so seeing the same link again at a later time adds a second snapshot.
    /// With several snapshots, verification_status becomes requires_review, confidence takes the
    /// lowest value, observed_utc the latest and the evidence ids their union. Example: confidences
    /// 0.9 and 0.7 store 0.7.
    /// </summary>
    private void WriteDocumentLinkSnapshot(SQLiteConnection connection,SQLiteTransaction transaction,OntologyDocumentLinkRecord value){var evidenceIds=SortedDistinct(value.EvidenceIds);string version=AttributeText(value.Attributes,"calculationVersion","unspecified");var payload=new SortedDictionary<string,object>(StringComparer.Ordinal){{"attributes",value.Attributes??new Dictionary<string,object>()},{"companyId",value.CompanyId},{"confidence",value.Confidence},{"documentLinkId",value.DocumentLinkId},{"evidenceIds",evidenceIds},{"linkType",value.LinkType},{"observedUtc",UtcText(value.ObservedUtc)},{"sourceDocumentId",value.SourceDocumentId},{"targetDocumentId",value.TargetDocumentId},{"verificationStatus",value.VerificationStatus}};var snapshot=new PersistenceSnapshot{SourceId=value.SourceDocumentId,TargetId=value.TargetDocumentId,Subtype=value.LinkType,AuthorityStatus=value.VerificationStatus,CalculationVersion=version,Confidence=value.Confidence,ObservedUtc=value.ObservedUtc,EvidenceIds=evidenceIds,PayloadJson=OntologyWorkflowPersistence.CanonicalJson(payload)};InsertSnapshot(connection,transaction,"document_link",value.DocumentLinkId,snapshot);var aggregate=LoadSnapshotAggregate(connection,transaction,"document_link",value.DocumentLinkId);bool conflict=aggregate.Count>1;string attributesJson=conflict?ConflictAttributesJson("document_link",aggregate):OntologyWorkflowPersistence.CanonicalJson(value.Attributes??new Dictionary<string,object>());using(var command=CreateCommand(connection,transaction,@"
INSERT INTO document_link(company_id,document_link_id,source_document_id,target_document_id,link_type,
 verification_status,confidence,observed_utc,evidence_ids_json,attributes_json,calculation_version)
VALUES(@company_id,@record_id,@source_id,@target_id,@subtype,@authority,@confidence,@observed,@evidence_ids,@attributes,@version)
ON CONFLICT(company_id,document_link_id) DO UPDATE SET
 source_document_id=excluded.source_document_id,target_document_id=excluded.target_document_id,link_type=excluded.link_type,
 verification_status=excluded.verification_status,confidence=excluded.confidence,observed_utc=excluded.observed_utc,
 evidence_ids_json=excluded.evidence_ids_json,attributes_json=excluded.attributes_json,calculation_version=excluded.calculation_version;")){BindAggregateIdentity(command,value.DocumentLinkId,aggregate);AddParameter(command,"@authority",conflict?"requires_review":First(aggregate.Authorities));AddParameter(command,"@confidence",aggregate.MinimumConfidence??0.0);AddParameter(command,"@observed",UtcText(aggregate.MaximumObservedUtc));AddParameter(command,"@evidence_ids",JsonWriter.Write(ToList(aggregate.EvidenceIds)));AddParameter(command,"@attributes",attributesJson);AddParameter(command,"@version",AggregateVersion(aggregate));command.ExecuteNonQuery();}}
    /// <summary>
    /// Stores a data-quality result as a snapshot and rebuilds the live row. Check code, scope and
    /// severity fill the source, target and subtype slots. The three evidence-id lists in Details
    /// fill the record, missing and evidence slots. On conflict, status becomes requires_review,
    /// affected_count takes the largest value, coverage the smallest and checked_utc the latest.
    /// details_json then comes from QualityConflictDetailsJson. Example: affected counts 3 and 5
    /// store 5.
    /// </summary>
    private void WriteDataQualitySnapshot(SQLiteConnection connection,SQLiteTransaction transaction,OntologyDataQualityResultRecord value){var sourceIds=DetailStrings(value.Details,"sourceEvidenceIds");var targetIds=DetailStrings(value.Details,"targetEvidenceIds");var allocationIds=DetailStrings(value.Details,"allocationEvidenceIds");string version=AttributeText(value.Details,"calculationVersion","unspecified");var payload=new SortedDictionary<string,object>(StringComparer.Ordinal){{"affectedCount",value.AffectedCount},{"checkCode",value.CheckCode},{"checkedUtc",UtcText(value.CheckedUtc)},{"companyId",value.CompanyId},{"coverage",value.Coverage},{"dataQualityResultId",value.DataQualityResultId},{"details",value.Details??new Dictionary<string,object>()},{"entityScope",value.EntityScope},{"severity",value.Severity},{"status",value.Status}};var snapshot=new PersistenceSnapshot{SourceId=value.CheckCode,TargetId=value.EntityScope,Subtype=value.Severity,ResultStatus=value.Status,CalculationVersion=version,ObservedUtc=value.CheckedUtc,NumericValue=value.AffectedCount,Coverage=value.Coverage,RecordIds=sourceIds,MissingIds=targetIds,EvidenceIds=allocationIds,PayloadJson=OntologyWorkflowPersistence.CanonicalJson(payload)};InsertSnapshot(connection,transaction,"data_quality_result",value.DataQualityResultId,snapshot);var aggregate=LoadSnapshotAggregate(connection,transaction,"data_quality_result",value.DataQualityResultId);bool conflict=aggregate.Count>1;string detailsJson=conflict?QualityConflictDetailsJson(aggregate):OntologyWorkflowPersistence.CanonicalJson(value.Details??new Dictionary<string,object>());using(var command=CreateCommand(connection,transaction,@"
INSERT INTO data_quality_result(company_id,data_quality_result_id,check_code,entity_scope,status,severity,
 checked_utc,affected_count,coverage,details_json,calculation_version)
VALUES(@company_id,@record_id,@source_id,@target_id,@status,@subtype,@observed,@affected,@coverage,@details,@version)
ON CONFLICT(company_id,data_quality_result_id) DO UPDATE SET
 check_code=excluded.check_code,entity_scope=excluded.entity_scope,status=excluded.status,severity=excluded.severity,
 checked_utc=excluded.checked_utc,affected_count=excluded.affected_count,coverage=excluded.coverage,
 details_json=excluded.details_json,calculation_version=excluded.calculation_version;")){BindAggregateIdentity(command,value.DataQualityResultId,aggregate);AddParameter(command,"@status",conflict?"requires_review":First(aggregate.Results));AddParameter(command,"@observed",UtcText(aggregate.MaximumObservedUtc));AddParameter(command,"@affected",aggregate.MaximumNumericValue??0m);AddParameter(command,"@coverage",aggregate.MinimumCoverage??0.0);AddParameter(command,"@details",detailsJson);AddParameter(command,"@version",AggregateVersion(aggregate));command.ExecuteNonQuery();}}
    /// <summary>
    /// Adds one snapshot row, keyed by company, record type, record id and the hash of its
    /// canonical payload. INSERT OR IGNORE makes an identical payload a no-op, so writing the same
    /// record twice leaves one snapshot and no conflict. Nothing in this class deletes snapshot
    /// rows, so once an id has two distinct payloads, its live row stays in conflict.
    /// </summary>
    private void InsertSnapshot(SQLiteConnection connection,SQLiteTransaction transaction,string recordType,string recordId,PersistenceSnapshot value){string hash=OntologyWorkflowPersistence.Hash(value.PayloadJson);using(var command=CreateCommand(connection,transaction,@"
INSERT OR IGNORE INTO ontology_persistence_snapshot(company_id,record_type,record_id,snapshot_hash,calculation_version,
 source_id,target_id,record_subtype,authority_status,result_status,confidence,observed_utc,
 effective_from_utc,effective_until_utc,first_observed_utc,last_observed_utc,numeric_value,coverage,
 record_ids_json,missing_ids_json,evidence_ids_json,payload_json)
VALUES(@company_id,@record_type,@record_id,@snapshot_hash,@version,@source_id,@target_id,@subtype,@authority,@result,
 @confidence,@observed,@effective_from,@effective_until,@first_observed,@last_observed,@numeric,@coverage,
 @record_ids,@missing_ids,@evidence_ids,@payload);")){AddParameter(command,"@company_id",companyId);AddParameter(command,"@record_type",recordType);AddParameter(command,"@record_id",recordId);AddParameter(command,"@snapshot_hash",hash);AddParameter(command,"@version",value.CalculationVersion);AddParameter(command,"@source_id",value.SourceId);AddParameter(command,"@target_id",value.TargetId);AddParameter(command,"@subtype",value.Subtype);AddParameter(command,"@authority",value.AuthorityStatus);AddParameter(command,"@result",value.ResultStatus);AddParameter(command,"@confidence",value.Confidence);AddParameter(command,"@observed",UtcText(value.ObservedUtc));AddParameter(command,"@effective_from",NullableUtcText(value.EffectiveFromUtc));AddParameter(command,"@effective_until",NullableUtcText(value.EffectiveUntilUtc));AddParameter(command,"@first_observed",NullableUtcText(value.FirstObservedUtc));AddParameter(command,"@last_observed",NullableUtcText(value.LastObservedUtc));AddParameter(command,"@numeric",value.NumericValue);AddParameter(command,"@coverage",value.Coverage);AddParameter(command,"@record_ids",JsonWriter.Write(SortedDistinct(value.RecordIds)));AddParameter(command,"@missing_ids",JsonWriter.Write(SortedDistinct(value.MissingIds)));AddParameter(command,"@evidence_ids",JsonWriter.Write(SortedDistinct(value.EvidenceIds)));AddParameter(command,"@payload",value.PayloadJson);command.ExecuteNonQuery();}}
    /// <summary>
    /// Folds every snapshot of one record into a SnapshotAggregate, in hash order. Text fields
    /// collect into ordinal-sorted sets, confidence and coverage keep their minimum, and the
    /// numeric value its maximum. Observed time keeps both extremes, the effective dates the widest
    /// window, and the id lists their union. Count is the number of snapshots and drives conflict
    /// detection.
    /// </summary>
    private SnapshotAggregate LoadSnapshotAggregate(SQLiteConnection connection,SQLiteTransaction transaction,string recordType,string recordId){var aggregate=new SnapshotAggregate();using(var command=CreateCommand(connection,transaction,@"
SELECT snapshot_hash,calculation_version,source_id,target_id,record_subtype,authority_status,result_status,
 confidence,observed_utc,effective_from_utc,effective_until_utc,first_observed_utc,last_observed_utc,
 numeric_value,coverage,record_ids_json,missing_ids_json,evidence_ids_json
FROM ontology_persistence_snapshot
WHERE company_id=@company_id AND record_type=@record_type AND record_id=@record_id
ORDER BY snapshot_hash;")){AddParameter(command,"@company_id",companyId);AddParameter(command,"@record_type",recordType);AddParameter(command,"@record_id",recordId);using(var reader=command.ExecuteReader())while(reader.Read()){aggregate.Count++;AddText(aggregate.Hashes,reader,0);AddText(aggregate.Versions,reader,1);AddText(aggregate.Sources,reader,2);AddText(aggregate.Targets,reader,3);AddText(aggregate.Subtypes,reader,4);AddText(aggregate.Authorities,reader,5);AddText(aggregate.Results,reader,6);if(!reader.IsDBNull(7))aggregate.MinimumConfidence=Minimum(aggregate.MinimumConfidence,Convert.ToDouble(reader.GetValue(7),CultureInfo.InvariantCulture));DateTime observed=ParseUtc(Convert.ToString(reader.GetValue(8),CultureInfo.InvariantCulture));if(aggregate.Count==1||observed<aggregate.MinimumObservedUtc)aggregate.MinimumObservedUtc=observed;if(aggregate.Count==1||observed>aggregate.MaximumObservedUtc)aggregate.MaximumObservedUtc=observed;aggregate.MinimumEffectiveFromUtc=Minimum(aggregate.MinimumEffectiveFromUtc,NullableReaderUtc(reader,9));aggregate.MaximumEffectiveUntilUtc=Maximum(aggregate.MaximumEffectiveUntilUtc,NullableReaderUtc(reader,10));aggregate.MinimumFirstObservedUtc=Minimum(aggregate.MinimumFirstObservedUtc,NullableReaderUtc(reader,11));aggregate.MaximumLastObservedUtc=Maximum(aggregate.MaximumLastObservedUtc,NullableReaderUtc(reader,12));if(!reader.IsDBNull(13))aggregate.MaximumNumericValue=Maximum(aggregate.MaximumNumericValue,Convert.ToDecimal(reader.GetValue(13),CultureInfo.InvariantCulture));if(!reader.IsDBNull(14))aggregate.MinimumCoverage=Minimum(aggregate.MinimumCoverage,Convert.ToDouble(reader.GetValue(14),CultureInfo.InvariantCulture));AddAll(aggregate.RecordIds,ParseStringArray(Convert.ToString(reader.GetValue(15),CultureInfo.InvariantCulture)));AddAll(aggregate.MissingIds,ParseStringArray(Convert.ToString(reader.GetValue(16),CultureInfo.InvariantCulture)));AddAll(aggregate.EvidenceIds,ParseStringArray(Convert.ToString(reader.GetValue(17),CultureInfo.InvariantCulture)));}}
    // Throwing here stops the caller from writing a live row with no snapshot behind it, for
    // example if INSERT OR IGNORE skipped the insert.
    if(aggregate.Count==0)throw new InvalidOperationException("Persistence snapshot was not stored.");return aggregate;}
    /// <summary>
    /// Binds company, id and the identity slots. Each slot takes the ordinal-smallest value seen
    /// across snapshots. Example: source ids B and A bind A.
    /// </summary>
    private void BindAggregateIdentity(SQLiteCommand command,string recordId,SnapshotAggregate aggregate){AddParameter(command,"@company_id",companyId);AddParameter(command,"@record_id",recordId);AddParameter(command,"@source_id",First(aggregate.Sources));AddParameter(command,"@target_id",First(aggregate.Targets));AddParameter(command,"@subtype",First(aggregate.Subtypes));}
    /// <summary>
    /// Replacement attributes for a conflicted row: all calculation versions, evidence ids and
    /// snapshot hashes, a conflict flag, and a persistence version text equal to the version 4
    /// ledger checksum, with keys in ordinal order.
    /// </summary>
    private string ConflictAttributesJson(string recordType,SnapshotAggregate aggregate){return OntologyWorkflowPersistence.CanonicalJson(new SortedDictionary<string,object>(StringComparer.Ordinal){{"calculationVersions",ToList(aggregate.Versions)},{"companyId",companyId},{"conflict",true},{"evidenceIds",ToList(aggregate.EvidenceIds)},{"persistenceVersion","ontology-schema-v4-workflow-conflict-snapshots-backfill-2026-08-04"},{"recordType",recordType},{"snapshotHashes",ToList(aggregate.Hashes)}});}
    /// <summary>
    /// Details for a conflicted data-quality result. The three evidence-id lists go back under the
    /// Details keys they came from, beside the same conflict markers and the folded calculation
    /// version.
    /// </summary>
    private string QualityConflictDetailsJson(SnapshotAggregate aggregate){return OntologyWorkflowPersistence.CanonicalJson(new SortedDictionary<string,object>(StringComparer.Ordinal){{"allocationEvidenceIds",ToList(aggregate.EvidenceIds)},{"calculationVersion",AggregateVersion(aggregate)},{"calculationVersions",ToList(aggregate.Versions)},{"companyId",companyId},{"conflict",true},{"persistenceVersion","ontology-schema-v4-workflow-conflict-snapshots-backfill-2026-08-04"},{"snapshotHashes",ToList(aggregate.Hashes)},{"sourceEvidenceIds",ToList(aggregate.RecordIds)},{"targetEvidenceIds",ToList(aggregate.MissingIds)}});}
    /// <summary>
    /// Hashes the sorted snapshot hashes joined with |, so the same set of snapshots always gives
    /// the same value, whatever order they were written in.
    /// </summary>
    private static string AggregateHash(SnapshotAggregate value){return OntologyWorkflowPersistence.Hash(string.Join("|",ToList(value.Hashes).ToArray()));}
    /// <summary>
    /// One distinct version gives that version, several give mixed, and none gives empty text
    /// through First.
    /// </summary>
    private static string AggregateVersion(SnapshotAggregate value){return value.Versions.Count==1?First(value.Versions):"mixed";}
    /// <summary>
    /// Returns the smallest element in ordinal order, or empty text for an empty set.
    /// </summary>
    private static string First(SortedSet<string> values){foreach(string value in values)return value;return "";}
    /// <summary>
    /// Returns plain null rather than DBNull because the value goes into a JSON payload, not into a
    /// command parameter.
    /// </summary>
    private static object NullableSnapshotUtc(DateTime? value){return value.HasValue?UtcText(value.Value):(object)null;}
    /// <summary>
    /// Falls back when values is null, when the key is missing, or when its value is null or blank
    /// after conversion to text.
    /// </summary>
    private static string AttributeText(IDictionary<string,object> values,string key,string fallback){object raw;if(values!=null&&values.TryGetValue(key,out raw)&&raw!=null){string value=Convert.ToString(raw,CultureInfo.InvariantCulture);if(!string.IsNullOrWhiteSpace(value))return value;}return fallback;}
    /// <summary>
    /// Only a value typed as a sequence of strings counts; a list of objects, or a single string,
    /// gives an empty list. Matches are sorted and de-duplicated through SortedDistinct.
    /// </summary>
    private static IList<string> DetailStrings(IDictionary<string,object> values,string key){object raw;if(values==null||!values.TryGetValue(key,out raw))return new List<string>();var enumerable=raw as IEnumerable<string>;return enumerable==null?new List<string>():SortedDistinct(new List<string>(enumerable));}
    /// <summary>
    /// Drops null and blank entries, removes duplicates and sorts ordinally; a null list gives an
    /// empty one. Example: [b, a, b, " "] gives [a, b].
    /// </summary>
    private static IList<string> SortedDistinct(IList<string> values){var result=new SortedSet<string>(StringComparer.Ordinal);if(values!=null)foreach(string value in values)if(!string.IsNullOrWhiteSpace(value))result.Add(value);return ToList(result);}
    /// <summary>
    /// Copies the set into a new list in its sorted order.
    /// </summary>
    private static List<string> ToList(SortedSet<string> values){return new List<string>(values);}
    /// <summary>
    /// Skips NULL and empty values, so an absent field adds no empty entry to the set.
    /// </summary>
    private static void AddText(SortedSet<string> values,SQLiteDataReader reader,int ordinal){if(!reader.IsDBNull(ordinal)){string value=Convert.ToString(reader.GetValue(ordinal),CultureInfo.InvariantCulture);if(!string.IsNullOrEmpty(value))values.Add(value);}}
    private static void AddAll(SortedSet<string> target,IList<string> values){foreach(string value in values)target.Add(value);}
    /// <summary>
    /// NULL stays null; other values are converted to text and parsed as UTC by ParseUtc.
    /// </summary>
    private static DateTime? NullableReaderUtc(SQLiteDataReader reader,int ordinal){return reader.IsDBNull(ordinal)?(DateTime?)null:ParseUtc(Convert.ToString(reader.GetValue(ordinal),CultureInfo.InvariantCulture));}
    /// <summary>
    /// Minimum and Maximum treat a null accumulator as "no value yet", so the first non-null
    /// reading becomes the result. The DateTime? versions also ignore a null new reading and keep
    /// the accumulator.
    /// </summary>
    private static double Minimum(double? left,double right){return left.HasValue&&left.Value<right?left.Value:right;}
    private static DateTime? Minimum(DateTime? left,DateTime? right){if(!right.HasValue)return left;return left.HasValue&&left.Value<right.Value?left:right;}
    private static DateTime? Maximum(DateTime? left,DateTime? right){if(!right.HasValue)return left;return left.HasValue&&left.Value>right.Value?left:right;}
    private static decimal? Maximum(decimal? left,decimal right){return left.HasValue&&left.Value>right?left:new decimal?(right);}
    /// <summary>
    /// Reads the JSON string arrays this class writes: every double-quoted string in the text
    /// becomes one item, in order, and text outside quotes is skipped. Backslash escapes for quote,
    /// backslash, n, r, t, b, f and four-digit u codes are decoded, and any other escaped character
    /// is kept as it is. Example: ["a","b\"c"] gives a and b"c.
    /// </summary>
    private static IList<string> ParseStringArray(string json){var result=new List<string>();if(string.IsNullOrEmpty(json))return result;int index=0;while(index<json.Length){if(json[index++]!='"')continue;var text=new System.Text.StringBuilder();while(index<json.Length){char current=json[index++];if(current=='"')break;if(current!='\\'){text.Append(current);continue;}if(index>=json.Length)break;char escaped=json[index++];if(escaped=='u'&&index+4<=json.Length){text.Append((char)int.Parse(json.Substring(index,4),NumberStyles.HexNumber,CultureInfo.InvariantCulture));index+=4;}else if(escaped=='n')text.Append('\n');else if(escaped=='r')text.Append('\r');else if(escaped=='t')text.Append('\t');else if(escaped=='b')text.Append('\b');else if(escaped=='f')text.Append('\f');else text.Append(escaped);}result.Add(text.ToString());}return result;}
    /// <summary>
    /// Holds the values for one snapshot row before it is hashed and stored. Each writer maps its
    /// own fields into these generic slots, and slots it does not use stay null.
    /// </summary>
    private sealed class PersistenceSnapshot{
        internal string SourceId;internal string TargetId;internal string Subtype;internal string AuthorityStatus;internal string ResultStatus;internal string CalculationVersion;
        internal double? Confidence;internal DateTime ObservedUtc;internal DateTime? EffectiveFromUtc;internal DateTime? EffectiveUntilUtc;
        internal DateTime? FirstObservedUtc;internal DateTime? LastObservedUtc;internal decimal? NumericValue;internal double? Coverage;internal IList<string> RecordIds;
        internal IList<string> MissingIds;internal IList<string> EvidenceIds;internal string PayloadJson;
    }
    /// <summary>
    /// Running fold of all snapshots for one record. LoadSnapshotAggregate fills it and the
    /// snapshot writers read it. A Count above one marks a conflict.
    /// </summary>
    private sealed class SnapshotAggregate{
        /// <summary>
        /// MinimumObservedUtc and MaximumObservedUtc start at DateTime's default and mean something
        /// only once Count is at least one, which LoadSnapshotAggregate ensures before it returns.
        /// </summary>
        internal int Count;internal double? MinimumConfidence;internal DateTime MinimumObservedUtc;internal DateTime MaximumObservedUtc;
        internal DateTime? MinimumEffectiveFromUtc;internal DateTime? MaximumEffectiveUntilUtc;internal DateTime? MinimumFirstObservedUtc;
        internal DateTime? MaximumLastObservedUtc;internal decimal? MaximumNumericValue;internal double? MinimumCoverage;
        /// <summary>
        /// Ordinal sorted sets make First pick the same value and JSON lists come out in the same
        /// order, regardless of snapshot order.
        /// </summary>
        internal readonly SortedSet<string> Sources=new SortedSet<string>(StringComparer.Ordinal);internal readonly SortedSet<string> Targets=new SortedSet<string>(StringComparer.Ordinal);
        internal readonly SortedSet<string> Subtypes=new SortedSet<string>(StringComparer.Ordinal);internal readonly SortedSet<string> Authorities=new SortedSet<string>(StringComparer.Ordinal);
        internal readonly SortedSet<string> Results=new SortedSet<string>(StringComparer.Ordinal);internal readonly SortedSet<string> Versions=new SortedSet<string>(StringComparer.Ordinal);
        internal readonly SortedSet<string> Hashes=new SortedSet<string>(StringComparer.Ordinal);internal readonly SortedSet<string> RecordIds=new SortedSet<string>(StringComparer.Ordinal);
        internal readonly SortedSet<string> MissingIds=new SortedSet<string>(StringComparer.Ordinal);internal readonly SortedSet<string> EvidenceIds=new SortedSet<string>(StringComparer.Ordinal);
    }
}
