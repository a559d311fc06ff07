using System;

namespace Codice.CM.Server.VcsAccess
{
    // The credential of a VCS connection. The Url is only set when it comes from Build
    // Automation.
    internal sealed class VcsAccessCredential
    {
        internal readonly string ProviderType;
        internal readonly string Url;
        internal readonly string Token;
        /// <summary>
        /// Set only by Integration Manager. Null lets the cache keep the credential for its
        /// configured time to live.
        /// </summary>
        internal readonly DateTime? ExpiresAtUtc;

        internal VcsAccessCredential(
            string providerType, string url, string token, DateTime? expiresAtUtc)
        {
            ProviderType = providerType;
            Url = url;
            Token = token;
            ExpiresAtUtc = expiresAtUtc;
        }
    }
}
