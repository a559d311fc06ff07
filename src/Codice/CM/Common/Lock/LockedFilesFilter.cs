/*
 * Builds a case-insensitive path Filter from newline-separated rule text, one rule per non-empty
 * line, and answers whether a full path matches it through PathMatcher.
 */
using System;

using Codice.CM.Common.Matcher;

namespace Codice.CM.Common.Lock
{
    public class LockedFilesFilter
    {
        public LockedFilesFilter(string rules)
        {
            // Dropping '\r' first makes CRLF and LF text split into the same rules.
            rules = rules.Replace("\r", "");
            string[] individualRules = rules.Split('\n');
            mFilter = new Filter(StringComparer.OrdinalIgnoreCase, StringComparison.OrdinalIgnoreCase, true);
            foreach (string rule in individualRules)
                if (!string.IsNullOrEmpty(rule))
                    mFilter.AddRule(rule);
        }

        public bool IsLockable(string fullPath)
        {
            return PathMatcher.Match(mFilter, fullPath);
        }

        Filter mFilter;
    }
}
