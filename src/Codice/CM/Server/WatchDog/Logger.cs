/*
 * Holds the channel's logging helpers, which forward formatted messages to the 'ProcessChannel'
 * logger, and the PortsInfo data class, which is serialized to JSON to report listening ports.
 */
using Codice.LogWrapper;

namespace Codice.CM.Server.WatchDog
{
    internal static class Logger
    {
        internal static void Error(string format, params object[] args)
        {
            mLog.ErrorFormat(format, args);
        }

        internal static void Warn(string format, params object[] args)
        {
            mLog.WarnFormat(format, args);
        }

        internal static void Debug(string format, params object[] args)
        {
            mLog.DebugFormat(format, args);
        }

        static readonly ILog mLog = LogManager.GetLogger("ProcessChannel");
    }

    public class PortsInfo
    {
        /// <summary>
        /// Every port starts at -1. That value stays in the JSON for any port the caller does not
        /// set because it is not configured or not enabled.
        /// </summary>
        public PortsInfo()
        {
            Tcp = -1;
            Ssl = -1;
            Udt = -1;
            Sudt = -1;
            GitTcp = -1;
            GitHttp = -1;
            WebAdminPort = -1;
            WebAdminSslPort = -1;
            WebSocketPort = -1;
        }

        /// <summary>
        /// The JsonProperty names fix the camel-case keys of the JSON output, whatever the C#
        /// property names are.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("tcp")]
        public int Tcp { get; set; }

        [Newtonsoft.Json.JsonProperty("ssl")]
        public int Ssl { get; set; }

        [Newtonsoft.Json.JsonProperty("udt")]
        public int Udt { get; set; }

        [Newtonsoft.Json.JsonProperty("sudt")]
        public int Sudt { get; set; }

        [Newtonsoft.Json.JsonProperty("gitTcp")]
        public int GitTcp { get; set; }

        [Newtonsoft.Json.JsonProperty("gitHttp")]
        public int GitHttp { get; set; }

        [Newtonsoft.Json.JsonProperty("webAdminPort")]
        public int WebAdminPort { get; set; }

        [Newtonsoft.Json.JsonProperty("webAdminSslPort")]
        public int WebAdminSslPort { get; set; }

        [Newtonsoft.Json.JsonProperty("webSocketPort")]
        public int WebSocketPort { get; set; }
    }
}
