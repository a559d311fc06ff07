/*
 * Converts wildcard rule text into regular expression patterns: regex metacharacters are escaped
 * and '?' becomes '.', then asterisks are rewritten.
 */
using System;
using System.IO;


namespace Codice.CM.Common.Matcher
{
    /// <summary>
    /// Generates regular pattens from wild cards path
    /// </summary>
    /// <remarks>
    /// "." = "\." and "**" = ".*" and "*"= "[^\\\/]*"
    /// </remarks>
    /// <example>
    /// Parent**Child* => ^Parent.*Child[^\\\/]*$
    /// </example>
    public static class PatternGenerator
    {
        /// <summary>
        /// The '·' placeholder keeps the '.*' produced for '**' from being caught by the
        /// single-star rewrite. '$' is omitted only when the text ends with
        /// Path.DirectorySeparatorChar, leaving a prefix match. Example: 'a*.txt' gives
        /// '^a[^\\\/]*\.txt$'.
        /// </summary>
        public static string GetPatternFromWildCardPath(string wildCardPath)
        {
            string startEndRegexPattern = "^{0}";
            char lastCharacter = wildCardPath[wildCardPath.Length - 1];
            if (lastCharacter != Path.DirectorySeparatorChar)
                startEndRegexPattern += "$";

            return string.Format(startEndRegexPattern,
                ReplaceRegexCharsExceptWildcard(wildCardPath)
                    .Replace("**", ".·").Replace("*", @"[^\\\/]*").Replace("·", "*"));
        }

        /// <summary>
        /// Unlike the method above, every '*' becomes '.*' and may cross separators, and no anchors
        /// are added.
        /// </summary>
        public static string ConvertWildcardPatternToRegex(string pattern)
        {
            return ReplaceRegexCharsExceptWildcard(pattern).Replace("*", ".*");
        }

        static string ReplaceRegexCharsExceptWildcard(string pattern)
        {
            return pattern
                .Replace(@"\", @"\\")
                .Replace(".", @"\.")
                .Replace("(", @"\(")
                .Replace(")", @"\)")
                .Replace("[", @"\[")
                .Replace("]", @"\]")
                .Replace("{", @"\{")
                .Replace("}", @"\}")
                .Replace("|", @"\|")
                .Replace("#", @"\#")
                .Replace("+", @"\+")
                .Replace("$", @"\$")
                .Replace("^", @"\^")
                .Replace("?", ".");
        }
    }
}
