/*
 * Resolves the Git credentials of a workbench repository's VCS connection. Get takes the project
 * from the workbench name, where the text before the first slash must name a Project-type
 * repository. TryGet then fetches access info through VcsAccessService, requires a Git provider
 * whose URL matches the connection's repository URL, and pairs the token with the user from
 * GetGitTokenUser. Get turns every failure, including a CmException, into a logged
 * InvalidOperationException. TryGet reports failure through errorMessage instead.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Git;
using Codice.LogWrapper;

namespace Codice.CM.Server.VcsAccess
{
    internal static class GetWorkbenchGitToken
    {
        internal static GitCredentials Get(
            uint orgId,
            RepId workbenchRepId,
            GitConnectionInfo gitConnection)
        {
            Guid projectGuid = GetProjectGuid(orgId, workbenchRepId);
            if (projectGuid == Guid.Empty)
                throw BuildException(
                    orgId,
                    workbenchRepId,
                    gitConnection,
                    "its project cannot be determined");

            try
            {
                // When TryGet returns false, errorMessage carries the reason, which becomes the
                // cause in the exception text.
                if (!TryGet(
                        orgId,
                        projectGuid,
                        gitConnection,
                        out GitCredentials? credentials,
                        out string errorMessage))
                    throw BuildException(orgId, workbenchRepId, gitConnection, errorMessage);

                // TryGet can succeed with null credentials when the token is empty, and Get treats
                // that as an error.
                if (credentials == null)
                    throw BuildException(
                        orgId,
                        workbenchRepId,
                        gitConnection,
                        "the connection provides no token");

                return credentials.Value;
            }
            catch (CmException ex)
            {
                // The InvalidOperationExceptions thrown above are not CmExceptions, so only
                // failures from the lookups are wrapped here, with the original kept as the inner
                // exception.
                throw BuildException(orgId, workbenchRepId, gitConnection, ex.Message, ex);
            }
        }

        internal static bool TryGet(
            uint orgId,
            Guid projectGuid,
            GitConnectionInfo gitConnection,
            out GitCredentials? credentials,
            out string errorMessage)
        {
            credentials = null;
            errorMessage = string.Empty;

            // The access client may not be available on this server, which is reported as a
            // failure rather than an exception.
            if (!VcsAccessService.TryGet(out IGetVcsAccessInfo client))
            {
                errorMessage = "The workbench VCS connection cannot be resolved on this server";
                return false;
            }

            string organizationName = Organizations.GetOrganizationNameFromId(
                Organizations.GetIfConfigured(),
                orgId);
            VcsAccessInfo accessInfo = client.GetAccessInfo(
                organizationName,
                projectGuid,
                gitConnection.AccessId);

            if (!accessInfo.IsGit())
            {
                errorMessage = "The VCS connection provider '" +
                    accessInfo.ProviderType + "' is not supported";
                return false;
            }

            // Rejects a connection that now points at a different repository than the one recorded
            // for the workbench, using the loose URL comparison of IsSameGitRepository.
            if (!IsSameGitRepository.Check(gitConnection.RepositoryUrl, accessInfo.Url))
            {
                errorMessage = "The VCS connection no longer targets the workbench repository";
                return false;
            }

            // An empty or null token still returns true, with credentials left null, so callers of
            // TryGet must handle that case themselves.
            if (!string.IsNullOrEmpty(accessInfo.Token))
                credentials = new GitCredentials(GetGitTokenUser.For(accessInfo), accessInfo.Token);

            return true;
        }

        static Guid GetProjectGuid(uint orgId, RepId workbenchRepId)
        {
            RepositoryInfo workbenchRepInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfo(orgId, workbenchRepId);
            if (workbenchRepInfo == null)
                return Guid.Empty;

            // A workbench named proj/wb yields the project name proj, while a name with no slash
            // yields Guid.Empty.
            int separator = workbenchRepInfo.Name.IndexOf("/", StringComparison.Ordinal);
            if (separator == -1)
                return Guid.Empty;

            string projectName = workbenchRepInfo.Name.Substring(0, separator);
            RepositoryInfo projectRepInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfoByName(orgId, projectName);

            // A missing repository, or one that is not of Project type, yields Guid.Empty, which
            // Get reports as a project that cannot be determined.
            if (projectRepInfo == null || projectRepInfo.Type != RepositoryType.Project)
                return Guid.Empty;

            return projectRepInfo.GUID;
        }

        static InvalidOperationException BuildException(
            uint orgId,
            RepId workbenchRepId,
            GitConnectionInfo gitConnection,
            string cause,
            Exception innerException = null)
        {
            string message = string.Format(
                "Cannot get the Git token of the VCS connection {0} for the workbench {1}@{2}: {3}",
                gitConnection.AccessId,
                workbenchRepId,
                orgId,
                cause);

            // The message is logged when the exception is built, so each failure in Get is logged
            // once before it is thrown.
            mLog.Error(message);
            return new InvalidOperationException(message, innerException);
        }

        static readonly ILog mLog = LogManager.GetLogger("vcsaccess");
    }
}
