/*
 * Lets callers write ontology records through the store inside one SQLite connection and
 * transaction without handling either themselves. Each write method first checks the completed
 * flag. It then forwards its connection, transaction and record to the matching store method, so
 * every write shares the same transaction. After Complete is called, any further call throws
 * InvalidOperationException.
 */
using System;
using System.Data.SQLite;
using System.Data.Common;
internal sealed class OntologyStoreTransaction {
    private readonly OntologyStore store; private readonly SQLiteConnection connection; private readonly SQLiteTransaction transaction; private bool completed;
    /// <summary>
    /// The constructor only keeps references; nothing in this class commits, rolls back or disposes
    /// the connection or transaction.
    /// </summary>
    internal OntologyStoreTransaction(OntologyStore store, SQLiteConnection connection, SQLiteTransaction transaction) { this.store=store; this.connection=connection; this.transaction=transaction; }
    public void UpsertEntity(OntologyEntityRecord value){ EnsureActive(); store.WriteEntity(connection,transaction,value); }
    public void AssertRefreshLease(string ownerToken,DateTime nowUtc){ EnsureActive(); store.AssertRefreshLease(connection,transaction,ownerToken,nowUtc); }
    public void UpsertRelationship(OntologyRelationshipRecord value){ EnsureActive(); store.WriteRelationship(connection,transaction,value); }
    public void SaveDocumentLink(OntologyDocumentLinkRecord value){ EnsureActive(); store.WriteDocumentLink(connection,transaction,value); }
    public void SaveDataQualityResult(OntologyDataQualityResultRecord value){ EnsureActive(); store.WriteDataQualityResult(connection,transaction,value); }
    public void SaveWorkflowCase(OntologyWorkflowCase value){ EnsureActive(); store.WriteWorkflowCase(connection,transaction,value); }
    public void AppendEvent(OntologyEventRecord value){ EnsureActive(); store.WriteEvent(connection,transaction,value); }
    /// <summary>
    /// Staged entities and events are keyed by a generation id, and PromoteRefreshGeneration
    /// receives such an id through the same transaction.
    /// </summary>
    public void StageEntity(string generationId,OntologyEntityRecord value){ EnsureActive(); store.WriteStagedEntity(connection,transaction,generationId,value); }
    public void StageEvent(string generationId,OntologyEventRecord value){ EnsureActive(); store.WriteStagedEvent(connection,transaction,generationId,value); }
    public void PromoteRefreshGeneration(string generationId){ EnsureActive(); store.PromoteRefreshGeneration(connection,transaction,generationId); }
    public void SaveMetric(OntologyMetricValue value){ EnsureActive(); store.WriteMetric(connection,transaction,value); }
    public void SaveSourceWatermark(OntologySourceWatermarkRecord value){ EnsureActive(); store.WriteSourceWatermark(connection,transaction,value); }
    public void SaveRefreshRun(OntologyRefreshRunRecord value){ EnsureActive(); store.WriteRefreshRun(connection,transaction,value); }
    /// <summary>
    /// Only sets the flag, which cannot be cleared again, so a completed instance cannot be reused
    /// for writes.
    /// </summary>
    internal void Complete(){ completed=true; }
    private void EnsureActive(){ if(completed) throw new InvalidOperationException("Ontology transaction is complete."); }
}
