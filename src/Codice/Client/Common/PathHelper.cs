/*
 * Static helpers for comparing, splitting, joining and classifying file and repository paths held
 * as plain strings. Case handling rests on one process-wide flag. IsCaseInsensitiveFs computes it
 * on first use, SetCaseInsensitive forces a value, and ResetCaseInsensitive makes the next read
 * recompute it. The comparer, sorter and comparison getters read that flag, so every equality,
 * prefix and containment check here follows it. Overloads without a separator infer one from the
 * path text through GetDirectorySeparatorChar and pass it on.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.Utils;

using IO = System.IO;

namespace Codice.Client.Common
{
    public static class PathHelper
    {
        /// <summary>
        /// The forced value overrides platform detection until ResetCaseInsensitive is called.
        /// </summary>
        public static void SetCaseInsensitive(bool caseInsensitive)
        {
            mIsCaseInsensitiveFsInitialized = true;
            mIsCaseInsensitiveFs = caseInsensitive;
        }

        /// <summary>
        /// Clears only the initialized marker, so the next IsCaseInsensitiveFs call recomputes the
        /// flag from the platform and the client config.
        /// </summary>
        public static void ResetCaseInsensitive()
        {
            mIsCaseInsensitiveFsInitialized = false;
        }

        public static bool IsCaseInsensitiveFs()
        {
            // Computed once and cached. It is true on Windows, true on macOS unless client config
            // asks for a case-sensitive file system, and false on any other platform.
            if (!mIsCaseInsensitiveFsInitialized)
            {
                mIsCaseInsensitiveFs = PlatformIdentifier.IsWindows() ||
                    (PlatformIdentifier.IsMac() && !IsMacCaseSensitiveFs());

                mIsCaseInsensitiveFsInitialized = true;
            }

            return mIsCaseInsensitiveFs;
        }

        /// <summary>
        /// On a case-sensitive file system this is false even for identical strings. Otherwise it
        /// is true when the paths differ at most in letter case, e.g. "Src/A.cs" and "src/a.cs".
        /// </summary>
        public static bool IsCaseInsensitiveFsSameName(string oldPath, string newPath)
        {
            return IsCaseInsensitiveFs() &&
                string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Remove the last slash (directory separator)
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string RemoveLastSlash(string path, char separator)
        {
            // Strips exactly one trailing separator, so "/tmp/" becomes "/tmp". A lone "/" and a
            // three-character drive root like "c:\" come back unchanged, and a null path returns
            // null through the EndsWithSeparator check.
            if ((!EndsWithSeparator(path, separator)) || 
                (path.Length <= 1) ||
                (path.Length == 3 && path[1] == ':'))
                //We don't want the trailing slash in the cu root directory (for a disk
                //unit usually c:\)
                return path;

            return path.Substring(0, path.Length - 1);
        }

        public static bool EndsWithSeparator(string path, char separator)
        {
            if (path == null || path.Length == 0)
                return false;

            return path[path.Length - 1] == separator;
        }

        public static bool IsSamePath(string path1, string path2)
        {
            // The separator for both paths is inferred from path1 alone.
            return IsSamePath(path1, path2, GetDirectorySeparatorChar(path1));
        }

        /// <summary>
        /// Returns true if both paths are the "same path". For example:
        /// IsSamePath("/home/user/tmp", "/home/user/tmp") returns true
        /// IsSamePath("hola", "hola") returns true
        /// IsSamePath("hola", "hola/") returns true
        /// </summary>
        /// <param name="path1"></param>
        /// <param name="path2"></param>
        /// <returns></returns>
        public static bool IsSamePath(string path1, string path2, char separator)
        {
            // Null and empty count as the same path. Trace "hola" against "hola/": both clean
            // lengths are 4 and the raw lengths differ. Path1 has no trailing separator, so the
            // answer is whether "hola/" starts with "hola" under the current case rules.
            if (string.IsNullOrEmpty(path1))
                return string.IsNullOrEmpty(path2);

            if (string.IsNullOrEmpty(path2))
                return false;

            int path1CleanLength = GetPathCleanLength(path1, separator);

            int path2CleanLength = GetPathCleanLength(path2, separator);

            if (path1CleanLength != path2CleanLength)
                return false;

            // Equal clean lengths and equal raw lengths mean both or neither end with the
            // separator, so a whole-string comparison suffices.
            if (path1.Length == path2.Length)
                return GetPathComparer().Equals(path1, path2);

            //strings are the same but one of it ends with '\' and the other don't
            if (path1.Length == path1CleanLength)
                return path2.StartsWith(path1, GetPathComparison());

            return path1.StartsWith(path2, GetPathComparison());
        }

        public static bool IsSameName(string name1, string name2)
        {
            //There are no separator chars on names, IsSameCleanPath is used as it's faster
            return IsSameCleanPath(name1, name2);
        }

        public static bool IsSameName(ReadOnlySpan<char> name1, ReadOnlySpan<char> name2)
        {
            //There are no separator chars on names, IsSameCleanPath is used as it's faster
            return IsSameCleanPath(name1, name2);
        }

        public static bool IsSameCleanPath(
            string path1WithoutSlash, string path2WithoutSlash)
        {
            return GetPathComparer().Equals(path1WithoutSlash, path2WithoutSlash);
        }

        public static bool IsSameCleanPath(
            ReadOnlySpan<char> path1WithoutSlash, ReadOnlySpan<char> path2WithoutSlash)
        {
            // Unlike the string overload, which uses GetPathComparer, this uses GetPathComparison.
            // On a case-sensitive file system it therefore compares with InvariantCulture rather
            // than the Fast comparer.
            return path1WithoutSlash.Equals(path2WithoutSlash, GetPathComparison());
        }

        /// <summary>
        /// Checks if a path in uncleaned (so if it has "\" as the last electron of the path)
        /// it won't have the "\", if you want to clean a path before checking if it exists call to
        /// RemoveLastSlash)
        /// </summary>
        /// <param name="paths"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool Contains(IList<string> paths, string path)
        {
            // Every stored path is compared using the separator inferred from the searched path,
            // and IsSamePath ignores at most one trailing separator.
            char separator = GetDirectorySeparatorChar(path);

            foreach (string currentPath in paths)
            {
                if (IsSamePath(path, currentPath, separator))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Because paths grows inside the loop, a value repeated within newPaths is also added only
        /// once.
        /// </summary>
        public static void AddNewPaths(IList<string> newPaths, IList<string> paths)
        {
            foreach (string newPath in newPaths)
            {
                if (Contains(paths, newPath))
                    continue;

                paths.Add(newPath);
            }
        }

        public static string GetParentPath(string path)
        {
            return GetParentPath(path, GetDirectorySeparatorChar(path));
        }

        public static string GetParentPath(string path, char separator)
        {
            // Traces with '/': "/a/b" gives "/a", "/a" gives "/", and both "/" and "a" give empty.
            // With '\\', "c:\tmp" keeps its drive root as "c:\", and "c:\" itself gives empty. A
            // trailing separator is removed first, so "/a/b/" also gives "/a".
            path = RemoveLastSlash(path, separator);
            // Fix the problem existing in Windows when the path has a 
            // slash after the ':'
            int slashIndexOf = path.LastIndexOf(separator);

            // In this case the path is a simple folder without papa...
            if (slashIndexOf == -1)
                return string.Empty;

            if (slashIndexOf == 0)
            {
                if (path.Length != 1)
                    return separator.ToString();

                return string.Empty;
            }

            if ((slashIndexOf == 2) && (path[1] == ':') && (separator == '\\'))
            {
                if (path.Length == 3)
                    return string.Empty;
                return path.Substring(0, slashIndexOf + 1);
            }

            return path.Substring(0, slashIndexOf);
        }

        /// <summary>
        /// Splits in one step into the parent (returned) and the last item (through item), without
        /// removing a trailing separator first. "/a/b" yields "/a" and "b", while "/a/b/" yields
        /// "/a/b" and an empty item. "/" and "c:\" yield an empty parent with the whole path as the
        /// item.
        /// </summary>
        public static string GetParentPath(string path, char separator, ref string item)
        {
            int slashIndexOf = path.LastIndexOf(separator);

            // In this case the path is a simple folder without papa...
            if (slashIndexOf == -1)
            {
                item = path;
                return string.Empty;
            }

            if (slashIndexOf == 2 && path[1] == ':' && separator == '\\')
            {
                if(path.Length == 3)
                {
                    item = path;
                    return string.Empty;
                }

                item = path.Substring(slashIndexOf + 1);
                return path.Substring(0, slashIndexOf + 1);
            }

            if (slashIndexOf == 0)
            {
                if (path.Length == 1)
                {
                    item = path;
                    return string.Empty;
                }

                item = path.Substring(slashIndexOf + 1);
                return separator.ToString();
            }

            item = path.Substring(slashIndexOf + 1);
            return path.Substring(0, slashIndexOf);
        }

        public static string GetRootFolderFromFileListOnDisk(IList fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            char separator = GetDirectorySeparatorChar(fileNames[0] as string);
            return GetRootFolderFromFileListOnDisk(fileNames, separator);
        }

        public static string GetRootFolderFromFileListOnDisk(
            IList fileNames, char separator)
        {
            // Returns null when the common root is null, empty or has no separator. When that root
            // is neither an existing file nor an existing directory, its parent is used instead.
            // Outside Windows, a leading separator is added if it is missing.
            string candidate = GetRootFolderFromFileList(fileNames, separator);

            if (candidate == null || candidate == string.Empty || 
                (candidate.IndexOf(separator) < 0))
                return null;

            if (!IO.File.Exists(candidate) && !IO.Directory.Exists(candidate))
                candidate = GetParentPath(candidate);

            if (!PlatformIdentifier.IsWindows() &&
                 !candidate.StartsWith(separator.ToString()))
                candidate = separator + candidate;

            return candidate;
        }

        public static string GetRootFolderFromFileList(IList fileNames)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            char separator = GetDirectorySeparatorChar(fileNames[0] as string);
            return GetRootFolderFromFileList(fileNames, separator);
        }

        /// <summary>
        /// Finds the leading components shared by all paths. At each level every adjacent pair is
        /// compared, stopping at the first mismatch or at the first path that runs out. With '/',
        /// "/a/b/x" and "/a/b/y" split into ["/","a","b","x"] and ["/","a","b","y"]. Levels 0 to 2
        /// match, so the result is FixWindowsRootVolumePath.Fix("/a/b").
        /// </summary>
        public static string GetRootFolderFromFileList(IList fileNames, char separator)
        {
            if (fileNames == null || fileNames.Count == 0)
                return null;

            // A single entry is returned as is, without the FixWindowsRootVolumePath step applied
            // to longer lists.
            if (fileNames.Count == 1)
                return fileNames[0] as string;

            int maxLevel = 0;
            int nLevel = 0;

            List<string[]> completePath = GetListFromPaths(fileNames,
                                                           separator,
                                                           ref maxLevel);

            string rootPath = string.Empty;
            while (nLevel < maxLevel)
            {
                for (int index = 0; index < completePath.Count - 1; index++)
                {
                    string[] path = completePath[index];
                    string[] pathNext = completePath[index + 1];

                    if (nLevel >= path.Length || nLevel >= pathNext.Length)
                        return FixWindowsRootVolumePath.Fix(rootPath);

                    if (!IsSameCleanPath(path[nLevel], pathNext[nLevel]))
                        return FixWindowsRootVolumePath.Fix(rootPath);
                }

                // The separator goes only between components and not after one that already ends
                // with it, such as the leading "/", so "/" plus "a" gives "/a" and not "//a".
                if ((rootPath != string.Empty) && (rootPath[rootPath.Length - 1] != separator))
                    rootPath += separator;

                // The spelling of each component comes from the first path, even when a
                // case-insensitive comparison matched a differently cased one.
                rootPath += completePath[0][nLevel];
                nLevel++;
            }

            return FixWindowsRootVolumePath.Fix(rootPath);
        }

        /// <summary>
        /// Returns true if the parent is a parent of path (or the same path)
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsParentOf(string parent, string path)
        {
            // An empty parent counts as the parent of any non-empty path. Otherwise path must be
            // strictly longer than parent, so two equal paths return false.
            if (String.IsNullOrEmpty(parent))
                return !String.IsNullOrEmpty(path);

            if (String.IsNullOrEmpty(path) || path.Length <= parent.Length)
                return false;

            char dirSeparatorChar = GetDirectorySeparatorChar(path);

            //if the parent path ends with \ and path starts with it, it is ok...(without "\", for
            //example "c:\tmp" doesn't start with "c:\tmp\" with the "\"
            if (parent[parent.Length - 1] == dirSeparatorChar)
            {
                //if the remaining path is root then, it is a valid parent even when not 
                //path[parentLength] == '\' because the parent is "c:\" (then the previous char
                //is ':')
                return path.StartsWith(parent, GetPathComparison());
            }

            // When parent has no trailing separator, path needs the separator right after parent
            // plus at least one more character. "/a" is a parent of "/a/b" but not of "/ab" or
            // "/a/".
            if (parent.Length + 1 >= path.Length)
                return false;

            if (path[parent.Length] != dirSeparatorChar)
                return false;

            return path.StartsWith(parent, GetPathComparison());
        }

        /// <summary>
        /// Unlike IsParentOf, the base path itself counts as contained, and the separator is
        /// inferred from path. An empty base contains every path, and an empty path lies only in an
        /// empty base.
        /// </summary>
        public static bool IsContainedOn(string path, string basePath)
        {
            if (string.IsNullOrEmpty(path))
                return string.IsNullOrEmpty(basePath);

            if (string.IsNullOrEmpty(basePath))
                return true;

            char dirSeparator = GetDirectorySeparatorChar(path);

            return IsContainedOnInternal(path, basePath, dirSeparator);
        }

        /// <summary>
        /// Same as IsContainedOn, but uses the caller's separator instead of one inferred from
        /// path.
        /// </summary>
        public static bool IsContainedOnWithDirSeparator(
            string path, string basePath, char dirSeparator)
        {
            if (string.IsNullOrEmpty(path))
                return string.IsNullOrEmpty(basePath);

            if (string.IsNullOrEmpty(basePath))
                return true;

            return IsContainedOnInternal(path, basePath, dirSeparator);
        }

        public static string GetPathWithSlash(string path)
        {
            char dirSeparatorChar = GetDirectorySeparatorChar(path);

            return GetPathWithSlash(path, dirSeparatorChar);
        }
        /// <summary>
        /// Appends the separator only when it is not already last, so "/a" and "/a/" both give
        /// "/a/".
        /// </summary>
        public static string GetPathWithSlash(string path, char separator)
        {
            string result = path;

            if (!EndsWithSeparator(path, separator))
                result = result + separator;

            return result;
        }

        public static char GetDirectorySeparatorChar(string path)
        {
            // A backslash anywhere wins over a slash, so a mixed path like "c:\a/b" is treated as
            // backslash-separated. With neither separator, the platform one is used.
            if (path == null)
                return IO.Path.DirectorySeparatorChar;

            if (path.IndexOf('\\') >= 0)
                return '\\';

            if (path.IndexOf('/') >= 0)
                return '/';

            return IO.Path.DirectorySeparatorChar;
        }

        public static Dictionary<WorkspaceInfo, List<string>> GroupByWorkspaceInfo(
            IList paths, WorkspaceInfo[] wkInfos)
        {
            // Returns an empty result on null inputs, and skips null workspaces and empty paths. A
            // workspace gets a key only when at least one path lies under its client path. A path
            // under nested workspace roots is added to each of them.
            Dictionary<WorkspaceInfo, List<string>> result =
                new Dictionary<WorkspaceInfo, List<string>>();

            if ((paths == null) || (wkInfos == null))
                return result;

            foreach (WorkspaceInfo wkInfo in wkInfos)
            {
                if (wkInfo == null)
                    continue;

                foreach (string path in paths)
                {
                    if (path == null || path == string.Empty)
                        continue;

                    if (!IsContainedOn(path, wkInfo.ClientPath))
                        continue;

                    List<string> groupedPaths = null;

                    if (!result.TryGetValue(wkInfo, out groupedPaths))
                    {
                        groupedPaths = new List<string>();
                        result.Add(wkInfo, groupedPaths);
                    }

                    groupedPaths.Add(path);
                }
            }

            return result;
        }

        public static IEqualityComparer<string> GetPathComparer()
        {
            // Equality follows the case flag: OrdinalIgnoreCase on Windows and FastPathComparer
            // variants elsewhere. The getters below pick culture-invariant options off Windows
            // instead, so they need not agree exactly with this comparer.
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparer.OrdinalIgnoreCase;

                return FastPathComparer.FastIgnoreCase;
            }

            return FastPathComparer.Fast;
        }

        public static IComparer<string> GetPathMatchSorter()
        {
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparer.OrdinalIgnoreCase;

                return StringComparer.InvariantCultureIgnoreCase;
            }

            return StringComparer.InvariantCulture;
        }

        /// <summary>
        /// Unlike GetPathMatchSorter, this never uses ordinal comparison, even on Windows.
        /// </summary>
        public static StringComparer GetPathSorter()
        {
            if (IsCaseInsensitiveFs())
                return StringComparer.InvariantCultureIgnoreCase;

            return StringComparer.InvariantCulture;
        }

        public static StringComparison GetPathComparison()
        {
            if (IsCaseInsensitiveFs())
            {
                if (PlatformIdentifier.IsWindows())
                    return StringComparison.OrdinalIgnoreCase;

                return StringComparison.InvariantCultureIgnoreCase;
            }

            return StringComparison.InvariantCulture;
        }

        /// <summary>
        /// True for two or three characters that start with a letter and a colon, such as "c:" or
        /// "c:\". "c:\a" is too long.
        /// </summary>
        public static bool IsWindowsRootVolume(string path)
        {
            return path.Length < 4 && path.Length > 1 && path[1] == ':' && 
                char.IsLetter(path, 0);
        }

        /// <summary>
        /// Traces: "c" gives "c:" and "c:\tmp" gives "c:", while "/tmp" and "cd" both give empty.
        /// </summary>
        public static string GetVolumeId(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            if (!Char.IsLetter(path[0]))
                return string.Empty;

            if (path.Length == 1)
                return path + ":";

            if (path.Length >= 2 && path[1] == ':')
                return path.Substring(0, 2);

            return string.Empty;
        }

        /// <summary>
        /// Only the text after the last '/' is searched for a dot. So "/dir.v2/file" has no
        /// extension here, whereas GetExtension on the full string would return ".v2/file".
        /// </summary>
        public static string GetExtensionCmPath(string path)
        {
            int index = path.LastIndexOf("/") + 1;
            string fileName = path.Substring(index);
            return GetExtension(fileName);
        }

        /// <summary>
        /// Returns everything from the last dot on, dot included. "a.tar.gz" gives ".gz",
        /// ".gitignore" gives itself, and a name without a dot gives empty.
        /// </summary>
        public static string GetExtension(string path)
        {
            if(string.IsNullOrEmpty(path))
                return string.Empty;

            int index = path.LastIndexOf(".");

            if (index == -1)
                return string.Empty;

            return path.Substring(index);
        }

        public static string[] FilterPathsForRecursiveOperation(
            string[] paths)
        {
            // Keeps only the paths that have no other entry as a strict parent, checking every
            // pair, so "a" and "a/b" reduce to "a". Exact duplicates both survive, and an empty
            // entry counts as the parent of every non-empty one.
            List<string> result = new List<string>();

            foreach (string path in paths)
            {
                bool bIsParent = false;
                foreach (string candidate in paths)
                {
                    //candidate it going to be succeeded, but
                    //we want to say do checkin of xxx/, xxx/yyy
                    //just xxx
                    if (PathHelper.IsParentOf(candidate, path))
                    {
                        bIsParent = true;
                        break;
                    }
                }

                if (!bIsParent)
                    result.Add(path);
            }

            return result.ToArray();
        }

        public static string GetRelativePath(
            string root,
            string fullPath)
        {
            return GetRelativePath(root, fullPath, "/");
        }

        public static string GetRelativePath(
            string root,
            string fullPath,
            string dirSeparator)
        {
            // With root "/cs", "/cs/readme.txt" gives "/readme.txt" because the result keeps the
            // separator after root. With root "/cs/" it gives "readme.txt", and a path not under
            // root gives empty.
            if (PathHelper.IsSamePath(root, fullPath))
                //root == path with relative path... i.e. root /cs/readme.txt
                //and fullpath /cs/cs/readme.txt
                return dirSeparator;

            if (!PathHelper.IsParentOf(root, fullPath))
                return string.Empty;

            return fullPath.Substring(root.Length);
        }

        public static bool DoPathTailsMatch(string candidate, string path)
        {
            // Matches when path's components equal the last components of candidate, compared from
            // the end. Candidate "/a/b/c.txt" matches "b/c.txt" and "c.txt" but not "a/c.txt".
            // Empty components are dropped, each string's separator is inferred separately, and a
            // path with no components never matches.
            string[] result = candidate.Split(
                new char[] { GetDirectorySeparatorChar(candidate) },
                StringSplitOptions.RemoveEmptyEntries);

            string[] splitted = path.Split(
                new char[] { GetDirectorySeparatorChar(path) },
                StringSplitOptions.RemoveEmptyEntries);

            if (splitted.Length < 1)
                return false;

            if (result.Length < splitted.Length)
                return false;

            IEqualityComparer<string> comparer = GetPathComparer();

            for (int n = 0; n < splitted.Length; n++)
            {
                if (!comparer.Equals(
                    result[result.Length - n - 1],
                    splitted[splitted.Length - n - 1]))
                    return false;
            }

            return true;
        }

        public static bool DoPathsMatch(string pathA, string pathB)
        {
            // Compares component by component, ignoring empty components and the kind of
            // separator, so "/a/b/" and "a\b" match.
            string[] splittedA = pathA.Split(
                new char[] { GetDirectorySeparatorChar(pathA) }, 
                    StringSplitOptions.RemoveEmptyEntries);

            string[] splittedB = pathB.Split(
                new char[] { GetDirectorySeparatorChar(pathB) },
                    StringSplitOptions.RemoveEmptyEntries);

            if (splittedA.Length != splittedB.Length)
                return false;

            IEqualityComparer<string> comparer = GetPathComparer();

            for (int n = 0; n < splittedB.Length; n++)
            {
                if (!comparer.Equals(
                    splittedA[n],
                    splittedB[n]))
                    return false;
            }

            return true;
        }

        static List<string[]> GetListFromPaths(
            IList paths, char dirSepChar, ref int maxLevel)
        {
            // With '/', a placeholder is prefixed before splitting and the first part is then
            // replaced by "/". So an absolute path like "/a/b" becomes ["/","a","b"] instead of
            // starting with an empty part. maxLevel ends as the largest part count among all
            // paths.
            List<string[]> result = new List<string[]>();

            foreach (string path in paths)
            {
                string pathToSplit = path;

                if (dirSepChar == '/')
                    pathToSplit = "INITIAL" + path;

                string[] parts = pathToSplit.Split(
                    dirSepChar, StringSplitOptions.None);

                if (dirSepChar == '/')
                    parts[0] = "/";

                if (parts.Length > maxLevel)
                    maxLevel = parts.Length;

                result.Add(parts);
            }

            return result;
        }

        static bool IsContainedOnInternal(string path, string basePath, char dirSeparator)
        {
            // When basePath ends with the separator, "/a" counts as contained in "/a/" (one
            // character shorter and a prefix), and longer paths need basePath as a prefix. Without
            // a trailing separator, "/src/x" is contained in "/src" because the character after
            // the prefix is the separator, while "/src2/x" is not.
            StringComparison comparison = GetPathComparison();

            //the shorter string is a safe optimization i.e. /cu1/src/file1.txt and
            ///cu10/src/file1.txt (not contained on to speed up)
            if (basePath[basePath.Length - 1] == dirSeparator)
            {
                //base path have a slash at the end so we have to check if = to path (without
                //the last part)
                if (path.Length + 1 == basePath.Length)
                    return basePath.StartsWith(path, comparison);

                if (path.Length < basePath.Length)
                    return false;

                return path.StartsWith(basePath, comparison);
            }

            if (path.Length < basePath.Length)
                return false;

            if (!path.StartsWith(basePath, comparison))
                return false;

            if (path.Length == basePath.Length)
                return true;

            return path[basePath.Length] == dirSeparator;
        }

        static bool IsMacCaseSensitiveFs()
        {
            // Without loaded client config, macOS is treated as case-insensitive.
            if (!ClientConfig.IsConfigured())
                return false;

            return ClientConfig.Get().GetCaseSensitiveFsOnMac();
        }

        /// <summary>
        /// Checks if a path in uncleaned (so if it has "\" as the last electron of the path)
        /// it won't have the "\", if you want to clean a path before checking if it exists,
        /// calls RemoveLastSlash()
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        static int GetPathCleanLength(string path, char separator)
        {
            //Returns the clean length (so without the last part if the path is "c:\" returns only
            //"c:" if it ends with "c:\entity\" it returns "c:\entity"
            if (path[path.Length - 1] != separator)
                return path.Length;

            // Discounts only one trailing separator, so "a//" has a clean length of 2. The path
            // must be non-empty, which IsSamePath checks before calling.
            return path.Length - 1;
        }

        /// <summary>
        /// Starts true but uncomputed. The initialized flag, not this default, decides whether
        /// IsCaseInsensitiveFs recomputes.
        /// </summary>
        static bool mIsCaseInsensitiveFs = true;
        static bool mIsCaseInsensitiveFsInitialized = false;

        public const string CURRENT_DIR = ".";

        public const string PARENT_DIR = "..";

        public const string META_EXTENSION = ".meta";
    }
}
