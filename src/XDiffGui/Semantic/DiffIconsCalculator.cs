using Codice.CM.SemanticMerge;
using Codice.Tree;

namespace XDiffGui.Semantic
{
    /// <summary>
    /// Turns the semantic differences into icons: added declarations on the right, deleted on
    /// the left, and changed, moved or renamed ones on both sides, each on the line the
    /// declaration starts. The file declaration itself gets no icon.
    /// </summary>
    public static class DiffIconsCalculator
    {
        public static DiffIcons CalculateDiffIcons(
            DifferenceNodesCache diffResult,
            string fileIdentifier)
        {
            DiffIcons result = new DiffIcons();

            foreach (TreeNode added in diffResult.GetAdded())
                Add(result, DiffIconPosition.Right, added, DiffIconType.Added);

            foreach (TreeNode deleted in diffResult.GetDeleted())
                Add(result, DiffIconPosition.Left, deleted, DiffIconType.Deleted);

            foreach (DifferenceNodesCache.Modified modified in diffResult.GetModified())
            {
                Add(result, DiffIconPosition.Left, modified.SrcNode, DiffIconType.Changed);
                Add(result, DiffIconPosition.Right, modified.DstNode, DiffIconType.Changed);
            }

            foreach (DifferenceNodesCache.Moved moved in diffResult.GetMoved())
            {
                DiffIconType type = DiffIconType.None;

                if ((moved.Type & MovedType.ParentChanged) != 0)
                    type |= DiffIconType.Moved;

                if ((moved.Type & MovedType.Renamed) != 0)
                    type |= DiffIconType.Renamed;

                Add(result, DiffIconPosition.Left, moved.SrcNode, type);
                Add(result, DiffIconPosition.Right, moved.DstNode, type);
            }

            return result;
        }

        static void Add(DiffIcons icons, DiffIconPosition side, TreeNode node, DiffIconType type)
        {
            if (node == null || type == DiffIconType.None)
                return;

            if (node.Declaration is FileDeclaration)
                return;

            icons.Add(side, node.Declaration.LocationSpan.StartLine, type);
        }
    }
}
