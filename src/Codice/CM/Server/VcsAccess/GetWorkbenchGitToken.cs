/*
 * Get first finds the workbench's project and then calls TryGet. It turns each failure into a
 * logged InvalidOperationException: an unknown project, TryGet returning false, a CmException or a
 * missing token. TryGet takes a project GUID directly and reports the problems it checks for
 * through errorMessage instead of throwing. TryGet returning true with null credentials means the
 * connection passed the checks but carried no token.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Git;

namespace Codice.CM.Server.VcsAccess
{
    // Resolves the Git token of a workbench repository from the VCS
    // connection of its project.
    internal static class GetWorkbenchGitToken
    {
        internal static GitCredentials Get(
            uint orgId,
            RepId workbenchRepId,
            GitConnectionInfo gitConnection)
        {
            Guid projectGuid = GetProjectGuid(orgId, workbenchRepId);
            // GetProjectGuid returns Guid.Empty for every lookup failure, so a single check covers
            // them all.
            if (projectGuid == Guid.Empty)
                throw BuildException(
                    orgId, workbenchRepId, gitConnection,
                    "its project cannot be determined", null);

            GitCredentials? credentials;
            string errorMessage;
            try
            {
                // The exception built here is an InvalidOperationException, not a CmException, so
                // the catch below does not wrap it a second time.
                if (!TryGet(
                        orgId, projectGuid, gitConnection, out credentials, out errorMessage))
                    throw BuildException(
                        orgId, workbenchRepId, gitConnection, errorMessage, null);
            }
            catch (CmException e)
            {
                // CmException thrown during the lookups is kept as the inner exception of the new
                // one.
                throw BuildException(
                    orgId, workbenchRepId, gitConnection, e.Message, e);
            }

            // TryGet succeeds without credentials when the connection's token is empty.
            if (credentials == null)
                throw BuildException(
                    orgId, workbenchRepId, gitConnection,
                    "the connection provides no token", null);

            return credentials.Value;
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

            IGetVcsAccess vcsAccess;
            // Returns false when no VCS access service is available on this server.
            if (!VcsAccessService.TryGet(out vcsAccess))
            {
                errorMessage = "The workbench VCS connection cannot be resolved " +
                    "on this server";
                return false;
            }

            // The credential is looked up by organization name, resolved from the numeric id,
            // together with the project and the connection's access id.
            VcsAccessCredential accessCredential = vcsAccess.GetCredential(
                Organizations.GetOrganizationNameFromId(
                    Organizations.GetIfConfigured(),
                    orgId),
                projectGuid,
                gitConnection.AccessId);

            if (!VcsProviderType.IsGit(accessCredential.ProviderType))
            {
                errorMessage = "The VCS connection provider '" +
                    accessCredential.ProviderType + "' is not supported";
                return false;
            }

            // The URL check is skipped when the credential has no URL; only a differing URL is
            // rejected.
            if (!string.IsNullOrEmpty(accessCredential.Url)
                && !IsSameGitRepository.Check(
                    gitConnection.RepositoryUrl, accessCredential.Url))
            {
                errorMessage = "The VCS connection no longer targets the " +
                    "workbench repository";
                return false;
            }

            // An empty token leaves credentials null while still returning true. The user follows
            // the provider type; a Bitbucket provider, for example, yields "x-token-auth".
            if (!string.IsNullOrEmpty(accessCredential.Token))
                credentials = new GitCredentials(
                    GetGitTokenUser.For(accessCredential.ProviderType),
                    accessCredential.Token);

            return true;
        }

        static Guid GetProjectGuid(uint orgId, RepId workbenchRepId)
        {
            RepositoryInfo repositoryInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfo(orgId, workbenchRepId);
            if (repositoryInfo == null)
                return Guid.Empty;

            string name = repositoryInfo.Name;
            // Workbench names take the form project/workbench; "web/feature" yields the project
            // name "web", and only the text before the first slash is used.
            int separator = name.IndexOf('/');
            if (separator == -1)
                return Guid.Empty;

            RepositoryInfo projectInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfoByName(orgId, name.Substring(0, separator));
            // The prefix must name a repository of type Project; any other type counts as not
            // found.
            if (projectInfo == null
                || projectInfo.Type != RepositoryType.Project)
                return Guid.Empty;

            return projectInfo.GUID;
        }

        static InvalidOperationException BuildException(
            uint orgId,
            RepId workbenchRepId,
            GitConnectionInfo gitConnection,
            string cause,
            Exception innerException)
        {
            string message = string.Format(
                "Cannot get the Git token of the VCS connection {0} for the " +
                "workbench {1}@{2}: {3}",
                gitConnection.AccessId, workbenchRepId, orgId, cause);
            // Logging happens here, so every failure is recorded even if a caller catches the
            // exception.
            mLog.Error(message);
            return new InvalidOperationException(message, innerException);
        }

        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger(
            "vcsaccess");
    }
}
