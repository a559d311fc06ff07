/*
 * Serves one client connection on the server, request by request, over a binary protocol. A
 * network thread waits for incoming bytes and its callback, MessageReceivedAsync, hands
 * ProcessMethodCall to a worker pool. On the first request that method runs any SSL handshake,
 * builds a buffered reader and writer, negotiates capabilities, reads the call context and checks
 * the allow and deny lists. On every request it then reads the method id, runs the matching stub
 * and writes a response. When a stub signals through ReadFinished that the request has been fully
 * read, per-call authentication runs and the next receive is launched. The volatile flags let a
 * close requested from the receive thread wait until the running request ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Server;

using Codice.Utils;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Server
{
    /// <summary>
    /// Implements three interfaces so one object can be listed by ConnectionFromClientList, be
    /// waited on by NetworkThread and be run by WorkerThreadPool; each of them reaches the
    /// connection only through these members.
    /// </summary>
    public class ConnectionFromClient :
        ConnectionFromClientList.IConnection,
        PlasticPipe.Server.NetworkThread.IConnectionFromClient,
        PlasticPipe.Server.WorkerThreadPool.IConnectionFromClient
    {
        /// <summary>
        /// ProcessMethodCall looks up the stub for each request through this list; when FindStub
        /// returns null, DoFindStub throws MethodNotFoundException instead of calling a stub.
        /// </summary>
        public interface IStubList
        {
            PlasticPipe.PlasticProtocol.Server.Stubs.IStub FindStub(
                    PlasticPipe.PlasticProtocol.Messages.PlasticMethods method);
        }

        /// <summary>
        /// Consulted once, right after a call context is first read; a false result closes the
        /// connection without sending any response.
        /// </summary>
        public interface ICheckNetworkAllowList
        {
            bool Allowed(string clientAddress, string user, string organization);
        }

        /// <summary>
        /// Consulted right after the allow list; a true result closes the connection, and the user
        /// passed is an empty string when the context carries no user name.
        /// </summary>
        public interface IDenyAccessToUser
        {
            bool DenyAccessToUser(string user);
        }

        /// <summary>
        /// Counts receive callbacks running at this moment across all connections; it is static and
        /// is used only in a debug log line.
        /// </summary>
        static int mAwaked = 0;

        static readonly ILog mLog = LogManager.GetLogger("PlasticProto.ConnectionFromClient");

        /// <summary>
        /// With version 1 or higher, method ids are read as 16-bit values; version 0 reads one byte
        /// and maps it through ConvertPlasticMethods. Capability negotiation can change
        /// mProtocolVersion, because it is passed by ref.
        /// </summary>
        const byte CURRENT_PROTOCOL_VERSION = 1;

        /// <summary>
        /// Gives ids to connections built without a socket; Interlocked.Increment hands out 1, 2, 3
        /// and so on, even when tests build them in parallel.
        /// </summary>
        static int mTestingConnectionCount;

        /// <summary>
        /// Lets test entry points that are called again with the same stream keep the reader,
        /// writer and negotiation state they already built.
        /// </summary>
        Stream mPreviousTestStream;
        long mConnectionId;
        /// <summary>
        /// These three flags are read and written from both the receive callback thread and the
        /// worker thread, which is why they are volatile.
        /// </summary>
        volatile bool mbIsFinished;
        volatile bool mbForceCloseConnectionOnProcessMethod;
        volatile bool mbIsProcessMethodRunning;
        IServerSideSocket mSocket;
        PlasticBinaryReader mReader;
        PlasticBinaryWriter mWriter;
        /// <summary>
        /// Counters captured at the end of the previous request; CalculateTraffic subtracts them to
        /// get the figures for the current request alone.
        /// </summary>
        Traffic mReaderTrafficAtRequestStart;
        Traffic mSocketTrafficAtRequestStart;
        /// <summary>
        /// Cumulative lz4 compress and decompress times of the writer at the end of the previous
        /// request, used to work out the times for this request alone.
        /// </summary>
        long mCompressTimeAtRequestStart;
        long mUncompressTimeAtRequestStart;
        IStubList mStubList;
        /// <summary>
        /// Read from the stream only once per connection and then kept; ChangeInCallContext
        /// messages update it in place, so later requests inherit every change.
        /// </summary>
        ICmCallContextMessage mInitialCmCallContext;
        ICheckNetworkAllowList mCheckNetworkAllowList;
        IDenyAccessToUser mDenyAccessToUser;
        /// <summary>
        /// Non-null while capability negotiation is still pending; NegotiateCapabilities sets it to
        /// null in a finally block, so negotiation is attempted at most once, even when it fails.
        /// </summary>
        CapabilityNegotiationData mCapabilityNegotiationData;
        /// <summary>
        /// Environment.TickCount taken when work is enqueued; ProcessMethodCall subtracts it to
        /// report how long the request waited for a worker.
        /// </summary>
        int mEnqueuedTimeStamp;
        bool mbPortIsListeningLocallyOnly;
        bool mUnitTesting;
        /// <summary>
        /// Set only through CreateForTestingWithReadFinished; ReadFinished forwards its Notify to
        /// it.
        /// </summary>
        IStubReadFinished mNotifyReadFinishedForTesting;
        /// <summary>
        /// Counts the requests that reached the point of being processed; it is incremented with
        /// Interlocked and is reported in logs and by GetRequestAttendedCount.
        /// </summary>
        long mRequestCount;
        FlexibleBufferPool mLz4BufferPool;
        /// <summary>
        /// Status shown by ConnectionFromClientList, together with the UTC time it was entered;
        /// SetStatus always updates both.
        /// </summary>
        ConnectionFromClientList.Status mCurrentStatus;
        DateTime mUtcDateCurrentStatus;
        DateTime mUtcDateCreated;

        volatile byte mProtocolVersion = CURRENT_PROTOCOL_VERSION;
        /// <summary>
        /// Buffer of 256 bytes handed to every BeginReceive; this class never reads its contents.
        /// </summary>
        byte[] mSmallBuffer = new byte[256];
        ICallCtxMsgObjCreator mCtxMsgCreator = new CallCtxMessageObjCreator();
        /// <summary>
        /// Tracks time spent waiting in BeginReceive: Enter and Leave bracket the wait, and
        /// EnterMethod and LeaveMethod bracket request processing.
        /// </summary>
        ConnectionFromClientList.TimeInBeginReceive mTimeBeginReceive =
            new ConnectionFromClientList.TimeInBeginReceive();
        /// <summary>
        /// ProcessMethodCall holds this lock for its whole run, so a connection never processes two
        /// requests at once.
        /// </summary>
        readonly object mLock = new object();

        /// <summary>
        /// Factory for real socket connections; the protocol version starts at the current value
        /// and negotiation may change it later.
        /// </summary>
        public static ConnectionFromClient Create(
            IServerSideSocket socket,
            IStubList stubList,
            FlexibleBufferPool lz4BufferPool,
            ICheckNetworkAllowList checkNetworkAllowList,
            IDenyAccessToUser denyAccessToUser)
        {
            return new ConnectionFromClient(CURRENT_PROTOCOL_VERSION, socket,
                stubList, null, lz4BufferPool, checkNetworkAllowList,
                denyAccessToUser);
        }

        /// <summary>
        /// Builds a connection without a socket and without a call-context creator, so the default
        /// CallCtxMessageObjCreator is used.
        /// </summary>
        public static ConnectionFromClient CreateForTesting(
            byte protocolVersion,
            IStubList stubList,
            FlexibleBufferPool lz4BufferPool)
        {
            return CreateForTesting(
                protocolVersion, stubList, null, lz4BufferPool);
        }

        /// <summary>
        /// Builds a socketless connection with mUnitTesting set, which makes
        /// EnqueueWorkInThreadPool run inline, makes LaunchReceiveAsync do nothing and returns fake
        /// addresses.
        /// </summary>
        public static ConnectionFromClient CreateForTesting(
            byte protocolVersion,
            IStubList stubList,
            ICallCtxMsgObjCreator ctxMsgCreator,
            FlexibleBufferPool lz4BufferPool)
        {
            ConnectionFromClient result = new ConnectionFromClient(
                protocolVersion, null,
                stubList, ctxMsgCreator, lz4BufferPool, null, null);
            result.mUnitTesting = true;

            if (ctxMsgCreator != null)
                result.mCtxMsgCreator = ctxMsgCreator;

            return result;
        }

        /// <summary>
        /// Same as CreateForTesting, with no lz4 buffer pool, plus a listener that is told each
        /// time a stub reports the request as fully read.
        /// </summary>
        public static ConnectionFromClient CreateForTestingWithReadFinished(
            byte protocolVersion,
            IStubList stubList,
            IStubReadFinished notifyReadFinished)
        {
            ConnectionFromClient result = CreateForTesting(protocolVersion,
                stubList, null, null);

            result.mNotifyReadFinishedForTesting = notifyReadFinished;

            return result;
        }

        /// <summary>
        /// Sets the id, the status Waiting and the creation time, whose UTC value also becomes the
        /// time the current status was entered.
        /// </summary>
        ConnectionFromClient(
            byte protocolVersion,
            IServerSideSocket socket,
            IStubList stubList,
            ICallCtxMsgObjCreator ctxMsgCreator,
            FlexibleBufferPool lz4BufferPool,
            ICheckNetworkAllowList checkNetworkAllowList,
            IDenyAccessToUser denyAccessToUser)
        {
            mProtocolVersion = protocolVersion;
            mSocket = socket;

            // A null socket means a test connection, so the id comes from the static counter
            // instead of the socket.
            if (mSocket == null)
                mConnectionId = Interlocked.Increment(ref mTestingConnectionCount);
            else
                mConnectionId = mSocket.GetSocketId();

            mStubList = stubList;
            if (ctxMsgCreator != null)
                mCtxMsgCreator = ctxMsgCreator;

            mLz4BufferPool = lz4BufferPool;

            mUtcDateCreated = DateTime.UtcNow;
            mUtcDateCurrentStatus = mUtcDateCreated;

            mCurrentStatus = ConnectionFromClientList.Status.Waiting;

            mCheckNetworkAllowList = checkNetworkAllowList;
            mDenyAccessToUser = denyAccessToUser;
        }

        /// <summary>
        /// Registers the connection and prepares negotiation data holding the network stream and
        /// the certificate, but leaves the reader and writer null, so the first ProcessMethodCall
        /// treats its request as the first one. Nothing is read here: LaunchReceiveAsync only
        /// queues the connection on NetworkThread.
        /// </summary>
        public void BeginProcessMessages(System.Security.Cryptography.X509Certificates.X509Certificate cert)
        {
            ConnectionFromClientList.Add(this);

            StreamStack st = mSocket.CreateNetworkStream();

            mCapabilityNegotiationData = new CapabilityNegotiationData();
            mCapabilityNegotiationData.Cert = cert;
            mCapabilityNegotiationData.St = st;

            LaunchReceiveAsync();
        }

        // called directly by unit testing
        public void BeginProcessMessagesFromTesting(
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            bool bRestartNegotiation)
        {
            // Each test entry point registers the connection again before processing one request.
            ConnectionFromClientList.Add(this);

            // Negotiation data and the call context are reset only on the first call or when asked
            // to; otherwise the next request reuses the negotiated protocol and the stored
            // context.
            if (mReader == null || bRestartNegotiation)
            {
                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mInitialCmCallContext = null;
            }

            // The reader is now non-null, so FirstRequest returns false: no SSL handshake runs and
            // no buffered layer is added, and the given reader and writer are used as they are.
            mReader = reader;
            mWriter = writer;

            ProcessMethodCall();
        }

        // Called directly by unit testing
        public void BeginProcessMessagesFromTesting(
            StreamStack st,
            System.Security.Cryptography.X509Certificates.X509Certificate cert,
            CapabilityNegotiation.IEnforceSslForClient enforceSsl)
        {
            ConnectionFromClientList.Add(this);

            // Keep initial certificate negotiation
            if (mPreviousTestStream != st)
            {
                // A new stream gets a reader and writer built directly on it, with no buffered
                // layer, plus fresh negotiation data carrying the certificate and the SSL policy.
                mReader = new PlasticBinaryReader(st);
                mWriter = new PlasticBinaryWriter(st);

                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mCapabilityNegotiationData.St = st;
                mCapabilityNegotiationData.Cert = cert;
                mCapabilityNegotiationData.EnforceSsl = enforceSsl;
                mInitialCmCallContext = null;
            }

            mPreviousTestStream = st;

            // Processes exactly one request; the caller invokes this again for each following
            // request.
            ProcessMethodCall();
        }

        // Called directly by unit testing
        public void StartServerLoopForTesting(
            StreamStack st,
            System.Security.Cryptography.X509Certificates.X509Certificate cert,
            CapabilityNegotiation.IEnforceSslForClient enforceSsl)
        {
            ConnectionFromClientList.Add(this);

            // Keep initial certificate negotiation
            if (mPreviousTestStream != st)
            {
                mReader = new PlasticBinaryReader(st);
                mWriter = new PlasticBinaryWriter(st);

                mCapabilityNegotiationData = new CapabilityNegotiationData();
                mCapabilityNegotiationData.St = st;
                mCapabilityNegotiationData.Cert = cert;
                mCapabilityNegotiationData.EnforceSsl = enforceSsl;
                mInitialCmCallContext = null;
            }

            mPreviousTestStream = st;

            // Runs requests one after another on the calling thread until CloseConnection sets
            // mbIsFinished; an exception that escapes ProcessMethodCall also ends the loop.
            while (!mbIsFinished)
                ProcessMethodCall();
        }

        /// <summary>
        /// The flag is passed to CallLog.StartMethodNoNameYet for every later request on this
        /// connection.
        /// </summary>
        internal void PortIsListeningLocallyOnly()
        {
            mbPortIsListeningLocallyOnly = true;
        }

        /// <summary>
        /// The reader and writer are passed by ref because negotiation may replace them, and the
        /// protocol version because it may change. The client message is read only if it is not
        /// already stored. The finally block clears the data, so a failed negotiation is never
        /// retried; its exception reaches ProcessMethodCall's outer catch, which closes the
        /// connection.
        /// </summary>
        static void NegotiateCapabilities(
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            FlexibleBufferPool lz4BufferPool,
            string clientAddress,
            ref CapabilityNegotiationData capabilityNegotiationData,
            ref byte protocolVersion,
            out bool bIsWriteMethodRetry)
        {
            bIsWriteMethodRetry = false;

            // no data to negotiate
            if (capabilityNegotiationData == null)
                return;

            try
            {
                if (capabilityNegotiationData.Msg == null)
                    capabilityNegotiationData.Msg =
                        ClientCapabilitiesMessage.CreateForServer.FromReader(reader);

                CapabilityNegotiation.Negotiate(
                    capabilityNegotiationData.St,
                    ref reader,
                    ref writer,
                    capabilityNegotiationData.Msg,
                    lz4BufferPool,
                    clientAddress,
                    capabilityNegotiationData.Cert,
                    capabilityNegotiationData.EnforceSsl,
                    ref protocolVersion,
                    out bIsWriteMethodRetry);
            }
            finally
            {
                capabilityNegotiationData = null;
            }
        }

        /// <summary>
        /// Returns true at once when a context is already stored. Otherwise it deserializes one
        /// from the stream. On a version error it sends an error response, discards the unread
        /// input, clears the context so the next request tries again, and returns false. Any other
        /// deserialization error, or a failure to send the response, is rethrown.
        /// </summary>
        static bool ProcessCallContext(
            long connectionId,
            byte procotolVersion,
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            ICallCtxMsgObjCreator ctxMsgCreator,
            ref ICmCallContextMessage initialCmCallContext)
        {
            if (initialCmCallContext != null)
                return true;

            initialCmCallContext = ctxMsgCreator.CreateCtxMsg();
            // Byte position before the context, so that DiscardPending can skip the rest of the
            // request after a version error.
            int streamInitialPosition = reader.GetReadBytes();
            try
            {
                initialCmCallContext.Deserialize(reader);
            }
            catch (Exception ex)
            {
                // Clears caller info left by a previous request, so the error log lines below
                // carry none.
                LogInit.CleanCallerInfo();

                if (!IsVersionException(ex))
                {
                    mLog.ErrorFormat("conn {0,4}. Error deserializing CmCallContext. {1}",
                        connectionId,
                        ex.Message);
                    throw;
                }

                if (!SendExceptionResponse(connectionId,
                        procotolVersion, ex,
                        writer,
                        "CallContext version mismatch"))
                {
                    throw;
                }

                // The context is reset to null after the discard, so that the next request on this
                // connection reads a context again.
                InputDiscarder.DiscardPending(reader, streamInitialPosition);
                initialCmCallContext = null;
                return false;
            }

            LogInit.SetCallerInfo(
                initialCmCallContext.Organization,
                initialCmCallContext.CurrentTransaction,
                initialCmCallContext.UserCredentials == null ? null : initialCmCallContext.UserCredentials.User,
                initialCmCallContext.MachineName);

            // Placeholders for the debug lines below when the client sent no credentials.
            string userName = "UNKNOWN";
            string userMode = "UNKNOWN";
            if (initialCmCallContext.UserCredentials != null)
            {
                userName = initialCmCallContext.UserCredentials.User.Data;
                userMode = initialCmCallContext.UserCredentials.Mode.ToString();
            }

            mLog.DebugFormat("conn {0,4}. mInitialCmCallContext.UserCredentials.Mode {1}",
                connectionId, userMode);
            mLog.DebugFormat("conn {0,4}. mInitialCmCallContext.UserCredentials.User.Data {1}",
                connectionId, userName);
            mLog.DebugFormat("conn {0,4}. mInitialCmCallContext.Organization {1}",
                connectionId, initialCmCallContext.Organization);
            mLog.DebugFormat("conn {0,4}. mInitialCmCallContext.MachineName {1}",
                connectionId, initialCmCallContext.MachineName);
            mLog.DebugFormat("conn {0,4}. mInitialCmCallContext.SecurityCtx {1}",
                connectionId, initialCmCallContext.SecurityCtx.ToString());
            mLog.DebugFormat("conn {0,4}. mInitialCmCallContext.CurrentTransaction {1}",
                connectionId, initialCmCallContext.CurrentTransaction.ToString());
            mLog.DebugFormat("conn {0,4}. mInitialCmCallContext.Version {1}",
                connectionId, initialCmCallContext.Version);
            return true;
        }

        /// <summary>
        /// Runs when BeginReceive completes. EndReceive is always called first to finish the
        /// asynchronous operation; only then is the finished flag checked. A socket error, a dead
        /// socket or any exception leads to FinishConnectionOnlyIfIdle, which only marks the
        /// connection for closing if a request is still running. Otherwise the request is queued on
        /// the worker pool.
        /// </summary>
        void MessageReceivedAsync(IAsyncResult ar)
        {
            mTimeBeginReceive.Leave();

            LogInit.InitLogForReceiveAsyncThread();

            // The matching decrement is in the finally block, so the count stays balanced on every
            // return path.
            Interlocked.Increment(ref mAwaked);
            mLog.DebugFormat("conn {0,4}. awaked. total {1}", mConnectionId, mAwaked);

            try
            {
                System.Net.Sockets.SocketError se;
                mSocket.EndReceive(ar, out se);

                if (mbIsFinished)
                    return;

                if (se != System.Net.Sockets.SocketError.Success)
                {
                    mLog.DebugFormat("conn {0,4}. Finished. {1}",
                        mConnectionId,
                        se);
                    FinishConnectionOnlyIfIdle(this);
                    return;
                }

                if (!((PlasticPipe.Server.WorkerThreadPool.IConnectionFromClient)this).IsAlive())
                {
                    mLog.DebugFormat("conn {0,4}. Closed.", mConnectionId);
                    FinishConnectionOnlyIfIdle(this);
                    return;
                }

                // Bytes have arrived, so processing moves to a worker; this thread does not read
                // the request.
                EnqueueWorkInThreadPool();
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("conn {0,4}. {1}", mConnectionId, ex.Message);
                FinishConnectionOnlyIfIdle(this);
            }
            finally
            {
                Interlocked.Decrement(ref mAwaked);
            }
        }

        /// <summary>
        /// Processes one request under mLock. On the first request it runs SSL, builds the buffers
        /// and negotiates; then it reads the call context once, checks the allow lists, reads the
        /// method id after any context changes, runs the stub and sends either the result or an
        /// error. It then either closes the connection or makes sure the next receive is launched.
        /// Per-request traffic, compression and timing figures are logged in the inner finally
        /// block, and the running flag is cleared in the outer one.
        /// </summary>
        void ProcessMethodCall()
        {
            // Called before taking the lock, so time spent waiting for the lock counts as method
            // time rather than receive time.
            mTimeBeginReceive.EnterMethod();
            SetStatus(ConnectionFromClientList.Status.Active);

            lock (mLock)
            {
                // While this flag is set, FinishConnectionOnlyIfIdle only asks for a close instead
                // of closing the streams under this request.
                mbIsProcessMethodRunning = true;

                try
                {
                    if (mbIsFinished)
                        return;

                    // A close may have been requested while this request waited for the lock or in
                    // the queue; it is honoured here before anything is read.
                    if (mbForceCloseConnectionOnProcessMethod)
                    {
                        CloseConnection();
                        return;
                    }

                    Stopwatch totalRequestTime = Stopwatch.StartNew();
                    // Time spent in the worker queue: enqueued at tick 1000 and started at tick
                    // 1040 gives 40 ms.
                    int waitingForExecutionTime = Environment.TickCount - mEnqueuedTimeStamp;

                    Interlocked.Increment(ref mRequestCount);

                    ReadFinished onReadFinished = null;

                    PlasticMethodCall methodCall = null;

                    try
                    {
                        System.Net.IPAddress clientIp = GetClientIp();

                        // The method id is not known yet because it is read later;
                        // methodCall.Complete fills it in once the real method has been read.
                        methodCall = CallLog.StartMethodNoNameYet(
                            "plastic",
                            GetClientAddress(clientIp),
                            clientIp,
                            mbPortIsListeningLocallyOnly,
                            false,
                            PlasticMethodCall.Status.Proto);

                        CallLog.RegisterMethodCallOnCurrentThread(methodCall);

                        // True only for a real socket connection on its first request, since the
                        // reader and writer are still null at that point.
                        bool bFirstRequest = FirstRequest(mReader, mWriter, mCapabilityNegotiationData);

                        if (bFirstRequest)
                        {
                            // The SSL stream is stacked before CreateReaderAndWriter adds the
                            // buffered layer on st.Top(), so the order from the bottom is network
                            // stream, SSL, then buffer; reversing these calls would put the buffer
                            // under the encryption.
                            AuthenticateConnection(mCapabilityNegotiationData, this, methodCall);

                            CreateReaderAndWriter(
                                mCapabilityNegotiationData.St,
                                out mReader,
                                out mWriter);
                        }

                        // Gives the buffered stream its buffer for reading; ReadFinished.Notify
                        // frees it once the request is read, and the finally block frees it in any
                        // case.
                        PlasticPipe.Server.BufferedStreamBufferAlloc.EnsureAlloc(
                            mReader.GetInnerStream());

                        SetSslInCallLog(mReader, methodCall);

                        bool bIsWriteMethodRetry = false;

                        // True only until the first negotiation attempt, since
                        // NegotiateCapabilities always clears the data.
                        if (mCapabilityNegotiationData != null)
                        {
                            NegotiateCapabilities(
                                ref mReader,
                                ref mWriter,
                                mLz4BufferPool,
                                GetClientAddress(GetClientIp()),
                                ref mCapabilityNegotiationData,
                                ref mProtocolVersion,
                                out bIsWriteMethodRetry);
                        }

                        // Taken after negotiation, so a later version error discards only the
                        // bytes from the call context onwards.
                        int streamInitialPosition = mReader.GetReadBytes();

                        // True only on requests that read the context from the stream, so the
                        // allow and deny checks run once per context read rather than on every
                        // request.
                        bool bCallContextPending = mInitialCmCallContext == null;

                        // A false result means an error response was already sent and the input
                        // discarded, so this request ends and the next one is awaited.
                        if (!ProcessCallContext(
                            mConnectionId,
                            mProtocolVersion,
                            mReader,
                            mWriter,
                            mCtxMsgCreator,
                            ref mInitialCmCallContext))
                        {
                            LaunchReceiveAsync();
                            return;
                        }

                        // Caller info is set again on every request, because ProcessCallContext
                        // sets it only when it reads a context.
                        LogInit.SetCallerInfo(
                            mInitialCmCallContext.Organization,
                            mInitialCmCallContext.CurrentTransaction,
                            mInitialCmCallContext.UserCredentials == null ? null : mInitialCmCallContext.UserCredentials.User,
                            mInitialCmCallContext.MachineName);

                        CallLog.SetCallerInfo(
                            methodCall, mInitialCmCallContext);

                        // Both checks use an empty string for a missing user or organization, so
                        // neither check ever receives null.
                        if (bCallContextPending)
                        {
                            string clientAddress = GetClientAddress(GetClientIp());
                            string organizationToCheckAllowed = GetOrganizationToCheckAllowed(
                                mInitialCmCallContext);
                            string userToCheckAllowed = GetUserToCheckAllowed(
                                mInitialCmCallContext);

                            if (mCheckNetworkAllowList != null)
                            {
                                if (!mCheckNetworkAllowList.Allowed(
                                    clientAddress, userToCheckAllowed, organizationToCheckAllowed))
                                {
                                    mLog.InfoFormat("conn {0,4} is not allowed " +
                                        "according to the allow list rules (user:{1}, org:{2}, clientAddress:{3}). Closing connection.",
                                        mConnectionId, userToCheckAllowed, organizationToCheckAllowed, clientAddress);
                                    CloseConnection();
                                    return;
                                }
                            }

                            if (mDenyAccessToUser != null)
                            {
                                if (mDenyAccessToUser.DenyAccessToUser(userToCheckAllowed))
                                {
                                    mLog.InfoFormat("conn {0,4} is not allowed " +
                                        "for user (user:{1}, clientAddress:{2}). Closing connection.",
                                        mConnectionId, userToCheckAllowed, clientAddress);
                                    CloseConnection();
                                    return;
                                }
                            }
                        }

                        PlasticMethods method = ReadMethod(
                            mReader, mProtocolVersion);

                        // Created before the context-change loop so that, if that loop throws, the
                        // catch can see that the request was not fully read and close the
                        // connection.
                        onReadFinished = new ReadFinished(
                            this,
                            method);

                        bool bMoreToProcess;

                        try
                        {
                            // Any number of context changes can come before the real method id;
                            // each is applied to the stored context, so the change stays in effect
                            // for later requests on this connection too.
                            while (method == PlasticMethods.ChangeInCallContext)
                            {
                                ReceiveChangeInCallContext(
                                    mReader,
                                    mInitialCmCallContext);

                                // The ChangeInCallContext has updated the mInitialCmCallContext
                                // so we need to update the call too
                                CallLog.SetCallerInfo(
                                    methodCall, mInitialCmCallContext);

                                // Retrieve the next method until there is a real request method
                                method = ReadMethod(
                                    mReader, mProtocolVersion);
                            }

                            // Copies the stored context into CmCallContext.Current for the stub to
                            // use; the finally block below clears it again.
                            InitializeCallContextFromCallContextMsg(
                                mInitialCmCallContext);

                            methodCall.Complete(
                                method,
                                GetClientVersion(mInitialCmCallContext),
                                bIsWriteMethodRetry);

                            methodCall.SetStatus(PlasticMethodCall.Status.Read);

                            // Recreated with the real method, so per-call authentication checks
                            // the method that will run and the read stopwatch starts after the
                            // context changes.
                            onReadFinished = new ReadFinished(
                                this,
                                method);

                            // Checked again just before running the stub, because a close may have
                            // been requested while the request was being read.
                            if (mbForceCloseConnectionOnProcessMethod)
                            {
                                CloseConnection();
                                return;
                            }

                            INetworkMessage response;

                            IStub stub = DoFindStub(
                                method,
                                mProtocolVersion,
                                mStubList);

                            response = RunMethodCall(
                                method,
                                mReader,
                                stub,
                                onReadFinished);

                            // Time from Notify to here, which is the stub's processing time after
                            // the request was fully read; it is zero if the stub never called
                            // Notify.
                            methodCall.AddMethodProcessTime((int)onReadFinished.GetMsEllapsedSinceReadFinished());
                            
                            methodCall.SetStatus(PlasticMethodCall.Status.Send);

                            // Notify freed the buffer after reading, so it is allocated again for
                            // writing the response.
                            PlasticPipe.Server.BufferedStreamBufferAlloc.EnsureAlloc(
                                mReader.GetInnerStream());

                            // The && skips sending when a close was requested meanwhile; a failed
                            // send also sets the flag to false, which closes the connection.
                            bMoreToProcess = !mbForceCloseConnectionOnProcessMethod &&
                                SendSuccessfulResponse(response, mWriter, method, methodCall);
                        }
                        catch (Exception ex)
                        {
                            mLog.ErrorFormat("conn {0,4}. Error in ProcessMethodCall for method {1}. {2}",
                                mConnectionId, method.ToString(), ex.Message);
                            mLog.Debug(ex.StackTrace);

                            // The result says whether the error response could be written; the
                            // checks below may still force a close.
                            bMoreToProcess = SendExceptionResponse(
                                mConnectionId, mProtocolVersion, ex, mWriter, method.ToString());

                            methodCall.SetError(ex);

                            // After a timeout or an organization migration the connection is
                            // always closed, even if the error response was sent.
                            if (IsTimeoutException(ex) || ex is CmOrganizationMigratedException)
                                bMoreToProcess = false;

                            // If it was a version exception, and the whole request has been read
                            // the socket can continue processing requests. Otherwise it must be
                            // closed.
                            // If it was a version exception, there's another special case.
                            // If the socket is an SSL one, the client has encrypted the whole
                            // request (it doesn't know the SSL stream has thrown a version exception),
                            // so the server cannot decrypt that when discarding the pending input. Then, unless the
                            // request has been actually fully read, the socket must be closed, because
                            // the SSL stream is in an unconsistent state.
                            if (!IsVersionException(ex) && !IsRequestFullyRead(onReadFinished))
                                bMoreToProcess = false;

                            // Too many failed authentication attempts also ends the connection
                            // after the response.
                            if (IsTooManyFailedAuthenticationAttemptsException(ex))
                                bMoreToProcess = false;

                            if (mUnitTesting && ex is CmOrganizationMigratedException)
                                return;

                            if (bMoreToProcess && IsVersionException(ex))
                            {
                                if (StreamStack.ContainsSslStream(mReader))
                                    bMoreToProcess = false;

                                // Example: the context started at byte 120 and 80 more bytes of
                                // the request are pending; DiscardPending skips them, so the next
                                // read starts at the next request.
                                InputDiscarder.DiscardPending(mReader, streamInitialPosition);
                            }
                        }
                        finally
                        {
                            // Runs on every path, so the credentials of this request do not stay
                            // on a worker thread that later serves another connection.
                            CmCallContext.Current.Clean();
                            CmCallContext.Current.SetCredentials(null);
                        }

                        if (!bMoreToProcess || mbForceCloseConnectionOnProcessMethod)
                        {
                            mLog.InfoFormat("conn {0,4} will not continue listening ", mConnectionId);
                            CloseConnection();
                            return;
                        }

                        // Launches the next receive if Notify did not already do so, as happens
                        // when the stub failed before reading the whole request.
                        if (onReadFinished != null)
                            onReadFinished.EnsureLaunchReceiveAsync();

                        return;
                    }
                    catch (Exception ex)
                    {
                        // Errors outside the stub call, such as the SSL handshake, negotiation,
                        // context reading or a failing close, always end the connection.
                        mLog.InfoFormat("conn {0,4}. {1}", mConnectionId, ex.Message);

                        CloseConnection();

                        if (methodCall != null)
                            methodCall.SetError(ex);

                        if (mUnitTesting)
                        {
                            // In tests the writer's stream is closed and the error is rethrown, so
                            // the test sees both the end of the stream and the exception.
                            mWriter.GetInnerStream().Close();
                            throw;
                        }

                        return;
                    }
                    finally
                    {
                        // Frees the read buffer on every path; the later EnsureAlloc before
                        // sending may have allocated it again.
                        if (mReader != null)
                            PlasticPipe.Server.BufferedStreamBufferAlloc.EnsureFree(mReader.GetInnerStream());

                        long readBytes;
                        long writtenBytes;
                        long readTime;
                        long writeTime;

                        CalculateTraffic(
                                out readBytes, out writtenBytes,
                                out readTime, out writeTime);

                        long compressTime = 0;
                        long uncompressTime = 0;

                        if (mWriter != null)
                            GetLz4Times.FromWriter(mWriter, out compressTime, out uncompressTime);

                        // Per-request times from cumulative counters: a compress total of 500
                        // against 420 at the previous request gives 80 for this one.
                        long requestCompressTime = compressTime - mCompressTimeAtRequestStart;
                        long requestUncompressTime = uncompressTime - mUncompressTimeAtRequestStart;

                        if (methodCall != null)
                            methodCall.AddCompressTime(
                                (int)(requestCompressTime + requestUncompressTime));

                        mCompressTimeAtRequestStart = compressTime;
                        mUncompressTimeAtRequestStart = uncompressTime;

                        // The decompression time is subtracted, because the raw deserialization
                        // figure includes the time lz4 spent decompressing the input.
                        if (onReadFinished != null)
                            methodCall.AddDeserializationTime(
                                (int)(onReadFinished.GetDeserializationTime() - requestUncompressTime));

                        totalRequestTime.Stop();

                        CallLog.EndMethod(methodCall, mConnectionId,
                            readBytes, readTime, writtenBytes, writeTime,
                            totalRequestTime.ElapsedMilliseconds,
                            waitingForExecutionTime);

                        CallLog.UnregisterMethodCallFromCurrentThread();

                        // The stream-level snapshot is used only when there is no socket; its time
                        // fields stay zero because streams report no times.
                        if (mReader != null && mWriter != null)
                        {
                            mReaderTrafficAtRequestStart.Set(
                                mReader.GetReadBytes(),
                                mWriter.GetWrittenBytes(),
                                0,
                                0);
                        }

                        TransferStats.AddReceived(readBytes);
                        TransferStats.AddSent(writtenBytes);

                        // Snapshots the socket counters, so the next request's CalculateTraffic
                        // reports only its own bytes and times.
                        if (mSocket != null)
                        {
                            mSocketTrafficAtRequestStart.Set(
                                mSocket.GetReadBytes(),
                                mSocket.GetWrittenBytes(),
                                mSocket.GetReadTime(),
                                mSocket.GetWriteTime());
                        }

                        mTimeBeginReceive.LeaveMethod();

                        LogInit.CleanCallerInfo();
                    }
                }
                finally
                {
                    // Clears the running flag first, so a close requested during the request is
                    // carried out here rather than lost; otherwise the connection goes back to
                    // Waiting.
                    mbIsProcessMethodRunning = false;

                    if (mbForceCloseConnectionOnProcessMethod)
                        CloseConnection();
                    else
                        SetStatus(ConnectionFromClientList.Status.Waiting);
                }
            }
        }
        
        /// <summary>
        /// Matched by the exception's KeyMessage; after this error ProcessMethodCall closes the
        /// connection once the response is sent.
        /// </summary>
        static bool IsTooManyFailedAuthenticationAttemptsException(Exception e)
        {
            return e is CmException &&
                ((CmException)e).KeyMessage == "TOO_MANY_FAILED_AUTHENTICATION_ATTEMPTS";
        }

        /// <summary>
        /// Version 1 and above reads two bytes and casts them. Version 0 reads one byte and maps
        /// it; an id with no mapping throws MethodNotFoundException, which IsVersionException
        /// accepts, so the connection can stay open after the discard.
        /// </summary>
        static PlasticMethods ReadMethod(PlasticBinaryReader reader, byte protocolVersion)
        {
            if (protocolVersion > 0)
                return (PlasticMethods)reader.ReadUInt16();

            PlasticMethodsVersion0 methodV0 = (PlasticMethodsVersion0)reader.ReadByte();

            PlasticMethods method;
            if (ConvertPlasticMethods.TryFromVersion0(methodV0, out method))
                return method;

            throw new MethodVersion.MethodNotFoundException((byte)methodV0);
        }

        /// <summary>
        /// Zero when no context is stored; it is recorded as the client version in the call log.
        /// </summary>
        static short GetClientVersion(ICmCallContextMessage initialCmCallContext)
        {
            if (initialCmCallContext != null)
                return initialCmCallContext.FullVersion;

            return 0;
        }

        /// <summary>
        /// RunBefore and RunAfter bracket the stub even when it throws; the stub's exception still
        /// reaches ProcessMethodCall's catch.
        /// </summary>
        INetworkMessage RunMethodCall(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStub stub,
            ReadFinished onReadFinished
            )
        {
            BeforeAfterInvokeMethod.RunBefore();

            try
            {
                INetworkMessage result = stub.ProcessMessage(
                    method,
                    reader,
                    onReadFinished);
                return result;
            }
            finally
            {
                BeforeAfterInvokeMethod.RunAfter();
            }
        }

        /// <summary>
        /// With a socket, reports the bytes and the read and write times since the previous
        /// snapshot: 10,500 bytes read so far against 10,000 at the snapshot gives 500. Without a
        /// socket, it uses the reader and writer byte counts and reports both times as zero.
        /// </summary>
        void CalculateTraffic(
            out long readBytes,
            out long writtenBytes,
            out long readTime,
            out long writeTime)
        {
            if (mSocket != null)
            {
                readBytes = mSocket.GetReadBytes() - mSocketTrafficAtRequestStart.RecvBytes;
                writtenBytes = mSocket.GetWrittenBytes() - mSocketTrafficAtRequestStart.SentBytes;
                readTime = mSocket.GetReadTime() - mSocketTrafficAtRequestStart.RecvTime;
                writeTime = mSocket.GetWriteTime() - mSocketTrafficAtRequestStart.SentTime;
                return;
            }

            readBytes = mReader.GetReadBytes() - mReaderTrafficAtRequestStart.RecvBytes;
            writtenBytes = mWriter.GetWrittenBytes() - mReaderTrafficAtRequestStart.SentBytes;
                
            readTime = 0;
            writeTime = 0;
        }

        /// <summary>
        /// False when ReadFinished was never created or its Notify was not called.
        /// </summary>
        static bool IsRequestFullyRead(ReadFinished onReadFinished)
        {
            return onReadFinished != null && onReadFinished.IsReadFinished;
        }

        /// <summary>
        /// These four exceptions mean the client sent something this server version does not
        /// support; after one of them the rest of the request can be discarded and the connection
        /// kept.
        /// </summary>
        static bool IsVersionException(Exception e)
        {
            return e is MethodVersion.MethodVersionNotSupportedException ||
                    e is MethodVersion.MethodNotFoundException ||
                    e is CmCallContextChangeVersionNotSupportedException ||
                    e is CmCallContextMessageVersionNotSupportedException;
        }

        /// <summary>
        /// Measures serialization alone by subtracting the socket write time and the lz4 compress
        /// time that accumulated during Serialize: 50 ms on the stopwatch minus 20 ms of writes
        /// minus 10 ms of compression records 20 ms. The flush comes after the measurement, so it
        /// is not counted. Any error returns false, which makes the caller close the connection.
        /// </summary>
        bool SendSuccessfulResponse(
            INetworkMessage response,
            PlasticBinaryWriter writer,
            PlasticMethods method,
            PlasticMethodCall methodCall)
        {
            try
            {
                Stopwatch serializationStopwatch = Stopwatch.StartNew();

                long socketWriteTimeAtSerializationStart = GetSocketWriteTime(mSocket);

                long compressTimeAtSerializationStart;
                long uncompressTimeAtSerializationStart;

                GetLz4Times.FromWriter(
                    writer,
                    out compressTimeAtSerializationStart,
                    out uncompressTimeAtSerializationStart);

                response.Serialize(writer);

                long compressTimeAtSerializationEnd;
                long uncompressTimeAtSerializationEnd;

                GetLz4Times.FromWriter(
                    writer,
                    out compressTimeAtSerializationEnd,
                    out uncompressTimeAtSerializationEnd);

                serializationStopwatch.Stop();

                methodCall.AddSerializationTime(
                    (int)(serializationStopwatch.ElapsedMilliseconds -
                        (GetSocketWriteTime(mSocket) - socketWriteTimeAtSerializationStart) -
                        (compressTimeAtSerializationEnd - compressTimeAtSerializationStart)));

                writer.Flush();
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("conn {0,4}. Error sending a successful response for method [{1}]. {2}",
                    mConnectionId, method.ToString(), ex.Message);
                mLog.Debug(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// A socketless connection reports zero, so the subtraction in SendSuccessfulResponse
        /// removes nothing.
        /// </summary>
        static long GetSocketWriteTime(IServerSideSocket socket)
        {
            if (socket == null)
                return 0;

            return socket.GetWriteTime();
        }

        /// <summary>
        /// Writes the error through the writer that StreamStack.GetNonBufferedWriter returns for
        /// the given one, then flushes it. It returns false instead of throwing, and callers treat
        /// false as a reason to close.
        /// </summary>
        static bool SendExceptionResponse(
            long connectionId,
            byte protocolVersion,
            Exception e,
            PlasticBinaryWriter writer,
            string action)
        {
            try
            {
                writer = StreamStack.GetNonBufferedWriter(writer);

                ExceptionSerialization.SerializeErrorResponse(e, protocolVersion, writer);

                writer.Flush();
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("conn {0,4}. Error sending an exception response for [{1}]. {2}",
                    connectionId, action, ex.Message);
                mLog.Debug(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// A close requested by the connection list follows the same rule as the receive path: it
        /// is deferred while a request is running.
        /// </summary>
        void ConnectionFromClientList.IConnection.FinishConn()
        {
            FinishConnectionOnlyIfIdle(this);
        }

        /// <summary>
        /// Drops data still held by the buffered layer before the writer is closed; it does nothing
        /// when the stream is not a StreamStack or has no PlasticBufferedStream.
        /// </summary>
        static void DiscardBufferedContent(Stream stream)
        {
            StreamStack sr = stream as StreamStack;

            if (sr == null)
                return;

            PlasticBufferedStream ss = sr.GetStream(typeof(PlasticBufferedStream))
                as PlasticBufferedStream;

            if (ss == null)
                return;

            ss.DiscardBufferedContent();
        }

        /// <summary>
        /// The timestamp is taken before enqueuing, so queue wait is measured. In unit testing the
        /// request runs at once on the calling thread.
        /// </summary>
        void EnqueueWorkInThreadPool()
        {
            mEnqueuedTimeStamp = Environment.TickCount;

            if (mUnitTesting)
            {
                ProcessMethodCall();
                return;
            }

            WorkerThreadPool.Get().EnqueueWork(this, ProcessMethodCall);
        }

        /// <summary>
        /// Hands the connection back to NetworkThread to wait for the next request; in unit testing
        /// it does nothing, so tests drive each request themselves.
        /// </summary>
        void LaunchReceiveAsync()
        {
            if (mUnitTesting)
                return;

            NetworkThread.Enqueue(this);
        }

        /// <summary>
        /// Milliseconds reported by mTimeBeginReceive for the connection list.
        /// </summary>
        int ConnectionFromClientList.IConnection.GetMsecWaitingInBeginReceive()
        {
            return mTimeBeginReceive.GetMsecs();
        }

        long ConnectionFromClientList.IConnection.GetId()
        {
            return mConnectionId;
        }

        string ConnectionFromClientList.IConnection.GetUnderlyingProtocol()
        {
            return mSocket.GetUnderlyingProtocol();
        }

        ConnectionFromClientList.Status ConnectionFromClientList.IConnection.GetCurrentStatus()
        {
            return mCurrentStatus;
        }

        DateTime ConnectionFromClientList.IConnection.GetUtcDateCreated()
        {
            return mUtcDateCreated;
        }

        DateTime ConnectionFromClientList.IConnection.GetUtcDateEnteredCurrentStatus()
        {
            return mUtcDateCurrentStatus;
        }

        string ConnectionFromClientList.IConnection.GetClientAddress()
        {
            return GetClientAddress(GetClientIp());
        }

        /// <summary>
        /// Tests get a fixed fake value, and a missing socket gives an empty string.
        /// </summary>
        string ConnectionFromClientList.IConnection.GetLocalEndPoint()
        {
            if (mUnitTesting)
                return "nunit-testing-fake-local-end-point";

            if (mSocket == null)
                return string.Empty;

            return mSocket.GetLocalEndPoint();
        }

        /// <summary>
        /// Read without a lock, so the value may be one behind while a request is starting.
        /// </summary>
        long ConnectionFromClientList.IConnection.GetRequestAttendedCount()
        {
            return mRequestCount;
        }

        long WorkerThreadPool.IConnectionFromClient.GetConnId()
        {
            return mConnectionId;
        }

        /// <summary>
        /// Copies every field of the stored context message into the thread's CmCallContext, which
        /// ReadFinished.Notify and the stubs read.
        /// </summary>
        void InitializeCallContextFromCallContextMsg(
            Messages.ICmCallContextMessage msg)
        {
            CmCallContext.Current.SetFromNetwork(
                msg.UserCredentials,
                msg.Organization,
                msg.SecurityCtx,
                msg.Version,
                msg.MachineName,
                msg.CurrentTransaction,
                msg.FullVersion,
                msg.ImportAuthor);
        }

        /// <summary>
        /// Starts an asynchronous receive whose completion runs MessageReceivedAsync; the receive
        /// timer starts only after BeginReceive returns. On failure the connection is finished, or
        /// marked for closing, and the exception is rethrown to the caller.
        /// </summary>
        void PlasticPipe.Server.NetworkThread.IConnectionFromClient.ReceiveAsync()
        {
            if (mSocket == null)
                return;

            try
            {
                mLog.DebugFormat("conn {0,4}. ReceiveAsync  (ThreadPool - threads:{1} queue:{2}).", mConnectionId,
                    ThreadPool.ThreadCount, ThreadPool.PendingWorkItemCount);

                mSocket.BeginReceive(mSmallBuffer, new AsyncCallback(MessageReceivedAsync));

                mTimeBeginReceive.Enter();
            }
            catch (Exception)
            {
                mLog.ErrorFormat("conn {0,4}. ReceiveAsync Failed", mConnectionId);
                FinishConnectionOnlyIfIdle(this);
                throw;
            }
        }

        /// <summary>
        /// A connection without a socket always counts as alive.
        /// </summary>
        bool PlasticPipe.Server.WorkerThreadPool.IConnectionFromClient.IsAlive()
        {
            if (mSocket == null)
                return true;

            return mSocket.IsAlive();
        }

        /// <summary>
        /// True only when no reader or writer exists yet and negotiation is pending, which is the
        /// state BeginProcessMessages leaves.
        /// </summary>
        static bool FirstRequest(
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            CapabilityNegotiationData cap)
        {
            return reader == null && writer == null && cap != null;
        }

        /// <summary>
        /// Stacks a buffered stream on top of the current stack using the shared pool and a size of
        /// 2 * 1024 * 1024 = 2,097,152 bytes; the reader and writer both wrap the same stack.
        /// </summary>
        static void CreateReaderAndWriter(
            StreamStack st,
            out PlasticBinaryReader reader,
            out PlasticBinaryWriter writer)
        {
            st.Stack(PlasticBufferedStream.WithBufferPool(
                st.Top(),
                FlexibleBufferPool.Shared,
                2 * 1024 * 1024));

            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);
        }

        /// <summary>
        /// Without a certificate the connection stays plain. Otherwise it runs a blocking server
        /// handshake on the worker thread, with no client certificate required, no revocation check
        /// and SslProtocols.None, which leaves the protocol choice to the operating system. The
        /// status shows SslAuth for the duration, and the SSL stream is then stacked on top.
        /// </summary>
        static void AuthenticateConnection(
            CapabilityNegotiationData cap,
            ConnectionFromClient conn,
            PlasticMethodCall methodCall)
        {
            if (cap.Cert == null)
                return;

            conn.SetStatus(ConnectionFromClientList.Status.SslAuth);

            methodCall.SetStatus(PlasticMethodCall.Status.SslAuth);

            System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(cap.St.Top());

            int authenticationStartTime = Environment.TickCount;

            ssl.AuthenticateAsServer(
                    cap.Cert,
                    false,
                    System.Security.Authentication.SslProtocols.None,
                    false
                   );

            conn.SetStatus(ConnectionFromClientList.Status.Active);
            mLog.DebugFormat("conn {0,4}. AuthenticateConnection {1} ms",
                    conn.mConnectionId, Environment.TickCount - authenticationStartTime);

            cap.St.Stack(ssl);
        }

        /// <summary>
        /// Records the SSL protocol in the call log only when the reader's stack contains an
        /// SslStream.
        /// </summary>
        static void SetSslInCallLog(
            PlasticBinaryReader reader, PlasticMethodCall methodCall)
        {
            System.Net.Security.SslStream ssl = StreamStack.GetStream<System.Net.Security.SslStream>(reader);
            if (ssl == null)
                return;

            methodCall.SetSsl(ssl.SslProtocol);
        }

        /// <summary>
        /// Reads one byte naming the change, then that change's payload, and writes the result into
        /// the stored context. It also updates the thread's log properties for transaction and user
        /// changes. An unknown byte throws MethodNotFoundException, which counts as a version
        /// error.
        /// </summary>
        void ReceiveChangeInCallContext(
            PlasticBinaryReader reader,
            ICmCallContextMessage callCtx)
        {
            ChangeInCallContext changeId = (ChangeInCallContext)reader.ReadByte();

            switch (changeId)
            {
                case ChangeInCallContext.TransactionChanged:
                    ITransactionCtxChange transCtx = mCtxMsgCreator.CreateTransCtxChangeMsg();
                    transCtx.Deserialize(reader);
                    callCtx.CurrentTransaction = transCtx.GetTransactionId();
                    mLog.InfoFormat("conn {0,4}. CmCallContext TransactionId changed to {1}",
                        mConnectionId, transCtx.GetTransactionId());

                    LogManager.SetThreadContextProperty("TransactionID", 
                        transCtx.GetTransactionId().ToString());
                    break;

                case ChangeInCallContext.SecurityCtxChanged:
                    ISecCtxChange secCtx = mCtxMsgCreator.CreateSecurityCtxChangeMsg();
                    secCtx.Deserialize(reader);
                    callCtx.SecurityCtx = secCtx.GetSecurityCtx();
                    callCtx.ImportAuthor = secCtx.GetImportAuthor();
                    mLog.InfoFormat("conn {0,4}. CmCallContext SecurityCtxChanged changed to [{1}]. Author: [{2}]",
                        mConnectionId, secCtx.GetSecurityCtx(), secCtx.GetImportAuthor());
                    break;

                case ChangeInCallContext.CredentialsChanged:
                    ICredsCtxChange credCtx = mCtxMsgCreator.CreateCredsCtxChangeMsg();
                    credCtx.Deserialize(reader);
                    callCtx.UserCredentials = credCtx.GetUserCredentials();
                    mLog.InfoFormat("conn {0,4}. CmCallContext UserCredentials changed to {1} {2}",
                        mConnectionId, 
                        credCtx.GetUserCredentials().Mode, 
                        credCtx.GetUserCredentials().User.Data);
                    LogManager.SetThreadContextProperty("UserId",
                        credCtx.GetUserCredentials().User.Data);
                    break;

                default:
                    throw new MethodVersion.MethodNotFoundException((byte)changeId);
            }
        }

        /// <summary>
        /// Null in tests or without a socket; GetClientAddress turns null into an empty string.
        /// </summary>
        System.Net.IPAddress GetClientIp()
        {
            if (mUnitTesting)
                return null;

            if (mSocket == null)
                return null;

            return mSocket.GetClientAddress();
        }

        /// <summary>
        /// In tests it returns a fixed fake name even when an address is given.
        /// </summary>
        string GetClientAddress(System.Net.IPAddress addr)
        {
            if (mUnitTesting)
                return "nunit-testing-fake-client";

            if (addr == null)
                return string.Empty;

            return addr.ToString();
        }

        /// <summary>
        /// Returns the stub, or throws MethodNotFoundException carrying the id in the form the
        /// client sent: a 16-bit id for version 1 and up, a byte for version 0, and a fixed byte
        /// value when the method has no version 0 form.
        /// </summary>
        static IStub DoFindStub(
            PlasticMethods method,
            byte protocolVersion,
            IStubList stubList)
        {
            IStub stub = stubList.FindStub(method);

            if (stub != null)
                return stub;

            if (protocolVersion > 0)
                throw new MethodVersion.MethodNotFoundException((ushort)method);

            PlasticMethodsVersion0 methodVersion0;
            if (ConvertPlasticMethods.TryToVersion0(method, out methodVersion0))
                throw new MethodVersion.MethodNotFoundException((byte)methodVersion0);

            throw new MethodVersion.MethodNotFoundException(0xFF);
        }

        /// <summary>
        /// Not locked; the time and the status are written one after the other, so a reader may
        /// briefly see one updated without the other.
        /// </summary>
        void SetStatus(ConnectionFromClientList.Status status)
        {
            mUtcDateCurrentStatus = DateTime.UtcNow;
            mCurrentStatus = status;
        }

        /// <summary>
        /// Checks the exception itself and then only its direct inner exception for a socket
        /// timeout; deeper nesting is not examined.
        /// </summary>
        static bool IsTimeoutException(Exception e)
        {
            if (e is System.Net.Sockets.SocketException)
                return ((System.Net.Sockets.SocketException)e).
                    SocketErrorCode == System.Net.Sockets.SocketError.TimedOut;

            return e.InnerException != null && e.InnerException is System.Net.Sockets.SocketException &&
                ((System.Net.Sockets.SocketException)e.InnerException).SocketErrorCode ==
                System.Net.Sockets.SocketError.TimedOut;
        }

        /// <summary>
        /// Returns the user name, or an empty string when the credentials, the user or its data are
        /// missing.
        /// </summary>
        static string GetUserToCheckAllowed(ICmCallContextMessage cmCallContext)
        {
            if (cmCallContext.UserCredentials != null &&
                cmCallContext.UserCredentials.User != null &&
                cmCallContext.UserCredentials.User.Data != null)
                return cmCallContext.UserCredentials.User.Data;

            return string.Empty;
        }

        /// <summary>
        /// Returns the organization, or an empty string when it is null.
        /// </summary>
        static string GetOrganizationToCheckAllowed(ICmCallContextMessage cmCallContext)
        {
            string organization = cmCallContext.Organization;
            if (organization == null)
                return string.Empty;

            return organization;
        }

        /// <summary>
        /// If a request is running, it only sets the flag, which ProcessMethodCall checks before
        /// reading, before running the stub, before sending and in its final block; otherwise it
        /// closes at once.
        /// </summary>
        static void FinishConnectionOnlyIfIdle(ConnectionFromClient conn)
        {
            if (conn.mbIsProcessMethodRunning)
            {
                conn.mbForceCloseConnectionOnProcessMethod = true;
                return;
            }

            conn.CloseConnection();
        }

        /// <summary>
        /// Runs at most once, guarded by mbIsFinished. It closes the socket, drops buffered output,
        /// then closes the reader and the writer. Errors are logged, and the connection is removed
        /// from the list in every case.
        /// </summary>
        void CloseConnection()
        {
            if (mbIsFinished)
                return;

            try
            {
                mbIsFinished = true;

                if (mSocket != null)
                {
                    mLog.InfoFormat("conn {0,4} from {1} closed. Requests attended: {2, 4}",
                        mConnectionId,
                        GetClientAddress(GetClientIp()),
                        mRequestCount);

                    mSocket.Close();
                }

                if (mWriter != null)
                    DiscardBufferedContent(mWriter.GetInnerStream());

                if (mReader != null)
                    mReader.Close();

                if (mWriter != null)
                    mWriter.CloseFile();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("conn {0,4}. Error finishing connection {1}",
                    mConnectionId, ex.Message);
                mLog.Debug(ex.StackTrace);
            }
            finally
            {
                ConnectionFromClientList.Remove(this);
            }
        }

        /// <summary>
        /// ReadFinished notifies when a request has been fully read from the socket.
        /// </summary>
        class ReadFinished : IStubReadFinished
        {
            /// <summary>
            /// Set by Notify; ProcessMethodCall uses it to decide whether a failed request can keep
            /// the connection open.
            /// </summary>
            internal bool IsReadFinished { get; private set; }

            /// <summary>
            /// Starts when the object is created, which in ProcessMethodCall is right after the
            /// real method id has been read.
            /// </summary>
            Stopwatch mReadStopwatch = Stopwatch.StartNew();

            /// <summary>
            /// Set at the end of Notify, so EnsureLaunchReceiveAsync does not launch a second
            /// receive for the same request.
            /// </summary>
            bool mbLaunchReceiveAsyncDone = false;

            ConnectionFromClient mConn;

            PlasticMethods mMethod;

            /// <summary>
            /// Null until Notify runs; it then measures the stub's work after reading.
            /// </summary>
            Stopwatch mTimeAfterRead;

            long mSocketReadTimeAtStart;

            long mDeserializationTime;

            internal ReadFinished(
                ConnectionFromClient conn,
                PlasticMethods method)
            {
                mConn = conn;
                mMethod = method;

                if (mConn.mSocket != null)
                    mSocketReadTimeAtStart = mConn.mSocket.GetReadTime();
            }

            /// <summary>
            /// Launches the receive only if Notify has not already done so.
            /// </summary>
            internal void EnsureLaunchReceiveAsync()
            {
                if (mbLaunchReceiveAsyncDone)
                    return;

                mConn.LaunchReceiveAsync();
            }

            /// <summary>
            /// Stops the timer on the first call and returns zero if Notify never ran.
            /// </summary>
            internal long GetMsEllapsedSinceReadFinished()
            {
                if (mTimeAfterRead == null)
                    return 0;

                mTimeAfterRead.Stop();

                return mTimeAfterRead.ElapsedMilliseconds;
            }

            internal long GetDeserializationTime()
            {
                return mDeserializationTime;
            }

            /// <summary>
            /// Called by the stub once it has read the whole request. It records the
            /// deserialization time, frees the read buffer and runs per-call authentication from
            /// the thread's CmCallContext. In the finally block it always launches the next
            /// receive, even if authentication throws, so the next request can be awaited while
            /// this one is still being processed.
            /// </summary>
            void IStubReadFinished.Notify()
            {
                IsReadFinished = true;

                mTimeAfterRead = Stopwatch.StartNew();

                mReadStopwatch.Stop();

                mDeserializationTime = CalculateDeserializationTime(
                    mConn,
                    mReadStopwatch,
                    mSocketReadTimeAtStart);

                PlasticPipe.Server.BufferedStreamBufferAlloc.EnsureFree(
                    mConn.mReader.GetInnerStream());

                PlasticMethodCall methodCall;
                // Relies on Notify running on the worker thread where ProcessMethodCall registered
                // the method call.
                CallLog.TryGetMethodCallRegisteredOnCurrentThread(
                    out methodCall);
                methodCall.SetStatus(PlasticMethodCall.Status.Run);

                try
                {
                    if (mConn.mUnitTesting)
                        return;

                    // The context was set by InitializeCallContextFromCallContextMsg before the
                    // stub ran; without it the call fails with CLIENT_CALLCONTEXT_NOTAVAILABLE.
                    if (CmCallContext.Current.Get() == null)
                        throw new CmException("CLIENT_CALLCONTEXT_NOTAVAILABLE");

                    string organization = CmCallContext.Current.GetOrganization();
                    Credentials credentials = CmCallContext.Current.GetCredentials();
                    short version = CmCallContext.Current.GetFullVersion();

                    // Marks the call as authenticated only when AuthPerCall returns true.
                    if (AuthPerCall.RunPlasticProto(
                            organization,
                            credentials,
                            mMethod,
                            methodCall,
                            version))
                        methodCall.SetAsAuthenticated();
                }
                finally
                {
                    mConn.LaunchReceiveAsync();

                    if (mConn.mNotifyReadFinishedForTesting != null)
                        mConn.mNotifyReadFinishedForTesting.Notify();

                    mbLaunchReceiveAsyncDone = true;
                }
            }

            /// <summary>
            /// Time spent reading minus the time the socket spent receiving: 30 ms elapsed with the
            /// socket read time up by 12 ms gives 18 ms. Without a socket the whole elapsed time
            /// counts.
            /// </summary>
            static long CalculateDeserializationTime(
                    ConnectionFromClient conn,
                    Stopwatch readStopwatch,
                    long socketReadTimeAtStart)
            {
                long socketReadTime = 0;

                if (conn.mSocket != null)
                    socketReadTime = conn.mSocket.GetReadTime() - socketReadTimeAtStart;

                return readStopwatch.ElapsedMilliseconds - socketReadTime;
            }
        }

        /// <summary>
        /// Holds what negotiation needs on the first request: the stream stack, the server
        /// certificate, the client's capabilities message once read, and the SSL enforcement
        /// policy.
        /// </summary>
        class CapabilityNegotiationData
        {
            internal StreamStack St;
            internal System.Security.Cryptography.X509Certificates.X509Certificate Cert;
            internal ClientCapabilitiesMessage Msg;
            internal CapabilityNegotiation.IEnforceSslForClient EnforceSsl;
        }

        /// <summary>
        /// A mutable struct stored in fields, so calling Set on mSocketTrafficAtRequestStart
        /// updates that field in place; Set overwrites all four counters at once.
        /// </summary>
        struct Traffic
        {
            internal long RecvBytes;
            internal long SentBytes;
            internal long RecvTime;
            internal long SentTime;

            internal void Set(long recv, long sent, long recvTime, long sentTime)
            {
                RecvBytes = recv;
                SentBytes = sent;
                RecvTime = recvTime;
                SentTime = sentTime;
            }
        }
    }
}
