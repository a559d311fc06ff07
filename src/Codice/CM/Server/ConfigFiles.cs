/*
 * Holds the paths of the server's configuration files. Each path starts at a default built by
 * joining the directory from ServerPath.Get() with a fixed file name. The four instance properties
 * can be overridden after construction. The static defaults are recomputed on every read, so they
 * follow whatever ServerPath.Get() returns at that moment. The organizations and web admin files
 * have only static defaults and no per-instance setting.
 */
using System.IO;

namespace Codice.CM.Server
{
    public class ConfigFiles
    {
        /// <summary>
        /// Defaults are resolved once here, so later changes in ServerPath.Get() do not move an
        /// instance's paths unless a setter is called.
        /// </summary>
        public ConfigFiles()
        {
            mServerConfigFile = DefaultServerConfigFile;
            mDeprecatedRemotingConfigFile = DeprecatedDefaultRemotingConfigFile;
            mNetworkConfigFile = DefaultNetworkConfigFile;
            mFsConfFile = DefaultFsConfFile;
        }

        public string ServerConfigFile
        {
            get
            {
                return mServerConfigFile;
            }
            set
            {
                mServerConfigFile = value;
            }
        }

        public string DeprecatedRemotingConfigFile
        {
            get
            {
                return mDeprecatedRemotingConfigFile;
            }
            set
            {
                mDeprecatedRemotingConfigFile = value;
            }
        }

        public string NetworkConfigFile
        {
            get
            {
                return mNetworkConfigFile;
            }
            set
            {
                mNetworkConfigFile = value;
            }
        }

        public string FsConfFile
        {
            get
            {
                return mFsConfFile;
            }
            set
            {
                mFsConfFile = value;
            }
        }

        public static string DefaultServerConfigFile
        {
            get { return Path.Combine(ServerPath.Get(), SERVER_CONFIG_FILE_NAME); }
        }

        /// <summary>
        /// This default is private, so outside code reaches the remoting path only through an
        /// instance's DeprecatedRemotingConfigFile.
        /// </summary>
        static string DeprecatedDefaultRemotingConfigFile
        {
            get { return Path.Combine(ServerPath.Get(), REMOTING_CONFIG_FILE_NAME); }
        }

        public static string DefaultNetworkConfigFile
        {
            get { return Path.Combine(ServerPath.Get(), NETWORK_CONFIG_FILE_NAME); }
        }

        public static string DefaultFsConfFile
        {
            get { return Path.Combine(ServerPath.Get(), FS_CONFIG_FILE_NAME); }
        }

        public static string DefaultOrganizationsConfFile
        {
            get { return Path.Combine(ServerPath.Get(), ORGANIZATIONS_CONFIG_FILE); }
        }

        public static string DefaultWebAdminConfFile
        {
            get { return Path.Combine(ServerPath.Get(), WEBADMIN_CONFIG_FILE_NAME); }
        }

        const string SERVER_CONFIG_FILE_NAME = "server.conf";
        const string REMOTING_CONFIG_FILE_NAME = "remoting.conf";
        const string NETWORK_CONFIG_FILE_NAME = "network.conf";
        /// <summary>
        /// The file-system setting reads from jet.conf, not from a name that matches its property.
        /// </summary>
        const string FS_CONFIG_FILE_NAME = "jet.conf";
        const string WEBADMIN_CONFIG_FILE_NAME = "webadmin.conf";
        const string ORGANIZATIONS_CONFIG_FILE = "organizations.conf";

        /// <summary>
        /// Setters store values without checks, so these fields can hold null or any path a caller
        /// assigns.
        /// </summary>
        string mServerConfigFile;
        string mDeprecatedRemotingConfigFile;
        string mNetworkConfigFile;
        string mFsConfFile;
    }
}
