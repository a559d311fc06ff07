/*
 * Sends one NotificationMessage as a UTF-8 JSON POST through a single shared HttpClient; a
 * non-success status throws with the URL, the numeric status and the response body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace WebHookPlug
{
    /// <summary>
    /// Posts the notification as JSON to the web hook URL; an error status throws.
    /// </summary>
    internal static class WebHookNotification
    {
        internal static async Task SendMessage(string webHookUrl, NotificationMessage message)
        {
            using (StringContent content = new StringContent(
                JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await mHttpClient.PostAsync(webHookUrl, content))
            {
                if (response.IsSuccessStatusCode)
                    return;

                // The body is read before the response is disposed, so it can go into the message.
                throw new Exception(string.Format(
                    "The web hook {0} answered {1}: {2}",
                    webHookUrl, (int)response.StatusCode,
                    await response.Content.ReadAsStringAsync()));
            }
        }

        /// <summary>
        /// Every call reuses this client instead of creating one per message.
        /// </summary>
        static readonly HttpClient mHttpClient = new HttpClient();
    }
}
