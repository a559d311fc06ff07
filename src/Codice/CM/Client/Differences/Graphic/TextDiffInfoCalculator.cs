/*
 * Turns a line diff into what the editors paint. GenerateDifferencesBlock folds the ordered
 * differences into blocks; GenerateDrawingInfo turns blocks into a translucent fill with a solid
 * border on each side, word runs for each replaced line, and the virtual line mapping that aligns
 * both editors. The move detection also paints the blocks of a moved run through AddBlockRegions.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Line diff of two contents and the regions that paint it: each changed block on both sides,
    /// and, inside each pair of replaced lines, the changed words.
    /// </summary>
    public static class TextDiffInfoCalculator
    {
        public static DiffCollection CalculateDifferences(
            IDiffComparable leftContent,
            IDiffComparable rightContent,
            ComparisonMethodTypes comparisonMethod)
        {
            return FileDiff.CalculateDifferences(leftContent, rightContent);
        }

        /// <summary>
        /// Groups the differences of CalculateDifferences into blocks of contiguous lines. Block
        /// positions are 1-based and inclusive; a side with no lines ends one before it starts.
        /// </summary>
        public static List<DifferencesBlock> GenerateDifferencesBlock(DiffCollection diff)
        {
            List<DifferencesBlock> result = new List<DifferencesBlock>();

            DifferencesBlock current = null;
            // Lines the right side has more than the left before the current position.
            int shift = 0;

            foreach (ItemDiff item in diff)
            {
                if (current != null && BelongsTo(current, item))
                {
                    Extend(current, item);
                    continue;
                }

                // Before a new block starts, the finished block's right length minus its left
                // length is added: a block removing 2 lines moves shift by -2.
                if (current != null)
                    shift += BlockLength(current.InitialComparePosition, current.EndComparePosition) -
                        BlockLength(current.InitialBasePosition, current.EndBasePosition);

                current = new DifferencesBlock();

                if (item.DiffType == DifferenceType.Added)
                {
                    current.InitialBasePosition = item.BasePosition + 1;
                    current.InitialComparePosition = item.ComparePosition;
                }
                else
                {
                    // Lines between blocks are equal, so the right side starts at the same base
                    // line moved by shift.
                    current.InitialBasePosition = item.BasePosition;
                    current.InitialComparePosition = item.BasePosition + shift;
                }

                // Ends one before the starts leave both sides empty until Extend adds the item.
                current.EndBasePosition = current.InitialBasePosition - 1;
                current.EndComparePosition = current.InitialComparePosition - 1;

                Extend(current, item);
                result.Add(current);
            }

            return result;
        }

        public static DiffDrawingInfo GenerateDrawingInfo(
            List<DifferencesBlock> diffBlocks,
            IDiffComparable leftContent,
            IDiffComparable rightContent,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            DiffDrawingInfo result = new DiffDrawingInfo();

            AddBlockRegions(
                diffBlocks, result.DiffRegions, result.InsideLineRegions,
                leftTextBoxColor, rightTextBoxColor);

            result.Mapping = TwoWayMappingCalculator.CalculateMapping(
                diffBlocks, leftContent.NumElements, rightContent.NumElements);

            return result;
        }

        internal static void AddBlockRegions(
            List<DifferencesBlock> diffBlocks,
            DiffRegions regions,
            DiffInsideLineRegions insideLineRegions,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            foreach (DifferencesBlock block in diffBlocks)
            {
                // Subtracting 1 turns 1-based block positions into 0-based region lines; an empty
                // side keeps EndLine one less than InitialLine, the gap mark ColorTextRegion
                // expects.
                regions.Left.Add(new ColorTextRegion(
                    block.InitialBasePosition - 1, block.EndBasePosition - 1,
                    leftTextBoxColor.WithAlpha(FILL_ALPHA), leftTextBoxColor));
                regions.Right.Add(new ColorTextRegion(
                    block.InitialComparePosition - 1, block.EndComparePosition - 1,
                    rightTextBoxColor.WithAlpha(FILL_ALPHA), rightTextBoxColor));

                foreach (ItemDiff item in block.Differences)
                {
                    // Only replaced lines have an old and a new version whose words can be
                    // compared.
                    if (item.DiffType != DifferenceType.Replaced)
                        continue;

                    AddInsideLineRegions(
                        item, insideLineRegions, leftTextBoxColor, rightTextBoxColor);
                }
            }
        }

        internal static void AddInsideLineRegions(
            ItemDiff item,
            DiffInsideLineRegions insideLineRegions,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            BaseLine oldLine = item.OldData as BaseLine;
            BaseLine newLine = item.NewData as BaseLine;

            if (oldLine == null || newLine == null)
                return;

            LineComparable oldWords = new LineComparable(
                oldLine.Content, ComparisonMethodTypes.NotIgnore, false);
            LineComparable newWords = new LineComparable(
                newLine.Content, ComparisonMethodTypes.NotIgnore, false);

            // Each word difference gives a run on each side where it has a word, so a word present
            // on one side only gives a single run.
            foreach (ItemDiff wordDiff in FileDiff.CalculateDifferences(oldWords, newWords))
            {
                Word oldWord = wordDiff.OldData as Word;
                Word newWord = wordDiff.NewData as Word;

                if (oldWord != null)
                {
                    // Word end positions are inclusive while EndColumn is excluded, hence the +1:
                    // a word at columns 4 to 7 paints 4 up to 8, on the item's 0-based line.
                    DiffInsideLineRegions.Add(insideLineRegions.Left, item.BasePosition - 1,
                        new ColorInsideLineTextRegion(
                            oldWord.InitialPosition, oldWord.EndPosition + 1, leftTextBoxColor));
                }

                if (newWord != null)
                {
                    DiffInsideLineRegions.Add(insideLineRegions.Right, item.ComparePosition - 1,
                        new ColorInsideLineTextRegion(
                            newWord.InitialPosition, newWord.EndPosition + 1, rightTextBoxColor));
                }
            }
        }

        /// <summary>
        /// Replaced lines must follow the block on both sides and removed lines on the left; an
        /// added line must follow on the right while the block's left end is the line it follows,
        /// so additions right after removals join that block.
        /// </summary>
        static bool BelongsTo(DifferencesBlock block, ItemDiff item)
        {
            switch (item.DiffType)
            {
                case DifferenceType.Replaced:
                    return item.BasePosition == block.EndBasePosition + 1 &&
                        item.ComparePosition == block.EndComparePosition + 1;
                case DifferenceType.Removed:
                    return item.BasePosition == block.EndBasePosition + 1;
                case DifferenceType.Added:
                    return item.BasePosition == block.EndBasePosition &&
                        item.ComparePosition == block.EndComparePosition + 1;
                default:
                    return false;
            }
        }

        /// <summary>
        /// An added item grows only the right side, a removed one only the left, and any other item
        /// both.
        /// </summary>
        static void Extend(DifferencesBlock block, ItemDiff item)
        {
            if (item.DiffType != DifferenceType.Added)
                block.EndBasePosition++;

            if (item.DiffType != DifferenceType.Removed)
                block.EndComparePosition++;

            block.Differences.Add(item);
        }

        static int BlockLength(int initial, int end)
        {
            return end - initial + 1;
        }

        /// <summary>
        /// Alpha out of 255, so the fill is a light tint of the border's color.
        /// </summary>
        const byte FILL_ALPHA = 64;
    }
}
