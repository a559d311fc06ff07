/*
 * Collects the file revisions reachable from a changeset tree, adding every file id to the
 * changeset's set and each revision once to a shared index that spans all changesets.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Replication.Hydrate
{
    internal static class HydrateFilesFinder
    {
        /// <summary>
        /// Breadth-first over children. Directories are queued only when they have children, and a
        /// tree root without children returns at once. When several changesets share a revision,
        /// revsById keeps the first RevInfo seen, while each changeset's set still gets the id.
        /// </summary>
        internal static void FindFileRevisionsOnTree(TreeNode tree,
            Dictionary<long, RevisionInfo> revsById,
            HashSet<long> csetRevIds)
        {
            if (!tree.HasChildren)
               return;

            Queue<TreeNode> nodes = new Queue<TreeNode>();
            nodes.Enqueue(tree);
            while (nodes.Count > 0)
            {
                TreeNode currentNode = nodes.Dequeue();
                foreach (TreeNode child in currentNode.Children)
                {
                    if (!IsFile(child))
                    {
                        if (child.HasChildren)
                            nodes.Enqueue(child);
                        continue;
                    }

                    csetRevIds.Add(child.RevInfo.Id);

                    if (!revsById.ContainsKey(child.RevInfo.Id))
                        revsById[child.RevInfo.Id] = child.RevInfo;
                }
            }
        }
        /// <summary>
        /// Children without RevInfo are not files; they are still expanded by the walk when they
        /// have children.
        /// </summary>
        static bool IsFile(TreeNode child)
        {
            return child.RevInfo != null && child.RevInfo.Type != EnumRevisionType.enDirectory;
        }
    }
}
