/*
 * Records each call's network traffic into server usage counters, split into normal and ignored
 * traffic. Log turns the organization name into an id, checks the client address against the
 * ignore-traffic log, and passes the byte counts to one of two helpers, each of which records per
 * repository unless the repository id is RepId.Invalid.
 */
using System.Net;

using Codice.CM.Common;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.IgnoreTraffic;

using ITransferredBytesLogger = PlasticPipe.Server.CallLog.ITransferredBytesLogger;

namespace Codice.CM.Server
{
    internal class TransferredBytesUsageLogger : ITransferredBytesLogger
    {
        internal TransferredBytesUsageLogger(IgnoreTrafficLog ignoreTrafficLogTrafficLog)
        {
            mIgnoreTrafficLog = ignoreTrafficLogTrafficLog;
        }

        public void Log(string organization, IPAddress clientIp, string user, RepId repId, ulong receivedBytes, ulong sentBytes)
        {
            // Resolved before the address check so both paths record under the same organization
            // id.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);
            // Traffic from listed addresses is counted only as ignored; the return keeps it out of
            // the normal totals.
            if (mIgnoreTrafficLog.Contains(clientIp))
            {
                AddTrafficAsIgnored(orgId, user, repId, receivedBytes, sentBytes);
                return;
            }
            AddTraffic(orgId, user, repId, receivedBytes, sentBytes);
        }

        static private void AddTraffic(uint orgId, string user, RepId repId, ulong receivedBytes, ulong sentBytes)
        {
            // With no valid repository the bytes are recorded per organization and user.
            if (repId.Equals(RepId.Invalid))
            {
                ServerPartialUsage.AddNetworkTraffic(
                    orgId, user,
                    receivedBytes,
                    sentBytes);
                return;
            }

            ServerPartialUsage.AddNetworkTraffic(
                orgId, user, 
                repId,
                receivedBytes,
                sentBytes);
        }

        private static void AddTrafficAsIgnored(uint orgId, string user, RepId repId, ulong receivedBytes, ulong sentBytes)
        {
            if (repId.Equals(RepId.Invalid))
            {
                ServerPartialUsage.AddIgnoredNetworkTraffic(
                    orgId, user,
                    receivedBytes,
                    sentBytes);
                return;
            }

            ServerPartialUsage.AddIgnoredNetworkTraffic(
                orgId, user,
                repId,
                receivedBytes,
                sentBytes);
        }

        /// <summary>
        /// Set once by the constructor and read on every Log call.
        /// </summary>
        readonly IgnoreTrafficLog mIgnoreTrafficLog;
    }
}
