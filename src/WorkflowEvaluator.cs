/*
 * Defines fixed workflow families as lists of document types, required stages and allowed typed
 * links, and evaluates document and allocation snapshots against them. Project picks the
 * definitions whose trigger types appear among the documents, and MissingStages lists required
 * types with no document. PathComplete checks that allocations connect the documents along the
 * family's chain, and it reports when an invoice was reached through the order-to-invoice
 * shortcut. Type and link comparisons go through OntologyWorkflowText.Normal, so case and
 * surrounding whitespace are ignored. The definitions are built once in a static field and reused
 * by every call.
 */
using System;
using System.Collections.Generic;
/// <summary>
/// One observed version of a business document. A null Quantity or Amount means the figure was not
/// given.
/// </summary>
internal sealed class OntologyWorkflowDocument {
    public string CompanyId,DocumentId,DocumentType,Status,Currency,Uom;
    public DateTime DocumentDateUtc,ObservedUtc; public decimal? Quantity,Amount; public IList<string> EvidenceIds;
}
/// <summary>
/// A link from one document id to another. Edge resolves both ids and matches LinkType, after
/// normalization, against a definition's transitions.
/// </summary>
internal sealed class OntologyWorkflowAllocation {
    public string CompanyId,AllocationId,SourceDocumentId,TargetDocumentId,LinkType,Currency,Uom,Effect;
    public decimal? Quantity,Amount; public DateTime EffectiveUtc,ObservedUtc; public IList<string> EvidenceIds;
}
internal sealed class OntologyReconciliationResult {
    public string ReconciliationId,CompanyId,SourceDocumentId,TargetDocumentId,QuantityStatus,ValueStatus;
    public decimal? QuantityGap,ValueGap; public IList<string> Reasons; public OntologyDataQualityResultRecord QualityResult;
}
internal sealed class OntologyWorkflowCase {
    public string CaseId,CompanyId,WorkflowType,Variant,DefinitionVersion,State;
    public DateTime EffectiveFromUtc,EffectiveUntilUtc,FirstObservedUtc,LastObservedUtc;
    public IList<string> DocumentIds,MissingStages,EvidenceIds; public IList<OntologyReconciliationResult> Reconciliations;
    public IDictionary<string,object> Attributes;
}
/// <summary>
/// One allowed typed edge between document types. IsBypass marks a shortcut edge, such as
/// sales_order straight to sales_invoice, that skips the middle stage.
/// </summary>
internal sealed class OntologyWorkflowTransition { internal string SourceType,TargetType,LinkType; internal bool IsBypass; }
internal sealed class OntologyWorkflowDefinition {
    /// <summary>
    /// Build sets StalledAfterDays to 30 for the sales and purchase families, 7 for stock, 14 for
    /// assembly and 3 for tax.
    /// </summary>
    internal string Family,Variant; internal int StalledAfterDays;
    internal IList<string> DocumentTypes,RequiredStages; internal IList<OntologyWorkflowTransition> Transitions;
    /// <summary>
    /// Only the argument is normalized. The stored types match because Build writes them already
    /// trimmed and lower-case.
    /// </summary>
    internal bool ContainsType(string type){ string f=OntologyWorkflowText.Normal(type); foreach(string p in DocumentTypes) if(p==f) return true; return false; }
    /// <summary>
    /// The first transition matching all three normalized parts wins and reports its bypass flag.
    /// With no match, the method returns false and sets bypass to false.
    /// </summary>
    internal bool Allows(string sourceType,string targetType,string linkType,out bool bypass){
        string f=OntologyWorkflowText.Normal(sourceType),p=OntologyWorkflowText.Normal(targetType),t=OntologyWorkflowText.Normal(linkType);
        foreach(OntologyWorkflowTransition a in Transitions) if(a.SourceType==f&&a.TargetType==p&&a.LinkType==t){ bypass=a.IsBypass; return true; }
        bypass=false; return false;
    }
}
internal static class OntologyWorkflowDefinitions {
    internal const string Version="ontology-workflow-definitions-v3";
    private static readonly IList<OntologyWorkflowDefinition> definitions=Build();
    /// <summary>
    /// Each definition is matched by the first branch whose family or variant fits. The three stock
    /// definitions share the family "stock", so they are told apart by variant. A quotation
    /// document selects quotation-to-cash and suppresses order-to-cash. For example, {sales_order,
    /// delivery} yields order-to-cash only, but adding a quotation yields quotation-to-cash only.
    /// </summary>
    internal static IList<OntologyWorkflowDefinition> Project(IList<OntologyWorkflowDocumentSnapshot> documents){
        bool q=HasType(documents,"quotation"); List<OntologyWorkflowDefinition> r=new List<OntologyWorkflowDefinition>();
        foreach(OntologyWorkflowDefinition d in definitions){ bool match=false;
            if(d.Family=="quotation-to-cash") match=q;
            else if(d.Family=="order-to-cash") match=!q&&HasAny(documents,new[]{"sales_order","delivery","sales_invoice","customer_payment","sales_credit","sales_return"});
            else if(d.Family=="purchase-to-pay") match=HasAny(documents,new[]{"purchase_order","receipt","purchase_invoice","supplier_payment","purchase_return"});
            else if(d.Variant=="transfer") match=HasType(documents,"stock_transfer");
            else if(d.Variant=="adjustment") match=HasType(documents,"stock_adjustment");
            else if(d.Variant=="stock-movement") match=HasAny(documents,new[]{"stock_movement","stock_issue","stock_receive"});
            else if(d.Family=="assembly-bom") match=HasAny(documents,new[]{"bom","assembly"});
            else if(d.Family=="tax-e-invoice") match=HasAny(documents,new[]{"tax_document","e_invoice"});
            if(match)r.Add(d);
        }
        return r;
    }
    /// <summary>
    /// The sales and purchase families first need the quotation edge, where the family has one.
    /// They then need either the full chain through delivery or receipt, or the order-to-invoice
    /// bypass edge. Finally they need the invoice-to-payment settles edge. bypassed is true only
    /// when the bypass edge exists and the full chain does not. For example,
    /// sales_order→sales_invoice plus sales_invoice→customer_payment, with no delivery, returns
    /// true and sets bypassed to true.
    /// </summary>
    internal static bool PathComplete(OntologyWorkflowDefinition definition,IList<OntologyWorkflowDocumentSnapshot> documents,IList<OntologyWorkflowAllocationSnapshot> allocations,out bool bypassed){
        bypassed=false;
        if(definition.Family=="quotation-to-cash"){ bool q=Edge(definition,documents,allocations,"quotation","sales_order","fulfils",false),o=Edge(definition,documents,allocations,"sales_order","delivery","fulfils",false)&&Edge(definition,documents,allocations,"delivery","sales_invoice","fulfils",false),b=Edge(definition,documents,allocations,"sales_order","sales_invoice","fulfils",true); bypassed=b&&!o; return q&&(o||b)&&Edge(definition,documents,allocations,"sales_invoice","customer_payment","settles",false); }
        if(definition.Family=="order-to-cash"){ bool o=Edge(definition,documents,allocations,"sales_order","delivery","fulfils",false)&&Edge(definition,documents,allocations,"delivery","sales_invoice","fulfils",false),b=Edge(definition,documents,allocations,"sales_order","sales_invoice","fulfils",true); bypassed=b&&!o; return (o||b)&&Edge(definition,documents,allocations,"sales_invoice","customer_payment","settles",false); }
        if(definition.Family=="purchase-to-pay"){ bool o=Edge(definition,documents,allocations,"purchase_order","receipt","fulfils",false)&&Edge(definition,documents,allocations,"receipt","purchase_invoice","fulfils",false),b=Edge(definition,documents,allocations,"purchase_order","purchase_invoice","fulfils",true); bypassed=b&&!o; return (o||b)&&Edge(definition,documents,allocations,"purchase_invoice","supplier_payment","settles",false); }
        if(definition.Family=="assembly-bom") return Edge(definition,documents,allocations,"bom","assembly","produces",false);
        // Either a tax document or a sales invoice may support the e-invoice, matching the
        // tax_source stage in MissingStages.
        if(definition.Family=="tax-e-invoice") return Edge(definition,documents,allocations,"tax_document","e_invoice","supports",false)||Edge(definition,documents,allocations,"sales_invoice","e_invoice","supports",false);
        // Stock variants need no links: the path is complete once a document of the single
        // required stage exists, such as stock_transfer for the transfer variant.
        if(definition.Family=="stock") return HasType(documents,definition.RequiredStages[0]);
        return false;
    }
    internal static IList<string> MissingStages(OntologyWorkflowDefinition definition,IList<OntologyWorkflowDocumentSnapshot> documents){
        List<string> m=new List<string>();
        // tax_source is satisfied by either a tax_document or a sales_invoice, while every other
        // stage needs a document of exactly that type. Stage order is kept, and an empty document
        // list reports every stage as missing.
        foreach(string stage in definition.RequiredStages) if(stage=="tax_source"){ if(!HasAny(documents,new[]{"tax_document","sales_invoice"}))m.Add(stage); } else if(!HasType(documents,stage))m.Add(stage);
        return m;
    }
    /// <summary>
    /// Scans every payload of every allocation snapshot and resolves both ends by id among the
    /// given documents. Links to documents outside that set are skipped. A match needs the resolved
    /// types and the link type to equal the requested ones, and the definition must allow that
    /// transition with the same bypass flag. Asking with bypass false therefore never accepts a
    /// bypass edge.
    /// </summary>
    private static bool Edge(OntologyWorkflowDefinition definition,IList<OntologyWorkflowDocumentSnapshot> documents,IList<OntologyWorkflowAllocationSnapshot> allocations,string sourceType,string targetType,string linkType,bool bypass){
        foreach(OntologyWorkflowAllocationSnapshot a in allocations)
            foreach(OntologyWorkflowAllocation k in a.Payloads){
                OntologyWorkflowDocumentSnapshot source=Find(documents,k.SourceDocumentId),target=Find(documents,k.TargetDocumentId);
                if(source==null||target==null)continue;
                // Document types are read only from each snapshot's Selected payload.
                bool byp; if(OntologyWorkflowText.Normal(source.Selected.DocumentType)==sourceType&&OntologyWorkflowText.Normal(target.Selected.DocumentType)==targetType&&OntologyWorkflowText.Normal(k.LinkType)==linkType&&definition.Allows(sourceType,targetType,linkType,out byp)&&byp==bypass)return true;
            }
        return false;
    }
    /// <summary>
    /// The id match is ordinal and case-sensitive. The first document with a given id wins, so a
    /// later duplicate is never found.
    /// </summary>
    private static OntologyWorkflowDocumentSnapshot Find(IList<OntologyWorkflowDocumentSnapshot> documents,string id){ foreach(OntologyWorkflowDocumentSnapshot v in documents)if(string.Equals(v.Selected.DocumentId,id,StringComparison.Ordinal))return v; return null; }
    private static bool HasType(IList<OntologyWorkflowDocumentSnapshot> values,string type){ foreach(OntologyWorkflowDocumentSnapshot v in values)if(OntologyWorkflowText.Normal(v.Selected.DocumentType)==type)return true; return false; }
    private static bool HasAny(IList<OntologyWorkflowDocumentSnapshot> values,string[] types){ foreach(string t in types)if(HasType(values,t))return true; return false; }
    /// <summary>
    /// Project returns its matches in the order the definitions are added here. Every type, stage
    /// and link is written trimmed and lower-case, which the comparisons in Allows and ContainsType
    /// depend on.
    /// </summary>
    private static IList<OntologyWorkflowDefinition> Build(){
        List<OntologyWorkflowDefinition> r=new List<OntologyWorkflowDefinition>();
        r.Add(Definition("quotation-to-cash","quotation-to-cash",30,new[]{"quotation","sales_order","delivery","sales_invoice","customer_payment","sales_credit","sales_return"},new[]{"quotation","sales_order","delivery","sales_invoice","customer_payment"},SalesTransitions(true)));
        r.Add(Definition("order-to-cash","order-to-cash",30,new[]{"sales_order","delivery","sales_invoice","customer_payment","sales_credit","sales_return"},new[]{"sales_order","delivery","sales_invoice","customer_payment"},SalesTransitions(false)));
        r.Add(Definition("purchase-to-pay","purchase-to-pay",30,new[]{"purchase_order","receipt","purchase_invoice","supplier_payment","purchase_return"},new[]{"purchase_order","receipt","purchase_invoice","supplier_payment"},new[]{T("purchase_order","receipt","fulfils",false),T("receipt","purchase_invoice","fulfils",false),T("purchase_order","purchase_invoice","fulfils",true),T("purchase_invoice","supplier_payment","settles",false),T("purchase_invoice","purchase_return","returned_against",false)}));
        r.Add(Definition("stock","transfer",7,new[]{"stock_transfer","stock_movement"},new[]{"stock_transfer"},new[]{T("stock_transfer","stock_movement","caused_stock_movement",false)}));
        r.Add(Definition("stock","adjustment",7,new[]{"stock_adjustment","stock_movement"},new[]{"stock_adjustment"},new[]{T("stock_adjustment","stock_movement","caused_stock_movement",false)}));
        r.Add(Definition("stock","stock-movement",7,new[]{"stock_movement","stock_issue","stock_receive"},new[]{"stock_movement"},new OntologyWorkflowTransition[0]));
        r.Add(Definition("assembly-bom","assembly-bom",14,new[]{"bom","assembly"},new[]{"bom","assembly"},new[]{T("bom","assembly","produces",false)}));
        r.Add(Definition("tax-e-invoice","tax-e-invoice",3,new[]{"tax_document","sales_invoice","e_invoice"},new[]{"tax_source","e_invoice"},new[]{T("tax_document","e_invoice","supports",false),T("sales_invoice","e_invoice","supports",false)}));
        return r;
    }
    /// <summary>
    /// Both sales families share this set, and only quotation-to-cash adds the
    /// quotation-to-sales_order edge. The credit and return edges are allowed, but PathComplete
    /// checks neither of them.
    /// </summary>
    private static OntologyWorkflowTransition[] SalesTransitions(bool quotation){ List<OntologyWorkflowTransition> t=new List<OntologyWorkflowTransition>(); if(quotation)t.Add(T("quotation","sales_order","fulfils",false)); t.Add(T("sales_order","delivery","fulfils",false));t.Add(T("delivery","sales_invoice","fulfils",false));t.Add(T("sales_order","sales_invoice","fulfils",true));t.Add(T("sales_invoice","customer_payment","settles",false));t.Add(T("sales_invoice","sales_credit","returned_against",false));t.Add(T("sales_invoice","sales_return","returned_against",false)); return t.ToArray(); }
    /// <summary>
    /// The arrays are copied into new lists for each definition.
    /// </summary>
    private static OntologyWorkflowDefinition Definition(string family,string variant,int stalled,string[] types,string[] stages,OntologyWorkflowTransition[] transitions){ return new OntologyWorkflowDefinition{Family=family,Variant=variant,StalledAfterDays=stalled,DocumentTypes=new List<string>(types),RequiredStages=new List<string>(stages),Transitions=new List<OntologyWorkflowTransition>(transitions)}; }
    private static OntologyWorkflowTransition T(string source,string target,string link,bool bypass){return new OntologyWorkflowTransition{SourceType=source,TargetType=target,LinkType=link,IsBypass=bypass};}
}
internal sealed class OntologyWorkflowDocumentSnapshot {
    /// <summary>
    /// Selected is the payload that every id and type check in OntologyWorkflowDefinitions reads.
    /// </summary>
    internal OntologyWorkflowDocument Selected; internal IList<OntologyWorkflowDocument> Payloads; internal IList<string> EvidenceIds; internal bool Conflict;
    internal DateTime EffectiveFromUtc,EffectiveUntilUtc,FirstObservedUtc,LastObservedUtc;
}
internal sealed class OntologyWorkflowAllocationSnapshot {
    internal string CompanyId,AllocationId; internal IList<OntologyWorkflowAllocation> Payloads; internal IList<string> EvidenceIds; internal bool Conflict;
    internal DateTime EffectiveFromUtc,EffectiveUntilUtc,FirstObservedUtc,LastObservedUtc;
}
internal static class OntologyWorkflowText {
    /// <summary>
    /// Null becomes empty, and the rest is trimmed and lower-cased with the invariant culture, so "
    /// Sales_Order " equals "sales_order".
    /// </summary>
    internal static string Normal(string value){return (value??"").Trim().ToLowerInvariant();}
    internal static bool Same(string left,string right){return string.Equals(Normal(left),Normal(right),StringComparison.Ordinal);}
    /// <summary>
    /// ToUniversalTime treats a value of kind Unspecified as local time. The result is written in
    /// the round-trip "o" format.
    /// </summary>
    internal static string Utc(DateTime value){return value.ToUniversalTime().ToString("o",System.Globalization.CultureInfo.InvariantCulture);}
    /// <summary>
    /// Null becomes an empty string. The invariant culture keeps the decimal separator a period
    /// whatever the machine's locale.
    /// </summary>
    internal static string Decimal(decimal? value){return value.HasValue?value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture):"";}
    internal static void Require(string value,string name){if(string.IsNullOrWhiteSpace(value))throw new ArgumentException("A non-empty value is required.",name);}
    /// <summary>
    /// Drops null and whitespace entries, trims the rest, removes duplicates and returns them in
    /// ordinal order, and null input gives an empty list. For example, [" b", "a", "b", ""] gives
    /// ["a", "b"].
    /// </summary>
    internal static IList<string> Sorted(IList<string> values){SortedDictionary<string,bool> set=new SortedDictionary<string,bool>(StringComparer.Ordinal);if(values!=null)foreach(string v in values)if(!string.IsNullOrWhiteSpace(v))set[v.Trim()]=true;return new List<string>(set.Keys);}
    /// <summary>
    /// Appends values exactly as given, keeping duplicates, nulls and order, and does nothing when
    /// values is null.
    /// </summary>
    internal static void Append(IList<string> target,IList<string> values){if(values!=null)foreach(string v in values)target.Add(v);}
}
