/*
 * Sends a trigger notification as a JSON POST in the content-and-embeds shape used by Discord
 * webhooks. ExecuteTrigger turns the HumanReadableMessage into a DiscordMessage holding one embed
 * and serializes it with Newtonsoft.Json. It then builds the request, adding Basic authorization
 * when the URI carries user info, and sends it synchronously on the shared HttpClient with a
 * per-call timeout. A non-success status throws an exception that carries the response body.
 * Footer, Embeds and DiscordMessage exist only to give the JSON its lowercase property names.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

using Codice.CM.Common;

using Newtonsoft.Json;

namespace Codice.CM.Triggers
{
    internal class DiscordWebTriggerClient : IWebTriggerClient
    {
        /// <summary>
        /// The HttpClient is supplied by the caller and is not disposed by this class.
        /// </summary>
        internal DiscordWebTriggerClient(
            HttpClient httpClient,
            TimeSpan timeout
            )
        {
            mHttpClient = httpClient;
            mTimeout = timeout;
        }

        void IWebTriggerClient.ExecuteTrigger(
            string uri,
            Dictionary<string, string> environmentVariables,
            Dictionary<string, string> plasticVariables,
            object rawInput,
            List<string> inputLines,
            HumanReadableMessage humanReadableMessage)
        {
            string messageData = GetSerializedData(FormatMessage(humanReadableMessage));
            // The token source cancels after mTimeout, so a slow send throws a cancellation
            // exception to the caller.
            using (HttpRequestMessage request = BuildRequest(uri, messageData))
            using (CancellationTokenSource cts = new CancellationTokenSource(mTimeout))
            using (HttpResponseMessage response = mHttpClient.Send(request, cts.Token))
            {
                if (response.IsSuccessStatusCode)
                    return;

                // The response body is read synchronously and used as the exception message.
                throw new Exception(
                    response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        static HttpRequestMessage BuildRequest(string uri, string body)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(uri));
            try
            {
                if (TryGetBasicAuthorization(request.RequestUri.UserInfo, out string authorization))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", authorization);
                }

                request.Headers.TryAddWithoutValidation("Accept", "text/plain");
                request.Content = new StringContent(body, Encoding.UTF8);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                return request;
            }
            catch
            {
                // The request is disposed here because, when building it fails, it never reaches
                // the caller's using block.
                request.Dispose();
                throw;
            }
        }

        static bool TryGetBasicAuthorization(string userInfo, out string authorization)
        {
            // User info without a colon adds no header; for example, "user" alone is skipped.
            if (string.IsNullOrEmpty(userInfo) || !userInfo.Contains(":"))
            {
                authorization = null;
                return false;
            }

            // The bytes are encoded as ISO-8859-1; for example, "a:b" gives "Basic YTpi".
            authorization = "Basic " + Convert.ToBase64String(
                Encoding.GetEncoding("ISO-8859-1").GetBytes(userInfo));
            return true;
        }

        static DiscordMessage FormatMessage(HumanReadableMessage humanReadableMessage)
        {
            DiscordMessage discordMessage = new DiscordMessage();
            TriggersMessageDetails details = FormatWebTriggerMessage.MessageDetailsList[humanReadableMessage.Action];
            // The title is prefixed "New" after an action and "Next" before it, with
            // MAX_MESSAGE_SIZE passed as the length limit.
            discordMessage.Content = FormatWebTriggerMessage.GetTitle(humanReadableMessage, humanReadableMessage.IsAfterAction ? NEW : NEXT, MAX_MESSAGE_SIZE);

            string repositoryInfo = humanReadableMessage.Repository + "@" + humanReadableMessage.Server;

            Embeds embeds = new Embeds
            {
                Color = COLOR,
                Description = FormatWebTriggerMessage.GetDescription(humanReadableMessage, details),
                Title = humanReadableMessage.Author,
                FooterSection = repositoryInfo.Length == 1 ? null : new Footer
                {
                    Text = repositoryInfo
                }
            };
            discordMessage.Embeds = new List<Embeds> { embeds };

            // The link is added only after the action, only when it isn't empty, and never for a
            // deleted item.
            if (humanReadableMessage.IsAfterAction
                && !string.IsNullOrEmpty(humanReadableMessage.PlasticLink)
                && !details.IsDeleted)
            {
                discordMessage.Embeds[0].Description += "\n <" + humanReadableMessage.PlasticLink + ">";
            }

            return discordMessage;
        }

        static string GetSerializedData(DiscordMessage humanReadableMessage)
        {
            return JsonConvert.SerializeObject(humanReadableMessage);
        }

        readonly HttpClient mHttpClient;
        readonly TimeSpan mTimeout;

        private const int MAX_MESSAGE_SIZE = 2000;
        private const int COLOR = 15234920;
        private const string NEW = "New";
        private const string NEXT = "Next";
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class Footer
    {
        [JsonProperty("text")]
        public string Text { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class Embeds
    {
        [JsonProperty("color")]
        public int Color { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("footer")]
        public Footer FooterSection { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public class DiscordMessage
    {
        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("embeds")]
        public List<Embeds> Embeds { get; set; }
    }    
}
