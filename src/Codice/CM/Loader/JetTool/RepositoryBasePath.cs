/*
 * Decides whether a path is one repository directory or a parent of several, by looking for "rep_"
 * in names and for a "branches" subdirectory.
 */
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.Loader.JetTool
{
    internal static class RepositoryBasePath
    {
        private const string REPOSITORY_DIR_NAME_PREFIX = "rep_";
        private const string BRANCHES_DIR_NAME = "branches";
        private const string REPOSITORY_DIR_SEARCH_PATTERN = "*rep_?*";

        internal static bool IsRepositoryPath(string basePath)
        {
            string lastPathPart = Path.GetFileName(basePath);

            // A path ending in a separator gives an empty last part, so it is never taken as a
            // repository.
            if (lastPathPart.Contains(REPOSITORY_DIR_NAME_PREFIX) == false)
                return false;

            return Directory.Exists(Path.Combine(basePath, BRANCHES_DIR_NAME));
        }

        internal static List<string> GetRepositoryPathsFromBasePath(string basePath)
        {
            // The pattern needs at least one character after "rep_" and matches files as well as
            // directories.
            string[] entries = Directory.GetFileSystemEntries(
                basePath, REPOSITORY_DIR_SEARCH_PATTERN);
            if (entries == null)
                return new List<string>(0);

            return new List<string>(entries);
        }
    }
}
