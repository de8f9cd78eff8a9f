/*
 * Computes commercial metrics for suppliers, customers, items, bills of materials, sales and
 * purchases from a flat list of facts, each returned as a CommercialMetricResult. Calculate picks
 * a family method by the code's prefix. Each family method narrows the facts by entity scope, by
 * the as-of date and by the reporting period, then keeps only facts whose currency and unit of
 * measure match the input's base values, and finally runs one formula. Every result is built
 * through Value, Unavailable or QuantityEvidenceResult, so the value, sample size, evidence facts
 * and rejected-quantity counts are filled in the same way everywhere. Callers are expected to pass
 * facts already cleaned by NormalizeFacts, since Calculate does not drop cancelled or duplicate
 * facts itself. Fact dates are kept as strings and parsed as UTC each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TelroNex;

/// <summary>
/// Stateless static helper: the only field is the epoch constant, so all calls are independent and
/// share no mutable data.
/// </summary>
internal static class CommercialMetricCalculator
{
    /// <summary>
    /// Date-valued metrics (expected next order date, expected stockout date) are returned as
    /// fractional days since this instant, with the exact DateTime also placed on the result's
    /// DateUtc.
    /// </summary>
    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Dispatches on the ordinal prefix of the metric code; the prefixes do not overlap, so the
    /// order of the checks does not change which family runs. A null code makes StartsWith throw,
    /// and an unknown prefix gives an unavailable result with no evidence facts.
    /// </summary>
    public static CommercialMetricResult Calculate(
        string code,
        OntologyCommercialInput input,
        IList<OntologyCommercialFact> facts,
        DateTime periodStartUtc,
        DateTime periodEndUtc,
        DateTime asOfUtc)
    {
        if (code.StartsWith("supplier.", StringComparison.Ordinal)) return Supplier(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        if (code.StartsWith("customer.", StringComparison.Ordinal)) return Customer(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        if (code.StartsWith("item.", StringComparison.Ordinal)) return Item(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        // BOM metrics are cut only at the as-of date; the period bounds are not passed on and have
        // no effect on them.
        if (code.StartsWith("bom.", StringComparison.Ordinal)) return Bom(code, input, facts, asOfUtc);
        if (code.StartsWith("sales.", StringComparison.Ordinal)) return Sales(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        if (code.StartsWith("purchase.", StringComparison.Ordinal)) return Purchase(code, input, facts, periodStartUtc, periodEndUtc, asOfUtc);
        return Unavailable(new List<OntologyCommercialFact>(), "Unknown commercial metric code.");
    }

    /// <summary>
    /// Returns a new list holding the input facts minus null, cancelled, voided and reversed facts,
    /// facts of another company, and second or later facts sharing an economic-effect key. The copy
    /// is sorted by CompareFacts first, so when two facts share a key the one with the ordinally
    /// smaller FactId (then Type, then DateUtc) is the one kept, whatever the input order. A null
    /// Facts list yields an empty list.
    /// </summary>
    public static List<OntologyCommercialFact> NormalizeFacts(OntologyCommercialInput input)
    {
        var facts = new List<OntologyCommercialFact>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (input.Facts == null) return facts;
        // Sorting a copy leaves the caller's list in its original order.
        var sorted = new List<OntologyCommercialFact>(input.Facts);
        sorted.Sort(CompareFacts);
        foreach (var source in sorted)
        {
            var fact = source;
            if (fact == null || fact.Cancelled || fact.Voided || fact.Reversed) continue;
            // A fact with a blank CompanyId is kept; only a fact naming a different company is
            // dropped.
            if (!String.IsNullOrWhiteSpace(fact.CompanyId) && !String.Equals(fact.CompanyId, input.CompanyId, StringComparison.Ordinal))
            {
                continue;
            }
            var economicKey = EconomicEffectKey(fact);
            // An empty key means the fact carries neither an economic-effect id nor a transfer
            // chain, so it is never treated as a duplicate and is always kept.
            if (economicKey.Length > 0 && !seen.Add(economicKey)) continue;
            facts.Add(fact);
        }
        return facts;
    }

    /// <summary>
    /// Builds the duplicate-detection key. With an EconomicEffectId the key is that id plus the
    /// transfer chain, e.g. chain null and effect "E1" gives "effect", separator, empty, separator,
    /// "E1". Without an effect id but with a chain, every identifying field and every base quantity
    /// is joined, so two facts collide only when all of them agree. With neither, the empty key
    /// turns deduplication off for that fact. The U+001F unit separator between parts keeps
    /// adjacent fields from running together.
    /// </summary>
    private static string EconomicEffectKey(OntologyCommercialFact fact)
    {
        if (!String.IsNullOrWhiteSpace(fact.EconomicEffectId))
        {
            return "effect\u001F" + (fact.TransferChainId ?? String.Empty) + "\u001F" + fact.EconomicEffectId;
        }
        if (String.IsNullOrWhiteSpace(fact.TransferChainId)) return String.Empty;
        return "canonical\u001F" + fact.TransferChainId + "\u001F" + (fact.Type ?? String.Empty) + "\u001F" +
               (fact.DocumentId ?? String.Empty) + "\u001F" + (fact.LinkId ?? String.Empty) + "\u001F" +
               (fact.PartyId ?? String.Empty) + "\u001F" + (fact.ItemId ?? String.Empty) + "\u001F" +
               (fact.LocationId ?? String.Empty) + "\u001F" + (fact.ProjectId ?? String.Empty) + "\u001F" +
               (fact.DateUtc ?? String.Empty) + "\u001F" + NullableDecimalKey(fact.BaseAmount) + "\u001F" +
               NullableDecimalKey(fact.BaseQuantity) + "\u001F" + NullableDecimalKey(fact.BaseOrderedQuantity) + "\u001F" +
               NullableDecimalKey(fact.BaseAcceptedQuantity) + "\u001F" + NullableDecimalKey(fact.BaseReturnedQuantity) + "\u001F" +
               NullableDecimalKey(fact.BaseCancelledQuantity) + "\u001F" + NullableDecimalKey(fact.BaseInvoicedQuantity) + "\u001F" +
               NullableDecimalKey(fact.BaseOpenQuantity) + "\u001F" + NullableDecimalKey(fact.BaseStockOnHand) + "\u001F" +
               NullableDecimalKey(fact.BaseCommittedQuantity) + "\u001F" + NullableDecimalKey(fact.BasePlannedProductionQuantity) + "\u001F" +
               NullableDecimalKey(fact.BaseAssembledQuantity) + "\u001F" + NullableDecimalKey(fact.BasePurchasedQuantity) + "\u001F" +
               NullableDecimalKey(fact.BaseStandardComponentQuantity) + "\u001F" + NullableDecimalKey(fact.BaseActualComponentQuantity) + "\u001F" +
               NullableDecimalKey(fact.BaseWriteoffQuantity);
    }

    /// <summary>
    /// The G29 format with the invariant culture drops trailing zeros, so 1.50m and 1.5m give the
    /// same key text; a null value becomes the empty string, which differs from "0".
    /// </summary>
    private static string NullableDecimalKey(decimal? value)
    {
        return value.HasValue ? value.Value.ToString("G29", CultureInfo.InvariantCulture) : String.Empty;
    }

    /// <summary>
    /// Parses with the invariant culture; a timestamp without an offset is taken as UTC and one
    /// with an offset is converted to UTC. Unparsable input throws ArgumentException naming the
    /// parameter, which is why callers test HasDate before calling Date.
    /// </summary>
    public static DateTime Utc(string value, string name)
    {
        DateTime parsed;
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
        {
            throw new ArgumentException("A valid UTC timestamp is required.", name);
        }
        return parsed.ToUniversalTime();
    }

    /// <summary>
    /// Collects the distinct, non-blank evidence ids of all facts in ordinal order; null facts and
    /// null id lists are skipped, and a null list yields an empty result.
    /// </summary>
    public static IList<string> EvidenceIds(IList<OntologyCommercialFact> facts)
    {
        var ids = new SortedSet<string>(StringComparer.Ordinal);
        if (facts == null) return new List<string>(ids);
        foreach (var fact in facts)
        {
            if (fact == null || fact.EvidenceIds == null) continue;
            foreach (var id in fact.EvidenceIds) if (!String.IsNullOrWhiteSpace(id)) ids.Add(id);
        }
        return new List<string>(ids);
    }

    /// <summary>
    /// Applies the same MatchesScope test as ScopedFacts; the item family calls this one.
    /// </summary>
    private static List<OntologyCommercialFact> ScopedItemFacts(OntologyCommercialInput input, IList<OntologyCommercialFact> facts)
    {
        var scoped = new List<OntologyCommercialFact>();
        foreach (var fact in facts) if (MatchesScope(input, fact)) scoped.Add(fact);
        return scoped;
    }

    /// <summary>
    /// Decides whether a fact belongs to the input's entity scope. "company" and "company:..." keep
    /// everything; "item:X" and "finished-item:X" keep facts whose ItemId or ParentItemId is X, so
    /// BOM edges under X are included. "customer-item:P|I" and "supplier-item:P|I" need the party
    /// and item to match, but a blank PartyId or ItemId on the fact also counts as a match.
    /// "customer:P" and "supplier:P" compare PartyId only. Any other or empty scope keeps every
    /// fact.
    /// </summary>
    private static bool MatchesScope(OntologyCommercialInput input, OntologyCommercialFact fact)
    {
        var scope = input.EntityScope ?? String.Empty;
        if (scope == "company" || scope.StartsWith("company:", StringComparison.Ordinal)) return true;
        if (scope.StartsWith("item:", StringComparison.Ordinal) || scope.StartsWith("finished-item:", StringComparison.Ordinal))
        {
            // Everything after the first colon is the id, so an id that itself contains a colon
            // stays whole.
            var id = scope.Substring(scope.IndexOf(':') + 1);
            return String.Equals(fact.ItemId, id, StringComparison.Ordinal) || String.Equals(fact.ParentItemId, id, StringComparison.Ordinal);
        }
        if (scope.StartsWith("customer-item:", StringComparison.Ordinal) || scope.StartsWith("supplier-item:", StringComparison.Ordinal))
        {
            var value = scope.Substring(scope.IndexOf(':') + 1);
            var parts = value.Split('|');
            // Exactly one pipe is required; "customer-item:P" alone or with two pipes matches no
            // fact at all.
            if (parts.Length != 2) return false;
            var partyMatch = String.IsNullOrWhiteSpace(fact.PartyId) || String.Equals(fact.PartyId, parts[0], StringComparison.Ordinal);
            var itemMatch = String.IsNullOrWhiteSpace(fact.ItemId) || String.Equals(fact.ItemId, parts[1], StringComparison.Ordinal) || String.Equals(fact.ParentItemId, parts[1], StringComparison.Ordinal);
            return partyMatch && itemMatch;
        }
        if (scope.StartsWith("customer:", StringComparison.Ordinal) || scope.StartsWith("supplier:", StringComparison.Ordinal))
        {
            var id = scope.Substring(scope.IndexOf(':') + 1);
            return String.Equals(fact.PartyId, id, StringComparison.Ordinal);
        }
        return true;
    }

    private static List<OntologyCommercialFact> ScopedFacts(OntologyCommercialInput input, IList<OntologyCommercialFact> facts)
    {
        var scoped = new List<OntologyCommercialFact>();
        foreach (var fact in facts) if (MatchesScope(input, fact)) scoped.Add(fact);
        return scoped;
    }

    /// <summary>
    /// Keeps undated facts and facts dated at or before the as-of instant; an unparsable date
    /// counts as undated and is kept.
    /// </summary>
    private static List<OntologyCommercialFact> ThroughAsOf(IList<OntologyCommercialFact> facts, DateTime asOfUtc)
    {
        var result = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            if (!HasDate(fact.DateUtc) || Date(fact.DateUtc) <= asOfUtc) result.Add(fact);
        }
        return result;
    }

    /// <summary>
    /// Unlike ThroughAsOf, a fact needs a parsable date to be in the period. Both ends are
    /// inclusive and the end is capped at as-of: for a 1 to 31 January period with as-of 15
    /// January, only facts from 1 to 15 January are kept.
    /// </summary>
    private static List<OntologyCommercialFact> PeriodFacts(IList<OntologyCommercialFact> facts, DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        var boundedEnd = endUtc < asOfUtc ? endUtc : asOfUtc;
        var result = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            if (HasDate(fact.DateUtc) && Date(fact.DateUtc) >= startUtc && Date(fact.DateUtc) <= boundedEnd) result.Add(fact);
        }
        return result;
    }

    /// <summary>
    /// Counts fractional days from the start to the capped end, never less than one, so per-day
    /// rates never divide by zero. Example: start 1 January 00:00, end 31 January, as-of 15 January
    /// 00:00 gives 14; an as-of before the start gives 1.
    /// </summary>
    private static decimal EffectivePeriodDays(DateTime startUtc, DateTime endUtc, DateTime asOfUtc)
    {
        var boundedEnd = endUtc < asOfUtc ? endUtc : asOfUtc;
        return Math.Max(1m, (decimal)(boundedEnd - startUtc).TotalDays);
    }

    /// <summary>
    /// Keeps "purchase" facts that carry a base amount and whose base currency and base UOM both
    /// equal the input's; it applies no verification rule.
    /// </summary>
    private static List<OntologyCommercialFact> ComparablePurchases(
        OntologyCommercialInput input,
        IList<OntologyCommercialFact> facts)
    {
        var result = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            if (!String.Equals(fact.Type, "purchase", StringComparison.Ordinal)) continue;
            if (!fact.BaseAmount.HasValue || String.IsNullOrWhiteSpace(fact.BaseCurrency) || String.IsNullOrWhiteSpace(fact.BaseUom)) continue;
            if (!String.Equals(fact.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal)) continue;
            if (!String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal)) continue;
            result.Add(fact);
        }
        return result;
    }

    /// <summary>
    /// Filters to one fact type and, when asked, to facts carrying a base amount in the input
    /// currency and a base quantity in the input UOM. A check is applied only with its flag, so
    /// customer credits read with requireQuantity false pass regardless of UOM. Returns and credits
    /// (the reduction types) must also be linked and verified or reconciled, so unlinked reductions
    /// never lower revenue or spend.
    /// </summary>
    private static List<OntologyCommercialFact> Comparable(
        OntologyCommercialInput input,
        IList<OntologyCommercialFact> facts,
        string type,
        bool requireAmount,
        bool requireQuantity)
    {
        var result = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            if (!String.Equals(fact.Type, type, StringComparison.Ordinal)) continue;
            if (requireAmount && !fact.BaseAmount.HasValue) continue;
            if (requireQuantity && !fact.BaseQuantity.HasValue) continue;
            if (requireAmount && !String.Equals(fact.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal)) continue;
            if (requireQuantity && !String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal)) continue;
            if (IsReductionEffect(type) && !IsVerifiedLinkedEffect(fact)) continue;
            result.Add(fact);
        }
        return result;
    }

    /// <summary>
    /// The four fact types that reduce a sale or purchase; only these need verified linkage in
    /// Comparable and QuantityEvidenceFacts.
    /// </summary>
    private static bool IsReductionEffect(string type)
    {
        return String.Equals(type, "sale_return", StringComparison.Ordinal) ||
               String.Equals(type, "customer_credit", StringComparison.Ordinal) ||
               String.Equals(type, "supplier_return", StringComparison.Ordinal) ||
               String.Equals(type, "supplier_credit", StringComparison.Ordinal);
    }

    /// <summary>
    /// Linked must be true and the status exactly "verified" or "reconciled" (ordinal, so case
    /// matters).
    /// </summary>
    private static bool IsVerifiedLinkedEffect(OntologyCommercialFact fact)
    {
        return fact.Linked && (String.Equals(fact.VerificationStatus, "verified", StringComparison.Ordinal) || String.Equals(fact.VerificationStatus, "reconciled", StringComparison.Ordinal));
    }

    /// <summary>
    /// Reads one named operational quantity in base UOM. A base value always wins; otherwise the
    /// source value is used only when requireExplicitBase is false and the fact's Uom equals its
    /// BaseUom. Example: BaseOrderedQuantity null, OrderedQuantity 10, Uom and BaseUom both "EA"
    /// gives 10 and true; Uom "BOX" gives false. A blank BaseUom or an unknown field name gives
    /// false with quantity 0.
    /// </summary>
    private static bool TryOperationalBaseQuantity(OntologyCommercialFact fact, string field, bool requireExplicitBase, out decimal quantity)
    {
        quantity = 0;
        if (fact == null || String.IsNullOrWhiteSpace(fact.BaseUom)) return false;
        decimal? baseValue = null;
        decimal? sourceValue = null;
        if (field == "ordered") { baseValue = fact.BaseOrderedQuantity; sourceValue = fact.OrderedQuantity; }
        else if (field == "accepted") { baseValue = fact.BaseAcceptedQuantity; sourceValue = fact.AcceptedQuantity; }
        else if (field == "returned") { baseValue = fact.BaseReturnedQuantity; sourceValue = fact.ReturnedQuantity; }
        else if (field == "cancelled") { baseValue = fact.BaseCancelledQuantity; sourceValue = fact.CancelledQuantity; }
        else if (field == "invoiced") { baseValue = fact.BaseInvoicedQuantity; sourceValue = fact.InvoicedQuantity; }
        else if (field == "open") { baseValue = fact.BaseOpenQuantity; sourceValue = fact.OpenQuantity; }
        else if (field == "stock") { baseValue = fact.BaseStockOnHand; sourceValue = fact.StockOnHand; }
        else if (field == "committed") { baseValue = fact.BaseCommittedQuantity; sourceValue = fact.CommittedQuantity; }
        else if (field == "planned") { baseValue = fact.BasePlannedProductionQuantity; sourceValue = fact.PlannedProductionQuantity; }
        else if (field == "assembled") { baseValue = fact.BaseAssembledQuantity; sourceValue = fact.AssembledQuantity; }
        else if (field == "purchased") { baseValue = fact.BasePurchasedQuantity; sourceValue = fact.PurchasedQuantity; }
        else if (field == "standard-component") { baseValue = fact.BaseStandardComponentQuantity; sourceValue = fact.StandardComponentQuantity; }
        else if (field == "actual-component") { baseValue = fact.BaseActualComponentQuantity; sourceValue = fact.ActualComponentQuantity; }
        else if (field == "writeoff") { baseValue = fact.BaseWriteoffQuantity; sourceValue = fact.WriteoffQuantity; }
        else return false;
        // A present base value is accepted even when it is negative; callers clamp where they need
        // to.
        if (baseValue.HasValue) { quantity = baseValue.Value; return true; }
        if (requireExplicitBase || !sourceValue.HasValue || String.IsNullOrWhiteSpace(fact.Uom) || !String.Equals(fact.Uom, fact.BaseUom, StringComparison.Ordinal)) return false;
        quantity = sourceValue.Value; return true;
    }

    /// <summary>
    /// Like TryOperationalBaseQuantity, but a quantity that is simply absent counts as zero. If the
    /// strict read fails and neither the base nor the source value of the field is present, it
    /// returns true with 0; if some value is present but unusable (wrong Uom, blank BaseUom), it
    /// returns false. A field outside the four listed leaves both values null, so any strict
    /// failure for it also yields true and 0.
    /// </summary>
    private static bool TryOptionalOperationalBaseQuantity(OntologyCommercialFact fact, string field, bool requireExplicitBase, out decimal quantity)
    {
        if (TryOperationalBaseQuantity(fact, field, requireExplicitBase, out quantity)) return true;
        decimal? baseValue = null, sourceValue = null;
        if (field == "returned") { baseValue = fact.BaseReturnedQuantity; sourceValue = fact.ReturnedQuantity; }
        else if (field == "cancelled") { baseValue = fact.BaseCancelledQuantity; sourceValue = fact.CancelledQuantity; }
        else if (field == "committed") { baseValue = fact.BaseCommittedQuantity; sourceValue = fact.CommittedQuantity; }
        else if (field == "writeoff") { baseValue = fact.BaseWriteoffQuantity; sourceValue = fact.WriteoffQuantity; }
        if (!baseValue.HasValue && !sourceValue.HasValue) { quantity = 0; return true; }
        quantity = 0; return false;
    }

    /// <summary>
    /// Computes net ordered (ordered minus cancelled) and net received (accepted minus returned),
    /// each floored at zero, in base UOM. The fact must be in the input UOM and, when it has an
    /// amount, in the input currency. Ordered and accepted are required; cancelled and returned may
    /// be absent. Example: ordered 100, cancelled 10, accepted 95, returned 5 gives 90 and 90. A
    /// negative cancelled or returned value is treated as zero.
    /// </summary>
    private static bool TryNetOrderQuantities(OntologyCommercialInput input, OntologyCommercialFact fact, out decimal netOrdered, out decimal netReceived)
    {
        netOrdered = 0; netReceived = 0;
        if (!String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal) || (fact.BaseAmount.HasValue && !String.Equals(fact.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal))) return false;
        decimal ordered, received, cancelled, returned;
        if (!TryOperationalBaseQuantity(fact, "ordered", false, out ordered) ||
            !TryOperationalBaseQuantity(fact, "accepted", false, out received) ||
            !TryOptionalOperationalBaseQuantity(fact, "cancelled", false, out cancelled) ||
            !TryOptionalOperationalBaseQuantity(fact, "returned", false, out returned)) return false;
        netOrdered = Math.Max(0m, ordered - Math.Max(0m, cancelled));
        netReceived = Math.Max(0m, received - Math.Max(0m, returned));
        return true;
    }

    /// <summary>
    /// The return value says whether the fact gives usable receipt evidence; hasReceipt says
    /// whether a receipt exists. LinkedReceipt alone settles both as true. With no accepted
    /// quantity reported, the evidence is usable only for an unlinked fact, meaning no receipt.
    /// With an accepted quantity the fact must be comparable, and a positive accepted quantity
    /// additionally needs receipt-link authority; zero accepted means usable with no receipt.
    /// </summary>
    private static bool TryReceiptPresence(OntologyCommercialInput input, OntologyCommercialFact fact, out bool hasReceipt)
    {
        hasReceipt = false;
        if (fact.LinkedReceipt)
        {
            hasReceipt = true;
            return true;
        }

        var hasReportedAccepted = fact.BaseAcceptedQuantity.HasValue || fact.AcceptedQuantity.HasValue;
        if (!hasReportedAccepted)
        {
            // A linked fact that reports no accepted quantity cannot say whether goods arrived, so
            // it is rejected rather than counted as receipt-free.
            return !fact.Linked;
        }
        if (!String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal) ||
            (fact.BaseAmount.HasValue && !String.Equals(fact.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal)))
        {
            return false;
        }
        decimal accepted;
        if (!TryOperationalBaseQuantity(fact, "accepted", false, out accepted)) return false;
        if (accepted > 0m && !HasReceiptLinkAuthority(fact)) return false;
        hasReceipt = accepted > 0m;
        return true;
    }

    /// <summary>
    /// Same net quantities as TryNetOrderQuantities, but a positive accepted quantity is only
    /// trusted when the fact is linked to a receipt or order; zero or negative accepted needs no
    /// link.
    /// </summary>
    private static bool TryPurchaseFlowQuantities(OntologyCommercialInput input, OntologyCommercialFact fact, out decimal netOrdered, out decimal netReceived)
    {
        netOrdered = 0; netReceived = 0;
        if (!TryNetOrderQuantities(input, fact, out netOrdered, out netReceived)) return false;
        decimal accepted;
        if (!TryOperationalBaseQuantity(fact, "accepted", false, out accepted)) return false;
        return accepted <= 0m || HasReceiptLinkAuthority(fact);
    }

    /// <summary>
    /// Either link flag is enough.
    /// </summary>
    private static bool HasReceiptLinkAuthority(OntologyCommercialFact fact)
    {
        return fact.Linked || fact.LinkedReceipt;
    }

    private static bool VerifiedComponentCost(OntologyCommercialFact fact)
    {
        return fact.ActualCostVerified && fact.BaseQuantity.HasValue && fact.NormalizedUnitCost.HasValue &&
               !String.IsNullOrWhiteSpace(fact.BaseCurrency) && !String.IsNullOrWhiteSpace(fact.BaseUom);
    }

    /// <summary>
    /// Exact, case-sensitive type match; the input order is kept.
    /// </summary>
    private static List<OntologyCommercialFact> Type(IList<OntologyCommercialFact> facts, string type)
    {
        var result = new List<OntologyCommercialFact>();
        foreach (var fact in facts) if (String.Equals(fact.Type, type, StringComparison.Ordinal)) result.Add(fact);
        return result;
    }

    /// <summary>
    /// Merges groups, keeping only the first fact seen for each non-empty FactId; facts with an
    /// empty or null id, and null facts, are never merged away. The result is sorted by
    /// CompareFacts, so the output order depends only on the facts, not on group order. Every
    /// evidence list in this class passes through here, which is what stops a fact present in two
    /// groups from being counted twice.
    /// </summary>
    private static List<OntologyCommercialFact> Concat(params IList<OntologyCommercialFact>[] groups)
    {
        var result = new List<OntologyCommercialFact>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            if (group == null) continue;
            foreach (var fact in group)
            {
                var id = fact == null ? String.Empty : fact.FactId ?? String.Empty;
                if (id.Length == 0 || seen.Add(id)) result.Add(fact);
            }
        }
        result.Sort(CompareFacts);
        return result;
    }

    /// <summary>
    /// Counts distinct non-blank values of the dimension; an empty input gives a value of 0 rather
    /// than unavailable, and the sample size is the fact count, not the distinct count.
    /// </summary>
    private static CommercialMetricResult CountDistinct(IList<OntologyCommercialFact> facts, string dimension)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            var value = Dimension(fact, dimension);
            if (!String.IsNullOrWhiteSpace(value)) keys.Add(value);
        }
        return Value(keys.Count, facts.Count, facts);
    }

    /// <summary>
    /// Sums base amounts of the merged groups, so signed returns and credits net against purchases
    /// and a fact in two groups is added once.
    /// </summary>
    private static CommercialMetricResult AmountWithEffects(params IList<OntologyCommercialFact>[] groups)
    {
        return SumAmount(Concat(groups));
    }

    /// <summary>
    /// Unavailable only when there are no facts at all; a non-empty list whose amounts sum to zero
    /// still yields 0.
    /// </summary>
    private static CommercialMetricResult SumAmount(IList<OntologyCommercialFact> facts)
    {
        if (facts.Count == 0) return Unavailable(facts, "No explicitly normalized comparable base-currency amounts.");
        return Value(SumNullableAmount(facts), facts.Count, facts);
    }

    private static CommercialMetricResult SumQuantity(IList<OntologyCommercialFact> facts)
    {
        if (facts.Count == 0) return Unavailable(facts, "No explicitly normalized comparable base-UOM quantities.");
        return Value(SumNullableQuantity(facts), facts.Count, facts);
    }

    /// <summary>
    /// Missing amounts add zero; signs are kept, so returns entered as negative amounts reduce the
    /// total.
    /// </summary>
    private static decimal SumNullableAmount(IList<OntologyCommercialFact> facts)
    {
        decimal total = 0;
        foreach (var fact in facts) total += fact.BaseAmount.GetValueOrDefault();
        return total;
    }

    private static decimal SumNullableQuantity(IList<OntologyCommercialFact> facts)
    {
        decimal total = 0;
        foreach (var fact in facts) total += fact.BaseQuantity.GetValueOrDefault();
        return total;
    }

    /// <summary>
    /// Negative amounts are ignored, so only the positive side of the flow is summed; used as the
    /// denominator for return and credit rates.
    /// </summary>
    private static decimal PositiveAmount(IList<OntologyCommercialFact> facts)
    {
        decimal total = 0;
        foreach (var fact in facts) total += Math.Max(0m, fact.BaseAmount.GetValueOrDefault());
        return total;
    }

    /// <summary>
    /// Absolute values, so a return or credit counts the same whether it was recorded as positive
    /// or negative.
    /// </summary>
    private static decimal AbsAmount(IList<OntologyCommercialFact> facts)
    {
        decimal total = 0;
        foreach (var fact in facts) total += Math.Abs(fact.BaseAmount.GetValueOrDefault());
        return total;
    }

    private static decimal PositiveQuantity(IList<OntologyCommercialFact> facts)
    {
        decimal total = 0;
        foreach (var fact in facts) total += Math.Max(0m, fact.BaseQuantity.GetValueOrDefault());
        return total;
    }

    private static decimal AbsQuantity(IList<OntologyCommercialFact> facts)
    {
        decimal total = 0;
        foreach (var fact in facts) total += Math.Abs(fact.BaseQuantity.GetValueOrDefault());
        return total;
    }

    /// <summary>
    /// Returns the largest group's share of the total base amount. Example: party A 60, B 30, C 10
    /// gives 60 / 100 = 0.6. Facts lacking the dimension value or an amount are skipped but still
    /// count in the sample size. Signed returns lower their group's total; if nothing groups or the
    /// total is zero or negative, the result is unavailable.
    /// </summary>
    private static CommercialMetricResult ShareBy(IList<OntologyCommercialFact> facts, string dimension)
    {
        var totals = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        decimal sum = 0;
        foreach (var fact in facts)
        {
            var key = Dimension(fact, dimension);
            if (String.IsNullOrWhiteSpace(key) || !fact.BaseAmount.HasValue) continue;
            // Missing keys start at zero because TryGetValue leaves current at default.
            decimal current; totals.TryGetValue(key, out current); totals[key] = current + fact.BaseAmount.Value; sum += fact.BaseAmount.Value;
        }
        if (totals.Count == 0 || sum <= 0) return Unavailable(facts, "Positive comparable totals by " + dimension + " are required.");
        decimal maximum = 0;
        foreach (var value in totals.Values) maximum = Math.Max(maximum, value);
        return Value(maximum / sum, facts.Count, facts);
    }

    /// <summary>
    /// For each item, finds the share of positive spend going to its largest supplier, then returns
    /// the highest such share across items. Example: item I1 with S1 80 and S2 20 scores 0.8, item
    /// I2 bought only from S3 scores 1.0, so the result is 1.0. Negative amounts count as zero, and
    /// an item whose total is zero is ignored. Facts without both item and party are skipped; with
    /// none left the result is unavailable.
    /// </summary>
    private static CommercialMetricResult Dependency(IList<OntologyCommercialFact> purchases)
    {
        var totals = new SortedDictionary<string, SortedDictionary<string, decimal>>(StringComparer.Ordinal);
        foreach (var fact in purchases)
        {
            if (String.IsNullOrWhiteSpace(fact.ItemId) || String.IsNullOrWhiteSpace(fact.PartyId)) continue;
            SortedDictionary<string, decimal> parties;
            if (!totals.TryGetValue(fact.ItemId, out parties)) { parties = new SortedDictionary<string, decimal>(StringComparer.Ordinal); totals.Add(fact.ItemId, parties); }
            decimal current; parties.TryGetValue(fact.PartyId, out current); parties[fact.PartyId] = current + Math.Max(0m, fact.BaseAmount.GetValueOrDefault());
        }
        decimal maximum = 0;
        foreach (var parties in totals.Values)
        {
            decimal sum = 0, itemMaximum = 0;
            foreach (var value in parties.Values) { sum += value; itemMaximum = Math.Max(itemMaximum, value); }
            if (sum > 0) maximum = Math.Max(maximum, itemMaximum / sum);
        }
        return totals.Count == 0 ? Unavailable(purchases, "Supplier-item comparable spend is required.") : Value(maximum, purchases.Count, purchases);
    }

    /// <summary>
    /// Fraction of items bought from exactly one distinct party in the given purchases. Example:
    /// three items with one, one and two suppliers gives 2 / 3. Facts without both ids are ignored,
    /// and no items at all gives an unavailable result through Ratio.
    /// </summary>
    private static CommercialMetricResult SingleSourceExposure(IList<OntologyCommercialFact> purchases)
    {
        var suppliers = new SortedDictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var fact in purchases)
        {
            if (String.IsNullOrWhiteSpace(fact.ItemId) || String.IsNullOrWhiteSpace(fact.PartyId)) continue;
            HashSet<string> set;
            if (!suppliers.TryGetValue(fact.ItemId, out set)) { set = new HashSet<string>(StringComparer.Ordinal); suppliers.Add(fact.ItemId, set); }
            set.Add(fact.PartyId);
        }
        decimal count = 0;
        foreach (var set in suppliers.Values) if (set.Count == 1) count++;
        return Ratio(count, suppliers.Count, purchases, "Supplier-item evidence is required.");
    }

    /// <summary>
    /// Collects lead times in days from order date to the complete receipt date (complete true) or
    /// the first receipt date, and takes the given percentile. Facts without that receipt date are
    /// skipped, as are negative leads. OrderDateUtc must parse or Date throws; the derived receipt
    /// facts passed here always carry it.
    /// </summary>
    private static CommercialMetricResult LeadPercentile(IList<OntologyCommercialFact> facts, bool complete, decimal percentile)
    {
        var values = new List<decimal>();
        var used = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            var receipt = complete ? fact.CompleteReceiptDateUtc : fact.FirstReceiptDateUtc;
            if (!HasDate(receipt)) continue;
            var lead = (decimal)(Date(receipt) - Date(fact.OrderDateUtc)).TotalDays;
            if (lead < 0) continue;
            values.Add(lead); used.Add(fact);
        }
        return Percentile(values, percentile, used, "No valid linked order and receipt dates.");
    }

    /// <summary>
    /// Dispersion of complete-receipt lead times, measured with
    /// OntologyMath.MedianAbsoluteDeviation; the same skipping rules as LeadPercentile apply.
    /// </summary>
    private static CommercialMetricResult LeadVariability(IList<OntologyCommercialFact> facts)
    {
        var values = new List<decimal>(); var used = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            if (!HasDate(fact.CompleteReceiptDateUtc)) continue;
            var lead = (decimal)(Date(fact.CompleteReceiptDateUtc) - Date(fact.OrderDateUtc)).TotalDays;
            if (lead < 0) continue;
            values.Add(lead); used.Add(fact);
        }
        return values.Count == 0 ? Unavailable(used, "No valid complete receipt lead times.") : Value(OntologyMath.MedianAbsoluteDeviation(values), values.Count, used);
    }

    /// <summary>
    /// Picks the source facts whose quantities a metric should use, before any UOM check, so
    /// callers can compare this count with the comparable count and report rejections. Reduction
    /// types still need verified linkage here, so an unverified return is neither used nor counted
    /// as rejected.
    /// </summary>
    private static List<OntologyCommercialFact> QuantityEvidenceFacts(IList<OntologyCommercialFact> facts, string type)
    {
        var result = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            if (!String.Equals(fact.Type, type, StringComparison.Ordinal)) continue;
            if (IsReductionEffect(type) && !IsVerifiedLinkedEffect(fact)) continue;
            result.Add(fact);
        }
        return result;
    }

    /// <summary>
    /// Keeps facts with a base quantity in the input UOM; a fact with an amount must also be in the
    /// input currency, while one without an amount needs no currency.
    /// </summary>
    private static List<OntologyCommercialFact> ComparableDirectQuantityFacts(OntologyCommercialInput input, IList<OntologyCommercialFact> facts)
    {
        var result = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            if (fact.BaseQuantity.HasValue &&
                String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal) &&
                (!fact.BaseAmount.HasValue || String.Equals(fact.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal))) result.Add(fact);
        }
        return result;
    }

    /// <summary>
    /// Builds one synthetic "derived_supplier_receipt" fact per verified, linked order line (a
    /// purchase_order_line, or a purchase that carries OrderedQuantity) dated on or before as-of.
    /// It replays verified goods receipts and supplier returns sharing the order's link id, day by
    /// day, to find the first receipt day and the day the net received quantity first reached the
    /// net ordered quantity. Example: required 100, day 1 +60, day 3 -10, day 5 +50 gives running
    /// 60, 50, 100, so the first receipt is day 1 and completion day 5. Results are sorted by
    /// CompareFacts.
    /// </summary>
    private static List<OntologyCommercialFact> DerivedSupplierReceiptFacts(OntologyCommercialInput input, IList<OntologyCommercialFact> facts, DateTime asOfUtc)
    {
        var result = new List<OntologyCommercialFact>();
        foreach (var order in facts)
        {
            var orderEvidence = String.Equals(order.Type, "purchase_order_line", StringComparison.Ordinal) ||
                                (String.Equals(order.Type, "purchase", StringComparison.Ordinal) && order.OrderedQuantity.HasValue);
            if (!orderEvidence || !order.Linked || !IsVerifiedStatus(order.VerificationStatus)) continue;
            decimal required;
            // The required quantity is the normalized ordered quantity net of cancellations; an
            // order without one is skipped, and that skip later shows up as a rejected order in
            // SupplierLeadQuantityResult.
            if (!TryNormalizedOrderedQuantity(input, order, out required)) continue;

            // Receipts are tied to the order by LinkId, falling back to DocumentId and then
            // FactId, so an order with no link id still matches receipts that carry its document
            // id.
            var linkId = !String.IsNullOrWhiteSpace(order.LinkId) ? order.LinkId : (!String.IsNullOrWhiteSpace(order.DocumentId) ? order.DocumentId : order.FactId);
            var orderDateSource = HasDate(order.OrderDateUtc) ? order.OrderDateUtc : order.DateUtc;
            if (String.IsNullOrWhiteSpace(linkId) || !HasDate(orderDateSource)) continue;
            var orderDate = Date(orderDateSource);
            var anchoredOrderDate = orderDate;
            if (anchoredOrderDate > asOfUtc)
            {
                continue;
            }
            // Fully cancelled orders (required zero) would complete on any day, so they are left
            // out.
            if (required == 0m) continue;

            var dayEvents = new SortedDictionary<DateTime, decimal>();
            var evidence = new List<OntologyCommercialFact>(); evidence.Add(order);
            foreach (var fact in facts)
            {
                // Every fact is scanned for every order, so the work grows with the square of the
                // fact count.
                if (!String.Equals(fact.LinkId, linkId, StringComparison.Ordinal) || !HasDate(fact.DateUtc)) continue;
                var date = Date(fact.DateUtc);
                // Events before the order date or after as-of are ignored.
                if (date < anchoredOrderDate || date > asOfUtc) continue;
                // A receipt counts only at the order's party, item and location and in the input
                // UOM and currency; a receipt with no currency fails this test.
                if (!ReceiptGrainMatches(input, order, fact)) continue;
                decimal quantity;
                // A goods receipt line must be linked, verified and carry a base quantity, which
                // is taken with its sign as recorded. A supplier return uses its base quantity as
                // given when present; otherwise its explicit base returned quantity is taken and
                // forced negative.
                if (String.Equals(fact.Type, "goods_receipt_line", StringComparison.Ordinal) && fact.Linked && IsVerifiedStatus(fact.VerificationStatus))
                {
                    if (!fact.BaseQuantity.HasValue) continue;
                    quantity = fact.BaseQuantity.Value;
                }
                else if (String.Equals(fact.Type, "supplier_return", StringComparison.Ordinal) && IsVerifiedLinkedEffect(fact))
                {
                    if (fact.BaseQuantity.HasValue) quantity = fact.BaseQuantity.Value;
                    else { decimal returnedQuantity; if (!TryOperationalBaseQuantity(fact, "returned", true, out returnedQuantity)) continue; quantity = -Math.Abs(returnedQuantity); }
                }
                else continue;

                // Events are summed per UTC calendar day, so a receipt and a return on the same
                // day net out before the running total moves.
                decimal current; dayEvents.TryGetValue(date.Date, out current);
                dayEvents[date.Date] = current + quantity;
                evidence.Add(fact);
            }

            DateTime? firstReceipt = null, completeReceipt = null;
            decimal running = 0;
            foreach (var day in dayEvents)
            {
                var before = running;
                // The running total never drops below zero, so returns exceeding what was received
                // cannot make later receipts count extra.
                running = Math.Max(0m, running + day.Value);
                // The first receipt is the first day whose net movement is positive and actually
                // raised the running total.
                if (!firstReceipt.HasValue && day.Value > 0 && running > before) firstReceipt = day.Key;
                // The completion day stays null when the running total never reaches the required
                // quantity, which leaves the order out of complete-receipt lead times and on-time
                // rates.
                if (!completeReceipt.HasValue && running >= required) completeReceipt = day.Key;
            }
            var seenEvidence = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var fact in evidence)
            {
                if (fact.EvidenceIds == null) continue;
                foreach (var evidenceId in fact.EvidenceIds) if (!String.IsNullOrWhiteSpace(evidenceId)) seenEvidence.Add(evidenceId);
            }
            // The synthetic fact is in base UOM with ordered equal to the required quantity and
            // accepted equal to the final running total, returned zero, marked linked and
            // verified, and carrying the merged evidence ids of the order and every event used.
            result.Add(new OntologyCommercialFact { FactId = "derived-receipt:" + linkId, Type = "derived_supplier_receipt",
                LinkId = linkId, PartyId = order.PartyId, ItemId = order.ItemId, LocationId = order.LocationId,
                BaseCurrency = input.BaseCurrency, BaseUom = input.BaseUom, Uom = input.BaseUom,
                OrderDateUtc = anchoredOrderDate.ToString("o", CultureInfo.InvariantCulture), FirstReceiptDateUtc = firstReceipt.HasValue ? firstReceipt.Value.ToString("o", CultureInfo.InvariantCulture) : null,
                CompleteReceiptDateUtc = completeReceipt.HasValue ? completeReceipt.Value.ToString("o", CultureInfo.InvariantCulture) : null, PromisedDateUtc = order.PromisedDateUtc,
                OrderedQuantity = required, AcceptedQuantity = running, ReturnedQuantity = 0m,
                BaseOrderedQuantity = required, BaseAcceptedQuantity = running, BaseReturnedQuantity = 0m,
                Linked = true, VerificationStatus = "verified", EvidenceIds = new List<string>(seenEvidence) });
        }
        result.Sort(CompareFacts);
        return result;
    }

    /// <summary>
    /// Counts the order lines that should be able to yield a derived receipt: the same type,
    /// linkage, verification and as-of rules as DerivedSupplierReceiptFacts, but without its
    /// quantity, link-id and grain checks.
    /// </summary>
    private static List<OntologyCommercialFact> SupplierOrderQuantityEvidence(IList<OntologyCommercialFact> facts, DateTime asOfUtc)
    {
        var result = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            var orderEvidence = String.Equals(fact.Type, "purchase_order_line", StringComparison.Ordinal) ||
                                (String.Equals(fact.Type, "purchase", StringComparison.Ordinal) && fact.OrderedQuantity.HasValue);
            var orderDateSource = HasDate(fact.OrderDateUtc) ? fact.OrderDateUtc : fact.DateUtc;
            if (!orderEvidence || !fact.Linked || !IsVerifiedStatus(fact.VerificationStatus) || !HasDate(orderDateSource) ||
                Date(orderDateSource) > asOfUtc) continue;
            result.Add(fact);
        }
        result.Sort(CompareFacts);
        return result;
    }

    /// <summary>
    /// If fewer derived receipts exist than eligible orders, the difference is reported as rejected
    /// quantity evidence, whatever made each order drop out. Example: 5 orders and 3 derived
    /// receipts gives rejected 2, expected sample 5, and the lead-time value kept from the 3
    /// receipts. When nothing was rejected the result passes through unchanged.
    /// </summary>
    private static CommercialMetricResult SupplierLeadQuantityResult(CommercialMetricResult result, IList<OntologyCommercialFact> orderEvidence, IList<OntologyCommercialFact> comparableLeadFacts)
    {
        var rejected = Math.Max(0, orderEvidence.Count - comparableLeadFacts.Count);
        if (rejected == 0) return result;
        return QuantityEvidenceResult(result, Concat(orderEvidence, result.Facts), result.SampleSize, orderEvidence.Count, rejected, true, result.Reason ?? "Comparable normalized supplier order quantities are required.");
    }

    /// <summary>
    /// Chooses the ordered quantity in this order: BaseOrderedQuantity, then OrderedQuantity when
    /// its Uom equals the BaseUom, then BaseQuantity, then the generic read. It then subtracts
    /// cancellations floored at zero. Example: OrderedQuantity 12 in base UOM and CancelledQuantity
    /// 2 gives 10. The order must be in the input UOM and, when it has an amount, in the input
    /// currency.
    /// </summary>
    private static bool TryNormalizedOrderedQuantity(OntologyCommercialInput input, OntologyCommercialFact order, out decimal required)
    {
        required = 0;
        if (!String.Equals(order.BaseUom, input.BaseUom, StringComparison.Ordinal) ||
            (order.BaseAmount.HasValue && !String.Equals(order.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal)))
            return false;
        decimal orderedValue;
        if (order.BaseOrderedQuantity.HasValue) orderedValue = order.BaseOrderedQuantity.Value;
        else if (order.OrderedQuantity.HasValue && !String.IsNullOrWhiteSpace(order.Uom) && String.Equals(order.Uom, order.BaseUom, StringComparison.Ordinal)) orderedValue = order.OrderedQuantity.Value;
        else if (order.BaseQuantity.HasValue) orderedValue = order.BaseQuantity.Value;
        else if (!TryOperationalBaseQuantity(order, "ordered", false, out orderedValue)) return false;
        decimal cancelled;
        if (!TryOptionalOperationalBaseQuantity(order, "cancelled", false, out cancelled)) return false;
        required = Math.Max(0m, orderedValue - Math.Max(0m, cancelled));
        return true;
    }

    /// <summary>
    /// Party, item and location must match exactly, a null location equalling an empty one, and the
    /// receipt must be in the input UOM and currency.
    /// </summary>
    private static bool ReceiptGrainMatches(OntologyCommercialInput input, OntologyCommercialFact order, OntologyCommercialFact fact)
    {
        return String.Equals(order.PartyId, fact.PartyId, StringComparison.Ordinal) &&
               String.Equals(order.ItemId, fact.ItemId, StringComparison.Ordinal) &&
               String.Equals(order.LocationId ?? String.Empty, fact.LocationId ?? String.Empty, StringComparison.Ordinal) &&
               String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal) &&
               String.Equals(fact.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same exact, case-sensitive status test as IsVerifiedLinkedEffect, without the Linked flag.
    /// </summary>
    private static bool IsVerifiedStatus(string status)
    {
        return String.Equals(status, "verified", StringComparison.Ordinal) || String.Equals(status, "reconciled", StringComparison.Ordinal);
    }

    /// <summary>
    /// Values received but not yet invoiced quantities. For each derived receipt it gathers
    /// verified, linked purchase invoices with the same link id, party, item, location and currency
    /// and a normalized unit cost, then prices the open quantity at their quantity-weighted average
    /// unit cost. Example: received 100, invoices for 60 at 5 and 20 at 6 give invoiced 80, average
    /// (300 + 120) / 80 = 5.25 and open 20, adding 105. A receipt with no usable invoice quantity
    /// adds nothing and is not counted as eligible.
    /// </summary>
    private static CommercialMetricResult UninvoicedReceiptValue(OntologyCommercialInput input, IList<OntologyCommercialFact> facts, DateTime asOfUtc)
    {
        var derivedReceipts = DerivedSupplierReceiptFacts(input, facts, asOfUtc);
        decimal total = 0;
        var valuedEvidence = new List<OntologyCommercialFact>();
        var sourceEvidence = new List<OntologyCommercialFact>();
        var eligibleReceipts = 0;
        var rejectedReceipts = 0;
        foreach (var receipt in derivedReceipts)
        {
            decimal invoicedQuantity = 0;
            decimal invoicedValue = 0;
            decimal invoicedDenominator = 0;
            var invoiceEvidence = new List<OntologyCommercialFact>();
            var quantityRejected = false;
            foreach (var invoice in facts)
            {
                // Invoices use the same link-id fallback as orders so they meet the derived
                // receipt's LinkId.
                var invoiceLinkId = !String.IsNullOrWhiteSpace(invoice.LinkId) ? invoice.LinkId : (!String.IsNullOrWhiteSpace(invoice.DocumentId) ? invoice.DocumentId : invoice.FactId);
                if (!String.Equals(invoice.Type, "purchase", StringComparison.Ordinal) ||
                    !String.Equals(invoiceLinkId, receipt.LinkId, StringComparison.Ordinal) ||
                    !invoice.Linked || !IsVerifiedStatus(invoice.VerificationStatus) ||
                    !String.Equals(invoice.PartyId, receipt.PartyId, StringComparison.Ordinal) ||
                    !String.Equals(invoice.ItemId, receipt.ItemId, StringComparison.Ordinal) ||
                    !String.Equals(invoice.LocationId ?? String.Empty, receipt.LocationId ?? String.Empty, StringComparison.Ordinal) ||
                    !String.Equals(invoice.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal) ||
                    !invoice.NormalizedUnitCost.HasValue) continue;
                // Every matching invoice is kept as source evidence before its quantity is
                // checked, so rejected invoices still appear in the result's facts.
                sourceEvidence.Add(invoice);
                if (!String.Equals(invoice.BaseUom, input.BaseUom, StringComparison.Ordinal))
                {
                    // One invoice in a foreign UOM rejects the whole receipt, since its quantity
                    // cannot be subtracted from the received quantity.
                    quantityRejected = true;
                    continue;
                }
                decimal invoiceQuantity;
                // The invoiced quantity must be an explicit base value; a source quantity is not
                // accepted even in the same UOM.
                if (!TryOperationalBaseQuantity(invoice, "invoiced", true, out invoiceQuantity))
                {
                    quantityRejected = true;
                    continue;
                }
                // A negative invoiced quantity counts as zero, so credit-style lines neither raise
                // the open quantity nor weight the cost.
                var quantity = Math.Max(0m, invoiceQuantity);
                invoicedQuantity += quantity; invoicedValue += invoice.NormalizedUnitCost.Value * quantity; invoicedDenominator += quantity;
                invoiceEvidence.Add(invoice);
            }
            if (quantityRejected)
            {
                rejectedReceipts++;
                continue;
            }
            decimal received;
            // Derived receipts always carry BaseAcceptedQuantity, so this read succeeds for them.
            if (!TryOperationalBaseQuantity(receipt, "accepted", true, out received)) continue;
            var open = Math.Max(0m, received - invoicedQuantity);
            if (invoicedDenominator == 0) continue;

            eligibleReceipts++;
            total += open * (invoicedValue / invoicedDenominator);
            valuedEvidence.Add(receipt);
            valuedEvidence.AddRange(invoiceEvidence);
        }
        var valued = eligibleReceipts == 0
            ? Unavailable(derivedReceipts, "Verified linked comparable receipt and invoice quantity/cost evidence is required.")
            : Value(total, eligibleReceipts, valuedEvidence);
        // When some receipts were rejected, the partial total is kept but flagged with the
        // rejected count and the count of all derived receipts as the expected sample.
        return rejectedReceipts == 0
            ? valued
            : QuantityEvidenceResult(valued, Concat(derivedReceipts, sourceEvidence), eligibleReceipts, derivedReceipts.Count, rejectedReceipts, true,
                  "Verified linked comparable receipt and invoice quantity/cost evidence is required.");
    }

    /// <summary>
    /// Relative change in quantity-weighted unit cost between the last window of the given length
    /// and the one before it, both ending at as-of rather than at the period end. The current
    /// window is (as-of minus days, as-of] and the previous one the same length earlier. Example
    /// with 30 days: current weighted cost 11, previous 10 gives 0.1. Only purchases with a
    /// normalized unit cost and a positive base quantity count.
    /// </summary>
    private static CommercialMetricResult WindowCostChange(IList<OntologyCommercialFact> purchases, DateTime asOfUtc, int days)
    {
        var current = new List<OntologyCommercialFact>(purchases).FindAll(f => HasDate(f.DateUtc) && Date(f.DateUtc) > asOfUtc.AddDays(-days) && Date(f.DateUtc) <= asOfUtc && f.NormalizedUnitCost.HasValue && f.BaseQuantity.GetValueOrDefault() > 0);
        var previous = new List<OntologyCommercialFact>(purchases).FindAll(f => HasDate(f.DateUtc) && Date(f.DateUtc) > asOfUtc.AddDays(-2 * days) && Date(f.DateUtc) <= asOfUtc.AddDays(-days) && f.NormalizedUnitCost.HasValue && f.BaseQuantity.GetValueOrDefault() > 0);
        var currentValue = Weighted(current, true); var previousValue = Weighted(previous, true);
        if (!currentValue.HasValue || !previousValue.HasValue || previousValue.Value == 0) return Unavailable(Concat(current, previous), "Both comparable current and prior normalized cost windows are required.");
        var value = (currentValue.Value - previousValue.Value) / previousValue.Value;
        var sample = current.Count + previous.Count;
        return Value(value, sample, Concat(current, previous));
    }

    /// <summary>
    /// Quantity-weighted average of (invoice unit cost minus normalized unit cost) divided by
    /// normalized unit cost. Example: 100 units at 10 invoiced at 10.5 and 50 units at 20 invoiced
    /// at 19 give (0.05 * 100 - 0.05 * 50) / 150, about 0.0167. Lines with zero normalized cost or
    /// missing costs are ignored; lines in another currency or UOM, or without an explicit invoiced
    /// base quantity, are counted as rejected.
    /// </summary>
    private static CommercialMetricResult InvoicePriceVariance(OntologyCommercialInput input, IList<OntologyCommercialFact> purchases)
    {
        decimal weighted = 0, denominator = 0;
        var used = new List<OntologyCommercialFact>();
        var sourceEvidence = new List<OntologyCommercialFact>();
        var rejectedQuantities = 0;
        foreach (var purchase in purchases)
        {
            if (!purchase.NormalizedUnitCost.HasValue || !purchase.InvoiceUnitCost.HasValue || purchase.NormalizedUnitCost.Value == 0) continue;
            sourceEvidence.Add(purchase);
            if (!String.Equals(purchase.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal) || !String.Equals(purchase.BaseUom, input.BaseUom, StringComparison.Ordinal)) { rejectedQuantities++; continue; }
            decimal quantity;
            if (!TryOperationalBaseQuantity(purchase, "invoiced", true, out quantity)) { rejectedQuantities++; continue; }
            var usedQuantity = Math.Max(0m, quantity);
            // A line with zero or negative invoiced quantity carries no weight and is neither used
            // nor rejected.
            if (usedQuantity == 0) continue;
            weighted += ((purchase.InvoiceUnitCost.Value - purchase.NormalizedUnitCost.Value) / purchase.NormalizedUnitCost.Value) * usedQuantity; denominator += usedQuantity; used.Add(purchase);
        }
        var measured = denominator == 0
            ? Unavailable(used, "Comparable receipt and invoice normalized quantity and unit costs are required.")
            : Value(weighted / denominator, used.Count, used);
        return rejectedQuantities == 0
            ? measured
            : QuantityEvidenceResult(measured, sourceEvidence, used.Count, sourceEvidence.Count, rejectedQuantities, true,
                  "Comparable receipt and invoice normalized quantity and unit costs are required.");
    }

    /// <summary>
    /// Median days from invoice to payment, or with variance true the median of payment date minus
    /// due date. Example: invoiced 1 March, due 31 March, paid 5 April gives 35 - 30 = 5 days late.
    /// Facts whose invoice or payment date falls after as-of are ignored, and in variance mode
    /// facts without a due date are skipped.
    /// </summary>
    private static CommercialMetricResult PaymentDays(IList<OntologyCommercialFact> facts, bool variance, DateTime asOfUtc)
    {
        var values = new List<decimal>(); var used = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            if (!HasDate(fact.InvoiceDateUtc) || !HasDate(fact.PaymentDateUtc)) continue;
            if (Date(fact.InvoiceDateUtc) > asOfUtc || Date(fact.PaymentDateUtc) > asOfUtc) continue;
            var value = (decimal)(Date(fact.PaymentDateUtc) - Date(fact.InvoiceDateUtc)).TotalDays;
            if (variance)
            {
                if (!HasDate(fact.DueDateUtc)) continue;
                value -= (decimal)(Date(fact.DueDateUtc) - Date(fact.InvoiceDateUtc)).TotalDays;
            }
            values.Add(value); used.Add(fact);
        }
        return Percentile(values, 0.5m, used, variance ? "No invoice, due, and payment dates." : "No invoice and payment dates.");
    }

    /// <summary>
    /// Relative dispersion of normalized unit cost or price: OntologyMath.MedianAbsoluteDeviation
    /// divided by the absolute median. A zero median makes the ratio undefined, so that case is
    /// reported as unavailable.
    /// </summary>
    private static CommercialMetricResult Volatility(IList<OntologyCommercialFact> facts, bool cost)
    {
        var values = new List<decimal>(); var used = new List<OntologyCommercialFact>();
        foreach (var fact in facts)
        {
            var value = cost ? fact.NormalizedUnitCost : fact.NormalizedUnitPrice;
            if (!value.HasValue) continue;
            values.Add(value.Value); used.Add(fact);
        }
        if (values.Count == 0) return Unavailable(used, "Comparable normalized unit values are required.");
        var median = OntologyMath.Median(values);
        if (median == 0) return Unavailable(used, "Median normalized unit value is zero.");
        return Value(OntologyMath.MedianAbsoluteDeviation(values) / Math.Abs(median), values.Count, used);
    }

    /// <summary>
    /// Splits the period at its midpoint; the earlier half is [start, middle) and the later half
    /// [middle, end], so a fact exactly at the midpoint counts as current. Growth is (current sum
    /// minus previous sum) / previous sum; e.g. 100 then 120 gives 0.2. Both halves need facts and
    /// the earlier sum must be non-zero.
    /// </summary>
    private static CommercialMetricResult PeriodGrowth(IList<OntologyCommercialFact> facts, DateTime start, DateTime end)
    {
        var middle = start.AddTicks((end - start).Ticks / 2);
        var previous = new List<OntologyCommercialFact>(facts).FindAll(f => HasDate(f.DateUtc) && Date(f.DateUtc) >= start && Date(f.DateUtc) < middle);
        var current = new List<OntologyCommercialFact>(facts).FindAll(f => HasDate(f.DateUtc) && Date(f.DateUtc) >= middle && Date(f.DateUtc) <= end);
        var previousValue = SumNullableAmount(previous);
        if (previous.Count == 0 || current.Count == 0 || previousValue == 0) return Unavailable(Concat(previous, current), "Both non-zero prior and current period comparable amounts are required.");
        var value = (SumNullableAmount(current) - previousValue) / previousValue;
        var sample = previous.Count + current.Count;
        return Value(value, sample, Concat(previous, current));
    }

    /// <summary>
    /// Margin ratio: the signed margin amount from GrossMarginAmountFor divided by signed revenue
    /// (sales, returns and credits). Any missing cost on a sale or return makes the whole ratio
    /// unavailable, and so does zero revenue.
    /// </summary>
    private static CommercialMetricResult GrossMargin(IList<OntologyCommercialFact> sales, IList<OntologyCommercialFact> returns, IList<OntologyCommercialFact> credits, bool estimated)
    {
        var revenue = GrossMarginAmountFor(sales, returns, credits, estimated);
        if (!revenue.Value.HasValue || SumNullableAmount(Concat(sales, returns, credits)) == 0) return Unavailable(Concat(sales, returns, credits), revenue.Reason ?? "Non-zero signed revenue is required.");
        return Value(revenue.Value.Value / SumNullableAmount(Concat(sales, returns, credits)), revenue.SampleSize, revenue.Facts);
    }

    private static CommercialMetricResult GrossMarginAmount(IList<OntologyCommercialFact> sales, IList<OntologyCommercialFact> returns, IList<OntologyCommercialFact> credits)
    {
        return GrossMarginAmountFor(sales, returns, credits, false);
    }

    /// <summary>
    /// Margin amount is signed revenue minus the cost on every sale and return; credits lower
    /// revenue but have no cost. Example: sale 1000 at cost 600, return -100 at cost -60, credit
    /// -50 gives revenue 850, cost 540, margin 310. In actual mode each sale and return needs
    /// ActualCostAmount with ActualCostVerified; in estimated mode only EstimatedCostAmount is
    /// needed. A single missing cost makes the result unavailable rather than partial.
    /// </summary>
    private static CommercialMetricResult GrossMarginAmountFor(IList<OntologyCommercialFact> sales, IList<OntologyCommercialFact> returns, IList<OntologyCommercialFact> credits, bool estimated)
    {
        var costFacts = Concat(sales, returns);
        decimal cost = 0;
        foreach (var fact in costFacts)
        {
            var value = estimated ? fact.EstimatedCostAmount : fact.ActualCostAmount;
            if (!value.HasValue || (!estimated && !fact.ActualCostVerified))
                return Unavailable(Concat(sales, returns, credits), estimated ? "Explicit estimated attributable cost is missing for a revenue/return fact." : "Verified reconciled actual COGS is missing for a revenue/return fact.");
            cost += value.Value;
        }
        // Reached only when no cost fact exists, because any cost-bearing fact without a cost
        // already returned inside the loop.
        if (costFacts.Count == 0) return Unavailable(costFacts, "No cost-bearing sales or returns.");
        return Value(SumNullableAmount(Concat(sales, returns, credits)) - cost, costFacts.Count + credits.Count, Concat(sales, returns, credits));
    }

    /// <summary>
    /// Actual gross margin of the first half minus that of the second half, so a positive value
    /// means the margin fell. Both halves need a valid verified margin.
    /// </summary>
    private static CommercialMetricResult MarginErosion(IList<OntologyCommercialFact> sales, IList<OntologyCommercialFact> returns, IList<OntologyCommercialFact> credits, DateTime start, DateTime end)
    {
        var middle = start.AddTicks((end - start).Ticks / 2);
        var first = GrossMargin(InWindow(sales, start, middle, false), InWindow(returns, start, middle, false), InWindow(credits, start, middle, false), false);
        var second = GrossMargin(InWindow(sales, middle, end, true), InWindow(returns, middle, end, true), InWindow(credits, middle, end, true), false);
        if (!first.Value.HasValue || !second.Value.HasValue) return Unavailable(Concat(first.Facts, second.Facts), "Verified actual margin is required in both period halves.");
        return Value(first.Value.Value - second.Value.Value, first.SampleSize + second.SampleSize, Concat(first.Facts, second.Facts));
    }

    /// <summary>
    /// Groups dated sales by party and item, then for each series takes the median gap between
    /// distinct order days, projects the next order at the last order day plus that median, and
    /// measures how overdue it is at as-of. Risk is the delay divided by the median interval,
    /// capped at 1. Example: orders on 1, 11 and 21 January give intervals 10 and 10, expected 31
    /// January; with as-of 5 February the delay is 5 and the risk 0.5. The series with the highest
    /// risk is reported, ties going to the ordinally smaller key.
    /// </summary>
    private static CommercialMetricResult Reorder(OntologyCommercialInput input, IList<OntologyCommercialFact> sales, DateTime asOfUtc, string mode)
    {
        var series = new SortedDictionary<string, List<OntologyCommercialFact>>(StringComparer.Ordinal);
        foreach (var source in sales)
        {
            var fact = source;
            if (!HasDate(fact.DateUtc) || String.IsNullOrWhiteSpace(fact.PartyId) || String.IsNullOrWhiteSpace(fact.ItemId)) continue;
            var key = fact.PartyId + "\u001F" + fact.ItemId;
            List<OntologyCommercialFact> values;
            if (!series.TryGetValue(key, out values)) { values = new List<OntologyCommercialFact>(); series.Add(key, values); }
            values.Add(fact);
        }
        var profiles = new List<ReorderSeries>();
        foreach (var item in series)
        {
            var byDate = new SortedDictionary<DateTime, List<OntologyCommercialFact>>();
            foreach (var source in item.Value)
            {
                var fact = source;
                var day = Date(fact.DateUtc).Date;
                List<OntologyCommercialFact> values;
                if (!byDate.TryGetValue(day, out values)) { values = new List<OntologyCommercialFact>(); byDate.Add(day, values); }
                values.Add(fact);
            }
            var dates = new List<DateTime>(byDate.Keys);
            // A series needs at least two distinct order days; several orders on one day count as
            // one.
            if (dates.Count < 2) continue;
            var intervals = new List<decimal>();
            for (var i = 1; i < dates.Count; i++)
            {
                var days = (decimal)(dates[i] - dates[i - 1]).TotalDays;
                if (days > 0) intervals.Add(days);
            }
            if (intervals.Count == 0)
            {
                continue;
            }
            var interval = OntologyMath.Median(intervals);
            // The expected date is calendar-day based, since the dates are truncated to the day
            // before the intervals are taken.
            var expected = dates[dates.Count - 1].AddDays((double)interval);
            var delay = Math.Max(0m, (decimal)(asOfUtc - expected).TotalDays);
            decimal lastAmount = 0;
            // The amount of the last order day, reported as what the missed cycle would be worth.
            foreach (var fact in byDate[dates[dates.Count - 1]]) lastAmount += fact.BaseAmount.GetValueOrDefault();
            profiles.Add(new ReorderSeries
            {
                Key = item.Key, Facts = item.Value, Intervals = intervals, Interval = interval, Expected = expected,
                Delay = delay, Risk = interval == 0 ? 0 : Math.Min(1m, delay / interval), LastAmount = lastAmount,
                Trend = intervals.Count < 2 ? 0 : intervals[intervals.Count - 1] - intervals[intervals.Count - 2]
            });
        }
        if (profiles.Count == 0) return Unavailable(sales, "At least two dated orders at customer-item grain are required.");
        profiles.Sort(delegate(ReorderSeries left, ReorderSeries right)
        {
            var risk = right.Risk.CompareTo(left.Risk);
            return risk != 0 ? risk : StringComparer.Ordinal.Compare(left.Key, right.Key);
        });
        var selected = profiles[0];
        CommercialMetricResult result;
        // Any mode other than expected, delay or risk falls through to the median interval.
        if (mode == "interval") result = Value(selected.Interval, selected.Intervals.Count, selected.Facts);
        // The expected date is returned as fractional days since the Unix epoch, with the date
        // itself on DateUtc.
        if (mode == "expected") { result = Value((decimal)(selected.Expected - UnixEpoch).TotalDays, selected.Intervals.Count, selected.Facts); result.DateUtc = selected.Expected; }
        else if (mode == "delay") result = Value(selected.Delay, selected.Intervals.Count, selected.Facts);
        else if (mode == "risk") result = Value(selected.Risk, selected.Intervals.Count, selected.Facts);
        else result = Value(selected.Interval, selected.Intervals.Count, selected.Facts);
        // The series key is reported with the internal separator replaced by a pipe, as
        // "party|item".
        result.Attributes["customerItemSeries"] = selected.Key.Replace("\u001F", "|");
        result.Attributes["historicalCycleDays"] = selected.Interval;
        result.Attributes["missedCycleAmount"] = selected.LastAmount;
        result.Attributes["intervalTrendDays"] = selected.Trend;
        return result;
    }

    /// <summary>
    /// Half the sum of absolute differences between each key's share of the earlier-half total and
    /// of the later-half total, a distance between 0 and 1 when amounts are non-negative. Example:
    /// item shares A 0.5, B 0.5 then A 0.8, B 0.2 give (0.3 + 0.3) / 2 = 0.3. Both halves need a
    /// positive total; facts without the dimension still count in the totals, so the shares need
    /// not add up to 1.
    /// </summary>
    private static CommercialMetricResult MixChange(IList<OntologyCommercialFact> facts, DateTime start, DateTime end, string dimension)
    {
        var middle = start.AddTicks((end - start).Ticks / 2);
        var previous = InWindow(facts, start, middle, false);
        var current = InWindow(facts, middle, end, true);
        var previousTotal = SumNullableAmount(previous); var currentTotal = SumNullableAmount(current);
        if (previousTotal <= 0 || currentTotal <= 0) return Unavailable(Concat(previous, current), "Positive comparable amounts are required in both mix windows.");
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        var previousMap = AmountMap(previous, dimension, keys); var currentMap = AmountMap(current, dimension, keys);
        decimal distance = 0;
        foreach (var key in keys)
        {
            decimal previousValue, currentValue;
            previousMap.TryGetValue(key, out previousValue); currentMap.TryGetValue(key, out currentValue);
            distance += Math.Abs(previousValue / previousTotal - currentValue / currentTotal);
        }
        var value = distance / 2;
        var sample = previous.Count + current.Count;
        return Value(value, sample, Concat(previous, current));
    }

    /// <summary>
    /// Total discount divided by total gross amount, over sales that carry both; e.g. discounts 50
    /// on gross 1000 gives 0.05.
    /// </summary>
    private static CommercialMetricResult DiscountRate(IList<OntologyCommercialFact> sales)
    {
        decimal discount = 0, gross = 0;
        var used = new List<OntologyCommercialFact>();
        foreach (var fact in sales)
        {
            if (!fact.GrossAmount.HasValue || !fact.DiscountAmount.HasValue) continue;
            discount += fact.DiscountAmount.Value; gross += fact.GrossAmount.Value; used.Add(fact);
        }
        return Ratio(discount, gross, used, "Gross pre-discount and discount amounts are required.");
    }

    /// <summary>
    /// Fulfilled share of net ordered quantity; each order counts at most its own net ordered
    /// quantity, so over-delivery on one order cannot hide a shortfall on another. Example: orders
    /// 100 received 120 and 50 received 25 give (100 + 25) / 150.
    /// </summary>
    private static CommercialMetricResult OrderCompletion(OntologyCommercialInput input, IList<OntologyCommercialFact> orders)
    {
        decimal orderedTotalForComplete = 0, completed = 0;
        var used = new List<OntologyCommercialFact>();
        foreach (var fact in orders)
        {
            decimal netOrdered, netReceived;
            if (!TryNetOrderQuantities(input, fact, out netOrdered, out netReceived)) continue;
            orderedTotalForComplete += netOrdered; completed += Math.Min(netOrdered, netReceived); used.Add(fact);
        }
        // One order without comparable quantities makes the whole metric unavailable; an empty
        // order list falls through to Ratio and is unavailable for a zero denominator.
        if (used.Count != orders.Count) return UnavailableQuantityEvidence(orders, used.Count, "Every sales order requires comparable normalized ordered and fulfilled quantities.");
        return Ratio(completed, orderedTotalForComplete, used, "No comparable normalized sales order and fulfillment quantities.");
    }


    /// <summary>
    /// Mean days from invoice to payment over sales with both dates on or before as-of.
    /// </summary>
    private static CommercialMetricResult AveragePaymentDays(IList<OntologyCommercialFact> sales, DateTime asOfUtc)
    {
        decimal total = 0; var used = new List<OntologyCommercialFact>();
        foreach (var fact in sales)
        {
            if (!HasDate(fact.InvoiceDateUtc) || !HasDate(fact.PaymentDateUtc)) continue;
            if (Date(fact.InvoiceDateUtc) > asOfUtc || Date(fact.PaymentDateUtc) > asOfUtc) continue;
            total += (decimal)(Date(fact.PaymentDateUtc) - Date(fact.InvoiceDateUtc)).TotalDays; used.Add(fact);
        }
        return used.Count == 0 ? Unavailable(used, "No invoice and payment dates.") : Value(total / used.Count, used.Count, used);
    }

    /// <summary>
    /// Later-half average payment days minus earlier-half, so a positive value means customers are
    /// paying more slowly.
    /// </summary>
    private static CommercialMetricResult PaymentDeterioration(IList<OntologyCommercialFact> sales, DateTime start, DateTime end, DateTime asOfUtc)
    {
        var middle = start.AddTicks((end - start).Ticks / 2);
        var previous = AveragePaymentDays(InWindow(sales, start, middle, false), asOfUtc);
        var current = AveragePaymentDays(InWindow(sales, middle, end, true), asOfUtc);
        if (!previous.Value.HasValue || !current.Value.HasValue) return Unavailable(Concat(previous.Facts, current.Facts), "Payment observations are required in both period halves.");
        return Value(current.Value.Value - previous.Value.Value, previous.SampleSize + current.SampleSize, Concat(previous.Facts, current.Facts));
    }

    /// <summary>
    /// Counts orders by DocumentId, falling back to FactId, so several lines of one document count
    /// once.
    /// </summary>
    private static int DistinctDocumentCount(IList<OntologyCommercialFact> facts)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fact in facts) ids.Add(String.IsNullOrWhiteSpace(fact.DocumentId) ? fact.FactId : fact.DocumentId);
        return ids.Count;
    }

    /// <summary>
    /// Sums base quantity per UTC day, fills every day between the first and last dated day with
    /// zero when nothing was recorded, and measures the dispersion with
    /// OntologyMath.MedianAbsoluteDeviation. Example: 10 on 1 January and 4 on 3 January give the
    /// series 10, 0, 4. Signed returns lower their day's total.
    /// </summary>
    private static CommercialMetricResult DemandVariability(IList<OntologyCommercialFact> facts)
    {
        var byDate = new SortedDictionary<DateTime, decimal>();
        foreach (var fact in facts)
        {
            if (!HasDate(fact.DateUtc)) continue;
            var day = Date(fact.DateUtc).Date; decimal current; byDate.TryGetValue(day, out current); byDate[day] = current + fact.BaseQuantity.GetValueOrDefault();
        }
        if (byDate.Count == 0) return Unavailable(facts, "Dated normalized demand is required.");
        var first = FirstKey(byDate);
        var last = LastKey(byDate);
        var values = new List<decimal>();
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            decimal value; byDate.TryGetValue(day, out value); values.Add(value);
        }
        return Value(OntologyMath.MedianAbsoluteDeviation(values), facts.Count, facts);
    }

    /// <summary>
    /// Sums base quantity per calendar month and returns (highest month minus lowest) / highest,
    /// clamped to [0, 1]. Example: months of 100 and 40 give 0.6. Only months that contain dated
    /// facts count; a month with no facts is not treated as zero.
    /// </summary>
    private static CommercialMetricResult Seasonality(IList<OntologyCommercialFact> facts)
    {
        var months = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            if (!HasDate(fact.DateUtc)) continue;
            var key = Date(fact.DateUtc).ToString("yyyy-MM", CultureInfo.InvariantCulture); decimal current; months.TryGetValue(key, out current); months[key] = current + fact.BaseQuantity.GetValueOrDefault();
        }
        if (months.Count < 2) return Unavailable(facts, "At least two observed demand months are required.");
        decimal minimum = decimal.MaxValue, maximum = 0;
        foreach (var value in months.Values) { minimum = Math.Min(minimum, value); maximum = Math.Max(maximum, value); }
        if (maximum <= 0) return Unavailable(facts, "Positive monthly demand is required.");
        return Value(Math.Min(1m, Math.Max(0m, (maximum - minimum) / maximum)), facts.Count, facts);
    }

    /// <summary>
    /// Wraps Weighted: unavailable when no fact has both a normalized unit value and a non-zero
    /// quantity.
    /// </summary>
    private static CommercialMetricResult WeightedField(IList<OntologyCommercialFact> facts, bool cost)
    {
        var value = Weighted(facts, cost);
        return value.HasValue ? Value(value.Value, facts.Count, facts) : Unavailable(facts, "Positive base quantity and normalized unit value are required.");
    }

    /// <summary>
    /// Weighs each normalized unit cost or price by the absolute base quantity, so return lines add
    /// weight rather than subtract it; facts with zero or missing quantity are left out, and none
    /// left gives null.
    /// </summary>
    private static decimal? Weighted(IList<OntologyCommercialFact> facts, bool cost)
    {
        var values = new List<WeightedDecimal>();
        foreach (var fact in facts)
        {
            var unit = cost ? fact.NormalizedUnitCost : fact.NormalizedUnitPrice;
            var quantity = Math.Abs(fact.BaseQuantity.GetValueOrDefault());
            if (unit.HasValue && quantity > 0) values.Add(new WeightedDecimal(unit.Value, quantity));
        }
        return values.Count == 0 ? (decimal?)null : OntologyMath.WeightedAverage(values);
    }

    /// <summary>
    /// Relative change of the quantity-weighted unit value between the two halves of the period,
    /// split as in MarginErosion; the earlier value must be non-zero.
    /// </summary>
    private static CommercialMetricResult PeriodWeightedChange(IList<OntologyCommercialFact> facts, DateTime start, DateTime end, bool cost)
    {
        var middle = start.AddTicks((end - start).Ticks / 2);
        var previous = InWindow(facts, start, middle, false);
        var current = InWindow(facts, middle, end, true);
        var previousValue = Weighted(previous, cost);
        var currentValue = Weighted(current, cost);
        if (!previousValue.HasValue || !currentValue.HasValue || previousValue.Value == 0) return Unavailable(Concat(previous, current), "Positive comparable normalized values are required in both period halves.");
        var value = (currentValue.Value - previousValue.Value) / previousValue.Value;
        var sample = previous.Count + current.Count;
        return Value(value, sample, Concat(previous, current));
    }

    /// <summary>
    /// Keeps the newest snapshot for each item and location pair by parsed date; on equal dates the
    /// fact that sorts later by CompareFacts wins. Output is in key order.
    /// </summary>
    private static List<OntologyCommercialFact> LatestStocks(IList<OntologyCommercialFact> stocks)
    {
        var latest = new SortedDictionary<string, OntologyCommercialFact>(StringComparer.Ordinal);
        foreach (var fact in stocks)
        {
            var key = (fact.ItemId ?? String.Empty) + "\u001F" + (fact.LocationId ?? String.Empty);
            OntologyCommercialFact current;
            if (!latest.TryGetValue(key, out current) || CompareFactRecency(current, fact) < 0) latest[key] = fact;
        }
        return new List<OntologyCommercialFact>(latest.Values);
    }

    /// <summary>
    /// Sums stock on hand, or committed quantity when field is "committed"; any other field name
    /// reads on-hand stock. Committed may be absent and then counts as zero, but on hand must be
    /// present. If one snapshot is not comparable, the whole sum is unavailable with the rejected
    /// count.
    /// </summary>
    private static CommercialMetricResult StockSum(OntologyCommercialInput input, IList<OntologyCommercialFact> stocks, string field)
    {
        if (stocks.Count == 0) return Unavailable(stocks, "No latest stock snapshots.");
        var comparable = ComparableOperationalQuantityFacts(input, stocks, field == "committed" ? "committed" : "stock", field == "committed");
        if (comparable.Count != stocks.Count) return UnavailableQuantityEvidence(stocks, comparable.Count, "Every stock snapshot requires a comparable normalized " + field + " base quantity.");
        decimal total = 0;
        foreach (var fact in comparable)
        {
            decimal quantity;
            var valid = field == "committed" ? TryOptionalOperationalBaseQuantity(fact, "committed", false, out quantity) : TryOperationalBaseQuantity(fact, "stock", false, out quantity);
            if (!valid) continue;
            total += quantity;
        }
        return Value(total, comparable.Count, comparable);
    }

    /// <summary>
    /// Stock on hand is required and committed is optional; both are read from base values or
    /// same-UOM source values.
    /// </summary>
    private static bool TryStockQuantities(OntologyCommercialFact fact, out decimal stock, out decimal committed)
    {
        stock = 0m;
        committed = 0m;
        return TryOperationalBaseQuantity(fact, "stock", false, out stock) &&
               TryOptionalOperationalBaseQuantity(fact, "committed", false, out committed);
    }

    /// <summary>
    /// Keeps snapshots in the input UOM whose stock and committed quantities can both be read.
    /// </summary>
    private static List<OntologyCommercialFact> ComparableStockQuantityFacts(OntologyCommercialInput input, IList<OntologyCommercialFact> facts)
    {
        var result = new List<OntologyCommercialFact>();
        decimal stock, committed;
        foreach (var fact in facts)
            if (String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal) && TryStockQuantities(fact, out stock, out committed)) result.Add(fact);
        return result;
    }

    /// <summary>
    /// Keeps facts in the input UOM whose named quantity can be read; optional makes an absent
    /// quantity acceptable as zero.
    /// </summary>
    private static List<OntologyCommercialFact> ComparableOperationalQuantityFacts(OntologyCommercialInput input, IList<OntologyCommercialFact> facts, string field, bool optional)
    {
        var result = new List<OntologyCommercialFact>();
        decimal quantity;
        foreach (var fact in facts)
        {
            var valid = String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal) &&
                        (optional ? TryOptionalOperationalBaseQuantity(fact, field, false, out quantity) : TryOperationalBaseQuantity(fact, field, false, out quantity));
            if (valid) result.Add(fact);
        }
        return result;
    }

    /// <summary>
    /// Forecast demand dated strictly after as-of, ordered by date, so the last element is the end
    /// of the forecast horizon.
    /// </summary>
    private static List<OntologyCommercialFact> FutureForecastEvidence(IList<OntologyCommercialFact> facts, DateTime asOfUtc)
    {
        var result = Type(facts, "forecast_demand").FindAll(f => HasDate(f.DateUtc) && Date(f.DateUtc) > asOfUtc);
        result.Sort(CompareFactDates);
        return result;
    }

    /// <summary>
    /// Projects available stock forward one day at a time from the day after as-of to the last
    /// forecast day. Available starts as the sum of on-hand minus committed, each day's incoming
    /// open quantity is added before that day's demand is taken, and the first day demand exceeds
    /// what remains is the stockout day. Example: 20 available and demand of 8 on each of days 1 to
    /// 3 leaves 4 before day 3, so day 3 is the stockout and cover is 2 days. The median supplier
    /// lead time, when known, is attached as an attribute.
    /// </summary>
    private static CommercialMetricResult StockProjection(string code, OntologyCommercialInput input, IList<OntologyCommercialFact> all, IList<OntologyCommercialFact> stocks, IList<OntologyCommercialFact> incoming, DateTime asOfUtc)
    {
        var forecast = FutureForecastEvidence(all, asOfUtc);
        var forecastQuantities = ComparableDirectQuantityFacts(input, forecast);
        var stockQuantities = ComparableStockQuantityFacts(input, stocks);
        var incomingQuantities = ComparableOperationalQuantityFacts(input, incoming, "open", false);
        // Any stock, incoming or forecast fact that cannot be read in the input UOM makes the
        // projection unavailable, since leaving one out would shift the stockout day.
        if (stockQuantities.Count != stocks.Count || incomingQuantities.Count != incoming.Count || forecastQuantities.Count != forecast.Count)
        {
            var evidence = Concat(stocks, incoming, forecast);
            return UnavailableQuantityEvidence(evidence,
                stockQuantities.Count + incomingQuantities.Count + forecastQuantities.Count,
                "Every stock and incoming supply fact requires a comparable normalized quantity.");
        }
        if (stocks.Count == 0 || forecastQuantities.Count == 0) return Unavailable(Concat(stocks, forecastQuantities), "Latest stock and dated demand distribution are required.");
        decimal remaining = 0;
        foreach (var stock in stockQuantities)
        {
            decimal onHand, committed;
            TryStockQuantities(stock, out onHand, out committed);
            remaining += onHand - committed;
        }
        var demand = new SortedDictionary<DateTime, decimal>();
        foreach (var forecastFact in forecastQuantities)
        {
            var day = Date(forecastFact.DateUtc).Date;
            decimal current; demand.TryGetValue(day, out current);
            demand[day] = current + Math.Max(0m, forecastFact.BaseQuantity.GetValueOrDefault());
        }
        var supply = new SortedDictionary<DateTime, decimal>();
        foreach (var fact in incomingQuantities)
        {
            if (!HasDate(fact.DateUtc)) continue;
            var day = Date(fact.DateUtc).Date;
            decimal current; supply.TryGetValue(day, out current);
            // Negative open quantities count as zero supply.
            decimal open; TryOperationalBaseQuantity(fact, "open", false, out open); supply[day] = current + Math.Max(0m, open);
        }
        var last = LastKey(demand);
        DateTime? stockout = null;
        // Days are compared at midnight UTC; demand and supply dated on or before as-of have
        // already been excluded by FutureForecastEvidence and by the incoming filter.
        for (var day = asOfUtc.Date.AddDays(1); day <= last; day = day.AddDays(1))
        {
            decimal arrivals; if (supply.TryGetValue(day, out arrivals)) remaining += arrivals;
            decimal usage; demand.TryGetValue(day, out usage);
            // The stockout day itself is not covered, which is why cover subtracts one day from
            // it.
            if (remaining - usage < 0) { stockout = day; break; }
            remaining -= usage;
        }
        var orderEvidence = DerivedSupplierReceiptFacts(input, all, asOfUtc);
        var timing = LeadPercentile(orderEvidence, true, 0.5m);
        var coverageEvidence = Concat(stocks, incoming, forecastQuantities, timing.Facts);
        // With a stockout, cover is the whole days from as-of to the stockout day minus one;
        // without one it is the days to the last forecast day and only a lower bound.
        var coverage = stockout.HasValue ? Math.Max(0, (int)(stockout.Value - asOfUtc.Date).TotalDays - 1) : Math.Max(0, (int)(last - asOfUtc.Date).TotalDays);
        if (code == "item.stock_cover_days")
        {
            if (!stockout.HasValue)
            {
                // No stockout inside the horizon gives an unavailable result whose lowerBoundDays
                // attribute still carries the known minimum cover.
                var lowerBound = Unavailable(coverageEvidence, "No stockout occurs within the explicit dated forecast horizon, so stock cover is only a lower bound.");
                lowerBound.Attributes["lowerBoundDays"] = coverage;
                if (timing.Value.HasValue) lowerBound.Attributes["supplierLeadTimeDays"] = timing.Value.Value;
                return lowerBound;
            }
            var exact = Value(coverage, coverageEvidence.Count, coverageEvidence);
            if (timing.Value.HasValue) exact.Attributes["supplierLeadTimeDays"] = timing.Value.Value;
            return exact;
        }
        if (!stockout.HasValue) return Unavailable(coverageEvidence, "No stockout occurs within the explicit dated demand horizon.");
        // The stockout date is returned as days since the Unix epoch, with the date itself on
        // DateUtc.
        var result = Value((decimal)(stockout.Value - UnixEpoch).TotalDays, coverageEvidence.Count, coverageEvidence);
        result.DateUtc = stockout.Value;
        if (timing.Value.HasValue) result.Attributes["supplierLeadTimeDays"] = timing.Value.Value;
        return result;
    }

    /// <summary>
    /// Reorder point is forecast demand between as-of and as-of plus the median complete-receipt
    /// lead time, plus a safety term from OntologyMath.MedianAbsoluteDeviation of those forecast
    /// quantities. Example: lead 10 days and forecasts of 5 on day 3, 5 on day 7 and 6 on day 12
    /// give 10 units of demand plus a safety term of 0. The forecast must reach at least the lead
    /// horizon, otherwise demand inside it could be missing.
    /// </summary>
    private static CommercialMetricResult ReorderPoint(OntologyCommercialInput input, IList<OntologyCommercialFact> facts, DateTime asOfUtc)
    {
        var orderEvidence = DerivedSupplierReceiptFacts(input, facts, asOfUtc);
        var lead = SupplierLeadQuantityResult(LeadPercentile(orderEvidence, true, 0.5m), SupplierOrderQuantityEvidence(facts, asOfUtc), orderEvidence);
        var forecast = FutureForecastEvidence(facts, asOfUtc);
        var forecastQuantities = ComparableDirectQuantityFacts(input, forecast);
        if (forecastQuantities.Count != forecast.Count)
        {
            var evidence = Concat(lead.Facts, forecast);
            // With a null result, QuantityEvidenceResult always returns unavailable, flagging the
            // forecasts that lack comparable quantities.
            return QuantityEvidenceResult(null, evidence, lead.SampleSize + forecastQuantities.Count, evidence.Count, forecast.Count - forecastQuantities.Count, false, "Every dated demand forecast requires a comparable normalized quantity.");
        }
        // ExpectedSampleSize is present only when SupplierLeadQuantityResult recorded rejected
        // orders, so that case is reported as quantity evidence and otherwise as a plain
        // unavailable result.
        if (!lead.Value.HasValue) return lead.ExpectedSampleSize.HasValue ? UnavailableQuantityEvidence(Concat(lead.Facts, forecastQuantities), lead.SampleSize + forecastQuantities.Count, "Complete comparable lead-time and dated demand evidence are required.") : Unavailable(Concat(lead.Facts, forecastQuantities), "Complete lead-time and dated demand evidence are required.");
        if (forecastQuantities.Count == 0) return Unavailable(lead.Facts, "Complete lead-time and dated demand evidence are required.");
        decimal required = 0;
        var values = new List<decimal>();
        var leadHorizon = asOfUtc.AddDays((double)lead.Value.Value);
        if (Date(forecastQuantities[forecastQuantities.Count - 1].DateUtc) < leadHorizon)
        {
            return Unavailable(Concat(lead.Facts, forecastQuantities), "Forecast horizon is shorter than the observed supplier lead-time horizon required for a reorder point.");
        }
        foreach (var fact in forecastQuantities)
        {
            if (Date(fact.DateUtc) > leadHorizon) continue;
            var value = Math.Max(0m, fact.BaseQuantity.GetValueOrDefault());
            required += value; values.Add(value);
        }
        if (values.Count == 0) return Unavailable(Concat(lead.Facts, forecastQuantities), "No forecast demand falls within the observed lead-time horizon.");
        var safety = OntologyMath.MedianAbsoluteDeviation(values);
        var sample = lead.SampleSize + values.Count;
        return Value(required + safety, sample, Concat(lead.Facts, forecastQuantities));
    }


    /// <summary>
    /// Stock-weighted average unit cost over the snapshots. Any snapshot without a verified cost,
    /// or whose stock cannot be read, yields null; negative stock counts as zero and a zero total
    /// also yields null.
    /// </summary>
    private static decimal? LatestVerifiedStockCost(IList<OntologyCommercialFact> stocks)
    {
        decimal totalCost = 0, totalStock = 0;
        foreach (var fact in stocks)
        {
            if (!fact.ActualCostVerified || !fact.UnitCost.HasValue) return null;
            decimal stock, committed;
            if (!TryStockQuantities(fact, out stock, out committed)) return null;
            var quantity = Math.Max(0m, stock);
            totalCost += fact.UnitCost.Value * quantity;
            totalStock += quantity;
        }
        return totalStock == 0 ? null : (decimal?)(totalCost / totalStock);
    }


    /// <summary>
    /// Sum of each location's distance from the mean stock, divided by total stock. Example: 30 and
    /// 10 give mean 20, distance 20 and a result of 0.5. Negative stock counts as zero, fewer than
    /// two locations give 0, and zero total stock is unavailable.
    /// </summary>
    private static CommercialMetricResult LocationImbalance(OntologyCommercialInput input, IList<OntologyCommercialFact> stocks)
    {
        var quantities = ComparableStockQuantityFacts(input, stocks);
        if (quantities.Count != stocks.Count) return UnavailableQuantityEvidence(stocks, quantities.Count, "Every location requires a comparable normalized stock quantity.");
        if (quantities.Count < 2) return Value(0, quantities.Count, quantities);
        decimal total = 0;
        foreach (var fact in quantities)
        {
            OntologyCommercialFact fact2 = fact;
            decimal stock, committed;
            TryStockQuantities(fact2, out stock, out committed);
            total += Math.Max(0, stock);
        }
        if (total == 0) return Unavailable(quantities, "Positive location stock is required.");
        var average = total / quantities.Count;
        decimal distance = 0;
        foreach (var fact in quantities)
        {
            OntologyCommercialFact fact2 = fact;
            decimal stock, committed;
            TryStockQuantities(fact2, out stock, out committed);
            distance += Math.Abs(Math.Max(0, stock) - average);
        }
        return Value(distance / total, quantities.Count, quantities);
    }

    private static bool HasBomCycle(IList<OntologyCommercialFact> components)
    {
        var graph = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            if (String.IsNullOrWhiteSpace(component.ParentItemId) || String.IsNullOrWhiteSpace(component.ItemId)) continue;
            List<string> values; if (!graph.TryGetValue(component.ParentItemId, out values)) { values = new List<string>(); graph.Add(component.ParentItemId, values); }
            if (!values.Contains(component.ItemId)) values.Add(component.ItemId);
        }
        var visited = new HashSet<string>(StringComparer.Ordinal); var visiting = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in graph.Keys) if (CycleFrom(node, graph, visiting, visited)) return true;
        return false;
    }

    private static bool CycleFrom(string node, IDictionary<string, List<string>> graph, ISet<string> visiting, ISet<string> visited)
    {
        if (visiting.Contains(node)) return true;
        if (visited.Contains(node)) return false;
        visiting.Add(node);
        List<string> children;
        if (graph.TryGetValue(node, out children))
        {
            children.Sort(StringComparer.Ordinal);
            foreach (var child in children) if (CycleFrom(child, graph, visiting, visited)) return true;
        }
        visiting.Remove(node);
        visited.Add(node);
        return false;
    }

    /// <summary>
    /// Adds a named quantity over facts in the input UOM and returns whether every fact was
    /// comparable; total and comparableCount cover only the comparable ones. "writeoff" and
    /// "purchased" may be absent and count as zero; "writeoff" and "actual-component" are added as
    /// absolute values.
    /// </summary>
    private static bool TrySumField(OntologyCommercialInput input, IList<OntologyCommercialFact> facts, string field, out decimal total, out int comparableCount)
    {
        total = 0;
        comparableCount = 0;
        var allComparable = true;
        foreach (var fact in facts)
        {
            if (!String.Equals(fact.BaseUom, input.BaseUom, StringComparison.Ordinal))
            {
                allComparable = false;
                continue;
            }
            decimal quantity;
            var valid = field == "writeoff" || field == "purchased"
                ? TryOptionalOperationalBaseQuantity(fact, field, false, out quantity)
                : TryOperationalBaseQuantity(fact, field, false, out quantity);
            if (!valid)
            {
                allComparable = false;
                continue;
            }
            total += field == "writeoff" || field == "actual-component" ? Math.Abs(quantity) : quantity;
            comparableCount++;
        }
        return allComparable;
    }

    /// <summary>
    /// Zero denominator means unavailable; otherwise the sample size is the number of evidence
    /// facts, not the denominator.
    /// </summary>
    private static CommercialMetricResult Ratio(decimal numerator, decimal denominator, IList<OntologyCommercialFact> facts, string reason)
    {
        return denominator == 0 ? Unavailable(facts, reason) : Value(numerator / denominator, facts.Count, facts);
    }

    /// <summary>
    /// Sorts a copy before calling OntologyMath.Percentile, so callers can collect values in any
    /// order.
    /// </summary>
    private static CommercialMetricResult Percentile(IList<decimal> values, decimal percentile, IList<OntologyCommercialFact> facts, string reason)
    {
        if (values.Count == 0) return Unavailable(facts, reason);
        var sorted = new List<decimal>(values); sorted.Sort();
        return Value(OntologyMath.Percentile(sorted, percentile), values.Count, facts);
    }

    /// <summary>
    /// A negative sample size is clamped to zero and the evidence is copied into a new list.
    /// </summary>
    private static CommercialMetricResult Value(decimal value, int sampleSize, IList<OntologyCommercialFact> facts)
    {
        return new CommercialMetricResult { Value = value, SampleSize = Math.Max(0, sampleSize), Facts = facts == null ? new List<OntologyCommercialFact>() : new List<OntologyCommercialFact>(facts) };
    }

    /// <summary>
    /// The sample size of an unavailable result is the number of evidence facts it carries.
    /// </summary>
    private static CommercialMetricResult Unavailable(IList<OntologyCommercialFact> facts, string reason)
    {
        return new CommercialMetricResult { Value = null, SampleSize = facts == null ? 0 : facts.Count, Facts = facts == null ? new List<OntologyCommercialFact>() : new List<OntologyCommercialFact>(facts), Reason = reason };
    }

    /// <summary>
    /// Unavailable result flagged with how many of the evidence facts were comparable and how many
    /// were not.
    /// </summary>
    private static CommercialMetricResult UnavailableQuantityEvidence(IList<OntologyCommercialFact> facts, int comparableSampleSize, string reason)
    {
        var expected = facts == null ? 0 : facts.Count;
        return QuantityEvidenceResult(null, facts, comparableSampleSize, expected, Math.Max(0, expected - comparableSampleSize), false, reason);
    }

    /// <summary>
    /// Attaches quantity-evidence counts to a result. The given value is kept only when partial
    /// values are allowed and at least one comparable fact exists; otherwise it is replaced by an
    /// unavailable result with the reason. The passed result is changed in place: its sample size
    /// becomes the comparable count, the expected size becomes at least that count, the facts are
    /// replaced with the given evidence, and rejectedQuantityEvidenceCount is set. Example: 8
    /// source facts with 6 comparable and partial allowed keeps the value with sample 6, expected
    /// 8, rejected 2.
    /// </summary>
    private static CommercialMetricResult QuantityEvidenceResult(CommercialMetricResult result, IList<OntologyCommercialFact> facts, int comparableSampleSize, int expectedSampleSize, int rejectedEvidenceCount, bool allowPartialValue, string reason)
    {
        var comparable = Math.Max(0, comparableSampleSize);
        var expected = Math.Max(comparable, expectedSampleSize);
        var usableValue = result != null && result.Value.HasValue && allowPartialValue && comparable > 0;
        if (!usableValue) result = Unavailable(facts, reason);
        result.SampleSize = comparable;
        result.ExpectedSampleSize = expected;
        result.Facts = facts == null ? new List<OntologyCommercialFact>() : new List<OntologyCommercialFact>(facts);
        result.Attributes["rejectedQuantityEvidenceCount"] = Math.Max(0, rejectedEvidenceCount);
        return result;
    }

    /// <summary>
    /// Start is inclusive; the end is exclusive for earlier halves and inclusive for later halves,
    /// so a fact at the midpoint lands only in the later half.
    /// </summary>
    private static List<OntologyCommercialFact> InWindow(IList<OntologyCommercialFact> facts, DateTime start, DateTime end, bool inclusiveEnd)
    {
        return new List<OntologyCommercialFact>(facts).FindAll(fact => { if (!HasDate(fact.DateUtc)) return false; var date = Date(fact.DateUtc); return date >= start && (inclusiveEnd ? date <= end : date < end); });
    }


    /// <summary>
    /// Sums base amount per dimension value and adds each value to the shared key set, so MixChange
    /// visits keys seen in either window.
    /// </summary>
    private static SortedDictionary<string, decimal> AmountMap(IList<OntologyCommercialFact> facts, string dimension, ISet<string> keys)
    {
        var map = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            var key = Dimension(fact, dimension); if (String.IsNullOrWhiteSpace(key)) continue;
            decimal current; map.TryGetValue(key, out current); map[key] = current + fact.BaseAmount.GetValueOrDefault(); keys.Add(key);
        }
        return map;
    }

    /// <summary>
    /// Unknown dimension names give null, which callers treat as a missing key.
    /// </summary>
    private static string Dimension(OntologyCommercialFact fact, string dimension)
    {
        if (dimension == "party") return fact.PartyId; if (dimension == "item") return fact.ItemId; if (dimension == "project") return fact.ProjectId; return null;
    }

    /// <summary>
    /// Uses the same parse settings as Utc, so Date never throws for a value that passed this test.
    /// </summary>
    private static bool HasDate(string value)
    {
        DateTime parsed;
        return !String.IsNullOrWhiteSpace(value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed);
    }

    private static DateTime Date(string value)
    {
        return Utc(value, "fact date");
    }

    /// <summary>
    /// Sorted keys make the first one the earliest; an empty map gives DateTime.MinValue.
    /// </summary>
    private static DateTime FirstKey(SortedDictionary<DateTime, decimal> values)
    {
        foreach (var key in values.Keys) return key;
        return DateTime.MinValue;
    }

    /// <summary>
    /// Walks all keys to reach the last; an empty map gives DateTime.MinValue, which makes
    /// StockProjection's day loop run zero times.
    /// </summary>
    private static DateTime LastKey(SortedDictionary<DateTime, decimal> values)
    {
        var result = DateTime.MinValue;
        foreach (var key in values.Keys) result = key;
        return result;
    }

    /// <summary>
    /// Deterministic order used by every sort: nulls first, then FactId, Type and the raw DateUtc
    /// string, all ordinal. Dates are compared as text here, not as instants.
    /// </summary>
    private static int CompareFacts(OntologyCommercialFact left, OntologyCommercialFact right)
    {
        if (ReferenceEquals(left, right)) return 0;
        if (left == null) return -1;
        if (right == null) return 1;
        var value = StringComparer.Ordinal.Compare(left.FactId ?? String.Empty, right.FactId ?? String.Empty);
        if (value != 0) return value;
        value = StringComparer.Ordinal.Compare(left.Type ?? String.Empty, right.Type ?? String.Empty);
        if (value != 0) return value;
        return StringComparer.Ordinal.Compare(left.DateUtc ?? String.Empty, right.DateUtc ?? String.Empty);
    }

    /// <summary>
    /// Orders by parsed date with unparsable or missing dates treated as the earliest, then by
    /// CompareFacts to break ties.
    /// </summary>
    private static int CompareFactDates(OntologyCommercialFact left, OntologyCommercialFact right)
    {
        var leftDate = HasDate(left.DateUtc) ? Date(left.DateUtc) : DateTime.MinValue;
        var rightDate = HasDate(right.DateUtc) ? Date(right.DateUtc) : DateTime.MinValue;
        var value = leftDate.CompareTo(rightDate);
        return value != 0 ? value : CompareFacts(left, right);
    }

    /// <summary>
    /// Recency is date order; a positive or negative result says which fact is newer.
    /// </summary>
    private static int CompareFactRecency(OntologyCommercialFact left, OntologyCommercialFact right)
    {
        return CompareFactDates(left, right);
    }

    /// <summary>
    /// Item metrics. Scope matching also picks up facts whose ParentItemId is the scoped item.
    /// Stock is the latest dated snapshot per item and location on or before as-of, while incoming
    /// supply is open-quantity facts dated after as-of. Demand is sales plus verified linked sale
    /// returns in the period, and facts among them without comparable quantities are counted as
    /// violations and reported on the demand-based results.
    /// </summary>
    private static CommercialMetricResult Item(string code, OntologyCommercialInput input, IList<OntologyCommercialFact> all, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc)
    {
        var scoped = ScopedItemFacts(input, all); var through = ThroughAsOf(scoped, asOfUtc); var period = PeriodFacts(scoped, periodStartUtc, periodEndUtc, asOfUtc);
        var sales = Comparable(input, period, "sale", true, true);
        var returns = Comparable(input, period, "sale_return", true, true);
        var credits = Comparable(input, period, "customer_credit", true, false);
        var purchases = ComparablePurchases(input, period);
        var stocks = LatestStocks(Type(through, "stock").FindAll(f => HasDate(f.DateUtc)));
        var incoming = Type(scoped, "incoming").FindAll(f => (f.OpenQuantity.HasValue || f.BaseOpenQuantity.HasValue) && HasDate(f.DateUtc) && Date(f.DateUtc) > asOfUtc);
        var sourceDemand = Concat(QuantityEvidenceFacts(period, "sale"), QuantityEvidenceFacts(period, "sale_return"));
        var demand = ComparableDirectQuantityFacts(input, sourceDemand);
        var demandViolations = sourceDemand.Count - demand.Count;
        if (code == "item.sales_quantity")
        {
            var result = SumQuantity(demand);
            // Demand metrics keep their partial value when some demand facts were rejected, but
            // report the rejected count.
            return demandViolations == 0 ? result : QuantityEvidenceResult(result, sourceDemand, demand.Count, sourceDemand.Count, demandViolations, true, "Comparable normalized sales quantities are required.");
        }
        // Signed revenue: verified returns and credits net against sales.
        if (code == "item.sales_value") return SumAmount(Concat(sales, returns, credits));
        if (code == "item.demand_velocity")
        {
            var days = EffectivePeriodDays(periodStartUtc, periodEndUtc, asOfUtc);
            // Units per effective period day, e.g. 140 units over a 14-day effective period gives
            // 10.
            var result = demand.Count == 0 ? Unavailable(demand, "Comparable normalized dated demand is required.") : Value(SumNullableQuantity(demand) / days, demand.Count, demand);
            return demandViolations == 0 ? result : QuantityEvidenceResult(result, sourceDemand, demand.Count, sourceDemand.Count, demandViolations, true, "Comparable normalized dated demand is required.");
        }
        if (code == "item.demand_variability")
        {
            var result = DemandVariability(demand);
            return demandViolations == 0 ? result : QuantityEvidenceResult(result, sourceDemand, result.SampleSize, sourceDemand.Count, demandViolations, true, "Comparable normalized dated demand is required.");
        }
        if (code == "item.seasonality_strength")
        {
            var result = Seasonality(demand);
            return demandViolations == 0 ? result : QuantityEvidenceResult(result, sourceDemand, result.SampleSize, sourceDemand.Count, demandViolations, true, "Comparable normalized dated demand is required.");
        }
        if (code == "item.purchase_cost") return WeightedField(purchases, true);
        if (code == "item.cost_change") return PeriodWeightedChange(purchases, periodStartUtc, periodEndUtc, true);
        if (code == "item.cost_volatility") return Volatility(purchases, true);
        if (code == "item.selling_price") return WeightedField(sales, false);
        if (code == "item.price_change") return PeriodWeightedChange(sales, periodStartUtc, periodEndUtc, false);
        // How far cost rose faster than selling price over the period, floored at zero; e.g. cost
        // +10 % and price +4 % give 0.06, while price rising faster gives 0.
        if (code == "item.price_cost_lag")
        {
            var costChange = PeriodWeightedChange(purchases, periodStartUtc, periodEndUtc, true);
            var priceChange = PeriodWeightedChange(sales, periodStartUtc, periodEndUtc, false);
            if (!costChange.Value.HasValue || !priceChange.Value.HasValue) return Unavailable(Concat(costChange.Facts, priceChange.Facts), "Comparable prior/current cost and selling price windows are required.");
            return Value(Math.Max(0m, costChange.Value.Value - priceChange.Value.Value), costChange.SampleSize + priceChange.SampleSize, Concat(costChange.Facts, priceChange.Facts));
        }
        if (code == "item.gross_margin") return GrossMargin(sales, returns, credits, false);
        if (code == "item.margin_erosion") return MarginErosion(sales, returns, credits, periodStartUtc, periodEndUtc);
        if (code == "item.stock_on_hand") return StockSum(input, stocks, "onhand");
        if (code == "item.committed_stock") return StockSum(input, stocks, "committed");
        if (code == "item.available_stock")
        {
            // Available stock is on hand minus committed summed over the latest snapshots; every
            // snapshot must be comparable.
            var quantities = ComparableStockQuantityFacts(input, stocks);
            if (quantities.Count != stocks.Count) return UnavailableQuantityEvidence(stocks, quantities.Count, "Every stock snapshot requires comparable normalized stock and commitment quantities.");
            decimal available = 0;
            foreach (var fact in quantities)
            {
                decimal stock, committed;
                TryStockQuantities(fact, out stock, out committed);
                available += stock - committed;
            }
            return quantities.Count == 0 ? Unavailable(quantities, "No latest stock snapshots.") : Value(available, quantities.Count, quantities);
        }
        if (code == "item.incoming_stock")
        {
            var quantities = ComparableOperationalQuantityFacts(input, incoming, "open", false);
            if (quantities.Count != incoming.Count) return UnavailableQuantityEvidence(incoming, quantities.Count, "Every incoming line requires a comparable normalized open quantity.");
            decimal total = 0;
            foreach (var fact in quantities)
            {
                decimal open;
                TryOperationalBaseQuantity(fact, "open", false, out open);
                total += open;
            }
            // With no incoming lines the result is 0 with a sample size of 1, not unavailable.
            return quantities.Count == 0 ? Value(0, 1, quantities) : Value(total, quantities.Count, quantities);
        }
        if (code == "item.stock_cover_days" || code == "item.expected_stockout_date") return StockProjection(code, input, scoped, stocks, incoming, asOfUtc);
        if (code == "item.reorder_point_suggestion") return ReorderPoint(input, scoped, asOfUtc);
        // Excess is available stock plus incoming supply minus positive future forecast demand,
        // floored at zero. Example: 50 available, 30 incoming and 60 forecast give 20 units. The
        // value variant multiplies by the stock-weighted verified unit cost and is unavailable
        // when any snapshot lacks one.
        if (code == "item.excess_stock_quantity" || code == "item.excess_stock_value")
        {
            var forecast = FutureForecastEvidence(scoped, asOfUtc);
            var forecastQuantities = ComparableDirectQuantityFacts(input, forecast);
            var stockQuantities = ComparableStockQuantityFacts(input, stocks);
            var incomingQuantities = ComparableOperationalQuantityFacts(input, incoming, "open", false);
            if (stockQuantities.Count != stocks.Count || incomingQuantities.Count != incoming.Count || forecastQuantities.Count != forecast.Count)
            {
                var evidence = Concat(stocks, incoming, forecast);
                return UnavailableQuantityEvidence(evidence, stockQuantities.Count + incomingQuantities.Count + forecastQuantities.Count, "Every stock and incoming supply fact requires a comparable normalized quantity.");
            }
            if (stocks.Count == 0 || forecastQuantities.Count == 0) return Unavailable(Concat(stocks, forecastQuantities), "Stock and dated forecast demand are required.");
            decimal available = 0;
            foreach (var fact in stockQuantities)
            {
                decimal stock, committed;
                TryStockQuantities(fact, out stock, out committed);
                available += stock - committed;
            }
            decimal incomingTotal = 0;
            foreach (var fact in incomingQuantities)
            {
                decimal open;
                TryOperationalBaseQuantity(fact, "open", false, out open);
                incomingTotal += open;
            }
            var forecastTotal = PositiveQuantity(forecastQuantities);
            var excess = Math.Max(0m, available + incomingTotal - forecastTotal);
            if (code == "item.excess_stock_quantity") return Value(excess, stocks.Count + forecastQuantities.Count, Concat(stocks, forecastQuantities, incoming));
            var unitCost = LatestVerifiedStockCost(stocks);
            if (!unitCost.HasValue) return Unavailable(Concat(stocks, forecastQuantities), "Verified actual comparable stock cost is required for excess value.");
            return Value(excess * unitCost.Value, stocks.Count + forecastQuantities.Count, Concat(stocks, forecastQuantities, incoming));
        }
        // Values stock whose last sale was more than 90 days (slow) or 180 days (non-moving)
        // before as-of, at verified unit cost, with negative stock counted as zero. Every snapshot
        // needs a verified cost and a last-sale date not after as-of, or the whole metric is
        // unavailable.
        if (code == "item.slow_moving_value" || code == "item.non_moving_value")
        {
            var stockQuantities = ComparableStockQuantityFacts(input, stocks);
            if (stockQuantities.Count != stocks.Count) return UnavailableQuantityEvidence(stocks, stockQuantities.Count, "Every stock snapshot requires a comparable normalized stock quantity.");
            var threshold = code == "item.slow_moving_value" ? 90 : 180;
            decimal total = 0;
            foreach (var fact in stockQuantities)
            {
                if (!fact.ActualCostVerified || !fact.UnitCost.HasValue || !HasDate(fact.LastSaleDateUtc) || Date(fact.LastSaleDateUtc) > asOfUtc)
                    return Unavailable(stocks, "Verified stock cost and last-sale evidence are required for every included stock snapshot.");
                if ((asOfUtc - Date(fact.LastSaleDateUtc)).TotalDays > threshold)
                {
                    decimal stock, committed;
                    TryStockQuantities(fact, out stock, out committed);
                    total += Math.Max(0m, stock) * fact.UnitCost.Value;
                }
            }
            return stockQuantities.Count == 0 ? Unavailable(stockQuantities, "Stock snapshots with verified cost and last-sale evidence are required.") : Value(total, stockQuantities.Count, stockQuantities);
        }
        // Inventory value is verified unit cost times non-negative stock over the latest
        // snapshots. GMROI is margin divided by that value; turnover annualizes COGS (revenue
        // minus margin) over the effective period days. Example: COGS 1000 over 30 days and
        // inventory 5000 give 1000 * 365 / 30 / 5000, about 2.43.
        if (code == "item.inventory_turnover" || code == "item.gmroi")
        {
            var stockQuantities = ComparableStockQuantityFacts(input, stocks);
            if (stockQuantities.Count != stocks.Count) return UnavailableQuantityEvidence(stocks, stockQuantities.Count, "Every stock snapshot requires a comparable normalized stock quantity.");
            decimal inventoryValue = 0;
            foreach (var fact in stockQuantities)
            {
                if (!fact.ActualCostVerified || !fact.UnitCost.HasValue) return Unavailable(stocks, "Verified actual cost is required for every included stock snapshot.");
                decimal stock, committed;
                TryStockQuantities(fact, out stock, out committed);
                inventoryValue += Math.Max(0m, stock) * fact.UnitCost.Value;
            }
            var margin = GrossMarginAmount(sales, returns, credits);
            if (inventoryValue <= 0 || !margin.Value.HasValue) return Unavailable(Concat(stockQuantities, margin.Facts), "Verified inventory value and actual COGS are required.");
            if (code == "item.gmroi") return Value(margin.Value.Value / inventoryValue, stockQuantities.Count + margin.SampleSize, Concat(stockQuantities, margin.Facts));
            var revenue = SumNullableAmount(Concat(sales, returns, credits));
            var cogs = revenue - margin.Value.Value;
            var days = EffectivePeriodDays(periodStartUtc, periodEndUtc, asOfUtc);
            return Value(cogs * 365m / days / inventoryValue, stockQuantities.Count + margin.SampleSize, Concat(stockQuantities, margin.Facts));
        }
        if (code == "item.location_imbalance") return LocationImbalance(input, stocks);
        if (code == "item.negative_stock_frequency")
        {
            // Counts the latest snapshots together with every stock observation in the period; the
            // rate is the share with negative stock.
            var observations = Concat(stocks, Type(period, "stock_observation"));
            var quantities = ComparableOperationalQuantityFacts(input, observations, "stock", false);
            if (quantities.Count != observations.Count) return UnavailableQuantityEvidence(observations, quantities.Count, "Every stock observation requires a comparable normalized stock quantity.");
            decimal negative = 0;
            foreach (var fact in quantities)
            {
                decimal stock;
                TryOperationalBaseQuantity(fact, "stock", false, out stock);
                if (stock < 0) negative++;
            }
            return Ratio(negative, quantities.Count, quantities, "No stock observations.");
        }
        if (code == "item.adjustment_frequency")
        {
            var sourceAdjustments = QuantityEvidenceFacts(period, "adjustment");
            var adjustments = ComparableDirectQuantityFacts(input, sourceAdjustments);
            var days = EffectivePeriodDays(periodStartUtc, periodEndUtc, asOfUtc);
            // Adjustments per 30 days of the effective period; e.g. 6 adjustments over 90 days
            // gives 2.
            var result = Value((decimal)adjustments.Count / days * 30m, adjustments.Count, adjustments);
            var violations = sourceAdjustments.Count - adjustments.Count;
            return violations == 0 ? result : QuantityEvidenceResult(result, sourceAdjustments, adjustments.Count, sourceAdjustments.Count, violations, true, "Comparable normalized adjustment quantities are required.");
        }
        if (code == "item.writeoff_rate")
        {
            var sourceWriteoffs = QuantityEvidenceFacts(period, "writeoff");
            var writeoffs = ComparableDirectQuantityFacts(input, sourceWriteoffs);
            var evidence = Concat(sourceWriteoffs, sourceDemand);
            var comparable = Concat(writeoffs, demand);
            // Absolute write-off quantity divided by positive demand quantity; both are checked
            // for comparability and rejections of either are reported together.
            var result = Ratio(AbsQuantity(writeoffs), PositiveQuantity(demand), comparable, "No comparable write-off and issued/sold base quantities.");
            var violations = evidence.Count - comparable.Count;
            return violations == 0 ? result : QuantityEvidenceResult(result, evidence, comparable.Count, evidence.Count, violations, true, "Comparable normalized write-off and issued/sold quantities are required.");
        }
        return Unavailable(scoped, "Item formula is unavailable.");
    }

    /// <summary>
    /// BOM metrics from the latest dated BOM edges as of the as-of date. The root item comes from
    /// the scope or, at company scope, from the single parent that is never a child. EvaluateBom
    /// walks the tree from the root and returns the edges reached, the rolled-up cost,
    /// per-component contributions and a cycle flag. Assemblies, disassemblies and finished-item
    /// facts come from the scoped facts through as-of.
    /// </summary>
    private static CommercialMetricResult Bom(string code, OntologyCommercialInput input, IList<OntologyCommercialFact> all, DateTime asOfUtc)
    {
        var through = ThroughAsOf(all, asOfUtc);
        var components = LatestBomEdges(Type(through, "bom_component").FindAll(f => HasDate(f.DateUtc)));
        var rootItemId = BomRootItem(input, components);
        // More than one root or none, with edges present, gives no single tree to cost, so company
        // scope needs an item scope instead.
        if (String.IsNullOrWhiteSpace(rootItemId) && components.Count > 0) return Unavailable(components, "BOM root is ambiguous at company scope; request item or finished-item scope.");
        var evaluation = EvaluateBom(rootItemId, components, input.BaseCurrency);
        // Only edges reachable from the root appear here, so unrelated trees in the data do not
        // affect the metrics.
        var edges = evaluation.Facts;
        var scoped = ScopedFacts(input, through);
        var assemblies = Type(scoped, "assembly");
        var sourceDisassemblies = QuantityEvidenceFacts(scoped, "disassembly");
        var disassemblies = ComparableDirectQuantityFacts(input, sourceDisassemblies);
        // Finished-item facts used for prices must match the root item, currency and UOM and are
        // sorted oldest first, so the last one is the latest price.
        var comparableFinishedItems = Type(scoped, "finished_item").FindAll(f => HasDate(f.DateUtc) && String.Equals(f.ItemId, rootItemId, StringComparison.Ordinal) &&
            String.Equals(f.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal) && String.Equals(f.BaseUom, input.BaseUom, StringComparison.Ordinal));
        comparableFinishedItems.Sort(CompareFactDates);
        // Mix quantities need only currency, since TrySumField checks UOM itself and reports
        // mismatches as rejections.
        var finishedItems = Type(scoped, "finished_item").FindAll(f => HasDate(f.DateUtc) && String.Equals(f.ItemId, rootItemId, StringComparison.Ordinal) &&
            String.Equals(f.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal));
        finishedItems.Sort(CompareFactDates);
        var cycle = evaluation.Cycle;
        var cost = evaluation.Cost;
        const string edgeQuantityReason = "Every active BOM edge requires an authoritative normalized base quantity and base UOM.";
        if (code == "bom.cycle_detected") return Value(cycle ? 1m : 0m, edges.Count, edges);
        // Counts edges that are inactive, have unusable quantity, are in another currency, or are
        // leaves without a verified normalized cost; the value is a count, not a ratio.
        if (code == "bom.missing_component_cost_count") return Value(evaluation.MissingCostCount, edges.Count, edges);
        if (code == "bom.inactive_or_missing_component_count")
        {
            decimal count = 0;
            // Counts inactive edges and edges with no child item id among those reached.
            foreach (var edge in edges) if (!edge.Active || String.IsNullOrWhiteSpace(edge.ItemId)) count++;
            return Value(count, edges.Count, edges);
        }
        // Rolled-up cost of one root unit; available only when the tree is acyclic, every edge
        // quantity is usable and every leaf has verified comparable cost.
        if (code == "bom.effective_finished_item_cost")
        {
            if (cycle) return Unavailable(edges, "BOM graph contains a cycle.");
            if (evaluation.RejectedQuantityCount > 0) return UnavailableQuantityEvidence(edges, evaluation.ComparableQuantityCount, edgeQuantityReason);
            if (edges.Count == 0 || evaluation.MissingCostCount > 0) return Unavailable(edges, "Every leaf component requires verified comparable actual cost and base-UOM quantity.");
            return Value(cost, edges.Count, edges);
        }
        // Largest single component's share of the rolled-up cost; e.g. leaves costing 24, 10 and 6
        // give 24 / 40 = 0.6. Contributions are summed per item id, so a component reached along
        // two paths counts once with both amounts.
        if (code == "bom.component_cost_contribution")
        {
            if (evaluation.RejectedQuantityCount > 0) return UnavailableQuantityEvidence(edges, evaluation.ComparableQuantityCount, edgeQuantityReason);
            if (cycle || evaluation.MissingCostCount > 0 || cost == 0) return Unavailable(edges, "Complete acyclic verified component cost evidence is required.");
            decimal maximum = 0;
            foreach (var value in evaluation.Contributions.Values) maximum = Math.Max(maximum, value);
            return Value(maximum / cost, edges.Count, edges);
        }
        // Largest single component's share of the total absolute cost change; only leaves with a
        // previous unit cost contribute.
        if (code == "bom.component_cost_change_contribution")
        {
            if (evaluation.RejectedQuantityCount > 0) return UnavailableQuantityEvidence(edges, evaluation.ComparableQuantityCount, edgeQuantityReason);
            decimal total = 0, maximum = 0;
            foreach (var change in evaluation.ChangeContributions)
            {
                var value = Math.Abs(change.Value);
                total += value;
                maximum = Math.Max(maximum, value);
            }
            return total == 0 ? Unavailable(edges, "Comparable prior component costs are required.") : Value(maximum / total, edges.Count, edges);
        }
        // Days of production the tightest component supports: stock divided by per-unit edge
        // quantity times planned production, minimum over active edges. Example: 2 per unit, 50
        // planned and 250 in stock give 2.5. The edge quantity is the one written on the edge, not
        // multiplied through higher levels. Any active edge without usable quantities rejects the
        // metric.
        if (code == "bom.component_stock_cover_days")
        {
            decimal? cover = null;
            var used = new List<OntologyCommercialFact>();
            var rejected = false;
            foreach (var edge in edges)
            {
                if (!edge.Active) continue;
                decimal planned, stock;
                if (!TryOperationalBaseQuantity(edge, "planned", false, out planned) || !TryOperationalBaseQuantity(edge, "stock", false, out stock) || !edge.BaseQuantity.HasValue || edge.BaseQuantity.Value <= 0)
                {
                    rejected = true;
                    continue;
                }
                var required = edge.BaseQuantity.GetValueOrDefault() * planned;
                if (required <= 0)
                {
                    rejected = true;
                    continue;
                }
                var days = stock / required;
                cover = !cover.HasValue ? days : Math.Min(cover.Value, days);
                used.Add(edge);
            }
            if (rejected) return UnavailableQuantityEvidence(edges, used.Count, "Every required active component needs authoritative normalized component, planned-production, and stock quantities.");
            return cover.HasValue ? Value(cover.Value, used.Count, used) : Unavailable(edges, "Component stock and planned production requirements are required.");
        }
        // Share of active edges with exactly one supplier, or with an alternate supplier,
        // depending on the code.
        if (code == "bom.single_supplier_component_exposure" || code == "bom.substitute_supplier_availability")
        {
            var active = edges.FindAll(f => f.Active);
            decimal count = 0;
            foreach (var edge in active)
            {
                if (code == "bom.single_supplier_component_exposure" && edge.SupplierCount.GetValueOrDefault() == 1) count++;
                if (code == "bom.substitute_supplier_availability" && edge.HasAlternateSupplier) count++;
            }
            return Ratio(count, active.Count, active, "No active BOM components.");
        }
        // Assembled over planned output summed over all assemblies; one incomparable assembly
        // makes it unavailable.
        if (code == "bom.assembly_yield")
        {
            decimal assembledTotal = 0, plannedTotal = 0;
            var used = new List<OntologyCommercialFact>();
            foreach (var assembly in assemblies)
            {
                decimal assembled, planned;
                if (!String.Equals(assembly.BaseUom, input.BaseUom, StringComparison.Ordinal) || !TryOperationalBaseQuantity(assembly, "assembled", false, out assembled) || !TryOperationalBaseQuantity(assembly, "planned", false, out planned)) continue;
                assembledTotal += assembled; plannedTotal += planned; used.Add(assembly);
            }
            if (used.Count != assemblies.Count) return UnavailableQuantityEvidence(assemblies, used.Count, "Every assembly requires comparable normalized planned and assembled quantities.");
            return Ratio(assembledTotal, plannedTotal, used, "No planned and actual assembly output.");
        }
        // (actual minus standard component usage) / standard, summed over all assemblies; e.g. 110
        // against 100 gives 0.1.
        if (code == "bom.assembly_quantity_variance")
        {
            decimal actualTotal = 0, standardTotal = 0;
            var used = new List<OntologyCommercialFact>();
            foreach (var assembly in assemblies)
            {
                decimal actual, standard;
                if (!String.Equals(assembly.BaseUom, input.BaseUom, StringComparison.Ordinal) || !TryOperationalBaseQuantity(assembly, "actual-component", false, out actual) || !TryOperationalBaseQuantity(assembly, "standard-component", false, out standard)) continue;
                actualTotal += actual; standardTotal += standard; used.Add(assembly);
            }
            if (used.Count != assemblies.Count) return UnavailableQuantityEvidence(assemblies, used.Count, "Every assembly requires comparable normalized standard and actual component quantities.");
            return Ratio(actualTotal - standardTotal, standardTotal, used, "No standard and actual component usage.");
        }
        // Positive disassembled quantity divided by assembled output; assemblies must all be
        // comparable, while rejected disassemblies are reported alongside a partial value.
        if (code == "bom.disassembly_rate")
        {
            decimal assembledTotal; int assembledCount;
            if (!TrySumField(input, assemblies, "assembled", out assembledTotal, out assembledCount)) return UnavailableQuantityEvidence(assemblies, assembledCount, "Comparable normalized assembled output is required.");
            var result = Ratio(PositiveQuantity(disassemblies), assembledTotal, Concat(disassemblies, assemblies), "No assembled output.");
            var violations = sourceDisassemblies.Count - disassemblies.Count;
            return violations == 0 ? result : QuantityEvidenceResult(result, Concat(sourceDisassemblies, assemblies), disassemblies.Count + assembledCount, sourceDisassemblies.Count + assemblies.Count, violations, true, "Comparable normalized disassembly quantities are required.");
        }
        // Absolute write-off over absolute actual component usage, both from assembly facts; any
        // incomparable assembly for either field makes it unavailable.
        if (code == "bom.writeoff_rate")
        {
            decimal writeoff, actual; int writeoffCount, actualCount;
            var writeoffValid = TrySumField(input, assemblies, "writeoff", out writeoff, out writeoffCount);
            var actualValid = TrySumField(input, assemblies, "actual-component", out actual, out actualCount);
            if (!writeoffValid || !actualValid) return UnavailableQuantityEvidence(assemblies, Math.Min(writeoffCount, actualCount), "Comparable normalized write-off and actual component quantities are required.");
            return Ratio(writeoff, actual, assemblies, "No actual assembly component usage.");
        }
        // (latest finished-item price minus rolled-up cost) / price, using the latest comparable
        // finished-item fact that has a normalized price.
        if (code == "bom.finished_item_margin")
        {
            if (evaluation.RejectedQuantityCount > 0) return UnavailableQuantityEvidence(Concat(edges, comparableFinishedItems), evaluation.ComparableQuantityCount + comparableFinishedItems.Count, edgeQuantityReason);
            if (cycle || edges.Count == 0 || evaluation.MissingCostCount > 0) return Unavailable(Concat(edges, comparableFinishedItems), "Complete acyclic verified BOM cost is required.");
            var priced = comparableFinishedItems.FindAll(f => f.NormalizedUnitPrice.HasValue);
            if (priced.Count == 0) return Unavailable(Concat(edges, comparableFinishedItems), "Comparable finished-item selling price is required.");
            var price = priced[priced.Count - 1].NormalizedUnitPrice.Value;
            if (price == 0) return Unavailable(Concat(edges, priced), "Finished-item selling price is zero.");
            return Value((price - cost) / price, edges.Count + priced.Count, Concat(edges, priced));
        }
        // Relative cost change from the previous unit costs minus relative price change of the
        // latest finished item, floored at zero. PreviousCost is null unless every leaf that was
        // costed had a previous unit cost.
        if (code == "bom.price_cost_lag")
        {
            if (evaluation.RejectedQuantityCount > 0) return UnavailableQuantityEvidence(Concat(edges, comparableFinishedItems), evaluation.ComparableQuantityCount + comparableFinishedItems.Count, edgeQuantityReason);
            var previousCost = evaluation.PreviousCost.GetValueOrDefault();
            if (!evaluation.PreviousCost.HasValue) return Unavailable(edges, "Prior comparable component costs are required.");
            var latest = comparableFinishedItems.Count == 0 ? null : comparableFinishedItems[comparableFinishedItems.Count - 1];
            if (previousCost == 0 || latest == null || !latest.NormalizedUnitPrice.HasValue || !latest.PreviousUnitPrice.HasValue || latest.PreviousUnitPrice.Value == 0)
                return Unavailable(Concat(edges, comparableFinishedItems), "Comparable prior/current BOM cost and selling price are required.");
            var costChange = (cost - previousCost) / previousCost;
            var priceChange = (latest.NormalizedUnitPrice.Value - latest.PreviousUnitPrice.Value) / latest.PreviousUnitPrice.Value;
            return Value(Math.Max(0m, costChange - priceChange), edges.Count + 1, Concat(edges, comparableFinishedItems));
        }
        // Counts active components whose stock is below per-unit quantity times planned
        // production, with the same rejection rules as component stock cover.
        if (code == "bom.production_blocked_component_count")
        {
            decimal blocked = 0;
            var used = new List<OntologyCommercialFact>();
            var rejected = false;
            foreach (var edge in edges)
            {
                if (!edge.Active) continue;
                decimal planned, stock;
                if (!TryOperationalBaseQuantity(edge, "planned", false, out planned) || !TryOperationalBaseQuantity(edge, "stock", false, out stock) || !edge.BaseQuantity.HasValue || edge.BaseQuantity.Value <= 0)
                {
                    rejected = true;
                    continue;
                }
                var required = edge.BaseQuantity.GetValueOrDefault() * planned;
                if (required <= 0)
                {
                    rejected = true;
                    continue;
                }
                if (stock < required) blocked++;
                used.Add(edge);
            }
            if (rejected) return UnavailableQuantityEvidence(edges, used.Count, "Every required active component needs authoritative normalized component, planned-production, and stock quantities.");
            return used.Count == 0 ? UnavailableQuantityEvidence(edges, 0, "Active component stock and planned production requirements are required.") : Value(blocked, used.Count, used);
        }
        // Purchased share of finished-item supply: purchased / (purchased + assembled). When
        // finished-item facts report no assembled output, assembled output from assembly facts is
        // used instead.
        if (code == "bom.purchase_assembly_mix")
        {
            decimal purchased, assembled; int purchasedCount, assembledCount;
            var purchasedValid = TrySumField(input, finishedItems, "purchased", out purchased, out purchasedCount);
            var assembledValid = TrySumField(input, finishedItems, "assembled", out assembled, out assembledCount);
            if (!purchasedValid || !assembledValid) return UnavailableQuantityEvidence(finishedItems, Math.Min(purchasedCount, assembledCount), "Comparable normalized purchased and assembled finished-item quantities are required.");
            if (assembled == 0)
            {
                int assemblyCount;
                if (!TrySumField(input, assemblies, "assembled", out assembled, out assemblyCount)) return UnavailableQuantityEvidence(assemblies, assemblyCount, "Comparable normalized assembled output is required.");
            }
            return Ratio(purchased, purchased + assembled, Concat(comparableFinishedItems, assemblies), "No purchased or assembled finished-item quantities.");
        }
        return Unavailable(edges, "BOM formula is unavailable.");
    }

    /// <summary>
    /// One party-item order series in Reorder: the gaps between order days, their median, the
    /// projected next order, the overdue days, the capped risk, the last day's amount and the
    /// change between the last two gaps.
    /// </summary>
    private sealed class ReorderSeries
    {
        public string Key;
        public List<OntologyCommercialFact> Facts;
        public List<decimal> Intervals;
        public decimal Interval;
        public DateTime Expected;
        public decimal Delay;
        public decimal Risk;
        public decimal LastAmount;
        public decimal Trend;
    }

    /// <summary>
    /// Accumulates the outcome of one BOM walk. PreviousCost starts at 0 and collects only leaves
    /// with a previous unit cost; PreviousCostComplete turns false when any costed leaf lacks one,
    /// and EvaluateBom then clears PreviousCost. MissingCostCount also counts inactive and
    /// incomparable edges.
    /// </summary>
    private sealed class BomEvaluation
    {
        public readonly List<OntologyCommercialFact> Facts = new List<OntologyCommercialFact>();
        public readonly SortedDictionary<string, decimal> Contributions = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        public readonly SortedDictionary<string, decimal> ChangeContributions = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        public bool Cycle;
        public decimal MissingCostCount;
        public int ComparableQuantityCount;
        public int RejectedQuantityCount;
        public decimal Cost;
        public decimal? PreviousCost = 0;
        public bool PreviousCostComplete = true;
        private readonly HashSet<string> factIds = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Each edge is recorded once by FactId even when the walk reaches it along several paths;
        /// edges with no id are always added.
        /// </summary>
        public void AddFact(OntologyCommercialFact fact)
        {
            var id = fact.FactId ?? String.Empty;
            if (id.Length == 0 || factIds.Add(id)) Facts.Add(fact);
        }

        /// <summary>
        /// Sums the cost contribution per child item id, a null id being stored under the empty
        /// string.
        /// </summary>
        public void AddContribution(string itemId, decimal value)
        {
            var key = itemId ?? String.Empty;
            decimal current;
            Contributions.TryGetValue(key, out current);
            Contributions[key] = current + value;
        }

        public void AddChange(string itemId, decimal value)
        {
            var key = itemId ?? String.Empty;
            decimal current;
            ChangeContributions.TryGetValue(key, out current);
            ChangeContributions[key] = current + value;
        }
    }

    /// <summary>
    /// Keeps the newest edge per parent, child and base UOM, so the same parent-child pair in two
    /// UOMs survives as two edges.
    /// </summary>
    private static List<OntologyCommercialFact> LatestBomEdges(IList<OntologyCommercialFact> components)
    {
        var latest = new SortedDictionary<string, OntologyCommercialFact>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            var key = (component.ParentItemId ?? String.Empty) + "\u001F" + (component.ItemId ?? String.Empty) + "\u001F" + (component.BaseUom ?? String.Empty);
            OntologyCommercialFact current;
            if (!latest.TryGetValue(key, out current) || CompareFactRecency(current, component) < 0) latest[key] = component;
        }
        return new List<OntologyCommercialFact>(latest.Values);
    }

    /// <summary>
    /// A scoped item or finished item is the root; for customer-item and supplier-item scopes the
    /// text after the last pipe is used. Otherwise the root is the only parent that never appears
    /// as a child; zero or several such parents give the empty string.
    /// </summary>
    private static string BomRootItem(OntologyCommercialInput input, IList<OntologyCommercialFact> components)
    {
        var scope = input.EntityScope ?? String.Empty;
        if (scope.StartsWith("item:", StringComparison.Ordinal)) return scope.Substring("item:".Length);
        if (scope.StartsWith("finished-item:", StringComparison.Ordinal)) return scope.Substring("finished-item:".Length);
        if (scope.StartsWith("customer-item:", StringComparison.Ordinal) || scope.StartsWith("supplier-item:", StringComparison.Ordinal))
        {
            var separator = scope.LastIndexOf('|');
            if (separator >= 0 && separator + 1 < scope.Length) return scope.Substring(separator + 1);
        }

        var parents = new SortedSet<string>(StringComparer.Ordinal);
        var children = new HashSet<string>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            if (!String.IsNullOrWhiteSpace(component.ParentItemId)) parents.Add(component.ParentItemId);
            if (!String.IsNullOrWhiteSpace(component.ItemId)) children.Add(component.ItemId);
        }
        var roots = new List<string>();
        foreach (var parent in parents) if (!children.Contains(parent)) roots.Add(parent);
        return roots.Count == 1 ? roots[0] : String.Empty;
    }

    /// <summary>
    /// Groups edges by parent, sorts each group with CompareFacts so the walk order is fixed, and
    /// walks from the root with a multiplier of 1. With no edges under the root the evaluation
    /// stays empty.
    /// </summary>
    private static BomEvaluation EvaluateBom(string rootItemId, IList<OntologyCommercialFact> components, string baseCurrency)
    {
        var evaluation = new BomEvaluation();
        var edges = new SortedDictionary<string, List<OntologyCommercialFact>>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            if (String.IsNullOrWhiteSpace(component.ParentItemId)) continue;
            List<OntologyCommercialFact> values;
            if (!edges.TryGetValue(component.ParentItemId, out values)) { values = new List<OntologyCommercialFact>(); edges.Add(component.ParentItemId, values); }
            values.Add(component);
        }
        foreach (var values in edges.Values)
        {
            values.Sort(CompareFacts);
        }
        EvaluateBomItem(rootItemId, 1m, edges, baseCurrency, new HashSet<string>(StringComparer.Ordinal), evaluation);
        if (!evaluation.PreviousCostComplete) evaluation.PreviousCost = null;
        return evaluation;
    }

    /// <summary>
    /// Depth-first walk multiplying per-unit edge quantities down the tree. Example: root needs 2
    /// of A and A needs 3 of B costing 4 each, so B adds 2 * 3 * 4 = 24. An item met again while
    /// still on the current path marks a cycle and stops that branch. A child that is itself a
    /// parent is expanded instead of costed, so sub-assemblies add only their leaves' cost.
    /// </summary>
    private static void EvaluateBomItem(string itemId, decimal multiplier, IDictionary<string, List<OntologyCommercialFact>> graph, string baseCurrency, ISet<string> visiting, BomEvaluation result)
    {
        if (visiting.Contains(itemId)) { result.Cycle = true; return; }
        List<OntologyCommercialFact> children;
        if (!graph.TryGetValue(itemId, out children)) return;
        visiting.Add(itemId);
        foreach (var child in children)
        {
            result.AddFact(child);
            // Inactive edges are recorded and counted as missing cost, but their subtree is not
            // walked.
            if (!child.Active) { result.MissingCostCount++; continue; }
            // An edge without a non-negative base quantity and base UOM cannot be multiplied, so
            // it counts as both missing cost and rejected quantity.
            if (!child.BaseQuantity.HasValue || child.BaseQuantity.Value < 0 || String.IsNullOrWhiteSpace(child.BaseUom))
            {
                result.MissingCostCount++;
                result.RejectedQuantityCount++;
                continue;
            }
            result.ComparableQuantityCount++;
            // An edge in another currency has a usable quantity but its cost cannot be added.
            if (!String.Equals(child.BaseCurrency, baseCurrency, StringComparison.Ordinal)) { result.MissingCostCount++; continue; }
            var quantity = multiplier * child.BaseQuantity.Value;
            if (graph.ContainsKey(child.ItemId ?? String.Empty)) { EvaluateBomItem(child.ItemId, quantity, graph, baseCurrency, visiting, result); continue; }
            if (!child.ActualCostVerified || !child.NormalizedUnitCost.HasValue) { result.MissingCostCount++; continue; }
            var value = quantity * child.NormalizedUnitCost.Value;
            result.Cost += value; result.AddContribution(child.ItemId, value);
            if (child.PreviousUnitCost.HasValue)
            {
                // Previous cost and change use the same rolled-up quantity as the current cost, so
                // the two totals are comparable.
                result.PreviousCost = (result.PreviousCost ?? 0) + quantity * child.PreviousUnitCost.Value;
                result.AddChange(child.ItemId, quantity * (child.NormalizedUnitCost.Value - child.PreviousUnitCost.Value));
            }
            else result.PreviousCostComplete = false;
        }
        visiting.Remove(itemId);
    }

    /// <summary>
    /// Supplier metrics. Spend, concentration and dependency use period purchases, returns and
    /// credits; lead times, fill rates and on-time rates use derived receipts built from all scoped
    /// facts through as-of; price-change windows and volatility use every comparable purchase
    /// through as-of.
    /// </summary>
    private static CommercialMetricResult Supplier(string code, OntologyCommercialInput input, IList<OntologyCommercialFact> all, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc)
    {
        var scoped = ScopedFacts(input, all); var through = ThroughAsOf(scoped, asOfUtc); var period = PeriodFacts(scoped, periodStartUtc, periodEndUtc, asOfUtc);
        var suppliers = Type(through, "supplier");
        var purchases = ComparablePurchases(input, period);
        var allPurchases = ComparablePurchases(input, through);
        var returns = Comparable(input, period, "supplier_return", true, true);
        var credits = Comparable(input, period, "supplier_credit", true, false);
        if (code == "supplier.active_count") return CountDistinct(suppliers.FindAll(f => f.Active), "party");
        if (code == "supplier.purchase_value") return AmountWithEffects(purchases, returns, credits);
        if (code == "supplier.purchase_concentration") return ShareBy(Concat(purchases, returns, credits), "party");
        if (code == "supplier.item_dependency") return Dependency(purchases);
        if (code == "supplier.single_source_exposure") return SingleSourceExposure(purchases);
        // Order lines that should have yielded derived receipts; comparing the counts lets each
        // delivery metric report rejected orders.
        var orders = SupplierOrderQuantityEvidence(through, asOfUtc);
        var orderEvidence = DerivedSupplierReceiptFacts(input, through, asOfUtc);
        if (code == "supplier.first_receipt_lead_time_p50") return SupplierLeadQuantityResult(LeadPercentile(orderEvidence, false, 0.5m), orders, orderEvidence);
        if (code == "supplier.complete_receipt_lead_time_p50") return SupplierLeadQuantityResult(LeadPercentile(orderEvidence, true, 0.5m), orders, orderEvidence);
        if (code == "supplier.lead_time_p80") return SupplierLeadQuantityResult(LeadPercentile(orderEvidence, true, 0.8m), orders, orderEvidence);
        if (code == "supplier.lead_time_p90") return SupplierLeadQuantityResult(LeadPercentile(orderEvidence, true, 0.9m), orders, orderEvidence);
        if (code == "supplier.lead_time_variability") return SupplierLeadQuantityResult(LeadVariability(orderEvidence), orders, orderEvidence);
        if (code == "supplier.promised_on_time_rate")
        {
            // Only derived receipts with both a promised date and a completion date are measured;
            // completion on or before the promised instant counts as on time.
            var measured = orderEvidence.FindAll(f => HasDate(f.PromisedDateUtc) && HasDate(f.CompleteReceiptDateUtc));
            decimal ontime = 0;
            foreach (var fact in measured) { OntologyCommercialFact order = fact; if (Date(order.CompleteReceiptDateUtc) <= Date(order.PromisedDateUtc)) ontime++; }
            return SupplierLeadQuantityResult(Ratio(ontime, measured.Count, measured, "Promised and complete receipt dates are unavailable."), orders, orderEvidence);
        }
        // Fill rate is received over ordered, with each order capped at its own ordered quantity;
        // variance is the unfilled share; partial rate is the share of orders received in part.
        // Example: orders 100 received 80 and 50 received 50 give fill 130 / 150, variance 20 /
        // 150, partial 1 / 2.
        if (code == "supplier.fill_rate" || code == "supplier.po_grn_quantity_variance" || code == "supplier.partial_receipt_rate")
        {
            decimal ordered = 0, received = 0, partial = 0;
            var used = new List<OntologyCommercialFact>();
            foreach (var fact in orderEvidence)
            {
                decimal quantityOrdered, quantityReceived;
                if (!TryNetOrderQuantities(input, fact, out quantityOrdered, out quantityReceived)) continue;
                ordered += quantityOrdered; received += Math.Min(quantityOrdered, quantityReceived);
                if (quantityReceived > 0 && quantityReceived < quantityOrdered) partial++;
                used.Add(fact);
            }
            if (code == "supplier.fill_rate") return SupplierLeadQuantityResult(Ratio(received, ordered, used, "No comparable ordered and received base-UOM quantities."), orders, orderEvidence);
            if (code == "supplier.po_grn_quantity_variance") return SupplierLeadQuantityResult(Ratio(ordered - received, ordered, used, "No comparable PO/GRN quantities."), orders, orderEvidence);
            return SupplierLeadQuantityResult(Ratio(partial, used.Count, used, "No comparable PO/GRN quantities."), orders, orderEvidence);
        }
        if (code == "supplier.purchase_price_change_30d") return WindowCostChange(allPurchases, asOfUtc, 30);
        if (code == "supplier.purchase_price_change_90d") return WindowCostChange(allPurchases, asOfUtc, 90);
        if (code == "supplier.purchase_price_change_180d") return WindowCostChange(allPurchases, asOfUtc, 180);
        if (code == "supplier.price_volatility") return Volatility(allPurchases, true);
        if (code == "supplier.grn_invoice_price_variance") return InvoicePriceVariance(input, Type(period, "purchase"));
        if (code == "supplier.return_rate")
        {
            // Returned quantity over purchased quantity in base UOM; purchases need no
            // verification but returns must be verified and linked.
            var sourceQuantities = Concat(QuantityEvidenceFacts(period, "purchase"), QuantityEvidenceFacts(period, "supplier_return"));
            var validQuantities = ComparableDirectQuantityFacts(input, sourceQuantities);
            var validReturnFacts = Type(validQuantities, "supplier_return");
            var validPurchaseFacts = Type(validQuantities, "purchase");
            var ratio = Ratio(AbsQuantity(validReturnFacts), PositiveQuantity(validPurchaseFacts), validQuantities, "No comparable received and returned base quantities.");
            var violations = sourceQuantities.Count - validQuantities.Count;
            return violations == 0 ? ratio : QuantityEvidenceResult(ratio, sourceQuantities, validQuantities.Count, sourceQuantities.Count, violations, true, "Comparable normalized received and returned quantities are required.");
        }
        if (code == "supplier.credit_note_rate")
        {
            // Absolute credit amount over positive purchase amount.
            var credited = AbsAmount(credits); var purchased = PositiveAmount(purchases);
            return Ratio(credited, purchased, Concat(purchases, credits), "No comparable purchase and credit base amounts.");
        }
        // Payment timing uses the period's comparable purchases and their invoice, payment and due
        // dates.
        if (code == "supplier.actual_payment_days") return PaymentDays(purchases, false, asOfUtc);
        if (code == "supplier.term_variance") return PaymentDays(purchases, true, asOfUtc);
        return Unavailable(purchases, "Supplier formula is unavailable.");
    }

    /// <summary>
    /// Customer metrics. Revenue, margin, mix and rates use period sales with verified returns and
    /// credits; reorder metrics use all comparable sales through as-of; exposure ratios use
    /// customer facts in the input currency.
    /// </summary>
    private static CommercialMetricResult Customer(string code, OntologyCommercialInput input, IList<OntologyCommercialFact> all, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc)
    {
        var scoped = ScopedFacts(input, all); var through = ThroughAsOf(scoped, asOfUtc); var period = PeriodFacts(scoped, periodStartUtc, periodEndUtc, asOfUtc);
        var customers = Type(through, "customer");
        var comparableCustomers = customers.FindAll(f => String.Equals(f.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal));
        var sales = Comparable(input, period, "sale", true, true);
        var allSales = Comparable(input, through, "sale", true, true);
        var returns = Comparable(input, period, "sale_return", true, true);
        var credits = Comparable(input, period, "customer_credit", true, false);
        if (code == "customer.active_count") return CountDistinct(customers.FindAll(f => f.Active), "party");
        var revenue = Concat(sales, returns, credits);
        if (code == "customer.revenue") return SumAmount(revenue);
        if (code == "customer.revenue_growth") return PeriodGrowth(revenue, periodStartUtc, periodEndUtc);
        if (code == "customer.gross_margin") return GrossMargin(sales, returns, credits, false);
        if (code == "customer.contribution_margin_estimate") return GrossMargin(sales, returns, credits, true);
        if (code == "customer.purchase_frequency")
        {
            var days = EffectivePeriodDays(periodStartUtc, periodEndUtc, asOfUtc);
            // Distinct sales documents per 30 days of the effective period; e.g. 9 documents over
            // 90 days gives 3.
            return Value(((decimal)DistinctDocumentCount(sales) / days) * 30m, sales.Count, sales);
        }
        if (code == "customer.median_reorder_interval") return Reorder(input, allSales, asOfUtc, "interval");
        if (code == "customer.expected_next_order_date") return Reorder(input, allSales, asOfUtc, "expected");
        if (code == "customer.reorder_delay_days") return Reorder(input, allSales, asOfUtc, "delay");
        if (code == "customer.churn_risk") return Reorder(input, allSales, asOfUtc, "risk");
        // Signed revenue divided by the number of distinct sales documents, so returns and credits
        // lower the average without adding orders.
        if (code == "customer.average_order_value") return Ratio(SumNullableAmount(revenue), DistinctDocumentCount(sales), revenue, "No comparable customer sales invoices.");
        if (code == "customer.product_mix_change") return MixChange(revenue, periodStartUtc, periodEndUtc, "item");
        if (code == "customer.discount_rate") return DiscountRate(sales);
        if (code == "customer.price_variance") return Volatility(sales, false);
        if (code == "customer.return_rate")
        {
            var returned = AbsAmount(returns); var saleBase = PositiveAmount(sales);
            return Ratio(returned, saleBase, Concat(sales, returns), "No comparable sale and return amounts.");
        }
        if (code == "customer.credit_note_rate")
        {
            var credited = AbsAmount(credits); var saleBase = PositiveAmount(sales);
            return Ratio(credited, saleBase, Concat(sales, credits), "No comparable sale and credit amounts.");
        }
        if (code == "customer.quotation_conversion")
        {
            var quotations = Type(period, "quotation"); decimal converted = 0;
            foreach (var fact in quotations) { OntologyCommercialFact quotation = fact; if (quotation.Converted) converted++; }
            return Ratio(converted, quotations.Count, quotations, "No quotation evidence.");
        }
        if (code == "customer.sales_order_completion") return OrderCompletion(input, Type(period, "sales_order"));
        if (code == "customer.average_payment_days") return AveragePaymentDays(sales, asOfUtc);
        // Overdue over outstanding, summed across customer facts in the input currency; missing
        // amounts add zero.
        if (code == "customer.overdue_ratio")
        {
            decimal overdue = 0, outstanding = 0;
            foreach (var fact in comparableCustomers) { OntologyCommercialFact customer = fact; overdue += customer.OverdueAmount.GetValueOrDefault(); outstanding += customer.OutstandingAmount.GetValueOrDefault(); }
            return Ratio(overdue, outstanding, comparableCustomers, "No comparable supplied customer outstanding amounts.");
        }
        if (code == "customer.credit_limit_utilization")
        {
            decimal outstanding = 0, limit = 0;
            foreach (var fact in comparableCustomers) { OntologyCommercialFact customer = fact; outstanding += customer.OutstandingAmount.GetValueOrDefault(); limit += customer.CreditLimit.GetValueOrDefault(); }
            return Ratio(outstanding, limit, comparableCustomers, "No comparable supplied customer credit limits.");
        }
        if (code == "customer.collection_deterioration") return PaymentDeterioration(sales, periodStartUtc, periodEndUtc, asOfUtc);
        if (code == "customer.concentration") return ShareBy(revenue, "party");
        return Unavailable(revenue, "Customer formula is unavailable.");
    }

    /// <summary>
    /// Company-wide or scoped sales metrics over period sales, verified returns and verified
    /// credits.
    /// </summary>
    private static CommercialMetricResult Sales(string code, OntologyCommercialInput input, IList<OntologyCommercialFact> all, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc)
    {
        var scoped = ScopedFacts(input, all);
        var period = PeriodFacts(scoped, periodStartUtc, periodEndUtc, asOfUtc);
        var sales = Comparable(input, period, "sale", true, true);
        var returns = Comparable(input, period, "sale_return", true, true);
        var credits = Comparable(input, period, "customer_credit", true, false);
        var signed = Concat(sales, returns, credits);
        if (code == "sales.net_revenue") return SumAmount(signed);
        if (code == "sales.growth") return PeriodGrowth(signed, periodStartUtc, periodEndUtc);
        if (code == "sales.average_order_value") return Ratio(SumNullableAmount(signed), DistinctDocumentCount(sales), signed, "No comparable sales invoices.");
        if (code == "sales.quantity")
        {
            var sourceQuantities = Concat(QuantityEvidenceFacts(period, "sale"), QuantityEvidenceFacts(period, "sale_return"));
            var validQuantities = ComparableDirectQuantityFacts(input, sourceQuantities);
            var result = SumQuantity(validQuantities);
            var violations = sourceQuantities.Count - validQuantities.Count;
            return violations == 0 ? result : QuantityEvidenceResult(result, sourceQuantities, validQuantities.Count, sourceQuantities.Count, violations, true, "Comparable normalized sales quantities are required.");
        }
        if (code == "sales.discount_rate") return DiscountRate(sales);
        if (code == "sales.return_rate")
        {
            var returned = AbsAmount(returns); var saleBase = PositiveAmount(sales);
            return Ratio(returned, saleBase, Concat(sales, returns), "No comparable sale and return amounts.");
        }
        if (code == "sales.quotation_conversion")
        {
            var quotations = Type(period, "quotation"); decimal converted = 0;
            foreach (var fact in quotations) { OntologyCommercialFact quotation = fact; if (quotation.Converted) converted++; }
            return Ratio(converted, quotations.Count, quotations, "No quotation evidence.");
        }
        if (code == "sales.order_fulfillment_rate") return OrderCompletion(input, Type(period, "sales_order"));
        // Median days from delivery to invoice for sales with both dates on or before as-of; an
        // invoice before delivery gives a negative value.
        if (code == "sales.delivery_to_invoice_delay")
        {
            var values = new List<decimal>(); var used = new List<OntologyCommercialFact>();
            foreach (var fact in sales)
            {
                OntologyCommercialFact sale = fact;
                if (!HasDate(sale.DeliveryDateUtc) || !HasDate(sale.InvoiceDateUtc) || Date(sale.DeliveryDateUtc) > asOfUtc || Date(sale.InvoiceDateUtc) > asOfUtc) continue;
                values.Add((decimal)(Date(sale.InvoiceDateUtc) - Date(sale.DeliveryDateUtc)).TotalDays); used.Add(sale);
            }
            return Percentile(values, 0.5m, used, "No linked delivery and invoice dates.");
        }
        // Value of delivered but not yet invoiced quantity, prorated from each delivery's amount.
        // Example: a delivery of 10 units worth 1000 with 4 invoiced adds 600. Only verified,
        // linked deliveries in the input currency count; those without a positive base quantity in
        // the input UOM or an explicit invoiced base quantity are rejected and reported.
        if (code == "sales.unbilled_delivery_value")
        {
            var deliveries = Type(period, "delivery").FindAll(f => f.BaseAmount.HasValue && String.Equals(f.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal));
            decimal total = 0;
            var used = new List<OntologyCommercialFact>();
            var linkedDeliveries = new List<OntologyCommercialFact>();
            var rejected = 0;
            foreach (var delivery in deliveries)
            {
                if (!delivery.Linked || !IsVerifiedStatus(delivery.VerificationStatus)) continue;
                linkedDeliveries.Add(delivery);
                if (!String.Equals(delivery.BaseUom, input.BaseUom, StringComparison.Ordinal) || !delivery.BaseQuantity.HasValue || delivery.BaseQuantity.Value <= 0) { rejected++; continue; }
                decimal invoiced;
                if (!TryOperationalBaseQuantity(delivery, "invoiced", true, out invoiced)) { rejected++; continue; }
                var quantity = delivery.BaseQuantity.Value; var unbilled = Math.Max(0m, quantity - Math.Max(0m, invoiced));
                total += delivery.BaseAmount.Value * (unbilled / quantity); used.Add(delivery);
            }
            var result = used.Count == 0 ? Unavailable(linkedDeliveries, "Verified linked comparable delivery and invoiced quantities are required.") : Value(total, used.Count, used);
            return rejected == 0 ? result : QuantityEvidenceResult(result, linkedDeliveries, used.Count, linkedDeliveries.Count, rejected, true, "Verified linked comparable delivery and invoiced quantities are required.");
        }
        if (code == "sales.customer_mix" || code == "sales.concentration") return ShareBy(signed, "party");
        if (code == "sales.item_mix") return ShareBy(signed, "item");
        if (code == "sales.project_mix") return ShareBy(signed, "project");
        return Unavailable(signed, "Sales formula is unavailable.");
    }

    /// <summary>
    /// Purchase metrics over period purchases, with invoice coverage checks on period purchase
    /// invoices in the input currency; uninvoiced receipt value uses all scoped facts through
    /// as-of.
    /// </summary>
    private static CommercialMetricResult Purchase(string code, OntologyCommercialInput input, IList<OntologyCommercialFact> all, DateTime periodStartUtc, DateTime periodEndUtc, DateTime asOfUtc)
    {
        var scoped = ScopedFacts(input, all);
        var through = ThroughAsOf(scoped, asOfUtc);
        var period = PeriodFacts(scoped, periodStartUtc, periodEndUtc, asOfUtc);
        var purchases = ComparablePurchases(input, period);
        var purchaseInvoices = Type(period, "purchase").FindAll(f => String.Equals(f.BaseCurrency, input.BaseCurrency, StringComparison.Ordinal));
        var returns = Comparable(input, period, "supplier_return", true, true); var credits = Comparable(input, period, "supplier_credit", true, false);
        var signed = Concat(purchases, returns, credits);
        if (code == "purchase.spend") return SumAmount(signed);
        if (code == "purchase.growth") return PeriodGrowth(signed, periodStartUtc, periodEndUtc);
        if (code == "purchase.po_coverage" || code == "purchase.direct_invoice_rate" || code == "purchase.grn_coverage")
        {
            // Only invoices with an invoice date on or before as-of are considered.
            var invoices = purchaseInvoices.FindAll(f => HasDate(f.InvoiceDateUtc) && Date(f.InvoiceDateUtc) <= asOfUtc);
            decimal matched = 0;
            var used = new List<OntologyCommercialFact>();
            var rejected = 0;
            foreach (var fact in invoices)
            {
                OntologyCommercialFact invoice = fact;
                // An invoice is backed by an order when flagged LinkedPo, or when linked and
                // carrying an order date.
                var authorizedPo = invoice.LinkedPo || (invoice.Linked && HasDate(invoice.OrderDateUtc));
                // Order coverage needs no receipt evidence, so every invoice counts there.
                if (code == "purchase.po_coverage") { if (authorizedPo) matched++; used.Add(invoice); continue; }
                bool hasReceipt;
                // Invoices whose receipt evidence cannot be judged are rejected and reported; the
                // ratio covers the rest.
                if (!TryReceiptPresence(input, invoice, out hasReceipt)) { rejected++; continue; }
                if (code == "purchase.grn_coverage" && hasReceipt) matched++;
                // A direct invoice has neither order backing nor a receipt.
                if (code == "purchase.direct_invoice_rate" && !authorizedPo && !hasReceipt) matched++;
                used.Add(invoice);
            }
            var result = Ratio(matched, used.Count, used, "No comparable purchase invoices with authoritative receipt evidence.");
            return rejected == 0 ? result : QuantityEvidenceResult(result, invoices, used.Count, invoices.Count, rejected, true, "Authoritative comparable accepted quantity and verified receipt linkage are required for positive receipt evidence.");
        }
        if (code == "purchase.receipt_completion_rate" || code == "purchase.quantity_variance")
        {
            decimal ordered = 0, received = 0; var used = new List<OntologyCommercialFact>();
            var sourcePurchases = QuantityEvidenceFacts(period, "purchase");
            foreach (var fact in sourcePurchases)
            {
                OntologyCommercialFact purchase = fact;
                decimal quantityOrdered, quantityReceived;
                // Receipt completion uses verified net quantities with link authority for positive
                // receipts; lines failing that are reported as rejected, and each line counts at
                // most its own ordered quantity.
                if (!TryPurchaseFlowQuantities(input, purchase, out quantityOrdered, out quantityReceived)) continue;
                ordered += quantityOrdered; received += Math.Min(quantityOrdered, quantityReceived); used.Add(purchase);
            }
            var result = code == "purchase.receipt_completion_rate" ? Ratio(received, ordered, used, "No comparable PO/receipt quantities.") : Ratio(ordered - received, ordered, used, "No comparable PO/receipt quantities.");
            var violations = sourcePurchases.Count - used.Count;
            return violations == 0 ? result : QuantityEvidenceResult(result, sourcePurchases, used.Count, sourcePurchases.Count, violations, true, "Every purchase line requires comparable normalized quantities and verified receipt linkage for positive accepted quantity.");
        }
        if (code == "purchase.uninvoiced_receipt_value")
        {
            return UninvoicedReceiptValue(input, through, asOfUtc);
        }
        if (code == "purchase.supplier_mix" || code == "purchase.concentration") return ShareBy(signed, "party");
        if (code == "purchase.item_mix") return ShareBy(signed, "item");
        if (code == "purchase.project_mix") return ShareBy(signed, "project");
        if (code == "purchase.price_variance") return InvoicePriceVariance(input, Type(period, "purchase"));
        if (code == "purchase.return_rate")
        {
            var returned = AbsAmount(returns); var purchased = PositiveAmount(purchases);
            return Ratio(returned, purchased, Concat(purchases, returns), "No comparable purchase and return amounts.");
        }
        return Unavailable(signed, "Purchase formula is unavailable.");
    }
}
