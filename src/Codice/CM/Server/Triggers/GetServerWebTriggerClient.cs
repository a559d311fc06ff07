/*
 * Selects the web trigger client for a trigger path. All four clients share one HttpClient, which
 * this instance owns and disposes. In cloud mode that shared client sends every connection through
 * ConnectToAllowedAddress.ConnectAsync, together with the allowed internal networks passed at
 * construction. The Slack, Discord and email clients get a five-second timeout. The untyped client
 * instead gets the shared buffer pool and a retry delay that grows with each attempt.
 */
using System;
using System.Net.Http;
using System.Threading;

using Codice.CM.Triggers;
using Codice.CM.Server.Net;

namespace Codice.CM.Server.Triggers
{
    internal class GetServerWebTriggerClient : IGetWebTriggerClient, IDisposable
    {
        internal GetServerWebTriggerClient(bool bIsCloud, AllowedInternalNetworks allowedInternalNetworks)
        {
            mHttpClient = bIsCloud ? BuildCloudHttpClient(allowedInternalNetworks) : new HttpClient();

            mSlackWebTriggerClient = new SlackWebTriggerClient(mHttpClient, NOTIFICATIONS_TIMEOUT);
            mDiscordWebTriggerClient = new DiscordWebTriggerClient(mHttpClient, NOTIFICATIONS_TIMEOUT);
            mEmailWebTriggerClient = new EmailWebTriggerClient(mHttpClient, NOTIFICATIONS_TIMEOUT);
            mWebTriggerClient = new WebTriggerClient(
                mHttpClient,
                Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                delegate(int attempt)
                {
                    // The delay is three to the power of the attempt: attempt 1 waits 3 s, attempt
                    // 2 waits 9 s and attempt 3 waits 27 s.
                    return TimeSpan.FromSeconds(Math.Pow(3, attempt));
                });
        }

        void IDisposable.Dispose()
        {
            // Disposing the shared client leaves every client returned by Get unusable, because
            // they all hold it.
            mHttpClient.Dispose();
        }

        IWebTriggerClient IGetWebTriggerClient.Get(string triggerPath)
        {
            // The checks run in this order, so a path that matches several predicates gets the
            // earliest matching client.
            if (TriggerProcess.IsSlackWebTrigger(triggerPath))
                return mSlackWebTriggerClient;

            if (TriggerProcess.IsDiscordWebTrigger(triggerPath))
                return mDiscordWebTriggerClient;

            if (TriggerProcess.IsEmailWebTrigger(triggerPath))
                return mEmailWebTriggerClient;

            if (TriggerProcess.IsUntypedWebTrigger(triggerPath))
                return mWebTriggerClient;

            // A path that matches none of the four trigger types cannot be served.
            throw new NotSupportedException("The web trigger type is not supported");
        }

        static HttpClient BuildCloudHttpClient(AllowedInternalNetworks allowedInternalNetworks)
        {
            SocketsHttpHandler handler = new SocketsHttpHandler();
            // The callback replaces the handler's default socket connect for every request made
            // through this client.
            handler.ConnectCallback = delegate(
                SocketsHttpConnectionContext context,
                CancellationToken ct)
            {
                return ConnectToAllowedAddress.ConnectAsync(context, allowedInternalNetworks, ct);
            };

            return new HttpClient(handler);
        }

        readonly HttpClient mHttpClient;
        readonly IWebTriggerClient mSlackWebTriggerClient;
        readonly IWebTriggerClient mDiscordWebTriggerClient;
        readonly IWebTriggerClient mEmailWebTriggerClient;
        readonly IWebTriggerClient mWebTriggerClient;

        static readonly TimeSpan NOTIFICATIONS_TIMEOUT = TimeSpan.FromSeconds(5);
    }
}
