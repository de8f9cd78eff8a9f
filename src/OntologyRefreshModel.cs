/*
 * Holds the refresh request, the busy and lease-lost exceptions, and the per-run context that the
 * engine threads through every step. The context pairs the normalized request values with mutable
 * progress: generation, status, committed page and row counts, the partial flag, and the cursors
 * touched, keyed by watermark name.
 */
using System;
using System.Collections.Generic;

internal sealed class OntologyRefreshRequest
{
    public string CompanyId;
    public string RefreshType;
    public IList<string> SourceTypes;
    public DateTime AsOfUtc;
    public DateTime? DateFrom;
    public DateTime? DateTo;
    public string EntityId;
    public string ItemCode;
    public string DocumentType;
    public string DocumentNo;
    public string Workflow;
    public int PageSize;
    public int OverlapDays;
    public System.Threading.CancellationToken CancellationToken;
}

internal class OntologyRefreshBusyException : InvalidOperationException
{
    public OntologyRefreshBusyException(string message) : base(message)
    {
    }
}

/// <summary>
/// Deriving from the busy exception means a caller that handles busy also handles a lost lease.
/// </summary>
internal sealed class OntologyRefreshLeaseLostException : OntologyRefreshBusyException
{
    public OntologyRefreshLeaseLostException(string message) : base(message)
    {
    }
}

internal sealed class OntologyRefreshContext
{
    public readonly OntologyRefreshRequest Request;
    public readonly string RefreshType;
    public readonly IList<string> SourceTypes;
    public readonly DateTime AsOfUtc;
    public readonly int PageSize;
    public readonly int OverlapDays;
    public readonly string RunId;
    public readonly DateTime StartedUtc;
    /// <summary>
    /// Holds every cursor this run loaded or wrote, keyed by watermark name, and all of them are
    /// rewritten as promoted on completion.
    /// </summary>
    public readonly IDictionary<string, OntologyRefreshCursor> Cursors;
    public string GenerationId;
    public string Status;
    public int Pages;
    public int Rows;
    public bool Partial;

    public OntologyRefreshContext(OntologyRefreshRequest request, string refreshType,
        IList<string> sources, DateTime asOfUtc, int pageSize, int overlapDays)
    {
        Request = request;
        RefreshType = refreshType;
        SourceTypes = sources;
        AsOfUtc = asOfUtc;
        PageSize = pageSize;
        OverlapDays = overlapDays;
        RunId = "refresh-" + Guid.NewGuid().ToString("N");
        // Replaced by AdoptGeneration when resuming an unpromoted generation.
        GenerationId = "generation-" + Guid.NewGuid().ToString("N");
        StartedUtc = DateTime.UtcNow;
        // Starts as "queued" so the engine's first run write is not a transition.
        Status = "queued";
        Cursors = new Dictionary<string, OntologyRefreshCursor>(StringComparer.Ordinal);
    }
}
