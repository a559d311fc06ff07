/*
 * Build passes each line to AddLine, which turns every usable line into one Rule and appends it in
 * file order. IsLfsFile walks those rules from the last to the first and returns the flag of the
 * first one that matches. It returns false when no rule matches, so a null or empty line list
 * matches nothing. Each Rule is one of three kinds, tried cheapest first: an extension comparison,
 * an exact name comparison, or a regex built from the glob.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Checkin
{
    /// <summary>
    /// Tells which files a repository's .gitattributes stores in Git LFS. Each line is a pattern
    /// followed by attributes: "filter=lfs" sets the LFS filter, "-filter", "!filter" or any other
    /// filter unsets it, and, as in git, the last line that matches a path decides. A pattern with
    /// no slash matches the file name at any depth; any other pattern matches the path from the
    /// repository root. Names are compared ignoring case.
    /// </summary>
    public class GitAttributesLfsMatcher
    {
        public static GitAttributesLfsMatcher Build(List<string> gitAttributesLines)
        {
            GitAttributesLfsMatcher result = new GitAttributesLfsMatcher();

            if (gitAttributesLines == null)
                return result;

            foreach (string line in gitAttributesLines)
                result.AddLine(line);

            return result;
        }

        public bool IsLfsFile(string path, string name, string extension)
        {
            // A null path becomes empty, and leading slashes are removed so that "/src/a.psd" is
            // compared as "src/a.psd". This matches the path regexes, whose pattern also had its
            // leading '/' trimmed.
            string relativePath = path == null ? string.Empty : path.TrimStart('/');

            // Scanning backwards and stopping at the first hit is what makes the last matching
            // line win.
            for (int i = mRules.Count - 1; i >= 0; i--)
            {
                if (mRules[i].Matches(relativePath, name, extension))
                    return mRules[i].IsLfs;
            }

            return false;
        }

        void AddLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            string trimmed = line.Trim();

            // The check above guarantees that trimmed is not empty, so trimmed[0] is safe. Lines
            // that start with '#' are skipped.
            if (trimmed[0] == '#')
                return;

            string[] parts = trimmed.Split(
                new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            // A pattern with no attributes after it produces no rule.
            if (parts.Length < 2)
                return;

            // Within one line, a later filter attribute overrides an earlier one. For example,
            // "*.bin filter=lfs -filter" gives false. A line that never mentions filter leaves the
            // value null and is dropped, so it cannot hide an earlier rule for the same files.
            bool? isLfs = null;
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i] == "filter=lfs")
                    isLfs = true;
                else if (parts[i] == "-filter" || parts[i] == "!filter" ||
                         parts[i].StartsWith("filter=", StringComparison.Ordinal))
                    isLfs = false;
            }

            if (isLfs == null)
                return;

            mRules.Add(Rule.Build(parts[0], isLfs.Value));
        }

        class Rule
        {
            internal readonly bool IsLfs;

            /// <summary>
            /// For "*.psd", Substring(1) stores ".psd". IndexOfAny starts at index 1 so that the
            /// leading '*' does not count as a wildcard. Because of this, "*.p?d" or "*.[pP]sd"
            /// falls through to the regex path.
            /// </summary>
            internal static Rule Build(string pattern, bool isLfs)
            {
                // "*.psd" only looks at the extension, the most common LFS rule.
                if (pattern.Length > 2 && pattern.StartsWith("*.", StringComparison.Ordinal) &&
                    pattern.IndexOfAny(WILDCARDS, 1) == -1 && pattern.IndexOf('/') == -1)
                    return new Rule(isLfs, pattern.Substring(1), null, null, false);

                bool bMatchesName = pattern.IndexOf('/') == -1;

                if (pattern.StartsWith("**/", StringComparison.Ordinal) &&
                    pattern.IndexOf('/', 3) == -1)
                {
                    pattern = pattern.Substring(3);
                    bMatchesName = true;
                }

                // A name pattern with no wildcard, such as "Thumbs.db", becomes a case-insensitive
                // exact name comparison.
                if (bMatchesName && pattern.IndexOfAny(WILDCARDS) == -1)
                    return new Rule(isLfs, null, pattern, null, true);

                return new Rule(
                    isLfs, null, null, new Regex(GlobToRegex(pattern.TrimStart('/')),
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                    bMatchesName);
            }

            internal bool Matches(string relativePath, string name, string extension)
            {
                if (mExtension != null)
                    return string.Equals(extension, mExtension, StringComparison.OrdinalIgnoreCase);

                if (mName != null)
                    return string.Equals(name, mName, StringComparison.OrdinalIgnoreCase);

                // The regex is tested against the file name alone or against the whole relative
                // path, depending on how Build classified the pattern.
                return mRegex.IsMatch(mbMatchesName ? name : relativePath);
            }

            Rule(bool isLfs, string extension, string name, Regex regex, bool bMatchesName)
            {
                IsLfs = isLfs;
                mExtension = extension;
                mName = name;
                mRegex = regex;
                mbMatchesName = bMatchesName;
            }

            static string GlobToRegex(string pattern)
            {
                StringBuilder result = new StringBuilder("^");

                for (int i = 0; i < pattern.Length; i++)
                {
                    char c = pattern[i];

                    if (c == '*' && i + 1 < pattern.Length && pattern[i + 1] == '*')
                    {
                        bool bDirPrefix = i + 2 < pattern.Length && pattern[i + 2] == '/';
                        result.Append(bDirPrefix ? "(.*/)?" : ".*");
                        i += bDirPrefix ? 2 : 1;
                        continue;
                    }

                    if (c == '*')
                        result.Append("[^/]*");
                    else if (c == '?')
                        result.Append("[^/]");
                    else
                        result.Append(Regex.Escape(c.ToString()));
                }

                return result.Append('$').ToString();
            }

            /// <summary>
            /// '[' is included here so that a pattern containing it never takes the extension or
            /// exact name shortcut.
            /// </summary>
            static readonly char[] WILDCARDS = new char[] { '*', '?', '[' };

            /// <summary>
            /// Build sets exactly one of mExtension, mName and mRegex, and Matches tests them in
            /// that order.
            /// </summary>
            readonly string mExtension;
            readonly string mName;
            readonly Regex mRegex;
            readonly bool mbMatchesName;
        }

        readonly List<Rule> mRules = new List<Rule>();
    }
}
