/*
 * Refreshes a token for the "sso-okta" SSO provider. It parses the SSO configuration and posts a
 * form-encoded refresh_token grant to ApiUrl followed by RefreshTokenUrl, authenticating with HTTP
 * Basic credentials built from the client id and secret. The JSON reply, including error bodies,
 * is read with its own GetResponse and ReadResponse pair. On success newToken receives the reply's
 * refresh_token value and expiration its expires_in seconds. A reply without an access token
 * yields a fixed error message, and exceptions raised after the body is sent are logged and
 * reported through error.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using Newtonsoft.Json;

using Codice.LogWrapper;
using static Codice.CM.Server.CloudProvider.CloudProvider;

namespace Codice.CM.Server.CloudProvider
{
    public class OktaApiClient :
        IRefreshTokenApi
    {
        /// <summary>
        /// Same string as GalviLioClient.LOGIN_PROVIDER_OKTA.
        /// </summary>
        public const string LOGIN_PROVIDER_SSO_OKTA = "sso-okta";

        bool IRefreshTokenApi.RefreshToken(
            string ssoConfigurationString,
            string refreshToken,
            out string newToken,
            out TimeSpan expiration,
            out string error)
        {
            // Parse throws outside the try when the config is null or lacks client id, secret or
            // refresh URL; ApiUrl and RedirectUri are not checked there.
            SsoConfiguration ssoConfiguration = SsoConfiguration.Parse(
                ssoConfigurationString, LOGIN_PROVIDER_SSO_OKTA);

            // Plain string concatenation, so any slash between the two parts must come from the
            // configuration. A null ApiUrl leaves just RefreshTokenUrl.
            var endpoint = new Uri(ssoConfiguration.ApiUrl + ssoConfiguration.RefreshTokenUrl);

            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // Credentials are "id:secret" encoded as ASCII and then base64; any non-ASCII
            // character becomes '?' before encoding.
            request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(
                Encoding.ASCII.GetBytes($"{ssoConfiguration.ClientId}:{ssoConfiguration.ClientSecret}")));

            // redirect_uri comes from the config's oauthCallback field; both it and the token are
            // URL-encoded so they cannot break the form fields.
            var postData = $"grant_type=refresh_token&redirect_uri={WebUtility.UrlEncode(ssoConfiguration.RedirectUri)}"+
                   $"&scope=offline_access&refresh_token={WebUtility.UrlEncode(refreshToken)}";

            byte[] bytes = Encoding.UTF8.GetBytes(postData);
            request.ContentLength = bytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                var response = GetResponse<RefreshTokenResponse>(request);
                // A null response from an empty body makes this access throw, and the catch below
                // reports it.
                if (string.IsNullOrEmpty(response.AccessToken))
                {
                    newToken = string.Empty;
                    expiration = TimeSpan.Zero;
                    error = "Can't obtain a new token";
                    return false;
                }

                newToken = response.RefreshToken;
                expiration = TimeSpan.FromSeconds(response.ExpiresInSeconds);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Okta token refresh failed: {0}", ex.Message);
                mLog.DebugFormat(ex.StackTrace);
                error = ex.Message;
                newToken = string.Empty;
                expiration = TimeSpan.Zero;
                return false;
            }
        }

        /// <summary>
        /// Prefix match, so "sso-okta" and any name starting with it, such as "sso-okta-eu", select
        /// this client. The match is case-sensitive, and a null name throws.
        /// </summary>
        public bool IsProviderApplicable(string ssoProvider)
        {
            return ssoProvider.StartsWith(LOGIN_PROVIDER_SSO_OKTA);
        }

        private static bool IsSsoConfigurationValid(SsoConfiguration ssoConfiguration)
        {
            return !string.IsNullOrEmpty(ssoConfiguration.ClientId) && !string.IsNullOrEmpty(ssoConfiguration.ClientSecret) &&
                !string.IsNullOrEmpty(ssoConfiguration.RefreshTokenUrl) && !string.IsNullOrEmpty(ssoConfiguration.ApiUrl) &&
                !string.IsNullOrEmpty(ssoConfiguration.RedirectUri);
        }

        public string GetProviderName()
        {
            return LOGIN_PROVIDER_SSO_OKTA;
        }

        /// <summary>
        /// Works the same way as GetHttpResponse.Get: error replies that carry a response are
        /// deserialized, and failures with no response are rethrown.
        /// </summary>
        private static T GetResponse<T>(HttpWebRequest request)
        {
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    return ReadResponse<T>(response);
                }
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                    throw;

                using (WebResponse response = ex.Response)
                {
                    return ReadResponse<T>(response);
                }
            }
        }

        /// <summary>
        /// An empty body returns default(T), which is null here.
        /// </summary>
        private static T ReadResponse<T>(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                var output = reader.ReadToEnd();

                if (string.IsNullOrEmpty(output))
                    return default(T);

                return JsonConvert.DeserializeObject<T>(output);
            }
        }

        /// <summary>
        /// Has only success fields, so an error body deserializes with AccessToken null and the
        /// error text stays the fixed message.
        /// </summary>
        public class RefreshTokenResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken;

            [JsonProperty("token_type")]
            public string TokenType;

            [JsonProperty("expires_in")]
            public int ExpiresInSeconds;

            [JsonProperty("refresh_token")]
            public string RefreshToken;
        }

        private static readonly ILog mLog = LogManager.GetLogger("OktaApiClient");
    }
}
