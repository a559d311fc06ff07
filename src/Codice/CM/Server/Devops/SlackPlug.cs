/*
 * Sends notification messages through the SlackPlug library, limiting concurrency with a semaphore
 * supplied by the caller. Build parses the configuration text to get the token, which is used both
 * to create the library's cache and on each send.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using log4net;
using Codice.LogWrapper;
using Codice.CM.Server.Devops;
using System.Collections.Generic;

namespace Codice.CM.Server.Devops
{
    class SlackPlug : INotifierPlug
    {
        private readonly string mSlackToken;
        private readonly global::SlackPlug.SlackCache mSlackCache;
        private readonly SemaphoreSlim mPlugOperationsThrottle;

        private SlackPlug(
            string slackToken,
            SemaphoreSlim plugOperationsThrottle)
        {
            mSlackToken = slackToken;
            // One cache per plug instance, built with the same token and throttle.
            mSlackCache = new global::SlackPlug.SlackCache(slackToken, plugOperationsThrottle);
            mPlugOperationsThrottle = plugOperationsThrottle;
        }

        public static SlackPlug Build(
            string configuration,
            SemaphoreSlim plugOperationsThrottle)
        {
            var config = global::SlackPlug.ParseConfig.Parse(configuration);

            return new SlackPlug(
                config.SlackToken,
                plugOperationsThrottle);
        }

        async Task INotifierPlug.NotifyMessage(
            string text,
            List<string> recipients)
        {
            // Waits with no timeout or cancellation until the throttle has a free slot; the
            // finally block below returns that slot even when sending throws.
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                await global::SlackPlug.SlackNotification.Notify(
                    text,
                    recipients,
                    mSlackCache,
                    mSlackToken);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }
    }
}
