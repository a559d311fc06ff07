/*
 * Fetches the Unity user's profile by sending the caller's Unity token as a bearer credential to a
 * "users/me" endpoint under a configured base URL. The constructor builds the endpoint once. Get
 * sends a blocking request and deserializes the JSON body. It turns every failure (a non-success
 * status, a missing email or an exception) into a logged message and a null result, so callers
 * only check for null.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

using Codice.LogWrapper;

using static Codice.CM.Server.CloudProvider.CloudProvider;

namespace Codice.CM.Server.CloudProvider
{
    internal class UnityServicesUserApiClient : IGetUnityUserInfo
    {
        internal UnityServicesUserApiClient(string baseUrl, HttpClient httpClient)
        {
            mUrl = baseUrl.TrimEnd('/') + "/api/unity/legacy/v1/users/me";
            mHttpClient = httpClient;
        }

        UnityUserInfoResult IGetUnityUserInfo.Get(string unityToken)
        {
            try
            {
                using HttpRequestMessage request = new(HttpMethod.Get, mUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", unityToken);
                using HttpResponseMessage response = mHttpClient.Send(request);

                if (!response.IsSuccessStatusCode)
                {
                    mLog.WarnFormat(
                        "Request to get the Unity user info returned status {0}",
                        (int)response.StatusCode);
                    return null;
                }

                string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                UnityUserInfoResult userInfo = JsonSerializer.Deserialize<UnityUserInfoResult>(content);
                // A body without an email counts as failure, so a non-null result always carries
                // an email.
                if (userInfo == null || string.IsNullOrEmpty(userInfo.Email))
                {
                    mLog.Warn("The Unity user info response did not contain an email");
                    return null;
                }

                return userInfo;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot get the Unity user info: {0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
                return null;
            }
        }

        private readonly HttpClient mHttpClient;
        private readonly string mUrl;

        private static readonly ILog mLog = LogManager.GetLogger("CloudProvider");
    }
}
