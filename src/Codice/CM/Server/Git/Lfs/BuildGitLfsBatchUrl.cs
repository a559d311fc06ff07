/*
 * Derives a Git LFS batch API URL, either from an explicit LFS endpoint or from a repository
 * remote URL. Remotes with a scheme go through Uri parsing, and scp-style remotes such as
 * user@host:path go through a regex. Remotes over ssh and git are mapped to https on the same
 * host. Repository paths get .git added if missing, then /info/lfs/objects/batch. Unusable input
 * yields null instead of throwing.
 */
using System;
using System.Text.RegularExpressions;

namespace Codice.CM.Server.Git.Lfs
{
    internal static class BuildGitLfsBatchUrl
    {
        const string SSH_SCHEME = "ssh";
        const string GIT_SCHEME = "git";
        const string HTTPS_PREFIX = "https://";
        const string GIT_SUFFIX = ".git";
        const string LFS_PATH = "/info/lfs";
        const string BATCH_PATH = "/objects/batch";

        internal static string FromLfsEndpoint(string endpoint)
        {
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri endpointUri))
            {
                return null;
            }

            // Only http and https endpoints are accepted, and an endpoint is taken as the LFS
            // root, so only the batch path is appended.
            if (endpointUri.Scheme != Uri.UriSchemeHttp &&
                endpointUri.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            return endpoint.TrimEnd('/') + BATCH_PATH;
        }

        internal static string FromRepositoryUrl(string repositoryUrl)
        {
            // repositoryUrl must not be null. Any "://" routes to Uri parsing, and everything else
            // is tried as scp-style syntax.
            if (repositoryUrl.Contains("://"))
            {
                return FromUrl(repositoryUrl);
            }

            return FromScpLikeUrl(repositoryUrl);
        }

        static string FromUrl(string repositoryUrl)
        {
            if (!Uri.TryCreate(repositoryUrl, UriKind.Absolute, out Uri remote))
            {
                return null;
            }

            if (remote.Scheme == Uri.UriSchemeHttp ||
                remote.Scheme == Uri.UriSchemeHttps)
            {
                return BuildFromPath(
                    remote.GetComponents(
                        UriComponents.SchemeAndServer,
                        UriFormat.UriEscaped),
                    remote.AbsolutePath);
            }

            if (remote.Scheme == SSH_SCHEME ||
                remote.Scheme == GIT_SCHEME)
            {
                return BuildFromPath(
                    HTTPS_PREFIX + remote.Host,
                    remote.AbsolutePath);
            }

            return null;
        }

        static string FromScpLikeUrl(string repositoryUrl)
        {
            Match match = mScpLikeUrlRegex.Match(repositoryUrl);

            if (!match.Success)
            {
                return null;
            }

            string host = match.Groups["host"].Value;

            // A one-character host, such as the C in C:/repo, is rejected rather than mapped to
            // https.
            if (host.Length == 1)
            {
                return null;
            }

            return BuildFromPath(
                HTTPS_PREFIX + host,
                "/" + match.Groups["path"].Value);
        }

        static string BuildFromPath(string schemeAndServer, string path)
        {
            // Trimming first means repo/ and repo.git/ both end up with exactly one .git suffix.
            path = path.TrimEnd('/');

            string lfsPath = path.EndsWith(GIT_SUFFIX, StringComparison.Ordinal) ?
                path + LFS_PATH :
                path + GIT_SUFFIX + LFS_PATH;

            return schemeAndServer + lfsPath + BATCH_PATH;
        }

        /// <summary>
        /// The user@ part is optional and discarded. Slashes right after the colon are skipped, so
        /// host:/repo and host:repo give the same path. A path may not start with a colon.
        /// </summary>
        static readonly Regex mScpLikeUrlRegex = new(
            "^(?:[^@/:]+@)?(?<host>[^@/:]+):/*(?<path>[^:].*)$",
            RegexOptions.Compiled);
    }
}
