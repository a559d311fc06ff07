/*
 * Builds a merge result file by appending lines copied from the source or destination file, as
 * chosen by a file conflict's difference blocks. For an automatic conflict, the added or replaced
 * lines of the first source block are copied; the first destination block is used only when there
 * is no source block. For a resolved conflict, the code walks the conflict's per-line origins and
 * takes the next difference from the side each origin names. All line positions passed in are
 * 1-based.
 */
using Codice.Utils;

namespace Codice.CM.Client.Differences.Merge
{
    internal static class MergeResultLines
    {
        internal static void AddLinesInAutomaticConflict(
            TextFile result,
            TextFile src,
            TextFile dst,
            FileConflict conflict)
        {
            DifferencesBlock mergeBlock = null;

            if (conflict.SrcDifferencesBlocks != null &&
                conflict.SrcDifferencesBlocks.Count > 0)
                mergeBlock = conflict.SrcDifferencesBlocks[0];

            // A non-empty source block wins outright, so destination blocks are ignored in that
            // case.
            if (mergeBlock != null)
            {
                AddBlockLines(result, src, mergeBlock);
                return;
            }

            if (conflict.DstDifferencesBlocks != null &&
                conflict.DstDifferencesBlocks.Count > 0)
                mergeBlock = conflict.DstDifferencesBlocks[0];

            // When neither side has a block, nothing is appended.
            if (mergeBlock == null)
                return;

            AddBlockLines(result, dst, mergeBlock);
        }

        internal static void AddLinesInResolvedConflict(
            TextFile result,
            TextFile src,
            TextFile dst,
            FileConflict conflict)
        {
            DifferencesBlock srcDifferenceBlock = null;

            if (conflict.SrcDifferencesBlocks != null &&
                conflict.SrcDifferencesBlocks.Count > 0)
                srcDifferenceBlock = conflict.SrcDifferencesBlocks[0];

            DifferencesBlock dstDifferenceBlock = null;

            if (conflict.DstDifferencesBlocks != null &&
                conflict.DstDifferencesBlocks.Count > 0)
                dstDifferenceBlock = conflict.DstDifferencesBlocks[0];

            int srcDifferenceIndex = 0;
            int dstDifferenceIndex = 0;

            // Each origin consumes exactly one difference from its own side, in order. For
            // example, origins Source, Destination, Source read src[0], dst[0], src[1]. Any origin
            // other than FromSource is read from the destination block.
            foreach (LineOriginTypes conflictOrigin in conflict.LinesOrigins)
            {
                ItemDiff currentDifference;
                if (conflictOrigin.Equals(LineOriginTypes.FromSource))
                {
                    currentDifference = srcDifferenceBlock.Differences[srcDifferenceIndex++];

                    if (IsLineNeeded(currentDifference))
                        AddFileLine(result, src, currentDifference.ComparePosition);

                    continue;
                }

                currentDifference = dstDifferenceBlock.Differences[dstDifferenceIndex++];

                if (IsLineNeeded(currentDifference))
                    AddFileLine(result, dst, currentDifference.ComparePosition);
            }

        }

        internal static void AddFileLines(
            TextFile result,
            TextFile contributor,
            int initialLine,
            int numLines)
        {
            // Zero or negative numLines appends nothing.
            for (int i = 0; i < numLines; i++)
                AddFileLine(result, contributor, initialLine + i);
        }

        internal static void AddFileLine(TextFile result, TextFile file, int line)
        {
            result.AddLine(file.GetString(line - 1));
        }

        static void AddBlockLines(
            TextFile result, TextFile contributor, DifferencesBlock block)
        {
            foreach (ItemDiff difference in block.Differences)
            {
                if (IsLineNeeded(difference))
                    AddFileLine(result, contributor, difference.ComparePosition);
            }
        }

        static bool IsLineNeeded(ItemDiff diff)
        {
            // Only Added or Replaced differences put a contributor line into the result; every
            // other type is skipped.
            return diff.DiffType.Equals(DifferenceType.Added) ||
                    diff.DiffType.Equals(DifferenceType.Replaced);
        }
    }
}
