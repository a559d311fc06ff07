/*
 * Scores two declarations by their lines. Each declaration's text is its Body when it has one,
 * otherwise its Text, and it is passed through the formatter when one is given. The text is split
 * by TextComparer.Normalize, which ignores line endings, indentation and empty lines. The score is
 * twice the longest common subsequence of lines divided by the total line count. MIN_SIMILARITY is
 * the bar that IsSimilarEnough applies and that BestMatchingSearcher starts from.
 */
using System.Collections.Generic;

using Codice.Tree;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Measures how alike two declarations are: the share of lines (leaving indentation and empty
    /// lines aside) that both keep, from 0 (nothing in common) to 1 (the same).
    /// </summary>
    internal class DeclarationModificationMeasurer
    {
        internal const double MIN_SIMILARITY = 0.5;

        internal double GetSimilarity(
            Declaration srcDeclaration,
            Declaration dstDeclaration,
            IFormatter formatter)
        {
            string srcText = GetText(srcDeclaration, formatter);
            string dstText = GetText(dstDeclaration, formatter);

            List<string> srcLines = TextComparer.Normalize(srcText, COMPARE_OPTIONS);
            List<string> dstLines = TextComparer.Normalize(dstText, COMPARE_OPTIONS);

            int total = srcLines.Count + dstLines.Count;
            // Two texts with no lines left count as the same, which also avoids dividing by zero.
            if (total == 0)
                return 1;

            int common = LongestCommonSubsequence(srcLines, dstLines);

            // Example: 4 and 6 lines with 3 in common give 6 / 10 = 0.6, which passes the 0.5 bar.
            // A score of exactly 0.5 also passes.
            return (2.0 * common) / total;
        }

        internal bool IsSimilarEnough(
            Declaration srcDeclaration,
            Declaration dstDeclaration,
            IFormatter formatter)
        {
            return GetSimilarity(srcDeclaration, dstDeclaration, formatter) >= MIN_SIMILARITY;
        }

        static string GetText(Declaration declaration, IFormatter formatter)
        {
            // A body declaration whose Body is null falls back to its full Text.
            string text = declaration is IBodyDeclaration ?
                ((IBodyDeclaration)declaration).Body ?? declaration.Text :
                declaration.Text;

            return formatter == null ? text : formatter.Format(declaration, text);
        }

        /// <summary>
        /// Keeps only two rows of the dynamic programming table, so memory grows with b alone. The
        /// rows swap after each line of a, so the finished row ends up in previous. For example, a
        /// = [x, y, z] and b = [x, z] give 2.
        /// </summary>
        static int LongestCommonSubsequence(List<string> a, List<string> b)
        {
            int[] previous = new int[b.Count + 1];
            int[] current = new int[b.Count + 1];

            for (int i = 1; i <= a.Count; i++)
            {
                for (int j = 1; j <= b.Count; j++)
                {
                    current[j] = a[i - 1] == b[j - 1] ?
                        previous[j - 1] + 1 :
                        System.Math.Max(previous[j], current[j - 1]);
                }

                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return previous[b.Count];
        }

        const CompareOptions COMPARE_OPTIONS =
            CompareOptions.IgnoreEol |
            CompareOptions.IgnoreIndent |
            CompareOptions.IgnoreEmptyLines;
    }
}
