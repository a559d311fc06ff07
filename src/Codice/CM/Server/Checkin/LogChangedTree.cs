/*
 * Writes a changed tree to the debug log as semicolon-separated rows under a header, one row per
 * node with path, status, item id, revision id and revision type. The root prints as "/". The
 * other nodes follow breadth-first, each level before the next, with paths joined through
 * CombineCmPath starting from an empty string under the root.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Merge;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    internal static class LogChangedTree
    {
        class DirNodeWithPath
        {
            internal ChangedNode Node;
            internal string Path;

            public DirNodeWithPath(string path, ChangedNode node)
            {
                Node = node;
                Path = path;
            }
        }
        internal static void Log(ChangedNode changedTree, ILog log)
        {
            log.Debug("path;status;itemId;revId;type");

            PrintNode("/", changedTree, log);

            if (!changedTree.HasChildren)
                return;

            Queue<DirNodeWithPath> queue = new Queue<DirNodeWithPath>();
            // The queue holds only nodes that have children, each paired with its own path, so
            // leaves are printed but never queued.
            queue.Enqueue(new DirNodeWithPath(string.Empty, changedTree));

            while (queue.Count > 0)
            {
                DirNodeWithPath dirNodeWithPath = queue.Dequeue();

                foreach (ChangedNode childNode in dirNodeWithPath.Node.Children)
                {
                    string path = MergePathOperations.CombineCmPath(dirNodeWithPath.Path, childNode.Name);
                    PrintNode(path, childNode, log);

                    if (childNode.HasChildren)
                        queue.Enqueue(new DirNodeWithPath(path, childNode));
                }
            }
        }

        static void PrintNode(string path, ChangedNode node, ILog log)
        {
            // A node without revision info prints -1 as its revision id and "xlink" as its type.
            log.DebugFormat("{0};{1};{2};{3};{4}",
                path,
                node.Status,
                node.ItemId,
                node.RevInfo == null ? -1 : node.RevInfo.Id,
                node.RevInfo == null ? "xlink" : node.RevInfo.Type.ToString());
        }
    }
}
