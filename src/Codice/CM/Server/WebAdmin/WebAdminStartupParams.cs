/*
 * Holds the settings the web server start-up reads: ports, buffer limits, content root, which
 * services to start, organization mode and the allowed cross-origin domain. All values are set
 * once in the constructor and exposed read-only.
 */
namespace Codice.CM.Server.WebAdmin
{
    public class WebAdminStartupParams
    {
        public int HttpPort { get; }
        public int HttpsPort { get; }
        /// <summary>
        /// WebServerStart adds no separate listener when this is -1 or equals HttpPort or
        /// HttpsPort.
        /// </summary>
        public int WebSocketPort { get; }
        /// <summary>
        /// Only values above zero are applied by WebServerStart; zero or less keeps Kestrel's
        /// default.
        /// </summary>
        public int MaxRequestBufferSizeInBytes { get; }
        public int MaxResponseBufferSizeInBytes { get; }
        /// <summary>
        /// The web root is the wwwroot folder under this path.
        /// </summary>
        public string ContentRoot { get; }
        public bool StartWebAdmin { get; }
        public bool StartCloudRest { get; }
        public bool StartWebSocket { get; }
        public bool UseOrganizations { get; }

        public string AllowedCrossOriginDomain { get; }

        public WebAdminStartupParams(
            int httpPort,
            int httpsPort,
            int webSocketPort,
            int maxRequestBufferSizeInBytes,
            int maxResponseBufferSizeInBytes,
            string contentRoot,
            bool startWebAdmin,
            bool startCloudRest,
            bool startWebSocket,
            bool useOrganizations,
            string allowedCrossOriginDomain)
        {
            HttpPort = httpPort;
            HttpsPort = httpsPort;
            WebSocketPort = webSocketPort;
            MaxResponseBufferSizeInBytes = maxResponseBufferSizeInBytes;
            MaxRequestBufferSizeInBytes = maxRequestBufferSizeInBytes;
            ContentRoot = contentRoot;
            StartWebAdmin = startWebAdmin;
            StartCloudRest = startCloudRest;
            StartWebSocket = startWebSocket;
            UseOrganizations = useOrganizations;
            AllowedCrossOriginDomain = allowedCrossOriginDomain;
        }
    }
}
