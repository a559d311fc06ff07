/*
 * Keeps an SSL control connection open to the tube server and waits on it for data-connection
 * requests. It answers each request by opening a new SSL socket to that server, sending an
 * acknowledgement and handing the socket to an IProcessTubeDataConnection. Connect makes one
 * attempt and throws on failure. ConnectAndListen retries until connected; ListenAndReconnect then
 * runs the request loop and, each time the loop ends, closes the connection, backs off and
 * reconnects. The current connection and a stop flag are shared under mLock, the backoff counter
 * changes through Interlocked, and Disconnect sets the stop flag for good so every loop winds
 * down.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Security;
using System.Net.Sockets;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils;

using Encoding = System.Text.Encoding;
using PlasticPipe.Client;
using PlasticPipe.Server;

namespace PlasticPipe.Tube
{
    internal class TubeControlConnection
    {
        /// <summary>
        /// The server object receives every accepted data socket, and dnsNameToIp resolves the
        /// configured server name for both the control socket and the data sockets.
        /// </summary>
        internal TubeControlConnection(
            PlasticTubeConfiguration tubeConfig,
            IProcessTubeDataConnection server,
            DnsResolveNameToIp dnsNameToIp)
        {
            mTubeConfig = tubeConfig;
            mSocketServer = server;
            mDnsNameToIp = dnsNameToIp;
        }

        /// <summary>
        /// Throws whatever the single attempt throws, and the socket is already closed by then. On
        /// success the connection becomes current, unless Disconnect has already run; in that case
        /// it is closed at once.
        /// </summary>
        internal void Connect(int connTimeoutMillisec)
        {
            TubeTcpClient newControlConnection = CreateTubeControlConnection(
                mTubeConfig, true, connTimeoutMillisec);

            HandleNewControlConnection(newControlConnection);
        }

        /// <summary>
        /// Blocks the calling thread until Disconnect. The first connection is retried with
        /// backoff, and ListenAndReconnect then picks it up from mControlConnection rather than
        /// from the discarded return value.
        /// </summary>
        internal void ConnectAndListen(int connTimeoutMillisec)
        {
            EstablishTubeControlConnectionWithRetries(mTubeConfig, connTimeoutMillisec);

            ListenAndReconnect(connTimeoutMillisec);
        }

        /// <summary>
        /// Reads the current connection once under the lock; later iterations use the one returned
        /// by each reconnect. The stop flag is checked after every step that can block, so a
        /// Disconnect during the main loop, the close or the sleep ends the method without another
        /// reconnect.
        /// </summary>
        internal void ListenAndReconnect(int connTimeoutMillisec)
        {
            TubeTcpClient tubeConnection;
            lock (mLock)
            {
                tubeConnection = mControlConnection;
            }

            while (!IsStopped)
            {
                ExecuteTubeControlMainLoop(
                    mSocketServer,
                    mTubeConfig,
                    tubeConnection,
                    connTimeoutMillisec,
                    mDnsNameToIp);

                if (IsStopped)
                    break;

                // The main loop ended because the socket died, a request could not be read or
                // accepted, or an exception was logged. In every case this connection is dropped
                // and a fresh one is made.
                CloseControlConnection(tubeConnection);

                if (IsStopped)
                    break;

                SleepRetryPeriod();

                if (IsStopped)
                    break;

                // If the control connection is manually closed by the user, we don't want to
                // automatically reopen the connection. The exception is once or for some reason
                // we lose the connection. In that case, we stop when the user closes the connection.

                tubeConnection = EstablishTubeControlConnectionWithRetries(
                    mTubeConfig, connTimeoutMillisec);
            }
        }

        /// <summary>
        /// Returns null only when Disconnect stops the retries. Each failed attempt sleeps for
        /// SleepRetryPeriod's wait, which follows the backoff table as failures accumulate.
        /// </summary>
        TubeTcpClient EstablishTubeControlConnectionWithRetries(
            PlasticTubeConfiguration tubeConfig,
            int connTimeoutMillisec)
        {
            TubeTcpClient resultConnection = null;

            while (!IsStopped && (resultConnection =
                   CreateTubeControlConnection(tubeConfig, false, connTimeoutMillisec)) == null)
            {
                SleepRetryPeriod();
            }

            // A null result is ignored here. A non-null one resets the backoff counter, or is
            // closed if Disconnect ran during the attempt.
            HandleNewControlConnection(resultConnection);

            return resultConnection;
        }

        /// <summary>
        /// Sets the stop flag and clears the current connection under one lock, then closes the old
        /// connection outside it. Nothing resets the flag, so this instance cannot be reconnected
        /// afterwards.
        /// </summary>
        internal void Disconnect()
        {
            TubeTcpClient controlConnection = StopCurrentTubeConnection();

            CloseControlConnection(controlConnection);

            mLog.Info("Tube control connection manually closed.");
        }

        /// <summary>
        /// True only while a current connection exists and its SSL stream reports being
        /// authenticated. It is false after Disconnect, because the field is cleared.
        /// </summary>
        internal bool IsConnected()
        {
            lock (mLock)
            {
                return (mControlConnection != null
                          && mControlConnection.SslStream.IsAuthenticated);
            }
        }

        TubeTcpClient StopCurrentTubeConnection()
        {
            lock (mLock)
            {
                TubeTcpClient connection = mControlConnection;

                mbIsStopped = true;
                mControlConnection = null;
                return connection;
            }
        }

        /// <summary>
        /// The flag check and the store happen under the same lock. So either Disconnect sees this
        /// connection and closes it, or this method sees the flag and closes the connection itself;
        /// either way none stays open after a stop.
        /// </summary>
        void HandleNewControlConnection(TubeTcpClient controlConnection)
        {
            if (controlConnection == null)
                return;

            lock (mLock)
            {
                // in case the tube control connection has been closed.
                if (mbIsStopped)
                {
                    CloseControlConnection(controlConnection);
                    return;
                }

                // After a success, the next failure waits the shortest period again.
                ResetRetryOnConnectionSuccess();
                mControlConnection = controlConnection;
            }
        }

        /// <summary>
        /// The order matters: TCP connect to the resolved address, send the create request with
        /// user and password, then read the reply, which throws unless the result is OK. On any
        /// exception the client is closed, and bThrowException chooses between rethrowing (Connect)
        /// and returning null (the retry loops).
        /// </summary>
        TubeTcpClient CreateTubeControlConnection(
            PlasticTubeConfiguration tubeConf,
            bool bThrowException,
            int connTimeoutMillisec)
        {
            // The two named timings are added together only for the success log.
            CodeTimer slowConnectionTimer = new CodeTimer();

            TubeTcpClient socketClient = new TubeTcpClient();
            try
            {
                slowConnectionTimer.Start("socketConn");
                socketClient.Connect(
                    mDnsNameToIp.Resolve(tubeConf.Server),
                    tubeConf.Port,
                    tubeConf.Server,
                    connTimeoutMillisec);
                slowConnectionTimer.Stop("socketConn");

                slowConnectionTimer.Start("handshake");
                SendCreateControlConnectionRequest(socketClient, tubeConf);

                ReadCreateControlConnectionResponse(socketClient, tubeConf.UserName);
                slowConnectionTimer.Stop("handshake");

                mLog.InfoFormat(
                    "Control connection established {0} ms. Socket conn: {1} ms. Handshake: {2} ms",
                    slowConnectionTimer.Get("socketConn") + slowConnectionTimer.Get("handshake"),
                    slowConnectionTimer.Get("socketConn"),
                    slowConnectionTimer.Get("handshake"));

                return socketClient;
            }
            catch (Exception e)
            {
                LogException(
                    "Error establishing the Plastic Tube control connection", e);

                socketClient.Close();

                if (bThrowException)
                    throw;

                return null;
            }
        }

        static void SendCreateControlConnectionRequest(
            TubeTcpClient controlConn,
            PlasticTubeConfiguration tubeConf)
        {
            CreateControlConnPacket createControlConnPacket =
                CreateControlConnPacket.Build(tubeConf.UserName, tubeConf.Password);

            createControlConnPacket.Write(controlConn.Writer);
        }

        /// <summary>
        /// The first byte must be the control-connection response type; otherwise nothing more is
        /// read and an exception is thrown. A non-OK result throws with the server's error text.
        /// </summary>
        static void ReadCreateControlConnectionResponse(TubeTcpClient controlConn, string userName)
        {
            TubeMessagesTypes messageType = (TubeMessagesTypes)controlConn.Reader.ReadByte();
            if (messageType != TubeMessagesTypes.CREATE_CONTROL_CONN_RESP)
                throw new Exception(string.Format("Cannot establish a Plastic Tube control connection. " +
                    "Unexpected messsage type: {0}", messageType));

            CreateControlConnResponsePacket responsePacket = new CreateControlConnResponsePacket();
            responsePacket.Read(controlConn.Reader);

            if (responsePacket.Result != TubeResultStatus.OK)
                throw new Exception(string.Format(
                    "Cannot establish a Plastic Tube control connection. " + responsePacket.ErrorMsg));

            mLog.InfoFormat("Control connection established for client {0}", userName);
        }

        /// <summary>
        /// Sent only after 30 seconds without incoming data while the socket still looks alive. Its
        /// random Data value is logged before writing.
        /// </summary>
        static void SendKeepAliveControlConnectionRequest(TubeTcpClient controlConn)
        {
            KeepAliveControlConnPacket keepAlivePacket =
                    KeepAliveControlConnPacket.Build();

            mLog.InfoFormat("Sending keepalive {0}", keepAlivePacket.Data);

            keepAlivePacket.Write(controlConn.Writer);
        }

        /// <summary>
        /// Backoff: the wait is the table entry at the current retry count, or the last entry once
        /// the count runs past the table. Example: counts 0, 1, 2 and 3 wait 500, 2000, 10000 and
        /// 1000 ms, and count 6 and above wait 60000 ms. The counter rises after the sleep and
        /// returns to zero on the next success. A stop flag set beforehand skips both the sleep and
        /// the increment.
        /// </summary>
        void SleepRetryPeriod()
        {
            if (IsStopped)
                return;

            long retryCount = Interlocked.Read(ref mRetryCount);

            int[] WAIT_TIMES_MILLISECONDS =
                new int[] { 500, 2000, 10000, 1000, 30000, 1 * 1000, 60 * 1000 };

            int waitTime = WAIT_TIMES_MILLISECONDS[WAIT_TIMES_MILLISECONDS.Length - 1];
            if (retryCount < WAIT_TIMES_MILLISECONDS.Length)
            {
                waitTime = WAIT_TIMES_MILLISECONDS[retryCount];
            }

            mLog.InfoFormat(
                "Tube control connection waiting {0} ms before retrying. Retry {1}",
                waitTime, retryCount);

            Thread.Sleep(waitTime);

            Interlocked.Increment(ref mRetryCount);
        }

        void ResetRetryOnConnectionSuccess()
        {
            Interlocked.Exchange(ref mRetryCount, 0);
        }

        /// <summary>
        /// Static, and driven only by its arguments. Returning or breaking ends this control
        /// connection; that happens on a dead socket after a quiet period, a request that fails to
        /// read, or a data socket that could not be opened after retries. An unexpected message
        /// type is logged and skipped, and any exception is logged and treated like a normal exit.
        /// </summary>
        static void ExecuteTubeControlMainLoop(
            IProcessTubeDataConnection socketServer,
            PlasticTubeConfiguration tubeConf,
            TubeTcpClient tubeTcpClient,
            int connTimeoutMillisec,
            DnsResolveNameToIp dnsNameToIp)
        {
            try
            {
                for (; ; )
                {
                    // Waits up to 30 seconds for incoming bytes. A timeout is the point at which
                    // the socket is probed and a keepalive is sent.
                    TubeTcpClient.ReadResult readResult = tubeTcpClient.Read0Bytes(30 * 1000);
                    if (readResult == TubeTcpClient.ReadResult.Timedout)
                    {
                        mLog.DebugFormat(
                            "Did not read anything in a while. Looping again");

                        if (!tubeTcpClient.IsSocketAlive())
                        {
                            mLog.InfoFormat("The tube control connection is not alive!");
                            return;
                        }

                        SendKeepAliveControlConnectionRequest(tubeTcpClient);

                        continue;
                    }
                    ClientCreateDataConnPacket receivedPacket = ReadDataConnRequest(tubeTcpClient.Reader);

                    if (receivedPacket == null)
                        break;

                    if (receivedPacket.WrongRequestReceived)
                        continue;

                    Socket dataSocket = AcceptTubeDataConnectionRequestWithRetries(
                        receivedPacket.ConnectionId,
                        tubeConf,
                        connTimeoutMillisec,
                        dnsNameToIp);

                    if (dataSocket == null)
                        break;

                    // Runs on this loop's thread, so the next request is not read until this call
                    // returns. The socket is handed over to the handler here.
                    socketServer.ProcessTubeDataConnection(dataSocket);
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "ExecuteTubeControlMainLoop exiting with error: {0}", e.Message);
            }
        }

        /// <summary>
        /// Returns a marker packet for a wrong type byte, so the loop goes on. A read or parse
        /// failure, such as a connection id that is not a GUID, returns null, so the loop ends.
        /// </summary>
        static ClientCreateDataConnPacket ReadDataConnRequest(BinaryReader reader)
        {
            try
            {
                TubeMessagesTypes messageType = (TubeMessagesTypes)reader.ReadByte();
                if (messageType != TubeMessagesTypes.CLIENT_CREATE_DATA_CONN)
                {
                    mLog.ErrorFormat("Control connection received a wrong command {0}",
                        messageType);
                    return ClientCreateDataConnPacket.WrongRequestReceivedPacket();
                }
                ClientCreateDataConnPacket packet = new ClientCreateDataConnPacket();
                packet.Read(reader);
                mLog.Debug("Data connection request received");

                return packet;
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Error while reading a new connection request {0}",
                    e.Message);
                return null;
            }
        }

        /// <summary>
        /// Makes up to three attempts. Only SocketException is retried, with a 500 ms pause before
        /// the second and third attempts; after the third failure the loop ends and null is
        /// returned. Any other exception returns null at once, and a success returns the socket.
        /// </summary>
        static Socket AcceptTubeDataConnectionRequestWithRetries(
            Guid connId,
            PlasticTubeConfiguration tubeConf,
            int connTimeoutMillisec,
            DnsResolveNameToIp dnsNameToIp)
        {
            Socket dataSocket;

            for (int retries = 0; retries < 3; retries++)
            {
                try
                {
                    dataSocket = AcceptTubeDataConnectionRequest(
                        connId, tubeConf, connTimeoutMillisec, dnsNameToIp);
                }
                catch (SocketException se)
                {
                    string retryString = "Error accepting a data connection request. " +
                        "Socket exception: {0}. Error code: {1}";

                    if (retries < 2)
                        retryString += ". Retrying";

                    mLog.ErrorFormat(
                        retryString, se.Message, se.SocketErrorCode);

                    if (retries < 2)
                        Thread.Sleep(500);

                    continue;
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("Error accepting a data connection request {0}", e.Message);
                    dataSocket = null;
                }

                return dataSocket;
            }

            return null;
        }

        /// <summary>
        /// Opens a separate TCP connection to the tube server and authenticates it as an SSL client
        /// through TubeSslCertificateValidator. It then sends an acknowledgement carrying the
        /// request's connection id and the host name from SafeGetHostName. The raw socket is
        /// returned, not the SSL stream.
        /// </summary>
        static Socket AcceptTubeDataConnectionRequest(
            Guid connId,
            PlasticTubeConfiguration tubeConf,
            int connTimeoutMillisec,
            DnsResolveNameToIp dnsNameToIp)
        {
            CodeTimer slowConnectionTimer = new CodeTimer();

            slowConnectionTimer.Start("total");
            slowConnectionTimer.Start("socketConn");
            ReusableTcpClient tcpClient = ReusableTcpClient.ConnectTo(
                dnsNameToIp.Resolve(tubeConf.Server),
                tubeConf.Port,
                tubeConf.Server,
                connTimeoutMillisec);

            tcpClient.Client.NoDelay = true;
            slowConnectionTimer.Stop("socketConn");

            NetworkStream networkStream = new NetworkStream(tcpClient.Client, false);
            SslStream sslStream = new SslStream(
                networkStream,
                false,
                new System.Net.Security.RemoteCertificateValidationCallback(TubeSslCertificateValidator.Validate));

            PlasticBinaryWriter writer = null;

            try
            {
                slowConnectionTimer.Start("sslAuth");
                // The last argument asks for certificate revocation checks, which are enabled only
                // when the server is the default name.
                sslStream.AuthenticateAsClient(
                    tubeConf.Server,
                    null,
                    EnableSslProtocols.All,
                    tubeConf.Server == "tube.example");

                mLog.DebugFormat(
                    "Negotiated SSL connection using protocol {0}",
                    sslStream.SslProtocol);
                slowConnectionTimer.Stop("sslAuth");

                writer = new PlasticBinaryWriter(sslStream);

                CreateDataConnAckPacket ackPacket = CreateDataConnAckPacket.Build(
                    connId,
                    SafeGetHostName.Get());

                ackPacket.Write(writer);
            }
            catch
            {
                // Closing the client on failure keeps the socket from outliving the exception,
                // which then reaches the retry wrapper.
                tcpClient.Close();
                throw;
            }
            finally
            {
                // The NetworkStream was created without owning the socket. So closing these
                // streams releases them while the socket returned below stays open.
                networkStream.Close();
                sslStream.Close();

                // PlasticFileStream.Close does a file flush which is not needed here.
                // Stream and PlasticFileStream close in Linux and Android aren't the same thing.
                // In Linux and Android, PlasticFileStream.Close does a file flush which is not
                // needed here.
                if (writer != null && PlatformIdentifier.IsWindows())
                    writer.Close();
            }

            mLog.InfoFormat(
                "Data connection request accepted {0} ms. Socket conn: {1} ms. SSL auth: {2} ms",
                slowConnectionTimer.Stop("total"),
                slowConnectionTimer.Get("socketConn"),
                slowConnectionTimer.Get("sslAuth"));

            return tcpClient.Client;
        }

        /// <summary>
        /// A failure while closing is logged and swallowed, so the reconnect loop and Disconnect
        /// carry on.
        /// </summary>
        void CloseControlConnection(TubeTcpClient controlConnection)
        {
            if (controlConnection == null)
                return;

            try
            {
                controlConnection.Close();
                mLog.Info("Tube control connection closed.");
            }
            catch (Exception e)
            {
                LogException("Error closing the tube control connection", e);
            }
        }

        /// <summary>
        /// Logs the message at error level and the stack trace only at debug level.
        /// </summary>
        void LogException(string message, Exception e)
        {
            mLog.ErrorFormat("{0}: {1}", message, e.Message);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
        }

        bool IsStopped
        {
            get
            {
                lock (mLock)
                {
                    return mbIsStopped;
                }
            }
        }

        /// <summary>
        /// Becomes true only once, in StopCurrentTubeConnection, and is never reset.
        /// </summary>
        bool mbIsStopped = false;
        /// <summary>
        /// Guards mbIsStopped and mControlConnection.
        /// </summary>
        object mLock = new object();
        /// <summary>
        /// Index into the backoff table, read and changed only through Interlocked.
        /// </summary>
        long mRetryCount = 0;

        IProcessTubeDataConnection mSocketServer;
        /// <summary>
        /// The connection in use, or null before the first success and after Disconnect.
        /// </summary>
        TubeTcpClient mControlConnection;
        PlasticTubeConfiguration mTubeConfig;
        DnsResolveNameToIp mDnsNameToIp;

        static ILog mLog = LogManager.GetLogger("Tube");

        /// <summary>
        /// Receives each accepted data socket; ProcessTubeDataConnection is called on the control
        /// loop's thread.
        /// </summary>
        internal interface IProcessTubeDataConnection
        {
            void ProcessTubeDataConnection(Socket socket);
        }
    }
}
