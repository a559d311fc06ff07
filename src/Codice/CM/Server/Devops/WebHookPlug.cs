/*
 * Sends notification text and recipients to a webhook url through the WebHookPlug library. Unlike
 * the semaphore-based plugs, it is throttled by a DevOpsThrottle, whose wait takes the operation
 * name.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Codice.CM.Server.Devops;

namespace Codice.CM.Server.Devops
{
    internal class WebHookPlug : INotifierPlug
    {
        private readonly string mWebHookUrl;
        private readonly DevOpsThrottle mPlugOperationsDevOpsThrottle;

        internal static WebHookPlug Build(
            string webHookUrl,
            DevOpsThrottle plugOperationsDevOpsThrottle)
        {
            return new WebHookPlug(
                webHookUrl,
                plugOperationsDevOpsThrottle);
        }

        private WebHookPlug(
            string webHookUrl,
            DevOpsThrottle plugOperationsDevOpsThrottle)
        {
            mWebHookUrl = webHookUrl;
            mPlugOperationsDevOpsThrottle = plugOperationsDevOpsThrottle;
        }

        async Task INotifierPlug.NotifyMessage(string text, List<string> recipients)
        {
            // nameof passes the literal NotifyMessage to the throttle; the slot is released in the
            // finally block even if sending throws.
            await mPlugOperationsDevOpsThrottle.WaitAsync(nameof(INotifierPlug.NotifyMessage));

            try
            {
                // Text and recipients are set as given, with no checks for empty or null values.
                global::WebHookPlug.NotificationMessage msg = new global::WebHookPlug.NotificationMessage ();

                msg.Message = text;
                msg.Recipients = recipients;

                await global::WebHookPlug.WebHookNotification.SendMessage(mWebHookUrl, msg);
            }
            finally
            {
                mPlugOperationsDevOpsThrottle.Release();
            }
        }
    }
}
