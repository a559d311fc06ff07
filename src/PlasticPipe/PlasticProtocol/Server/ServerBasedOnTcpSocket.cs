/*
 * Runs a TCP accept loop on one background thread and hands each accepted socket, after applying
 * the current socket settings, to a new ConnectionFromClient together with the current
 * certificate. The thread relaunches the listener whenever the accept loop ends without a stop or
 * pause, and gives up through StopMainLoopAction after too many launches without an accepted
 * connection. Stop and PauseAccept run on other threads and talk to the accept thread through two
 * flags guarded by mServerStoppedLock. They stop the listener to break a blocking accept, while
 * RestartAccept and StopServer pulse the same lock to wake a paused thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils.Buffers;

using static PlasticPipe.PlasticProtocol.Server.ConnectionFromClient;

using PlasticPipe.Server;
using static PlasticPipe.Server.ConnectionFromClientList;

namespace PlasticPipe.PlasticProtocol.Server
{
    /// <summary>
    /// Serves one TCP endpoint on a background thread. When the accept loop ends without a stop
    /// request it is relaunched, and each accepted socket is handed to a ConnectionFromClient.
    /// Once started it is registered in NetworkControl, which pauses, restarts and stops it.
    /// </summary>
    public class ServerBasedOnTcpSocket : IPlasticProtocolServer, INetworkControl
    {
        public ServerBasedOnTcpSocket(
            IStubList stubList,
            FlexibleBufferPool compressionBufferPool,
            ICheckNetworkAllowList checkNetworkAllowList,
            IDenyAccessToUser denyAccessToUser,
            IPEndPoint bindEndPoint,
            SocketSettings socketSettings,
            bool rejectRemoteRequests,
            bool reuseAddress,
            AcceptLoopParams acceptLoopParams)
        {
            mStubList = stubList;
            mCompressionBufferPool = compressionBufferPool;
            mCheckNetworkAllowList = checkNetworkAllowList;
            mDenyAccessToUser = denyAccessToUser;
            mBindEndPoint = bindEndPoint;
            mSocketSettings = socketSettings;
            mRejectRemoteRequests = rejectRemoteRequests;
            mReuseAddress = reuseAddress;
            mAcceptLoopParams = acceptLoopParams;
        }

        void IPlasticProtocolServer.Start()
        {
            // The thread is started before registration, so a NetworkControl call may reach this
            // instance while the first listener is still being created.
            mThread = StartBackgroundThread(ThreadProc);
            NetworkControl.Register(this);
        }

        /// <summary>
        /// The paused flag is set before the listener is stopped, so the accept thread sees it and
        /// waits for RestartAccept instead of relaunching.
        /// </summary>
        void INetworkControl.PauseAccept()
        {
            lock (mServerStoppedLock)
            {
                mbIsAcceptPaused = true;
            }

            mLog.InfoFormat("Port: {0}. Accept paused", mBindEndPoint.Port);

            // The listener field is read without the lock, so a listener published just after this
            // read is not stopped here; AcceptLoop then sees the flag before its next accept and
            // returns.
            TryStopTcpListener(mListener);
        }

        void INetworkControl.RestartAccept()
        {
            lock (mServerStoppedLock)
            {
                mbIsAcceptPaused = false;
                // Wakes the accept thread blocked in WaitForRestart, which then starts a new
                // listener on the same endpoint.
                Monitor.PulseAll(mServerStoppedLock);
            }
        }

        void INetworkControl.Stop()
        {
            ((IPlasticProtocolServer)this).Stop();
        }

        void IPlasticProtocolServer.UpdateSocketSettings(SocketSettings socketSettings)
        {
            // Read by AcceptLoop for every new socket, so only connections accepted after this
            // call get the new settings.
            mSocketSettings = socketSettings;
            mLog.InfoFormat("Port: {0}. Updated socket settings", mBindEndPoint.Port);
        }

        void IPlasticProtocolServer.Stop()
        {
            mLog.InfoFormat("Port: {0}. Stopping", mBindEndPoint.Port);

            // The flag is set first so that any exception or early return on the accept thread is
            // read as a stop and not as a failure to relaunch.
            StopServer();

            TcpListener listener;
            lock (mServerStoppedLock)
            {
                listener = mListener;
            }

            // No listener means the thread is paused or has not published one yet. A paused thread
            // is woken by StopServer's pulse, and a thread still starting sees the flag after
            // StartListening, stops its own listener and exits, so no join is needed here.
            if (listener == null)
            {
                return;
            }

            // Stopping the listener makes the blocking AcceptSocket throw, and AcceptLoop breaks
            // because the stopped flag is set; only then can the join return.
            listener.Stop();
            mThread.Join();
        }

        void IPlasticProtocolServer.SetCertificate(X509Certificate cert)
        {
            if (mListener != null)
            {
                mLog.InfoFormat(
                    "Port: {0}. Assigned SSL certificate", mBindEndPoint.Port);
            }

            // Read for each accepted connection, so a new certificate applies only to later
            // connections.
            mX509Certificate = cert;
        }

        void ThreadProc()
        {
            // Counts consecutive launches, including ones that threw, and is reset only when a run
            // accepted a connection or was paused. With MaxAcceptLoopLaunchRetries = 3, launches
            // #1 to #3 run, and the fourth pass gives 4 > 3, so StopMainLoopAction is invoked and
            // the thread ends.
            int retries = 0;

            while (true)
            {
                try
                {
                    mLog.DebugFormat("Port: {0}. AcceptLoop launch retry #{1} (out of {2})",
                        mBindEndPoint.Port, ++retries, mAcceptLoopParams.MaxAcceptLoopLaunchRetries);

                    if (retries > mAcceptLoopParams.MaxAcceptLoopLaunchRetries)
                    {
                        mLog.DebugFormat("Port: {0}. AcceptLoop exceeded the maximum number of launch " +
                                        "retries ({1})", mBindEndPoint.Port,
                            mAcceptLoopParams.MaxAcceptLoopLaunchRetries);
                        mAcceptLoopParams.StopMainLoopAction.Invoke();
                        return;
                    }

                    // Throws when the port cannot be bound; the catch below logs it, and the next
                    // pass of the loop counts as another launch.
                    TcpListener listener = StartListening(mBindEndPoint,
                        mRejectRemoteRequests,
                        mReuseAddress);

                    // Checked under the lock, so a Stop that ran during StartListening is not
                    // missed: this listener is closed here because Stop saw no listener to close.
                    lock (mServerStoppedLock)
                    {
                        if (mbIsServerStopped)
                        {
                            TryStopTcpListener(listener);
                            break;
                        }

                        mListener = listener;
                    }

                    if (mRejectRemoteRequests)
                    {
                        // Only the loopback listener's socket gets this setting.
                        EnableTcpFastPath.Enable(mListener.Server);
                    }

                    // Returns only after the listener fails, the server is stopped or accept is
                    // paused; the count decides below whether the launch counter is reset.
                    uint acceptedConnections = AcceptLoop(mListener);

                    if (IsServerStopped())
                    {
                        break;
                    }

                    // A pause spends no launch retry: the thread waits, and listens again on the
                    // same endpoint once restarted.
                    if (IsAcceptPaused())
                    {
                        TryStopTcpListener(mListener);
                        mListener = null;
                        retries = 0;

                        if (!WaitForRestart())
                        {
                            break;
                        }

                        continue;
                    }

                    mLog.ErrorFormat(
                        "Port: {0}. AcceptLoop exited unexpectedly after {1} connections - Will retry again",
                        mBindEndPoint.Port, acceptedConnections);

                    // A run that accepted at least one connection counts as healthy, so only
                    // back-to-back launches that accept nothing use up the retry budget.
                    if (acceptedConnections > 0)
                    {
                        retries = 0;
                    }

                    TryStopTcpListener(mListener);
                    mListener = null;
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat(
                        "Port: {0}. There was a fatal error on the TcpServer: {1}.",
                        mBindEndPoint.Port, e.Message);

                    // check the flag before logging a retry, so it's faster to shutdown
                    if (IsServerStopped())
                    {
                        break;
                    }

                    mLog.ErrorFormat("Port: {0}. Will retry to launch the AcceptLoop",
                        mBindEndPoint.Port);
                }
            }

            mLog.DebugFormat("Port: {0}. AcceptLoop thread stopped",
                mBindEndPoint.Port);
        }

        /// <summary>
        /// Static and side-effect free apart from the listener it returns, so each launch gets a
        /// fresh socket.
        /// </summary>
        static TcpListener StartListening(
            IPEndPoint bindEndPoint,
            bool rejectRemoteRequests, bool reuseAddress)
        {
            TcpListener result;

            if (rejectRemoteRequests)
            {
                mLog.InfoFormat("Server listening locally on port {0}", bindEndPoint.Port);
                // In this mode only the port of bindEndPoint is used; the listener is bound to the
                // loopback address whatever address the endpoint holds.
                result = new TcpListener(IPAddress.Loopback, bindEndPoint.Port);
            }
            else
            {
                result = new TcpListener(bindEndPoint);
                // ReuseAddress is set only on this branch, before Start binds the socket, because
                // the option has no effect once the socket is bound.
                result.Server.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress,
                    reuseAddress);
            }

            // Linger with a zero timeout makes Stop close the listening socket at once, without
            // waiting.
            result.Server.LingerState = new LingerOption(true, 0);

            result.Start();

            return result;
        }

        /// <summary>
        /// Returns how many sockets were accepted; ThreadProc uses this to tell a listener that
        /// served clients from one that failed straight away.
        /// </summary>
        uint AcceptLoop(TcpListener listener)
        {
            uint totalAcceptedConnections = 0;
            // Value of the accepted count at the last accept error. Two errors with no connection
            // accepted between them end the loop. For example, the first error after 0 connections
            // breaks at once (0 == 0); after 5 connections the first error stores 5 and the loop
            // goes on, and a second error with the count still at 5 breaks.
            uint lastAcceptedConnectionsOnError = 0;

            // Checked before each accept too, for a pause that came before this listener was
            // assigned and so could not stop it.
            while (!IsAcceptPaused())
            {
                try
                {
                    mLog.DebugFormat(
                        "port {0,4} - Waiting to accept connection",
                        mBindEndPoint.Port);

                    // A failure while configuring the new socket is thrown from here to the outer
                    // catch, so it is not counted and it counts as an accept error.
                    Socket socket = AcceptConnection(listener);

                    // Counted before the hand-off, so a connection that fails in
                    // StartProcessMessage still counts as accepted.
                    totalAcceptedConnections++;

                    try
                    {
                        if (mSocketSettings != null)
                        {
                            SocketSettings.ApplyToSocket(socket, mSocketSettings);
                        }

                        IServerSideSocket serverSocket = new ServerSideSocket(socket);

                        mLog.DebugFormat("conn {0,4}. port {1, 4}. Connection accepted from [{2}]",
                            serverSocket.GetSocketId(), mBindEndPoint.Port, serverSocket.GetClientAddress());

                        StartProcessMessage(serverSocket);
                    }
                    catch (SocketException e)
                    {
                        mLog.ErrorFormat(
                            "Unexpected socket exception handling the client connection: {0} ({1})",
                            e.Message, e.SocketErrorCode);
                        mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
                    }
                }
                catch (SocketException e)
                {
                    // Stopping the listener from Stop or PauseAccept surfaces here as a
                    // SocketException, which is the normal way out and is not logged.
                    if (IsServerStopped() || IsAcceptPaused())
                    {
                        break;
                    }

                    mLog.ErrorFormat(
                        "Unexpected socket Exception caught in the accept loop. Finishing thread. " +
                        "{0} {1}. Error code: {2}",
                        e.GetType(), e.Message, e.SocketErrorCode);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);

                    if (lastAcceptedConnectionsOnError == totalAcceptedConnections)
                    {
                        // Avoid tight loop in case the error is consistent and
                        // the listener keeps failing. Hopefully we won't end up
                        // with a huge number of connections though.

                        // Log the error and break, but don't terminate the
                        // process
                        break;
                    }

                    // update the count
                    lastAcceptedConnectionsOnError = totalAcceptedConnections;
                }
                catch (Exception e)
                {
                    // Any other exception ends this run; ThreadProc then decides whether to
                    // relaunch.
                    if (IsServerStopped() || IsAcceptPaused())
                    {
                        break;
                    }

                    mLog.ErrorFormat("Exception caught in the accept loop. Socket accept thread stopped: {0} {1}",
                        e.GetType(), e.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);

                    break;
                }
            }

            return totalAcceptedConnections;
        }

        /// <summary>
        /// The extra options are applied right after accept. If setting them fails, the socket is
        /// closed before the exception is rethrown, so the caller never gets a socket it must
        /// close.
        /// </summary>
        static Socket AcceptConnection(TcpListener listener)
        {
            Socket socket = listener.AcceptSocket();

            try
            {
                socket.SetSocketOption(
                    SocketOptionLevel.Tcp,
                    SocketOptionName.Debug, 1);
                // Linger on with a 3-second timeout: closing the client socket waits up to 3
                // seconds for unsent data.
                LingerOption lingerOption = new LingerOption(true, 3);
                socket.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.Linger, lingerOption);

                return socket;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error happened during accept connection: {0}",
                    e.Message);

                socket.Close();
                throw;
            }
        }

        /// <summary>
        /// Wraps the socket in a connection and starts its message processing; this method returns
        /// once processing has begun, not when the connection ends.
        /// </summary>
        void StartProcessMessage(IServerSideSocket socket)
        {
            ConnectionFromClient connection =
                ConnectionFromClient.Create(
                    socket,
                    mStubList,
                    mCompressionBufferPool,
                    mCheckNetworkAllowList,
                    mDenyAccessToUser);

            try
            {
                if (mRejectRemoteRequests)
                {
                    // Marks connections accepted in loopback-only mode before processing starts.
                    connection.PortIsListeningLocallyOnly();
                }

                connection.BeginProcessMessages(mX509Certificate);
            }
            catch (Exception e)
            {
                ((IConnection)connection).FinishConn();

                mLog.ErrorFormat(
                    "Exception caught in SocketServer. StartProcessMessage: {0} {1}", e.GetType(), e.Message);
            }
        }

        /// <summary>
        /// Used on paths where the listener may already be stopped or null; errors from Stop are
        /// dropped so cleanup never breaks the accept thread.
        /// </summary>
        static void TryStopTcpListener(TcpListener listener)
        {
            if (listener == null)
            {
                return;
            }

            try
            {
                listener.Stop();
            }
            catch
            {
                // ignore
            }
        }

        static Thread StartBackgroundThread(ThreadStart task)
        {
            Thread result = new Thread(task);
            // A background thread does not keep the process alive if Stop is never called.
            result.IsBackground = true;
            result.Name = "ServerBasedOnTcpSocket_AcceptLoop";
            result.Start();
            return result;
        }

        /// <summary>
        /// The flags are written by the thread calling Stop or PauseAccept and read by the accept
        /// thread, hence the lock.
        /// </summary>
        bool IsServerStopped()
        {
            lock (mServerStoppedLock)
            {
                return mbIsServerStopped;
            }
        }

        void StopServer()
        {
            lock (mServerStoppedLock)
            {
                mbIsServerStopped = true;
                Monitor.PulseAll(mServerStoppedLock);
            }
        }

        bool IsAcceptPaused()
        {
            lock (mServerStoppedLock)
            {
                return mbIsAcceptPaused;
            }
        }

        /// <summary>
        /// Returns false when the server is stopped while paused.
        /// </summary>
        bool WaitForRestart()
        {
            lock (mServerStoppedLock)
            {
                while (mbIsAcceptPaused && !mbIsServerStopped)
                {
                    Monitor.Wait(mServerStoppedLock);
                }

                return !mbIsServerStopped;
            }
        }

        IStubList mStubList;

        /// <summary>
        /// Written by the accept thread under the lock when published, and cleared by the same
        /// thread after each run; Stop reads it under the lock.
        /// </summary>
        TcpListener mListener = null;

        readonly bool mRejectRemoteRequests;
        readonly bool mReuseAddress;
        readonly IPEndPoint mBindEndPoint;

        bool mbIsServerStopped = false;
        bool mbIsAcceptPaused = false;
        /// <summary>
        /// Guards both flags and mListener, and is the monitor that WaitForRestart waits on.
        /// </summary>
        object mServerStoppedLock = new object();

        Thread mThread;

        SocketSettings mSocketSettings;
        AcceptLoopParams mAcceptLoopParams;

        FlexibleBufferPool mCompressionBufferPool;
        ICheckNetworkAllowList mCheckNetworkAllowList;
        IDenyAccessToUser mDenyAccessToUser;

        X509Certificate mX509Certificate;

        static readonly ILog mLog = LogManager.GetLogger("networkserver");
    }
}
