/*
 * Chooses the user name that goes with a Git access token, judged either by provider type or by a
 * repository URL's host. Bitbucket and GitLab each map to their own name, and anything else,
 * including unrecognised providers, gets the default.
 */
using System;

namespace Codice.CM.Server.VcsAccess
{
    internal static class GetGitTokenUser
    {
        private const string DEFAULT_USER = "x-access-token";
        private const string BITBUCKET_USER = "x-token-auth";
        private const string GITLAB_USER = "oauth2";

        private const string BITBUCKET_CLOUD_HOST = "bitbucket.org";
        private const string GITLAB_COM_HOST = "gitlab.com";

        /// <summary>
        /// Uses the VcsProviderType predicates, so it applies to any host that provider type
        /// covers.
        /// </summary>
        internal static string For(string providerType)
        {
            if (VcsProviderType.IsBitbucket(providerType))
                return BITBUCKET_USER;

            if (VcsProviderType.IsGitLab(providerType))
                return GITLAB_USER;

            return DEFAULT_USER;
        }

        internal static string ForRepositoryUrl(string repositoryUrl)
        {
            Uri uri;
            // A relative or unparsable URL cannot be matched to a host, so it falls back to the
            // default user.
            if (!Uri.TryCreate(repositoryUrl, UriKind.Absolute, out uri))
                return DEFAULT_USER;

            // Only these exact public hosts match, ignoring case; a self-hosted host such as
            // git.example.org gets the default user.
            if (IsHost(uri, BITBUCKET_CLOUD_HOST))
                return BITBUCKET_USER;

            if (IsHost(uri, GITLAB_COM_HOST))
                return GITLAB_USER;

            return DEFAULT_USER;
        }

        private static bool IsHost(Uri uri, string host)
        {
            return string.Equals(
                uri.Host,
                host,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
