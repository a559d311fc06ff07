/*
 * Immutable holder for a connection's provider type, URL and token. Each predicate compares the
 * provider type, ignoring case, against one fixed name. IsGit is true for github, gitlab,
 * bitbucket and azure, but not for uvcs.
 */
using System;

namespace Codice.CM.Server.VcsAccess
{
    internal sealed class VcsAccessInfo
    {
        internal readonly string ProviderType;
        internal readonly string Url;
        internal readonly string Token;

        const string UVCS_PROVIDER_TYPE = "uvcs";
        const string GITHUB_PROVIDER_TYPE = "github";
        const string GITLAB_PROVIDER_TYPE = "gitlab";
        const string BITBUCKET_PROVIDER_TYPE = "bitbucket";
        const string AZURE_PROVIDER_TYPE = "azure";

        internal VcsAccessInfo(string providerType, string url, string token)
        {
            ProviderType = providerType;
            Url = url;
            Token = token;
        }

        internal bool IsUvcs()
        {
            return IsProviderType(ProviderType, UVCS_PROVIDER_TYPE);
        }

        internal bool IsGitHub()
        {
            return IsProviderType(ProviderType, GITHUB_PROVIDER_TYPE);
        }

        internal bool IsGitLab()
        {
            return IsProviderType(ProviderType, GITLAB_PROVIDER_TYPE);
        }

        internal bool IsBitbucket()
        {
            return IsProviderType(ProviderType, BITBUCKET_PROVIDER_TYPE);
        }

        internal bool IsAzure()
        {
            return IsProviderType(ProviderType, AZURE_PROVIDER_TYPE);
        }

        internal bool IsGit()
        {
            return IsGitHub() ||
                IsGitLab() ||
                IsBitbucket() ||
                IsAzure();
        }

        /// <summary>
        /// An ordinal case-insensitive comparison, so "GitHub" matches "github". A null provider
        /// type equals none of the constants, so every predicate returns false for it.
        /// </summary>
        static bool IsProviderType(string providerType, string expectedProviderType)
        {
            return string.Equals(
                providerType,
                expectedProviderType,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
