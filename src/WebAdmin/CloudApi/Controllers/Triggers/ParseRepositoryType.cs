/*
 * Turns an optional repository type name into a RepositoryType, ignoring case, and treats a
 * missing name as VCS.
 */
using Codice.CM.Common;

namespace WebAdmin.CloudApi.Controllers.Triggers
{
    internal static class ParseRepositoryType
    {
        internal static bool TryParse(
            string repositoryTypeString,
            out RepositoryType repositoryType)
        {
            // The out parameter must be set on every path, and this is the value returned for null
            // or empty input.
            repositoryType = RepositoryType.VCS;

            if (string.IsNullOrEmpty(repositoryTypeString))
                return true;

            return System.Enum.TryParse(
                repositoryTypeString,
                true,
                out repositoryType);
        }
    }
}
