/*
 * Chooses the user name that goes with a Git access token, taken either from the provider checks
 * on VcsAccessInfo or from the host of a repository URL. Bitbucket and GitLab get their own user
 * names, and any other case falls back to the default.
 */
using System;

namespace Codice.CM.Server.VcsAccess
{
    internal static class GetGitTokenUser
    {
        internal static string For(VcsAccessInfo accessInfo)
        {
            if (accessInfo.IsBitbucket())
                return BITBUCKET_USER;

            if (accessInfo.IsGitLab())
                return GITLAB_USER;

            return DEFAULT_USER;
        }

        internal static string ForRepositoryUrl(string repositoryUrl)
        {
            // A null, relative or unparsable URL falls back to the default user instead of
            // failing.
            if (!Uri.TryCreate(repositoryUrl, UriKind.Absolute, out Uri uri))
                return DEFAULT_USER;

            if (IsHost(uri, BITBUCKET_CLOUD_HOST))
                return BITBUCKET_USER;

            if (IsHost(uri, GITLAB_COM_HOST))
                return GITLAB_USER;

            return DEFAULT_USER;
        }

        static bool IsHost(Uri uri, string host)
        {
            return string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);
        }

        const string DEFAULT_USER = "x-access-token";
        const string BITBUCKET_USER = "x-token-auth";
        const string GITLAB_USER = "oauth2";

        const string BITBUCKET_CLOUD_HOST = "bitbucket.org";
        const string GITLAB_COM_HOST = "gitlab.com";
    }
}
