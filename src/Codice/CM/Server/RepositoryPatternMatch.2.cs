/*
 * Matches repository names against wildcard patterns and renames a repository within
 * comma-separated patterns.
 */
using System;
using System.Text.RegularExpressions;

namespace Codice.CM.Server
{
    internal static class RepositoryPatternMatch
    {
        internal static bool NameMatchesPattern(string name, string pattern)
        {
            if (pattern == null)
            {
                return false;
            }

            // A placeholder shields '*' from escaping before it becomes '.*', so "repo*" yields
            // "repo.*".
            string regexp_str = Regex.Escape(pattern.Replace("*", "@WILDCARD@")).
                Replace("@WILDCARD@", ".*");

            // Patterns without a leading slash allow an optional one, so "repo" matches both
            // "repo" and "/repo".
            if (!regexp_str.StartsWith("/"))
            {
                regexp_str = "/?" + regexp_str;
            }

            return Regex.IsMatch(name, "^" + regexp_str + "$");
        }

        internal static bool TryReplaceRepositoryName(
            string pattern, string oldRepName, string newRepName, out string result)
        {
            // The old name counts only as a whole entry or leading path segment: in "a,ab/x",
            // renaming "a" changes just the first entry.
            Regex regex = new Regex("(^|,)(" + Regex.Escape(oldRepName ?? string.Empty) + ")(/|,|$)");

            if (!regex.IsMatch(pattern))
            {
                result = pattern;
                return false;
            }

            // Doubling $ keeps the new name literal, and the braces keep a leading digit in it out
            // of the group number.
            result = regex.Replace(pattern, "${1}" + (newRepName ?? string.Empty).Replace("$", "$$") + "${3}");
            return true;
        }
    }
}
