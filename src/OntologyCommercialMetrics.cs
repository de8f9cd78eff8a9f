/*
 * Builds a fixed catalogue of commercial metric definitions for the supplier, customer, item, BOM,
 * sales and purchase domains. It also turns one caller input into a list of metric values sorted
 * by code. Definitions gathers each domain's entries through Add and sorts them, and
 * RegisterDefinitions hands that list to OntologyMetricEngine. Calculate validates the input and
 * parses its UTC timestamps. It normalizes the facts once, asks CommercialMetricCalculator for a
 * raw result per definition, and wraps each result with coverage, confidence, evidence status and
 * an attribute map. No state is held between calls, because the definition list is rebuilt each
 * time it is needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelroNex;
/// <summary>
/// Holds only constants and static methods. Definitions, RegisterDefinitions and Calculate all work
/// from the same Add-built list, so a metric added to one domain method shows up in registration
/// and calculation alike.
/// </summary>
internal static class OntologyCommercialMetrics {
    /// <summary>
    /// Each domain constant becomes FormulaVersion on that domain's definitions and
    /// CalculationVersion on its computed values. Registration is keyed on code plus version, so
    /// changing one of these strings makes RegisterDefinitions register every metric of that domain
    /// again under the new pair.
    /// </summary>
    public const string SupplierVersion = "supplier-commercial-v7";
    public const string CustomerVersion = "customer-commercial-v7";
    public const string ItemVersion = "item-commercial-v7";
    public const string BomVersion = "bom-commercial-v7";
    public const string SalesVersion = "sales-commercial-v7";
    public const string PurchaseVersion = "purchase-commercial-v8";
    /// <summary>
    /// Builds a new list on every call, so callers may change what they get back without affecting
    /// later calls. The order of the domain Add calls does not matter: the final sort orders
    /// entries ordinally by metric code and falls back to FormulaVersion only when two codes are
    /// equal.
    /// </summary>
    public static IList<OntologyMetricDefinition> Definitions(){var v=new List<OntologyMetricDefinition>();AddSupplierDefinitions(v);AddCustomerDefinitions(v);AddItemDefinitions(v);AddBomDefinitions(v);AddSalesDefinitions(v);AddPurchaseDefinitions(v);v.Sort(CompareDefinitions);return v;}
    /// <summary>
    /// Registers only the code-and-version pairs the engine does not already report as registered.
    /// A repeated call therefore skips pairs that an earlier call added, as long as IsRegistered
    /// reflects earlier Register calls.
    /// </summary>
    public static void RegisterDefinitions(){foreach(var d in Definitions())if(!OntologyMetricEngine.IsRegistered(d.MetricCode,d.FormulaVersion))OntologyMetricEngine.Register(d);}
    /// <summary>
    /// Produces one OntologyMetricValue per definition, including metrics with no value, which come
    /// back marked unavailable rather than being dropped. The whole call fails fast with an
    /// argument exception before any metric is computed if the input is incomplete.
    /// </summary>
    public static IList<OntologyMetricValue> Calculate(OntologyCommercialInput input){
        // RequireText rejects null, empty and whitespace-only strings. PeriodStartUtc and
        // PeriodEndUtc are not checked here, so their validation rests entirely on the Utc parse
        // below.
        if(input==null)throw new ArgumentNullException("input");RequireText(input.CompanyId,"input.CompanyId");RequireText(input.EntityScope,"input.EntityScope");
        // BaseCurrency and BaseUom are only required to be non-blank here; nothing in this method
        // converts with them. The definitions state that no FX rate or unit conversion is
        // inferred.
        RequireText(input.BaseCurrency,"input.BaseCurrency");RequireText(input.BaseUom,"input.BaseUom");RequireText(input.AsOfUtc,"input.AsOfUtc");RequireText(input.ObservedUtc,"input.ObservedUtc");RequireText(input.RefreshRunId,"input.RefreshRunId");
        // Requiring a value of at least 1 means the expected sample size computed in the loop is
        // never below 1. For example, a caller value of 0 is rejected here instead of producing a
        // zero denominator later.
        if(input.ExpectedSampleSize<=0)throw new ArgumentOutOfRangeException("input.ExpectedSampleSize");
        // All four timestamps are parsed once, before the loop, so every metric sees identical
        // period bounds and as-of time. Any parse failure stops the call with the parameter name
        // passed alongside.
        var period=CommercialMetricCalculator.Utc(input.PeriodStartUtc,"input.PeriodStartUtc");var end=CommercialMetricCalculator.Utc(input.PeriodEndUtc,"input.PeriodEndUtc");var asOf=CommercialMetricCalculator.Utc(input.AsOfUtc,"input.AsOfUtc");var observed=CommercialMetricCalculator.Utc(input.ObservedUtc,"input.ObservedUtc");
        // An end equal to the start is accepted, so a zero-length period is allowed; only an end
        // strictly earlier than the start is rejected.
        if(end<period)throw new ArgumentException("Metric period end precedes period start.","input");
        // Normalization happens once, and its result is shared by every metric calculation
        // together with the raw input. The per-metric calls therefore do not each repeat that
        // work.
        var facts=CommercialMetricCalculator.NormalizeFacts(input);var values=new List<OntologyMetricValue>();
        // Definitions is rebuilt here rather than reused from registration, so the values always
        // follow the same sorted definition list that RegisterDefinitions would register.
        foreach(var d in Definitions()){
            // Dispatch is by metric code alone. Period start, end and as-of are passed explicitly,
            // matching the definitions' rule that formulas never read the current clock.
            var result=CommercialMetricCalculator.Calculate(d.MetricCode,input,facts,period,end,asOf);
            // A negative sample size from the calculator is clamped to 0. The expected size is the
            // larger of the caller's value and the calculator's optional hint; a missing hint
            // counts as 0, so the caller's value wins. For example, caller 10 and hint 25 gives
            // 25, while caller 10 and no hint gives 10.
            var sample=Math.Max(0,result.SampleSize);var expected=Math.Max(input.ExpectedSampleSize,result.ExpectedSampleSize.GetValueOrDefault());
            var coverage=OntologyMath.Coverage(sample,expected);
            // Weights the source by the definition's status: exact gives 1.0, estimated gives
            // 0.70, and any other status, such as calculated, gives 0.95.
            var sourceClassification=d.ResultStatus=="exact"?1.0:d.ResultStatus=="estimated"?0.70:0.95;
            // Confidence is forced to 0.0 when the metric has no value, whatever its sample or
            // coverage. Otherwise it combines sample, coverage, a fixed 1.0 factor and the source
            // weight above.
            var confidence=result.Value.HasValue?OntologyMath.Confidence(sample,coverage,1.0,sourceClassification):0.0;
            // Precedence is: no value gives unavailable; coverage below 1.0 gives partial whatever
            // the status; otherwise exact maps to verified, estimated to provisional, and anything
            // else to reconciled. For example, a calculated metric with full coverage ends up
            // reconciled, while the same metric at coverage 0.8 is partial.
            var evidenceStatus=result.Value.HasValue?(coverage<1.0?"partial":d.ResultStatus=="exact"?"verified":d.ResultStatus=="estimated"?"provisional":"reconciled"):"unavailable";
            // Evidence ids come only from the facts the calculator reports it used for this
            // metric, not from all normalized facts.
            var evidenceIds=CommercialMetricCalculator.EvidenceIds(result.Facts);
            // The attribute map uses ordinal key ordering, so its iteration order is stable across
            // runs and cultures. The formula text is copied from the definition's Definition map,
            // and resultClassification switches to unavailable when there is no value. The
            // top-level Status field below keeps the definition's status either way.
            var attributes=new SortedDictionary<string,Object>(StringComparer.Ordinal){{"evidenceIds",evidenceIds},{"expectedSampleSize",expected},{"formula",Convert.ToString(d.Definition["formula"],CultureInfo.InvariantCulture)},{"grain",d.Grain},{"observedUtc",observed.ToString("o",CultureInfo.InvariantCulture)},{"refreshRunId",input.RefreshRunId},{"resultClassification",result.Value.HasValue?d.ResultStatus:"unavailable"}};
            // The reason is attached only when it holds visible text, so a blank reason leaves no
            // key at all rather than an empty one.
            if(!String.IsNullOrWhiteSpace(result.Reason))attributes["reason"]=result.Reason;
            // The date is written in round-trip "o" format with the invariant culture, the same
            // format used for observedUtc, so both parse back exactly.
            if(result.DateUtc.HasValue)attributes["dateUtc"]=result.DateUtc.Value.ToString("o",CultureInfo.InvariantCulture);
            // Calculator attributes are copied last and overwrite any key set above, including
            // formula, reason or resultClassification, whenever the calculator reports the same
            // key.
            foreach(var attribute in result.Attributes)attributes[attribute.Key]=attribute.Value;
            // Status always carries the definition's status even for unavailable values. The
            // evidence query escapes company and scope with Uri.EscapeDataString, so characters
            // such as '&' or spaces in those ids cannot break the query string.
            values.Add(new OntologyMetricValue{MetricCode=d.MetricCode,CompanyId=input.CompanyId,EntityScope=input.EntityScope,PeriodStartUtc=period,PeriodEndUtc=end,AsOfUtc=asOf,Value=result.Value,Unit=d.Unit,CalculationVersion=d.FormulaVersion,SampleSize=sample,Coverage=coverage,Confidence=confidence,Status=d.ResultStatus,EvidenceStatus=evidenceStatus,EvidenceQuery="local://ontology/commercial/"+d.MetricCode+"?companyId="+Uri.EscapeDataString(input.CompanyId)+"&scope="+Uri.EscapeDataString(input.EntityScope),Attributes=attributes});
        }
        // Sorts by metric code only; since each definition produces exactly one value, this
        // matches the definition order unless two definitions share a code.
        values.Sort(CompareMetricValues);return values;
    }
    /// <summary>
    /// Every supplier metric uses the same grain and SupplierVersion; the unit column ("count",
    /// "ratio", "days", "base-currency") is the only thing distinguishing how each value should be
    /// read.
    /// </summary>
    static void AddSupplierDefinitions(IList<OntologyMetricDefinition> values){
        // Only active_count and purchase_value are exact here, so they alone get a source weight
        // of 1.0 and can reach the verified evidence status. The other supplier metrics are
        // calculated and top out at reconciled.
        Add(values,"supplier.active_count","count","exact",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","distinct active supplier ids");Add(values,"supplier.purchase_value","base-currency","exact",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","signed linked purchase base amount");
        Add(values,"supplier.purchase_concentration","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","largest supplier signed spend / total signed spend");
        Add(values,"supplier.item_dependency","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","largest supplier share at item and comparable unit/currency grain");
        Add(values,"supplier.single_source_exposure","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","items with one observed supplier / observed items");
        Add(values,"supplier.first_receipt_lead_time_p50","days","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","P50(first verified linked accepted GRN date - order date)");
        Add(values,"supplier.complete_receipt_lead_time_p50","days","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","P50(first date cumulative verified linked GRN less returns reaches net ordered quantity - order date)");
        // The P80 and P90 lead times are described over complete receipt lead time, the same
        // series as the complete-receipt P50, not over first-receipt lead time.
        Add(values,"supplier.lead_time_p80","days","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","P80 complete receipt lead time");
        Add(values,"supplier.lead_time_p90","days","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","P90 complete receipt lead time");
        Add(values,"supplier.lead_time_variability","days","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","median absolute deviation of complete receipt lead time");
        Add(values,"supplier.promised_on_time_rate","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","receipts completed on/before supplied promise date / receipts with promise date");
        Add(values,"supplier.fill_rate","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","derived verified linked normalized GRN base quantity less linked returns / normalized net ordered base quantity");
        Add(values,"supplier.partial_receipt_rate","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","partially fulfilled linked purchase lines / linked purchase lines");
        Add(values,"supplier.purchase_price_change_30d","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","quantity-weighted normalized unit cost in latest 30d vs prior 30d");
        Add(values,"supplier.purchase_price_change_90d","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","quantity-weighted normalized unit cost in latest 90d vs prior 90d");
        Add(values,"supplier.purchase_price_change_180d","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","quantity-weighted normalized unit cost in latest 180d vs prior 180d");
        Add(values,"supplier.price_volatility","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","MAD(normalized unit cost) / median(normalized unit cost)");
        Add(values,"supplier.po_grn_quantity_variance","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","ordered less cancellation less accepted plus linked returns / ordered less cancellation");
        Add(values,"supplier.grn_invoice_price_variance","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","quantity-weighted invoice vs receipt normalized unit cost variance");
        Add(values,"supplier.return_rate","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","absolute linked signed return base quantity / received base quantity");
        Add(values,"supplier.credit_note_rate","ratio","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","absolute linked signed supplier credit base amount / purchase base amount");
        Add(values,"supplier.actual_payment_days","days","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","P50(payment date - invoice date)");
        Add(values,"supplier.term_variance","days","calculated",SupplierVersion,"company/supplier/item/base-uom/base-currency/location","P50(actual payment days - supplied invoice term days)");
    }
    /// <summary>
    /// Customer metrics mix all three statuses. Gross margin, overdue ratio and credit-limit
    /// utilization are exact, while contribution margin, expected next order date and churn risk
    /// are estimated and so receive the lower 0.70 source weight.
    /// </summary>
    static void AddCustomerDefinitions(IList<OntologyMetricDefinition> values){
        Add(values,"customer.active_count","count","exact",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","distinct active customer ids");Add(values,"customer.revenue","base-currency","exact",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","signed net sales, linked returns, and linked credits");
        Add(values,"customer.revenue_growth","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","latest half-period signed net revenue vs prior half-period");
        Add(values,"customer.gross_margin","ratio","exact",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","signed revenue less verified reconciled actual COGS / signed revenue");
        Add(values,"customer.contribution_margin_estimate","ratio","estimated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","signed revenue less explicitly supplied estimated attributable cost / signed revenue");
        Add(values,"customer.purchase_frequency","orders-per-30-days","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","distinct sales orders / effective period days through as-of * 30");
        Add(values,"customer.median_reorder_interval","days","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","P50 positive interval within one scoped customer-item order series");
        // The unit "days-since-1970" means the value is a date encoded as a day count rather than
        // a duration, unlike the neighbouring "days" metrics.
        Add(values,"customer.expected_next_order_date","days-since-1970","estimated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","last customer-item order date + median reorder interval");
        // The delay is floored at zero, so a customer whose expected next order date is still
        // after the as-of date reports 0 rather than a negative number.
        Add(values,"customer.reorder_delay_days","days","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","max(0, as-of date - expected next order date)");
        Add(values,"customer.churn_risk","ratio","estimated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","bounded missed-cycle delay / historical median reorder interval");
        Add(values,"customer.average_order_value","base-currency","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","signed net revenue / distinct sales invoices");
        Add(values,"customer.product_mix_change","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","half L1 distance between prior and latest item revenue shares");
        Add(values,"customer.discount_rate","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","line discount base amount / gross pre-discount base amount");
        Add(values,"customer.price_variance","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","MAD(normalized selling unit price) / median(normalized selling unit price)");
        Add(values,"customer.return_rate","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","absolute linked signed return base amount / gross sale base amount");
        Add(values,"customer.credit_note_rate","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","absolute linked signed customer credit base amount / gross sale base amount");
        Add(values,"customer.quotation_conversion","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","verified converted quotations / quotations");
        Add(values,"customer.sales_order_completion","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","net fulfilled base quantity / ordered less verified cancellation");
        Add(values,"customer.average_payment_days","days","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","mean supplied payment date - invoice date");
        Add(values,"customer.overdue_ratio","ratio","exact",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","overdue open amount / total open amount");
        Add(values,"customer.credit_limit_utilization","ratio","exact",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","open amount / supplied credit limit");
        Add(values,"customer.collection_deterioration","days","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","latest half-period average payment days - prior half-period average");
        Add(values,"customer.concentration","ratio","calculated",CustomerVersion,"company/customer/item-or-category/base-uom/base-currency","largest customer signed revenue / total signed revenue");
    }
    /// <summary>
    /// Item metrics share one grain that includes location; several of them state explicit
    /// unavailable conditions in their formula text, which Calculate surfaces through the
    /// unavailable evidence status.
    /// </summary>
    static void AddItemDefinitions(IList<OntologyMetricDefinition> values){
        Add(values,"item.sales_quantity","base-uom","exact",ItemVersion,"company/item/base-uom/base-currency/location","signed net sale and linked return base quantity");Add(values,"item.sales_value","base-currency","exact",ItemVersion,"company/item/base-uom/base-currency/location","signed net sale, linked return, and linked credit base amount");
        Add(values,"item.demand_velocity","base-uom-per-day","calculated",ItemVersion,"company/item/base-uom/base-currency/location","signed demand base quantity / effective period days through as-of");
        Add(values,"item.demand_variability","base-uom","calculated",ItemVersion,"company/item/base-uom/base-currency/location","MAD of daily signed demand totals including zero-demand observed days");
        Add(values,"item.seasonality_strength","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","bounded range of monthly demand totals / maximum monthly demand");
        Add(values,"item.purchase_cost","base-currency-per-base-uom","calculated",ItemVersion,"company/item/base-uom/base-currency/location","quantity-weighted normalized purchase unit cost");
        Add(values,"item.cost_change","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","latest half-period weighted normalized cost vs prior half-period");
        Add(values,"item.cost_volatility","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","MAD(normalized purchase unit cost) / median(normalized purchase unit cost)");
        Add(values,"item.selling_price","base-currency-per-base-uom","calculated",ItemVersion,"company/item/base-uom/base-currency/location","quantity-weighted normalized selling unit price");
        Add(values,"item.price_change","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","latest half-period weighted normalized price vs prior half-period");
        Add(values,"item.price_cost_lag","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","max(0, normalized cost change - normalized selling price change)");
        Add(values,"item.gross_margin","ratio","exact",ItemVersion,"company/item/base-uom/base-currency/location","signed sales less verified reconciled actual COGS / signed sales");
        Add(values,"item.margin_erosion","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","prior half-period exact gross margin - latest half-period exact gross margin");
        // Three stock metrics are registered on one line: stock on hand and committed stock are
        // exact, while available stock is calculated from them and so gets the 0.95 weight.
        Add(values,"item.stock_on_hand","base-uom","exact",ItemVersion,"company/item/base-uom/base-currency/location","latest location stock snapshots summed once");Add(values,"item.available_stock","base-uom","calculated",ItemVersion,"company/item/base-uom/base-currency/location","latest usable stock on hand - committed stock");Add(values,"item.committed_stock","base-uom","exact",ItemVersion,"company/item/base-uom/base-currency/location","latest location committed quantity summed once");
        Add(values,"item.incoming_stock","base-uom","exact",ItemVersion,"company/item/base-uom/base-currency/location","open comparable incoming supply due after as-of");
        // The formula text records that a cover figure with no stockout inside the forecast
        // horizon is withheld, because it would only be a lower bound.
        Add(values,"item.stock_cover_days","days","estimated",ItemVersion,"company/item/base-uom/base-currency/location","calendar-day depletion to stockout; unavailable when no stockout occurs within the explicit forecast horizon because observed cover is only a lower bound");
        Add(values,"item.expected_stockout_date","days-since-1970","estimated",ItemVersion,"company/item/base-uom/base-currency/location","first deterministic projected day cumulative demand exceeds usable stock plus due supply");
        // This line registers six item metrics. The slow-moving and non-moving values differ only
        // in their last-sale age threshold, 90 days versus 180 days.
        Add(values,"item.reorder_point_suggestion","base-uom","estimated",ItemVersion,"company/item/base-uom/base-currency/location","lead-time dated demand plus MAD safety quantity; unavailable without a complete forecast through observed lead time");Add(values,"item.excess_stock_quantity","base-uom","estimated",ItemVersion,"company/item/base-uom/base-currency/location","max(0, available plus incoming - explicit forecast demand horizon)");Add(values,"item.excess_stock_value","base-currency","estimated",ItemVersion,"company/item/base-uom/base-currency/location","excess stock quantity * verified latest actual unit cost");Add(values,"item.slow_moving_value","base-currency","calculated",ItemVersion,"company/item/base-uom/base-currency/location","verified stock value with last sale older than 90 days");Add(values,"item.non_moving_value","base-currency","calculated",ItemVersion,"company/item/base-uom/base-currency/location","verified stock value with last sale older than 180 days");
        Add(values,"item.inventory_turnover","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","verified actual COGS annualized over effective period through as-of / latest verified inventory value");
        Add(values,"item.gmroi","ratio","exact",ItemVersion,"company/item/base-uom/base-currency/location","verified actual gross margin amount / latest verified inventory value");
        Add(values,"item.location_imbalance","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","after complete authoritative base-quantity validation, sum absolute location stock deviation from equal share / total stock; unavailable on rejected quantity evidence");
        Add(values,"item.negative_stock_frequency","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","negative stock observations / stock observations");
        Add(values,"item.adjustment_frequency","events-per-30-days","calculated",ItemVersion,"company/item/base-uom/base-currency/location","stock adjustment events / effective period days through as-of * 30");
        Add(values,"item.writeoff_rate","ratio","calculated",ItemVersion,"company/item/base-uom/base-currency/location","absolute signed write-off base quantity / positive net issued or sold base quantity");
    }
    /// <summary>
    /// BOM metrics carry their own grain, which names finished item and component. Several formulas
    /// declare the value unavailable on cycles, ambiguous roots or unknown component quantities
    /// instead of returning a partial figure.
    /// </summary>
    static void AddBomDefinitions(IList<OntologyMetricDefinition> values){
        Add(values,"bom.effective_finished_item_cost","base-currency-per-base-uom","exact",BomVersion,"company/finished-item/component/base-uom/base-currency","recursive unique-root scoped sum of authoritative normalized nested base quantities * verified component cost; cycles or ambiguous roots unavailable");
        Add(values,"bom.component_cost_contribution","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","largest verified component extended cost / effective finished-item cost");
        Add(values,"bom.component_cost_change_contribution","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","largest absolute component extended cost change / total absolute component cost change");
        // Despite the "days" in the code, the unit is production-runs, so the value counts runs
        // the scarcest component can cover, not calendar days.
        Add(values,"bom.component_stock_cover_days","production-runs","estimated",BomVersion,"company/finished-item/component/base-uom/base-currency","minimum normalized component stock / normalized requirement across every required active component; unavailable if any component is unknown");
        Add(values,"bom.single_supplier_component_exposure","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","active components with exactly one observed supplier / active components");
        Add(values,"bom.substitute_supplier_availability","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","active components with supplied alternate supplier evidence / active components");
        Add(values,"bom.assembly_yield","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","actual assembled output / planned output");
        Add(values,"bom.assembly_quantity_variance","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","actual component usage - standard component usage / standard usage");
        Add(values,"bom.disassembly_rate","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","disassembled finished quantity / assembled finished quantity");
        Add(values,"bom.writeoff_rate","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","assembly write-off quantity / actual component usage");
        Add(values,"bom.finished_item_margin","ratio","exact",BomVersion,"company/finished-item/component/base-uom/base-currency","comparable finished-item selling price - verified effective BOM cost / selling price");
        Add(values,"bom.price_cost_lag","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","max(0, effective BOM cost change - finished-item selling price change)");
        Add(values,"bom.production_blocked_component_count","count","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","active components below normalized planned production requirement; unavailable if any required active component quantity is unknown");
        Add(values,"bom.inactive_or_missing_component_count","count","exact",BomVersion,"company/finished-item/component/base-uom/base-currency","inactive or blank component ids in the effective BOM");
        Add(values,"bom.purchase_assembly_mix","ratio","calculated",BomVersion,"company/finished-item/component/base-uom/base-currency","purchased finished quantity / purchased plus assembled finished quantity");
        Add(values,"bom.missing_component_cost_count","count","exact",BomVersion,"company/finished-item/component/base-uom/base-currency","components without verified comparable actual normalized cost");
        // The boolean unit is encoded numerically: 1 when the parent-component graph has a cycle,
        // otherwise 0.
        Add(values,"bom.cycle_detected","boolean","exact",BomVersion,"company/finished-item/component/base-uom/base-currency","1 when directed parent-component graph contains a cycle, otherwise 0");
    }
    /// <summary>
    /// Sales metrics add project to the grain. The mix metrics each report the largest single
    /// share, so a value of 1.0 means all net revenue falls to one customer, item or project.
    /// </summary>
    static void AddSalesDefinitions(IList<OntologyMetricDefinition> values){
        Add(values,"sales.net_revenue","base-currency","exact",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","signed sales, linked returns, and linked credits");
        Add(values,"sales.growth","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","latest half-period net revenue vs prior half-period");
        Add(values,"sales.average_order_value","base-currency","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","net revenue / distinct invoices");
        Add(values,"sales.quantity","base-uom","exact",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","signed sold and linked returned base quantity");
        Add(values,"sales.discount_rate","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","discount base amount / gross pre-discount base amount");
        Add(values,"sales.return_rate","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","absolute linked return base amount / gross sale base amount");
        Add(values,"sales.quotation_conversion","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","verified converted quotations / quotations");
        Add(values,"sales.order_fulfillment_rate","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","fulfilled quantity / ordered less verified cancellation");
        Add(values,"sales.delivery_to_invoice_delay","days","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","P50(invoice date - linked delivery date)");
        Add(values,"sales.unbilled_delivery_value","base-currency","exact",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","sum verified linked delivery base amount * remaining normalized uninvoiced quantity / delivered base quantity over comparable deliveries; rejected quantity evidence yields explicit partial coverage or unavailable");
        Add(values,"sales.customer_mix","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","largest customer net revenue share");
        Add(values,"sales.item_mix","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","largest item net revenue share");
        Add(values,"sales.project_mix","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","largest project net revenue share");
        Add(values,"sales.concentration","ratio","calculated",SalesVersion,"company/sales/customer/item/project/base-uom/base-currency","largest customer net revenue / total net revenue");
    }
    /// <summary>
    /// Purchase metrics use PurchaseVersion, so registration and values for this domain are keyed
    /// on that version string rather than the one shared by the other domains.
    /// </summary>
    static void AddPurchaseDefinitions(IList<OntologyMetricDefinition> values){
        Add(values,"purchase.spend","base-currency","exact",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","signed purchase, linked return, and linked credit base amount");
        Add(values,"purchase.growth","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","latest half-period net spend vs prior half-period");
        Add(values,"purchase.po_coverage","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","purchase invoices with verified PO link / purchase invoices");
        Add(values,"purchase.direct_invoice_rate","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","purchase invoices with no PO and authoritative zero/no receipt / invoices with authoritative receipt evidence");
        Add(values,"purchase.grn_coverage","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","purchase invoices with verified receipt link or positive authoritative accepted quantity backed by verified link authority / invoices with authoritative receipt evidence");
        Add(values,"purchase.receipt_completion_rate","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","comparable linked net accepted quantity / ordered less verified cancellation with explicit partial coverage for rejected or unlinked lines");
        Add(values,"purchase.uninvoiced_receipt_value","base-currency","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","verified linked net accepted GRN less invoiced quantity * comparable normalized unit cost");
        Add(values,"purchase.supplier_mix","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","largest supplier net spend share");
        Add(values,"purchase.item_mix","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","largest item net spend share");
        Add(values,"purchase.project_mix","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","largest project net spend share");
        Add(values,"purchase.price_variance","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","quantity-weighted invoice vs receipt normalized unit cost variance");
        Add(values,"purchase.quantity_variance","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","ordered less cancellation less verified-linked accepted plus linked returns / ordered less cancellation");
        Add(values,"purchase.return_rate","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","absolute linked return base amount / gross purchase base amount");
        Add(values,"purchase.concentration","ratio","calculated",PurchaseVersion,"company/purchase/supplier/item/project/base-uom/base-currency","largest supplier net spend / total net spend");
    }
    /// <summary>
    /// Creates one definition and appends it; the caller's list is changed in place. Every
    /// definition gets MinimumSampleSize 1 and the same four-entry Definition map, with only the
    /// formula entry varying, which Calculate later reads back by the key "formula".
    /// </summary>
    static void Add(IList<OntologyMetricDefinition> values,string code,string unit,string resultStatus,string version,string grain,string formula){
        // The domain is the text before the first dot, so "supplier.fill_rate" gives "supplier". A
        // code without any dot makes IndexOf return -1, and Substring then throws
        // ArgumentOutOfRangeException.
        var domain=code.Substring(0,code.IndexOf('.'));
        // DisplayName replaces every dot with a space but leaves underscores, so
        // "supplier.fill_rate" becomes "supplier fill_rate". The required evidence is derived from
        // the domain, giving "local-supplier-fact" for that example.
        values.Add(new OntologyMetricDefinition{MetricCode=code,DisplayName=code.Replace('.', ' '),Grain=grain,Unit=unit,FormulaVersion=version,MinimumSampleSize=1,RequiredEvidence=new List<string>{"local-"+domain+"-fact"},ResultStatus=resultStatus,Definition=new SortedDictionary<string,Object>(StringComparer.Ordinal){{"asOfPolicy","caller-supplied UTC; formulas never read the current clock"},{"comparability","base currency and base UOM must be explicitly supplied; no FX or UOM is inferred"},{"formula",formula},{"signedEffects","verified returns, credits, cancellations, and reversals contribute once with signed net effect"}}});
    }
    /// <summary>
    /// Ordinal comparison keeps the order independent of the current culture. FormulaVersion breaks
    /// ties only when two definitions share a code.
    /// </summary>
    static int CompareDefinitions(OntologyMetricDefinition left,OntologyMetricDefinition right){var cmp=StringComparer.Ordinal.Compare(left.MetricCode,right.MetricCode);return cmp!=0?cmp:StringComparer.Ordinal.Compare(left.FormulaVersion,right.FormulaVersion);}    
    /// <summary>
    /// Compares codes only; values with equal codes keep no defined relative order, because
    /// List.Sort is not stable.
    /// </summary>
    static int CompareMetricValues(OntologyMetricValue left,OntologyMetricValue right){return StringComparer.Ordinal.Compare(left.MetricCode,right.MetricCode);}    
    /// <summary>
    /// Throws for null, empty or whitespace-only text, using the given name as the parameter name
    /// so the caller can see which field was missing.
    /// </summary>
    static void RequireText(String value,String parameterName){if(String.IsNullOrWhiteSpace(value))throw new ArgumentException("A non-empty value is required.",parameterName);}
}
/// <summary>
/// Carries one calculation request. The timestamps arrive as strings and are parsed in Calculate.
/// ExpectedSampleSize must be positive, and Facts is passed through NormalizeFacts before any
/// metric is computed.
/// </summary>
internal sealed class OntologyCommercialInput { public String CompanyId,EntityScope,BaseCurrency,BaseUom,PeriodStartUtc,PeriodEndUtc,AsOfUtc,ObservedUtc,RefreshRunId;public Int32 ExpectedSampleSize;public IList<OntologyCommercialFact> Facts; }
