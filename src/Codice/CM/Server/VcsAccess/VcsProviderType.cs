/*
 * Classifies a provider type string by case-insensitive ordinal comparison against fixed names.
 * IsGit accepts any of four hosted Git names, including the GitLab and Bitbucket ones that also
 * have their own checks. The uvcs name is not among them and matches only IsUvcs.
 */
using System;

namespace Codice.CM.Server.VcsAccess
{
    internal static class VcsProviderType
    {
        internal static bool IsUvcs(string providerType)
        {
            return IsProviderType(providerType, UVCS_PROVIDER_TYPE);
        }

        internal static bool IsGitLab(string providerType)
        {
            return IsProviderType(providerType, GITLAB_PROVIDER_TYPE);
        }

        internal static bool IsBitbucket(string providerType)
        {
            return IsProviderType(providerType, BITBUCKET_PROVIDER_TYPE);
        }

        internal static bool IsGit(string providerType)
        {
            return IsProviderType(providerType, GITHUB_PROVIDER_TYPE) ||
                   IsGitLab(providerType) ||
                   IsBitbucket(providerType) ||
                   IsProviderType(providerType, AZURE_PROVIDER_TYPE);
        }

        static bool IsProviderType(string providerType, string expectedProviderType)
        {
            // "GitHub" matches "github". Null matches none of the constants, since string.Equals
            // is false when only one side is null.
            return string.Equals(providerType, expectedProviderType, StringComparison.OrdinalIgnoreCase);
        }

        const string UVCS_PROVIDER_TYPE = "uvcs";
        const string GITHUB_PROVIDER_TYPE = "github";
        const string GITLAB_PROVIDER_TYPE = "gitlab";
        const string BITBUCKET_PROVIDER_TYPE = "bitbucket";
        const string AZURE_PROVIDER_TYPE = "azure";
    }
}
