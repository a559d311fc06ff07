using Codice.CM.Common;

namespace Codice.CM.Server.Locator
{
    internal class ServerSolver : IGetDefaultServer
    {
        string IGetDefaultServer.GetDefaultServer()
        {
            return GetDefaultServerForOrganization(
                CmCallContext.Current.GetOrganization());
        }

        public string GetDefaultServerForOrganization(string organization)
        {
            // Without an organization, the plain local address is returned.
            if (string.IsNullOrEmpty(organization))
                return GetServer();

            if (ServerConf.Get().IsCloud2())
                return organization + "@" + ServerConf.Get().GetCloudServerDefaultAlias();

            string localServer = GetServer();

            if (string.IsNullOrEmpty(localServer))
                return string.Empty;

            return ServerOrganizationParser.AddOrganizationToServer(localServer, organization);
        }

        string GetServer()
        {
            long port = GetPort();

            string serverName = ServerConf.Get().GetServerName();

            // mPort starts at -1, which no real port matches, so the first call always builds the
            // string.
            if (mServer != null && mServerName == serverName && mPort == port)
                return mServer;

            mPort = port;
            mServerName = serverName;

            mServer = port == 0 || ServerConf.Get().Port != null ?
                string.Format("{0}:{1}", serverName, port) :
                string.Format("ssl://{0}:{1}", serverName, port);

            return mServer;
        }

        long GetPort()
        {
            PortConf port = ServerConf.Get().Port;
            PortConf sslPort = ServerConf.Get().SslPort;

            if (port != null)
                return port.Number;

            if (sslPort != null)
                return sslPort.Number;

            return 0;
        }

        string mServer;
        long mPort = -1;
        string mServerName;
    }
}
