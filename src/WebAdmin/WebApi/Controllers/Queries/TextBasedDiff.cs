/*
 * Computes a plain line-based diff for two contents and turns it into drawing info for both panes,
 * including moved regions. Each side is wrapped as a comparable with the chosen comparison method.
 * The raw difference list is grouped into blocks, and the blocks give the drawing info. Move
 * detection then reads both the raw list and the blocks.
 */
using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;

using XDiffGui;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class TextBasedDiff
    {
        internal static DiffDrawingInfo Get(
            DiffContent leftContent,
            DiffContent rightContent,
            ComparisonMethodTypes comparisonMethod,
            MovedDetectionOptionsInfo movedDetectionOptions,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            IDiffComparable leftIDiffComparable = new DiffComparableContent(leftContent, comparisonMethod);
            IDiffComparable rightIDiffComparable = new DiffComparableContent(rightContent, comparisonMethod);

            // The raw diff is kept in its own variable because move detection later needs it
            // alongside the grouped blocks.
            DiffCollection rawDiff =
                TextDiffInfoCalculator
                    .CalculateDifferences(
                        leftIDiffComparable,
                        rightIDiffComparable,
                        comparisonMethod);

            var diffBlocks = TextDiffInfoCalculator.GenerateDifferencesBlock(rawDiff);

            DiffDrawingInfo diffDrawingInfo =
                TextDiffInfoCalculator.GenerateDrawingInfo(
                   diffBlocks,
                   leftIDiffComparable,
                   rightIDiffComparable,
                   leftTextBoxColor,
                   rightTextBoxColor);

            // MoveInfo is filled in after the drawing info is generated, replacing whatever that
            // object held there, using the caller's move-detection options and the same colors.
            diffDrawingInfo.MoveInfo = MoveInfoCalculator.GenerateMoveRegions(
                rawDiff,
                diffBlocks,
                leftIDiffComparable,
                rightIDiffComparable,
                movedDetectionOptions,
                comparisonMethod,
                leftTextBoxColor,
                rightTextBoxColor);

            return diffDrawingInfo;
        }
    }
}
