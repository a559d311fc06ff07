using System;
using System.Text.RegularExpressions;

namespace Codice.CM.Server
{
    internal static class RepositoryPatternMatch
    {
        internal static bool NameMatchesPattern(string name, string pattern)
        {
            if (pattern == null)
                return false;

            // The placeholder keeps '*' away from Regex.Escape, so each '*' becomes ".*".
            string matchPattern = Regex.Escape(pattern.Replace("*", "@WILDCARD@")).Replace("@WILDCARD@", ".*");

            // Without a leading slash, "repo" also matches "/repo".
            if (!matchPattern.StartsWith("/"))
                matchPattern = "/?" + matchPattern;

            return Regex.IsMatch(name, "^" + matchPattern + "$");
        }

        internal static bool TryReplaceRepositoryName(
            string pattern,
            string oldRepName,
            string newRepName,
            out string result)
        {
            //(^|,)(oldRepName)(/|,|$) Match a repo matching the old pattern
            Regex regex = new Regex("(^|,)(" + Regex.Escape(oldRepName ?? string.Empty) + ")(/|,|$)");
            if (!regex.IsMatch(pattern))
            {
                result = pattern;
                return false;
            }

            // Groups 1 and 3 keep the separators around the name, so "a,old/x" becomes "a,new/x".
            // The new name is taken literally, so "2025game" or "a$b" is not read as a group.
            result = regex.Replace(pattern, m => m.Groups[1].Value + newRepName + m.Groups[3].Value);
            return true;
        }
    }
}
