/*
 * Runs the server side of connection setup. It reads the client's capabilities, then may upgrade
 * the StreamStack by pushing SSL and LZ4 layers, each topped by a 2097152-byte buffered stream.
 * After each upgrade the ref reader and writer are replaced so that later bytes pass through the
 * new layers. The server then sends its own requests, ends them with a NoCommand carrying the
 * finish flag, and answers client commands until one carries that flag. SSL is set up before LZ4,
 * so compression sits above encryption, and the final protocol version is the lower of the
 * client's and the server's.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using PlasticPipe.PlasticProtocol.Lz4;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server
{
    public static class CapabilityNegotiation
    {
        /// <summary>
        /// Decides per client address whether the server demands SSL. A null implementation means
        /// SSL is never forced.
        /// </summary>
        public interface IEnforceSslForClient
        {
            bool Match(string clientAddress);
        }

        /// <summary>
        /// On entry protocolVersion holds the server's maximum; on return it holds the version to
        /// use, never above that maximum. Reader and writer come back replaced whenever SSL or LZ4
        /// was stacked, so callers must use the returned instances.
        /// </summary>
        public static void Negotiate(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            ClientCapabilitiesMessage clientCapabilities,
            FlexibleBufferPool lz4BufferPool,
            string clientAddress,
            X509Certificate cert,
            IEnforceSslForClient enforceSsl,
            ref byte protocolVersion,
            out bool bRetryWriteMethod)
        {
            bRetryWriteMethod = false;
            byte clientProtocolVersion = clientCapabilities.GetVersion();

            // This path exchanges no bytes. Example: client 3 and server 5 set protocolVersion to
            // 3, while client 6 and server 5 throw, because nothing would tell the client to step
            // down.
            if (clientCapabilities.SkipNegotiation())
            {
                if (clientProtocolVersion == protocolVersion)
                    return;

                if (clientProtocolVersion > protocolVersion)
                    throw new NotSupportedException("Newer client protocol version not allower using SkipNegotiation");

                mLog.DebugFormat(
                    "Protocol version set to client {0} version [{1}] without negotiation.",
                    protocolVersion, clientAddress, clientProtocolVersion);

                protocolVersion = clientProtocolVersion;
                return;
            }

            // Starting SSL first means every later negotiation byte, including the LZ4 request,
            // travels encrypted.
            if (clientCapabilities.StartSsl())
            {
                // If client asks for SSL and server doesn't support it this must be an error
                if (cert == null)
                    throw new Exception("Client requires SSL but no certificate available");

                ProcessStartSslCapability(
                    st,
                    ref reader,
                    ref writer,
                    cert);
            }

            // The server can't guarantee backwards compatibility with a newer versions.
            // So the server sends to the client the supported version and the client decides
            // if his max version is supported. If not, the client closes the connection.
            if (clientProtocolVersion > protocolVersion)
            {
                mLog.DebugFormat(
                    "The Plastic Protocol version [{0}] sent by the client [{1}] " +
                    "is not supported by this server. Will send the client the max " +
                    "supported version by the server [{2}].",
                    clientProtocolVersion, clientAddress, protocolVersion);

                // Only informs the client of the server's maximum; negotiation carries on, and the
                // client decides whether to close the connection.
                SendSupportedVersion(writer, clientAddress, protocolVersion);
            }

            // Server commands are sent and finished before any client command is read, and the
            // client commands run on the possibly replaced reader and writer.
            NegotiateServerCommands(
                st,
                ref reader,
                ref writer,
                clientAddress,
                cert,
                enforceSsl,
                clientCapabilities,
                lz4BufferPool);

            NegotiateClientCommands(
                reader,
                writer,
                clientAddress,
                protocolVersion,
                ref clientProtocolVersion,
                out bRetryWriteMethod);

            // clientProtocolVersion may have been updated by a NegotiateProtocolVersion command.
            // Example: server 5 and client 4 give 4, while client 5 or 7 leaves 5.
            if (clientProtocolVersion >= protocolVersion)
                return;

            mLog.DebugFormat(
                "The server Plastic Protocol version [{0}] is not supported " +
                "by the client [{1}]. The server will use the client version [{2}].",
                protocolVersion, clientAddress, clientProtocolVersion);

            protocolVersion = clientProtocolVersion;
        }

        /// <summary>
        /// Wraps the existing stream in SSL and returns the new reader and writer through the ref
        /// parameters.
        /// </summary>
        static void ProcessStartSslCapability(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            X509Certificate cert)
        {
            StartSslAsServer(
                st,
                cert,
                out reader,
                out writer);
        }

        /// <summary>
        /// The NoCommand byte with the finish flag tells the client that the server has no further
        /// requests. It is written and flushed through StreamStack.GetNonBufferedWriter(writer)
        /// rather than the buffered writer.
        /// </summary>
        static void NegotiateServerCommands(
            StreamStack st,
            ref PlasticBinaryReader reader,
            ref PlasticBinaryWriter writer,
            string clientAddress,
            X509Certificate cert,
            IEnforceSslForClient enforceSsl,
            ClientCapabilitiesMessage clientCapabilities,
            FlexibleBufferPool lz4BufferPool)
        {
            AskClientToStartSsl(st, ref reader, ref writer,
                clientAddress, cert, enforceSsl);
            
            // LZ4 is offered only when the server has a buffer pool and the client reports LZ4
            // support.
            if (lz4BufferPool != null)
                AskClientToStartLz4(st, ref reader, ref writer, clientCapabilities, lz4BufferPool);

            PlasticBinaryWriter nonBufferedWriter = StreamStack.GetNonBufferedWriter(writer);

            nonBufferedWriter.WriteByte(
                NegotiationCommand.SetFinishFlag(
                    NegotiationCommand.Command.NoCommand));

            nonBufferedWriter.Flush();
        }

        static void AskClientToStartLz4(StreamStack st,
            ref PlasticBinaryReader reader, ref PlasticBinaryWriter writer,
            ClientCapabilitiesMessage clientCapabilities, FlexibleBufferPool lz4BufferPool)
        {
            if (!clientCapabilities.SupportsLz4())
                return;

            // Byte 6 asks the client to start LZ4. It is flushed before restacking, so the request
            // goes out over the current layers without compression.
            writer.WriteByte(6);
            writer.Flush();

            // The buffered top layer is removed so that the LZ4 stream wraps the layer beneath it.
            // Bytes still buffered but unread at this point would be lost, so the negotiation
            // aborts instead.
            if (st.Top() is PlasticBufferedStream)
            {
                if ((st.Top() as PlasticBufferedStream).GetBufferedBytesLeftToRead() > 0)
                    throw new Exception("LZ4 negotiation aborted, there are bytes pending to be read");

                (st.Top() as PlasticBufferedStream).EnsureBufferReleased();

                st.Unstack();
            }

            PlasticLz4Stream lz4Stream = new PlasticLz4Stream(st.Top(), lz4BufferPool);

            st.Stack(lz4Stream);
            // A fresh 2097152-byte buffered stream on top of LZ4 batches the writes before they
            // are compressed.
            st.Stack(PlasticBufferedStream.WithBufferPool(
                lz4Stream, FlexibleBufferPool.Shared, 2097152));

            // New reader and writer over the stack; the old ones would bypass the LZ4 layer.
            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);

            // Wait for ack from client as last command, it is necessary to avoid
            // having two blocks on different buffers sent back to back.
            // When the stack is readed by the client but this instructions would be
            // written before the reader is updated => problem.
            // This ack is blocking and makes sure the client is aware of the protocol change
            byte cmd = reader.ReadByte();

            // The client's 7 must arrive through the new compressed stack, which shows both ends
            // switched.
            if (cmd != 7)
                throw new Exception("LZ4 negotiation failed");
        }

        static void AskClientToStartSsl(StreamStack st,
            ref PlasticBinaryReader reader, ref PlasticBinaryWriter writer,
            string clientAddress, X509Certificate cert, IEnforceSslForClient enforceSsl)
        {
            // Only clients matched by enforceSsl are forced. Byte 4 is the request, flushed before
            // the handshake starts on the same stream.
            if (enforceSsl == null || !enforceSsl.Match(clientAddress))
                return;

            writer.WriteByte(4);
            writer.Flush();

            try
            {
                StartSslAsServer(st, cert, out reader, out writer);
            }
            catch (IOException e)
            {
                // Means the client couldn't accept our SslStream
                // Probably doesn't support SSL, throw it back
                mLog.ErrorFormat(
                    "Error trying to force SSL to client {0}. " +
                    "Connection will be rejected. Error: {1}.",
                    clientAddress, e.Message);
                throw;
            }
        }

        /// <summary>
        /// Each loop reads one byte holding a command plus the finish flag. A SupportsCommand gets
        /// a bool reply, ServerActivateRetryWrite sets the out flag without replying, and
        /// NegotiateProtocolVersion swaps versions, client first. Error and unknown commands end
        /// negotiation with an exception, and an unknown command also sends an error to the client
        /// first.
        /// </summary>
        static void NegotiateClientCommands(
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            string clientAddress,
            byte serverProtocolVersion,
            ref byte clientProtocolVersion,
            out bool bRetryWriteMethod)
        {
            bRetryWriteMethod = false;
      
            for (;;)
            {
                byte fullCmd = reader.ReadByte();
                switch (NegotiationCommand.GetCommand(fullCmd))
                {
                    case NegotiationCommand.Command.SupportsCommand:
                        byte clientCommand = reader.ReadByte();
                        bool bSupportsCommand = NegotiationCommand.IsValidClientCommand(clientCommand);
                        writer.WriteBool(bSupportsCommand);
                        writer.Flush();
                        break;

                    case NegotiationCommand.Command.ServerActivateRetryWrite:
                        bRetryWriteMethod = true;
                        break;

                    case NegotiationCommand.Command.NegotiateProtocolVersion:
                        clientProtocolVersion = reader.ReadByte();
                        writer.WriteByte(serverProtocolVersion);
                        writer.Flush();
                        break;

                    case NegotiationCommand.Command.Error:
                        string clientError = reader.ReadString();
                        throw new Exception(string.Format(
                            "Error happened during connection negotiation with client {0}. {1}",
                            clientAddress,
                            clientError));

                    default:
                        string errorMsg = string.Format(
                            "The command [{0}] received from client [{1}] is not supported by this server",
                            fullCmd, clientAddress);
                        SendErrorMessage(writer, errorMsg);

                        throw new Exception(errorMsg);

                    case NegotiationCommand.Command.NoCommand:
                        break;
                }

                // Example: a SupportsCommand byte with the finish flag set is answered first and
                // then ends the loop.
                if (NegotiationCommand.GetCommand(fullCmd) != NegotiationCommand.Command.Error
                    && NegotiationCommand.IsDone(fullCmd))
                    return;
            }
        }

        /// <summary>
        /// The SslStream is authenticated with the server certificate, no client certificate
        /// required, every protocol in EnableSslProtocols.All and no revocation check. It is then
        /// stacked with a 2097152-byte buffered stream above it, and a new reader and writer are
        /// built over the stack.
        /// </summary>
        static void StartSslAsServer(
            StreamStack st,
            X509Certificate cert,
            out PlasticBinaryReader reader,
            out PlasticBinaryWriter writer)
        {
            System.Net.Security.SslStream sslStream = st.CreateSslStream();

            sslStream.AuthenticateAsServer(
             cert,
             false,
             EnableSslProtocols.All,
             false);

            mLog.DebugFormat(
                "Negotiated SSL connection using protocol {0}",
                sslStream.SslProtocol);

            st.Stack(sslStream);
            st.Stack(PlasticBufferedStream.WithBufferPool(
                st.Top(), FlexibleBufferPool.Shared, 2097152));

            reader = new PlasticBinaryReader(st);
            writer = new PlasticBinaryWriter(st);
        }

        /// <summary>
        /// The Error command carries the finish flag so the client treats it as final. It is
        /// flushed before the caller throws, or the client would never see the message.
        /// </summary>
        static void SendErrorMessage(PlasticBinaryWriter writer, string errorMsg)
        {
            writer = StreamStack.GetNonBufferedWriter(writer);

            writer.WriteByte(
                NegotiationCommand.SetFinishFlag(
                    NegotiationCommand.Command.Error));
            writer.WriteString(errorMsg);
            writer.Flush();
        }

        /// <summary>
        /// Byte 2 is followed by the server's maximum version. Any failure is logged with the
        /// client address and rethrown, which aborts negotiation.
        /// </summary>
        static void SendSupportedVersion(PlasticBinaryWriter writer, string clientAddress, byte protocolVersion)
        {
            try
            {
                // Send to the client the supported version in the server.
                // The client will decide if his max version is supported.
                writer = StreamStack.GetNonBufferedWriter(writer);
                writer.WriteByte(2);
                writer.WriteByte(protocolVersion);
                writer.Flush();
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error trying to send the max supported version to client {0}. {1}",
                    clientAddress, e.Message);
                throw;
            }
        }

        /// <summary>
        /// One logger shared by all negotiations.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
