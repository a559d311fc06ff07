/*
 * Decides whether a server URL points at the server process running this code. An empty URL counts
 * as a match, and a URL for another organization never does. In cloud mode, a matching
 * organization is enough. Otherwise the host and port are checked against the configured name and
 * ports. If they differ, the local server id (cached per address string, or taken from the
 * ServerId provider for the organization) is compared with the id resolved for the given URL.
 * GetInfoHandler resolves the remote info service for a server string.
 */
using System;

using Codice.CM.Common;
using Codice.LogWrapper;

using PlasticPipe;

namespace Codice.CM.Server.Locator
{
    internal class GarageServerComparer : ServerComparer
    {
        public override bool IsSameServer(string serverUrl)
        {
            // An empty URL is taken to mean the current server, so it returns true.
            if (string.IsNullOrEmpty(serverUrl))
            {
                mLog.DebugFormat("IsSameServer. server is empty");
                return true;
            }

            PlasticServer serverInfo = ServiceLocator.GetBuildPlasticServer().FromString(serverUrl);
            string organization = CmCallContext.Current.GetOrganization();

            if (!PlasticServer.IsSameOrganization(serverInfo.Organization, organization))
                return false;

            // In cloud mode, matching the organization is enough to count as the same server.
            if (ServerConf.Get().IsCloud2())
                return true;

            int localPort = GetPortNumber(ServerConf.Get().Port);
            int localSslPort = GetPortNumber(ServerConf.Get().SslPort);
            string localServerName = ServerConf.Get().GetServerName();

            if (IsLocalServer(serverInfo, localServerName, localPort, localSslPort))
                return true;

            // With neither port configured there is no local address to look up, so the id
            // comparison is skipped.
            if (localPort == 0 && localSslPort == 0)
            {
                mLog.Debug("IsSameServer. No local port is configured");
                return false;
            }

            string localServer = localPort != 0 ?
                string.Format("{0}:{1}", localServerName, localPort) :
                string.Format("ssl://{0}:{1}", localServerName, localSslPort);

            if (!string.IsNullOrEmpty(organization))
                localServer = ServerOrganizationParser.AddOrganizationToServer(localServer, organization);

            Guid localServerId = GetLocalServerId(localServer, organization);
            Guid compareServerId = GetServerId(serverUrl);

            mLog.DebugFormat("IsSameServer. Comparing servers local: {0}:{1} with {2}:{3}",
                localServer, localServerId.ToString(), serverUrl, compareServerId.ToString());

            return compareServerId.Equals(localServerId);
        }

        internal static bool IsCurrentServerAddress(PlasticServer server)
        {
            return IsLocalServer(
                server,
                ServerConf.Get().GetServerName(),
                GetPortNumber(ServerConf.Get().Port),
                GetPortNumber(ServerConf.Get().SslPort));
        }

        static bool IsLocalServer(
            PlasticServer server,
            string localServerName,
            int localPort,
            int localSslPort)
        {
            // The port must equal the plain or the SSL local port before the host is checked at
            // all.
            if (server.Port != localPort && server.Port != localSslPort)
                return false;

            if (server.IsLocalhost())
                return true;

            // Host names are compared case-insensitively, so "SRV" matches a configured "srv".
            return localServerName.Equals(server.Host, StringComparison.OrdinalIgnoreCase);
        }

        static int GetPortNumber(PortConf port)
        {
            // A missing port configuration maps to 0, which IsSameServer reads as "not
            // configured".
            if (port == null)
                return 0;

            return port.Number;
        }

        Guid GetLocalServerId(string localServer, string localOrganization)
        {
            // The cache is keyed by the local address string, so the organization lookup runs once
            // per address.
            object idFromCache = GetServerIdFromCache(localServer);
            if (idFromCache != null)
                return (System.Guid)idFromCache;

            Guid result = ServerId.GetServerId(
                Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), localOrganization));

            AddServerToCache(localServer, result);
            return result;
        }

        protected override Codice.CM.Interfaces.IInfoHandler GetInfoHandler(string server)
        {
            return ServiceLocator.GetRemoteService<Codice.CM.Interfaces.IInfoHandler>(
                ServiceLocator.GetBuildPlasticServer().FromString(server));
        }
    }
}
