/*
 * Chooses the git token for a workbench request. When the connection has no access id, it keeps
 * the token sent with the request; otherwise it uses the stored VCS access token, but only after
 * checking that the access is git and that its URL names the same repository as the connection.
 */
using System;

using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.VcsAccess;
using IGetVcsAccessInfo = Codice.CM.Server.VcsAccess.IGetVcsAccessInfo;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class GetGitToken
    {
        // Only a git workbench connection may be resolved to a host access: the connection's
        // host must match the requested repository. The token given as input is returned
        // untouched when the repository has no workbench connection.
        internal static bool TryGet(
            uint orgId,
            Guid? projectGuid,
            GitConnectionInfo gitConnection,
            string requestGitToken,
            out string gitToken,
            out string errorMessage)
        {
            // The outputs start as success with the request token, so each early failure keeps
            // that token and only sets the message.
            gitToken = requestGitToken;
            errorMessage = string.Empty;

            if (gitConnection.AccessId == Guid.Empty)
                return true;

            if (!VcsAccessService.TryGet(out IGetVcsAccessInfo vcsAccessService))
            {
                errorMessage = "The workbench VCS connection cannot be resolved on this server";
                return false;
            }

            string orgName = Organizations.GetOrganizationNameFromId(
                Organizations.GetIfConfigured(), orgId);
            // A missing project guid is looked up as Guid.Empty.
            VcsAccessInfo accessInfo = vcsAccessService.GetAccessInfo(
                orgName, projectGuid ?? Guid.Empty, gitConnection.AccessId);

            if (!accessInfo.IsGit())
            {
                errorMessage = string.Concat(
                    "The VCS connection provider '", accessInfo.ProviderType, "' is not supported");
                return false;
            }

            if (!IsSameGitRepository.Check(gitConnection.RepositoryUrl, accessInfo.Url))
            {
                errorMessage = "The VCS connection no longer targets the workbench repository";
                return false;
            }

            gitToken = accessInfo.Token;
            return true;
        }
    }
}
