/*
 * Turns move destinations under a moved directory back into normal nodes when the move changes
 * nothing, that is, when the source has the same parent node and the same name. The nodes to clean
 * are gathered in a list first, so the Children loop ends before the node converter changes
 * anything.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class UnneededMovedChildrenCleaner
    {
        internal static void CleanUnneedMovedUnderDirectory(
            TreeChangedNode mvDir, PlasticNodeConverter nodeConverter)
        {
            IList<TreeChangedNode> unneededMovedDst = GetUnnededMovedDst(mvDir);
            CleanUnneedMoved(unneededMovedDst, nodeConverter);
        }

        static IList<TreeChangedNode> GetUnnededMovedDst(TreeChangedNode mvDir)
        {
            IList<TreeChangedNode> candidates = new List<TreeChangedNode>();

            // A directory without children yields an empty list.
            if (!mvDir.HasChildren)
                return candidates;

            foreach (TreeChangedNode child in mvDir.Children)
            {
                if (!child.MovedDst || IsMoveNeeded(child))
                    continue;

                candidates.Add(child);
            }

            return candidates;
        }

        static void CleanUnneedMoved(
            IList<TreeChangedNode> unneedMovedDst, PlasticNodeConverter nodeConverter)
        {
            foreach (TreeChangedNode movedDstToClean in unneedMovedDst)
            {
                nodeConverter.ConvertMovedToNormal(movedDstToClean);
            }
        }

        /// <summary>
        /// A move is needed if the source sat under a different parent node, or if its name differs
        /// within the same parent.
        /// </summary>
        static bool IsMoveNeeded(TreeChangedNode dst)
        {
            TreeChangedNode src = (TreeChangedNode)dst.GetMoveReference();

            if (src.Parent != dst.Parent)
                return true;

            return src.Name != dst.Name;
        }
    }
}
