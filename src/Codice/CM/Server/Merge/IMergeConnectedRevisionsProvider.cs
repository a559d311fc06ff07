using Codice.CM.Common;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// The walk of changesets and merge links that ConnectedRevisions needs, over long changeset
    /// ids, plus the additions MergeConnectionsProvider makes while a merge creates new changesets
    /// and links.
    /// </summary>
    public interface IMergeConnectedRevisionsProvider<T> :
        IConnectedRevisionsProvider<T, MergeLink>,
        IDynamicMergeInfoProvider
    {
    }
}
