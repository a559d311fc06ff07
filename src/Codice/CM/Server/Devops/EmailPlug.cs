/*
 * Sends notification text to a list of recipients through the EmailPlug library, using
 * configuration parsed once in Build. Each send holds one slot of a shared semaphore for its whole
 * duration. Before anything is sent, the configured SMTP server is checked against the allowed
 * internal networks, and a blocked host fails with a SocketException carrying AccessDenied.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using EmailPlug;

namespace Codice.CM.Server.Devops
{
    internal class EmailPlug : INotifierPlug
    {
        async Task INotifierPlug.NotifyMessage(
            string text,
            List<string> recipients)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // The check runs inside the try, so the semaphore slot is released even when it
                // throws.
                if (Net.CheckOutboundHost.IsBlocked(mConfig.SmtpServer, mAllowedInternalNetworks))
                    throw new SocketException((int)SocketError.AccessDenied);

                await global::EmailPlug.EmailNotification.Notify(text, recipients, mConfig);
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        /// <summary>
        /// Parsing here means malformed configuration throws when the plug is built, not on its
        /// first message.
        /// </summary>
        internal static EmailPlug Build(
            string configuration,
            SemaphoreSlim plugOperationsThrottle,
            Net.AllowedInternalNetworks allowedInternalNetworks)
        {
            global::EmailPlug.Config config = global::EmailPlug.ParseConfig.Parse(configuration);
            return new EmailPlug(config, plugOperationsThrottle, allowedInternalNetworks);
        }

        private EmailPlug(
            global::EmailPlug.Config config,
            SemaphoreSlim plugOperationsThrottle,
            Net.AllowedInternalNetworks allowedInternalNetworks)
        {
            mConfig = config;
            mPlugOperationsThrottle = plugOperationsThrottle;
            mAllowedInternalNetworks = allowedInternalNetworks;
        }

        private readonly global::EmailPlug.Config mConfig;
        private readonly SemaphoreSlim mPlugOperationsThrottle;
        private readonly Net.AllowedInternalNetworks mAllowedInternalNetworks;
    }
}
