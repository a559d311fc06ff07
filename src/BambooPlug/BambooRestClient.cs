/*
 * Wraps Bamboo REST calls: it builds a base64 credential token from a user and password, then
 * sends GET or POST requests through BambooRequest's retry helper and returns the response as a
 * string.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using BambooPlug;

namespace BambooPlug
{
    internal static class BambooRestClient
    {
        internal static string GetAuthToken(string user, string password)
        {
            // ASCII encoding turns any non-ASCII character into '?'. For user "a" and password
            // "b", the bytes of "a:b" give the token "YTpi".
            byte[] authBytes = Encoding.ASCII.GetBytes(user + ":" + password);

            return Convert.ToBase64String(authBytes);
        }

        internal static async Task<string> GetAsync(
            Uri baseUri,
            string endpoint,
            string authToken,
            HttpClient httpClient
            )
        {
            // The request is passed as a lambda, so it is built only when the retry helper invokes
            // it.
            string result = await BambooRequest.GetWithRetriesAsync(
                () => BambooRequest.CreateXmlAuthenticatedRequest(
                    baseUri, endpoint, authToken), endpoint, httpClient
            );

            return result;
        }

        internal static async Task<string> PostAsync(
            Uri baseUri,
            string endpoint,
            string authToken,
            string xmlBody,
            HttpClient httpClient
            )
        {
            // Same pattern as GetAsync, with the XML body carried into each created request.
            string result = await BambooRequest.GetWithRetriesAsync(
                () => BambooRequest.CreateXmlPostRequest(
                    baseUri, endpoint, authToken, xmlBody), endpoint, httpClient
            );

            return result;
        }
    }
}
