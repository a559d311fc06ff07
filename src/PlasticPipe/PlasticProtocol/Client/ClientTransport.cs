/*
 * Carries a client's method calls to a server and fills the caller's response message from the
 * reply. InvokeMethod first maps a cloud server to its region. SendAndWait then takes a connection
 * through GetConnection, which retries, and DoGetConnection, which negotiates a new connection
 * (plain, TLS first, or upgrade to SSL) before its first use. Each call writes the call context in
 * full on a connection with none recorded, otherwise only transaction or credential changes,
 * followed by the method id and the request, and one response code decides between success and a
 * server error. Version rejections make the server drop the request, which is written again with
 * lower message versions that are cached per server. Byte counts of every call are added to totals
 * shared across threads under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Client
{
    /// <summary>
    /// Sends method calls to a server over pooled connections. A new connection negotiates its
    /// capabilities (SSL, LZ4, protocol version) and gets the full call context first; later calls
    /// on it send only the call context fields that changed.
    /// </summary>
    public class ClientTransport
    {
        /// <summary>
        /// Production factory: builds the real ConnectionCreator around the given DNS resolver and
        /// a new CallCtxMessageObjCreator; every other argument is stored as given.
        /// </summary>
        public static ClientTransport Create(
            ISslSupportByServer sslSupport,
            ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation,
            ClientSideNegotiateActiveDirectory negotiateActiveDirectory,
            DnsResolveNameToIp dnsResolveNameToIp,
            int connTimeoutMillisec,
            IResolveCloudServer resolveCloudServer,
            InUseConnections inUseConnections)
        {
            return new ClientTransport(
                new ConnectionCreator(dnsResolveNameToIp),
                sslSupport,
                new CallCtxMessageObjCreator(),
                ctxMsgVersionSupport,
                lz4BufferPool,
                bCheckCertificateRevocation,
                negotiateActiveDirectory,
                dnsResolveNameToIp,
                connTimeoutMillisec,
                resolveCloudServer,
                inUseConnections);
        }

        /// <summary>
        /// Test factory with no SSL cache, LZ4 pool, cloud resolver or in-use tracker. With these
        /// null, SSL servers are always treated as Unknown, no cloud lookup happens, connections
        /// are not tracked, and the timeout handed to the pool is 0.
        /// </summary>
        public static ClientTransport CreateForTesting(
            IConnectionCreator connCreator,
            ICallCtxMsgObjCreator ctxMsgCreator,
            ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport)
        {
            return new ClientTransport(
                connCreator, null, ctxMsgCreator, ctxMsgVersionSupport,
                null, false, null, null, 0, null, null);
        }

        ClientTransport(
            IConnectionCreator connCreator,
            ISslSupportByServer sslSupport,
            ICallCtxMsgObjCreator ctxMsgCreator,
            ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport,
            FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation,
            ClientSideNegotiateActiveDirectory negotiateActiveDirectory,
            DnsResolveNameToIp dnsResolveNameToIp,
            int connTimeoutMillisec,
            IResolveCloudServer resolveCloudServer,
            InUseConnections inUseConnections)
        {
            // All collaborators are fixed for the life of the transport; only the byte totals
            // change after construction.
            mConnectionCreator = connCreator;
            mSslSupport = sslSupport;
            mCtxMsgCreator = ctxMsgCreator;
            mCtxMsgVersionSupport = ctxMsgVersionSupport;
            mLz4BufferPool = lz4BufferPool;
            mbCheckCertificateRevocation = bCheckCertificateRevocation;
            mNegotiateActiveDirectory = negotiateActiveDirectory;
            mDnsResolveNameToIp = dnsResolveNameToIp;
            mConnTimeoutMillisec = connTimeoutMillisec;
            mResolveCloudServer = resolveCloudServer;
            mInUseConnections = inUseConnections;
        }

        /// <summary>
        /// The response message is passed in and filled by the call. Getting a connection is
        /// retried while InvokeMethodRetry judges the error recoverable; once the request has been
        /// sent, an error reaches the caller.
        /// </summary>
        public void InvokeMethod(
            PlasticServer server,
            PlasticMethods method,
            Credentials credentials,
            INetworkMessage msg,
            INetworkMessage response)
        {
            // Runs outside the try, so a resolution failure is neither logged nor counted. The
            // result is the same instance that was passed in, after SetHostAndPortForCloudServer
            // was called on it for a cloud server.
            PlasticServer targetServer = ResolveCloudServer(server, ref credentials);

            int startTime = Environment.TickCount;
            // Stay zero if no connection could be obtained, since SendAndWait sets them only in
            // its finally, after it holds a connection.
            long sentBytes = 0;
            long recvBytes = 0;

            try
            {
                SendAndWait(
                    targetServer, method, credentials, msg, response,
                    out sentBytes, out recvBytes);
            }
            catch (CmOrganizationMigratedException)
            {
                // Only a cloud server with a resolver reports the migration; the exception is
                // rethrown either way so the caller sees it.
                if (mResolveCloudServer != null && server.IsCloud)
                    mResolveCloudServer.OrganizationMigratedToNewLocation(server);

                throw;
            }
            finally
            {
                // Logged for every call, successful or not: bytes sent, bytes received, elapsed
                // milliseconds, method and URL.
                mLog.DebugFormat("sentb:{0, 6}|recb:{1, 6}|prt:{2, 8}|{3}|{4}",
                    sentBytes, recvBytes, Environment.TickCount - startTime,
                    method, server.OriginalUrl);

                // Calls may run on several threads at once; the lock keeps concurrent additions to
                // the two 64-bit totals from being lost.
                lock (mTransferLock)
                {
                    mTotalSentBytes += (ulong)sentBytes;
                    mTotalRecvBytes += (ulong)recvBytes;
                }
            }
        }

        public ulong GetSentBytes()
        {
            // Read under the same lock as the update, so a 64-bit value is never seen half written
            // on platforms where such reads are not atomic.
            lock (mTransferLock)
            {
                return mTotalSentBytes;
            }
        }

        public ulong GetRecvBytes()
        {
            lock (mTransferLock)
            {
                return mTotalRecvBytes;
            }
        }

        /// <summary>
        /// A cloud organization is served by its region's server; the resolver may also give the
        /// credentials to use there.
        /// </summary>
        PlasticServer ResolveCloudServer(PlasticServer server, ref Credentials credentials)
        {
            // Non-cloud servers, or a transport without a resolver, are used unchanged.
            if (!server.IsCloud || mResolveCloudServer == null)
                return server;

            string host;
            int port;
            Credentials regionCredentials;
            string error;

            if (!mResolveCloudServer.TryResolve(
                    server, out host, out port, out regionCredentials, out error))
            {
                // A failed lookup stops the call before any connection is taken, with the
                // resolver's error text in the message.
                throw new CmException("CANNOT_RESOLVE_CLOUD_SERVER", string.Format(
                    "Can't resolve the server of {0}: {1}", server.OriginalUrl, error));
            }

            server.SetHostAndPortForCloudServer(host, port);

            // Without region credentials the caller's stay; because credentials is passed by ref,
            // InvokeMethod sends whichever was chosen.
            if (regionCredentials != null)
                credentials = regionCredentials;

            return server;
        }

        void SendAndWait(
            PlasticServer server,
            PlasticMethods method,
            Credentials credentials,
            INetworkMessage msg,
            INetworkMessage response,
            out long sentBytes,
            out long recvBytes)
        {
            // Comes negotiated and ready: either a reused connection with a call context already
            // recorded, or a new one with none.
            IPlasticProtocolClientConnection conn = GetConnection(server);

            // Connection counters are cumulative over its life, so this call's own traffic is the
            // difference taken in finally, including every resend and discard request of the call.
            long startSentBytes = conn.GetSentBytes();
            long startRecvBytes = conn.GetRecvBytes();

            List<CmCallContextChangeVersionNotSupportedException> changeVersionExceptions =
                new List<CmCallContextChangeVersionNotSupportedException>();
            CmCallContextMessageVersionNotSupportedException ctxMsgVersionException = null;
            List<ICtxChangeMsg> ctxChanges = null;
            // A freshly negotiated connection has no recorded context, so the first pass sends it
            // in full and records the transaction and credentials of that message;
            // GetChangesInCallContext then compares the call against that record.
            bool bSendFullCallContext = conn.GetCallContext() == null;
            // Decides in finally whether the connection goes back to the pool or is cancelled; it
            // stays false on any exception from the connection, from serialization or from
            // reading.
            bool bSuccess = false;

            // Registered for the length of the call and removed in finally, whether the call
            // succeeds or throws.
            if (mInUseConnections != null)
                mInUseConnections.Add(conn);

            try
            {
                // Each pass writes a whole request. A version rejection makes the server drop
                // that request's bytes, and the pass is repeated with the version the server
                // named. Any other error ends the loop by throwing.
                while (true)
                {
                    // writtenAtStart lets the byte count of just this pass be computed for a
                    // discard request.
                    PlasticBinaryWriter writer = conn.GetWriter();
                    int writtenAtStart = writer.GetWrittenBytes();

                    if (bSendFullCallContext)
                    {
                        SendCallContext(server, credentials, writer, conn, ctxMsgVersionException);
                        bSendFullCallContext = false;
                    }

                    // Collected once per call: collecting also records them as sent, so a resend
                    // reuses the same list.
                    if (ctxChanges == null)
                        ctxChanges = GetChangesInCallContext(conn, credentials);

                    // Written before the method id, so the server has the changes before it reads
                    // the method they apply to.
                    SerializeChangesInCallContext(
                        server, conn.ProtocolVersion, writer, ctxChanges, changeVersionExceptions);

                    WriteMethod(writer, method, conn.ProtocolVersion);
                    msg.Serialize(writer);
                    // Nothing is read until the whole request has been pushed out.
                    writer.Flush();

                    PlasticBinaryReader reader = conn.GetReader();
                    // One byte decides the outcome: top bit clear is a response, set is an error
                    // code.
                    byte responseCode = ReadResponseCode(reader, server, method);

                    if (IsSuccessfulResponse(responseCode))
                    {
                        DeserializeResponse(reader, responseCode, response, server, method);
                        bSuccess = true;
                        return;
                    }

                    // The error body is read with this connection's protocol version, which can
                    // differ between connections.
                    Exception ex = ExceptionSerialization.DeserializeErrorResponse(
                        responseCode, conn.ProtocolVersion, reader);

                    // An ordinary server error leaves the stream in a known state, so the
                    // connection is released before the exception is rethrown.
                    if (!IsVersionException(ex))
                    {
                        bSuccess = true;
                        throw ex;
                    }

                    // Tells the server how many bytes of this pass to drop.
                    SendMessageToDiscardPendingInput(
                        writer, writer.GetWrittenBytes() - writtenAtStart);
                    // Example: a pass that wrote 57 bytes and got a change version rejection sends
                    // the discard sequence with 57, then the next pass writes the whole request
                    // again.
                    writer.Flush();

                    // Change rejections accumulate across passes, so a later pass applies every
                    // version learned so far, one per change kind.
                    if (ex is CmCallContextChangeVersionNotSupportedException)
                    {
                        changeVersionExceptions.Add(
                            (CmCallContextChangeVersionNotSupportedException)ex);
                        continue;
                    }

                    if (ex is CmCallContextMessageVersionNotSupportedException)
                    {
                        // The next pass rewrites the full context at the version the server
                        // reported; the changes already collected are written after it again.
                        bSendFullCallContext = true;
                        ctxMsgVersionException = (CmCallContextMessageVersionNotSupportedException)ex;
                        continue;
                    }

                    // Method version and method not found errors are not retried.
                    bSuccess = true;
                    throw ex;
                }
            }
            finally
            {
                // Set even when an exception leaves, so InvokeMethod has counts for its log once a
                // connection was obtained.
                sentBytes = conn.GetSentBytes() - startSentBytes;
                recvBytes = conn.GetRecvBytes() - startRecvBytes;

                if (mInUseConnections != null)
                    mInUseConnections.Remove(conn);

                // A connection that answered, even with an error the server sent on purpose, is
                // in a known state and goes back to the pool. One that failed halfway is dropped.
                if (bSuccess)
                    conn.Release();
                else
                    conn.Cancel();
            }
        }

        IPlasticProtocolClientConnection GetConnection(PlasticServer server)
        {
            // The URL handed to InvokeMethodRetry for its retry decisions and success report.
            string methodUrl = server.OriginalUrl;
            // Counts failed attempts; there is no fixed cap here, HandleRetry ends the loop by
            // returning false, which rethrows the last error.
            uint retryCount = 0;

            while (true)
            {
                try
                {
                    IPlasticProtocolClientConnection result = DoGetConnection(server);

                    // Success is reported only when at least one retry happened.
                    if (retryCount > 0)
                        InvokeMethodRetry.NotifySuccess(methodUrl, retryCount);

                    // Every successful get records the host, reused connections included.
                    InvokeMethodRetry.AddRecentConnection(server.Host);
                    return result;
                }
                catch (Exception ex)
                {
                    // Errors from negotiating a new connection also land here, since
                    // DoGetConnection negotiates before returning.
                    if (!InvokeMethodRetry.HandleRetry(
                            InvokeMethodRetry.RetryType.Read,
                            ex, methodUrl, server, mDnsResolveNameToIp, retryCount))
                        throw;

                    retryCount++;
                }
            }
        }

        IPlasticProtocolClientConnection DoGetConnection(PlasticServer server)
        {
            // Whether this is new or reused is told by IsNewlyCreated below.
            IClientConnection connection = ClientConnectionPool.GetConnection(
                server, mConnectionCreator, mConnTimeoutMillisec, mbCheckCertificateRevocation);

            IPlasticProtocolClientConnection result =
                connection as IPlasticProtocolClientConnection;

            // A connection of another kind is handed back with Release before failing.
            if (result == null)
            {
                connection.Release();
                throw new Exception(string.Format(
                    "Unable to create a Plastic Protocol connection to {0}",
                    server.OriginalUrl));
            }

            // Only newly created connections are negotiated; others are returned as they are.
            if (!result.IsNewlyCreated())
                return result;

            try
            {
                // Passed by ref because the SSL fallback in Negotiate may cancel this connection
                // and replace it with another one.
                Negotiate(server, ref result);
            }
            catch
            {
                // Null when Negotiate failed after cancelling the first socket and before
                // assigning a new one, so nothing is cancelled twice.
                if (result != null)
                    result.Cancel();

                throw;
            }

            // Marked only after negotiation finished without an exception.
            result.SetNegotiated();
            return result;
        }

        /// <summary>
        /// An ssl:// server is asked first for TLS from the start (its SSL port), then for an
        /// upgrade to SSL during negotiation; what worked is remembered per server.
        /// </summary>
        void Negotiate(PlasticServer server, ref IPlasticProtocolClientConnection conn)
        {
            // Plain servers get capability negotiation on the bare stream.
            if (server.Protocol != PlasticProtocols.SslProtocol)
            {
                CapabilityNegotiation.Negotiate(
                    mInUseConnections, server, conn, false,
                    mLz4BufferPool, mbCheckCertificateRevocation);
                return;
            }

            // Without a cache every SSL connection starts from Unknown and tries TLS first.
            SslSupportedByServer sslSupported = mSslSupport == null ?
                SslSupportedByServer.Unknown : mSslSupport.Get(server);

            // A server remembered as upgrade-only skips the TLS-first attempt.
            if (sslSupported == SslSupportedByServer.UpgradeToSsl)
            {
                CapabilityNegotiation.NegotiateStartSsl(
                    mInUseConnections, server, conn, false,
                    mLz4BufferPool, mbCheckCertificateRevocation);
                return;
            }

            // Reached for Unknown and RemotingSsl; only a StartSslException is handled here, and
            // any other error leaves Negotiate as is.
            try
            {
                StartRemotingSsl(server, conn);
                SetSslSupported(server, SslSupportedByServer.RemotingSsl);
                return;
            }
            catch (StartSsl.StartSslException)
            {
                // A server known to accept TLS first gets no fallback and the failure reaches the
                // caller; only Unknown falls through to the upgrade.
                if (sslSupported == SslSupportedByServer.RemotingSsl)
                    throw;

                mLog.ErrorFormat("Failed to negotiate SSL with {0}. Will try starting a " +
                    "TCP connection then switching to SSL", server.OriginalUrl);
            }

            // The failed socket is dropped, and the upgrade is tried on a new one.
            conn.Cancel();
            // Cleared so that, if getting the new connection throws, DoGetConnection sees null and
            // does not cancel the old socket again.
            conn = null;

            IClientConnection connection = ClientConnectionPool.GetConnection(
                server, mConnectionCreator, mConnTimeoutMillisec, mbCheckCertificateRevocation);
            // The cast throws if the pool hands back another kind of connection.
            conn = (IPlasticProtocolClientConnection)connection;

            CapabilityNegotiation.NegotiateStartSsl(
                mInUseConnections, server, conn, false,
                mLz4BufferPool, mbCheckCertificateRevocation);

            // Remembered only after the upgrade succeeded, so the next new connection to this
            // server skips the TLS-first attempt.
            SetSslSupported(server, SslSupportedByServer.UpgradeToSsl);
        }

        void StartRemotingSsl(PlasticServer server, IPlasticProtocolClientConnection conn)
        {
            // The SSL layer is stacked first, so the capability negotiation that follows already
            // runs over it.
            conn.StackStream(s => StartSsl.Start(server, s, mbCheckCertificateRevocation));

            CapabilityNegotiation.Negotiate(
                mInUseConnections, server, conn, false,
                mLz4BufferPool, mbCheckCertificateRevocation);
        }

        void SetSslSupported(PlasticServer server, SslSupportedByServer supported)
        {
            // With no cache nothing is remembered, and each new connection probes again.
            if (mSslSupport == null)
                return;

            mSslSupport.Set(server, supported);
        }

        /// <summary>
        /// Protocol version 0 sends the method as one byte of its version 0 id; later versions
        /// send the 16-bit id.
        /// </summary>
        static void WriteMethod(
            PlasticBinaryWriter writer, PlasticMethods method, byte protocolVersion)
        {
            // Example: at version 1 the id goes as two bytes; at version 0 it must first map to a
            // version 0 id and goes as one byte.
            if (protocolVersion > 0)
            {
                writer.WriteUInt16((ushort)method);
                return;
            }

            PlasticMethodsVersion0 methodV0;
            if (!ConvertPlasticMethods.TryToVersion0(method, out methodV0))
            {
                // Thrown inside SendAndWait rather than read from the server, so bSuccess stays
                // false and the connection, which may already hold this pass's context bytes, is
                // cancelled.
                throw new MethodVersion.MethodNotFoundException((ushort)method);
            }

            writer.WriteByte((byte)methodV0);
        }

        void SendCallContext(
            PlasticServer server,
            Credentials credentials,
            PlasticBinaryWriter writer,
            IPlasticProtocolClientConnection conn,
            CmCallContextMessageVersionNotSupportedException ctxVersionException)
        {
            ICmCallContextMessage ctxMsg = mCtxMsgCreator.CreateCtxMsg();

            // Filled from CmCallContext.Current and the call's credentials, with the normal
            // security context.
            ctxMsg.Initialize(
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetOrganization(),
                CmCallContext.SecurityContext.ctxNormal,
                credentials,
                string.Empty,
                CmCallContext.Current.GetFullVersion(),
                null);

            // The version the server reported takes priority over a cached one and is cached per
            // server for later connections.
            if (ctxVersionException != null)
            {
                // Example: if the server reports 2 as its highest version, this message is written
                // at 2 and 2 is cached for the next connection to that server.
                ctxMsg.SetVersion(ctxVersionException.MaxVersionSupported);

                if (mCtxMsgVersionSupport != null)
                    mCtxMsgVersionSupport.SetCallContextMsgSupportedVersion(
                        server, ctxVersionException.MaxVersionSupported);
            }
            else
            {
                // With no cached version, the message keeps the version it was created with.
                byte supportedVersion;
                if (mCtxMsgVersionSupport != null &&
                    mCtxMsgVersionSupport.GetCallContextMsgSupportedVersion(
                        server, out supportedVersion))
                    ctxMsg.SetVersion(supportedVersion);
            }

            ctxMsg.Serialize(writer);

            mLog.Debug("CmCallContext sent to server on connection creation");

            // Records what was sent, read back from the message, so later calls on this connection
            // send only differences.
            conn.SetCallContextSentToServer(new CallContextDataSentToServer(
                ctxMsg.CurrentTransaction, ctxMsg.UserCredentials));
        }

        /// <summary>
        /// Each detected change updates the connection's record at once, before the server has
        /// accepted it; that is why a resend must not collect the changes again.
        /// </summary>
        List<ICtxChangeMsg> GetChangesInCallContext(
            IPlasticProtocolClientConnection conn, Credentials credentials)
        {
            // Empty when nothing changed, in which case SerializeChangesInCallContext writes
            // nothing.
            List<ICtxChangeMsg> result = new List<ICtxChangeMsg>();
            CallContextDataSentToServer sent = conn.GetCallContext();

            // A transaction change, if any, comes before a credentials change in the list and so
            // in the stream.
            Guid currentTransaction = CmCallContext.Current.GetCurrentTransaction();

            if (sent.TransactionChanged(currentTransaction))
            {
                ITransactionCtxChange trChange = mCtxMsgCreator.CreateTransCtxChangeMsg();
                trChange.SetTransactionId(currentTransaction);
                mLog.InfoFormat("CmCallContext CurrentTransaction changed and will be " +
                    "sent to server {0}", currentTransaction);
                sent.Update(currentTransaction);
                result.Add(trChange);
            }

            // Null credentials for the call never count as changed, so the recorded ones stay in
            // effect on the server.
            if (sent.CredentialsChanged(credentials))
            {
                ICredsCtxChange credsChange = mCtxMsgCreator.CreateCredsCtxChangeMsg();
                credsChange.SetUserCredentials(credentials);
                mLog.InfoFormat("CmCallContext UserCredentials changed and will be " +
                    "sent to server {0} {1}", credentials.Mode, credentials.User.Data);
                sent.Update(credentials);
                result.Add(credsChange);
            }

            return result;
        }

        /// <summary>
        /// Each change goes as the ChangeInCallContext method, the change kind and its body.
        /// </summary>
        void SerializeChangesInCallContext(
            PlasticServer server,
            byte protocolVersion,
            PlasticBinaryWriter writer,
            List<ICtxChangeMsg> changes,
            List<CmCallContextChangeVersionNotSupportedException> exceptions)
        {
            // Each change is written as its own method call ahead of the real method.
            foreach (ICtxChangeMsg change in changes)
            {
                WriteMethod(writer, PlasticMethods.ChangeInCallContext, protocolVersion);
                writer.WriteByte((byte)change.GetType());

                // A rejection from an earlier pass of this call wins over the cache and is also
                // stored in it for later calls.
                CmCallContextChangeVersionNotSupportedException versionException =
                    CmCallContextChangeVersionNotSupportedException.Get(
                        change.GetType(), exceptions);

                byte supportedVersion;

                if (versionException != null)
                {
                    change.SetVersion(versionException.MaxVersionSupported);

                    if (mCtxMsgVersionSupport != null)
                        mCtxMsgVersionSupport.SetChgMsgSupportedVersion(
                            server, change.GetType(), versionException.MaxVersionSupported);
                }
                else if (mCtxMsgVersionSupport != null &&
                    mCtxMsgVersionSupport.GetChgMsgSupportedVersion(
                        server, change.GetType(), out supportedVersion))
                {
                    change.SetVersion(supportedVersion);
                }

                change.Serialize(writer);
            }
        }

        /// <summary>
        /// A response code with the top bit clear is the first byte of a successful response,
        /// its message version.
        /// </summary>
        static bool IsSuccessfulResponse(byte responseCode)
        {
            // Example: 0x01 has the bit clear and is treated as a response; 0x81 has it set and
            // goes to the error parser.
            return (responseCode & 0x80) == 0;
        }

        static bool IsVersionException(Exception e)
        {
            // These four are the errors for which SendAndWait asks the server to drop the pass;
            // only the two call context ones lead to a resend.
            return e is MethodVersion.MethodVersionNotSupportedException ||
                e is MethodVersion.MethodNotFoundException ||
                e is CmCallContextChangeVersionNotSupportedException ||
                e is CmCallContextMessageVersionNotSupportedException;
        }

        static byte ReadResponseCode(
            PlasticBinaryReader reader, PlasticServer server, PlasticMethods method)
        {
            try
            {
                return reader.ReadByte();
            }
            catch (Exception ex)
            {
                // Logged and rethrown; with bSuccess still false, SendAndWait cancels the
                // connection.
                mLog.ErrorFormat("There was a problem reading response code for {0} from {1}. {2}",
                    method, server.OriginalUrl, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// The code already read is the message's version byte, so it is handed back to the
        /// response ahead of the rest of the stream.
        /// </summary>
        static void DeserializeResponse(
            PlasticBinaryReader reader,
            byte responseCode,
            INetworkMessage response,
            PlasticServer server,
            PlasticMethods method)
        {
            try
            {
                // The new reader sits on the inner stream of the connection's reader, not on that
                // reader itself.
                response.Deserialize(new PlasticBinaryReader(
                    new PushbackByteStream(responseCode, reader.GetInnerStream())));
            }
            catch (Exception ex)
            {
                // Logged and rethrown; bSuccess is still false, so the connection is cancelled
                // instead of returned to the pool.
                mLog.ErrorFormat("There was a problem deserializing method response for {0} from {1}. {2}",
                    method, server.OriginalUrl, ex.Message);
                throw;
            }
        }

        static void SendMessageToDiscardPendingInput(
            PlasticBinaryWriter writer, long bytesToDiscard)
        {
            // Marker, then the count as eight bytes; the count covers only the failed pass, not
            // this message.
            writer.WriteBytes(InputDiscarder.DiscardSequence);
            writer.WriteInt64(bytesToDiscard);
        }

        /// <summary>
        /// The transaction and credentials a connection last sent to the server, compared with the
        /// ones of the next call.
        /// </summary>
        public class CallContextDataSentToServer
        {
            public CallContextDataSentToServer(Guid trId, Credentials creds)
            {
                mSentTransaction = trId;
                mSentCredentials = creds;
            }

            internal bool TransactionChanged(Guid currentTransaction)
            {
                // Any difference from the recorded transaction counts, including a switch back to
                // an earlier one.
                return currentTransaction != mSentTransaction;
            }

            /// <summary>
            /// Credentials are compared by mode and user only. No credentials for the call never
            /// count as a change.
            /// </summary>
            internal bool CredentialsChanged(Credentials current)
            {
                // Example: the same object, or null for this call, is no change; a non-null after
                // a null record is a change; two objects with equal mode and user data are no
                // change.
                if (ReferenceEquals(current, mSentCredentials) || current == null)
                    return false;

                if (mSentCredentials == null)
                    return true;

                return mSentCredentials.Mode != current.Mode ||
                    mSentCredentials.User.Data != current.User.Data;
            }

            /// <summary>
            /// Called by GetChangesInCallContext as soon as a change is found, before the server
            /// has replied.
            /// </summary>
            internal void Update(Guid trId)
            {
                mSentTransaction = trId;
            }

            internal void Update(Credentials creds)
            {
                mSentCredentials = creds;
            }

            Guid mSentTransaction;
            Credentials mSentCredentials;
        }

        public interface IPlasticProtocolClientConnection : IClientConnection
        {
            /// <summary>
            /// Chooses the method id width in WriteMethod and the error format in SendAndWait;
            /// ConnectionCreator starts its connections at 1.
            /// </summary>
            byte ProtocolVersion { get; set; }

            PlasticBinaryReader GetReader();

            PlasticBinaryWriter GetWriter();

            /// <summary>
            /// Puts a new layer (SSL, LZ4) over the connection's current stream; the reader and
            /// writer given afterwards go through it.
            /// </summary>
            void StackStream(Func<Stream, Stream> createLayer);

            /// <summary>
            /// Checked by DoGetConnection so negotiation runs only for new connections;
            /// SetNegotiated follows a successful negotiation.
            /// </summary>
            bool IsNewlyCreated();

            void SetNegotiated();

            /// <summary>
            /// Null until SendCallContext records one; SendAndWait reads null as the cue to send
            /// the full context.
            /// </summary>
            CallContextDataSentToServer GetCallContext();

            void SetCallContextSentToServer(CallContextDataSentToServer callContext);
        }

        public enum SslSupportedByServer
        {
            /// <summary>
            /// TLS from the first byte of the connection.
            /// </summary>
            RemotingSsl,
            /// <summary>
            /// Plain TCP first, then a switch to SSL during negotiation.
            /// </summary>
            UpgradeToSsl,
            /// <summary>
            /// Nothing known yet; Negotiate tries TLS first and falls back to the upgrade.
            /// </summary>
            Unknown
        }

        public interface ISslSupportByServer
        {
            SslSupportedByServer Get(PlasticServer server);
            void Set(PlasticServer server, SslSupportedByServer support);
        }

        /// <summary>
        /// The Get methods return false when nothing is cached, and the message then keeps its own
        /// version.
        /// </summary>
        public interface ICallCtxMsgVersionSupportedByServer
        {
            bool GetChgMsgSupportedVersion(
                PlasticServer server, ChangeInCallContext msgType, out byte version);
            void SetChgMsgSupportedVersion(
                PlasticServer server, ChangeInCallContext msgType, byte version);
            bool GetCallContextMsgSupportedVersion(PlasticServer server, out byte version);
            void SetCallContextMsgSupportedVersion(PlasticServer server, byte version);
        }

        /// <summary>
        /// Maps a cloud organization's server to the server of its region.
        /// </summary>
        public interface IResolveCloudServer
        {
            /// <summary>
            /// On false, error goes into the CANNOT_RESOLVE_CLOUD_SERVER exception; on true, creds
            /// may be null to keep the caller's credentials.
            /// </summary>
            bool TryResolve(
                PlasticServer server,
                out string host,
                out int port,
                out Credentials creds,
                out string error);

            /// <summary>
            /// Called by InvokeMethod only for cloud servers, when a call throws
            /// CmOrganizationMigratedException.
            /// </summary>
            void OrganizationMigratedToNewLocation(PlasticServer cloudServer);
        }

        /// <summary>
        /// Client side of an Active Directory negotiation. The transport keeps it for the
        /// connections it creates; no method call in this protocol version starts one.
        /// </summary>
        public class ClientSideNegotiateActiveDirectory
        {
        }

        /// <summary>
        /// Opens a TCP connection to the server's host and port.
        /// </summary>
        class ConnectionCreator : IConnectionCreator
        {
            internal ConnectionCreator(DnsResolveNameToIp dnsResolveNameToIp)
            {
                mDnsResolveNameToIp = dnsResolveNameToIp;
            }

            IClientConnection IConnectionCreator.CreateConnection(
                PlasticServer url,
                HostConnectionPool pool,
                int connTimeoutMillisec,
                bool bCheckSslCertificateRevocation)
            {
                // A configured resolver is used; otherwise the first address the system DNS
                // returns.
                IPAddress address = mDnsResolveNameToIp != null ?
                    mDnsResolveNameToIp.Resolve(url.Host) :
                    Dns.GetHostAddresses(url.Host)[0];

                ReusableTcpClient client = ReusableTcpClient.ConnectTo(
                    address, url.Port, url.Host, connTimeoutMillisec);

                // Every connection opened here starts at CURRENT_PROTOCOL_VERSION.
                return new PlasticTcpConnection(pool, client, CURRENT_PROTOCOL_VERSION);
            }

            readonly DnsResolveNameToIp mDnsResolveNameToIp;
        }

        /// <summary>
        /// Reads one byte already taken from the stream before the stream's own bytes.
        /// </summary>
        class PushbackByteStream : Stream
        {
            internal PushbackByteStream(byte first, Stream inner)
            {
                mFirst = first;
                mInner = inner;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // A zero-length read returns 0 without using up the pushed byte.
                if (count == 0)
                    return 0;

                // After the pushed byte, reads go straight through to the inner stream.
                if (mbFirstRead)
                    return mInner.Read(buffer, offset, count);

                // Example: a first Read asking for 100 bytes returns only 1, the pushed byte; a
                // caller needing more reads again, as Stream allows.
                buffer[offset] = mFirst;
                mbFirstRead = true;
                return 1;
            }

            /// <summary>
            /// Writes pass through unchanged; only reading is altered.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                mInner.Write(buffer, offset, count);
            }

            public override void Flush()
            {
                mInner.Flush();
            }

            public override bool CanRead { get { return true; } }
            /// <summary>
            /// No seeking, position or length: the wrapped stream is read forward only.
            /// </summary>
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return mInner.CanWrite; } }
            public override long Length { get { throw new NotSupportedException(); } }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            readonly byte mFirst;
            readonly Stream mInner;
            bool mbFirstRead;
        }

        /// <summary>
        /// Above 0, WriteMethod sends 16-bit method ids.
        /// </summary>
        const byte CURRENT_PROTOCOL_VERSION = 1;

        readonly IConnectionCreator mConnectionCreator;
        /// <summary>
        /// Optional per-server memory of the SSL method that worked.
        /// </summary>
        readonly ISslSupportByServer mSslSupport;
        readonly ICallCtxMsgObjCreator mCtxMsgCreator;
        /// <summary>
        /// Optional per-server cache of call context and change message versions.
        /// </summary>
        readonly ICallCtxMsgVersionSupportedByServer mCtxMsgVersionSupport;
        readonly FlexibleBufferPool mLz4BufferPool;
        readonly bool mbCheckCertificateRevocation;
        readonly ClientSideNegotiateActiveDirectory mNegotiateActiveDirectory;
        readonly DnsResolveNameToIp mDnsResolveNameToIp;
        readonly int mConnTimeoutMillisec;
        readonly IResolveCloudServer mResolveCloudServer;
        /// <summary>
        /// Optional; when set, each connection is in it for the duration of a call, and it is also
        /// passed to negotiation.
        /// </summary>
        readonly InUseConnections mInUseConnections;

        /// <summary>
        /// Running totals over all calls on this transport, guarded by mTransferLock.
        /// </summary>
        ulong mTotalSentBytes;
        ulong mTotalRecvBytes;
        readonly object mTransferLock = new object();

        /// <summary>
        /// Shared by all transports; the static helpers such as ReadResponseCode log through it
        /// too.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
