/*
 * Keeps one side's nodes both as an ordered list and grouped by declaration identifier, with a
 * null identifier filed under the empty string. The constructor fills both views and Remove takes
 * a node out of both, so they agree as long as removal goes through Remove.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The nodes of one side still unmatched, reachable by identifier. Keeps the nodes' order.
    /// </summary>
    internal class NameNodesCache
    {
        internal NameNodesCache(IEnumerable<TreeNode> nodes)
        {
            foreach (TreeNode node in nodes)
            {
                mNodes.Add(node);

                string name = GetName(node);
                List<TreeNode> sameName;
                // A group is created on the first node with that name; later nodes with the same
                // name are appended, keeping input order.
                if (!mByName.TryGetValue(name, out sameName))
                {
                    sameName = new List<TreeNode>();
                    mByName.Add(name, sameName);
                }

                sameName.Add(node);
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
        /// Null when no node has the identifier.
        /// </summary>
        internal List<TreeNode> GetSameNameNodes(string identifier)
        {
            List<TreeNode> result;
            if (!mByName.TryGetValue(identifier ?? string.Empty, out result))
                return null;

            // A group emptied by Remove stays in the dictionary, so an empty list is reported as
            // null, like an unknown name.
            return result.Count == 0 ? null : result;
        }

        internal void Remove(TreeNode node)
        {
            mNodes.Remove(node);

            List<TreeNode> sameName;
            if (mByName.TryGetValue(GetName(node), out sameName))
                sameName.Remove(node);
        }

        static string GetName(TreeNode node)
        {
            return node.Declaration.Identifier ?? string.Empty;
        }

        readonly List<TreeNode> mNodes = new List<TreeNode>();
        readonly Dictionary<string, List<TreeNode>> mByName =
            new Dictionary<string, List<TreeNode>>();
    }
}
