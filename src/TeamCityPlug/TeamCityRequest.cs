/*
 * Sends one XML request to TeamCity with Basic authentication and returns the response body as
 * text, throwing on any non-success status. GetAuthToken builds the token that SendAsync expects.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace TeamCityPlug
{
    /// <summary>
    /// Authenticated XML requests to the TeamCity REST API ("app/rest/...").
    /// </summary>
    internal static class TeamCityRequest
    {
        internal static string GetAuthToken(string user, string password)
        {
            // Builds Basic credentials as the base64 of "user:password" in UTF-8; user "ci" with
            // password "pw" gives "Y2k6cHc=".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        /// <summary>
        /// An error status throws with the status and the body TeamCity sent.
        /// </summary>
        internal static async Task<string> SendAsync(
            HttpMethod method, Uri baseUri, string endpoint, string authToken,
            string xmlBody, HttpClient httpClient)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, new Uri(baseUri, endpoint)))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", authToken);
                // Asks for XML because TeamCityBuild parses every answer with XElement.
                request.Headers.Accept.ParseAdd("application/xml");

                if (xmlBody != null)
                    request.Content = new StringContent(xmlBody, Encoding.UTF8, "application/xml");

                using (HttpResponseMessage response = await httpClient.SendAsync(request))
                {
                    string content = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                        throw new Exception(string.Format(
                            "TeamCity answered {0} ({1}) to {2} {3}: {4}",
                            (int)response.StatusCode, response.StatusCode,
                            method, request.RequestUri, content));

                    return content;
                }
            }
        }
    }
}
