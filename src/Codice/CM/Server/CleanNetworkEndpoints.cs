/*
 * Prepares the server's listening endpoints. CleanEndPoints drops configured entries that have
 * port 0, and any later entry that reuses a port already taken, while keeping list order.
 * MergeWithCommandLineOptions then applies ports given on the command line, working per transport
 * and security pair: for each modified PortConf it updates the first matching endpoint or appends
 * a new one. The merge edits the list and its endpoint objects in place and does not repeat the
 * duplicate-port check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Server.Configuration;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class CleanNetworkEndPoints
    {
        public static List<NetworkConfiguration.EndPoint> CleanEndPoints(
            List<NetworkConfiguration.EndPoint> endPoints)
        {
            List<NetworkConfiguration.EndPoint> cleanEndPoints = new List<NetworkConfiguration.EndPoint>();
            HashSet<int> usedPortNumbers = new HashSet<int>();

            // Example: ports 8087, 0, 8087, 8088 give 8087 and 8088. Warnings are logged for index
            // 1 and for port 8087.
            for(int i = 0; i < endPoints.Count; ++i)
            {
                NetworkConfiguration.EndPoint endPoint = endPoints[i];

                // A rejected endpoint logs two warnings: the generic one from
                // IsEndPointWellDefined and this one with its index.
                if (!IsEndPointWellDefined(endPoint))
                {
                    mLog.WarnFormat("Endpoint with index '{0}' is not well defined.", i);
                    continue;
                }

                // The first endpoint to use a port keeps it. A later endpoint with the same port
                // is dropped whatever its transport or security, so a UDT endpoint on the port of
                // an earlier TCP endpoint is removed.
                if (usedPortNumbers.Contains(endPoint.Port))
                {
                    mLog.WarnFormat("Endpoint with port '{0}' defined more than once.", endPoint.Port);
                    continue;
                }

                usedPortNumbers.Add(endPoint.Port);
                cleanEndPoints.Add(endPoint);
            }

            return cleanEndPoints;
        }

        public static void MergeWithCommandLineOptions(
            List<NetworkConfiguration.EndPoint> cleanEndPoints,
            PortConf tcpPort,
            PortConf sslPort,
            PortConf udtPort,
            PortConf sudtPort)
        {
            // Only the first Tcp endpoint with SecurityType.None gets the new port; other matching
            // endpoints keep their configured ports. A PortConf that is null or unmodified leaves
            // the list as it is.
            if (tcpPort != null && tcpPort.WasModified())
            {
                NetworkConfiguration.EndPoint endPoint = cleanEndPoints.FirstOrDefault(
                    e => e.Type == NetworkConfiguration.EndPoint.TransportType.Tcp &&
                    e.Security == NetworkConfiguration.EndPoint.SecurityType.None);

                if (endPoint == null)
                {
                    endPoint = new NetworkConfiguration.EndPoint
                    {
                        Security = NetworkConfiguration.EndPoint.SecurityType.None,
                        Type = NetworkConfiguration.EndPoint.TransportType.Tcp
                    };

                    cleanEndPoints.Add(endPoint);
                }

                endPoint.Port = tcpPort.Number;
            }

            if (sslPort != null && sslPort.WasModified())
            {
                // Matches any security type other than None, but an endpoint created here is
                // always Ssl.
                NetworkConfiguration.EndPoint endPoint = cleanEndPoints.FirstOrDefault(
                    e => e.Type == NetworkConfiguration.EndPoint.TransportType.Tcp &&
                    e.Security != NetworkConfiguration.EndPoint.SecurityType.None);

                if (endPoint == null)
                {
                    endPoint = new NetworkConfiguration.EndPoint
                    {
                        Security = NetworkConfiguration.EndPoint.SecurityType.Ssl,
                        Type = NetworkConfiguration.EndPoint.TransportType.Tcp
                    };

                    cleanEndPoints.Add(endPoint);
                }

                endPoint.Port = sslPort.Number;
            }

            if (udtPort != null && udtPort.WasModified())
            {
                // The UDT branches work like the TCP ones, matching on TransportType.Udt instead.
                NetworkConfiguration.EndPoint endPoint = cleanEndPoints.FirstOrDefault(
                    e => e.Type == NetworkConfiguration.EndPoint.TransportType.Udt &&
                    e.Security == NetworkConfiguration.EndPoint.SecurityType.None);

                if (endPoint == null)
                {
                    endPoint = new NetworkConfiguration.EndPoint
                    {
                        Security = NetworkConfiguration.EndPoint.SecurityType.None,
                        Type = NetworkConfiguration.EndPoint.TransportType.Udt
                    };

                    cleanEndPoints.Add(endPoint);
                }

                endPoint.Port = udtPort.Number;
            }

            if (sudtPort != null && sudtPort.WasModified())
            {
                // As with SSL over TCP, any non-None security matches, and a newly added endpoint
                // gets SecurityType.Ssl.
                NetworkConfiguration.EndPoint endPoint = cleanEndPoints.FirstOrDefault(
                    e => e.Type == NetworkConfiguration.EndPoint.TransportType.Udt &&
                    e.Security != NetworkConfiguration.EndPoint.SecurityType.None);

                if (endPoint == null)
                {
                    endPoint = new NetworkConfiguration.EndPoint
                    {
                        Security = NetworkConfiguration.EndPoint.SecurityType.Ssl,
                        Type = NetworkConfiguration.EndPoint.TransportType.Udt
                    };

                    cleanEndPoints.Add(endPoint);
                }

                endPoint.Port = sudtPort.Number;
            }
        }

        static bool IsEndPointWellDefined(NetworkConfiguration.EndPoint endPoint)
        {
            // Port 0 is the only value rejected here; the port is not checked against any other
            // range.
            if (endPoint.Port == 0)
            {
                mLog.WarnFormat(
                    "Found endpoint configuration with missing port.");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Static logger shared by every method in the class, registered under the "Daemon" logger
        /// name.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}
