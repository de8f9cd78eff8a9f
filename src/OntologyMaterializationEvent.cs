/*
 * A plain, mutable record for one materialized business event. It holds identifiers, type, time,
 * verification status and confidence, and the business keys the event references. Amounts are
 * nullable, so a missing figure stays distinct from zero.
 */
using System;
using System.Security.Cryptography;
internal sealed class OntologyMaterializationEvent {
    public string EventId; public string EventType;
    public DateTime EventTimeUtc; public string VerificationStatus;
    public double Confidence; public string DocumentNo;
    public string DetailId; public string CustomerCode;
    public string SupplierCode; public string ItemCode;
    public string AccountNo; public string LocationCode;
    public string ProjectCode; public string Uom;
    public string Currency; public string Status;
    public string TaxCode; public string EinvoiceStatus;
    /// <summary>
    /// A null quantity, price, cost or amount means the value was absent, not zero.
    /// </summary>
    public decimal? Quantity; public decimal? UnitPrice;
    public decimal? UnitCost; public decimal? Amount;
    public decimal? TaxAmount; public bool Cancelled;
    public string DocumentType; public string FromDocumentType;
    public string FromDocumentNo;
}
