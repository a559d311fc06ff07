/*
 * Resolves an xlink's target repository, taking the parent repository's name or server in place of
 * the xlink's own wherever the xlink marks that part as relative. Example: an xlink with only a
 * relative server keeps its own repository name on the parent's server.
 */
namespace Codice.CM.Common.Tree
{
    internal static class GetValidXlinkRepositorySpec
    {
        internal static RepositorySpec Get(
            Xlink xlink,
            string parentRepositoryName,
            string parentRepositoryServer)
        {
            if (!xlink.RelativeRepository && !xlink.RelativeServer)
                return xlink.RepSpec;

            return RepositorySpec.BuildFromNameAndResolvedServer(
                xlink.RelativeRepository ? parentRepositoryName : xlink.RepSpec.Name,
                xlink.RelativeServer ? parentRepositoryServer : xlink.RepSpec.Server);
        }
    }
}
