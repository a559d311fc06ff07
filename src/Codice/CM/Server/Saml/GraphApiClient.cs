/*
 * Sends authenticated GET requests to the Graph API and deserialises the JSON replies. The
 * constructor derives the versioned base URL, the token scope and the token endpoint inputs from
 * SamlSettings. mToken is the only field that changes, and it starts as null. RunWithRetryAsync
 * sends the request with the current token; on an Unauthorized reply, GetTokenAsync gets a new
 * token through the OAuth client-credentials grant and the request is retried once. Failures are
 * logged and reach the caller as a default result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

using Newtonsoft.Json;

namespace Codice.CM.Server.Saml
{
    public class GraphApiClient
    {
        public GraphApiClient(
            SamlSettings samlSettings,
            HttpClient httpClient)
        {
            mTenantId = samlSettings.GraphApiTenantId;
            mClientId = samlSettings.GraphApiClientId;
            // The stored secret is turned into its clear form once, here, and reused for every
            // token request.
            mClientSecret = CryptoServices.GetClearPassword(
                samlSettings.GraphApiClientSecret);
            mHttpClient = httpClient;
            // For a base URL B, BaseUrl becomes "B/v1.0/" and the token scope becomes
            // "B/.default".
            BaseUrl = samlSettings.GraphApiBaseUrl + "/v1.0/";
            mLoginUrl = samlSettings.GraphApiLoginUrl;
            mScope = samlSettings.GraphApiBaseUrl + "/.default";
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, when the reply is missing or not
        /// OK, or when reading or deserialising throws. The response is disposed in every case.
        /// </summary>
        public async Task<T> RunWithRetryAsync<T>(string uri)
        {
            T graphApiResponse = default(T);

            HttpResponseMessage httpResponse = null;
            try
            {
                httpResponse = await DoRunWithRetryAsync(uri);
                if (httpResponse?.StatusCode == HttpStatusCode.OK)
                {
                    string msg = await httpResponse.Content.ReadAsStringAsync();
                    graphApiResponse = JsonConvert.DeserializeObject<T>(msg);
                }
            }
            catch (Exception e)
            {
                mLog.Error("Could not get Graph API response for Uri=" + uri, e);
            }
            finally
            {
                httpResponse?.Dispose();
            }
            return graphApiResponse;
        }

        async Task<HttpResponseMessage> DoRunWithRetryAsync(string uri)
        {
            // Until a token has been fetched, requests carry a Bearer header with no token, so the
            // first token is requested only after the server answers Unauthorized.
            HttpResponseMessage httpResponse = await SendAuthenticatedRequestAsync(uri);

            // When we receive an unauthorized response, it means the token we are using
            // has expired. So we must request a new token and send the request again.
            if (httpResponse?.StatusCode == HttpStatusCode.Unauthorized)
            {
                bool tokenRetrieved = await GetTokenAsync();
                // If the token request fails, the Unauthorized response is returned as is, and
                // RunWithRetryAsync treats it as no result.
                if (tokenRetrieved)
                    httpResponse = await SendAuthenticatedRequestAsync(uri);
            }

            return httpResponse;
        }

        async Task<HttpResponseMessage> SendAuthenticatedRequestAsync(string uri)
        {
            HttpRequestMessage httpRequest = new HttpRequestMessage(HttpMethod.Get, uri);

            httpRequest.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", mToken);

            string consistencyLevel = "eventual";
            httpRequest.Headers.Add("ConsistencyLevel", consistencyLevel);

            HttpResponseMessage httpResponse = await SendRequestAsync(httpRequest);

            return httpResponse;
        }

        /// <summary>
        /// Disposes the request after sending, whatever the outcome. A send that throws is logged
        /// and becomes a null response, which the callers test with ?.
        /// </summary>
        async Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage httpRequest)
        {
            try
            {
                return await mHttpClient.SendAsync(httpRequest);
            }
            catch (Exception e)
            {
                mLog.Error("Could not execute http request", e);
            }
            finally
            {
                httpRequest?.Dispose();
            }
            return null;
        }

        async Task<bool> GetTokenAsync()
        {
            bool tokenRetrieved = false;

            Dictionary<string, string> content = new Dictionary<string, string>()
            {
                { "client_id", mClientId },
                { "scope", mScope },
                { "client_secret", mClientSecret },
                { "grant_type", "client_credentials" }
            };

            // The token endpoint is the login URL, then the tenant id, then "/oauth2/v2.0/token".
            // The client id, secret and scope are sent as form fields.
            HttpRequestMessage httpRequest =
                new HttpRequestMessage(
                    HttpMethod.Post, mLoginUrl + "/" + mTenantId + "/oauth2/v2.0/token");
            httpRequest.Content = new FormUrlEncodedContent(content);

            HttpResponseMessage httpResponse = await SendRequestAsync(httpRequest);

            if (httpResponse?.StatusCode == HttpStatusCode.OK)
            {
                string msg = await httpResponse.Content.ReadAsStringAsync();
                GraphApiTokenResponse tokenResponse = JsonConvert.DeserializeObject<
                    GraphApiTokenResponse>(msg);

                // A parsed reply replaces mToken even when AccessToken is empty. Only a non-empty
                // token reports success, and the caller skips the retry otherwise.
                if (tokenResponse != null)
                {
                    mToken = tokenResponse.AccessToken;
                    if (!string.IsNullOrEmpty(mToken))
                        tokenRetrieved = true;
                }
            }
            return tokenRetrieved;
        }

        public readonly string BaseUrl;

        /// <summary>
        /// Shared by all requests on this instance and replaced by GetTokenAsync.
        /// </summary>
        string mToken;
        readonly string mTenantId;
        readonly string mClientId;
        readonly string mClientSecret;
        readonly string mLoginUrl;
        readonly string mScope;
        readonly HttpClient mHttpClient;

        static readonly ILog mLog = LogManager.GetLogger("GraphApiClient");
    }
}
