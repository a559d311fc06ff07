/*
 * Tracks client connections currently in use so they can all be closed at shutdown. One lock
 * guards the list. Once Shutdown has run, Add closes the incoming connection and throws instead of
 * storing it. Shutdown copies and clears the list under the lock, then closes each connection
 * outside it, logging any failure and moving on to the next.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    public class InUseConnections
    {
        public bool HasConnections
        {
            get
            {
                lock (mLock)
                {
                    return mConnections.Count > 0;
                }
            }
        }

        public int Count
        {
            get
            {
                lock (mLock)
                {
                    return mConnections.Count;
                }
            }
        }

        public void Add(IClientConnection connection)
        {
            if (connection == null)
                return;

            lock (mLock)
            {
                if (mIsShutDown)
                {
                    // The connection is closed before the throw, so it is not left open and
                    // untracked.
                    connection.Close();
                    throw new ObjectDisposedException(
                        "InUseConnections",
                        "Cannot open new connections during shutdown");
                }

                // Duplicates are ignored, so one Remove fully drops a connection that was added
                // twice.
                if (!mConnections.Contains(connection))
                    mConnections.Add(connection);
            }
        }

        public bool Remove(IClientConnection connection)
        {
            if (connection == null)
                return false;

            lock (mLock)
            {
                return mConnections.Remove(connection);
            }
        }

        public void Shutdown()
        {
            // The flag is set before the lock is taken, so any Add that gets the lock afterwards
            // is refused, even when the list is empty and Shutdown returns early.
            mIsShutDown = true;
            List<IClientConnection> connections ;

            lock (mLock)
            {
                if (mConnections.Count == 0)
                    return;

                connections = new List<IClientConnection>(mConnections);
                mConnections.Clear();
            }

            // Closing outside the lock keeps a slow Close from blocking Add, Remove or Count.
            foreach (var connection in connections)
            {
                try
                {
                    connection.Close();
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error closing connection during shutdown. {0}",
                        ex.Message);
                }
            }
        }

        readonly object mLock = new object();
        readonly List<IClientConnection> mConnections = new List<IClientConnection>();
        private volatile bool mIsShutDown;

        static readonly ILog mLog = LogManager.GetLogger("InUseConnections");
    }
}
