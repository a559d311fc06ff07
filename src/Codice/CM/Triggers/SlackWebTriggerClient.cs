/*
 * Sends a trigger notification to Slack. The trigger URI is split into an endpoint, a channel id
 * and a bearer token, and a title and at most one attachment are built from the
 * HumanReadableMessage. Everything is posted as one JSON object, with the environment variables as
 * extra top-level keys. The HTTP call is synchronous and bounded by the timeout given at
 * construction, and a non-success status becomes an exception carrying the response body.
 * SlackAttachment is the serialized shape of each attachment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Codice.CM.Triggers {

    /// <summary>
    /// The HttpClient comes from the caller and is never disposed here; each call creates and
    /// disposes its own request, response and cancellation source.
    /// </summary>
    internal class SlackWebTriggerClient : IWebTriggerClient {
        private readonly HttpClient mHttpClient;
        private readonly TimeSpan mTimeout;

        private const string CHANNEL_KEY = "channel";
        private const string TEXT_KEY = "text";
        private const string ATTACHMENTS_KEY = "attachments";
        private const int MAX_MESSAGE_SIZE = 4000;

        private const string NEW = "New";
        private const string NEXT = "Next";
        private const string COLOR = "#0096B9";

        internal SlackWebTriggerClient(HttpClient httpClient, TimeSpan timeout) {
            this.mHttpClient = httpClient;
            this.mTimeout = timeout;
        }

        void IWebTriggerClient.ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string,string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            Common.HumanReadableMessage humanReadableMessage) {

            // The last two path segments are the channel and the token. For "base/api/post/CH/TK",
            // token is "TK", channelId is "CH" and endPointUri is "base/api/post".
            int lastIndexOfSlash = uri.LastIndexOf('/');
            int secondIndexOfSlash = uri.LastIndexOf('/', lastIndexOfSlash - 1);
            string token = uri.Substring(lastIndexOfSlash + 1);
            string channelId = uri.Substring(secondIndexOfSlash + 1, lastIndexOfSlash - secondIndexOfSlash - 1);
            string endPointUri = uri.Substring(0, secondIndexOfSlash);
            // After-action messages use the linked "New" key as the title key, and all others use
            // "Next".
            string body = GetSerializedData(environmentVariables,
                                            channelId,
                                            FormatWebTriggerMessage.GetTitle(humanReadableMessage,
                                                                             humanReadableMessage.IsAfterAction ? GetNewKey(humanReadableMessage) : NEXT,
                                                                             MAX_MESSAGE_SIZE),
                                            GetAttachments(humanReadableMessage));

            // The CancellationTokenSource starts counting at construction, so the timeout covers
            // only the send, which happens right after.
            using (HttpRequestMessage request = BuildRequest(endPointUri, token, body))
            using (CancellationTokenSource cts = new CancellationTokenSource(this.mTimeout))
            using (HttpResponseMessage response = this.mHttpClient.Send(request, cts.Token)) {
                if(response.IsSuccessStatusCode) {
                    return;
                }

                // The response body becomes the exception message, which ExecuteWebTrigger logs
                // and wraps in a trigger exception.
                throw new Exception(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// Produces Slack link markup "&lt;link|New&gt;" when a PlasticLink exists, and the plain
        /// word otherwise.
        /// </summary>
        private static string GetNewKey(Common.HumanReadableMessage humanReadableMessage) {
            if (!humanReadableMessage.IsAfterAction ||
                string.IsNullOrEmpty(humanReadableMessage.PlasticLink)) {
                return NEW;
            }

            return $"<{humanReadableMessage.PlasticLink}|{NEW}>";
        }

        private static List<SlackAttachment> GetAttachments(Common.HumanReadableMessage humanReadableMessage) {
            // An action with no entry in MessageDetailsList sends an empty attachments array.
            if (!FormatWebTriggerMessage.MessageDetailsList.TryGetValue(humanReadableMessage.Action, out TriggersMessageDetails details)) {
                return new List<SlackAttachment>();
            }

            string footer = humanReadableMessage.Repository + "@" + humanReadableMessage.Server;
            SlackAttachment attachment = new SlackAttachment {
                AuthorName = humanReadableMessage.Author,
                Color = COLOR,
                Footer = footer.Length == 1 ? string.Empty : footer,
                Text = FormatWebTriggerMessage.GetDescription(humanReadableMessage, details)
            };

            return new List<SlackAttachment> { attachment };
        }

        /// <summary>
        /// On success the caller owns the request and must dispose it. If adding a header or
        /// content throws, the request is disposed here before rethrowing.
        /// </summary>
        private static HttpRequestMessage BuildRequest(string endPointUri, string token, string body) {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(endPointUri));

            try {
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                request.Content = new StringContent(body, Encoding.UTF8);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                return request;
            } catch {
                request.Dispose();
                throw;
            }
        }

        private static string GetSerializedData(
            Dictionary<string, string> environment,
            string channelId,
            string textMessage,
            List<SlackAttachment> attachments
        ) {
            // Every environment variable becomes a top-level JSON key. These keys are copied first
            // so that channel, text and attachments overwrite any variable with the same name.
            Dictionary<string, object> data = environment.ToDictionary(
                static pair => pair.Key,
                static pair => (object)pair.Value);

            data[CHANNEL_KEY] = channelId;
            data[TEXT_KEY] = textMessage;
            data[ATTACHMENTS_KEY] = attachments;

            return JsonConvert.SerializeObject(data);
        }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class SlackAttachment {
        [JsonProperty("color")]
        public string Color { get; set; }
        
        [JsonProperty("author_name")]
        public string AuthorName { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("footer")]
        public string Footer { get; set; }

        /// <summary>
        /// GetAttachments never sets this, so it is serialized as 0.
        /// </summary>
        [JsonProperty("ts")]
        public long TimeStamp { get; set; }
    }
}
