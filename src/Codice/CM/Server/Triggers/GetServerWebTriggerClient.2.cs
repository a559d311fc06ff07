/*
 * Picks the HTTP client that delivers a web trigger by matching the trigger path, with every
 * client sharing one HttpClient. In cloud mode, that HttpClient opens each socket through
 * ConnectToAllowedAddress, using the allowed internal networks. Otherwise it is a default
 * HttpClient. Get tests Slack, Discord, email and untyped triggers in that order and throws
 * NotSupportedException when none match. Dispose releases the shared HttpClient, so none of the
 * four clients can be used after it.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;

using Codice.CM.Server.Net;
using Codice.CM.Triggers;

using Codice.Utils.Buffers;

namespace Codice.CM.Server.Triggers
{
    internal class GetServerWebTriggerClient : IGetWebTriggerClient, IDisposable
    {
        internal GetServerWebTriggerClient(
            bool bIsCloud,
            AllowedInternalNetworks allowedInternalNetworks)
        {
            mHttpClient = bIsCloud ?
                BuildCloudHttpClient(allowedInternalNetworks) :
                new HttpClient();

            // The Slack, Discord and email clients get the fixed five-second timeout, while the
            // untyped client instead gets a buffer pool and a retry delay function.
            mSlackWebTriggerClient = new SlackWebTriggerClient(
                mHttpClient,
                NOTIFICATIONS_TIMEOUT);

            mDiscordWebTriggerClient = new DiscordWebTriggerClient(
                mHttpClient,
                NOTIFICATIONS_TIMEOUT);

            mEmailWebTriggerClient = new EmailWebTriggerClient(
                mHttpClient,
                NOTIFICATIONS_TIMEOUT);

            // The retry delay grows as 3 to the power of the attempt: attempt 0 waits 1 second,
            // attempt 1 waits 3 seconds and attempt 2 waits 9 seconds.
            mWebTriggerClient = new WebTriggerClient(
                mHttpClient,
                FlexibleBufferPool.Shared,
                attempt => TimeSpan.FromSeconds(Math.Pow(3, attempt)));
        }

        void IDisposable.Dispose()
        {
            mHttpClient.Dispose();
        }

        IWebTriggerClient IGetWebTriggerClient.Get(string triggerPath)
        {
            // The first matching check wins, so a path that more than one predicate accepts goes
            // to the earliest client in this order.
            if (TriggerProcess.IsSlackWebTrigger(triggerPath))
                return mSlackWebTriggerClient;

            if (TriggerProcess.IsDiscordWebTrigger(triggerPath))
                return mDiscordWebTriggerClient;

            if (TriggerProcess.IsEmailWebTrigger(triggerPath))
                return mEmailWebTriggerClient;

            if (TriggerProcess.IsUntypedWebTrigger(triggerPath))
                return mWebTriggerClient;

            throw new NotSupportedException("The web trigger type is not supported");
        }

        static HttpClient BuildCloudHttpClient(
            AllowedInternalNetworks allowedInternalNetworks)
        {
            // ConnectCallback replaces the handler's own connection step, so every connection this
            // HttpClient opens goes through ConnectToAllowedAddress with the given allowed
            // networks.
            var handler = new SocketsHttpHandler
            {
                ConnectCallback = (context, ct) =>
                    ConnectToAllowedAddress.ConnectAsync(context, allowedInternalNetworks, ct)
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
