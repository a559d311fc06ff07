/*
 * Turns security configuration strings of the form "token" or "token uri" into an immutable token,
 * secondary token and base Uri for the cloud service. Each string is split at its first space.
 * Only the primary string chooses the Uri, falling back to a fixed default when the URI part is
 * absent or not a well-formed absolute URI; the secondary string contributes just its token.
 */
using System;

using Codice.LogWrapper;

namespace Codice.CM.Server.CloudProvider
{
    class CloudSecurityInfo
    {
        internal readonly string Token;
        internal readonly string SecondaryToken;
        internal readonly Uri Uri;

        internal static CloudSecurityInfo Parse(string securityConfig)
        {
            // With no secondary config, SplitTokenAndUri treats null as empty, so SecondaryToken
            // becomes an empty string.
            return Parse(securityConfig, null);
        }

        internal static CloudSecurityInfo Parse(string securityConfig, string secondarySecurityConfig)
        {
            string token, uri;
            SplitTokenAndUri(securityConfig, out token, out uri);

            string secondaryToken, secondaryUri;
            // The secondary URI is parsed but not kept.
            SplitTokenAndUri(secondarySecurityConfig, out secondaryToken, out secondaryUri);

            return new CloudSecurityInfo(token, secondaryToken, ParseUriOrDefault(uri));
        }

        /// <summary>
        /// Header name under which InvokePlasticSCMComRestApiWithSecretKey sends the token.
        /// </summary>
        internal const string CLOUD_KEY_HEADER_NAME = "PlasticSCM-Cloud-Key";

        private const string DEFAULT_URI = "https://www.plasticscm.com/";

        readonly static ILog mLog = LogManager.GetLogger("CloudSecurityInfo");

        CloudSecurityInfo(string token, string secondaryToken, Uri uri)
        {
            Token = token;
            SecondaryToken = secondaryToken;
            Uri = uri;
        }

        static void SplitTokenAndUri(string config, out string token, out string uri)
        {
            config = (config ?? string.Empty).Trim();
            token = config;
            uri = null;

            int index = config.IndexOf(' ');
            if (index == -1)
            {
                return;
            }

            token = config.Remove(index).Trim();
            uri = config.Substring(index + 1).Trim();
        }

        /// <summary>
        /// An empty or missing URI silently takes the default; a malformed one takes it with a
        /// warning.
        /// </summary>
        private static Uri ParseUriOrDefault(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return new Uri(DEFAULT_URI);
            }

            if (Uri.IsWellFormedUriString(uri, UriKind.Absolute))
            {
                return new Uri(uri);
            }

            mLog.WarnFormat("SecurityConfig contains a URL that is not a well-formed absolute URI. Falling back to {0}", DEFAULT_URI);
            return new Uri(DEFAULT_URI);
        }
    }
}
