/*
 * Returns the part of a repository name before the first '/': "proj/repo" gives "proj", while
 * null, empty or slash-free names give an empty string.
 */
using System;

namespace Codice.CM.Common
{
    public static class CloudProject
    {
        public static string GetProjectName(string repositoryName)
        {
            if (String.IsNullOrEmpty(repositoryName))
                return String.Empty;

            string[] parts = repositoryName.Split(UnityProjectSeparator);

            if (parts.Length <= 1)
                return String.Empty;

            return parts[0];
        }

        const char UnityProjectSeparator = '/';
    }
}
