/*
 * Refreshes a token for the "unityid" SSO provider. It parses the provider's JSON SSO
 * configuration, then posts a form-encoded refresh_token grant with client id and secret to the
 * configured RefreshTokenUrl. The JSON reply, including error bodies, is read through
 * GetHttpResponse.Get. On success newToken receives the reply's refresh_token value and expiration
 * its expires_in seconds. A reply without an access token becomes a logged error message built
 * from Message, Code and Details, and exceptions are logged and reported through error.
 * IsProviderApplicable and GetProviderName let a caller select this implementation by provider
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

using Newtonsoft.Json;

using Codice.LogWrapper;
using static Codice.CM.Server.CloudProvider.CloudProvider;

namespace Codice.CM.Server.CloudProvider
{
    internal class GalviLioClient :
        IRefreshTokenApi
    {
        /// <summary>
        /// One type covers both the success fields and the error fields, because Get deserializes
        /// error bodies as well.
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

            [JsonProperty("user")]
            public string User;

            [JsonProperty("display_name")]
            public string DisplayName;

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("code")]
            public string Code { get; set; }

            [JsonProperty("details")]
            public List<DetailsModel> Details { get; set; }

            /// <summary>
            /// Per-field reasons from an error reply; they are only logged, never put in the
            /// returned message.
            /// </summary>
            public class DetailsModel
            {
                [JsonProperty("field")]
                public string Field { get; set; }

                [JsonProperty("reason")]
                public string Reason { get; set; }
            }
        }

        bool IRefreshTokenApi.RefreshToken(
            string ssoConfigurationString,
            string refreshToken,
            out string newToken,
            out TimeSpan expiration,
            out string error)
        {
            // Parse throws when the config is null or lacks client id, secret or refresh URL; this
            // happens before the try, so that exception reaches the caller.
            SsoConfiguration ssoConfiguration = SsoConfiguration.Parse(
                ssoConfigurationString, LOGIN_PROVIDER_UNITYID);

            var endpoint = new Uri(ssoConfiguration.RefreshTokenUrl);
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            // Each value is URL-encoded so characters such as & or = inside a token or secret
            // cannot break the form fields.
            var postData =
                   $"grant_type=refresh_token&refresh_token={WebUtility.UrlEncode(refreshToken)}" +
                   $"&client_id={WebUtility.UrlEncode(ssoConfiguration.ClientId)}" +
                   $"&client_secret={WebUtility.UrlEncode(ssoConfiguration.ClientSecret)}";

            byte[] data = Encoding.UTF8.GetBytes(postData);
            // ContentLength is the UTF-8 byte count, which can exceed the character count for
            // non-ASCII input.
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            error = string.Empty;

            try
            {
                var response = GetHttpResponse.Get<RefreshTokenResponse>(request);
                // Any reply without an access token counts as failure, including a deserialized
                // error body.
                if (string.IsNullOrEmpty(response.AccessToken))
                {
                    newToken = string.Empty;
                    expiration = TimeSpan.Zero;
                    error = BuildRefreshTokenResponseErrorMessage(response);
                    return false;
                }

                newToken = response.RefreshToken;
                // E.g. expires_in 3600 gives a one-hour TimeSpan; a missing expires_in
                // deserializes to 0 and gives TimeSpan.Zero.
                expiration = TimeSpan.FromSeconds(response.ExpiresInSeconds);
                error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unity token refresh failed: {0}", ex.Message);
                mLog.DebugFormat(ex.StackTrace);
                error = ex.Message;
                newToken = string.Empty;
                expiration = TimeSpan.Zero;
                return false;
            }
        }

        /// <summary>
        /// Produces "Can't obtain a new token (Message: m, Code: c)", with "&lt;NONE&gt;" for a
        /// null field, and logs it as an error. Each non-null detail is logged at debug level only,
        /// and null entries are skipped.
        /// </summary>
        static string BuildRefreshTokenResponseErrorMessage(RefreshTokenResponse response)
        {
            if (response == null)
            {
                string noMessageError = "Can't obtain a new token, no response message!";
                mLog.Error(noMessageError);
                return noMessageError;
            }

            string errorMessage = string.Format(
                "Can't obtain a new token (Message: {0}, Code: {1})",
                response.Message != null ? response.Message : "<NONE>",
                response.Code != null ? response.Code : "<NONE>");

            mLog.Error(errorMessage);

            if (response.Details == null || response.Details.Count == 0)
            {
                mLog.Debug(
                    "No details for why the token could not be renewed");
                return errorMessage;
            }

            foreach (RefreshTokenResponse.DetailsModel detail in response.Details)
            {
                if (detail == null)
                    continue;

                mLog.DebugFormat("field: {0}, reason: {1}", detail.Field != null ? detail.Field : "<NONE>",
                    detail.Reason != null ? detail.Reason : "<NONE>");
            }

            return errorMessage;
        }

        /// <summary>
        /// Exact, case-sensitive comparison; a null provider name yields false.
        /// </summary>
        public bool IsProviderApplicable(string ssoProvider)
        {
            return LOGIN_PROVIDER_UNITYID.Equals(ssoProvider);
        }

        public string GetProviderName()
        {
            return LOGIN_PROVIDER_UNITYID;
        }

        public const string LOGIN_PROVIDER_UNITYID = "unityid";
        public const string LOGIN_PROVIDER_OKTA = "sso-okta";
        private static readonly ILog mLog = LogManager.GetLogger("GalviLioClient");
    }
}
