/*
 * Sends Slack messages. Notify walks the recipient list, parses each entry into a SlackId, gets
 * its id from SlackChannel or SlackUser using the shared SlackCache, and posts one
 * chat.postMessage per recipient. ListAsync pages through Web API list methods for the cache. Both
 * go through CallAsync, which adds the bearer token, sends over one shared HttpClient and turns
 * Slack's failures into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SlackPlug
{
    /// <summary>
    /// Posts a text to each recipient through the Slack Web API (chat.postMessage). A user gets
    /// it as a direct message from the bot.
    /// </summary>
    internal static class SlackNotification
    {
        /// <summary>
        /// The Web API address; every call is made relative to it.
        /// </summary>
        internal static Uri ApiBaseUri = new Uri("https://slack.com/api/");

        internal static async Task Notify(
            string text,
            List<string> recipients,
            SlackCache cache,
            string slackToken)
        {
            if (recipients == null)
                return;

            // Recipients are handled one after another, so an exception from a lookup or a post
            // ends the loop and later recipients get nothing.
            foreach (string recipient in recipients)
            {
                if (string.IsNullOrWhiteSpace(recipient))
                    continue;

                SlackId slackId = SlackId.Parse(recipient);

                string channel = slackId.Attrs.IsChannel
                    ? await SlackChannel.GetId(slackId, cache)
                    : await SlackUser.GetId(slackId, cache);

                // JsonConvert escapes quotes and line breaks in the text, so any message text
                // yields a valid JSON body.
                string body = JsonConvert.SerializeObject(
                    new Dictionary<string, string> { { "channel", channel }, { "text", text } });

                await CallAsync(HttpMethod.Post, "chat.postMessage", body, slackToken);
            }
        }

        /// <summary>
        /// Reads every page of a list method, following the response's next cursor.
        /// </summary>
        internal static async Task<List<JObject>> ListAsync(
            string method, string listField, string slackToken)
        {
            List<JObject> result = new List<JObject>();
            string cursor = null;

            do
            {
                // The method string already holds a query, so the cursor is joined with "&" and
                // escaped so that characters such as "=" in it don't break the query.
                string call = string.IsNullOrEmpty(cursor)
                    ? method
                    : method + "&cursor=" + Uri.EscapeDataString(cursor);

                JObject response = await CallAsync(HttpMethod.Get, call, null, slackToken);

                if (response[listField] is JArray items)
                {
                    foreach (JToken item in items)
                        result.Add((JObject)item);
                }

                // A missing response_metadata or an empty next_cursor ends the loop; a list that
                // fits in one page of 200 takes a single call when Slack returns an empty cursor.
                cursor = (string)response["response_metadata"]?["next_cursor"];
            }
            while (!string.IsNullOrEmpty(cursor));

            return result;
        }

        /// <summary>
        /// Slack reports failures in the body's "ok" and "error" fields; both an error status and
        /// ok=false throw.
        /// </summary>
        static async Task<JObject> CallAsync(
            HttpMethod httpMethod, string method, string jsonBody, string slackToken)
        {
            // The method is resolved relative to ApiBaseUri, which keeps the "api/" segment only
            // because the base ends in "/".
            using (HttpRequestMessage request =
                new HttpRequestMessage(httpMethod, new Uri(ApiBaseUri, method)))
            {
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", slackToken);

                if (jsonBody != null)
                    request.Content = new StringContent(
                        jsonBody, Encoding.UTF8, "application/json");

                using (HttpResponseMessage response = await mHttpClient.SendAsync(request))
                {
                    // The body is read before the status check so that the HTTP error message can
                    // include Slack's answer.
                    string content = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                        throw new Exception(string.Format(
                            "Slack answered {0} to {1}: {2}",
                            (int)response.StatusCode, method, content));

                    JObject result = JObject.Parse(content);

                    // A body without "ok" reads as null, not false, and is returned as a success;
                    // a body that is not JSON makes JObject.Parse throw.
                    if ((bool?)result["ok"] == false)
                        throw new Exception(string.Format(
                            "Slack refused {0}: {1}", method, (string)result["error"]));

                    return result;
                }
            }
        }

        /// <summary>
        /// A single client is reused for every call made by this class.
        /// </summary>
        static readonly HttpClient mHttpClient = new HttpClient();
    }
}
