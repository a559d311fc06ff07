namespace PlasticPipe.PlasticProtocol.Client
{
    public class ClientTransport : PlasticPipe.PlasticProtocol.Client.Proxies.IClientTransport
    {
        private readonly ClientTransport.ICallCtxMsgVersionSupportedByServer mCtxMsgVersionSupport;
        private PlasticPipe.PlasticProtocol.Messages.ICallCtxMsgObjCreator mCtxMsgCreator;
        private readonly PlasticPipe.Client.IConnectionCreator mConnectionCreator;
        private readonly ClientTransport.ISslSupportByServer mSslSupport;
        public static PlasticPipe.PlasticProtocol.Client.ClientTransport Create(ClientTransport.ISslSupportByServer support, ClientTransport.ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport)
        {
            return new PlasticPipe.PlasticProtocol.Client.ClientTransport(new ConnectionCreator(), support, new PlasticPipe.PlasticProtocol.Messages.CallCtxMessageObjCreator(), ctxMsgVersionSupport);
        }

        public static PlasticPipe.PlasticProtocol.Client.ClientTransport CreateForTesting(PlasticPipe.Client.IConnectionCreator connCreator, PlasticPipe.PlasticProtocol.Messages.ICallCtxMsgObjCreator creator, ClientTransport.ICallCtxMsgVersionSupportedByServer ctxMsgVersionSupport)
        {
            return new PlasticPipe.PlasticProtocol.Client.ClientTransport(connCreator, null, creator, ctxMsgVersionSupport);
        }

        public static PlasticPipe.PlasticProtocol.Client.ClientTransport CreateForTesting(PlasticPipe.Client.IConnectionCreator connCreator)
        {
            return new PlasticPipe.PlasticProtocol.Client.ClientTransport(connCreator, null, new PlasticPipe.PlasticProtocol.Messages.CallCtxMessageObjCreator());
        }

        public static PlasticPipe.PlasticProtocol.Client.ClientTransport CreateForTesting(PlasticPipe.Client.IConnectionCreator connCreator, ClientTransport.ISslSupportByServer sslSupport)
        {
            return new PlasticPipe.PlasticProtocol.Client.ClientTransport(connCreator, sslSupport, new PlasticPipe.PlasticProtocol.Messages.CallCtxMessageObjCreator());
        }

        private ClientTransport(PlasticPipe.Client.IConnectionCreator connCreator, ClientTransport.ISslSupportByServer sslSupport, PlasticPipe.PlasticProtocol.Messages.ICallCtxMsgObjCreator ctxMsgCreator)
            : this(connCreator, sslSupport, ctxMsgCreator, null)
        {
        }

        private ClientTransport(PlasticPipe.Client.IConnectionCreator connCreator, ClientTransport.ISslSupportByServer sslSupport, PlasticPipe.PlasticProtocol.Messages.ICallCtxMsgObjCreator ctxMsgCreator, ClientTransport.ICallCtxMsgVersionSupportedByServer ctxMsgSupport)
        {
            this.mConnectionCreator = connCreator;
            this.mSslSupport = sslSupport;
            this.mCtxMsgCreator = ctxMsgCreator;
            this.mCtxMsgVersionSupport = ctxMsgSupport;
        }

        private static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("PlasticPipe");
        private ulong mTotalSentBytes = 0;
        private ulong mTotalRecvBytes = 0;
        private object mTransferLock = new object();
        void PlasticPipe.PlasticProtocol.Client.Proxies.IClientTransport.InvokeMethod(PlasticServer server, PlasticPipe.PlasticProtocol.Messages.PlasticMethods method, PlasticPipe.PlasticProtocol.Messages.INetworkMessage msg, PlasticPipe.PlasticProtocol.Messages.INetworkMessage response)
        {
            // TickCount is in milliseconds and wraps around; the difference is used only for the
            // debug log.
            int read_start = System.Environment.TickCount;
            long bytes_read = 0;
            long bytes_sent = 0;
            try
            {
                this.SendAndWait(server, method, msg, response, out bytes_sent, out bytes_read);
            }
            finally
            {
                Codice.LogWrapper.ILog log = ClientTransport.mLog;
                string format = "sentb:{0, 6}|recb:{1, 6}|prt:{2, 8}|{3}|{4}";
                // This is logged from the finally block, so failed calls are logged as well, with
                // whatever byte counts were reached.
                object[] args = new object[] { bytes_sent, bytes_read, System.Environment.TickCount - read_start, method, server.GetOriginalUrl() };
                log.DebugFormat(format, args);
                // Totals are shared by concurrent calls, so they are updated under the same lock
                // that the getters use.
                lock (mTransferLock)
                {
                    mTotalRecvBytes += (ulong)bytes_read;
                    mTotalSentBytes += (ulong)bytes_sent;
                }
            }
        }

        ulong PlasticPipe.PlasticProtocol.Client.Proxies.IClientTransport.GetSentBytes()
        {
            lock(mTransferLock)
            {
                return mTotalSentBytes;
            }
        }

        ulong PlasticPipe.PlasticProtocol.Client.Proxies.IClientTransport.GetRecvBytes()
        {
            lock (mTransferLock)
            {
                return mTotalRecvBytes;
            }
        }

        private void SendAndWait(PlasticServer plasticServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods method, PlasticPipe.PlasticProtocol.Messages.INetworkMessage msg, PlasticPipe.PlasticProtocol.Messages.INetworkMessage response, out long sentBytes, out long recvBytes)
        {
            Codice.CM.Common.Serialization.PlasticBinaryWriter writer;
            Codice.CM.Common.Serialization.PlasticBinaryReader reader;
            long socketWrittenBytes;
            long socketReadBytes;
            bool bIsNewlyCreated;
            ClientTransport.IPlasticProtocolClientConnection connection = this.GetConnection(plasticServer, out socketWrittenBytes, out socketReadBytes, out writer, out reader, out bIsNewlyCreated);
            System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.CmCallContextChangeVersionNotSupportedException> versionExceptions = new System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.CmCallContextChangeVersionNotSupportedException>();
            PlasticPipe.PlasticProtocol.Messages.CmCallContextMessageVersionNotSupportedException ctxMsgException1 = null;
            System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.ICtxChangeMsg> ctxChanges = null;
            try
            {
                // Each pass writes a whole request; a version rejection makes the server skip that
                // request's bytes, and the loop resends with the version the server named. Any
                // other error ends the loop by throwing.
                while (true)
                {
                    // Bytes already in the writer before this pass, so only this pass's bytes are
                    // counted for the discard length.
                    int originalBufferSize = writer.GetWrittenBytes();
                    if (bIsNewlyCreated)
                    {
                        // After a context-message version rejection this flag is set again, so the
                        // full context is resent with the version the server reported.
                        this.SendCallContextOnConnectionCreation(plasticServer, writer, connection, ctxMsgException1); // This is to make sure that the server always has the CallContext information even after reconnecting
                        bIsNewlyCreated = false;
                    }
                    // Changes are collected only once per call, because collecting them also
                    // records them as sent; a resend reuses the same list.
                    if (ctxChanges == null)
                        ctxChanges = this.GetChangesInCallContext(connection);
                    this.SerializeChangesInCallContext(plasticServer, writer, ctxChanges, versionExceptions);
                    // Wire order for a request: optional full context, then context changes, then
                    // the method byte, then the method body.
                    writer.WriteByte((System.Byte)method);
                    msg.Serialize(writer);
                    writer.Flush();
                    // Blocks until the server answers; reading errors are logged and rethrown.
                    System.Byte responseCode = this.SafeReadByteResponseCode(reader, plasticServer, method);
                    if (ClientTransport.IsSuccessfulResponse(responseCode))
                    {
                        this.SafeDeserializeResponse(reader, responseCode, response, plasticServer, method);
                        break;
                    }
                    System.Exception ex = this.SafeDeserializeException(responseCode, reader, plasticServer, method);
                    if (!ClientTransport.IsVersionException(ex))
                        throw ex;
                    // Tells the server how many bytes of this pass to drop. For example, if the
                    // buffer held 10 bytes before and 250 after, it is told to discard 240.
                    ClientTransport.SendMessageToDiscardPendingInput(writer, writer.GetWrittenBytes() - originalBufferSize);
                    writer.Flush();
                    // Rejected change versions pile up across passes, so a later pass applies
                    // every limit seen so far, not just the newest one.
                    if (ex is PlasticPipe.PlasticProtocol.Messages.CmCallContextChangeVersionNotSupportedException)
                    {
                        versionExceptions.Add(ex as PlasticPipe.PlasticProtocol.Messages.CmCallContextChangeVersionNotSupportedException);
                        continue;
                    }
                    if (ex is PlasticPipe.PlasticProtocol.Messages.CmCallContextMessageVersionNotSupportedException)
                    {
                        bIsNewlyCreated = true;
                        ctxMsgException1 = ex as PlasticPipe.PlasticProtocol.Messages.CmCallContextMessageVersionNotSupportedException;
                        continue;
                    }
                    // Method-version and method-not-found errors count as version exceptions, so
                    // the discard sequence has been sent, but they are not retried.
                    throw ex;
                }
            }
            finally
            {
                // Bytes are counted as the difference from the socket counters read when the
                // connection was acquired; a new connection starts at zero, so the counts include
                // negotiation bytes.
                sentBytes = connection.GetWrittenBytes() - socketWrittenBytes;
                recvBytes = connection.GetReadBytes() - socketReadBytes;
                // The connection is released on success and on every exception.
                connection.Release();
            }
        }

        private static bool IsSuccessfulResponse(byte responseCode)
        {
            // A response code with the top bit clear means success; when it is set, the rest of
            // the code is handed to error deserialization.
            return responseCode >> 7 == 0;
        }

        private static bool IsVersionException(System.Exception e)
        {
            return (e is PlasticPipe.PlasticProtocol.Messages.MethodVersion.MethodVersionNotSupportedException || e is PlasticPipe.PlasticProtocol.Messages.MethodVersion.MethodNotFoundException || e is PlasticPipe.PlasticProtocol.Messages.CmCallContextChangeVersionNotSupportedException) || e is PlasticPipe.PlasticProtocol.Messages.CmCallContextMessageVersionNotSupportedException;
        }

        private byte SafeReadByteResponseCode(Codice.CM.Common.Serialization.PlasticBinaryReader reader, PlasticServer plasticServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
        {
            try
            {
                return reader.ReadByte();
            }
            catch (System.Exception ex)
            {
                Codice.LogWrapper.ILog log = ClientTransport.mLog;
                string format = "There was a problem reading response code for {0} from {1}. {2}";
                object[] args = new object[] { method.ToString(), plasticServer.GetOriginalUrl(), ex.Message };
                log.ErrorFormat(format, args);
                throw;
            }
        }
        // Deserialize a successful response
        private void SafeDeserializeResponse(Codice.CM.Common.Serialization.PlasticBinaryReader reader, byte responseCode, PlasticPipe.PlasticProtocol.Messages.INetworkMessage response, PlasticServer plasticServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
        {
            try
            {
                // The low four bits of the response code are pushed back into the reader as the
                // first byte the response sees, so they belong to the response body.
                reader.AddPeekByte((byte)((int)responseCode & 15));
                response.Deserialize(reader);
            }
            catch (System.Exception ex)
            {
                Codice.LogWrapper.ILog log = ClientTransport.mLog;
                string format = "There was a problem deserializing method response for {0} from {1}. {2}";
                object[] args = new object[] { method.ToString(), plasticServer.GetOriginalUrl(), ex.Message };
                log.ErrorFormat(format, args);
                throw;
            }
        }
        // Deserialize a failed response
        private System.Exception SafeDeserializeException(byte responseCode, Codice.CM.Common.Serialization.PlasticBinaryReader reader, PlasticServer plasticServer, PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
        {
            try
            {
                return PlasticPipe.PlasticProtocol.Messages.Serialization.ExceptionSerialization.DeserializeErrorResponse(responseCode, reader);
            }
            catch (System.Exception ex)
            {
                Codice.LogWrapper.ILog log = ClientTransport.mLog;
                string format = "There was a problem deserializing exception response for {0} from {1}. {2}";
                object[] args = new object[] { method.ToString(), plasticServer.GetOriginalUrl(), ex.Message };
                log.ErrorFormat(format, args);
                throw;
            }
        }

        private static ClientTransport.IPlasticProtocolClientConnection DoGetConnection(PlasticServer plasticServer, PlasticPipe.Client.IConnectionCreator connCreator, out Codice.CM.Common.Serialization.PlasticBinaryReader reader, out Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            PlasticPipe.Client.IClientConnection connection = PlasticPipe.Client.ClientConnectionPool.GetConnection(plasticServer, connCreator);
            // A pooled connection that cannot speak this protocol goes back to the pool before the
            // exception is thrown.
            if (!(connection is ClientTransport.IPlasticProtocolClientConnection))
            {
                connection.Release();
                throw new System.Exception(string.Format("Unable to create a Plastic Protocol connection to {0}", plasticServer.GetOriginalUrl()));
            }
            ClientTransport.IPlasticProtocolClientConnection plasticProtocolClientConnection = connection as ClientTransport.IPlasticProtocolClientConnection;
            reader = new Codice.CM.Common.Serialization.PlasticBinaryReader(plasticProtocolClientConnection.GetInputStream());
            writer = new Codice.CM.Common.Serialization.PlasticBinaryWriter(plasticProtocolClientConnection.GetOutputStream());
            return plasticProtocolClientConnection;
        }

        private ClientTransport.IPlasticProtocolClientConnection GetConnection(PlasticServer plasticServer, out long socketWrittenBytes, out long socketReadBytes, out Codice.CM.Common.Serialization.PlasticBinaryWriter writer, out Codice.CM.Common.Serialization.PlasticBinaryReader reader, out bool bIsNewlyCreated)
        {
            ClientTransport.IPlasticProtocolClientConnection result = ClientTransport.DoGetConnection(plasticServer, this.mConnectionCreator, out reader, out writer);
            // Only a new connection needs SSL or capability setup and the initial context. A
            // reused one keeps its socket counters as the baseline.
            if (!result.IsNewlyCreated())
            {
                socketWrittenBytes = result.GetWrittenBytes();
                socketReadBytes = result.GetReadBytes();
                bIsNewlyCreated = false;
                return result;
            }
            socketWrittenBytes = 0L;
            socketReadBytes = 0L;
            // Protocols other than SSL and TCP get no negotiation here.
            if (plasticServer.Protocol == PlasticProtocols.SslProtocol)
            {
                this.StartSslConnection(plasticServer, ref result, ref reader, ref writer);
            }
            else
            {
                if (plasticServer.Protocol == PlasticProtocols.TcpProtocol)
                {
                    CapabilityNegotiation.Negotiate(plasticServer, result, ref reader, ref writer);
                }
            }
            bIsNewlyCreated = true;
            return result;
        }

        private static void SendMessageToDiscardPendingInput(Codice.CM.Common.Serialization.PlasticBinaryWriter writer, long bytesToDiscard)
        {
            writer.WriteBytes(PlasticPipe.PlasticProtocol.Messages.InputDiscarder.DiscardSequence);
            writer.WriteLong(bytesToDiscard);
        }

        private void SendCallContextOnConnectionCreation(PlasticServer server, Codice.CM.Common.Serialization.PlasticBinaryWriter writer, ClientTransport.IPlasticProtocolClientConnection conn, PlasticPipe.PlasticProtocol.Messages.CmCallContextMessageVersionNotSupportedException ctxVersionException)
        {
            PlasticPipe.PlasticProtocol.Messages.ICmCallContextMessage cmCallContextMessage = this.mCtxMsgCreator.CreateCtxMsg();
            // The full context is taken from the current thread's CmCallContext. Here the string
            // argument is empty and the last argument is zero.
            cmCallContextMessage.Initialize(Codice.CM.Common.CmCallContext.Get().CurrentTransaction, Codice.CM.Common.CmCallContext.Get().MachineName, string.Empty, Codice.CM.Common.CmCallContext.Get().SecurityCtx, Codice.CM.Common.CmCallContext.Get().UserCredentials, Codice.CM.Common.CmCallContext.Get().Version, 0);
            if (ctxVersionException != null)
            {
                // The version reported by the server takes priority over a cached one and is
                // cached per server for later connections.
                cmCallContextMessage.SetVersion(ctxVersionException.MaxVersionSupported); // Update message to reflect the version that is supported by the server
                if (this.mCtxMsgVersionSupport != null)
                {
                    this.mCtxMsgVersionSupport.SetCallContextMsgSupportedVersion(server, ctxVersionException.MaxVersionSupported);
                }
            }
            else
            {
                if (this.mCtxMsgVersionSupport != null)
                {
                    byte callContextMsgSupportedVersion;
                    if (this.mCtxMsgVersionSupport.GetCallContextMsgSupportedVersion(server, out callContextMsgSupportedVersion))
                        cmCallContextMessage.SetVersion(callContextMsgSupportedVersion); // Update message to reflect the version that is supported by the server
                }
            }
            cmCallContextMessage.Serialize(writer);
            ClientTransport.mLog.Debug("CmCallContext sent to server on connection creation");
            // Records what was sent, so later calls send only the fields that changed since.
            conn.SetCallContextSentToServer(cmCallContextMessage.CurrentTransaction, cmCallContextMessage.SecurityCtx, cmCallContextMessage.UserCredentials);
        }

        private System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.ICtxChangeMsg> GetChangesInCallContext(ClientTransport.IPlasticProtocolClientConnection conn)
        {
            System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.ICtxChangeMsg> list = new System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.ICtxChangeMsg>();
            // Each detected change updates the connection's record right away, before the server
            // has accepted it. That is why the retry loop must not collect changes again.
            if (conn.GetCallContext().TransactionChanged())
            {
                PlasticPipe.PlasticProtocol.Messages.ITransactionCtxChange trCtxChangeMsg = this.mCtxMsgCreator.CreateTransCtxChangeMsg();
                trCtxChangeMsg.SetTransactionId(Codice.CM.Common.CmCallContext.Get().CurrentTransaction);
                ClientTransport.mLog.InfoFormat("CmCallContext CurrentTransaction changed and will be sent to server {0}", new object[]
                {
                    trCtxChangeMsg.GetTransactionId()
                });
                conn.GetCallContext().Update(trCtxChangeMsg.GetTransactionId());
                list.Add(trCtxChangeMsg);
            }
            if (conn.GetCallContext().SecurityCtxChanged())
            {
                PlasticPipe.PlasticProtocol.Messages.ISecCtxChange securityCtxChange = this.mCtxMsgCreator.CreateSecurityCtxChangeMsg();
                securityCtxChange.SetSecurityCtx(Codice.CM.Common.CmCallContext.Get().SecurityCtx);
                ClientTransport.mLog.InfoFormat("CmCallContext SecurityCtx changed and will be sent to server {0}", new object[]
                {
                    securityCtxChange.GetSecurityCtx()
                });
                conn.GetCallContext().Update(securityCtxChange.GetSecurityCtx());
                list.Add(securityCtxChange);
            }
            if (conn.GetCallContext().CredentialsChanged())
            {
                PlasticPipe.PlasticProtocol.Messages.ICredsCtxChange credsCtxChangeMsg = this.mCtxMsgCreator.CreateCredsCtxChangeMsg();
                credsCtxChangeMsg.SetUserCredentials(Codice.CM.Common.CmCallContext.Get().UserCredentials);
                // Logs the credential mode and user data, but not the whole credentials object.
                ClientTransport.mLog.InfoFormat("CmCallContext UserCredentials changed and will be sent to server {0} {1}", new object[]
                {
                    credsCtxChangeMsg.GetUserCredentials().Mode,
                    credsCtxChangeMsg.GetUserCredentials().User.Data
                });
                conn.GetCallContext().Update(credsCtxChangeMsg.GetUserCredentials());
                list.Add(credsCtxChangeMsg);
            }
            return list;
        }

        private void SerializeChangesInCallContext(PlasticServer server, Codice.CM.Common.Serialization.PlasticBinaryWriter writer, System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.ICtxChangeMsg> changes, System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.CmCallContextChangeVersionNotSupportedException> exceptions)
        {
            using (System.Collections.Generic.List<PlasticPipe.PlasticProtocol.Messages.ICtxChangeMsg>.Enumerator enumerator = changes.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    PlasticPipe.PlasticProtocol.Messages.ICtxChangeMsg current = enumerator.Current;
                    // Each change is framed by a zero byte and then the change type byte, ahead of
                    // its body.
                    writer.WriteByte(0);
                    writer.WriteByte((System.Byte)current.GetType());
                    // Looks up any rejection already received for this change type during this
                    // call.
                    PlasticPipe.PlasticProtocol.Messages.CmCallContextChangeVersionNotSupportedException cmCallContextChangeVersionNotSupportedException = PlasticPipe.PlasticProtocol.Messages.CmCallContextChangeVersionNotSupportedException.Get(current.GetType(), exceptions);
                    if (cmCallContextChangeVersionNotSupportedException != null)
                    {
                        current.SetVersion(cmCallContextChangeVersionNotSupportedException.MaxVersionSupported); // Update message to reflect the version that is supported by the server
                        if (this.mCtxMsgVersionSupport != null)
                            this.mCtxMsgVersionSupport.SetChgMsgSupportedVersion(server, current.GetType(), cmCallContextChangeVersionNotSupportedException.MaxVersionSupported);
                    }
                    else
                    {
                        byte chgMsgSupportedVersion;
                        if (this.mCtxMsgVersionSupport != null && this.mCtxMsgVersionSupport.GetChgMsgSupportedVersion(server, current.GetType(), out chgMsgSupportedVersion))
                        {
                            current.SetVersion(chgMsgSupportedVersion); // Update message to reflect the version that is supported by the server
                        }
                    }
                    current.Serialize(writer);
                }
            }
        }

        private void StartSslConnection(PlasticServer plasticServer, ref ClientTransport.IPlasticProtocolClientConnection conn, ref Codice.CM.Common.Serialization.PlasticBinaryReader reader, ref Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            ClientTransport.SslSupportedByServer sslSupportedByServer = ClientTransport.GetSslSupportedByServer(this.mSslSupport, plasticServer);
            // A cached result picks the SSL method directly. Unknown, or no cache at all, tries
            // remoting SSL first and then falls back.
            if (sslSupportedByServer == ClientTransport.SslSupportedByServer.RemotingSsl)
            {
                this.StartRemotingSsl(plasticServer, conn, ref reader, ref writer);
                return;
            }
            if (sslSupportedByServer == ClientTransport.SslSupportedByServer.UpgradeToSsl)
            {
                CapabilityNegotiation.NegotiateStartSsl(plasticServer, conn, ref reader, ref writer);
                return;
            }
            // Any value besides the three handled here leaves the connection as it is, without
            // SSL.
            if (sslSupportedByServer != ClientTransport.SslSupportedByServer.Unknown)
            {
                return;
            }
            try
            {
                this.StartRemotingSsl(plasticServer, conn, ref reader, ref writer);
                ClientTransport.SetSslSupportedByServer(this.mSslSupport, plasticServer, ClientTransport.SslSupportedByServer.RemotingSsl);
            }
            catch (StartSsl.StartSslException)
            {
                ClientTransport.mLog.ErrorFormat("Failed to negotiate remoting SSL with {0}. Will try starting a TCP connection then switching to SSL", new object[]
                {
                    plasticServer.GetOriginalUrl()
                });
                // The failed socket is cancelled rather than released, so it is not reused from
                // the pool. The out parameters give the caller the replacement connection.
                conn.Cancel();
                conn = ClientTransport.DoGetConnection(plasticServer, this.mConnectionCreator, out reader, out writer);
                // If the pool returns a connection that is already set up, no upgrade is attempted
                // and nothing is cached.
                if (conn.IsNewlyCreated())
                {
                    try
                    {
                        CapabilityNegotiation.NegotiateStartSsl(plasticServer, conn, ref reader, ref writer);
                    }
                    catch (StartSsl.StartSslException)
                    {
                        // If both SSL methods fail, the new connection is cancelled as well and
                        // the error reaches the caller.
                        conn.Cancel();
                        throw;
                    }
                    ClientTransport.SetSslSupportedByServer(this.mSslSupport, plasticServer, ClientTransport.SslSupportedByServer.UpgradeToSsl);
                }
            }
        }

        private void StartRemotingSsl(PlasticServer plasticServer, ClientTransport.IPlasticProtocolClientConnection conn, ref Codice.CM.Common.Serialization.PlasticBinaryReader reader, ref Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            // All later traffic goes through the SSL stream, so the connection, writer and reader
            // are all moved onto it before capability negotiation.
            System.IO.Stream stream = StartSsl.Start(plasticServer, conn.GetStream());
            conn.SetWrappedStream(stream);
            writer = new Codice.CM.Common.Serialization.PlasticBinaryWriter(stream);
            reader = new Codice.CM.Common.Serialization.PlasticBinaryReader(stream);
            CapabilityNegotiation.Negotiate(plasticServer, conn, ref reader, ref writer);
        }

        /// <summary>
        /// With no cache, the result is always Unknown, so every new SSL connection probes from
        /// scratch.
        /// </summary>
        private static ClientTransport.SslSupportedByServer GetSslSupportedByServer(ClientTransport.ISslSupportByServer support, PlasticServer server)
        {
            if (support == null)
            {
                return ClientTransport.SslSupportedByServer.Unknown;
            }
            return support.Get(server);
        }

        private static void SetSslSupportedByServer(ClientTransport.ISslSupportByServer support, PlasticServer server, ClientTransport.SslSupportedByServer supportedByServer)
        {
            if (support == null)
            {
                return;
            }
            support.Set(server, supportedByServer);
        }

        /// <summary>
        /// The transaction, security context and credentials that this connection last sent to the
        /// server, compared against the current thread's CmCallContext.
        /// </summary>
        public class CallContextDataSentToServer
        {
            private System.Guid mSentTransaction;
            private Codice.CM.Common.CmCallContext.SecurityContext mSentSecurityCtx;
            private Codice.CM.Common.Credentials mSentCredentials;
            public CallContextDataSentToServer(System.Guid trId, Codice.CM.Common.CmCallContext.SecurityContext securityCtx, Codice.CM.Common.Credentials creds)
            {
                this.mSentTransaction = trId;
                this.mSentSecurityCtx = securityCtx;
                this.mSentCredentials = creds;
            }
            internal bool TransactionChanged()
            {
                return Codice.CM.Common.CmCallContext.Get().CurrentTransaction != this.mSentTransaction;
            }
            internal bool SecurityCtxChanged()
            {
                return Codice.CM.Common.CmCallContext.Get().SecurityCtx != this.mSentSecurityCtx;
            }
            internal bool CredentialsChanged()
            {
                // The same reference, or both null, means no change. Current credentials that are
                // null are not counted as a change, so they are never sent.
                if ((object)Codice.CM.Common.CmCallContext.Get().UserCredentials == (object)this.mSentCredentials)
                    return false;
                if (this.mSentCredentials == null)
                    return true;
                if (Codice.CM.Common.CmCallContext.Get().UserCredentials == null)
                    return false;
                // Credentials are compared only by mode and user data; other fields are ignored.
                return this.mSentCredentials.Mode != Codice.CM.Common.CmCallContext.Get().UserCredentials.Mode || this.mSentCredentials.User.Data != Codice.CM.Common.CmCallContext.Get().UserCredentials.User.Data;
            }
            internal void Update(System.Guid trId)
            {
                this.mSentTransaction = trId;
            }
            internal void Update(Codice.CM.Common.CmCallContext.SecurityContext securityCtx)
            {
                this.mSentSecurityCtx = securityCtx;
            }
            internal void Update(Codice.CM.Common.Credentials creds)
            {
                this.mSentCredentials = creds;
            }
        }

        public interface IPlasticProtocolClientConnection : PlasticPipe.Client.IClientConnection
        {
            void SetCallContextSentToServer(System.Guid currentTransaction, Codice.CM.Common.CmCallContext.SecurityContext securityCtx, Codice.CM.Common.Credentials creds);
            ClientTransport.CallContextDataSentToServer GetCallContext();
            bool IsNewlyCreated();
            System.IO.Stream GetInputStream();
            System.IO.Stream GetOutputStream();
            void SetWrappedStream(System.IO.Stream st);
            System.IO.Stream GetNetworkStream();
        }

        public enum SslSupportedByServer
        {
            RemotingSsl,
            UpgradeToSsl,
            Unknown
        }

        public interface ISslSupportByServer
        {
            ClientTransport.SslSupportedByServer Get(PlasticServer server);
            void Set(PlasticServer server, ClientTransport.SslSupportedByServer support);
        }

        public interface ICallCtxMsgVersionSupportedByServer
        {
            bool GetChgMsgSupportedVersion(PlasticServer server, PlasticPipe.PlasticProtocol.Messages.ChangeInCallContext msgType, out byte version);
            void SetChgMsgSupportedVersion(PlasticServer server, PlasticPipe.PlasticProtocol.Messages.ChangeInCallContext msgType, byte version);
            bool GetCallContextMsgSupportedVersion(PlasticServer server, out byte version);
            void SetCallContextMsgSupportedVersion(PlasticServer server, byte version);
        }
    }
}
