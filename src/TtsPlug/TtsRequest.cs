/*
 * Sends one HTTP request to the configured task tracking system and returns the response body as
 * text, throwing when the status is not a success. Every call shares one static HttpClient. The
 * URL and the Basic credentials are set on each request message, so nothing from one call stays on
 * the client.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace TtsPlug
{
    /// <summary>
    /// Requests to the task tracking system, with Basic authentication. An error status throws.
    /// </summary>
    internal static class TtsRequest
    {
        internal static async Task<string> SendAsync(
            HttpMethod method, Config config, string path, HttpContent content)
        {
            // Url is trimmed of all trailing slashes before joining, so a Url ending in one or
            // more slashes still gets exactly one slash before path.
            using (HttpRequestMessage request = new HttpRequestMessage(
                method, new Uri(config.Url.TrimEnd('/') + "/" + path)))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(config.User + ":" + config.Password)));
                // Disposing the request at the end of the using block also disposes this content,
                // so each call needs its own content object.
                request.Content = content;

                using (HttpResponseMessage response = await mHttpClient.SendAsync(request))
                {
                    // The body is read before the status check so that a failure message can quote
                    // what the server answered.
                    string body = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                        throw new Exception(string.Format(
                            "The task tracking system answered {0} to {1} {2}: {3}",
                            (int)response.StatusCode, method, request.RequestUri, body));

                    return body;
                }
            }
        }

        static readonly HttpClient mHttpClient = new HttpClient();
    }
}
