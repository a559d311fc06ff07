/*
 * Writes a server tree to the debug log as semicolon-separated rows under a header, one row per
 * node with path, item id, revision id and revision type. The root prints as "/". The rest follow
 * breadth-first, and only nodes with children are queued, each with its path built through
 * CombineCmPath from an empty root path.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    internal static class LogServerTree
    {
        class DirNodeWithPath
        {
            internal TreeNode Node;
            internal string Path;

            public DirNodeWithPath(string path, TreeNode node)
            {
                Node = node;
                Path = path;
            }
        }
        internal static void Log(TreeNode serverTree, ILog log)
        {
            log.Debug("path;itemId;revId;type");

            PrintNode("/", serverTree, log);

            if (!serverTree.HasChildren)
                return;

            Queue<DirNodeWithPath> queue = new Queue<DirNodeWithPath>();
            queue.Enqueue(new DirNodeWithPath(string.Empty, serverTree));

            while (queue.Count > 0)
            {
                DirNodeWithPath dirNodeWithPath = queue.Dequeue();

                foreach (TreeNode childNode in dirNodeWithPath.Node.Children)
                {
                    string path = MergePathOperations.CombineCmPath(dirNodeWithPath.Path, childNode.Name);

                    PrintNode(path, childNode, log);

                    if (childNode.HasChildren)
                        queue.Enqueue(new DirNodeWithPath(path, childNode));
                }
            }
        }

        static void PrintNode(string path, TreeNode node, ILog log)
        {
            // Without revision info, the row shows -1 and "xlink" in the last two columns.
            log.DebugFormat("{0};{1};{2};{3}",
                path,
                node.ItemId,
                node.RevInfo == null ? -1 : node.RevInfo.Id,
                node.RevInfo == null ? "xlink" : node.RevInfo.Type.ToString());
        }
    }
}
