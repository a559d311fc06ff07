/*
 * Runs a UDT accept loop on a background thread, with a single launch per thread and no retry, so
 * any exception ends listening until accept is restarted. Each accepted socket gets the current
 * socket settings and is handed to a new ConnectionFromClient with the current certificate. Stop
 * cancels a token source shared by every accept thread, closes the listening socket and joins the
 * thread. PauseAccept closes the socket and joins the thread too, and RestartAccept starts a new
 * thread on the same endpoint with the same token. The listening socket is published through a
 * small locked getter and setter so the control methods can close it from another thread.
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
using PlasticPipe.Udt;

namespace PlasticPipe.PlasticProtocol.Server
{
    /// <summary>
    /// Serves one UDT endpoint with a single launch and no relaunch. Any failure ends listening on
    /// this port. Once started it is registered in NetworkControl: a pause ends the accept thread
    /// and a restart starts a new one on the same endpoint.
    /// </summary>
    public class ServerBasedOnUdtSocket : IPlasticProtocolServer, INetworkControl
    {
        public ServerBasedOnUdtSocket(
            IStubList stubList,
            FlexibleBufferPool compressionBufferPool,
            ICheckNetworkAllowList checkNetworkAllowList,
            IDenyAccessToUser denyAccessToUser,
            IPEndPoint bindEndPoint,
            SocketSettings socketSettings,
            bool reuseAddress)
        {
            mStubList = stubList;
            mCompressionBufferPool = compressionBufferPool;
            mCheckNetworkAllowList = checkNetworkAllowList;
            mDenyAccessToUser = denyAccessToUser;
            mBindEndPoint = bindEndPoint;
            mSocketSettings = socketSettings;
            mReuseAddress = reuseAddress;
        }

        void IPlasticProtocolServer.Start()
        {
            // A second Start is ignored. mAcceptThread is never cleared, so after Stop this
            // instance cannot be started again.
            if (mAcceptThread != null)
            {
                mLog.WarnFormat(
                    "Attempted to start an already started {0} instance",
                    nameof(ServerBasedOnUdtSocket));
                return;
            }

            // Created once per Start and shared by every thread that RestartAccept launches later,
            // so one Cancel stops whichever thread is running.
            mCancellationTokenSource = new CancellationTokenSource();
            StartAcceptThread();
            NetworkControl.Register(this);
        }

        void StartAcceptThread()
        {
            mAcceptThread = new Thread(ThreadProc);
            mAcceptThread.IsBackground = true;
            mAcceptThread.Name = "ServerBasedOnUdtSocket_AcceptLoop";
            // The token is passed as the thread's state object, and ThreadProc casts it back.
            mAcceptThread.Start(mCancellationTokenSource.Token);
        }

        /// <summary>
        /// The paused flag is set before the listener is closed, so the accept thread ends without
        /// logging an error, and it is joined, so RestartAccept can start a new one.
        /// </summary>
        void INetworkControl.PauseAccept()
        {
            // Pausing twice, or before Start, does nothing.
            if (mAcceptThread == null || mbIsAcceptPaused)
            {
                return;
            }

            // Set before the socket is closed, so the loop reads the resulting exception as a
            // pause and ThreadProc logs no unexpected exit.
            mbIsAcceptPaused = true;

            var udtSocket = GetUdtSocket();

            if (udtSocket != null)
            {
                // Cleared before closing, so the accept thread, Stop and a later pause do not
                // close the same socket twice through the field.
                SetUdtSocket(null);
                TryCloseUdtSocket(udtSocket);
            }

            // After the join no accept thread is running, so RestartAccept can start a new one
            // without two threads sharing the endpoint.
            mAcceptThread.Join();
        }

        /// <summary>
        /// A stopped server is not started again.
        /// </summary>
        void INetworkControl.RestartAccept()
        {
            // Does nothing unless paused, and nothing after Stop, because Stop cancels the shared
            // token source.
            if (!mbIsAcceptPaused || mCancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            mbIsAcceptPaused = false;
            StartAcceptThread();
        }

        void INetworkControl.Stop()
        {
            ((IPlasticProtocolServer)this).Stop();
        }

        void IPlasticProtocolServer.UpdateSocketSettings(SocketSettings socketSettings)
        {
            mSocketSettings = socketSettings;
            mLog.InfoFormat("Port: {0}. Updated socket settings", mBindEndPoint.Port);
        }

        void IPlasticProtocolServer.Stop()
        {
            mLog.InfoFormat("Port: {0}. Stopping", mBindEndPoint.Port);

            // Nothing was started, so there is no thread or token source to tear down.
            if (mAcceptThread == null)
            {
                return;
            }

            // Cancelled before the socket is closed, so the exit of the accept loop is read as a
            // cancellation and ThreadProc returns without logging an error.
            mCancellationTokenSource.Cancel();

            var udtSocket = GetUdtSocket();

            if (udtSocket != null)
            {
                SetUdtSocket(null);
                TryCloseUdtSocket(udtSocket);
            }

            mAcceptThread.Join();
            // Disposed only after the join, because the accept thread reads the token until it
            // ends.
            mCancellationTokenSource.Dispose();
        }

        void IPlasticProtocolServer.SetCertificate(X509Certificate cert)
        {
            mX509Certificate = cert;
        }

        /// <summary>
        /// A failure to bind or listen goes to the catch below and ends this thread; nothing
        /// relaunches it.
        /// </summary>
        void ThreadProc(object state)
        {
            var stateToken = (CancellationToken)state;

            try
            {
                UdtSocket listener = StartListening(
                    mBindEndPoint,
                    mReuseAddress);

                // Published so that Stop and PauseAccept can close it from their own threads.
                SetUdtSocket(listener);

                AcceptLoop(listener, stateToken);

                if (stateToken.IsCancellationRequested)
                {
                    // On Stop the socket was already taken and closed by Stop, so there is nothing
                    // left to clean up here.
                    return;
                }

                // After a pause the socket is closed here too, in case the pause came before it
                // was published.
                if (!mbIsAcceptPaused)
                {
                    mLog.ErrorFormat(
                        "Port: {0}. AcceptLoop exited unexpectedly",
                        mBindEndPoint.Port);
                }

                SetUdtSocket(null);
                TryCloseUdtSocket(listener);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Port: {0}. Something wrong happened and the server will stop listening in this port. {1}",
                    mBindEndPoint.Port,
                    e.Message);
            }
        }

        /// <summary>
        /// maxConnections is the backlog passed to Listen; callers here rely on the default of 10.
        /// </summary>
        static UdtSocket StartListening(
            IPEndPoint bindEndPoint,
            bool reusePort,
            int maxConnections = 10)
        {
            UdtSocket udtSocket = new UdtSocket(
                AddressFamily.InterNetwork, SocketType.Stream);
            // The reuse option is enabled before Bind, since it must be set on an unbound socket
            // to affect the bind.
            if (reusePort)
            {
                udtSocket.EnableSoReusePort();
            }

            udtSocket.Bind(bindEndPoint);
            udtSocket.Listen(maxConnections);

            return udtSocket;
        }

        void AcceptLoop(UdtSocket listener, CancellationToken ct)
        {
            // Both conditions are checked before each accept; a cancel or pause that arrives
            // during a blocking accept is seen in the catch blocks once accept ends with an
            // exception.
            while (!ct.IsCancellationRequested && !mbIsAcceptPaused)
            {
                try
                {
                    mLog.DebugFormat(
                        "port {0, 4} - Waiting to accept connection", mBindEndPoint.Port);

                    UdtSocket udtSocket = AcceptConnection(listener);

                    // Read for each new socket, so only connections accepted after
                    // UpdateSocketSettings get the new settings.
                    if (mSocketSettings != null)
                    {
                        SocketSettings.ApplyToUdtSocket(udtSocket, mSocketSettings);
                    }

                    IServerSideSocket socket = new UdtServerSocket(udtSocket);

                    mLog.DebugFormat(
                        "conn {0,4}. port {1, 4}. Connection accepted from [{2}]",
                        socket.GetSocketId(), mBindEndPoint.Port, socket.GetClientAddress());

                    StartProcessMessage(socket);
                }
                catch (OperationCanceledException e)
                {
                    // A cancellation raised with the token set is the normal stop path and is
                    // logged as info; otherwise it is treated as an error.
                    if (ct.IsCancellationRequested)
                    {
                        mLog.Info("Cancelation requested, socket accept thread stopped");
                        break;
                    }

                    mLog.Error("OperationCanceledException caught in the accept loop. Socket accept thread stopped.");
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
                    break;
                }
                catch (SocketException e)
                {
                    // Closing the socket during a pause shows up here, and it ends the loop
                    // without an error log.
                    if (mbIsAcceptPaused)
                    {
                        break;
                    }

                    mLog.ErrorFormat(
                        "Unexpected SocketException caught in the accept loop. Socket accept thread stopped: '{0}'. Error code: {1}",
                        e.Message, e.SocketErrorCode);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
                    break;
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat(
                        "Unhandled exception ({0}) caught in the accept loop. Socket accept thread stopped: {1}",
                        e.GetType(), e.Message);
                    mLog.DebugFormat("StackTrace: {0}{1}", Environment.NewLine, e.StackTrace);
                    break;
                }
            }

            mLog.Debug("Accept loop thread stopping");
        }

        /// <summary>
        /// Accept blocks until a client connects or the listening socket is closed.
        /// </summary>
        static UdtSocket AcceptConnection(UdtSocket listener)
        {
            UdtSocket socket = listener.Accept();

            try
            {
                return socket;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error happened during accept connection: {0}", e.Message);

                socket.Close();
                throw;
            }
        }

        /// <summary>
        /// Starts message processing for the new connection; unlike the TCP server, the connection
        /// is never marked as local-only.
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
                connection.BeginProcessMessages(mX509Certificate);
            }
            catch (Exception e)
            {
                ((IConnection)connection).FinishConn();

                mLog.ErrorFormat(
                    "Exception caught in SocketServer. StartProcessMessage: {0} {1}",
                    e.GetType(), e.Message);
            }
        }

        UdtSocket GetUdtSocket()
        {
            lock (mUdtSocketSyncLock)
            {
                return mUdtSocket;
            }
        }

        void SetUdtSocket(UdtSocket udtSocket)
        {
            lock (mUdtSocketSyncLock)
            {
                mUdtSocket = udtSocket;
            }
        }

        /// <summary>
        /// Closing may fail if the socket is already closed, so errors are dropped to keep the
        /// control paths and the accept thread from throwing.
        /// </summary>
        static void TryCloseUdtSocket(UdtSocket udtSocket)
        {
            if (udtSocket == null)
            {
                return;
            }

            try
            {
                udtSocket.Close();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Guards only mUdtSocket; the pause flag is volatile and the token has its own thread-safe
        /// state.
        /// </summary>
        readonly object mUdtSocketSyncLock = new object();

        Thread mAcceptThread;

        UdtSocket mUdtSocket;

        readonly IStubList mStubList;

        readonly FlexibleBufferPool mCompressionBufferPool;
        readonly ICheckNetworkAllowList mCheckNetworkAllowList;
        readonly IDenyAccessToUser mDenyAccessToUser;

        readonly IPEndPoint mBindEndPoint;
        readonly bool mReuseAddress;

        SocketSettings mSocketSettings;
        X509Certificate mX509Certificate;

        /// <summary>
        /// Set by Start and disposed by Stop.
        /// </summary>
        CancellationTokenSource mCancellationTokenSource;

        /// <summary>
        /// Written by the control thread and read by the accept thread without a lock, so it is
        /// volatile to make the write visible to the loop.
        /// </summary>
        volatile bool mbIsAcceptPaused;

        static readonly ILog mLog = LogManager.GetLogger("networkserver");
    }
}
