/*
 * Wraps the store's single refresh lease with a random owner token. Acquiring returns null when
 * the store refuses, and Renew pushes the expiry forward by the same duration or throws
 * lease-lost. Dispose releases the lease once.
 */
using System;
using System.Data.SQLite;

internal sealed class OntologyRefreshLease : IDisposable
{
    private readonly OntologyStore store;
    private readonly string ownerToken;
    private readonly TimeSpan duration;
    /// <summary>
    /// Cleared on dispose, so a later Renew throws and the release runs only once.
    /// </summary>
    private bool held;
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(30);

    private OntologyRefreshLease(OntologyStore store, string ownerToken, TimeSpan duration)
    {
        this.store = store;
        this.ownerToken = ownerToken;
        this.duration = duration;
        held = true;
    }

    public static OntologyRefreshLease TryAcquire(OntologyStore store)
    {
        return TryAcquire(store, DefaultDuration);
    }

    internal static OntologyRefreshLease TryAcquire(OntologyStore store, TimeSpan duration)
    {
        // A zero or negative duration would create a lease that is already expired.
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("duration");
        string owner = Guid.NewGuid().ToString("N");
        DateTime now = DateTime.UtcNow;
        return store.TryAcquireRefreshLease(owner, now, now.Add(duration))
            ? new OntologyRefreshLease(store, owner, duration) : null;
    }
    internal string OwnerToken { get { return ownerToken; } }

    public void Renew()
    {
        DateTime now = DateTime.UtcNow;
        if (!held || !store.RenewRefreshLease(ownerToken, now, now.Add(duration)))
            throw new OntologyRefreshLeaseLostException("The ontology refresh database lease was lost or expired.");
    }

    public void Dispose()
    {
        if (!held) return;
        held = false;
        store.ReleaseRefreshLease(ownerToken);
    }
}
