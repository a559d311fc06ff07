/*
 * Checks a user API key with the cloud service and reports the result in the shape of a token
 * refresh. RefreshToken reads the primary cloud key from the server's security configuration and
 * asks the service whether the key is valid. It then reads the JSON reply into
 * UserApiKeyValidResponse and answers success only when the reply has no error and Valid is true.
 * Every failure path sets an empty token and a zero expiration.
 */
using System;

using Newtonsoft.Json;

using Codice.LogWrapper;
using System.Net;

using static Codice.CM.Server.CloudProvider.CloudProvider;

namespace Codice.CM.Server.CloudProvider
{
    /// <summary>
    /// Treats a user API key as a refresh token. The key is checked with the cloud service and, if
    /// valid, handed back unchanged.
    /// </summary>
    public class UserApiKeysApiClient :
        IRefreshTokenApi
    {
        /// <summary>
        /// Used as a prefix by IsProviderApplicable and returned unchanged by GetProviderName.
        /// </summary>
        internal const string LOGIN_PROVIDER_SSO_USERAPIKEYS = "sso-apikey";

        /// <summary>
        /// The configuration argument is never read; the service address and key come from the
        /// server configuration instead.
        /// </summary>
        bool IRefreshTokenApi.RefreshToken(
            string configuration,
            string refreshToken,
            out string newToken,
            out TimeSpan expiration,
            out string error)
        {
            try
            {
                // Uses the primary cloud key. Config errors land in the catch and return false.
                CloudSecurityInfo securityInfo = CloudSecurityInfo.Parse(
                    ServerConf.Get().GetSecurityConfig());

                string requestResult;
                int statusCode;
                string statusDescription;

                // The key is escaped as one path segment, so a key containing "/" or "?" cannot
                // change the route; a null key becomes an empty segment.
                InvokePlasticSCMComRestApiWithSecretKey.Result result =
                    InvokePlasticSCMComRestApiWithSecretKey.TryToInvoke(
                        string.Format("api/cloud/apikeys/{0}/is-valid",
                            Uri.EscapeDataString(refreshToken ?? string.Empty)),
                        securityInfo.Uri,
                        securityInfo.Token,
                        out requestResult,
                        out statusCode,
                        out statusDescription);

                // Only this failure and the error reply below are logged as warnings; an invalid
                // or null reply fails silently.
                if (result == InvokePlasticSCMComRestApiWithSecretKey.Result.UnexpectedStatusCode)
                {
                    error = string.Format("Unexpected status code checking if API Key was valid: [{0}] {1}",
                        statusCode, statusDescription);
                    mLog.Warn(error);
                    newToken = string.Empty;
                    expiration = TimeSpan.Zero;
                    return false;
                }

                // An empty body or "null" deserializes to null and is handled below.
                UserApiKeyValidResponse orgerr = JsonConvert.DeserializeObject<UserApiKeyValidResponse>(requestResult);

                if (orgerr != null && orgerr.Error != null)
                {
                    error = string.Format("Error validating API Key. {0}. {1}.",
                                    orgerr.Error.ErrorCode, orgerr.Error.Message);
                    newToken = string.Empty;
                    expiration = TimeSpan.Zero;
                    mLog.Warn(error);
                    return false;
                }
                else
                {
                    // Set here so the three branches below leave with an empty message, including
                    // a reply that reports the key as not valid.
                    error = string.Empty;
                }

                // A null response fails with an empty error message.
                if (orgerr == null)
                {
                    newToken = string.Empty;
                    expiration = TimeSpan.Zero;
                    return false;
                }
                else if (orgerr.Valid)
                {
                    // The key itself is returned as the new token, so callers keep using the same
                    // key.
                    newToken = refreshToken;
                    // Validity is always reported as a fixed one hour.
                    expiration = TimeSpan.FromHours(1);
                    return true;
                }
                else
                {
                    // A well-formed reply with valid false or omitted ends here, with no error
                    // text.
                    newToken = string.Empty;
                    expiration = TimeSpan.Zero;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The catch also covers configuration parsing and JSON errors. Example: a
                // timed-out request gives "Unable to validate API KEY: <message> (Timeout)".
                error = string.Format("Unable to validate API KEY: {0}",
                    ex.Message);
                WebException webException = ex as WebException;
                if (webException != null)
                {
                    error += string.Format(" ({0})", webException.Status);
                }
                mLog.Error(error);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                newToken = string.Empty;
                expiration = TimeSpan.Zero;
                return false;
            }
        }

        /// <summary>
        /// Example: "sso-apikey-team" matches, while "SSO-APIKEY" does not, since StartsWith here
        /// compares case by case.
        /// </summary>
        bool IRefreshTokenApi.IsProviderApplicable(string ssoProvider)
        {
            // Prefix match on "sso-apikey". A null name throws.
            return ssoProvider.StartsWith(LOGIN_PROVIDER_SSO_USERAPIKEYS);
        }

        string IRefreshTokenApi.GetProviderName()
        {
            return LOGIN_PROVIDER_SSO_USERAPIKEYS;
        }

        /// <summary>
        /// Entries from this class are written under the logger name "OrganizationMembersClient".
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("OrganizationMembersClient");

        /// <summary>
        /// Valid is false when the JSON omits it.
        /// </summary>
        public class UserApiKeyValidResponse
        {
            [JsonProperty("error")]
            public ErrorFields Error { get; set; }

            [JsonProperty("valid")]
            public bool Valid { get; set; }
        }

        /// <summary>
        /// Both fields go into the returned error text; null values format as empty text.
        /// </summary>
        public class ErrorFields
        {
            [JsonProperty("errorCode")]
            public string ErrorCode { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }
    }
}
