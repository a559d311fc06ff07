/*
 * Writes server configuration to disk. SaveServerConfig makes sure the default server config file
 * exists, creating it empty if needed, and saves the data into it. SaveConfig also rewrites the
 * network configuration with one plain TCP endpoint for port and, when sslPort is given, a second
 * TCP endpoint secured with SSL.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server.Configuration;

namespace Codice.CM.Server
{
    public static class ServerConfWriter
    {
        public static void SaveServerConfig(ServerConfigData config)
        {
            string pathServerConf = CreateServerConfig();

            ServerConfigDataFile.Save(pathServerConf, config);
        }

        public static void SaveConfig(
            ServerConfigData config, string port, string sslPort)
        {
            // The server config is saved first, so if a port later fails to parse, the server
            // config has already been written while the network file has not.
            SaveServerConfig(config);

            SavePortConfig.ToNetworkConf(port, sslPort);
        }

        static string CreateServerConfig()
        {
            string pathServerConf = ConfigFiles.DefaultServerConfigFile;
            if (!File.Exists(pathServerConf))
            {
                // File.Create would truncate an existing file, so it runs only when the file is
                // missing; the stream is closed at once so that Save can open the file.
                FileStream fs = File.Create(pathServerConf);
                fs.Close();
            }

            return pathServerConf;
        }

        static class SavePortConfig
        {
            internal static void ToNetworkConf(string port, string sslPort)
            {
                string networkConfigFile = new ConfigFiles().NetworkConfigFile;

                List<Configuration.NetworkConfiguration.EndPoint> endpoints =
                    new List<Configuration.NetworkConfiguration.EndPoint>();

                endpoints.Add(new Configuration.NetworkConfiguration.EndPoint()
                {
                    Port = int.Parse(port),
                    Type =
                        Configuration.NetworkConfiguration.EndPoint.TransportType.Tcp,
                    Security =
                        Configuration.NetworkConfiguration.EndPoint.SecurityType.None
                });

                // A null or empty sslPort means no SSL endpoint. A non-numeric port or sslPort
                // makes int.Parse throw before anything is saved to the network file.
                if (!string.IsNullOrEmpty(sslPort))
                {
                    endpoints.Add(
                        new Configuration.NetworkConfiguration.EndPoint()
                        {
                            Port = int.Parse(sslPort),
                            Type =
                                Configuration.NetworkConfiguration.EndPoint.TransportType.Tcp,
                            Security =
                                Configuration.NetworkConfiguration.EndPoint.SecurityType.Ssl
                        });
                }

                Configuration.NetworkConfiguration.Save(endpoints, networkConfigFile);
            }
        }
    }
}
