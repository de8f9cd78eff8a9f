/*
 * Runs a command derived from a stored recommendation through three stages against one company's
 * ontology store: proposal, approval and a single execution. Prepare canonicalizes and hashes the
 * intended command and derives a stable proposal id, so resubmitting the same command returns the
 * existing proposal; read-only and draft classes are approved at once, and other classes start as
 * draft. Approve and Execute both require the caller to present the stored payload hash. Execute
 * claims one execution record per proposal, then validates, runs and read-back checks the command
 * through the context delegates. Complete records the final status on the execution and on the
 * proposal, and on success it marks the recommendation as executed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal sealed class OntologyActionEngine {
    readonly OntologyActionContext context;
    /// <summary>
    /// Rejects a null context or store. Clock and the delegates may be null: Clock falls back to
    /// system time, and Execute checks the execution delegates itself.
    /// </summary>
    public OntologyActionEngine(OntologyActionContext value) {
        if (value == null) throw new ArgumentNullException("value");
        if (value.Store == null) throw new ArgumentException("Action store is required.", "value");
        context = value;
    }

    /// <summary>
    /// The input is trimmed and lowercased, and null or blank input throws. Rules are tested in a
    /// fixed order and the first match wins. For example, "delete-tax-invoice" is delete_void
    /// rather than compliance, and "validate-payment" is draft rather than financial.
    /// </summary>
    public static string Classify(string commandType) {
        string type = (commandType ?? string.Empty).Trim().ToLowerInvariant();
        if (type.Length == 0) throw new ArgumentException("Command type is required.", "commandType");
        if (type.StartsWith("delete-", StringComparison.Ordinal) || type.StartsWith("void-", StringComparison.Ordinal)
            || type.StartsWith("cancel-", StringComparison.Ordinal) || type.StartsWith("reverse-", StringComparison.Ordinal)) return "delete_void";
        // These are substring tests, so a type such as "get-tax-summary" becomes compliance rather
        // than read_only.
        if (type.IndexOf("tax", StringComparison.Ordinal) >= 0 || type.IndexOf("gst", StringComparison.Ordinal) >= 0
            || type.IndexOf("sst", StringComparison.Ordinal) >= 0 || type.StartsWith("einvoice.", StringComparison.Ordinal)) return "compliance";
        if (type.StartsWith("validate-", StringComparison.Ordinal) || type.IndexOf("draft", StringComparison.Ordinal) >= 0
            || type.IndexOf("preview", StringComparison.Ordinal) >= 0) return "draft";
        if (type.StartsWith("read-", StringComparison.Ordinal) || type.StartsWith("list-", StringComparison.Ordinal) || type.StartsWith("get-", StringComparison.Ordinal)) return "read_only";
        if (type.IndexOf("payment", StringComparison.Ordinal) >= 0 || type.IndexOf("refund", StringComparison.Ordinal) >= 0
            || type.IndexOf("deposit", StringComparison.Ordinal) >= 0 || type.IndexOf("journal", StringComparison.Ordinal) >= 0
            || type.StartsWith("create-ar-", StringComparison.Ordinal) || type.StartsWith("update-ar-", StringComparison.Ordinal)
            || type.StartsWith("create-ap-", StringComparison.Ordinal) || type.StartsWith("update-ap-", StringComparison.Ordinal)
            || type.StartsWith("create-gl-", StringComparison.Ordinal) || type.StartsWith("update-gl-", StringComparison.Ordinal)) return "financial";
        // Only the exact types create-item and update-item are master data. Other item commands
        // fall through to operational.
        if (type.IndexOf("debtor", StringComparison.Ordinal) >= 0 || type.IndexOf("creditor", StringComparison.Ordinal) >= 0
            || type.IndexOf("general-", StringComparison.Ordinal) >= 0 || type == "create-item" || type == "update-item") return "master_data";
        // Permission later splits the operational class into purchase, stock or sales by
        // substring.
        return "operational";
    }

    /// <summary>
    /// Idempotent. The proposal id is derived from company, recommendation, type and payload hash,
    /// so an identical command for the same recommendation returns the stored proposal instead of
    /// inserting a second one.
    /// </summary>
    public IDictionary<string, object> Prepare(IDictionary<string, object> request) {
        string companyId = Required(request, "companyId");
        if (!string.Equals(companyId, context.Store.CompanyId, StringComparison.Ordinal))
            throw new InvalidOperationException("Action company does not match ontology store.");
        string recommendationId = Required(request, "recommendationId");
        // The recommendation must already exist in the store. Its evidence ids and expiry are
        // copied into the proposal.
        OntologyRecommendationRecord recommendation = context.Store.ReadRecommendations().FirstOrDefault(item => item.RecommendationId == recommendationId);
        if (recommendation == null) throw new InvalidOperationException("Recommendation was not found.");
        IDictionary<string, object> intended = RequiredDictionary(request, "intendedCommand");
        // This normalized type feeds both Classify and the stable id, so "Create-Item " and
        // "create-item" produce the same proposal.
        string type = Required(intended, "type").Trim().ToLowerInvariant();
        // The intended command may leave out companyId, in which case it defaults to the proposal
        // company. Text also looks inside a nested "payload" object. A different company is
        // rejected.
        string intendedCompanyId = Text(intended, "companyId", companyId);
        if (!string.Equals(intendedCompanyId, companyId, StringComparison.Ordinal))
            throw new InvalidOperationException("Intended command company does not match proposal company.");
        // Canonicalizing forces companyId and strips the per-run flags commandId, validateOnly and
        // verifyAfterSave. The hash therefore covers only the business content, and Execute
        // recomputes it the same way.
        intended = CanonicalCommand(intended, companyId);
        string payloadHash = OntologyWorkflowPersistence.Hash(OntologyWorkflowPersistence.CanonicalJson(intended));
        string proposalId = OntologyForecastEngine.StableId("action-proposal", companyId, recommendationId, type, payloadHash);
        OntologyActionProposalRecord existing = context.Store.ReadActionProposals().FirstOrDefault(item => item.ActionProposalId == proposalId);
        // A match is returned as stored, so a different expiresUtc or requestedBy on a repeat
        // request is ignored.
        if (existing != null) return ProposalEnvelope(existing);
        DateTime now = UtcNow();
        // The default expiry is the recommendation's own expiry. If the recommendation has none,
        // it is seven days from now: with now at 10:00 UTC on a given day, expiry is 10:00 UTC
        // seven days later.
        DateTime expires = Date(request, "expiresUtc", recommendation.ExpiresUtc ?? now.AddDays(7));
        // This is checked only when the recommendation has an expiry. An expiry already in the
        // past is accepted here, but Approve and Execute will reject the proposal.
        if (recommendation.ExpiresUtc.HasValue && expires > recommendation.ExpiresUtc.Value)
            throw new InvalidOperationException("Action proposal cannot outlive its recommendation.");
        string actionClass = Classify(type);
        // Every class except read_only and draft needs explicit approval. This is the same set of
        // classes that later gets read-back verification.
        bool pending = actionClass != "read_only" && actionClass != "draft";
        // The payload is stored on the record and later flattened into every proposal envelope.
        // Its keys are ordinally sorted.
        SortedDictionary<string, object> payload = new SortedDictionary<string, object>(StringComparer.Ordinal) {
            { "intendedCommand", intended }, { "payloadHash", payloadHash }, { "intendedFields", IntendedFields(intended) },
            { "evidenceIds", recommendation.EvidenceIds ?? new List<string>() }, { "actionClass", actionClass },
            { "permission", Permission(type, actionClass) }, { "risk", Risk(actionClass) },
            { "expiresUtc", expires.ToString("o", CultureInfo.InvariantCulture) }, { "requestedBy", Required(request, "requestedBy") },
            { "requiresApproval", pending }
        };
        // Auto-approved proposals are recorded as approved by "policy:auto" at creation time, so
        // Approve has nothing left to do for them.
        OntologyActionProposalRecord proposal = new OntologyActionProposalRecord {
            ActionProposalId = proposalId, CompanyId = companyId, RecommendationId = recommendationId,
            CommandType = type, Status = pending ? "draft" : "approved", CreatedUtc = now,
            ApprovedUtc = pending ? (DateTime?)null : now, ApprovedBy = pending ? null : "policy:auto", Payload = payload
        };
        context.Store.InsertActionProposal(proposal);
        return ProposalEnvelope(proposal);
    }

    /// <summary>
    /// The hash must match before anything else. Expiry is checked before the already-approved
    /// shortcut, so even an approved proposal throws once it has expired. Only draft can move to
    /// approved.
    /// </summary>
    public IDictionary<string, object> Approve(IDictionary<string, object> request) {
        OntologyActionProposalRecord proposal = Proposal(request);
        VerifyHash(proposal, Required(request, "payloadHash"));
        // DateTimeValue returns the minimum date when expiresUtc is missing, so a payload without
        // an expiry counts as expired.
        if (DateTimeValue(proposal.Payload, "expiresUtc") <= UtcNow()) throw new InvalidOperationException("Action proposal has expired.");
        if (proposal.Status == "approved") return ProposalEnvelope(proposal);
        if (proposal.Status != "draft") throw new InvalidOperationException("Action proposal cannot be approved from status " + proposal.Status + ".");
        context.Store.ApproveActionProposal(proposal.ActionProposalId, Required(request, "actor"), UtcNow());
        // The proposal is re-read so the envelope shows the approver and time as persisted by the
        // store.
        return ProposalEnvelope(context.Store.ReadActionProposals().First(item => item.ActionProposalId == proposal.ActionProposalId));
    }

    public IDictionary<string, object> Execute(IDictionary<string, object> request) {
        OntologyActionProposalRecord proposal = Proposal(request);
        VerifyHash(proposal, Required(request, "payloadHash"));
        // If the caller resubmits the command, it is canonicalized under the proposal's company
        // and must hash to the approved value. This prevents running a changed command under an
        // old approval.
        if (request.ContainsKey("intendedCommand")) {
            string supplied = OntologyWorkflowPersistence.Hash(OntologyWorkflowPersistence.CanonicalJson(
                CanonicalCommand(RequiredDictionary(request, "intendedCommand"), proposal.CompanyId)));
            VerifyHash(proposal, supplied);
        }
        // An earlier execution is returned before the expiry and status checks. Repeat calls after
        // expiry, or after a failure, therefore get the recorded outcome rather than a retry.
        OntologyActionExecutionRecord prior = context.Store.ReadActionExecutions().FirstOrDefault(item => item.ActionProposalId == proposal.ActionProposalId);
        if (prior != null) return ExecutionEnvelope(prior);
        if (DateTimeValue(proposal.Payload, "expiresUtc") <= UtcNow()) throw new InvalidOperationException("Action proposal has expired.");
        if (proposal.Status != "approved") throw new InvalidOperationException("Action proposal requires approval before execution.");
        if (context.EnsureAllowed == null || context.ExecuteCommand == null) throw new InvalidOperationException("Controlled action execution is not configured.");
        // EnsureAllowed returns nothing, so it can stop execution only by throwing. That happens
        // before any execution record exists.
        context.EnsureAllowed(proposal.CommandType);
        // The execution id depends only on company and proposal. Concurrent callers compute the
        // same id, and TryInsertActionExecution lets only one of them claim it.
        string id = OntologyForecastEngine.StableId("action-execution", proposal.CompanyId, proposal.ActionProposalId);
        string commandId = "ontology-" + id;
        DateTime started = UtcNow();
        OntologyActionExecutionRecord execution = new OntologyActionExecutionRecord { ActionExecutionId = id, CompanyId = proposal.CompanyId,
            ActionProposalId = proposal.ActionProposalId, Status = "running", StartedUtc = started, CommandId = commandId, Result = new Dictionary<string, object>() };
        // The caller that loses the claim returns the winner's record, which may still show
        // "running".
        if (!context.Store.TryInsertActionExecution(execution)) {
            OntologyActionExecutionRecord claimed = context.Store.ReadActionExecutions().FirstOrDefault(item => item.ActionProposalId == proposal.ActionProposalId);
            if (claimed == null) throw new InvalidOperationException("Action execution was claimed but its persisted record could not be read.");
            return ExecutionEnvelope(claimed);
        }
        // Working on a clone keeps the flags added below out of the stored proposal payload.
        IDictionary<string, object> command = CloneDictionary(RequiredDictionary(proposal.Payload, "intendedCommand"));
        // The class recorded at proposal time is used. The type is reclassified only when the
        // payload lacks that class.
        string actionClass = Text(proposal.Payload, "actionClass", Classify(proposal.CommandType));
        // Validation runs only for create- and update- commands outside the read_only, draft and
        // delete_void classes, and only when ValidateCommand is configured. For example,
        // "create-sales-invoice" (operational) is validated, while "delete-sales-invoice" is not.
        if (RequiresValidation(actionClass, proposal.CommandType) && context.ValidateCommand != null) {
            IDictionary<string, object> validationCommand = CloneDictionary(command);
            // The validation run gets its own suffixed command id, so it cannot be confused with
            // the real run.
            validationCommand["commandId"] = commandId + "-validation";
            validationCommand["validateOnly"] = true;
            try {
                IDictionary<string, object> validation = context.ValidateCommand(validationCommand);
                // A failed or throwing validation is final: the command never executes, and
                // because the execution record now exists, later calls return this failure.
                if (!ResultOk(validation)) return Complete(execution, proposal, "failed_validation", new Dictionary<string, object>{{ "validation", validation }}, false);
            } catch (Exception ex) {
                return Complete(execution, proposal, "failed_validation", new Dictionary<string, object>{{ "errorType", ex.GetType().FullName }, { "message", ex.Message }}, false);
            }
        }
        try {
            command["commandId"] = commandId;
            // The connector is asked to verify after saving for the same classes that needed
            // approval.
            if (RequiresReadBack(actionClass)) command["verifyAfterSave"] = true;
            IDictionary<string, object> result = context.ExecuteCommand(command);
            if (!ResultOk(result)) return Complete(execution, proposal, "failed_execution", new Dictionary<string, object>{{ "result", result }}, false);
            // The result must carry a readBack object whose attempted and matched values are both
            // true. A missing readBack counts as a mismatch.
            if (RequiresReadBack(actionClass) && !ReadBackMatched(result))
                return Complete(execution, proposal, "failed_readback", new Dictionary<string, object>{{ "result", result }, { "intendedFields", proposal.Payload["intendedFields"] }, { "intendedVsSaved", ReadBack(result) }}, false);
            // The outcome due time is 30 days after completion. Complete copies it onto the
            // recommendation.
            return Complete(execution, proposal, "completed", new Dictionary<string, object>{{ "result", result }, { "intendedFields", proposal.Payload["intendedFields"] },
                { "intendedVsSaved", RequiresReadBack(actionClass) ? ReadBack(result) : null }, { "readBackMatched", RequiresReadBack(actionClass) ? (object)true : null },
                { "outcomeDueUtc", UtcNow().AddDays(30).ToString("o", CultureInfo.InvariantCulture) }}, true);
        } catch (Exception ex) {
            // The failure is persisted before the exception is rethrown. The execution record
            // keeps failed_execution, and later calls return it instead of running the command
            // again.
            Complete(execution, proposal, "failed_execution", new Dictionary<string, object>{{ "errorType", ex.GetType().FullName }, { "message", ex.Message }}, false);
            throw;
        }
    }

    /// <summary>
    /// Needs no payload hash. Before any execution exists, it reports the proposal status with a
    /// null result.
    /// </summary>
    public IDictionary<string, object> ReadResult(IDictionary<string, object> request) {
        OntologyActionProposalRecord proposal = Proposal(request);
        OntologyActionExecutionRecord execution = context.Store.ReadActionExecutions().FirstOrDefault(item => item.ActionProposalId == proposal.ActionProposalId);
        return execution == null ? new Dictionary<string, object> { { "ok", true }, { "actionProposalId", proposal.ActionProposalId }, { "status", proposal.Status }, { "result", null } } : ExecutionEnvelope(execution);
    }

    /// <summary>
    /// The execution is written first, then the proposal status. Success becomes "executed", while
    /// a failure status is copied onto the proposal as is. The recommendation is updated only on
    /// success and is skipped if it has been removed.
    /// </summary>
    IDictionary<string, object> Complete(OntologyActionExecutionRecord execution, OntologyActionProposalRecord proposal, string status,
            IDictionary<string, object> result, bool succeeded) {
        execution.Status = status; execution.CompletedUtc = UtcNow(); execution.Result = result; context.Store.UpsertActionExecution(execution);
        context.Store.UpdateActionProposalStatus(proposal.ActionProposalId, succeeded ? "executed" : status);
        if (succeeded) {
            OntologyRecommendationRecord recommendation = context.Store.ReadRecommendations().FirstOrDefault(item => item.RecommendationId == proposal.RecommendationId);
            if (recommendation != null) {
                recommendation.Status = "action_executed"; recommendation.Attributes["actionProposalId"] = proposal.ActionProposalId;
                // outcomeDueUtc is present only in the success result built by Execute. This line
                // runs only for that result.
                recommendation.Attributes["actionExecutionId"] = execution.ActionExecutionId; recommendation.Attributes["outcomeDueUtc"] = result["outcomeDueUtc"];
                context.Store.UpsertRecommendation(recommendation);
            }
        }
        return ExecutionEnvelope(execution);
    }

    /// <summary>
    /// This lookup is shared by Approve, Execute and ReadResult, and it applies the same company
    /// check as Prepare.
    /// </summary>
    OntologyActionProposalRecord Proposal(IDictionary<string, object> request) {
        string companyId = Required(request, "companyId");
        if (!string.Equals(companyId, context.Store.CompanyId, StringComparison.Ordinal))
            throw new InvalidOperationException("Action company does not match ontology store.");
        string id = Required(request, "actionProposalId");
        OntologyActionProposalRecord proposal = context.Store.ReadActionProposals().FirstOrDefault(item => item.ActionProposalId == id);
        if (proposal == null) throw new InvalidOperationException("Action proposal was not found.");
        return proposal;
    }
    /// <summary>
    /// The payload entries are merged after the fixed fields, so callers see payloadHash,
    /// permission, risk and the rest at the top level.
    /// </summary>
    static IDictionary<string, object> ProposalEnvelope(OntologyActionProposalRecord value) {
        Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal) {
            { "ok", true }, { "localOnly", true }, { "companyId", value.CompanyId }, { "actionProposalId", value.ActionProposalId },
            { "recommendationId", value.RecommendationId }, { "commandType", value.CommandType }, { "status", value.Status },
            { "createdUtc", value.CreatedUtc.ToString("o", CultureInfo.InvariantCulture) }, { "approvedBy", value.ApprovedBy }
        };
        foreach (KeyValuePair<string, object> item in value.Payload ?? new Dictionary<string, object>()) result[item.Key] = item.Value;
        return result;
    }
    /// <summary>
    /// ok is true only for a completed execution. readBackMatched is surfaced only when the stored
    /// result carries it, which only completed executions do.
    /// </summary>
    static IDictionary<string, object> ExecutionEnvelope(OntologyActionExecutionRecord value) {
        Dictionary<string, object> result = new Dictionary<string, object> { { "ok", value.Status == "completed" }, { "localOnly", true }, { "companyId", value.CompanyId },
            { "actionProposalId", value.ActionProposalId }, { "actionExecutionId", value.ActionExecutionId }, { "commandId", value.CommandId }, { "status", value.Status }, { "result", value.Result } };
        object readBackMatched;
        if (value.Result != null && value.Result.TryGetValue("readBackMatched", out readBackMatched)) result["readBackMatched"] = readBackMatched;
        return result;
    }
    static IDictionary<string, object> CanonicalCommand(IDictionary<string, object> source, string companyId) {
        // The clone's comparer ignores case, so these removals also strip keys such as
        // "CommandId".
        IDictionary<string, object> clone = CloneDictionary(source); clone["companyId"] = companyId;
        clone.Remove("commandId"); clone.Remove("validateOnly"); clone.Remove("verifyAfterSave"); return clone;
    }
    static IDictionary<string, object> CloneDictionary(IDictionary<string, object> source) {
        // Keys that differ only by case collapse into one entry, and the later value wins.
        Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, object> item in source) result[item.Key] = CloneValue(item.Value);
        return result;
    }
    /// <summary>
    /// Nested dictionaries are cloned, and strings and nulls are returned unchanged. Any other
    /// enumerable, arrays included, becomes a new List&lt;object&gt;. All remaining values are
    /// shared by reference.
    /// </summary>
    static object CloneValue(object value) {
        IDictionary<string, object> map = value as IDictionary<string, object>;
        if (map != null) return CloneDictionary(map);
        if (value is string || value == null) return value;
        IEnumerable values = value as IEnumerable;
        if (values == null) return value;
        List<object> result = new List<object>();
        foreach (object item in values) result.Add(CloneValue(item));
        return result;
    }
    /// <summary>
    /// Produces the sorted dotted paths of the command's keys. For {type, lines:{qty:1}} the result
    /// is ["lines", "lines.qty"]. The code descends into nested dictionaries but not into list
    /// elements.
    /// </summary>
    static IList<object> IntendedFields(IDictionary<string, object> command) {
        SortedSet<string> fields = new SortedSet<string>(StringComparer.Ordinal);
        AddFields(fields, command, "");
        return fields.Cast<object>().ToList();
    }
    static void AddFields(ISet<string> fields, IDictionary<string, object> values, string prefix) {
        foreach (KeyValuePair<string, object> item in values) {
            // These keys are skipped at every depth, not only at the top level.
            if (item.Key == "companyId" || item.Key == "type" || item.Key == "connectorId") continue;
            string name = prefix.Length == 0 ? item.Key : prefix + "." + item.Key;
            fields.Add(name);
            IDictionary<string, object> child = item.Value as IDictionary<string, object>;
            if (child != null) AddFields(fields, child, name);
        }
    }
    /// <summary>
    /// The class decides the permission first, so "purchase-payment" is financial and needs
    /// accounting.write. Only operational types reach the substring tests: "create-purchase-order"
    /// needs purchase.write and "update-stock-adjustment" needs stock.write.
    /// </summary>
    static string Permission(string type, string actionClass) {
        if (actionClass == "read_only") return "intelligence.read";
        if (actionClass == "draft") return "action.validate";
        if (actionClass == "master_data") return "master.write";
        if (actionClass == "financial") return "accounting.write";
        if (actionClass == "delete_void") return "admin.delete_void";
        if (actionClass == "compliance") return "tax.write";
        if (type.IndexOf("purchase", StringComparison.Ordinal) >= 0 || type.IndexOf("goods-received", StringComparison.Ordinal) >= 0) return "purchase.write";
        if (type.IndexOf("stock", StringComparison.Ordinal) >= 0 || type.IndexOf("item-bom", StringComparison.Ordinal) >= 0) return "stock.write";
        return "sales.write";
    }
    /// <summary>
    /// Read-only and draft count as low risk. Every other class uses its own name as the risk
    /// label.
    /// </summary>
    static string Risk(string actionClass) { return actionClass == "read_only" ? "low" : actionClass == "draft" ? "low" : actionClass; }
    static bool RequiresValidation(string actionClass, string commandType) {
        if (actionClass == "read_only" || actionClass == "draft" || actionClass == "delete_void") return false;
        return commandType.StartsWith("create-", StringComparison.Ordinal) || commandType.StartsWith("update-", StringComparison.Ordinal);
    }
    static bool RequiresReadBack(string actionClass) { return actionClass != "read_only" && actionClass != "draft"; }
    static bool ReadBackMatched(IDictionary<string, object> result) {
        IDictionary<string, object> readBack = ReadBack(result);
        return readBack != null && Boolean(readBack, "attempted") && Boolean(readBack, "matched");
    }
    static IDictionary<string, object> ReadBack(IDictionary<string, object> result) {
        object value; return result != null && result.TryGetValue("readBack", out value) ? value as IDictionary<string, object> : null;
    }
    static bool ResultOk(IDictionary<string, object> result) { return result != null && Boolean(result, "ok"); }
    /// <summary>
    /// True for a boolean true, or for any value whose invariant text is "true" in any case. A
    /// missing or null value is false.
    /// </summary>
    static bool Boolean(IDictionary<string, object> values, string key) {
        object value;
        return values.TryGetValue(key, out value) && value != null && (value is bool ? (bool)value : string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// The payload's hash is compared ordinally and case-sensitively with the supplied text. Any
    /// difference throws.
    /// </summary>
    static void VerifyHash(OntologyActionProposalRecord proposal, string supplied) {
        if (!string.Equals(Text(proposal.Payload, "payloadHash", ""), supplied, StringComparison.Ordinal))
            throw new InvalidOperationException("Action payload hash changed after proposal creation.");
    }
    /// <summary>
    /// Uses the context clock when set, otherwise system time. A value whose kind is not Utc
    /// throws, so every stored timestamp and expiry comparison is in UTC.
    /// </summary>
    DateTime UtcNow() { DateTime value = context.Clock == null ? DateTime.UtcNow : context.Clock(); if (value.Kind != DateTimeKind.Utc) throw new InvalidOperationException("Action clock must return UTC."); return value; }
    /// <summary>
    /// A missing or blank value returns the fallback. Unparsable text throws. The parse keeps any
    /// offset, and .NET's ToUniversalTime treats a value without an offset as local time.
    /// </summary>
    static DateTime Date(IDictionary<string, object> values, string key, DateTime fallback) {
        string value = Text(values, key, ""); if (value.Length == 0) return fallback;
        DateTime parsed; if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) throw new ArgumentException(key + " must be an ISO-8601 date.");
        return parsed.ToUniversalTime();
    }
    /// <summary>
    /// The minimum-date fallback makes a missing expiry compare as already past.
    /// </summary>
    static DateTime DateTimeValue(IDictionary<string, object> values, string key) { return Date(values, key, DateTime.MinValue.ToUniversalTime()); }
    /// <summary>
    /// Whitespace-only text counts as missing.
    /// </summary>
    static string Required(IDictionary<string, object> values, string key) { string value = Text(values, key, ""); if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(key + " is required."); return value; }
    /// <summary>
    /// If the key is missing or null at the top level, a nested "payload" dictionary is tried.
    /// Values are converted with the invariant culture, so the number 5 becomes "5".
    /// </summary>
    static string Text(IDictionary<string, object> values, string key, string fallback) {
        object value; if (values != null && values.TryGetValue(key, out value) && value != null) return Convert.ToString(value, CultureInfo.InvariantCulture);
        object payload; IDictionary<string, object> payloadValues = values != null && values.TryGetValue("payload", out payload) ? payload as IDictionary<string, object> : null;
        return payloadValues != null && payloadValues.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : fallback;
    }
    /// <summary>
    /// Uses the same two-level lookup as Text, but the value must itself be a dictionary. A value
    /// of any other type throws.
    /// </summary>
    static IDictionary<string, object> RequiredDictionary(IDictionary<string, object> values, string key) {
        object value;
        if (values.TryGetValue(key, out value) && value is IDictionary<string, object>) return (IDictionary<string, object>)value;
        object payload; IDictionary<string, object> payloadValues = values.TryGetValue("payload", out payload) ? payload as IDictionary<string, object> : null;
        if (payloadValues != null && payloadValues.TryGetValue(key, out value) && value is IDictionary<string, object>) return (IDictionary<string, object>)value;
        throw new ArgumentException(key + " object is required.");
    }
}

/// <summary>
/// What the action engine works with: the company's store and clock, and the connector's policy
/// check, validation and execution of a controlled command. Without the three delegates actions
/// can be prepared and approved but not executed.
/// </summary>
internal sealed class OntologyActionContext {
    public OntologyStore Store;
    /// <summary>
    /// Must return DateTime values of kind Utc, or every timestamped operation throws.
    /// </summary>
    public Func<DateTime> Clock;
    /// <summary>
    /// Receives the normalized command type just before an execution is claimed.
    /// </summary>
    public Action<string> EnsureAllowed;
    /// <summary>
    /// Optional: when null, Execute skips validation even for create- and update- commands.
    /// </summary>
    public Func<IDictionary<string, object>, IDictionary<string, object>> ValidateCommand;
    public Func<IDictionary<string, object>, IDictionary<string, object>> ExecuteCommand;
}
