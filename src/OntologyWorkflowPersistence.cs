/*
 * Builds deterministic identifiers and canonical JSON for workflow data, and reconciles document
 * quantities and amounts against the allocations linking them. Reconcile first sums the first
 * payload of each non-conflicting allocation snapshot into per-document, per-unit outgoing and
 * incoming totals. It then builds one result for each payload whose source and target documents
 * are both present. Each result compares a document's own value with the total over all of its
 * allocations, not with a single allocation, and carries a data-quality record. Ids are SHA-256
 * hashes of identity fields, and results are sorted by id, so the same inputs give the same output
 * order.
 */
using System;
using System.Collections.Generic;

internal static class OntologyWorkflowPersistence {
 /// <summary>
 /// Document ids are copied with null entries as empty strings and sorted ordinally, so the same
 /// set in any order gives the same case id; a null list adds only an empty segment after the last
 /// separator.
 /// </summary>
 internal static string CaseId(string companyId, string workflowType, string variant,string definitionVersion, IList<string> documentIds) {
  var ids=new List<string>(); if(documentIds!=null){foreach(var id in documentIds)ids.Add(id??"");} ids.Sort(System.StringComparer.Ordinal);
  return "workflow-case-"+Hash(OntologyWorkflowText.Normal(companyId)+"|"+OntologyWorkflowText.Normal(workflowType)+"|"+OntologyWorkflowText.Normal(variant)+"|"+OntologyWorkflowText.Normal(definitionVersion)+"|"+string.Join("|",ids.ToArray()));
 }
 /// <summary>
 /// Canonicalizes first so dictionary keys are written in ordinal order, letting equal data
 /// serialize to identical text whatever the insertion order.
 /// </summary>
 internal static string CanonicalJson(object value){return JsonWriter.Write(Canonical(value));}
 /// <summary>
 /// Returns 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes; null is hashed as the
 /// empty string, so null and "" give the same hash.
 /// </summary>
 internal static string Hash(string value){using(var sha=System.Security.Cryptography.SHA256.Create()){var bytes=sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value??""));var builder=new System.Text.StringBuilder(bytes.Length*2);foreach(var b in bytes)builder.Append(b.ToString("x2",System.Globalization.CultureInfo.InvariantCulture));return builder.ToString();}}
 private static object Canonical(object value){
  if(value==null)return null;
  // Values are canonicalized recursively, so dictionaries nested in lists or other dictionaries
  // are sorted too.
  var dict=value as IDictionary<string,object>; if(dict!=null){var sorted=new System.Collections.Generic.SortedDictionary<string,object>(System.StringComparer.Ordinal);foreach(var kv in dict)sorted[kv.Key]=Canonical(kv.Value);return sorted;}
  // Strings are tested before IEnumerable because a string enumerates its characters and would
  // otherwise become a list of chars.
  if(value is string)return value;
  // Other sequences keep their element order; only dictionary keys are reordered.
  var seq=value as System.Collections.IEnumerable; if(seq!=null){var list=new List<object>();foreach(var item in seq)list.Add(Canonical(item));return list;}
  // Scalars such as numbers, booleans and dates pass through unchanged.
  return value;
 }
}
internal static class OntologyWorkflowReconciliation {
 /// <summary>
 /// Part of every reconciliation id seed and written into the details, so changing it changes all
 /// ids.
 /// </summary>
 internal const string Version="ontology-reconciliation-v3";
 internal static IList<OntologyReconciliationResult> Reconcile(string companyId, IList<OntologyWorkflowDocumentSnapshot> documents,IList<OntologyWorkflowAllocationSnapshot> allocations){
  var totals=new PartitionTotals();
  // Conflicting snapshots add nothing to the totals, and only the first payload of each snapshot
  // counts; reverse subtracts, cancel adds zero but still registers the unit, and any other effect
  // adds. Example: an allocation of 10 plus a reverse of 4 gives a total of 6.
  foreach(var snapshot in allocations){if(snapshot.Conflict)continue;var allocation=snapshot.Payloads[0];decimal direction=OntologyWorkflowText.Normal(allocation.Effect)=="reverse"?-1:OntologyWorkflowText.Normal(allocation.Effect)=="cancel"?0:1;totals.Add(allocation,direction);}
  var results=new List<OntologyReconciliationResult>();
  // This pass includes conflicting snapshots and every payload, so one snapshot can yield several
  // results; payloads whose source or target document is not in documents are skipped.
  foreach(var snapshot in allocations)foreach(var allocation in snapshot.Payloads){var source=Find(documents,allocation.SourceDocumentId);var target=Find(documents,allocation.TargetDocumentId);if(source==null||target==null)continue;results.Add(Build(companyId,source,target,snapshot,allocation,totals));}
  // An ordinal sort on the hashed id gives an order that does not depend on input order.
  results.Sort((left,right)=>System.StringComparer.Ordinal.Compare(left.ReconciliationId,right.ReconciliationId));return results;
 }
 private static OntologyReconciliationResult Build(string companyId,OntologyWorkflowDocumentSnapshot source,OntologyWorkflowDocumentSnapshot target,OntologyWorkflowAllocationSnapshot snapshot,OntologyWorkflowAllocation allocation,PartitionTotals totals){
  // A conflict on the snapshot or on either document forces both dimensions to requires_review;
  // both dimensions append to one shared reasons list.
  var reasons=new List<string>();decimal? qtyGap;string qtyStatus=Dimension("quantity",source.Selected.Quantity,target.Selected.Quantity,allocation.Quantity,source.Selected.Uom,target.Selected.Uom,allocation.Uom,allocation.SourceDocumentId,allocation.TargetDocumentId,totals.Quantity,snapshot.Conflict||source.Conflict||target.Conflict,out qtyGap,reasons);
  decimal? valueGap;string valueStatus=Dimension("value",source.Selected.Amount,target.Selected.Amount,allocation.Amount,source.Selected.Currency,target.Selected.Currency,allocation.Currency,allocation.SourceDocumentId,allocation.TargetDocumentId,totals.Amount,snapshot.Conflict||source.Conflict||target.Conflict,out valueGap,reasons);
  // checkedUtc is the latest of the three observation times. The id seed holds only identity
  // fields and the allocation's unit and currency, with no amounts or times, so rerunning with
  // changed values keeps the same id.
  string status=QualityStatus(qtyStatus,valueStatus);var details=new SortedDictionary<string,object>(StringComparer.Ordinal);details["allocationEvidenceIds"]=OntologyWorkflowText.Sorted(snapshot.EvidenceIds);details["allocationId"]=allocation.AllocationId;details["calculationVersion"]=Version;var observed=Max(source.LastObservedUtc,target.LastObservedUtc,snapshot.LastObservedUtc);details["checkedUtc"]=OntologyWorkflowText.Utc(observed);details["companyId"]=companyId;details["quantityGap"]=qtyGap;details["quantityStatus"]=qtyStatus;details["reasons"]=OntologyWorkflowText.Sorted(reasons);details["sourceDocumentId"]=source.Selected.DocumentId;details["sourceEvidenceIds"]=OntologyWorkflowText.Sorted(source.EvidenceIds);details["targetDocumentId"]=target.Selected.DocumentId;details["targetEvidenceIds"]=OntologyWorkflowText.Sorted(target.EvidenceIds);details["valueGap"]=valueGap;details["valueStatus"]=valueStatus;details["observationTimePolicy"]="checked=max";string seed=companyId+"|"+allocation.AllocationId+"|"+allocation.SourceDocumentId+"|"+allocation.TargetDocumentId+"|"+OntologyWorkflowText.Normal(allocation.Uom)+"|"+OntologyWorkflowText.Normal(allocation.Currency)+"|"+Version;string id="reconciliation-"+OntologyWorkflowPersistence.Hash(seed);
  // Severity is warning for requires_review, info for partial and none otherwise; AffectedCount is
  // 0 only when reconciled, and Coverage is 0 only when both dimensions are unavailable.
  return new OntologyReconciliationResult{ReconciliationId=id,CompanyId=companyId,SourceDocumentId=allocation.SourceDocumentId,TargetDocumentId=allocation.TargetDocumentId,QuantityStatus=qtyStatus,QuantityGap=qtyGap,ValueStatus=valueStatus,ValueGap=valueGap,Reasons=OntologyWorkflowText.Sorted(reasons),QualityResult=new OntologyDataQualityResultRecord{DataQualityResultId="quality-"+id,CompanyId=companyId,CheckCode="document-allocation-reconciliation",EntityScope=allocation.SourceDocumentId+"->"+allocation.TargetDocumentId,Status=status,Severity=status=="requires_review"?"warning":status=="partial"?"info":"none",CheckedUtc=observed,AffectedCount=status=="reconciled"?0:1,Coverage=(qtyStatus=="unavailable"&&valueStatus=="unavailable")?0d:1d,Details=details}};
 }
 /// <summary>
 /// The first failing check decides, in this order: conflict, a missing value or blank unit, a
 /// document unit differing from the allocation's, then a document whose allocations mix units or
 /// lack values in this dimension. The allocation's own value is only checked for presence and does
 /// not enter the gap.
 /// </summary>
 private static string Dimension(string name,decimal? sourceValue,decimal? targetValue,decimal? allocationValue,string sourceUnit,string targetUnit,string allocationUnit,string sourceId,string targetId,DimensionPartitions partitions,bool conflict,out decimal? gap,IList<string> reasons){gap=null;if(conflict){reasons.Add(name+"_conflicting_payload");return "requires_review";}if(!sourceValue.HasValue||!targetValue.HasValue||!allocationValue.HasValue||string.IsNullOrWhiteSpace(sourceUnit)||string.IsNullOrWhiteSpace(targetUnit)||string.IsNullOrWhiteSpace(allocationUnit)){reasons.Add(name+"_unavailable");return "unavailable";}string unit=OntologyWorkflowText.Normal(allocationUnit);if(!OntologyWorkflowText.Same(sourceUnit,unit)||!OntologyWorkflowText.Same(targetUnit,unit)){reasons.Add(name+"_unit_mismatch");return "requires_review";}if(partitions.HasMixedOut(sourceId)||partitions.HasMixedIn(targetId)){reasons.Add(name+"_mixed_partitions");return "requires_review";}
   // The gap is the larger of the source's distance from its total outgoing and the target's
   // distance from its total incoming in this unit. Example: source 10 with outgoing 6 and 4 gives
   // 0, and target 8 with incoming 6 gives 2, so the gap is 2 and the status partial. Totals can
   // be absent, for instance when this unit's only allocation sat in a conflicting snapshot.
   decimal? outgoing=partitions.Out(sourceId,unit),incoming=partitions.In(targetId,unit);if(!outgoing.HasValue||!incoming.HasValue){reasons.Add(name+"_allocation_unavailable");return "unavailable";}decimal sourceGap=System.Math.Abs(sourceValue.Value-outgoing.Value),targetGap=System.Math.Abs(targetValue.Value-incoming.Value);gap=System.Math.Max(sourceGap,targetGap);if(gap.Value==0){reasons.Add(name+"_reconciled");return "reconciled";}reasons.Add(name+"_partial");return "partial";
 }
 /// <summary>
 /// Precedence is requires_review, then partial, then reconciled, so a reconciled quantity with an
 /// unavailable value reports reconciled, and only both unavailable gives unavailable.
 /// </summary>
 private static string QualityStatus(string quantity,string value){if(quantity=="requires_review"||value=="requires_review")return "requires_review";if(quantity=="partial"||value=="partial")return "partial";if(quantity=="reconciled"||value=="reconciled")return "reconciled";return "unavailable";}
 /// <summary>
 /// Linear scan returning the first snapshot whose selected document id matches ordinally, or null
 /// when none does.
 /// </summary>
 private static OntologyWorkflowDocumentSnapshot Find(IList<OntologyWorkflowDocumentSnapshot> values,string id){foreach(var value in values)if(string.Equals(value.Selected.DocumentId,id,StringComparison.Ordinal))return value;return null;}
 /// <summary>
 /// Returns the latest of the three times; on ties the returned value is equal anyway.
 /// </summary>
 private static DateTime Max(DateTime first,DateTime second,DateTime third){return first>second?(first>third?first:third):(second>third?second:third);}
 /// <summary>
 /// A missing quantity or amount is recorded as an empty unit for both documents rather than
 /// skipped, so a document with one valued and one unvalued allocation counts as mixed.
 /// </summary>
 private sealed class PartitionTotals{internal readonly DimensionPartitions Quantity=new DimensionPartitions();internal readonly DimensionPartitions Amount=new DimensionPartitions();internal void Add(OntologyWorkflowAllocation value,decimal direction){if(value.Quantity.HasValue)Quantity.Add(value.SourceDocumentId,value.TargetDocumentId,value.Uom,direction*value.Quantity.Value);else Quantity.MarkMissing(value.SourceDocumentId,value.TargetDocumentId);if(value.Amount.HasValue)Amount.Add(value.SourceDocumentId,value.TargetDocumentId,value.Currency,direction*value.Amount.Value);else Amount.MarkMissing(value.SourceDocumentId,value.TargetDocumentId);}}
 private sealed class DimensionPartitions{
  /// <summary>
  /// Totals are keyed by document and unit; the unit sets record every unit seen per document in
  /// each direction, including the empty marker.
  /// </summary>
  private readonly Dictionary<string,decimal> outgoing=new Dictionary<string,decimal>(StringComparer.Ordinal);private readonly Dictionary<string,decimal> incoming=new Dictionary<string,decimal>(StringComparer.Ordinal);private readonly Dictionary<string,SortedDictionary<string,bool>> outUnits=new Dictionary<string,SortedDictionary<string,bool>>(StringComparer.Ordinal);private readonly Dictionary<string,SortedDictionary<string,bool>> inUnits=new Dictionary<string,SortedDictionary<string,bool>>(StringComparer.Ordinal);
  /// <summary>
  /// The same signed value is added to the source's outgoing total and the target's incoming total.
  /// </summary>
  internal void Add(string source,string target,string unitValue,decimal value){string unit=OntologyWorkflowText.Normal(unitValue);AddUnit(outUnits,source,unit);AddUnit(inUnits,target,unit);AddValue(outgoing,Key(source,unit),value);AddValue(incoming,Key(target,unit),value);}
  internal void MarkMissing(string source,string target){AddUnit(outUnits,source,"");AddUnit(inUnits,target,"");}
  /// <summary>
  /// More than one distinct unit, the empty marker included, counts as mixed. Example: kg plus an
  /// unvalued allocation from the same source gives a count of 2.
  /// </summary>
  internal bool HasMixedOut(string document){return Count(outUnits,document)>1;}internal bool HasMixedIn(string document){return Count(inUnits,document)>1;}
  internal decimal? Out(string document,string unit){return Get(outgoing,Key(document,unit));}internal decimal? In(string document,string unit){return Get(incoming,Key(document,unit));}
  /// <summary>
  /// Key passes the unit through Normal again so lookups with raw units match the stored keys;
  /// Count returns 0 for a document never seen.
  /// </summary>
  private static string Key(string document,string unit){return document+"|"+OntologyWorkflowText.Normal(unit);}private static void AddValue(IDictionary<string,decimal> values,string key,decimal value){decimal current;values[key]=values.TryGetValue(key,out current)?current+value:value;}private static decimal? Get(IDictionary<string,decimal> values,string key){decimal value;return values.TryGetValue(key,out value)?value:(decimal?)null;}private static void AddUnit(IDictionary<string,SortedDictionary<string,bool>> values,string document,string unit){SortedDictionary<string,bool> units;if(!values.TryGetValue(document,out units)){units=new SortedDictionary<string,bool>(StringComparer.Ordinal);values[document]=units;}units[unit]=true;}private static int Count(IDictionary<string,SortedDictionary<string,bool>> values,string document){SortedDictionary<string,bool> units;return values.TryGetValue(document,out units)?units.Count:0;}
 }
}
