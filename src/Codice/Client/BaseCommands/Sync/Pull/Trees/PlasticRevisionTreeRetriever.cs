using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    /// <summary>
    /// The full (recursive) plastic tree under a revision, as stored in the repository, read
    /// through the operations the caller supplies (on the server, ItemHandler.GetTreeForRevision).
    /// Nothing is cached here: every call reads the tree again.
    /// </summary>
    public class PlasticRevisionTreeRetriever : IRevisionTreeRetriever
    {
        public interface IPlasticOperations
        {
            TreeNode GetChangesetTreeForRevision(long revId, TreeOptions options);
        }

        public PlasticRevisionTreeRetriever(IPlasticOperations plasticOperations)
        {
            mPlasticOperations = plasticOperations;
        }

        /// <summary>
        /// Null for the null revision id (-1) and for a revision without a stored tree.
        /// </summary>
        public TreeNode GetTreeNode(long revId)
        {
            if (revId == -1)
                return null;

            return mPlasticOperations.GetChangesetTreeForRevision(
                revId, TreeOptions.Recursive);
        }

        readonly IPlasticOperations mPlasticOperations;
    }
}
