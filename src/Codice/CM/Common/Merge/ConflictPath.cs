/*
 * Finds a free name for a path whose name is taken by prefixing its last segment, first with
 * "(name_conflict)_" and then with "(name_conflict(N))_" for a growing N, until an ICheckPathInUse
 * checker reports the path free. Each round strips the prefix added by the round before, so
 * prefixes replace each other instead of stacking. Companion helpers strip these prefixes from a
 * name and rank prefixed names by their number. The prefix-stripping regex is built on first use
 * and kept in a static field.
 */
using System;
using System.Text.RegularExpressions;

namespace Codice.CM.Common.Merge
{
    public class ConflictPath
    {
        public const string FIRST_PATH_IN_USE_PREFFIX = "(name_conflict)_";
        public const string OTHER_PATH_IN_USE_PREFFIX_FORMAT = "(name_conflict({0}))_";

        /// <summary>
        /// Supplied by the caller: IsPathInUse decides when the search stops, and GetPathSeparator
        /// tells where the last segment begins.
        /// </summary>
        public interface ICheckPathInUse
        {
            bool IsPathInUse(string path);
            string GetPathSeparator();
        }

        /// <summary>
        /// A free path is returned unchanged. Example with separator "/" for "dir/a" when the first
        /// two candidates are also taken: "dir/(name_conflict)_a", then "dir/(name_conflict(1))_a",
        /// and "dir/(name_conflict(2))_a" is returned.
        /// </summary>
        public static string GetNotUsedPath(
            string path,
            ICheckPathInUse checker)
        {
            int count = 0;

            while (checker.IsPathInUse(path))
            {
                path = GetNewPathCandidateNotUsed(
                    path, checker.GetPathSeparator(), count++);
            }
            return path;
        }

        public static string GetCleanName(string name)
        {
            return GetPathInUsePreffixRegex().Replace(name, string.Empty);
        }

        public static bool IsFirstPathInUse(string name)
        {
            return name.StartsWith(FIRST_PATH_IN_USE_PREFFIX);
        }

        /// <summary>
        /// Ranks by prefix number: the first prefix counts 0, "(name_conflict(N))_" counts N, any
        /// other name -1. Example: in use "(name_conflict(2))_a" and candidate "(name_conflict)_a"
        /// give 0 &lt; 2, so true.
        /// </summary>
        public static bool IsSmallerPathInUse(string nameInUse, string nameInUseCandidate)
        {
            return GetPathInUseNumber(nameInUseCandidate) < GetPathInUseNumber(nameInUse);
        }

        static int GetPathInUseNumber(string nameInUseCandidate)
        {
            if (nameInUseCandidate.StartsWith(FIRST_PATH_IN_USE_PREFFIX))
                return 0;

            // Parentheses of the format are escaped before the named digit group is inserted, so
            // the pattern matches a literal "(name_conflict(", digits, then "))_" at the start.
            Match match = Regex.Match(
                nameInUseCandidate,
                string.Format("^" + OTHER_PATH_IN_USE_PREFFIX_FORMAT.Replace("(", "\\(").Replace(")", "\\)"), "(?<prefix>[0-9]+)"));

            if (!match.Success)
                return -1;

            int result;
            // A digit run too large for int fails to parse and is ranked like an unprefixed name.
            if (!int.TryParse(match.Groups["prefix"].Value, out result))
                return -1;

            return result;
        }

        /// <summary>
        /// Same as the private overload, with "/" as the separator.
        /// </summary>
        public static string GetNewPathCandidateNotUsed(string path, int count)
        {
            return GetNewPathCandidateNotUsed(path, "/", count);
        }

        /// <summary>
        /// The pattern accepts both the first prefix and numbered prefixes with any number of
        /// digits.
        /// </summary>
        static Regex GetPathInUsePreffixRegex()
        {
            if (mPathInUsePreffixRegex == null)
            {
                mPathInUsePreffixRegex = new Regex(string.Format("^({0})|({1})",
                    FIRST_PATH_IN_USE_PREFFIX.Replace("(", "\\(").Replace(")", "\\)"),
                    string.Format(OTHER_PATH_IN_USE_PREFFIX_FORMAT, @"\d+").Replace("(", "\\(").Replace(")", "\\)")),
                    RegexOptions.Compiled);
            }
            return mPathInUsePreffixRegex;
        }

        static string GetNewPathCandidateNotUsed(string path, string separator, int count)
        {
            // A path without a separator is a bare name, so the whole string gets the prefix and
            // no parent is joined back.
            if (path.IndexOf(separator) == -1)
                return DoGetName(path, count);

            string parent = MergePathOperations.GetParent(path, separator);
            string name = GetName(path, separator, count);
            return MergePathOperations.CombinePath(parent, name, separator);
        }

        static string GetName(string path, string separator, int count)
        {
            string name = MergePathOperations.GetName(path, separator);
            return DoGetName(name, count);
        }

        static string DoGetName(string name, int count)
        {
            // GetPreffix(count - 1) is the prefix from the previous round; at count 0 it is the
            // first prefix itself, so a name already carrying it is not prefixed twice.
            string preffix = GetPreffix(count - 1);

            if (name.StartsWith(preffix))
                name = name.Substring(preffix.Length);

            return string.Format("{0}{1}", GetPreffix(count), name);
        }

        /// <summary>
        /// Zero and negative counts both map to the first prefix; positive counts fill the numbered
        /// format.
        /// </summary>
        static string GetPreffix(int count)
        {
            if (count > 0)
                return string.Format(OTHER_PATH_IN_USE_PREFFIX_FORMAT, count);

            return ConflictPath.FIRST_PATH_IN_USE_PREFFIX;
        }

        static Regex mPathInUsePreffixRegex;
    }
}
