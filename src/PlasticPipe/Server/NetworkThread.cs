/*
 * Runs one background thread that takes client connections from a queue and calls ReceiveAsync on
 * each, one at a time. Enqueue adds a connection and wakes the thread with Monitor.Pulse. Stop
 * sets the exit flag, wakes the thread and drops the singleton, so a later Get creates a new
 * instance with a new thread. The queue object serves as both the lock and the monitor for both
 * sides.
 */
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public class NetworkThread
    {
        internal interface IConnectionFromClient
        {
            void ReceiveAsync();
        }

        public static void Stop()
        {
            lock (Get().mConns)
            {
                Get().mbExit = true;

                Monitor.Pulse(Get().mConns);

                mInstance = null;
            }
        }

        internal static void Enqueue(IConnectionFromClient conn)
        {
            lock (Get().mConns)
            {
                Get().mConns.Enqueue(conn);

                Monitor.Pulse(Get().mConns);
            }
        }

        /// <summary>
        /// Waits while the queue is empty, checks the exit flag after each wake, and calls
        /// ReceiveAsync outside the lock so Enqueue is not blocked meanwhile.
        /// </summary>
        void Run()
        {
            LogInit.InitLogForNetworkThread();

            while (!mbExit)
            {
                IConnectionFromClient conn;
                lock (mConns)
                {
                    if (mConns.Count == 0)
                        Monitor.Wait(mConns);

                    if (mbExit)
                        return;

                    conn = mConns.Dequeue();
                }

                if (mbExit)
                    return;

                // TickCount is in milliseconds; calls taking 200 ms or more are logged, and faster
                // ones go straight to the next connection.
                int started = System.Environment.TickCount;
                try
                {
                    conn.ReceiveAsync();

                    int elapsed = System.Environment.TickCount - started;
                    if (elapsed < 200)
                        continue;

                    mLog.InfoFormat("NetworkThread.Run: ReceiveAsync too slow - {0}ms.", elapsed);
                }
                catch (System.Exception ex)
                {
                    // A failing connection is logged and the loop keeps serving the rest.
                    mLog.InfoFormat("NetworkThread.Run: ReceiveAsync failed after {0}ms. {1} {2}",
                        System.Environment.TickCount - started,
                        ex.GetType(), ex.Message);
                    mLog.Debug(ex.StackTrace);
                }
            }
            mInstance = null;
        }

        /// <summary>
        /// Creates the singleton lazily, with a second null check under mLock so concurrent first
        /// callers share one instance and one thread.
        /// </summary>
        static NetworkThread Get()
        {
            if (mInstance == null)
            {
                lock (mLock)
                {
                    if (mInstance == null)
                        mInstance = new NetworkThread();
                }
            }

            return mInstance;
        }


        static readonly ILog mLog = LogManager.GetLogger("Channel");

        Queue<IConnectionFromClient> mConns = new Queue<IConnectionFromClient>();

        bool mbExit;

        static NetworkThread mInstance = null;
        static object mLock = new object();

        private NetworkThread()
        {
            Thread thread = new Thread(Run);
            // As a background thread, it does not keep the process alive on its own.
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
