/*
 * Translates between the web admin's network form model and two files: the endpoint list, read and
 * written through the server's network configuration class, and the XML server settings that hold
 * the discovery flag and overridden host name. Load splits endpoints into TCP, SSL and UDT port
 * lists. Save turns those lists back into endpoints and rewrites the server settings only when
 * they differ. CleanModel must run before Validate, because Validate enumerates all three lists
 * and CleanModel is what replaces null lists with empty ones.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections;

using Codice.CM.Server;
using Codice.CM.Server.Configuration;
using WebAdmin.Configuration.Models;

namespace WebAdmin.Configuration.Controllers.Network
{
    internal static class NetworkConfiguration
    {
        internal static NetworkConfigurationModel Load(string configFilePath, string serverConfFilePath)
        {
            // The three lists come back new and non-null even when the file holds no endpoints.
            GetPortsFromNetworkConfFile(configFilePath, out var tcpPorts, out var sslPorts, out var udtPorts );

            NetworkConfigurationModel networkConfiguration = new NetworkConfigurationModel
            {
                TcpPorts = tcpPorts,
                SslPorts = sslPorts,
                UdtPorts = udtPorts,
                UdpDiscoveryService = false
            };

            // A missing or zero-length server settings file yields a freshly constructed object,
            // so both values then come from its defaults.
            ServerConfigData serverConfigData = ServerConfigDataFile.Load(serverConfFilePath);

            // The flag is stored as text; see GetBoolValue for which strings count as on.
            networkConfiguration.UdpDiscoveryService = GetBoolValue(serverConfigData.EnableDiscoveryService);
            networkConfiguration.OverriddenHostName = serverConfigData.ServerName;

            return networkConfiguration;
        }

        internal static void Save(NetworkConfigurationModel networkConf,
            string configFilePath, string serverConfFilePath)
        {
            // The endpoint file is rewritten on every save, whereas the server settings below are
            // written only when a value differs.
            SaveNetworkConfig(configFilePath, networkConf);

            ServerConfigData serverConfigData = ServerConfigDataFile.Load(serverConfFilePath);

            if (!HasServerConfChanged(serverConfigData, networkConf))
                return;

            serverConfigData.ServerName = networkConf.OverriddenHostName;
            // bool.ToString gives "True" or "False", which GetBoolValue reads back
            // case-insensitively, so a save followed by a load returns the same flag.
            serverConfigData.EnableDiscoveryService = networkConf.UdpDiscoveryService.ToString();
            ServerConfigDataFile.Save(serverConfFilePath, serverConfigData);
        }

        /// <summary>
        /// Drops rows the form marked as deleted and turns absent lists into empty ones, so later
        /// steps can enumerate all three lists.
        /// </summary>
        internal static void CleanModel(NetworkConfigurationModel networkConf)
        {
            if (networkConf.TcpPorts == null)
                networkConf.TcpPorts = new List<Port>();
            else
                networkConf.TcpPorts.RemoveAll(port => port.IsDeleted);

            if (networkConf.SslPorts == null)
                networkConf.SslPorts = new List<SslPort>();
            else
                networkConf.SslPorts.RemoveAll(port => port.IsDeleted);

            if (networkConf.UdtPorts == null)
                networkConf.UdtPorts = new List<Port>();
            else
                networkConf.UdtPorts.RemoveAll(port => port.IsDeleted);
        }

        /// <summary>
        /// Rejects a configuration with no ports at all, and any port number used twice, even
        /// across types: TCP 8087 together with UDT 8087 fails.
        /// </summary>
        internal static bool Validate(NetworkConfigurationModel networkConf, out string errorMessage)
        {
            int portsCount = GetCount(networkConf.TcpPorts) +
                            GetCount(networkConf.UdtPorts) +
                            GetCount(networkConf.SslPorts);

            if (portsCount == 0)
            {
                errorMessage = "At least one port must be configured.";
                return false;
            }

            var allPorts = new List<int>();
            allPorts.AddRange(networkConf.TcpPorts.Select(port => port.PortNumber));
            allPorts.AddRange(networkConf.SslPorts.Select(port => port.PortNumber));
            allPorts.AddRange(networkConf.UdtPorts.Select(port => port.PortNumber));

            // Sorting puts equal numbers side by side, so one pass over neighbours finds
            // duplicates. For [8088, 8087, 8087] the sorted list is [8087, 8087, 8088] and 8087 is
            // reported. Only the smallest duplicated number is named.
            allPorts.Sort();
            for (int i = 0; i < allPorts.Count - 1; ++i)
            {
                if (allPorts[i] == allPorts[i + 1])
                {
                    errorMessage = string.Format("The port number {0} is duplicated.", allPorts[i]);
                    return false;
                }
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Sorts the endpoints from the network file into the three form lists.
        /// </summary>
        static void GetPortsFromNetworkConfFile(
            string networkFilePath,
            out List<Port> tcpPorts,
            out List<SslPort> sslPorts,
            out List<Port> udtPorts)
        {
            var allPorts = Codice.CM.Server.Configuration.NetworkConfiguration.Load(networkFilePath);
            tcpPorts = new List<Port>();
            sslPorts = new List<SslPort>();
            udtPorts = new List<Port>();

            foreach (var port in allPorts)
            {
                // Endpoints with NoneAndSsl security go into none of the lists.
                if (port.Security == Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint.SecurityType.NoneAndSsl)
                    continue;

                // Security is checked before transport, so every SSL endpoint lands in the SSL
                // list whatever its transport type.
                if (port.Security == Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint.SecurityType.Ssl)
                {
                    sslPorts.Add(new SslPort()
                    {
                        PortNumber = port.Port,
                        BindTo = GetPortBindTo(port),
                        PfxCertificate = port.SslPfxFile,
                        PfxPassword = port.SslPfxFilePassword
                    });
                    continue;
                }

                // Any non-SSL endpoint whose transport is not TCP goes into the UDT list.
                if (port.Type == Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint.TransportType.Tcp)
                    tcpPorts.Add(new Port() { PortNumber = port.Port, BindTo = GetPortBindTo(port) });
                else
                    udtPorts.Add(new Port() { PortNumber = port.Port, BindTo = GetPortBindTo(port) });
            }
        }

        static void SaveNetworkConfig(string networkFilePath, NetworkConfigurationModel networkConf)
        {
            var endpoints = GetEndpointsFromPorts(networkConf.TcpPorts, networkConf.SslPorts, networkConf.UdtPorts);
            Codice.CM.Server.Configuration.NetworkConfiguration.Save(endpoints, networkFilePath);
        }

        /// <summary>
        /// Builds endpoints in TCP, SSL, UDT order. It skips deleted rows itself, so it also works
        /// on lists that CleanModel has not touched; the lists must not be null. SSL endpoints are
        /// always written with TCP transport.
        /// </summary>
        internal static List<Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint> GetEndpointsFromPorts(
            List<Port> tcpPorts,
            List<SslPort> sslPorts,
            List<Port> udtPorts)
        {
            var result = new List<Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint>();

            foreach (var port in tcpPorts.Where(port => !port.IsDeleted))
            {
                result.Add(new Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint()
                {
                    Type = Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint.TransportType.Tcp,
                    Port = port.PortNumber,
                    BindTo = port.BindTo,
                    RejectRemoteRequests = port.IsLocalhost
                });
            }

            foreach (var port in sslPorts.Where(port => !port.IsDeleted))
            {
                result.Add(new Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint()
                {
                    Security = Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint.SecurityType.Ssl,
                    Type = Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint.TransportType.Tcp,
                    Port = port.PortNumber,
                    BindTo = port.BindTo,
                    RejectRemoteRequests = port.IsLocalhost,
                    SslPfxFile = port.PfxCertificate,
                    SslPfxFilePassword = port.PfxPassword
                });
            }

            foreach (var port in udtPorts.Where(port => !port.IsDeleted))
            {
                result.Add(new Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint()
                {
                    Type = Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint.TransportType.Udt,
                    Port = port.PortNumber,
                    BindTo = port.BindTo,
                    RejectRemoteRequests = port.IsLocalhost
                });
            }

            return result;
        }

        static string GetPortBindTo(Codice.CM.Server.Configuration.NetworkConfiguration.EndPoint endPoint)
        {
            if (endPoint.RejectRemoteRequests)
                return "127.0.0.1";

            return endPoint.BindTo;
        }

        /// <summary>
        /// string.Compare treats two nulls as equal but a null and an empty string as different, so
        /// an absent stored name against an empty form value counts as a change. The name
        /// comparison is case-sensitive.
        /// </summary>
        static bool HasServerConfChanged(ServerConfigData serverConf, NetworkConfigurationModel networkConf)
        {
            return GetBoolValue(serverConf.EnableDiscoveryService) != networkConf.UdpDiscoveryService ||
                     string.Compare(serverConf.ServerName, networkConf.OverriddenHostName) != 0;
        }

        /// <summary>
        /// Null or empty gives false; "true" and "yes" in any case give true, so "YES" is on while
        /// "1" or "on" are off.
        /// </summary>
        static bool GetBoolValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            return string.Compare(value, "true", true) == 0
                || string.Compare(value, "yes", true) == 0;
        }

        /// <summary>
        /// Takes the non-generic IList so one helper counts both List&lt;Port&gt; and
        /// List&lt;SslPort&gt;; null counts as zero.
        /// </summary>
        static int GetCount(IList list)
        {
            if (list == null)
                return 0;

            return list.Count;
        }
    }
}
