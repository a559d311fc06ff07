/*
 * Calls a Unity web API over HTTP to check credentials and tokens. Login posts a JSON user name
 * and password and succeeds when the reply carries a non-empty access token. ValidateToken sends a
 * GET with a caller-supplied Authorization header and succeeds when the reply carries an email.
 * Both hand the request to GetHttpResponse.Get, which also deserializes error bodies, so a
 * rejected call usually yields an object with Message and Code rather than an exception. Failures
 * come back as false plus text in the out error; exceptions raised while waiting for the reply are
 * logged and also turned into false.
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
    internal class AncientAncientUnityIdApi :
        IAncientUnityIdApi
    {
        /// <summary>
        /// JSON body for the login POST; serialized with the JsonProperty names, so UserName goes
        /// out as "username".
        /// </summary>
        public class LoginRequest
        {
            [JsonProperty("username")]
            public string UserName;
            [JsonProperty("password")]
            public string Password;
            /// <summary>
            /// Every request sends grant_type "password" unless a caller overrides the field.
            /// </summary>
            [JsonProperty("grant_type")]
            public string GrantType = DefaultGrantType;

            private const string DefaultGrantType = "password";
        }

        /// <summary>
        /// Holds both outcomes: AccessToken on success, or Message and Code when the service
        /// answers with an error body.
        /// </summary>
        public class LoginResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken;

            [JsonProperty("refresh_token")]
            public string RefreshToken;

            [JsonProperty("expires_in")]
            public int ExpiresIn;

            [JsonProperty("message")]
            public string Message;

            [JsonProperty("code")]
            public string Code;
        }

        /// <summary>
        /// Profile returned by the users/me endpoint; of its fields only Email, Message and Code
        /// are read here.
        /// </summary>
        public class UnityUserInfo
        {
            [JsonProperty("foreign_key")]
            public string UserId;

            [JsonProperty("name")]
            public string Name;

            [JsonProperty("email")]
            public string Email;

            [JsonProperty("primary_org")]
            public string Organization;

            [JsonProperty("identifier")]
            public string Identifier;

            [JsonProperty("created_at")]
            public DateTime CreatedAt;

            [JsonProperty("message")]
            public string Message;

            [JsonProperty("code")]
            public string Code;
        }

        bool IAncientUnityIdApi.Login(
            string email,
            string passwd,
            out string error)
        {
            var endpoint = new Uri(@"https://api.unity.com/v1/core/api/login");
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json";

            var loginRequest = new LoginRequest {
                UserName = email,
                Password = passwd,
            };

            var serializedLoginRequest = JsonConvert.SerializeObject(loginRequest);

            byte[] data = Encoding.UTF8.GetBytes(serializedLoginRequest);
            request.ContentLength = data.Length;
            // The body is written before the try, so a failure to open or write the request stream
            // reaches the caller as an exception instead of a false result.
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            // Cleared up front so the success path leaves error empty.
            error = string.Empty;

            try
            {
                var response = GetHttpResponse.Get<LoginResponse>(request);
                // If Get returned null because the reply body was empty, reading AccessToken
                // throws and the catch below reports it.
                if (!string.IsNullOrEmpty(response.AccessToken))
                {
                    return true;
                }

                // Error text is "Message (Code)", e.g. a message m and code c give "m (c)"; null
                // parts appear as empty text.
                error = string.Format("{0} ({1})",
                           response.Message, response.Code);
                return false;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Login to unity failed: {0}", ex.Message);
                mLog.DebugFormat(ex.StackTrace);
                error = ex.Message;
                return false;
            }
        }

        bool IAncientUnityIdApi.ValidateToken(string authHeaderValue, out string error)
        {
            var endpoint = new Uri(@"https://api.unity.com/v1/core/api/users/me");
            var request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "GET";
            request.ContentType = "application/json";
            // The header value is passed as given, so the caller must include any scheme prefix it
            // needs.
            request.Headers.Add("Authorization", authHeaderValue);

            error = string.Empty;

            try
            {
                var response = GetHttpResponse.Get<UnityUserInfo>(request);
                // A non-empty Email is the only success test; Message and Code are used otherwise.
                if (!string.IsNullOrEmpty(response.Email))
                {
                    return true;
                }

                error = string.Format("{0} ({1})",
                           response.Message, response.Code);
                return false;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Token validation failed: {0}", ex.Message);
                mLog.DebugFormat(ex.StackTrace);
                error = ex.Message;
                return false;
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("UnityAncientApiClient");
    }
}
