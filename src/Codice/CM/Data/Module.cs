/*
 * Parses slash-separated repository names whose first segment is the root repository and whose
 * later segments are nested modules. FromString splits a name into root, intermediate parents and
 * last segment, and GetParentRepo joins the root and parents back together; the static helpers
 * work on the raw string alone.
 */
using System.Collections.Generic;

namespace Codice.CM.Data
{
    public class Module
    {
        public string RepoName;
        public string ModuleName;
        public List<string> ModuleParents = null;

        /// <summary>
        /// "repo/a/b/mod" gives RepoName repo, ModuleParents [a, b] and ModuleName mod. With one or
        /// two segments ModuleParents stays null, and a name with no '/' sets RepoName and
        /// ModuleName to the same text.
        /// </summary>
        public static Module FromString(string moduleName)
        {
            string[] nameParts = GetNameParts(moduleName);

            Module module = new Module();
            module.RepoName = nameParts[0];

            module.ModuleName = nameParts[nameParts.Length - 1];

            if (nameParts.Length > 2)
            {
                module.ModuleParents = new List<string>();
                for (int i = 1; i < nameParts.Length - 1; i++)
                {
                    module.ModuleParents.Add(nameParts[i]);
                }
            }

            return module;
        }

        /// <summary>
        /// Drops the last segment, e.g. repo with parents [a, b] gives repo/a/b.
        /// </summary>
        public string GetParentRepo()
        {
            string parent = RepoName;
            if (ModuleParents == null)
            {
                return parent;
            }

            foreach (string item in ModuleParents)
            {
                parent = parent + '/' + item;
            }

            return parent;
        }

        public static bool IsModule(string repositoryName)
        {
            return repositoryName.Contains('/');
        }

        /// <summary>
        /// Returns the text before the first '/', e.g. repo for repo/a/mod, or null when there is
        /// no '/'.
        /// </summary>
        public static string GetRootRepositoryName(string repositoryName)
        {
            int separatorIndex = repositoryName.IndexOf('/');
            if (separatorIndex != -1)
            {
                return repositoryName.Substring(0, separatorIndex);
            }

            return null;
        }

        // It retrieves the parent name of the module in the hierarchy
        // /path/to/repository/module/submodule -> /path/to/repository/module
        public static string GetParentName(string repositoryName)
        {
            // Null or empty input, and a name with no '/', both yield null.
            if (string.IsNullOrEmpty(repositoryName))
                return null;

            int separatorIndex = repositoryName.LastIndexOf('/');
            if (separatorIndex != -1)
            {
                return repositoryName.Substring(0, separatorIndex);
            }

            return null;
        }

        internal static string[] GetNameParts(string repositoryName)
        {
            return repositoryName.Split('/');
        }

        // It retrieves the module name of the module in the hierarchy
        // /path/to/repository/module/submodule -> submodule
        public static string GetChildName(string repositoryName)
        {
            // A name with no '/' comes back whole, because LastIndexOf gives -1 and the substring
            // starts at 0.
            if (string.IsNullOrEmpty(repositoryName))
                return repositoryName;

            if (repositoryName.Length == 1 && repositoryName[0] == '/')
                return string.Empty;

            return repositoryName.Substring(
                repositoryName.LastIndexOf('/') + 1);
        }
    }
}
