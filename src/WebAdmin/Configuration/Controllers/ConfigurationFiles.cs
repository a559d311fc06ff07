/*
 * Resolves where the server's configuration files live: the server, network and file system paths
 * come from the loaded server configuration object, while the others are fixed file names joined
 * to a server folder.
 */
using System.IO;
using Codice.CM.Server;

namespace WebAdmin.Configuration.Controllers
{
    static class ConfigurationFiles
    {
        internal static string GetServerConfFilePath()
        {
            return ServerConf.Get().ServerConfigFile;
        }

        internal static string GetNetworkConfFilePath()
        {
            return ServerConf.Get().NetworkConfigFile;
        }

        internal static string GetJetConfFilePath()
        {
            return ServerConf.Get().GetFsConfFilePath();
        }

        /// <summary>
        /// The users, groups and web admin files sit directly in the server path, whereas the lock
        /// and merge rule files sit in the folder returned by GetConfigFolder.
        /// </summary>
        internal static string GetUpUsersFilePath()
        {
            return Path.Combine(ServerPath.Get(), "users.conf");
        }

        internal static string GetUpGroupsFilePath()
        {
            return Path.Combine(ServerPath.Get(), "groups.conf");
        }

        internal static string GetWebAdminFilePath()
        {
            return Path.Combine(ServerPath.Get(), "webadmin.conf");
        }
        internal static string GetLockConfFilePath()
        {
            return Path.Combine(ServerPath.GetConfigFolder(), "lock.conf");
        }

        internal static string GetMergeRulesConfFilePath()
        {
            return Path.Combine(ServerPath.GetConfigFolder(), "mergerules.conf");
        }
    }
}
