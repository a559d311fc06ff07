/*
 * Configures server logging from a configuration file in the server directory and sets per-thread
 * logging properties. Both configure entry points pass a single "NodeName" property to the
 * configurator, taken from a forced name, the server configuration or a default. A file name
 * stored through SetLogConfFile is used only when the configure call receives null, so it must be
 * set before that call. The per-thread init methods tag the calling thread with a prefixed thread
 * id and blank request fields.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public class LoggerSetup
    {
        /// <summary>
        /// A null file falls back to the name stored by SetLogConfFile, then to "loader.log.conf".
        /// </summary>
        public static void ConfigureLogging(string file)
        {
            ConfigureLoggingWithPropeties(file,
                LoggerPropertiesBag.Get(null));
        }

        public static void ConfigureLoggingForceNodeName(string file, string cliNodeName)
        {
            ConfigureLoggingWithPropeties(file,
                LoggerPropertiesBag.Get(cliNodeName));
        }

        /// <summary>
        /// Stored in a static field shared by all callers; it only affects configure calls made
        /// afterwards.
        /// </summary>
        public static void SetLogConfFile(string file)
        {
            mLoggerFileName = file;
        }

        public static void InitLogForMainThread()
        {
            InitLogJustWithThId("Main-");
        }

        public static void InitLogForAuditThread()
        {
            InitLogJustWithThId("Audit-");
        }

        public static void InitLogForActivitySchedulerThread()
        {
            InitLogJustWithThId("ActivityScheduler-");
        }

        public static void InitLogForAutoDiscoveryThread()
        {
            InitLogJustWithThId("AutoDiscovery-");
        }

        public static void InitLogForUsageMonitorThread()
        {
            InitLogJustWithThId("UsageMonitor-");
        }

        public static void InitLogForMonthlyUsageBaselineThread()
        {
            InitLogJustWithThId("MonthlyUsageBaseline-");
        }

        public static void InitLogForInitServicesThread()
        {
            InitLogJustWithThId("InitServices-");
        }

        public static void InitLogForReplicationDaemonThread()
        {
            InitLogJustWithThId("R-");
        }

        /// <summary>
        /// Properties are set on the calling thread's context; for example, prefix "Main-" on
        /// managed thread 5 gives ThreadId "Main-5". The request, user, client machine and
        /// transaction properties are set to empty strings, so lines logged from this thread show
        /// blank values for them rather than earlier ones.
        /// </summary>
        static void InitLogJustWithThId(string thIdPrefix)
        {
            Codice.LogWrapper.LogManager.SetThreadContextProperty(
                "ThreadId", thIdPrefix + Thread.CurrentThread.ManagedThreadId.ToString());
            Codice.LogWrapper.LogManager.SetThreadContextProperty(
                "RequestId", string.Empty);
            Codice.LogWrapper.LogManager.SetThreadContextProperty(
                "UserId", string.Empty);
            Codice.LogWrapper.LogManager.SetThreadContextProperty(
                "ClientMachine", string.Empty);
            Codice.LogWrapper.LogManager.SetThreadContextProperty(
                "TransactionID", string.Empty);
        }

        static void ConfigureLoggingWithPropeties(string file, Dictionary<string, string> customLogProperties)
        {
            if (file == null)
            {
               if (mLoggerFileName != null)
               {
                   file = mLoggerFileName;
               }
               else
               {
                   file = "loader.log.conf";
               }
            }
            // Relative names resolve against the server directory; Path.Combine returns the second
            // argument unchanged when it is an absolute path.
            string filepath = Path.Combine(ServerPath.Get(), file);
            Codice.LogWrapper.Configurator.ConfigureAndWatchWithCustomProperties(
                filepath, customLogProperties);
        }

        /// <summary>
        /// Builds the custom properties dictionary handed to the configurator, which holds a single
        /// NodeName entry.
        /// </summary>
        static class LoggerPropertiesBag
        {
            internal static Dictionary<string, string> Get(string forcedNodeName)
            {
                string nodeName = GetNodeNameForLogging(forcedNodeName);
                Dictionary<string, string> result = new Dictionary<string, string>();
                result.Add(
                    "NodeName", nodeName);
                return result;
            }

            /// <summary>
            /// Precedence is a non-empty forced name, then a non-empty node name from the server
            /// configuration, else "unnamed_node"; a forced "" with a configured NodeName "node2"
            /// gives "node2".
            /// </summary>
            static string GetNodeNameForLogging(string forcedNodeName)
            {
                if (!string.IsNullOrEmpty(forcedNodeName))
                    return forcedNodeName;

                // A null result, meaning no configuration is available yet, falls back to the
                // default name.
                ServerConfigData serverConf = ServerConf.GetIfConfigured();

                if (serverConf == null)
                    return DEFAULT_UNNAMED_NODE;

                if (!string.IsNullOrEmpty(serverConf.NodeName))
                    return serverConf.NodeName;

                return DEFAULT_UNNAMED_NODE;
            }

            const string DEFAULT_UNNAMED_NODE = "unnamed_node";
        }

        static string mLoggerFileName;
    }
}
