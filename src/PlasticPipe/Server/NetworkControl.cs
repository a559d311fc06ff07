/*
 * Coordinates the server's listeners, registered as INetworkControl objects, so they can be
 * paused, restarted or stopped together. The list is shared static state guarded by locking on
 * itself. StopNetwork also clears the list and then shuts down the worker pool, the network thread
 * and the client connection pool.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Client;

using Codice.Client.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Server
{
    public static class NetworkControl
    {
        /// <summary>
        /// Stops accepting on every registered controller, then closes all client connections after
        /// the lock is released.
        /// </summary>
        public static void PauseNetwork()
        {
            lock (mNetworkControllers)
            {
                foreach (INetworkControl networkControl in mNetworkControllers)
                {
                    networkControl.PauseAccept();
                }
            }

            ConnectionFromClientList.CloseAll();
        }

        public static void PauseAccept()
        {
            lock (mNetworkControllers)
            {
                foreach (INetworkControl networkControl in mNetworkControllers)
                {
                    networkControl.PauseAccept();
                }
            }
        }

        public static void RestartNetwork()
        {
            lock (mNetworkControllers)
            {
                foreach (INetworkControl networkControl in mNetworkControllers)
                {
                    networkControl.RestartAccept();
                }
            }
        }

        /// <summary>
        /// Each shutdown step has its own try block, so a failure is logged and the later steps
        /// still run.
        /// </summary>
        public static void StopNetwork()
        {
            lock (mNetworkControllers)
            {
                foreach (INetworkControl networkControl in mNetworkControllers)
                {
                    networkControl.Stop();
                }

                // Cleared so stopped controllers are not called again; controllers registered
                // afterwards start a fresh list.
                mNetworkControllers.Clear();
            }

            try
            {
                WorkerThreadPool.Stop();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to stop thread pool. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
            }

            try
            {
                NetworkThread.Stop();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to stop network thread. {0}", ex.Message);
            }

            try
            {
                ClientConnectionPool.Shutdown();
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("Error trying to stop client connection pool. {0}", ex.Message);
                mLog.Debug(ex.StackTrace);
            }
        }

        /// <summary>
        /// The controller takes part in every later pause, restart and stop call.
        /// </summary>
        internal static void Register(INetworkControl networkPause)
        {
            lock(mNetworkControllers)
            {
                mNetworkControllers.Add(networkPause);
            }
        }

        static List<INetworkControl> mNetworkControllers = new List<INetworkControl>();

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
