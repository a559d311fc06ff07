/*
 * Builds the per-changeset trees for a push. Build indexes the incoming revisions by changeset and
 * by id once, and each tree is then assembled from one changeset's revisions plus children loaded
 * from the disk cache. Every calculation creates a PushPartialTreeCopiedCalculator that receives
 * the same revision index and the same registry of nodes from common changesets, so Build must run
 * first. Nodes registered through RegisterPossibleBaseCommonChangesetForCopied are visible to
 * every calculation made after the registration. OrphanDirectoryRevisionsCache walks the
 * directories of produced partial trees and records which directory revisions belong to which
 * pushed changeset, skipping changesets already known to have a partial tree.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;

using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Replication.Cloud
{
    internal class CloudPushPartialTreesBuilder
    {
        //More memory can be wasted creating this dictionaries per instance of CloudPushPartialTreesBuilder,
        //but profiling this class resulted in the GetCopied method (Used when GetPartialChildren is invoked by Cloud CloudPartialTreeBuilder)
        //Using a dictionary with all revision differs on performance in the order of several seconds in cases when lots of nodes are copied.
        private ChildrenItemsDiskCache mChildrenCache;
        /// <summary>
        /// Revisions grouped by the changeset that owns them; filled only by BuildRevisionCaches,
        /// and read by CalculatePartialTree.
        /// </summary>
        private Dictionary<long, List<RevisionInfo>> mRevisionsByCset =
            new Dictionary<long, List<RevisionInfo>>();
        /// <summary>
        /// Every new revision keyed by its id; the calculators use it to resolve copied revisions
        /// that aren't in the common-changeset registry.
        /// </summary>
        private Dictionary<long, RevisionInfo> mRevisionsById =
            new Dictionary<long, RevisionInfo>();
        /// <summary>
        /// Revision id to node, filled by RegisterPossibleBaseCommonChangesetForCopied. The same
        /// dictionary instance is stored by every calculator built here, so entries added later are
        /// seen by calculators created earlier.
        /// </summary>
        private Dictionary <long, TreeNode> mPossibleCopiedNodesFromCommonCsets =
            new Dictionary<long, TreeNode>();

        private CloudPushPartialTreesBuilder(
            ChildrenItemsDiskCache childrenCache)
        {
            mChildrenCache = childrenCache;
        }

        /// <summary>
        /// Indexes newRevs before returning, so the instance is ready for tree calculations as soon
        /// as it is handed out.
        /// </summary>
        internal static CloudPushPartialTreesBuilder Build(
            List<RevisionInfo> newRevs,
            ChildrenItemsDiskCache childrenCache)
        {
            CloudPushPartialTreesBuilder result = new CloudPushPartialTreesBuilder(childrenCache);

            result.BuildRevisionCaches(newRevs);

            return result;
        }

        /// <summary>
        /// The revision ids in fullParentTree form the set of non-copied revisions for this
        /// changeset; any other revision id reached while building the tree is treated as copied.
        /// </summary>
        internal TreeNode CalculatePartialTree(
            ChangesetInfo cset,
            TreeNode fullParentTree)
        {
            List<RevisionInfo> childrenRevs;
            // A changeset with no new revisions gets an empty list, so the tree is still built
            // from cset.RootRevId but with no loaded children.
            if (!mRevisionsByCset.TryGetValue(cset.ChangesetId, out childrenRevs))
            {
                childrenRevs = new List<RevisionInfo>();
            }

            List<ChildItem> children = mChildrenCache.LoadChildren(childrenRevs);

            PushPartialTreeCopiedCalculator copiedCalculator =
                PushPartialTreeCopiedCalculator.Build(
                    fullParentTree,
                    mChildrenCache,
                    mRevisionsById,
                    mPossibleCopiedNodesFromCommonCsets);

            return CloudPartialTreeBuilder.Build(
                cset.RootRevId, children, childrenRevs, copiedCalculator);
        }

        /// <summary>
        /// Passing a null parent tree leaves the calculator's parent set empty, so IsCopied returns
        /// true for every revision id; all indexed revisions are supplied, not just one
        /// changeset's.
        /// </summary>
        internal TreeNode CalculateFullTree(
            long rootRevisionId)
        {
            List<ChildItem> children = mChildrenCache.LoadAllChildren(rootRevisionId);

            PushPartialTreeCopiedCalculator copiedCalculator =
                PushPartialTreeCopiedCalculator.Build(
                    null,
                    mChildrenCache,
                    mRevisionsById,
                    mPossibleCopiedNodesFromCommonCsets);

            return CloudPartialTreeBuilder.Build(
                rootRevisionId,
                children,
                new List<RevisionInfo>(mRevisionsById.Values),
                copiedCalculator);
        }

        /// <summary>
        /// Breadth-first walk keyed by revision id. A node without RevInfo, or whose revision id is
        /// already registered, is not expanded, so its subtree is skipped; the first node
        /// registered for an id wins.
        /// </summary>
        internal void RegisterPossibleBaseCommonChangesetForCopied(TreeNode tree)
        {
            //This node can be copied in the changeset we are replicating
            Queue<TreeNode> nodes = new Queue<TreeNode>();
            nodes.Enqueue(tree);

            while(nodes.Count > 0)
            {
                TreeNode currentNode = nodes.Dequeue();
                if (currentNode.RevInfo != null &&
                    !mPossibleCopiedNodesFromCommonCsets.ContainsKey(currentNode.RevInfo.Id))
                {
                    mPossibleCopiedNodesFromCommonCsets.Add(currentNode.RevInfo.Id, currentNode);
                    if (currentNode.HasChildren)
                    {
                        foreach (TreeNode child in currentNode.Children)
                        {
                            nodes.Enqueue(child);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: revisions (id 10, cset 5), (id 11, cset 5) and (id 12, cset 6) give the
        /// changeset groups {5: [10, 11], 6: [12]} and three id entries. A repeated id overwrites
        /// its id entry but is added again to its changeset list.
        /// </summary>
        private void BuildRevisionCaches(List<RevisionInfo> newRevs)
        {
            foreach (RevisionInfo revInfo in newRevs)
            {
                List<RevisionInfo> revisionsInCset;
                if (!mRevisionsByCset.TryGetValue(revInfo.Changeset, out revisionsInCset))
                {
                    revisionsInCset = new List<RevisionInfo>();
                    mRevisionsByCset[revInfo.Changeset] = revisionsInCset;
                }
                revisionsInCset.Add(revInfo);
                mRevisionsById[revInfo.Id] = revInfo;
            }
        }
    }

    /// <summary>
    /// Records, for directory revisions from changesets with no existing partial tree, the pushed
    /// changeset whose tree first contained them. Existing changesets should be registered before
    /// their trees are walked, because RegisterExistingPartialTree does not remove mappings made
    /// earlier; FilterExistingPartialTree does that.
    /// </summary>
    public class OrphanDirectoryRevisionsCache
    {
        /// <summary>
        /// Key: the changeset the directory revision belongs to; value: the directory revision ids
        /// registered under it. Lets FilterExistingPartialTree drop a whole group at once.
        /// </summary>
        private Dictionary<uint, List<uint>> mRevisionsPerChangeset = new Dictionary<uint, List<uint>>();
        //Key: directory revision, Value: changeset the revision should be pushed
        private Dictionary<uint, uint> mRevisionsMapping = new Dictionary<uint, uint>();
        /// <summary>
        /// Used as a set of changeset ids; the values are always null.
        /// </summary>
        private Dictionary<uint, object> mExistingPartialChangesetTrees = new Dictionary<uint, object>();

        /// <summary>
        /// Breadth-first over directories only: file children are never queued, and reference nodes
        /// are skipped without registering or expanding them. Ids and changesets are cast to uint
        /// for storage.
        /// </summary>
        public void RegisterRevisions(
            TreeNode partialTree,
            long treeCset)
        {
            Queue<TreeNode> nodes = new Queue<TreeNode>();
            nodes.Enqueue(partialTree);
            while(nodes.Count > 0)
            {
                TreeNode currentNode = nodes.Dequeue();
                if (ReferenceTreeNode.IsReference(currentNode))
                    continue;

                RegisterDirectoryRevision(
                    (uint)currentNode.RevInfo.Id,
                    (uint)currentNode.RevInfo.Changeset,
                    (uint)treeCset);

                if (currentNode.HasChildren)
                {
                    foreach (TreeNode child in currentNode.Children)
                    {
                        if (child.IsDirectory())
                            nodes.Enqueue(child);
                    }
                }
            }
        }

        /// <summary>
        /// Repeated calls for the same changeset have no further effect.
        /// </summary>
        public void RegisterExistingPartialTree(long changeset)
        {
            if (mExistingPartialChangesetTrees.ContainsKey((uint)changeset))
                return;

            mExistingPartialChangesetTrees.Add((uint)changeset, null);
        }


        /// <summary>
        /// Returns a copy of the keys, so later filtering does not change a list already handed
        /// out.
        /// </summary>
        public List<uint> GetChangesetsWithOrphanRevisions()
        {
            return new List<uint>(mRevisionsPerChangeset.Keys);
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, so later calls to
        /// FilterExistingPartialTree change what an earlier caller enumerates.
        /// </summary>
        public IEnumerable<KeyValuePair<uint, uint>> GetOrphanDirectoryRevisionMappings()
        {
            return mRevisionsMapping;
        }

        /// <summary>
        /// Example: if changeset 7 holds directory revisions [40, 41], both mappings and the group
        /// for 7 are removed; an unknown changeset is ignored.
        /// </summary>
        public void FilterExistingPartialTree(uint changeset)
        {
            List<uint> revsPerCset;
            if (!mRevisionsPerChangeset.TryGetValue(changeset, out revsPerCset))
            {
                return;
            }

            mRevisionsPerChangeset.Remove(changeset);

            foreach (uint dirRev in revsPerCset)
            {
                mRevisionsMapping.Remove(dirRev);
            }
        }

        /// <summary>
        /// A revision whose own changeset has an existing partial tree is ignored. An already
        /// mapped revision keeps its first tree changeset, so a tree registered later cannot
        /// reassign it.
        /// </summary>
        private  void RegisterDirectoryRevision(
            uint dirRevId,
            uint revCset,
            uint treeCset)
        {
            if (mExistingPartialChangesetTrees.ContainsKey(revCset))
                return;

            if (mRevisionsMapping.ContainsKey(dirRevId))
                return;

            mRevisionsMapping.Add(dirRevId, treeCset);

            List<uint> revsPerCset;
            if (!mRevisionsPerChangeset.TryGetValue(revCset, out revsPerCset))
            {
                revsPerCset = new List<uint>();
                mRevisionsPerChangeset.Add(revCset, revsPerCset);
            }

            revsPerCset.Add(dirRevId);
        }

    }
}
