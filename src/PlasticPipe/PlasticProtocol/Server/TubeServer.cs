/*
 * Keeps a server connected to a tube server through one control connection, serviced by a
 * background thread. Initialize must be called first: it builds the TubeListener, stores the DNS
 * resolver and starts an asynchronous connect that does nothing when no configuration can be read.
 * ConnectToPlasticTube connects on the caller's thread and fails when the configuration is
 * missing. DisconnectFromPlasticTube stops the connection and its thread. Each data socket handed
 * over by the control connection goes to TubeListener, which wraps it in a ConnectionFromClient
 * and starts message processing with the server certificate.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using PlasticPipe.Certificates;
using PlasticPipe.Client;
using PlasticPipe.Server;
using PlasticPipe.Tube;


namespace PlasticPipe.PlasticProtocol.Server
{
    public class TubeServer
    {
        public void Initialize(
            int connTimeoutMillisec,
            DnsResolveNameToIp dnsNameToIp,
            ConnectionFromClient.IStubList stubList,
            FlexibleBufferPool lz4BufferPool,
            ConnectionFromClient.ICheckNetworkAllowList checkNetworkAllowList,
            ConnectionFromClient.IDenyAccessToUser denyAccessToUser,
            X509Certificate x509Certificate)
        {
            // Without a supplied certificate, a self-signed one is generated. AutoGenerateSslCert
            // can still return null, and that null is passed on to the listener.
            if (x509Certificate == null)
            {
                x509Certificate = AutoGenerateSslCert();
            }

            mTubeListener = new TubeListener(stubList, lz4BufferPool, checkNetworkAllowList, denyAccessToUser, x509Certificate);
            mDnsNameToIp = dnsNameToIp;

            AsyncConnectToPlasticTube(connTimeoutMillisec);
        }

        public void ConnectToPlasticTube(int connTimeoutMillisec)
        {
            // A user might not have a tube configuration even if tube is enabled (but only 
            // for the user that enabled tube and created that configuration)
            // This way we won't have any errors due to absence of configuration for any other
            // user that tries to connect.
            PlasticTubeConfiguration tubeConfig = ReadConfiguration();
            // Unlike the path used by Initialize, a missing configuration here is an error for the
            // caller.
            if (tubeConfig == null)
            {
                throw new CmException("TUBE_CONF_UNAVAILABLE");
            }

            lock (mTubeLock)
            {
                // A live thread with a working connection makes this call a no-op. A live thread
                // whose connection dropped is torn down first, so only one listening thread
                // exists.
                if (IsThreadTubeAlive())
                {
                    if (IsConnectedToPlasticTube())
                        return;

                    DisconnectFromPlasticTube();
                }

                mTubeControlConnection = new PlasticPipe.Tube.TubeControlConnection(
                    tubeConfig,
                    mTubeListener,
                    mDnsNameToIp);

                // Connect runs while mTubeLock is held, so other calls that take the lock wait
                // until it succeeds, fails or times out. The thread is started only after Connect
                // returns normally.
                mTubeControlConnection.Connect(connTimeoutMillisec);

                mTubeThread = StartBackgroundThread(Listen, connTimeoutMillisec);
            }
        }

        public void DisconnectFromPlasticTube()
        {
            lock(mTubeLock)
            {
                // A null thread means no connection was started or it was already disconnected, so
                // the call just returns.
                if (mTubeThread == null)
                    return;

                // Disconnecting first lets the listening thread leave its loop. The thread then
                // gets about one second to finish before it is aborted.
                mTubeControlConnection.Disconnect();

                WaitThreadToFinish(mTubeThread);

                if (mTubeThread.IsAlive)
                    mTubeThread.Abort();

                mTubeThread = null;
                mTubeControlConnection = null;
            }
        }

        public bool IsConnectedToPlasticTube()
        {
            lock (mTubeLock)
            {
                if (mTubeControlConnection == null)
                    return false;

                return mTubeControlConnection.IsConnected();
            }
        }

        void AsyncConnectToPlasticTube(int connTimeoutMillisec)
        {
            lock(mTubeLock)
            {
                PlasticTubeConfiguration tubeConfig = ReadConfiguration();
                // A missing configuration is only logged by ReadConfiguration, so Initialize
                // completes without a tube connection.
                if (tubeConfig == null)
                    return;

                mTubeControlConnection = new PlasticPipe.Tube.TubeControlConnection(
                    tubeConfig,
                    mTubeListener,
                    mDnsNameToIp);

                // ConnectAndListen does the connect on the new thread, so Initialize returns
                // without waiting for the network.
                mTubeThread = StartBackgroundThread(ConnectAndListen, connTimeoutMillisec);
            }
        }

        bool IsThreadTubeAlive()
        {
            return mTubeThread != null && mTubeThread.IsAlive;
        }

        void WaitThreadToFinish(Thread thread)
        {
            // Polls every 100 ms and gives up once more than 1000 ms have passed, whether or not
            // the thread has ended.
            int start = Environment.TickCount;

            while (thread.IsAlive)
            {
                int elapsedTime = Environment.TickCount - start;

                if (elapsedTime > 1000)
                    return;

                Thread.Sleep(100);
            }

            // Thread has finished
        }

        /// <summary>
        /// Thread body used after a synchronous Connect. It unboxes the timeout passed to
        /// Thread.Start and sets up logging for this thread. An abort is logged as info and any
        /// other exception as a warning, and then the thread ends.
        /// </summary>
        void Listen(object objConnTimeoutMillisec)
        {
            int connTimeoutMillisec = (int)objConnTimeoutMillisec;
            LogInit.InitLogForTubeServerThread();
            try
            {
                mTubeControlConnection.ListenAndReconnect(connTimeoutMillisec);
            }
            catch (ThreadAbortException)
            {
                mLog.InfoFormat("The tube control connection thread was aborted.");
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("the tube control connection thread stopped. {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Thread body for the asynchronous path. Unlike Listen, it does not set up thread logging
        /// and catches only ThreadAbortException.
        /// </summary>
        void ConnectAndListen(object objConnTimeoutMillisec)
        {
            int connTimeoutMillisec = (int)objConnTimeoutMillisec;

            try
            {
                mTubeControlConnection.ConnectAndListen(connTimeoutMillisec);
            }
            catch (ThreadAbortException)
            {
                mLog.InfoFormat("The tube control connection thread was aborted.");
            }
        }

        static Thread StartBackgroundThread(
            ParameterizedThreadStart task,
            int connTimeoutMillisec)
        {
            // A background thread doesn't keep the process alive. The timeout is boxed into the
            // object argument that Listen and ConnectAndListen unbox.
            Thread result = new Thread(task);

            result.IsBackground = true;
            result.Start(connTimeoutMillisec);

            return result;
        }

        /// <summary>
        /// Turns any read failure into null, logged at info level, so callers only have to test for
        /// null.
        /// </summary>
        static PlasticTubeConfiguration ReadConfiguration()
        {
            try
            {
                return PlasticTubeConfigurationReader.ReadConfiguration();
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("Can't read plastic tube configuration. {0}", ex.Message);
                return null;
            }
        }

        private static X509Certificate AutoGenerateSslCert()
        {
            // Creates the pfx file, then loads it with the self-signed certificate password. A
            // failed load is logged as a warning and yields null.
            string pfxPath = SelfSignedCertificate.GetFullPathForPfx("ssl-certificate.pfx");
            SelfSignedCertificate.Create(pfxPath);
            X509Certificate cert = PfxCertificate.Load(pfxPath, Codice.CM.Server.StartPlasticProtocolServer.SELF_SIGNED_CERTIFICATE_PASSWORD);
            if (cert == null)
            {
                mLog.Warn("Tube won't be initialized because the self-generated certificate was not created correctly");
                return null;
            }
            mLog.Info("Auto-generated SSL certificate created during Tube Server initialization");
            return cert;
        }

        /// <summary>
        /// Holds the server dependencies captured at Initialize and turns each tube data socket
        /// into a ConnectionFromClient.
        /// </summary>
        private class TubeListener : PlasticPipe.Tube.TubeControlConnection.IProcessTubeDataConnection
        {
            void PlasticPipe.Tube.TubeControlConnection.IProcessTubeDataConnection.ProcessTubeDataConnection(
                Socket tubeSocket)
            {
                ConnectionFromClient conn = ConnectionFromClient.Create(
                    new ServerSideSocket(tubeSocket),
                    mStubList,
                    mLz4BufferPool,
                    mCheckNetworkAllowList,
                    mDenyAccessToUser);

                // If starting message processing throws, the connection is finished and the error
                // is logged. Nothing is rethrown to the control connection.
                try
                {
                    conn.BeginProcessMessages(mX509Certificate);
                }
                catch (Exception ex)
                {
                    ((ConnectionFromClientList.IConnection)conn).FinishConn();
                    mLog.ErrorFormat("Exception caught in TubeListener. ProcessTubeDataConnection: {0} {1}", ex.GetType(), ex.Message);
                }
            }

            internal TubeListener(
                ConnectionFromClient.IStubList stubList,
                FlexibleBufferPool lz4BufferPool,
                ConnectionFromClient.ICheckNetworkAllowList checkNetworkAllowList,
                ConnectionFromClient.IDenyAccessToUser denyAccessToUser,
                X509Certificate x509Certificate)
            {
                mStubList = stubList;
                mLz4BufferPool = lz4BufferPool;
                mCheckNetworkAllowList = checkNetworkAllowList;
                mDenyAccessToUser = denyAccessToUser;
                mX509Certificate = x509Certificate;
            }

            readonly ConnectionFromClient.IStubList mStubList;
            readonly FlexibleBufferPool mLz4BufferPool;
            readonly ConnectionFromClient.ICheckNetworkAllowList mCheckNetworkAllowList;
            readonly ConnectionFromClient.IDenyAccessToUser mDenyAccessToUser;
            readonly X509Certificate mX509Certificate;
        }


        DnsResolveNameToIp mDnsNameToIp;
        TubeListener mTubeListener;
        Thread mTubeThread;
        PlasticPipe.Tube.TubeControlConnection mTubeControlConnection;
        /// <summary>
        /// Guards mTubeThread and mTubeControlConnection, which are set and cleared together.
        /// </summary>
        object mTubeLock = new object();

        static ILog mLog = LogManager.GetLogger("Tube");
    }
}
