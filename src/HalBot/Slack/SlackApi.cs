/*
 * Wraps two Slack Web API calls around an HttpClient supplied by the caller. Each call builds a
 * POST request with a Bearer token, sends it, reads the body as a string and deserializes it into
 * a response model. OpenApplicationConnection sends no body and takes the app-level token.
 * PostMessage sends a JSON PostMessageRequest with the bot token. The HTTP status code is not
 * checked, so callers read Ok and Error from the model.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace HalBot.Slack
{
    internal class SlackApi
    {
        readonly HttpClient mHttpClient;

        internal SlackApi(HttpClient httpClient)
        {
            mHttpClient = httpClient;
        }

        internal async Task<OpenApplicationConnectionResponse> OpenApplicationConnection(
            string appToken)
        {
            HttpRequestMessage httpRequestMessage = BuildRequest(
                HttpMethod.Post,
                appToken,
                ApiUris.OpenApplicationConnection);

            HttpResponseMessage httpResponseMessage = await mHttpClient.SendAsync(httpRequestMessage);

            string responseContent = await httpResponseMessage.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<OpenApplicationConnectionResponse>(responseContent);
        }

        internal async Task<PostMessageResponse> PostMessage(
            string botToken, string channel, string text)
        {
            PostMessageRequest request = new PostMessageRequest
            {
                Channel = channel,
                Text = text,
            };

            HttpRequestMessage httpRequestMessage = BuildRequestWithJsonContent(
                HttpMethod.Post, botToken, ApiUris.PostMessage, request);

            HttpResponseMessage httpResponseMessage = await mHttpClient.SendAsync(httpRequestMessage);

            string responseContent = await httpResponseMessage.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<PostMessageResponse>(responseContent);
        }

        static HttpRequestMessage BuildRequest(
            HttpMethod method, string bearerToken, Uri endpoint)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(method, endpoint);

            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", bearerToken);

            return httpRequestMessage;
        }

        static HttpRequestMessage BuildRequestWithJsonContent(
            HttpMethod httpMethod, string bearerToken, Uri endpoint, object content)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(httpMethod, endpoint);

            // StringContent comes with its own text/plain content type, which the next line
            // replaces with application/json.
            httpRequestMessage.Content = new StringContent(
                JsonConvert.SerializeObject(content));
            httpRequestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", bearerToken);

            return httpRequestMessage;
        }

        internal static class ApiUris
        {
            /// <summary>
            /// Base is a settable static field, while the two endpoints are expression-bodied
            /// properties that build a new Uri on each read and so follow any change to Base; the
            /// leading "/" in each relative path replaces whatever path Base has.
            /// </summary>
            internal static Uri Base = new Uri("https://slack.com");
            internal static Uri OpenApplicationConnection => new Uri(Base, "/api/apps.connections.open");
            internal static Uri PostMessage => new Uri(Base, "/api/chat.postMessage");
        }
    }
}
