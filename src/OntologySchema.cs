/*
 * Holds the SQL text and metadata for a versioned ontology database and performs no database work
 * itself. MigrationLedgerSql creates the ledger, and Version1Sql through Version4Sql build the
 * schema in steps, each assuming the tables and columns left by the one before. ChecksumForVersion
 * pairs each version number with a fixed label that can be stored in the ledger, and
 * CurrentVersion names the highest version it knows. RequiredTables lists every table the four
 * scripts leave behind, not counting the ledger itself. The SQL uses SQLite features such as
 * COLLATE NOCASE, the || operator and ALTER TABLE ... RENAME TO.
 */
using System;

/// <summary>
/// Schema for the local ontology. This class contains only DDL and metadata.
/// Version identity is stored separately from the checksum used to detect changed migration text.
/// </summary>
internal static class OntologySchema
{
    /// <summary>
    /// Highest schema version defined here; it equals the largest number ChecksumForVersion
    /// accepts, so adding a Version5Sql needs this value, a new checksum constant and a new branch
    /// in ChecksumForVersion to move together.
    /// </summary>
    public const int CurrentVersion = 4;
    /// <summary>
    /// Each checksum is a fixed hand-written label, not a hash computed from the SQL text, so
    /// editing a VersionNSql string leaves its checksum unchanged unless the matching label is
    /// edited as well.
    /// </summary>
    public const string Version1Checksum = "ontology-schema-v1-2026-08-03";
    public const string Version2Checksum = "ontology-schema-v2-metric-definition-version-key-2026-08-03";
    public const string Version3Checksum = "ontology-schema-v3-refresh-generation-lease-2026-08-04";
    public const string Version4Checksum = "ontology-schema-v4-workflow-conflict-snapshots-backfill-2026-08-04";

    /// <summary>
    /// Ledger with one row per applied version: version is the primary key, so recording the same
    /// version twice fails on that key. IF NOT EXISTS lets this statement run on every start
    /// without error, unlike the version scripts below.
    /// </summary>
    public const string MigrationLedgerSql = @"
CREATE TABLE IF NOT EXISTS ontology_migration (
    version INTEGER NOT NULL PRIMARY KEY,
    checksum TEXT NOT NULL,
    applied_utc TEXT NOT NULL
);";

    /// <summary>
    /// Creates the 22 base tables with plain CREATE TABLE, so it succeeds only on a database that
    /// has none of them yet; a second run fails on the first existing table. Every key starts with
    /// company_id, and each foreign key pairs company_id with the target id, so rows can only
    /// reference rows of the same company. Timestamps are stored as TEXT, and JSON columns default
    /// to '{}' for objects or '[]' for arrays, so those columns are never NULL when an insert omits
    /// them.
    /// </summary>
    public const string Version1Sql = @"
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
";

    /// <summary>
    /// Widens the metric_definition primary key to (company_id, metric_code, formula_version), so
    /// one metric code can hold several formula versions side by side. SQLite cannot change a
    /// primary key in place, so the table is rebuilt: create a copy under a temporary name, copy
    /// every row, drop the old table, then rename. The order matters: dropping before the copy
    /// would lose the rows, and renaming before the drop would clash with the existing name.
    /// Existing rows cannot collide under the wider key, because they were already unique on its
    /// first two columns.
    /// </summary>
    public const string Version2Sql = @"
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
";

    /// <summary>
    /// Adds staging tables and a lease table. The staging tables copy the columns of entity and
    /// business_event and put generation_id into the primary key, so several generations of the
    /// same entity_id or event_id can exist at once. Unlike entity, they have no foreign keys and
    /// no unique (entity_type, canonical_code) constraint.
    /// </summary>
    public const string Version3Sql = @"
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
";

    /// <summary>
    /// The three ALTER statements must come first, because the INSERT ... SELECT statements below
    /// read calculation_version from document_link and data_quality_result. Existing rows in both
    /// tables get 'legacy-v3' as their calculation_version. The script also copies every existing
    /// document_link and data_quality_result row into ontology_persistence_snapshot.
    /// </summary>
    public const string Version4Sql = @"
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
";

    /// <summary>
    /// Returns the ledger label for a schema version by checking 1 through 4 in turn. It has no
    /// range arithmetic: any other value, including 0, negatives or a version above CurrentVersion,
    /// falls through to the exception.
    /// </summary>
    public static string ChecksumForVersion(int version)
    {
        if (version == 1) return Version1Checksum;
        if (version == 2) return Version2Checksum;
        if (version == 3) return Version3Checksum;
        if (version == 4) return Version4Checksum;
        // Throws ArgumentOutOfRangeException naming the version parameter, instead of returning
        // null or an empty label, so an unknown version cannot be paired with a blank checksum.
        throw new ArgumentOutOfRangeException(nameof(version), "Unknown ontology schema version.");
    }

    /// <summary>
    /// 27 names: 22 from Version1Sql, 3 from Version3Sql and 2 from Version4Sql. Version2Sql adds
    /// none, because metric_definition_v2 is renamed back to metric_definition. The
    /// ontology_migration ledger is not listed. A new table created by a later script has to be
    /// added here by hand to be part of this list.
    /// </summary>
    public static readonly string[] RequiredTables =
    {
        "company_profile", "source_capability", "source_watermark", "refresh_run",
        "entity", "entity_alias", "relationship", "business_event", "document_link", "evidence",
        "metric_definition", "metric_value", "baseline", "forecast", "finding", "risk",
        "recommendation", "recommendation_decision", "action_proposal", "action_execution",
        "outcome_measurement", "data_quality_result", "refresh_stage_entity",
        "refresh_stage_event", "refresh_lease", "workflow_case", "ontology_persistence_snapshot"
    };
}
