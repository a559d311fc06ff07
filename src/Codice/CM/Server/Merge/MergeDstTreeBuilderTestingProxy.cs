/*
 * Public wrapper that exposes an internal MergeDstTreeBuilder and forwards each call to it. The
 * proxy is itself the builder's IMergeTreeRevisionProvider and passes tree requests on to the
 * ITreeRevisionProvider given to its constructor.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    public class MergeDstTreeBuilderTestingProxy :
        IMergeTreeRevisionProvider
    {
        /// <summary>
        /// The tree provider is stored before the builder is created with this proxy as its
        /// revision provider.
        /// </summary>
        public MergeDstTreeBuilderTestingProxy(
            ITreeRevisionProvider treeProvider)
        {
            mTreeProvider = treeProvider;
            mBuilder = new MergeDstTreeBuilder(this);
        }

        public TreeNode BuildTreeToChange(TreeNode tree)
        {
            return mBuilder.BuildTreeToChange(tree);
        }

        public void ApplyChanges(TreeNode tree, ChangedNode changes)
        {
            mBuilder.ApplyChanges(tree, changes);
        }

        public void ApplyConflicts(
            uint orgId,
            TreeNode tree,
            System.Collections.IList solvedConflicts,
            System.Guid trId,
            SEID user, string clientMachine)
        {
            mBuilder.ApplyConflicts(orgId, tree, solvedConflicts, trId, user, clientMachine);
        }

        /// <summary>
        /// Copies the builder's warnings into a new list, so callers do not hold the builder's own
        /// collection.
        /// </summary>
        public IList<PathInConflictWarning> GetPathsInConflicts()
        {
            List<PathInConflictWarning> result = new List<PathInConflictWarning>();
            mBuilder.PathInConflictWarnings.CopyTo(result);

            return result;
        }

        public IList<DiffChanged> GetAddDependencies()
        {
            return mBuilder.GetAddDependencies();
        }

        public void EnableMissingNodeRestorer(TreeNode ancestorTree, TreeNode srcTree)
        {
            mBuilder.EnableMissingNodeRestorer(ancestorTree, srcTree);
        }

        public void EnableDeletedRestorer(TreeNode dstTree)
        {
            mBuilder.EnableDeletedRestorer(dstTree);
        }

        public void EnableMovedNodeFinder(TreeNode ancestorTree)
        {
            mBuilder.EnableMovedNodeFinder(ancestorTree);
        }

        /// <summary>
        /// The itemId argument is not forwarded; the tree is looked up by revision alone.
        /// </summary>
        public TreeNode GetTreeForRevision(
            uint orgId,
            RepId repId,
            long revId,
            long itemId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            return mTreeProvider.GetTreeForRevision(orgId,
                repId, revId, trId, user, clientMachine);
        }

        MergeDstTreeBuilder mBuilder;
        ITreeRevisionProvider mTreeProvider;
    }
}
