/*
 * Builds the hash algorithm filter used at checkin from the repository's hashing algorithm.
 * GitSha1Oid repositories get a filter that also carries an LFS matcher built from the
 * repository's git attributes. Other algorithms, or GitSha1Oid when no matcher can be built, get a
 * no-override filter.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Checkin;
using GitAttributeContent =
    System.Collections.Generic.List<string>;

using Codice.CM.Server.CloudWorkspace.Git;
using Codice.Utils;

namespace Codice.CM.Server.Checkin
{
    internal static class BuildHashAlgorithmFilter
    {
        internal static HashAlgorithmFilter Build(
            UInt32 orgId, RepId repId, SEID user)
        {
            HashAlgorithmType algorithmType =
                GetRepositoryHashingAlgorithm.Get(orgId, repId);

            // Only GitSha1Oid repositories read git attributes; every other algorithm skips that
            // lookup.
            if (algorithmType != HashAlgorithmType.GitSha1Oid)
                return HashAlgorithmFilter.BuildNoOverride(algorithmType);

            GitAttributesLfsMatcher matcher = BuildLfsMatcher(orgId, repId, user);

            // A null matcher falls back to the same no-override filter as other algorithms.
            if (matcher != null)
                return new HashAlgorithmFilter(algorithmType, matcher);

            return HashAlgorithmFilter.BuildNoOverride(algorithmType);
        }

        internal static GitAttributesLfsMatcher BuildLfsMatcher(
            UInt32 orgId, RepId repId, SEID user)
        {
            GitAttributeContent gitAttributesContent =
                ReadGitConfigurationFiles.ReadGitAttributes(orgId, repId, user);

            // Null attributes content yields a null matcher, which Build treats as no override.
            if (gitAttributesContent != null)
                return Codice.CM.Common.Checkin.GitAttributesLfsMatcher.Build(gitAttributesContent);

            return null;
        }
    }
}
