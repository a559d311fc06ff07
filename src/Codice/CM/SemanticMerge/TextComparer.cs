/*
 * Decides whether two texts are equal up to line endings, spacing and blank lines. Settings turns
 * a token-type mask and an empty-line flag into CompareOptions. StandardCompare runs both texts
 * through Normalize, which splits them with SplitLines, strips spaces or indentation and drops
 * blank lines, then compares the two lists line by line. Only the whitespace bit of the mask
 * affects the options built here.
 */
using System.Collections.Generic;
using System.Text;

namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// Compares the text of declarations line by line, leaving aside what the options say.
    /// </summary>
    public static class TextComparer
    {
        /// <summary>
        /// What makes a declaration count as modified: changes in its code, its comments or its
        /// spacing.
        /// </summary>
        [System.Flags]
        public enum TextDiffTokenTypes
        {
            /// <summary>
            /// Single bits, so the types combine; ALL is 7.
            /// </summary>
            NONE = 0,
            COMMENTS = 1,
            WHITESPACES = 2,
            CODE = 4,
            ALL = COMMENTS | WHITESPACES | CODE
        }

        public class Settings
        {
            public TextDiffTokenTypes TokenTypes { get; private set; }

            /// <summary>
            /// When set, lines that only hold spaces don't count as a modification.
            /// </summary>
            public bool IgnoreEmptyLines { get; private set; }

            public Settings(TextDiffTokenTypes tokenTypes, bool ignoreEmptyLines)
            {
                TokenTypes = tokenTypes;
                IgnoreEmptyLines = ignoreEmptyLines;
            }

            /// <summary>
            /// The int is cast as it is, so any bits it holds are kept.
            /// </summary>
            public Settings(int tokenTypes, bool ignoreEmptyLines) :
                this((TextDiffTokenTypes)tokenTypes, ignoreEmptyLines)
            {
            }

            /// <summary>
            /// The options a comparison takes from these settings: spacing is left aside unless
            /// spacing changes count.
            /// </summary>
            public CompareOptions GetCompareOptions()
            {
                // Line endings never count. With TokenTypes CODE|COMMENTS (5) the whitespace bit
                // is clear, which gives IgnoreEol, IgnoreWhiteSpaces and IgnoreIndent.
                CompareOptions result = CompareOptions.IgnoreEol;

                if ((TokenTypes & TextDiffTokenTypes.WHITESPACES) == 0)
                    result |= CompareOptions.IgnoreWhiteSpaces | CompareOptions.IgnoreIndent;

                if (IgnoreEmptyLines)
                    result |= CompareOptions.IgnoreEmptyLines;

                return result;
            }
        }

        public static bool StandardCompare(string text1, string text2, CompareOptions options)
        {
            // Also true when both texts are null.
            if (text1 == text2)
                return true;

            if (text1 == null || text2 == null)
                return false;

            List<string> lines1 = Normalize(text1, options);
            List<string> lines2 = Normalize(text2, options);

            // Blank lines may already be dropped, so under IgnoreEmptyLines "a\n\nb" equals
            // "a\nb".
            if (lines1.Count != lines2.Count)
                return false;

            for (int i = 0; i < lines1.Count; i++)
            {
                if (lines1[i] != lines2[i])
                    return false;
            }

            return true;
        }

        public static List<string> Normalize(string text, CompareOptions options)
        {
            List<string> result = new List<string>();

            foreach (string line in SplitLines(text, (options & CompareOptions.IgnoreEol) != 0))
            {
                string normalized = line;

                // Removing every space and tab covers indentation too, hence the else. "  int  x"
                // becomes "intx", or "int  x" with only IgnoreIndent.
                if ((options & CompareOptions.IgnoreWhiteSpaces) != 0)
                    normalized = RemoveWhiteSpaces(normalized);
                else if ((options & CompareOptions.IgnoreIndent) != 0)
                    normalized = normalized.TrimStart(' ', '\t');

                // Blankness is tested after normalizing. Trim also strips a kept line ending, so "
                // \n" counts as blank whether or not endings are kept.
                if ((options & CompareOptions.IgnoreEmptyLines) != 0 &&
                    normalized.Trim().Length == 0)
                    continue;

                result.Add(normalized);
            }

            return result;
        }

        static List<string> SplitLines(string text, bool ignoreEol)
        {
            List<string> result = new List<string>();
            int start = 0;

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\n' && text[i] != '\r')
                    continue;

                // A \r\n pair is one break, and a lone '\r' or '\n' is one break each. "a\r\nb\n"
                // splits into "a" and "b", or into "a\r\n" and "b\n" when endings are kept.
                int eolLength = (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') ? 2 : 1;

                result.Add(ignoreEol ?
                    text.Substring(start, i - start) :
                    text.Substring(start, i - start + eolLength));

                // Skips the '\n' of a \r\n pair.
                i += eolLength - 1;
                start = i + 1;
            }

            // A final unterminated line is added. Text that ends in a break adds no empty last
            // line, and empty text gives no lines.
            if (start < text.Length)
                result.Add(text.Substring(start));

            return result;
        }

        static string RemoveWhiteSpaces(string line)
        {
            StringBuilder builder = new StringBuilder(line.Length);

            foreach (char c in line)
            {
                if (c == ' ' || c == '\t')
                    continue;

                builder.Append(c);
            }

            return builder.ToString();
        }
    }
}
