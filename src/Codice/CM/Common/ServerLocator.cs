/*
 * Process-wide holder for the server-comparison and default-server strategies, reached through the
 * lazily created Get instance. Init installs both strategies. Before that, IsSameServer reports
 * false, AreSameServer compares names ignoring case, and GetServerId returns a fresh random Guid.
 * GetDefaultServer has no such fallback.
 */
using System;

namespace Codice.CM.Common
{
    public class ServerLocator
    {
        public void Init(IIsSameServer srv, IGetDefaultServer def)
        {
            mIsSameServer = srv;
            mDefaultServer = def;
        }

        public static ServerLocator Get()
        {
            if (mInstance == null)
                mInstance = new ServerLocator();

            return mInstance;
        }

        public bool IsSameServer(string server)
        {
            if (mIsSameServer == null)
                return false;

            return mIsSameServer.IsSameServer(server);
        }

        public bool AreSameServer(string serverA, string serverB)
        {
            if (mIsSameServer == null)
                return serverA.Equals(serverB,
                    StringComparison.OrdinalIgnoreCase);

            return mIsSameServer.AreSameServer(serverA, serverB);
        }

        public Guid GetServerId(string server)
        {
            // A new Guid is made on each call, so two calls for the same server return different
            // ids.
            if (mIsSameServer == null)
                return Guid.NewGuid();

            return mIsSameServer.GetServerId(server);
        }

        public string GetDefaultServer()
        {
            return mDefaultServer.GetDefaultServer();
        }

        IIsSameServer mIsSameServer = null;
        IGetDefaultServer mDefaultServer = null;

        static ServerLocator mInstance = null;
    }
}
