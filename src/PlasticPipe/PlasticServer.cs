namespace PlasticPipe
{
    /// <summary>
    /// Represents a Plastic server.
    /// </summary>
    public class PlasticServer
    {
        /// <summary>
        /// The original Url that was provided.
        /// </summary>
        public readonly string OriginalUrl;
        /// <summary>
        /// Gets the protocol of the server.
        /// </summary>
        public readonly string Protocol;
        /// <summary>
        /// Gets the host of the server.
        /// </summary>
        public string Host { get { return mHost; } }
        /// <summary>
        /// Gets the port of the server.
        /// </summary>
        public int Port { get { return mPort; } }
        /// <summary>
        /// Gets the organization of the server.
        /// </summary>
        public readonly string Organization;
        /// <summary>
        /// Gets the alias of the cloud.
        /// </summary>
        public readonly string CloudAlias;
        /// <summary>
        /// A server counts as cloud whenever it has a non-empty alias, whatever its host or port.
        /// </summary>
        public bool IsCloud { get { return !string.IsNullOrEmpty(CloudAlias); } }
        public readonly bool IsLocalOnly;
        public readonly string FullFormedUrl;
        // Can be changed when resolving a cloud resolution
        string mHost;
        int mPort;
        // Set if the port is define din the URL 'pl://42:1234' will have it set to 1234
        // the one in cloud will have it invalid and needs to resolve a cloud / dispatch call
        readonly bool mbPortDefinedInOriginalUrl;
        internal PlasticServer(string originalUrl, string protocol, string host, int port,
            string organization, string cloudAlias, bool bIsLocalOnly, string fullFormedUrl)
        {
            OriginalUrl = originalUrl;
            Protocol = protocol;
            mHost = host;
            mPort = port;
            Organization = organization;
            CloudAlias = cloudAlias;
            IsLocalOnly = bIsLocalOnly;
            FullFormedUrl = fullFormedUrl;
            // A port of -1 means the URL gave none, and only then may a later cloud resolution
            // replace it.
            mbPortDefinedInOriginalUrl = port != -1;
        }
        /// <summary>
        /// Invalid server.
        /// </summary>
        public static readonly PlasticServer Invalid = new PlasticServer("invalid", string.Empty, string.Empty, -1, string.Empty, string.Empty, false, string.Empty);
        /// <summary>
        /// Compares against another server.
        /// </summary>
        /// <param name="server"></param>
        /// <returns>True if equals to the other server.</returns>
        public bool EqualsTo(PlasticServer server)
        {
            if (server == PlasticServer.Invalid || server == null)
                return false;

            if (server == PlasticServer.Invalid)
                return false;

            // A cloud server never equals a non-cloud one.
            if (IsCloud && !server.IsCloud)
                return false;

            // Cloud servers match on organization and alias alone. Host and port are left out
            // because cloud resolution can rewrite them.
            if (IsCloud)
            {
                return IsSameOrganization(Organization, server.Organization) &&
                         IsSameCloudAlias(CloudAlias, server.CloudAlias);
            }

            // Host ignores case, but the port must match exactly, so -1 differs from any explicit
            // port.
            return Protocol == server.Protocol &&
                   IsSameOrganization(Organization, server.Organization) &&
                   IsLocalOnly == server.IsLocalOnly &&
                   Host.Equals(server.Host, System.StringComparison.OrdinalIgnoreCase) &&
                   Port == server.Port;
        }
        public static bool IsSameOrganization(string organization1, string organization2)
        {
            // Null and empty count as the same organization; otherwise the match ignores case.
            if (string.IsNullOrEmpty(organization1))
                return string.IsNullOrEmpty(organization2);

            return organization1.Equals(organization2, System.StringComparison.OrdinalIgnoreCase);
        }
        public static bool IsSameCloudAlias(string alias1, string alias2)
        {
            if (string.IsNullOrEmpty(alias1))
                return string.IsNullOrEmpty(alias2);

            return alias1.Equals(alias2, System.StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Gets in string format this way: protocol://host[:port]
        /// If the server is an alias it returns: host
        /// So it can be used to resolve cloud servers.
        /// </summary>
        /// <returns>The server string representation</returns>
        public string GetString()
        {
            string server = Protocol + "://" + Host;

            if (Port != -1)
                server += ":" + Port;

            return server;
        }
        public override string ToString()
        {
            return OriginalUrl;
        }
        /// <summary>
        /// Used to build a server from a string.It will throw a FormatException if the server cannot be parsed.
        /// </summary>
        public static PlasticServer ParseForTesting(string server)
        {
            return new BuildPlasticServer().FromString(server);
        }
        public void SetHostAndPortForCloudServer(string host, int port)
        {
            mHost = host;
            // An explicit URL port survives resolution and only the host changes. With 1234 in the
            // URL, resolving to another port keeps 1234.
            if(!mbPortDefinedInOriginalUrl)
                mPort = port;
        }
        /// <summary>
        /// Returns true if the server points to the localhost.
        /// </summary>
        public bool IsLocalhost()
        {
            // A local-only server is local whatever its host.
            if (IsLocalOnly)
                return true;

            if (mHost == null)
                return false;

            // Only these three literal spellings count. Other loopback forms or machine names
            // return false.
            return mHost.Equals("localhost", System.StringComparison.OrdinalIgnoreCase) ||
                mHost.Equals("127.0.0.1", System.StringComparison.OrdinalIgnoreCase) ||
                mHost.Equals("::1", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
