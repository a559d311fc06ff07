using System;

using Codice.CM.Client.Differences;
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

        static TreeNode Parse(IParser parser, TextFile file)
        {
            string content = file.GetContent(0, file.NumElements);

            TreeNode result = parser.Parse(string.Empty, content);
            FileDeclaration fileDeclaration = result.Declaration as FileDeclaration;

            if (fileDeclaration != null && fileDeclaration.HasParsingErrors)
            {
                mLog.DebugFormat("The file has parsing errors: {0}",
                    fileDeclaration.ParsingErrors[0]);
                return null;
            }

            return result;
        }

        static readonly ILog mLog = LogManager.GetLogger("SemanticDiffInfoCalculator");
    }
}
