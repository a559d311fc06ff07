/*
 * Regex helpers that return the text or numeric id that follows a spec prefix; the caller's prefix
 * goes into the pattern as is.
 */
using System.Text.RegularExpressions;

namespace Codice.Client.Common.Specs
{
    internal static class ExtractSpecString
    {
        internal static string Extract(string spec, string prefix)
        {
            // Unanchored: finds the prefix anywhere and captures up to the next '@' or the end, so
            // 'lb:BL01@rep:x' with 'lb:' gives 'BL01'. Returns null when the prefix is never
            // followed by at least one non-'@' character.
            Regex regex = new Regex(
                prefix + "(?<str>[^@]+)",
                RegexOptions.Compiled);

            Match match = regex.Match(spec);

            if (!match.Success)
                return null;

            return match.Groups["str"].ToString();
        }

        internal static string ExtractExactId(string spec, string prefix)
        {
            // Anchored at both ends, so the whole spec must be the prefix plus digits: 'revid:12'
            // gives '12' but 'revid:12@rep:x' gives null.
            Regex regex = new Regex(
                "^" + prefix + "(?<id>[0-9]+)$");

            Match match = regex.Match(spec);

            if (!match.Success)
                return null;

            return match.Groups["id"].ToString();
        }

        internal static string ExtractId(string spec, string prefix)
        {
            // Unanchored: returns the first digit run after the prefix and ignores what follows,
            // so 'cs:12@rep:x' gives '12'.
            Regex regex = new Regex(
                prefix + "(?<id>[0-9]+)");

            Match match = regex.Match(spec);

            if (!match.Success)
                return null;

            return match.Groups["id"].ToString();
        }
    }
}
