/*
 * Holds the user name, password, server and port used to reach a tube server. The constructor
 * always sets Port to TUBE_SERVER_PORT (9999), so a caller that needs another port assigns the
 * public field afterwards.
 */
using System;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common
{
    [Serializable]
    public class PlasticTubeConfiguration
    {
        public const int TUBE_SERVER_PORT = 9999;

        public PlasticTubeConfiguration(
            string userName,
            string password,
            string server)
        {
            UserName = userName;
            Password = password;
            Server = server;
            Port = TUBE_SERVER_PORT;
        }

        public string UserName;

        public string Password;

        public string Server;

        public int Port;
    }
}
