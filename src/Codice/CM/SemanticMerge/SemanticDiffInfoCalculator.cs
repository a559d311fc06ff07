/*
 * Gets a cached parser for the language and parses both texts; when both give trees without
 * parsing errors, it runs DifferencesCalculator between them. GenerateDrawingInfo turns the
 * resulting added, deleted, modified and moved nodes into colored line regions for the left and
 * right editors. For each modified pair it also adds in-line regions from a line diff limited to
 * the two declarations' lines.
 */
using System;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Graphic;
using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Calculates the semantic differences of two text files. Null when the language has no
    /// parser or a file doesn't parse clean: the caller then shows a text diff.
    /// </summary>
    public static class SemanticDiffInfoCalculator
    {
        public static SemanticDiffInfo CalculateDifferences(
            TextFile leftFile,
            TextFile rightFile,
            LanguageInfo languageInfo,
            TextComparer.Settings textSettings)
        {
            IParser parser = SemanticParserCache.GetSemanticParser(languageInfo);

            if (parser == null)
                return null;

            TreeNode srcTree = Parse(parser, leftFile);
            TreeNode dstTree = Parse(parser, rightFile);

            if (srcTree == null || dstTree == null)
                return null;

            DifferenceNodesCache diff = DifferencesCalculator.Calculate(
                srcTree, dstTree, textSettings, null, null);

            return new SemanticDiffInfo(diff, srcTree, dstTree);
        }

        /// <summary>
        /// Paints each added, deleted, changed or moved declaration over the lines it spans, and
        /// the changed words of a changed declaration. The editors are aligned by the given
        /// mapping.
        /// </summary>
        public static DiffDrawingInfo GenerateDrawingInfo(
            DifferenceNodesCache diffResult,
            IDiffComparable leftContent,
            IDiffComparable rightContent,
            VirtualLinesMapping virtualLinesMapping,
            ComparisonMethodTypes comparisonMethod,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            DiffDrawingInfo result = new DiffDrawingInfo();
            result.Mapping = virtualLinesMapping;

            // Additions exist only on the right and deletions only on the left, so each of them
            // paints one editor.
            foreach (TreeNode added in diffResult.GetAdded())
                AddRegion(result.DiffRegions.Right, added, rightTextBoxColor);

            foreach (TreeNode deleted in diffResult.GetDeleted())
                AddRegion(result.DiffRegions.Left, deleted, leftTextBoxColor);

            foreach (DifferenceNodesCache.Modified modified in diffResult.GetModified())
            {
                // The non-short-circuit | runs both AddRegion calls, so one side is painted even
                // when the other is null or the whole file. In-line regions are added only when
                // both sides were painted.
                if (!AddRegion(result.DiffRegions.Left, modified.SrcNode, leftTextBoxColor) |
                    !AddRegion(result.DiffRegions.Right, modified.DstNode, rightTextBoxColor))
                    continue;

                AddChangedLines(result, modified.SrcNode, modified.DstNode,
                    leftContent, rightContent, leftTextBoxColor, rightTextBoxColor);
            }

            foreach (DifferenceNodesCache.Moved moved in diffResult.GetMoved())
            {
                AddRegion(result.DiffRegions.Left, moved.SrcNode, leftTextBoxColor);
                AddRegion(result.DiffRegions.Right, moved.DstNode, rightTextBoxColor);
            }

            return result;
        }

        static bool AddRegion(
            System.Collections.Generic.List<ColorTextRegion> regions,
            TreeNode node,
            ArgbColor color)
        {
            if (node == null || node.Declaration is FileDeclaration)
                return false;

            LocationSpan span = node.Declaration.LocationSpan;
            regions.Add(new ColorTextRegion(
                span.StartLine - 1, span.EndLine - 1, color.WithAlpha(64), color));
            return true;
        }

        static void AddChangedLines(
            DiffDrawingInfo result,
            TreeNode srcNode,
            TreeNode dstNode,
            IDiffComparable leftContent,
            IDiffComparable rightContent,
            ArgbColor leftTextBoxColor,
            ArgbColor rightTextBoxColor)
        {
            LocationSpan srcSpan = srcNode.Declaration.LocationSpan;
            LocationSpan dstSpan = dstNode.Declaration.LocationSpan;

            int srcStart = Math.Max(0, srcSpan.StartLine - 1);
            int dstStart = Math.Max(0, dstSpan.StartLine - 1);
            int srcLength = Math.Min(srcSpan.EndLine, leftContent.NumElements) - srcStart;
            int dstLength = Math.Min(dstSpan.EndLine, rightContent.NumElements) - dstStart;

            // A span lying past the end of the text leaves nothing to compare.
            if (srcLength <= 0 || dstLength <= 0)
                return;

            DiffCollection diff = FileDiff.CalculateDifferences(
                new RangeComparable(leftContent, srcStart, srcLength),
                new RangeComparable(rightContent, dstStart, dstLength));

            foreach (ItemDiff item in diff)
            {
                // Only replaced lines get word-level detail; added or deleted lines inside a
                // declaration are already covered by its region.
                if (item.DiffType != DifferenceType.Replaced)
                    continue;

                // Positions from the range diff are relative to each range, so srcStart and
                // dstStart shift them back to line numbers of the whole texts.
                TextDiffInfoCalculator.AddInsideLineRegions(
                    new ItemDiff(
                        item.BasePosition + srcStart,
                        item.ComparePosition + dstStart,
                        item.NewData,
                        item.OldData),
                    result.InsideLineRegions, leftTextBoxColor, rightTextBoxColor);
            }
        }

        static TreeNode Parse(IParser parser, TextFile file)
        {
            string content = file.GetContent(0, file.NumElements);

            // The parser gets an empty file name, so only the content drives the parse.
            TreeNode result = parser.Parse(string.Empty, content);
            FileDeclaration fileDeclaration = result.Declaration as FileDeclaration;

            if (fileDeclaration != null && fileDeclaration.HasParsingErrors)
            {
                // Only the first parsing error is logged. Any error gives null, which makes
                // CalculateDifferences return null too.
                mLog.DebugFormat("The file has parsing errors: {0}",
                    fileDeclaration.ParsingErrors[0]);
                return null;
            }

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("SemanticDiffInfoCalculator");
    }
}
