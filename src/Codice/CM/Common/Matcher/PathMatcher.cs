/*
 * Decides whether a server path is selected by a Filter that carries two Rules sets, matches and
 * exceptions. An exact allowed full path is honoured first; after that every exception kind is
 * tried before any match kind, so an exclusion beats a broader inclusion. Each check returns at
 * its first hit, and within a phase the order only changes which check answers, not the result. A
 * null or empty path, and a null or empty filter, select nothing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;


namespace Codice.CM.Common.Matcher
{
    public static class PathMatcher
    {
        public static bool Match(
            Filter filter,
            string serverPath)
        {
            if (string.IsNullOrEmpty(serverPath))
                return false;

            if (filter == null || filter.IsEmpty)
                return false;

            Rules allowedFilters = filter.Matches;
            Rules exceptionFilters = filter.Exceptions;

            // Created once and shared by the exception and inclusion directory checks below.
            DirectoryPathMatcher directoryPathMatcher = new DirectoryPathMatcher(
                serverPath, exceptionFilters, allowedFilters);

            // FULL PATH MATCH EXCEPTION
            if (MatchFullPath(allowedFilters, serverPath))
                return true;

            // A full path listed as an exception only loses to the identical allowed full path
            // tested just above.
            if (MatchFullPath(exceptionFilters, serverPath))
                return false;

            if (MatchName(exceptionFilters, serverPath))
                return false;

            if (directoryPathMatcher.ExceptionDirectoryPathMatches())
                return false;

            if (exceptionFilters.ContainsEverythingRule)
                return false;

            if (MatchDirectoryNameContent(exceptionFilters, serverPath, '/'))
                return false;

            if (MatchContainsFragment(exceptionFilters, serverPath))
                return false;

            if (MatchEndsWithPaths(exceptionFilters, serverPath))
                return false;

            if (MatchExtension(exceptionFilters, serverPath))
                return false;

            if (MatchExpresion(exceptionFilters, serverPath))
                return false;

            // INCLUDE
            if (allowedFilters.ContainsEverythingRule)
                return true;

            if (MatchName(allowedFilters, serverPath))
                return true;

            if (directoryPathMatcher.RegularDirectoryPathMatches())
                return true;

            if (MatchDirectoryNameContent(allowedFilters, serverPath, '/'))
                return true;

            if (MatchContainsFragment(allowedFilters, serverPath))
                return true;

            if (MatchEndsWithPaths(allowedFilters, serverPath))
                return true;

            if (MatchExtension(allowedFilters, serverPath))
                return true;

            // Regex rules are the last inclusion check, so their result is the answer when nothing
            // else matched.
            return MatchExpresion(allowedFilters, serverPath);
        }

        /// <summary>
        /// Exact lookup; the HashSet's own comparer, set when the Rules were built, decides case
        /// handling.
        /// </summary>
        static bool MatchFullPath(Rules rules, string serverPath)
        {
            if (rules.FullPaths.Count == 0)
                return false;

            return rules.FullPaths.Contains(serverPath);
        }

        /// <summary>
        /// True when any directory segment of the parent path equals a stored directory name.
        /// Example: '/src/bin/x.dll' gives parent '/src/bin/', split into '', 'src', 'bin', '';
        /// empty segments are skipped and 'bin' matches, while the file name itself is never
        /// tested.
        /// </summary>
        static bool MatchDirectoryNameContent(Rules rules, string serverPath, char pathSeparator)
        {
            if (rules.DirectoriesContentByName.Count == 0)
                return false;

            string parentPath = GetParentPath(serverPath, pathSeparator);

            if (string.IsNullOrEmpty(parentPath))
                return false;

            string[] elements = parentPath.Split(pathSeparator);
            foreach (string directory in elements)
            {
                if (string.IsNullOrEmpty(directory))
                    continue;

                if (rules.DirectoriesContentByName.Contains(directory))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Plain substring search using the Rules' StringComparison, so a fragment such as '/obj/'
        /// matches wherever it occurs in the path.
        /// </summary>
        static bool MatchContainsFragment(Rules rules, string serverPath)
        {
            if (rules.ContainsFragments.Count == 0)
                return false;

            foreach (string containsFragment in rules.ContainsFragments)
            {
                if (serverPath.IndexOf(containsFragment, rules.PathComparison) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the span from the first separator through the last, inclusive, ignoring any
        /// prefix before the first one, so 'item:1:5/directory/file1.txt' gives '/directory/'. A
        /// path without separators comes back whole, and a root item such as '/a.txt' gives just
        /// '/'.
        /// </summary>
        static string GetParentPath(string serverPath, char pathSeparator)
        {
            // the starting slash is not taken into account to support node paths
            // example: "item:1:5/directory/file1.txt"

            int start = serverPath.IndexOf(pathSeparator);
            int end = serverPath.LastIndexOf(pathSeparator);

            if (start < 0)
                return serverPath;

            return serverPath.Substring(start, end - start + 1);
        }

        /// <summary>
        /// Only the last path component is compared; an ArgumentException from Path.GetFileName
        /// counts as no match.
        /// </summary>
        static bool MatchName(Rules rules, string serverPath)
        {
            if (rules.Names.Count == 0)
                return false;

            string name = string.Empty;
            try
            {
                name = Path.GetFileName(serverPath);
            }
            catch (ArgumentException)
            {
                return false;
            }

            return rules.Names.Contains(name);
        }

        /// <summary>
        /// Path.GetExtension keeps the leading dot, e.g. '.cs' for '/src/a.cs', the same form
        /// extension rules are stored in; no extension gives an empty string and no match.
        /// </summary>
        static bool MatchExtension(Rules rules, string serverPath)
        {
            if (rules.Extensions.Count == 0)
                return false;

            string extension = string.Empty;
            try
            {
                extension = Path.GetExtension(serverPath);
            }
            catch (ArgumentException)
            {
                // Extension is invalid
                return false;
            }

            if (string.IsNullOrEmpty(extension))
                return false;

            return rules.Extensions.Contains(extension);
        }

        static bool MatchExpresion(Rules rules, string serverPath)
        {
            if (rules.Expressions.Count == 0)
                return false;

            foreach (Regex expression in rules.Expressions)
            {
                if (expression.IsMatch(serverPath))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Delegates to the ends-with index that Rules builds lazily and caches.
        /// </summary>
        static bool MatchEndsWithPaths(Rules rules, string serverPath)
        {
            DistributedEndsWithRules endsWithPaths = rules.GetDistributedEndsWithPaths();
            return endsWithPaths.Match(serverPath);
        }
    }
}
