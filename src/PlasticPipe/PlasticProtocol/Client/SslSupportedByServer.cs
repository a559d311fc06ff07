/*
 * Keeps a shared map from a server's host and port to the SSL start-up mode last recorded for it.
 * A single lock guards the map so that several connections can call Get and Set at once. A server
 * that was never recorded reads as Unknown.
 */
using System.Collections.Generic;

namespace PlasticPipe.PlasticProtocol.Client
{
    /// <summary>
    /// Remembers per server which way of starting SSL worked, so later connections go straight to
    /// it instead of probing again.
    /// </summary>
    public class SslSupportedByServer : ClientTransport.ISslSupportByServer
    {
        ClientTransport.SslSupportedByServer ClientTransport.ISslSupportByServer.Get(
            PlasticServer server)
        {
            lock (mLock)
            {
                ClientTransport.SslSupportedByServer result;
                if (mSupportByServer.TryGetValue(GetKey(server), out result))
                    return result;

                return ClientTransport.SslSupportedByServer.Unknown;
            }
        }

        void ClientTransport.ISslSupportByServer.Set(
            PlasticServer server, ClientTransport.SslSupportedByServer support)
        {
            lock (mLock)
            {
                // The indexer overwrites any earlier entry, so the mode recorded last for a host
                // and port wins.
                mSupportByServer[GetKey(server)] = support;
            }
        }

        static string GetKey(PlasticServer server)
        {
            // Keys on host and port only. Host "srv" with port 8088 gives "srv:8088", and every
            // PlasticServer with those two values shares that entry.
            return server.Host + ":" + server.Port;
        }

        readonly Dictionary<string, ClientTransport.SslSupportedByServer> mSupportByServer =
            new Dictionary<string, ClientTransport.SslSupportedByServer>();
        readonly object mLock = new object();
    }
}
