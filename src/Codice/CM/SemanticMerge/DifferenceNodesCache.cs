using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The differences found between a source tree and a destination tree: added nodes (of the
    /// destination) and deleted nodes (of the source) with their parents, modified pairs and
    /// moved pairs. Between KeepNewDiffs and ClearNewDiffs the added and deleted nodes are also
    /// kept apart, so a caller can see what one step found.
    /// </summary>
    public class DifferenceNodesCache
    {
        public class Modified
        {
            public TreeNode SrcNode;
            public TreeNode DstNode;
            public TreeNode DstParentNode;
        }

        public class Moved
        {
            public MovedType Type;
            public TreeNode SrcNode;
            public TreeNode SrcParentNode;
            public TreeNode DstNode;
            public TreeNode DstParentNode;
        }

        public bool HasDeleted
        {
            get { return mDeleted.Count > 0; }
        }

        public bool HasDifferences
        {
            get
            {
                return mAdded.Count > 0 || mDeleted.Count > 0 ||
                    mModified.Count > 0 || mMoved.Count > 0;
            }
        }

        public void AddAdded(TreeNode node, TreeNode parentNode)
        {
            if (mAdded.ContainsKey(node))
                return;

            mAdded.Add(node, parentNode);
            mAddedOrder.Add(node);

            if (mNewAdded != null)
                mNewAdded.Add(node);
        }

        /// <summary>
        /// Adds the children of an added node as added themselves, so that a child moved out of
        /// it can still be matched. The expanded entries whose parent stays added are cleaned
        /// at the end.
        /// </summary>
        public void AddAddedNodes(IEnumerable<TreeNode> nodes, TreeNode parentNode)
        {
            if (nodes == null)
                return;

            foreach (TreeNode node in nodes)
                AddAdded(node, parentNode);
        }

        public void AddDeleted(TreeNode node, TreeNode parentNode)
        {
            if (mDeleted.ContainsKey(node))
                return;

            mDeleted.Add(node, parentNode);
            mDeletedOrder.Add(node);

            if (mNewDeleted != null)
                mNewDeleted.Add(node);
        }

        public void AddModified(TreeNode dstNode, TreeNode dstParentNode, TreeNode srcNode)
        {
            mModified.Add(new Modified
            {
                SrcNode = srcNode,
                DstNode = dstNode,
                DstParentNode = dstParentNode
            });
        }

        public void AddMoved(
            MovedType type,
            TreeNode dstNode,
            TreeNode dstParentNode,
            TreeNode srcNode,
            TreeNode srcParentNode)
        {
            mMoved.Add(new Moved
            {
                Type = type,
                SrcNode = srcNode,
                SrcParentNode = srcParentNode,
                DstNode = dstNode,
                DstParentNode = dstParentNode
            });
        }

        public TreeNode GetAddedParentNode(TreeNode node)
        {
            TreeNode result;
            mAdded.TryGetValue(node, out result);
            return result;
        }

        public TreeNode GetDeletedParentNode(TreeNode node)
        {
            TreeNode result;
            mDeleted.TryGetValue(node, out result);
            return result;
        }

        public ICollection<TreeNode> GetAdded()
        {
            return mAddedOrder;
        }

        public ICollection<TreeNode> GetDeleted()
        {
            return mDeletedOrder;
        }

        public IList<Modified> GetModified()
        {
            return mModified;
        }

        public IList<Moved> GetMoved()
        {
            return mMoved;
        }

        public void RemoveAdded(TreeNode node)
        {
            mAdded.Remove(node);
            mAddedOrder.Remove(node);
        }

        public void RemoveDeleted(TreeNode node)
        {
            mDeleted.Remove(node);
            mDeletedOrder.Remove(node);
        }

        public void KeepNewDiffs()
        {
            mNewAdded = new List<TreeNode>();
            mNewDeleted = new List<TreeNode>();
        }

        public ICollection<TreeNode> GetNewAdded()
        {
            return mNewAdded ?? new List<TreeNode>();
        }

        public ICollection<TreeNode> GetNewDeleted()
        {
            return mNewDeleted ?? new List<TreeNode>();
        }

        public void ClearNewDiffs()
        {
            mNewAdded = null;
            mNewDeleted = null;
        }

        /// <summary>
        /// Keeps only the outermost added and deleted nodes: a node whose parent is added (or
        /// deleted) itself goes with its parent.
        /// </summary>
        public void CleanAddedAndDeletedNodesMovedOutOfScope()
        {
            foreach (TreeNode node in new List<TreeNode>(mAddedOrder))
            {
                TreeNode parent = GetAddedParentNode(node);

                if (parent != null && mAdded.ContainsKey(parent))
                    RemoveAdded(node);
            }

            foreach (TreeNode node in new List<TreeNode>(mDeletedOrder))
            {
                TreeNode parent = GetDeletedParentNode(node);

                if (parent != null && mDeleted.ContainsKey(parent))
                    RemoveDeleted(node);
            }
        }

        readonly Dictionary<TreeNode, TreeNode> mAdded = new Dictionary<TreeNode, TreeNode>();
        readonly List<TreeNode> mAddedOrder = new List<TreeNode>();
        readonly Dictionary<TreeNode, TreeNode> mDeleted = new Dictionary<TreeNode, TreeNode>();
        readonly List<TreeNode> mDeletedOrder = new List<TreeNode>();
        readonly List<Modified> mModified = new List<Modified>();
        readonly List<Moved> mMoved = new List<Moved>();

        List<TreeNode> mNewAdded;
        List<TreeNode> mNewDeleted;
    }
}
