/*
 * Immutable description of a server connection: its address, SEID working mode and security
 * configuration, with helpers that classify the server.
 */
using Codice.CM.Common;

using PlasticPipe;

namespace Codice.Client.Common
{
    public class ServerProfile
    {
        public readonly string Server;
        public readonly SEIDWorkingMode WorkingMode;
        public readonly string SecurityConfig;

        public ServerProfile(
            string server,
            SEIDWorkingMode seidWorkingMode,
            string securityConfig)
        {
            Server = server;
            WorkingMode = seidWorkingMode;
            SecurityConfig = securityConfig;
        }

        /// <summary>
        /// Name is the server string itself.
        /// </summary>
        public string Name { get { return Server; } }

        public bool IsCloud()
        {
            return CloudServer.IsCloudServer(Server);
        }

        public bool IsLocalServer()
        {
            if (string.IsNullOrEmpty(Server))
                return false;

            // Only the exact lowercase "local" counts as the local server, because the
            // invariant-culture comparison is case-sensitive, so "Local" returns false.
            return Server.Equals("local",
                System.StringComparison.InvariantCulture);
        }
    }
}
