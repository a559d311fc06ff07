/*
 * Source-side counterpart of the destination builder: it adds no methods that apply changes and
 * only tells the shared base which side to undo. For writable xlink conflicts it undoes the source
 * xlink change, except on a copy merge, where it does nothing. For directory conflicts it hands
 * back the source difference.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal class MergeIntermediateSourceTreeBuilder : MergeIntermediateTreeBuilder
    {
        internal MergeIntermediateSourceTreeBuilder(
            IMergeTreeRevisionProvider treeProvider,
            IIdGenerator idGenerator,
            TreeNode ancestor,
            long resultChangeset) : base(
                treeProvider,
                idGenerator,
                ancestor,
                resultChangeset)
        {}

        protected override void UndoWritableXlinkChange(
            TreeNode tree, WritableXlinkConflict writableXlinkConflict)
        {
            if (writableXlinkConflict.IsCopyMerge)
                return;

            UndoXlinkChange(tree, writableXlinkConflict.Src);
        }

        protected override Difference GetDifferenceToUndo(DirectoryConflict dirConflict)
        {
            return dirConflict.SrcDiff;
        }
    }
}
