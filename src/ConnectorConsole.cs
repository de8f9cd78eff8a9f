/*
 * Keeps an in-memory registry of metric definitions, keyed by metric code and then formula
 * version, behind one lock. Definitions are checked and deep-copied when registered and copied
 * again when read, so callers hold no references to the stored lists and dictionaries. A
 * definition must be registered before GetDefinition or RequireRegistered can find it. Beside the
 * registry are plain record types for ontology data and a path resolver that maps a company id to
 * a per-company database file under one root folder. A context object groups recommendation inputs
 * with a clock that callers can replace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

static class OntologyMetricEngine {
    /// <summary>
    /// Every read and write of Definitions, including the inner version maps, happens under this
    /// lock.
    /// </summary>
    static readonly object SyncRoot = new object();
    /// <summary>
    /// Both keys use ordinal comparison, so "Revenue" and "revenue" are separate metric codes, and
    /// "1.0" and "1.00" are separate versions.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, OntologyMetricDefinition>> Definitions =
        new Dictionary<string, Dictionary<string, OntologyMetricDefinition>>(StringComparer.Ordinal);

    /// <summary>
    /// Checks and copies the definition before taking the lock, so a rejected definition never
    /// holds the lock and leaves the registry unchanged; a code and version pair can be registered
    /// only once.
    /// </summary>
    public static void Register(OntologyMetricDefinition definition)
    {
        var normalized = ValidateAndCopy(definition);
        lock (SyncRoot) {
            Dictionary<string, OntologyMetricDefinition> versions;
            // The first version registered for a code creates that code's inner map.
            if (!Definitions.TryGetValue(normalized.MetricCode, out versions)) {
                versions = new Dictionary<string, OntologyMetricDefinition>(StringComparer.Ordinal);
                Definitions.Add(normalized.MetricCode, versions);
            }
            // Existing entries are never replaced; registering the same code and version again
            // throws even if the content differs.
            if (versions.ContainsKey(normalized.FormulaVersion))
                throw new InvalidOperationException("Metric code and formula version are already registered.");
            versions.Add(normalized.FormulaVersion, normalized);
        }
    }

    public static bool IsRegistered(string metricCode, string formulaVersion)
    {
        // A null or blank argument returns false here, while GetDefinition passes a null key
        // straight to Dictionary, which throws ArgumentNullException.
        if (String.IsNullOrWhiteSpace(metricCode) || String.IsNullOrWhiteSpace(formulaVersion)) return false;
        lock (SyncRoot) {
            Dictionary<string, OntologyMetricDefinition> versions;
            return Definitions.TryGetValue(metricCode, out versions) && versions.ContainsKey(formulaVersion);
        }
    }

    public static OntologyMetricDefinition GetDefinition(string metricCode, string formulaVersion)
    {
        lock (SyncRoot) {
            Dictionary<string, OntologyMetricDefinition> versions;
            OntologyMetricDefinition definition;
            if (!Definitions.TryGetValue(metricCode, out versions) || !versions.TryGetValue(formulaVersion, out definition))
                throw new KeyNotFoundException("Metric code and formula version are not registered.");
            // Returns a copy, so changes the caller makes to the result do not reach the stored
            // definition.
            return Copy(definition);
        }
    }

    /// <summary>
    /// Definitions are copied under the lock and sorted after it is released; the order is metric
    /// code, then formula version, both ordinal.
    /// </summary>
    public static IList<OntologyMetricDefinition> GetDefinitions()
    {
        var definitions = new List<OntologyMetricDefinition>();
        lock (SyncRoot) {
            foreach (var versions in Definitions.Values)
                foreach (var definition in versions.Values)
                    definitions.Add(Copy(definition));
        }
        // Ordinal order compares character by character, so for one code the version "10" sorts
        // before "2" because '1' is less than '2'.
        definitions.Sort(CompareDefinitions);
        return definitions;
    }

    /// <summary>
    /// Turns the not-found case into an InvalidOperationException whose message names the code and
    /// version, and keeps the original exception as the inner exception.
    /// </summary>
    internal static OntologyMetricDefinition RequireRegistered(string metricCode, string formulaVersion)
    {
        try {
            return GetDefinition(metricCode, formulaVersion);
        } catch (KeyNotFoundException exception) {
            throw new InvalidOperationException("Metric code '" + metricCode + "' with formula version '" + formulaVersion + "' is not registered.", exception);
        }
    }

    /// <summary>
    /// Rejects null, blank required text, a negative sample size (zero is allowed), an unknown
    /// status and an empty evidence list; returns a normalized copy.
    /// </summary>
    static OntologyMetricDefinition ValidateAndCopy(OntologyMetricDefinition definition)
    {
        if (definition == null) throw new ArgumentNullException("definition");
        RequireText(definition.MetricCode, "definition.MetricCode");
        RequireText(definition.FormulaVersion, "definition.FormulaVersion");
        RequireText(definition.Grain, "definition.Grain");
        RequireText(definition.Unit, "definition.Unit");
        RequireText(definition.ResultStatus, "definition.ResultStatus");
        if (definition.MinimumSampleSize < 0) throw new ArgumentOutOfRangeException("definition.MinimumSampleSize", "Minimum sample size cannot be negative.");
        // The match is ordinal and case-sensitive, so "Exact" or "ESTIMATED" is rejected.
        if (!String.Equals(definition.ResultStatus, "exact", StringComparison.Ordinal)
            && !String.Equals(definition.ResultStatus, "calculated", StringComparison.Ordinal)
            && !String.Equals(definition.ResultStatus, "estimated", StringComparison.Ordinal))
            throw new ArgumentException("Metric result status must be exact, calculated, or estimated.", "definition.ResultStatus");
        if (definition.RequiredEvidence == null || definition.RequiredEvidence.Count == 0)
            throw new ArgumentException("At least one required evidence type is required.", "definition.RequiredEvidence");
        var evidence = new List<string>();
        // Each entry must be non-blank; duplicates are dropped by ordinal equality, so ["sales",
        // "orders", "sales"] becomes ["orders", "sales"] after the sort below.
        foreach (var item in definition.RequiredEvidence) {
            RequireText(item, "definition.RequiredEvidence");
            if (!evidence.Contains(item)) evidence.Add(item);
        }
        evidence.Sort(StringComparer.Ordinal);
        // Copy also deep-copies Definition and throws on unsupported value types, so such a
        // definition fails to register; the evidence list it copies is then replaced with the
        // normalized one.
        var copy = Copy(definition);
        copy.RequiredEvidence = evidence;
        return copy;
    }

    /// <summary>
    /// RequiredEvidence that is null stays null, but a null Definition becomes an empty dictionary;
    /// any Definition is rebuilt as an ordinal SortedDictionary, whatever its original type.
    /// </summary>
    static OntologyMetricDefinition Copy(OntologyMetricDefinition definition)
    {
        return new OntologyMetricDefinition {
            CompanyId = definition.CompanyId,
            MetricCode = definition.MetricCode,
            DisplayName = definition.DisplayName,
            Grain = definition.Grain,
            Unit = definition.Unit,
            FormulaVersion = definition.FormulaVersion,
            MinimumSampleSize = definition.MinimumSampleSize,
            RequiredEvidence = definition.RequiredEvidence == null ? null : new List<string>(definition.RequiredEvidence),
            ResultStatus = definition.ResultStatus, Definition = definition.Definition == null
                ? new SortedDictionary<string, object>(StringComparer.Ordinal)
                : CopyJsonDictionary(definition.Definition)
        };
    }

    /// <summary>
    /// Key order in the copy is ordinal, whatever order the source enumerates in.
    /// </summary>
    static IDictionary<string, object> CopyJsonDictionary(IDictionary<string, object> source)
    {
        var copy = new SortedDictionary<string, object>(StringComparer.Ordinal);
        foreach (var pair in source) copy.Add(pair.Key, CopyJsonValue(pair.Value));
        return copy;
    }

    static object CopyJsonValue(object value)
    {
        // Scalars are returned as they are; strings must be caught here because string implements
        // IEnumerable and would otherwise become a list of characters.
        if (value == null || value is string || value is bool || value is int || value is long || value is decimal || value is double || value is float) return value;
        var dictionary = value as IDictionary<string, object>;
        // Dictionaries are tested before IEnumerable because a dictionary is also enumerable;
        // without this it would turn into key-value pairs, and each pair would then be rejected.
        if (dictionary != null) return CopyJsonDictionary(dictionary);
        var enumerable = value as IEnumerable;
        // Any other enumerable, such as an array or a typed list, becomes a List<object>; for
        // example int[] {1, 2} comes back as a List<object> holding 1 and 2.
        if (enumerable != null) {
            var list = new List<object>();
            foreach (var item in enumerable) list.Add(CopyJsonValue(item));
            return list;
        }
        // Values such as DateTime or Guid fall through to here; the message names the runtime type
        // that was rejected.
        throw new ArgumentException("Metric definition contains unsupported JSON value type " + value.GetType().FullName + ".", "definition.Definition");
    }

    static int CompareDefinitions(OntologyMetricDefinition left, OntologyMetricDefinition right)
    {
        var comparison = StringComparer.Ordinal.Compare(left.MetricCode, right.MetricCode);
        return comparison != 0 ? comparison : StringComparer.Ordinal.Compare(left.FormulaVersion, right.FormulaVersion);
    }

    /// <summary>
    /// Treats null, empty and whitespace-only strings the same, reporting the dotted field name as
    /// the parameter.
    /// </summary>
    static void RequireText(string value, string parameterName)
    {
        if (String.IsNullOrWhiteSpace(value)) throw new ArgumentException("A non-empty value is required.", parameterName);
    }
}

/// <summary>
/// This class and the record classes below have only public mutable fields and no behavior; nothing
/// in them checks for required values or ranges.
/// </summary>
internal sealed class OntologyCompanyProfileRecord {
    public string CompanyId;
    public string DisplayName;
    public string BaseCurrency;
    public string TimeZoneId;
    public DateTime UpdatedUtc;
    public IDictionary<string, object> Attributes;
};

internal sealed class OntologySourceCapabilityRecord {
    public string CompanyId;
    public string SourceName;
    public string CapabilityName;
    public string Status;
    public DateTime ObservedUtc;
    public IDictionary<string, object> Details;
};

internal sealed class OntologySourceWatermarkRecord {
    public string CompanyId;
    public string SourceName;
    public string WatermarkValue;
    public DateTime ObservedUtc;
    public string TimestampSource;
};

/// <summary>
/// Where a watermark's ObservedUtc came from: the page read during the refresh, or the moment the
/// refresh completed and promoted the cursor.
/// </summary>
internal static class OntologyWatermarkTimestampSources {
    public const string ObservedPage = "observed-page";
    public const string RefreshCompletion = "refresh-completion";
};

internal sealed class OntologyRefreshRunRecord {
    public string RefreshRunId;
    public string CompanyId;
    public string RefreshType;
    public string Status;
    public DateTime StartedUtc;
    public DateTime? CompletedUtc;
    public string ErrorMessage;
    public IDictionary<string, object> Details;
}

internal sealed class OntologyEntityRecord {
    public string EntityId;
    public string CompanyId;
    public string EntityType;
    public string CanonicalCode;
    public string DisplayName;
    public string Status;
    public string SourceSystem;
    public string SourceRecordType;
    public string SourceRecordId;
    public string VerificationStatus;
    public double Confidence;
    public DateTime FirstSeenUtc;
    public DateTime LastSeenUtc;
    public DateTime? ValidFromUtc;
    public DateTime? ValidUntilUtc;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyEntityAliasRecord {
    public string AliasId;
    public string CompanyId;
    public string EntityId;
    public string AliasType;
    public string AliasValue;
    public string SourceSystem;
    public DateTime FirstSeenUtc;
    public DateTime LastSeenUtc;
    public string VerificationStatus;
    public double Confidence;
}

internal sealed class OntologyRelationshipRecord {
    public string RelationshipId;
    public string CompanyId;
    public string SourceEntityId;
    public string Predicate;
    public string TargetEntityId;
    public DateTime? ValidFromUtc;
    public DateTime? ValidUntilUtc;
    public DateTime FirstObservedUtc;
    public DateTime LastObservedUtc;
    public long ObservationCount;
    public decimal? QuantityTotal;
    public decimal? AmountTotal;
    public string VerificationStatus;
    public double Confidence;
    public IList<string> EvidenceIds;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyEventRecord {
    public string EventId;
    public string CompanyId;
    public string EventType;
    public string SourceSystem;
    public string SourceRecordType;
    public string SourceRecordId;
    public string EntityId;
    public DateTime EventTimeUtc;
    public DateTime? PostingTimeUtc;
    public DateTime ObservedTimeUtc;
    public DateTime? KnowledgeTimeUtc;
    public string VerificationStatus;
    public double Confidence;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyDocumentLinkRecord {
    public string DocumentLinkId;
    public string CompanyId;
    public string SourceDocumentId;
    public string TargetDocumentId;
    public string LinkType;
    public string VerificationStatus;
    public double Confidence;
    public DateTime ObservedUtc;
    public IList<string> EvidenceIds;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyEvidenceRecord {
    public string EvidenceId;
    public string CompanyId;
    public string EvidenceType;
    public string SourceSystem;
    public string SourceRecordType;
    public string SourceRecordId;
    public DateTime ObservedUtc;
    public string VerificationStatus;
    public double Confidence;
    public IDictionary<string, object> Payload;
}

internal sealed class OntologyMetricDefinition {
    public string CompanyId;
    public string MetricCode;
    public string DisplayName;
    public string Grain;
    public string Unit;
    public string FormulaVersion;
    public int MinimumSampleSize;
    public IList<string> RequiredEvidence;
    public string ResultStatus;
    public IDictionary<string, object> Definition;
}

internal sealed class OntologyMetricValue {
    public string MetricCode;
    public string CompanyId;
    public string EntityScope;
    public DateTime PeriodStartUtc;
    public DateTime PeriodEndUtc;
    public DateTime AsOfUtc;
    public decimal? Value;
    public string Unit;
    public string CalculationVersion;
    public int SampleSize;
    public double Coverage;
    public double Confidence;
    public string Status;
    public string EvidenceStatus;
    public string EvidenceQuery;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyBaselineRecord {
    public string BaselineId;
    public string CompanyId;
    public string MetricCode;
    public string EntityScope;
    public DateTime PeriodStartUtc;
    public DateTime PeriodEndUtc;
    public decimal? Value;
    public string CalculationVersion;
    public double Confidence;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyForecastRecord {
    public string ForecastId;
    public string CompanyId;
    public string MetricCode;
    public string EntityScope;
    public DateTime ForecastForUtc;
    public DateTime AsOfUtc;
    public decimal? Value;
    public decimal? LowerBound;
    public decimal? UpperBound;
    public string CalculationVersion;
    public double Confidence;
    public string Status;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyFindingRecord {
    public string FindingId;
    public string CompanyId;
    public string FindingType;
    public string EntityScope;
    public string Severity;
    public string Status;
    public DateTime DetectedUtc;
    public DateTime? ResolvedUtc;
    public double Confidence;
    public IList<string> EvidenceIds;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyRiskRecord {
    public string RiskId;
    public string CompanyId;
    public string RiskType;
    public string EntityScope;
    public string Severity;
    public string Status;
    public DateTime DetectedUtc;
    public double Probability;
    public decimal? ImpactAmount;
    public double Confidence;
    public IList<string> EvidenceIds;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyRecommendationRecord {
    public string RecommendationId;
    public string CompanyId;
    public string RecommendationType;
    public string EntityScope;
    public string Status;
    public string Priority;
    public DateTime CreatedUtc;
    public DateTime? ExpiresUtc;
    public double Confidence;
    public IList<string> EvidenceIds;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyRecommendationDecisionRecord {
    public string DecisionId;
    public string CompanyId;
    public string RecommendationId;
    public string Decision;
    public string DecidedBy;
    public DateTime DecidedUtc;
    public string Reason;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyActionProposalRecord {
    public string ActionProposalId;
    public string CompanyId;
    public string RecommendationId;
    public string CommandType;
    public string Status;
    public DateTime CreatedUtc;
    public DateTime? ApprovedUtc;
    public string ApprovedBy;
    public IDictionary<string, object> Payload;
}

internal sealed class OntologyActionExecutionRecord {
    public string ActionExecutionId;
    public string CompanyId;
    public string ActionProposalId;
    public string Status;
    public DateTime StartedUtc;
    public DateTime? CompletedUtc;
    public string CommandId;
    public IDictionary<string, object> Result;
}

internal sealed class OntologyOutcomeMeasurementRecord {
    public string OutcomeMeasurementId;
    public string CompanyId;
    public string RecommendationId;
    public string MetricCode;
    public DateTime MeasuredUtc;
    public decimal? BeforeValue;
    public decimal? AfterValue;
    public string Status;
    public double Confidence;
    public IDictionary<string, object> Attributes;
}

internal sealed class OntologyDataQualityResultRecord {
    public string DataQualityResultId;
    public string CompanyId;
    public string CheckCode;
    public string EntityScope;
    public string Status;
    public string Severity;
    public DateTime CheckedUtc;
    public long AffectedCount;
    public double Coverage;
    public IDictionary<string, object> Details;
}

internal static class OntologyPaths {
    /// <summary>
    /// When this variable is set to non-blank text it replaces the default root under the common
    /// application data folder.
    /// </summary>
    internal const string TestRootEnvironmentVariable = "TELRONEX_ONTOLOGY_TEST_ROOT";

    /// <summary>
    /// Builds the full root, then a per-company folder, then ontology.db inside it, and throws
    /// unless the final path is inside the root.
    /// </summary>
    public static string ResolveDatabasePath(string companyId) {
        var root = Environment.GetEnvironmentVariable(TestRootEnvironmentVariable);
        if (String.IsNullOrWhiteSpace(root))
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "MelbeRa", "TelroNex Connector", "ontology");

        // Making the root absolute first lets the prefix check below compare like with like when
        // the variable holds a relative path.
        var fullRoot = Path.GetFullPath(root);
        var tenantFolder = Path.Combine(fullRoot, NormalizeCompanyId(companyId));
        var path = Path.GetFullPath(Path.Combine(tenantFolder, "ontology.db"));
        // Trims any trailing separators and adds exactly one, so a root given with or without a
        // trailing slash compares the same, and a sibling such as "ontology2" cannot pass as being
        // inside "ontology".
        var rootWithSeparator = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The comparison ignores case, so a path that differs from the root only in letter case
        // still counts as inside it.
        if (!path.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Ontology database path escaped the configured root.");
        return path;
    }

    /// <summary>
    /// Trims the id, keeps ASCII letters, digits and hyphens, and escapes every other character, so
    /// the folder name holds no separators or dots.
    /// </summary>
    public static string NormalizeCompanyId(string companyId) {
        if (String.IsNullOrWhiteSpace(companyId)) throw new ArgumentException("Company id is required.", "companyId");
        var builder = new StringBuilder("company-");
        var trimmed = companyId.Trim();
        for (var index = 0; index < trimmed.Length; ++index) {
            var character = trimmed[index];
            if ((character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z')
                || (character >= '0' && character <= '9') || character == '-')
                builder.Append(character);
            else {
                // The underscore only ever appears as an escape marker (a literal '_' becomes
                // "_005F"), so distinct trimmed ids give distinct names; ids that differ only in
                // surrounding whitespace share a folder.
                builder.Append('_');
                // Each escape is four uppercase hex digits of one UTF-16 code unit, so "Acme Co."
                // becomes "company-Acme_0020Co_002E"; a character outside the BMP produces two
                // escapes, one for each surrogate.
                builder.Append(((int)character).ToString("X4", CultureInfo.InvariantCulture));
            }
        }
        return builder.ToString();
    }
}

/// <summary>
/// The collections start empty and non-null, but the fields are public and can be replaced,
/// including with null.
/// </summary>
internal sealed class OntologyRecommendationContext {
    public IOntologyRecommendationStore Store;
    public IList<OntologyFindingRecord> Findings = new List<OntologyFindingRecord>();
    public IList<OntologyRecommendationRecord> Recommendations = new List<OntologyRecommendationRecord>();
    public IList<OntologyRecommendationDecisionRecord> Decisions = new List<OntologyRecommendationDecisionRecord>();
    /// <summary>
    /// Outcome metric names are matched by ordinal comparison, so keys that differ in case are
    /// separate entries.
    /// </summary>
    public IDictionary<string, decimal> OutcomeMetrics = new Dictionary<string, decimal>(StringComparer.Ordinal);
    /// <summary>
    /// Defaults to the current UTC time; assigning a fixed function gives repeatable timestamps.
    /// </summary>
    public Func<DateTime> Clock = () => DateTime.UtcNow;
};
