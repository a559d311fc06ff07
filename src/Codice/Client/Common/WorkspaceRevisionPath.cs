namespace Codice.Client.Common
{
    /// <summary>
    /// Path arithmetic on workspace and repository paths, with the separator given.
    /// </summary>
    internal static class WorkspaceRevisionPath
    {
        /// <summary>
        /// "/a/b" gives "/a" and "/a" gives "/". A path with no separator, or the root itself,
        /// has no parent and gives the empty string. A trailing separator is ignored.
        /// </summary>
        internal static string GetParentDirectory(string path, char directorySeparator)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            string aux = path.Length > 1 && path[path.Length - 1] == directorySeparator ?
                path.Substring(0, path.Length - 1) : path;

            int index = aux.LastIndexOf(directorySeparator);

            if (index == -1 || aux.Length == 1)
                return string.Empty;

            if (index == 0)
                return directorySeparator.ToString();

            return aux.Substring(0, index);
        }

        /// <summary>
        /// The part of fullPath below parentPath: "/a" and "/a/b/c" give "b/c". A fullPath
        /// outside parentPath is returned as it is.
        /// </summary>
        internal static string GetName(string parentPath, string fullPath, char directorySeparator)
        {
            if (string.IsNullOrEmpty(parentPath) ||
                !fullPath.StartsWith(parentPath, System.StringComparison.Ordinal))
                return fullPath;

            string result = fullPath.Substring(parentPath.Length);

            return result.TrimStart(directorySeparator);
        }
    }
}
