/*
 * Performs the client side of the Plastic Protocol handshake on a connection. A capabilities
 * message is written first (protocol version, basic capability flags and zip option). Then a loop
 * reads server negotiation commands, which can change the connection's ProtocolVersion, query
 * supported commands, or stack SSL or LZ4 streams onto the connection. The client then sends its
 * own commands, ending with a byte that carries the finish flag. Negotiate and NegotiateStartSsl
 * share the server and client steps and the connection's reader and writer, and the server loop
 * must end before client commands are written.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;
using Codice.LogWrapper;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Lz4;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client
{
    public static class CapabilityNegotiation
    {
        /// <summary>
        /// Thrown only when reading a server command byte fails with an IOException; errors the
        /// server reports, and unknown commands, surface as plain Exception instead.
        /// </summary>
        public class CannotNegotiateException : Exception
        {
            public CannotNegotiateException(string msg)
                : base(msg)
            {
            }
        }

        /// <summary>
        /// Static and process-wide: when set, Negotiate sends capabilities flagged SkipNegotiation
        /// and returns without reading any server reply.
        /// </summary>
        public static bool SkipNegotiationForNUnitTests { get; set; }
        /// <summary>
        /// When set, the trailing finish byte is flushed at once; otherwise it stays buffered until
        /// the next flush of the writer.
        /// </summary>
        public static bool FlushNegotiationForNUnitTests { get; set; }

        /// <summary>
        /// Plain entry point that offers conn.ProtocolVersion as the client version. When
        /// bRetryWriteMethod is true, the server must support write retry or an Exception is
        /// thrown.
        /// </summary>
        public static void Negotiate(
            PlasticPipe.Client.InUseConnections inUseConnections,
            PlasticServer server,
            ClientTransport.IPlasticProtocolClientConnection conn,
            bool bRetryWriteMethod,
            Codice.Utils.Buffers.FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation)
        {
            if (SkipNegotiationForNUnitTests)
            {
                // just in case if we skip negotiation we need to write capabilities two tell the other side our protocol version
                ClientCapabilitiesMessage clientCapabilitiesNoNegotiation = ClientCapabilitiesMessage.CreateForClient.Create(
                    conn.ProtocolVersion,
                    ClientCapabilitiesMessage.BasicClientCapabilities.SkipNegotiation,
                    ClientCapabilitiesMessage.ZipOptions.None);
                // This path does not flush, so the message leaves with the next flushed write.
                clientCapabilitiesNoNegotiation.Write(conn.GetWriter());
                return;
            }

            ClientCapabilitiesMessage.ZipOptions zipOptions = ClientCapabilitiesMessage.ZipOptions.None;

            // Compression is offered only when a buffer pool exists, because the LZ4 stream
            // stacked later needs that pool.
            if (lz4BufferPool != null)
                zipOptions = ClientCapabilitiesMessage.ZipOptions.Lz4;

            ClientCapabilitiesMessage clientCapabilities = ClientCapabilitiesMessage.CreateForClient.Create(
                conn.ProtocolVersion,
                ClientCapabilitiesMessage.BasicClientCapabilities.None,
                zipOptions);

            clientCapabilities.Write(conn.GetWriter());
            // The flush must come before the server loop, which blocks reading the reply;
            // unflushed capabilities would leave both sides waiting.
            conn.GetWriter().Flush();

            NegotiateServerCommands(
                inUseConnections, server, conn, lz4BufferPool, bCheckCertificateRevocation);
            // Reader and writer are fetched again here because the server loop may have stacked
            // SSL or LZ4 streams onto the connection.
            NegotiateClientCommands(server, bRetryWriteMethod, conn.GetReader(), conn.GetWriter());

            if (FlushNegotiationForNUnitTests)
            {
                // we don't want to flush on the field because otherwise we would send a partial empty message
                conn.GetWriter().Flush();
            }
        }

        /// <summary>
        /// Offers version 0 with the StartSsl capability and wraps the connection in SSL right
        /// after, so the rest of the handshake is encrypted. The real version is agreed afterwards
        /// through NegotiateProtocolVersion.
        /// </summary>
        public static void NegotiateStartSsl(
            PlasticPipe.Client.InUseConnections inUseConnections,
            PlasticServer server,
            ClientTransport.IPlasticProtocolClientConnection conn,
            bool bRetryWriteMethod,
            Codice.Utils.Buffers.FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation)
        {
            ClientCapabilitiesMessage.ZipOptions zipOptions = ClientCapabilitiesMessage.ZipOptions.None;

            if (lz4BufferPool != null)
                zipOptions = ClientCapabilitiesMessage.ZipOptions.Lz4;

            var clientCapabilities = ClientCapabilitiesMessage.CreateForClient.Create(
                0,
                ClientCapabilitiesMessage.BasicClientCapabilities.StartSsl,
                zipOptions);

            clientCapabilities.Write(conn.GetWriter());
            conn.GetWriter().Flush();

            // Stacking happens after the flush so the capabilities go out unencrypted, and before
            // any read so the server's replies are read through SSL.
            conn.StackStream(s => StartSsl.Start(server, s, bCheckCertificateRevocation));

            NegotiateServerCommands(
                inUseConnections, server, conn, lz4BufferPool, bCheckCertificateRevocation);

            // When the server loop leaves the version at 0, no version exchange takes place and
            // the connection keeps version 0.
            if (conn.ProtocolVersion > 0)
            {
                conn.ProtocolVersion = NegotiateProtocolVersion(
                    server, conn.GetReader(), conn.GetWriter(), conn.ProtocolVersion);
            }

            NegotiateClientCommands(server, bRetryWriteMethod, conn.GetReader(), conn.GetWriter());

            if (FlushNegotiationForNUnitTests)
            {
                // we don't want to flush on the field because otherwise we would send a partial empty message
                conn.GetWriter().Flush();
            }
        }

        /// <summary>
        /// Reads one command byte at a time and handles it. IsDone is tested on the raw byte only
        /// after handling, so the final command is still processed. Error and unknown commands
        /// cancel the connection before throwing.
        /// </summary>
        static void NegotiateServerCommands(
            PlasticPipe.Client.InUseConnections inUseConnections,
            PlasticServer server,
            ClientTransport.IPlasticProtocolClientConnection conn,
            Codice.Utils.Buffers.FlexibleBufferPool lz4BufferPool,
            bool bCheckCertificateRevocation)
        {
            byte serverCommand = 0;

            while (true)
            {
                try
                {
                    // A failure here usually means the peer closed or never answered after the
                    // capabilities; it is turned into CannotNegotiateException.
                    serverCommand = conn.GetReader().ReadByte();
                }
                catch (IOException ioe)
                {
                    mLog.ErrorFormat(
                        "Error receiving negotiation command from server {0} after sending capabilities. Most likely the server does not support Plastic Protocol. {1}",
                        server.OriginalUrl, ioe.Message);
                    throw new CannotNegotiateException(string.Format(
                        "Unable to negotiate connection with server {0}. Most likely the server does not support the new Plastic Protocol. {1}",
                        server.OriginalUrl, ioe.Message));
                }

                switch (Messages.NegotiationCommand.GetCommand(serverCommand))
                {
                    case Messages.NegotiationCommand.Command.Error:
                        string errorMessage = conn.GetReader().ReadString();
                        string error = string.Format(
                            "Error happened during connection negotiation with server {0}. {1}",
                            server.OriginalUrl, errorMessage);
                        mLog.ErrorFormat(error);
                        CancelConnection(inUseConnections, conn);
                        throw new Exception(error);
                    case Messages.NegotiationCommand.Command.MaxVersionSupportedByServer:
                        byte serverSupportedProtocolVersion = conn.GetReader().ReadByte();
                        mLog.InfoFormat("Server said the maximum supported version is {0}", serverSupportedProtocolVersion);
                        // The server's value replaces the connection version directly, in either
                        // direction: an offered 5 with a server reply of 3 becomes 3, and an
                        // offered 2 with a reply of 4 becomes 4.
                        conn.ProtocolVersion = serverSupportedProtocolVersion;
                        break;
                    case Messages.NegotiationCommand.Command.SupportsCommand:
                        byte queryCommand = conn.GetReader().ReadByte();
                        mLog.InfoFormat("Server asked if command {0} is supported", queryCommand);
                        conn.GetWriter().WriteBool(
                            Messages.NegotiationCommand.IsValidServerCommand(queryCommand));
                        // The server is waiting for this answer, so it is flushed at once.
                        conn.GetWriter().Flush();
                        break;
                    case Messages.NegotiationCommand.Command.ClientPleaseStartSsl:
                        mLog.InfoFormat("Server asked to switch to SSL");
                        conn.StackStream(s => StartSsl.Start(server, s, bCheckCertificateRevocation));
                        break;
                    case Messages.NegotiationCommand.Command.ClientPleaseStartLz4:
                        mLog.Info("Server confirms to use LZ4 compression");
                        // The Ok byte is written after stacking, so it already passes through the
                        // LZ4 stream.
                        conn.StackStream(s => new PlasticLz4Stream(s, lz4BufferPool));
                        // confirm back to server        
                        conn.GetWriter().WriteByte((byte)Messages.NegotiationCommand.Command.Ok);
                        conn.GetWriter().Flush();
                        break;
                    // Carries no work; it can still hold the finish flag that ends the loop.
                    case Messages.NegotiationCommand.Command.NoCommand:
                        break;
                    default:
                        string msg = string.Format(
                            "Unknown command received from server {0}. {1}",
                            server.OriginalUrl, Messages.NegotiationCommand.GetCommand(serverCommand));
                        mLog.ErrorFormat(msg);
                        CancelConnection(inUseConnections, conn);
                        throw new Exception(msg);
                }

                if (Messages.NegotiationCommand.IsDone(serverCommand))
                    break;
            }
        }

        /// <summary>
        /// Takes two round trips. The first asks whether the server knows NegotiateProtocolVersion,
        /// and a no yields 0. The second sends the client version and reads the server's. The
        /// result is the lower of the two: client 4 with server 6 gives 4, and client 4 with server
        /// 2 gives 2.
        /// </summary>
        static byte NegotiateProtocolVersion(
            PlasticServer server,
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer,
            byte clientProtocolVersion)
        {
            writer.WriteByte((byte)Messages.NegotiationCommand.Command.SupportsCommand);
            writer.WriteByte((byte)Messages.NegotiationCommand.Command.NegotiateProtocolVersion);
            writer.Flush();

            if (!reader.ReadBoolean())
            {
                mLog.InfoFormat(
                    "Server {0} doesn't support client protocol version negotiation. The server is an old server using version 0. Using protocol version 0.",
                    server.OriginalUrl);
                return 0;
            }

            writer.WriteByte((byte)Messages.NegotiationCommand.Command.NegotiateProtocolVersion);
            writer.WriteByte(clientProtocolVersion);
            writer.Flush();

            byte serverSupportedVersion = reader.ReadByte();

            if (serverSupportedVersion >= clientProtocolVersion)
                return clientProtocolVersion;

            mLog.DebugFormat(
                "The server '{0}' is using an older protocol version [{1}]. The client will use the server protocol version.",
                server.OriginalUrl, serverSupportedVersion);
            return serverSupportedVersion;
        }

        /// <summary>
        /// Without the retry check, a single NoCommand byte with the finish flag is written,
        /// unflushed. With it, the server must answer yes to ServerActivateRetryWrite, and that
        /// command is then sent carrying the finish flag.
        /// </summary>
        static void NegotiateClientCommands(
            PlasticServer server,
            bool bCheckServerSupportForWriteMethodRetry,
            PlasticBinaryReader reader,
            PlasticBinaryWriter writer)
        {
            if (!bCheckServerSupportForWriteMethodRetry)
            {
                writer.WriteByte(
                    Messages.NegotiationCommand.SetFinishFlag(
                        Messages.NegotiationCommand.Command.NoCommand));
                return;
            }

            writer.WriteByte((byte)Messages.NegotiationCommand.Command.SupportsCommand);
            writer.WriteByte((byte)Messages.NegotiationCommand.Command.ServerActivateRetryWrite);
            // Flushed because the support answer is read next.
            writer.Flush();

            if (!reader.ReadBoolean())
            {
                // A negative answer ends negotiation here; no finish byte is written.
                throw new Exception(string.Format(
                    "Server {0} doesn't support write method retry using Plastic Protocol. The connection to the server failed but it can't be retried", server.OriginalUrl));
            }

            writer.WriteByte(Messages.NegotiationCommand.SetFinishFlag(
                Messages.NegotiationCommand.Command.ServerActivateRetryWrite));
        }

        /// <summary>
        /// Drops the connection from the in-use set before cancelling it. A null connection does
        /// nothing, and a null set skips only the removal.
        /// </summary>
        static void CancelConnection(
            PlasticPipe.Client.InUseConnections inUseConnections,
            PlasticPipe.Client.IClientConnection conn)
        {
            if (conn == null)
                return;

            if (inUseConnections != null)
                inUseConnections.Remove(conn);

            conn.Cancel();
        }

        /// <summary>
        /// One logger shared by all negotiation calls.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
