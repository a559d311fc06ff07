using Codice.CM.Common;

namespace Codice.CM.Data.Replication
{
    /// <summary>
    /// Receives the revisions of the trees that a backend tree fetcher reads for a replication.
    /// </summary>
    public interface ITreeRevisionsReplicator
    {
        void ProcessRevision(RevisionInfo revInfo, int ownerId);

        void ProcessRevisionReference(long revId);

        void NotifyNewReadTree();
    }
}
