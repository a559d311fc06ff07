/*
 * Builds the exception for a revision that appears at two places in a tree. It walks the whole
 * tree from the root, collects the path of every node whose revision id matches, sorts those paths
 * and passes the first two to the exception. The root's path is the empty string, and each child
 * adds "/" and its name, for example "/src/a.cs".
 */
using System.Collections.Generic;
using Codice.CM.Common.Tree;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public static class RevisionLoadedTwiceExceptionBuilder
    {
        public static CmRevisionLoadedTwiceOnTreeException Build(
            long revId, long csetId, TreeNode rootNode)
        {
            // Indexing element [1] throws when fewer than two nodes match, so callers must use
            // this only for a revision that really is loaded twice. With three or more matches,
            // only the first two in sorted order are reported.
            IList<string> pathsConflicted = GetLoadedTwiceRevisionCmPaths(revId, rootNode);

            return new CmRevisionLoadedTwiceOnTreeException(
                revId, csetId, pathsConflicted[0], pathsConflicted[1]);
        }

        static IList<string> GetLoadedTwiceRevisionCmPaths(
            long revId, TreeNode resultTree)
        {
            List<string> conflictPaths = new List<string>();
            FillLoadedTwiceRevisionCmPaths(revId, string.Empty, resultTree, conflictPaths);
            // Sorting makes the reported pair independent of the order in which children are
            // walked.
            conflictPaths.Sort();
            return conflictPaths;
        }

        static void FillLoadedTwiceRevisionCmPaths(
            long revId, string nodeCmPath, TreeNode node, IList<string> conflictPaths)
        {
            if ((node.RevInfo != null) && (node.RevInfo.Id == revId))
                conflictPaths.Add(nodeCmPath);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                string childCmPath = nodeCmPath + "/" + child.Name;
                FillLoadedTwiceRevisionCmPaths(revId, childCmPath, child, conflictPaths);
            }
        }
    }
}
