using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.Git;
using Codice.CM.Server.Git.Lfs;
using Codice.LogWrapper;

namespace Codice.CM.Server.CloudWorkspace.Git.Lfs
{
    /// <summary>
    /// Finds the Git LFS batch endpoint for a workspace and refuses hosts blocked by
    /// CheckAllowedGitHost.
    /// </summary>
    static class ResolveGitLfsUrl
    {
        internal static string Resolve(uint orgId, RepId repId, string repositoryUrl, Predicate<int> isLfsRevision, SEID user)
        {
            // Prefer the .lfsconfig of the GIT branch over deriving the endpoint from the
            // repository URL: several Git LFS hosts do not serve Git LFS at the endpoint the
            // (Git 1.x style) URL derivation produces.
            string lfsUrl =
                ResolveFromLfsConfig(orgId, repId, isLfsRevision, user) ??
                BuildGitLfsBatchUrl.FromRepositoryUrl(repositoryUrl);

            // Null means neither .lfsconfig nor the repository URL gave an endpoint; the caller
            // decides how to fail.
            if (lfsUrl == null)
                return null;

            // The host check runs on the final URL, whichever of the two sources produced it.
            CheckAllowedGitHost.ThrowIfBlocked(lfsUrl);
            return lfsUrl;
        }

        // Returns null when the GIT branch defines no usable Git LFS endpoint (no .lfsconfig,
        // no valid url key, or an empty url) so that the caller falls back to deriving the
        // endpoint from the repository URL. Throws CmException when an endpoint is defined but
        // is not an absolute http or https URL.
        static string ResolveFromLfsConfig(uint orgId, RepId repId, Predicate<int> isLfsRevision, SEID user)
        {
            List<string> configFiles = ReadGitConfigurationFiles.ReadLfsConfig(orgId, repId, isLfsRevision, user);

            if (configFiles == null)
                return null;

            string configuredUrl = ParseGitLfsConfig.ParseLfsUrl(configFiles);

            if (configuredUrl == null)
                return null;

            string lfsUrl = BuildGitLfsBatchUrl.FromLfsEndpoint(configuredUrl);

            if (lfsUrl != null)
            {
                mLog.DebugFormat(
                    "Using the Git LFS URL '{0}' from {1} for {2}@{3}",
                    RemoveUrlCredentials.FromHref(lfsUrl),
                    ".lfsconfig",
                    repId,
                    orgId);

                return lfsUrl;
            }

            // Credentials are stripped before the value reaches the log or the exception message,
            // both of which may be shown to users.
            string leakSafeUrl = RemoveUrlCredentials.FromHref(configuredUrl);

            mLog.WarnFormat(
                "Refused the Git LFS URL '{0}' in {1} for {2}@{3}: it must be an absolute http or https URL",
                leakSafeUrl,
                ".lfsconfig",
                repId,
                orgId);

            throw new CmException("GIT_LFS_URL_NOT_SUPPORTED", leakSafeUrl);
        }

        static readonly ILog mLog = LogManager.GetLogger("ResolveGitLfsUrl");
    }
}
