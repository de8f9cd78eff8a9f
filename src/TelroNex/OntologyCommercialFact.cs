/*
 * Declares two field-only data types with no methods. The first is a commercial fact whose
 * optional figures are nullable, so an absent value stays distinct from zero. The second is a
 * metric result that carries a computed value together with the facts and attributes behind it.
 * Neither type checks its fields or keeps related fields consistent with each other.
 */
using System;
using System.Collections.Generic;


namespace TelroNex
{
    /// <summary>
    /// All fields are public and mutable. Reference fields start as null and every bool flag starts
    /// as false, so a fact reports each flag as false until it is set.
    /// </summary>
    internal sealed class OntologyCommercialFact {
        public string FactId;
        public string CompanyId;
        public string Type;
        public string DocumentId;
        public string TransferChainId;
        public string EconomicEffectId;
        public string LinkId;
        public string VerificationStatus;
        public string PartyId;
        public string ItemId;
        public string ParentItemId;
        public string LocationId;
        public string ProjectId;
        public string Currency;
        public string Uom;
        public string BaseCurrency;
        public string BaseUom;
        /// <summary>
        /// Dates are held as strings rather than DateTime, so nothing here checks their format, and
        /// comparing two of them compares text.
        /// </summary>
        public string DateUtc;
        public string OrderDateUtc;
        public string FirstReceiptDateUtc;
        public string CompleteReceiptDateUtc;
        public string PromisedDateUtc;
        public string InvoiceDateUtc;
        public string DeliveryDateUtc;
        public string DueDateUtc;
        public string PaymentDateUtc;
        public string LastSaleDateUtc;
        /// <summary>
        /// Nullable decimals default to null, so an unset figure is distinct from a recorded 0; for
        /// example, OpenQuantity null is not the same as OpenQuantity 0.
        /// </summary>
        public decimal? BaseQuantity;
        public decimal? BaseAmount;
        public decimal? GrossAmount;
        public decimal? DiscountAmount;
        public decimal? UnitCost;
        public decimal? NormalizedUnitCost;
        public decimal? PreviousUnitCost;
        public decimal? InvoiceUnitCost;
        public decimal? NormalizedUnitPrice;
        public decimal? PreviousUnitPrice;
        public decimal? ActualCostAmount;
        public decimal? EstimatedCostAmount;
        public decimal? OrderedQuantity;
        public decimal? AcceptedQuantity;
        public decimal? ReturnedQuantity;
        public decimal? CancelledQuantity;
        public decimal? InvoicedQuantity;
        public decimal? OpenQuantity;
        public decimal? StockOnHand;
        public decimal? CommittedQuantity;
        public decimal? PlannedProductionQuantity;
        public decimal? AssembledQuantity;
        public decimal? PurchasedQuantity;
        public decimal? StandardComponentQuantity;
        public decimal? ActualComponentQuantity;
        public decimal? WriteoffQuantity;
        /// <summary>
        /// Base-prefixed quantities sit beside unprefixed ones with the same stem, and this class
        /// neither derives one from the other nor keeps them in step.
        /// </summary>
        public decimal? BaseOrderedQuantity;
        public decimal? BaseAcceptedQuantity;
        public decimal? BaseReturnedQuantity;
        public decimal? BaseCancelledQuantity;
        public decimal? BaseInvoicedQuantity;
        public decimal? BaseOpenQuantity;
        public decimal? BaseStockOnHand;
        public decimal? BaseCommittedQuantity;
        public decimal? BasePlannedProductionQuantity;
        public decimal? BaseAssembledQuantity;
        public decimal? BasePurchasedQuantity;
        public decimal? BaseStandardComponentQuantity;
        public decimal? BaseActualComponentQuantity;
        public decimal? BaseWriteoffQuantity;
        public decimal? CreditLimit;
        public decimal? OutstandingAmount;
        public decimal? OverdueAmount;
        public int? SupplierCount;
        public bool Active;
        public bool Linked;
        public bool LinkedPo;
        public bool LinkedReceipt;
        public bool Completed;
        public bool Partial;
        public bool Converted;
        public bool HasAlternateSupplier;
        public bool ActualCostVerified;
        public bool Cancelled;
        public bool Voided;
        public bool Reversed;
        /// <summary>
        /// Unlike the collections in CommercialMetricResult, this list has no initializer and is
        /// null until assigned.
        /// </summary>
        public IList<string> EvidenceIds;
    }

    internal sealed class CommercialMetricResult {
        public decimal? Value;
        public int SampleSize;
        /// <summary>
        /// Nullable, unlike SampleSize, so a result may omit an expected count while its actual
        /// count defaults to 0.
        /// </summary>
        public int? ExpectedSampleSize;
        public string Reason;
        public DateTime? DateUtc;
        /// <summary>
        /// Starts as an empty list, so a fresh result can be enumerated without a null check.
        /// </summary>
        public IList<OntologyCommercialFact> Facts = new List<OntologyCommercialFact>();
        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive and enumerates keys by character code;
        /// for example, "Zeta" comes before "alpha" because uppercase letters have lower codes.
        /// </summary>
        public IDictionary<string, object> Attributes = new SortedDictionary<string, object>(StringComparer.Ordinal);
    }
}
