using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The nodes of one side still unmatched, reachable by declaration Id. Keeps the nodes' order.
    /// </summary>
    internal class IdNodesCache
    {
        internal IdNodesCache(IEnumerable<TreeNode> nodes)
        {
            foreach (TreeNode node in nodes)
            {
                mNodes.Add(node);
                mById[node.Declaration.Id] = node;
            }
        }

        internal bool HasNodes()
        {
            return mNodes.Count > 0;
        }

        internal IList<TreeNode> GetNodes()
        {
            return mNodes;
        }

        /// <summary>
        /// Null when no node has the Id.
        /// </summary>
        internal TreeNode GetSameIdNode(int id)
        {
            TreeNode result;
            mById.TryGetValue(id, out result);
            return result;
        }

        internal void Remove(TreeNode node)
        {
            mNodes.Remove(node);

            TreeNode byId;
            if (mById.TryGetValue(node.Declaration.Id, out byId) && byId == node)
                mById.Remove(node.Declaration.Id);
        }

        readonly List<TreeNode> mNodes = new List<TreeNode>();
        readonly Dictionary<int, TreeNode> mById = new Dictionary<int, TreeNode>();
    }
}
