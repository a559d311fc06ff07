/*
 * JSON model of an SSO provider configuration. Parse deserializes it and throws a plain Exception
 * naming the provider when the string is null or when the client id, client secret or refresh
 * token URL is missing. ApiUrl and RedirectUri are not checked here.
 */
using System;

using Newtonsoft.Json;

namespace Codice.CM.Server.CloudProvider
{
    public class SsoConfiguration
    {
        [JsonProperty("clientId")]
        public string ClientId;

        [JsonProperty("clientSecret")]
        public string ClientSecret;

        [JsonProperty("refreshTokenUrl")]
        public string RefreshTokenUrl;

        [JsonProperty("apiUrl")]
        public string ApiUrl;

        /// <summary>
        /// The JSON key "oauthCallback" maps to RedirectUri, which the Okta client sends as
        /// redirect_uri.
        /// </summary>
        [JsonProperty("oauthCallback")]
        public string RedirectUri;

        private static bool IsSsoConfigurationValid(SsoConfiguration ssoConfiguration)
        {
            return !string.IsNullOrEmpty(ssoConfiguration.ClientId) && !string.IsNullOrEmpty(ssoConfiguration.ClientSecret) &&
                !string.IsNullOrEmpty(ssoConfiguration.RefreshTokenUrl);
        }

        /// <summary>
        /// providerName is used only in the exception messages.
        /// </summary>
        internal static SsoConfiguration Parse(string config, string providerName)
        {
            if (config == null)
            {
                throw new Exception(string.Format(
                    "The configuration for the authentication provider of type: {0} is not available",
                    providerName));
            }

            SsoConfiguration ssoConfiguration = JsonConvert.DeserializeObject<SsoConfiguration>(config);
            if (!IsSsoConfigurationValid(ssoConfiguration))
            {
                throw new Exception(
                   string.Format("The configuration for {0} is not valid. ClientId, ClientSecret or RefreshTokenUrl are not ok",
                                 providerName));
            }

            return ssoConfiguration;
        }
    }
}
