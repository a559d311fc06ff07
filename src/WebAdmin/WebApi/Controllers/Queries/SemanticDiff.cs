/*
 * Produces drawing info from a language-aware diff of two contents. The semantic calculator
 * compares the texts as parsed declarations for the given language. A separate line-level diff of
 * the same contents supplies the virtual line mapping that aligns the two panes. Drawing info is
 * generated from the semantic result plus that mapping and then gets diff icons attached. A null
 * semantic result returns null, letting the caller fall back to the plain line diff.
 */
using System.Collections.Generic;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using Codice.CM.SemanticMerge;
using static Codice.CM.SemanticMerge.TextComparer;
using Codice.Tree;

using XDiffGui.Semantic;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class SemanticDiff
    {
        internal static DiffDrawingInfo Get(DiffContent leftContent,
            DiffContent rightContent,
            Language language,
            string extension,
            ComparisonMethodTypes comparisonMethod,
            Settings textSettings,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            SemanticDiffInfo semanticDiff =
                SemanticDiffInfoCalculator.CalculateDifferences(
                    leftContent.TextFile,
                    rightContent.TextFile,
                    new LanguageInfo(language, extension),
                    textSettings);

            // Null marks that no semantic comparison was produced; nothing else is computed in
            // that case.
            if (semanticDiff == null)
            {
                return null;
            }

            IDiffComparable leftIDiffComparable = new DiffComparableContent(leftContent, comparisonMethod);
            IDiffComparable rightIDiffComparable = new DiffComparableContent(rightContent, comparisonMethod);

            // Even in semantic mode, pane alignment comes from a plain line diff, so both diffs
            // must run over the same comparable contents.
            VirtualLinesMapping virtualLinesMapping =
                GenerateVirtualLinesMapping(leftIDiffComparable, rightIDiffComparable, comparisonMethod);

            DiffDrawingInfo drawingInfo =
                SemanticDiffInfoCalculator.GenerateDrawingInfo(
                    semanticDiff.DiffResult,
                    leftIDiffComparable,
                    rightIDiffComparable,
                    virtualLinesMapping,
                    comparisonMethod,
                    leftTextBoxColor,
                    rightTextBoxColor);

            // Icons come from the semantic result and are keyed to the destination tree's file
            // identifier, so they describe changes as seen on the right side.
            drawingInfo.DiffIcons = DiffIconsCalculator.CalculateDiffIcons(
                semanticDiff.DiffResult,
                semanticDiff.DstTree.Declaration.FileIdentifier);

            drawingInfo.DiffIconsData = new DiffIconsData(extension, comparisonMethod);

            return drawingInfo;
        }

        /// <summary>
        /// Runs the line diff, groups it into blocks and maps virtual lines across both sides. Each
        /// side's element count bounds the mapping, so it covers every line even where no block
        /// applies.
        /// </summary>
        static VirtualLinesMapping GenerateVirtualLinesMapping(
            IDiffComparable leftContent,
            IDiffComparable rightContent,
            ComparisonMethodTypes comparisonMethod)
        {
            DiffCollection diff = TextDiffInfoCalculator.CalculateDifferences(
                leftContent,
                rightContent,
                comparisonMethod);

            List<DifferencesBlock> diffBlocks = TextDiffInfoCalculator.GenerateDifferencesBlock(diff);

            return TwoWayMappingCalculator.CalculateMapping(
                diffBlocks,
                leftContent.NumElements,
                rightContent.NumElements);
        }
    }
}
