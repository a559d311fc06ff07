/*
 * Looks for moved code among the changed blocks of a text diff: each left run of at least MinLines
 * is compared with the right runs of the other blocks, and the first whose change rate stays
 * within MaxChangesPerUnit is taken as its new place. Each match is painted as a bordered run on
 * both sides, and the two runs are diffed on their own so the lines and words that changed during
 * the move can be painted too.
 */
using System.Collections.Generic;

namespace Codice.CM.Client.Differences.Graphic
{
    /// <summary>
    /// Finds blocks removed in one place of the left file and added in another place of the right
    /// one, equal or nearly so.
    /// </summary>
    public static class MoveInfoCalculator
    {
        public static MoveDrawingInfo GenerateMoveRegions(
            DiffCollection rawDiff,
            List<DifferencesBlock> diffBlocks,
            IDiffComparable leftContent,
            IDiffComparable rightContent,
            MovedDetectionOptionsInfo movedDetectionOptions,
            ComparisonMethodTypes comparisonMethod,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            MoveDrawingInfo result = new MoveDrawingInfo();

            // A right run matched once is not offered to another left run.
            HashSet<DifferencesBlock> usedTargets = new HashSet<DifferencesBlock>();

            foreach (DifferencesBlock source in diffBlocks)
            {
                // Block positions are 1-based and inclusive, so a block of pure additions has a
                // left length of 0 and is skipped for any MinLines above 0.
                int sourceLength = source.EndBasePosition - source.InitialBasePosition + 1;

                if (sourceLength < movedDetectionOptions.MinLines)
                    continue;

                // Subtracting 1 gives the 0-based line where the run starts in the left content.
                RangeComparable sourceLines = new RangeComparable(
                    leftContent, source.InitialBasePosition - 1, sourceLength);

                foreach (DifferencesBlock target in diffBlocks)
                {
                    if (target == source || usedTargets.Contains(target))
                        continue;

                    int targetLength = target.EndComparePosition - target.InitialComparePosition + 1;

                    if (targetLength < movedDetectionOptions.MinLines)
                        continue;

                    RangeComparable targetLines = new RangeComparable(
                        rightContent, target.InitialComparePosition - 1, targetLength);

                    double changes = FileDiff.GetChangesPerUnit(
                        sourceLines, targetLines, movedDetectionOptions.MaxChangesPerUnit);

                    // A negative result is rejected the same as one over the limit.
                    if (changes < 0 || changes > movedDetectionOptions.MaxChangesPerUnit)
                        continue;

                    usedTargets.Add(target);
                    AddMove(result, sourceLines, targetLines, leftTextBoxColor, rightTextBoxColor);
                    // Matching is greedy: the first qualifying target in list order wins.
                    break;
                }
            }

            return result;
        }

        static void AddMove(
            MoveDrawingInfo result,
            RangeComparable source,
            RangeComparable target,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            result.Regions.Left.Add(new ColorTextRegion(
                source.Start, source.Start + source.NumElements - 1, leftTextBoxColor, leftTextBoxColor));
            result.Regions.Right.Add(new ColorTextRegion(
                target.Start, target.Start + target.NumElements - 1, rightTextBoxColor, rightTextBoxColor));

            // The two runs are diffed alone, so the resulting block positions count from 1 at each
            // run's start.
            List<DifferencesBlock> blocks = TextDiffInfoCalculator.GenerateDifferencesBlock(
                FileDiff.CalculateDifferences(source, target));

            List<DifferencesBlock> shiftedBlocks = new List<DifferencesBlock>();
            foreach (DifferencesBlock block in blocks)
            {
                DifferencesBlock shifted = new DifferencesBlock();
                shifted.InitialBasePosition = block.InitialBasePosition + source.Start;
                shifted.EndBasePosition = block.EndBasePosition + source.Start;
                shifted.InitialComparePosition = block.InitialComparePosition + target.Start;
                shifted.EndComparePosition = block.EndComparePosition + target.Start;

                foreach (ItemDiff item in block.Differences)
                {
                    // A compare position of -1 stays -1 instead of being shifted.
                    shifted.Differences.Add(new ItemDiff(
                        item.BasePosition + source.Start,
                        item.ComparePosition == -1 ? -1 : item.ComparePosition + target.Start,
                        item.DiffType, item.OldData, item.NewData));
                }

                shiftedBlocks.Add(shifted);
            }

            TextDiffInfoCalculator.AddBlockRegions(
                shiftedBlocks, result.DiffRegions, result.InsideLineRegions,
                leftTextBoxColor, rightTextBoxColor);
        }
    }
}
