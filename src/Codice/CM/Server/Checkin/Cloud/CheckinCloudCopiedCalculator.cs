/*
 * Works out which revisions in a checkin count as copied for building a cloud partial tree. It
 * walks the changed tree and keeps copied and moved nodes whose revisions also appear in the
 * result tree but were not created in the result changeset. Moved nodes are only kept if their
 * revision is not already loaded in the parent tree. The lookups over the result and parent trees
 * are built lazily and at most once, and only when a node needs them. The finished index answers
 * IsCopied and GetCopied.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Cloud;

namespace Codice.CM.Server.Checkin.Cloud
{
    public class CheckinCloudCopiedCalculator : CloudPartialTreeBuilder.ICopiedCalculator
    {
        private CheckinCloudCopiedCalculator(Dictionary<long, TreeNode> copieds)
        {
            mCopieds = copieds;
        }

        /// <summary>
        /// Builds the index eagerly, so later queries are plain dictionary lookups.
        /// </summary>
        public static CheckinCloudCopiedCalculator Build(
            ChangedNode changedTree, TreeNode resultTree, TreeNode parentTree, long resultCset)
        {
            Dictionary<long, TreeNode> copiesByRevId = IndexCopieds(
                changedTree, resultTree, parentTree, resultCset);

            return new CheckinCloudCopiedCalculator(copiesByRevId);
        }

        public bool IsCopied(long revId)
        {
            return mCopieds.ContainsKey(revId);
        }

        /// <summary>
        /// Uses the indexer, which throws KeyNotFoundException for a revision that is not indexed;
        /// call IsCopied first.
        /// </summary>
        public TreeNode GetCopied(ChildItem childItem)
        {
            return mCopieds[childItem.FileRevisionId];
        }

        /// <summary>
        /// Walks the changed tree breadth-first. A null changed tree gives an empty index.
        /// </summary>
        static Dictionary<long, TreeNode> IndexCopieds(
            ChangedNode changedTree, TreeNode resultTree, TreeNode parentTree, long resultCset)
        {
            Dictionary<long, TreeNode> hash = new Dictionary<long, TreeNode>();

            if (changedTree == null)
                return hash;

            Dictionary<long, TreeNode> nodesOnResultByRevId = null;
            Dictionary<long, object> revsOnParent = null;
            Queue<ChangedNode> toCheck = new Queue<ChangedNode>();
            toCheck.Enqueue(changedTree);
            while (toCheck.Count > 0)
            {
                ChangedNode changedNode = toCheck.Dequeue();

                // A node without revision info is skipped together with all of its children,
                // because the children are only queued further down.
                if (changedNode.RevInfo == null)
                    continue;

                // A copied node is kept only when its revision is present in the result tree
                // outside the result changeset.
                if (changedNode.Copied)
                {
                    if(nodesOnResultByRevId == null)
                        nodesOnResultByRevId = GetReferencedNodesOnResultByRevId(resultTree, resultCset);

                    if (nodesOnResultByRevId.TryGetValue(
                        changedNode.RevInfo.Id, out TreeNode nodeOnResult))
                    {
                        // The indexer assignment keeps the last node seen when a revision id
                        // repeats.
                        hash[changedNode.RevInfo.Id] = changedNode;
                    }
                }

                // A node can be both copied and moved; the moved check can then re-add the same
                // key.
                if (changedNode.Moved)
                {
                    if (nodesOnResultByRevId == null)
                        nodesOnResultByRevId = GetReferencedNodesOnResultByRevId(resultTree, resultCset);

                    if (nodesOnResultByRevId.TryGetValue(
                        changedNode.RevInfo.Id, out TreeNode nodeOnResult))
                    {
                        if (revsOnParent == null)
                            revsOnParent = GetLoadedRevisionsOnParent(parentTree);

                        // A moved revision already loaded in the parent tree is not treated as
                        // copied.
                        if (!revsOnParent.ContainsKey(changedNode.RevInfo.Id))
                            hash[changedNode.RevInfo.Id] = changedNode;
                    }
                }

                if (!changedNode.HasChildren)
                    continue;

                foreach (ChangedNode child in changedNode.Children)
                {
                    toCheck.Enqueue(child);
                }
            }

            return hash;
        }

        /// <summary>
        /// Indexes the nodes of the result tree whose revision belongs to a changeset other than
        /// resultCset. Nodes without revision info cut off their subtree.
        /// </summary>
        static Dictionary<long, TreeNode> GetReferencedNodesOnResultByRevId(
            TreeNode resultTree, long resultCset)
        {
            Dictionary<long, TreeNode> nodeById = new Dictionary<long, TreeNode>();

            Queue<TreeNode> toCheck = new Queue<TreeNode>();
            toCheck.Enqueue(resultTree);
            while (toCheck.Count > 0)
            {
                TreeNode node = toCheck.Dequeue();

                if (node.RevInfo == null)
                    continue;

                if (node.RevInfo.Changeset != resultCset)
                    nodeById[node.RevInfo.Id] = node;

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    toCheck.Enqueue(child);
                }
            }

            return nodeById;
        }

        /// <summary>
        /// Collects the revision ids of the parent tree as a set, skipping subtrees under nodes
        /// without revision info.
        /// </summary>
        static Dictionary<long, object> GetLoadedRevisionsOnParent(TreeNode parentTree)
        {
            Dictionary<long, object> revsOnResult = new Dictionary<long, object>();

            Queue<TreeNode> toCheck = new Queue<TreeNode>();
            toCheck.Enqueue(parentTree);
            while (toCheck.Count > 0)
            {
                TreeNode node = toCheck.Dequeue();

                if (node.RevInfo == null)
                    continue;

                revsOnResult[node.RevInfo.Id] = null;

                if (!node.HasChildren) 
                    continue;

                foreach (TreeNode child in node.Children)
                {
                    toCheck.Enqueue(child);
                }
            }

            return revsOnResult;
        }

        Dictionary<long, TreeNode> mCopieds;
    }
}
