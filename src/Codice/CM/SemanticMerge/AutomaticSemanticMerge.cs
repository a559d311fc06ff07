/*
 * Parses base, source and destination with the semantic parser for the language and computes each
 * side's differences against base. SemanticTreeMerger then combines the trees, using MergeText as
 * its fallback for declarations changed on both sides. MergeText writes the three texts to
 * temporary files and runs the line-based three-way merge on them. The merged text is written in
 * the encoding detected for the destination file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Codice.CM.Client.Differences;
using Codice.CM.Client.Differences.Merge;
using Codice.LogWrapper;
using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Merges three revisions of a file declaration by declaration (see SemanticTreeMerger). A
    /// declaration both sides changed is merged line by line; only what still clashes is a
    /// conflict. Returns false when there are conflicts: the result file is then not written.
    /// A file that doesn't parse clean throws, so callers can fall back to the text merge.
    /// </summary>
    public static class AutomaticSemanticMerge
    {
        public static bool Merge(
            string baseFile,
            string srcFile,
            string dstFile,
            string resultFile,
            Language language,
            ComparisonMethodTypes comparisonMethod,
            TextComparer.Settings textSettings)
        {
            // The parser is chosen by the language together with the source file's extension; the
            // other two files' extensions are not consulted.
            IParser parser = SemanticParserCache.GetSemanticParser(
                new LanguageInfo(language, Path.GetExtension(srcFile)));

            if (parser == null)
                throw new NotSupportedException(
                    string.Format("There is no semantic parser for {0} files.", language));

            Encoding dstEncoding;
            // Only the destination's encoding is kept; the encodings read from base and source are
            // discarded.
            TreeNode baseTree = ParseFile(parser, baseFile, out _);
            TreeNode srcTree = ParseFile(parser, srcFile, out _);
            TreeNode dstTree = ParseFile(parser, dstFile, out dstEncoding);

            List<Conflict> conflicts;
            TreeNode result = Merge(
                baseTree, srcTree, dstTree, comparisonMethod, textSettings, out conflicts);

            if (conflicts.Count > 0)
            {
                // Only the count and the first conflict are logged; this overload doesn't hand the
                // conflict list to its caller.
                mLog.DebugFormat("Semantic merge of '{0}' has {1} conflicts. First: {2}",
                    dstFile, conflicts.Count, conflicts[0]);
                return false;
            }

            // The reader's default encoding carries no BOM, so a UTF-8 destination without a BOM
            // is also written without one.
            File.WriteAllText(resultFile, SemanticTreeMerger.GetText(result), dstEncoding);
            return true;
        }

        /// <summary>
        /// Merges the trees of the three contributors; the destination tree becomes the result.
        /// </summary>
        public static TreeNode Merge(
            TreeNode baseTree,
            TreeNode srcTree,
            TreeNode dstTree,
            ComparisonMethodTypes comparisonMethod,
            TextComparer.Settings textSettings,
            out List<Conflict> conflicts)
        {
            // Both sides are compared with the same base tree. The return values are not used, so
            // the effect of these calls lies in the trees they are given, which the merger reads
            // next.
            DifferencesCalculator.Calculate(baseTree, srcTree, textSettings, null, null);
            DifferencesCalculator.Calculate(baseTree, dstTree, textSettings, null, null);

            SemanticTreeMerger merger = new SemanticTreeMerger(
                GetCompareOptions(comparisonMethod),
                (b, s, d) => MergeText(b, s, d, comparisonMethod));

            TreeNode result = merger.Merge(baseTree, srcTree, dstTree);
            conflicts = merger.Conflicts;
            return result;
        }

        internal static TreeNode ParseFile(IParser parser, string file, out Encoding encoding)
        {
            string content;
            // With BOM detection on, a UTF-8, UTF-16 or UTF-32 BOM overrides the given encoding;
            // without one, UTF-8 is assumed. CurrentEncoding is read after ReadToEnd, when
            // detection has already happened.
            using (StreamReader reader = new StreamReader(file, new UTF8Encoding(false), true))
            {
                content = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;
            }

            TreeNode tree = parser.Parse(Path.GetFileName(file), content);
            FileDeclaration fileDeclaration = tree.Declaration as FileDeclaration;

            // Only the first parsing error goes into the message. A tree whose declaration is not
            // a FileDeclaration is not checked.
            if (fileDeclaration != null && fileDeclaration.HasParsingErrors)
                throw new InvalidOperationException(string.Format(
                    "'{0}' has parsing errors: {1}", file, fileDeclaration.ParsingErrors[0]));

            return tree;
        }

        internal static CompareOptions GetCompareOptions(ComparisonMethodTypes comparisonMethod)
        {
            // Maps each ignore mode to its flags; IgnoreEolWhiteSpaces sets both flags. Any other
            // value gives None.
            switch (comparisonMethod)
            {
                case ComparisonMethodTypes.IgnoreEol:
                    return CompareOptions.IgnoreEol;
                case ComparisonMethodTypes.IgnoreWhiteSpaces:
                    return CompareOptions.IgnoreWhiteSpaces;
                case ComparisonMethodTypes.IgnoreEolWhiteSpaces:
                    return CompareOptions.IgnoreEol | CompareOptions.IgnoreWhiteSpaces;
                default:
                    return CompareOptions.None;
            }
        }

        /// <summary>
        /// The line merge of one declaration both sides changed; null when it clashes.
        /// </summary>
        static string MergeText(
            string baseText, string srcText, string dstText, ComparisonMethodTypes comparisonMethod)
        {
            // GetTempFileName creates each file empty, so all four exist and the finally can
            // delete them even when the merge fails or throws.
            string baseFile = Path.GetTempFileName();
            string srcFile = Path.GetTempFileName();
            string dstFile = Path.GetTempFileName();
            string resultFile = Path.GetTempFileName();

            try
            {
                // WriteAllText without an encoding writes UTF-8 without a BOM, so each declaration
                // text goes through UTF-8 whatever the encoding of the original file.
                File.WriteAllText(baseFile, baseText);
                File.WriteAllText(srcFile, srcText);
                File.WriteAllText(dstFile, dstText);

                if (!Automatic3WayMerge.Merge(
                        baseFile, srcFile, dstFile, resultFile, comparisonMethod))
                    return null;

                // The result file is read only when the line merge succeeded.
                return File.ReadAllText(resultFile);
            }
            finally
            {
                File.Delete(baseFile);
                File.Delete(srcFile);
                File.Delete(dstFile);
                File.Delete(resultFile);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("AutomaticSemanticMerge");
    }
}
