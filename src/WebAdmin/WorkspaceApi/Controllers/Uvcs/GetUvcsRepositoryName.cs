/*
 * Looks up a repository's name on the given server by repository id, through the repository
 * handler.
 */
using Codice.CM.Common;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class GetUvcsRepositoryName
    {
        internal static string Get(string server, RepId repId)
        {
            return GetTargetHandler.GetRepositoryHandler(server).GetRepositoryInfo(repId).Name;
        }
    }
}
