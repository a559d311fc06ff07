/*
 * Defines the handshake bytes exchanged before normal messages: a six-byte client capabilities
 * block and a one-byte negotiation command. The client builds the block with
 * CreateForClient.Create and sends it with Write. The server rebuilds it from a raw buffer or a
 * reader through CreateForServer, then queries the skip-negotiation, SSL, LZ4 and version bits.
 * The second byte packs a 3-bit version into its low bits and capability flags into its high bits.
 * Command bytes use bit 7 as a "done" marker and the low seven bits as the command.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Holds the six capability bytes exactly as they travel; field order here is the wire order
    /// used by Write and by both CreateForServer readers.
    /// </summary>
    public class ClientCapabilitiesMessage
    {
        /// <summary>
        /// CreateForClient always sets this to 0; the server-side factories read it but nothing
        /// here checks its value.
        /// </summary>
        private byte mZeroes;
        private byte mBasicClientCapabilities;
        private byte mZipOptions;
        /// <summary>
        /// These three bytes are zeroed by CreateForClient and carried through unchanged, keeping
        /// the block at six bytes.
        /// </summary>
        private byte mFuture00;
        private byte mFuture01;
        private byte mFuture02;

        [System.Flags]
        public enum BasicClientCapabilities : byte
        {
            None = 0,

            /// <summary>
            /// The flags sit in bits 4 and 7, leaving bits 0 to 2 free for the version that Create
            /// ORs into the same byte.
            /// </summary>
            StartSsl = 1 << 4,

            SkipNegotiation = 1 << 7,
        }

        [System.Flags]
        public enum ZipOptions : byte
        {
            None = 0,

            Lz4 = 1 << 0,
        }


        /// <summary>
        /// Equals 7 (binary 111). It extracts the three version bits and also caps the version
        /// Create accepts.
        /// </summary>
        const byte VERSION_MASK = (1 << 0) | (1 << 1) | (1 << 2);

        internal bool SkipNegotiation()
        {
            return IsOptionSet(this.mBasicClientCapabilities, (byte)BasicClientCapabilities.SkipNegotiation);
        }

        internal bool StartSsl()
        {
            return IsOptionSet(this.mBasicClientCapabilities, (byte)BasicClientCapabilities.StartSsl);
        }

        internal byte GetVersion()
        {
            // Example: a byte of 0x13 (StartSsl 0x10 plus version 3) yields 3.
            return (byte)(this.mBasicClientCapabilities & VERSION_MASK);
        }

        internal bool SupportsLz4()
        {
            return IsOptionSet(this.mZipOptions, (byte)ZipOptions.Lz4);
        }

        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte(this.mZeroes);
            writer.WriteByte(this.mBasicClientCapabilities);
            writer.WriteByte(this.mZipOptions);
            writer.WriteByte(this.mFuture00);
            writer.WriteByte(this.mFuture01);
            writer.WriteByte(this.mFuture02);
        }

        private static bool IsOptionSet(byte options, byte option)
        {
            // Returns true only when every bit of option is set in options.
            return (options & option) == option;
        }

        public static class CreateForServer
        {
            /// <summary>
            /// Reads indexes 0 to 5, so buffer needs at least six bytes; a shorter array throws
            /// IndexOutOfRangeException, and extra bytes are ignored.
            /// </summary>
            internal static ClientCapabilitiesMessage FromBuffer(byte[] buffer)
            {
                ClientCapabilitiesMessage obj = new ClientCapabilitiesMessage();

                obj.mZeroes = buffer[0];
                obj.mBasicClientCapabilities = buffer[1];
                obj.mZipOptions = buffer[2];
                obj.mFuture00 = buffer[3];
                obj.mFuture01 = buffer[4];
                obj.mFuture02 = buffer[5];

                return obj;
            }

            /// <summary>
            /// Consumes exactly six bytes, in the same order Write produces them.
            /// </summary>
            public static ClientCapabilitiesMessage FromReader(PlasticBinaryReader reader)
            {
                ClientCapabilitiesMessage obj = new ClientCapabilitiesMessage();

                obj.mZeroes = reader.ReadByte();
                obj.mBasicClientCapabilities = reader.ReadByte();
                obj.mZipOptions = reader.ReadByte();
                obj.mFuture00 = reader.ReadByte();
                obj.mFuture01 = reader.ReadByte();
                obj.mFuture02 = reader.ReadByte();

                return obj;
            }
        }

        public static class CreateForClient
        {
            public static ClientCapabilitiesMessage Create(
                byte version,
                BasicClientCapabilities caps,
                ZipOptions zipOptions)
            {
                // SkipNegotiation must be the only flag. For example, 0x80 alone passes, but
                // SkipNegotiation with StartSsl (0x90) throws.
                if (IsOptionSet((byte)caps, (byte)BasicClientCapabilities.SkipNegotiation))
                {
                    if (BasicClientCapabilities.SkipNegotiation != caps)
                        throw new System.ArgumentException("SkipNegotiation cannot be combined with any other capability");
                }

                // Any version above 7 would spill into the flag bits when ORed in below, so it is
                // rejected.
                if (version > VERSION_MASK)
                    throw new System.ArgumentException("Version cannot be bigger than " + VERSION_MASK);

                ClientCapabilitiesMessage obj = new ClientCapabilitiesMessage();

                obj.mZeroes = 0;
                // Example: caps StartSsl (0x10) with version 2 gives 0x12.
                obj.mBasicClientCapabilities = (byte)((byte)caps | version);
                obj.mZipOptions = (byte)zipOptions;
                obj.mFuture00 = 0;
                obj.mFuture01 = 0;
                obj.mFuture02 = 0;

                return obj;
            }
        }
    }

    /// <summary>
    /// Encodes negotiation commands in one byte. The low seven bits hold the Command value, and bit
    /// 7 marks that the sender has finished negotiating.
    /// </summary>
    public static class NegotiationCommand
    {
        public enum Command : byte
        {
            NoCommand = 0,
            Error = 1,
            MaxVersionSupportedByServer = 2,
            SupportsCommand = 3,
            ClientPleaseStartSsl = 4,
            ServerActivateRetryWrite = 5,
            ClientPleaseStartLz4 = 6,
            Ok = 7,
            NegotiateProtocolVersion = 8
        }

        /// <summary>
        /// 0x80 is the done bit; CLEAN_OK_DONE (0x7F) clears it to recover the bare command.
        /// </summary>
        const byte OK_DONE_NEGOTIATION_COMMAND = (byte)(1 << 7);
        const byte CLEAN_OK_DONE = (byte)127;

        public static bool IsDone(byte command)
        {
            return (command & OK_DONE_NEGOTIATION_COMMAND) == OK_DONE_NEGOTIATION_COMMAND;
        }

        public static NegotiationCommand.Command GetCommand(byte command)
        {
            // Example: 0x87 (Ok with the done bit) becomes 7, which is Command.Ok.
            byte purecommand = (byte)(command & CLEAN_OK_DONE);
            return (Command)purecommand;
        }

        /// <summary>
        /// The raw byte is cast without clearing bit 7, so a byte carrying the done flag matches no
        /// case here and returns false.
        /// </summary>
        internal static bool IsValidClientCommand(byte command)
        {
            Command cmd = (Command)command;

            switch(cmd)
            {
                case Command.SupportsCommand:
                case Command.ServerActivateRetryWrite:
                case Command.NegotiateProtocolVersion:
                case Command.Error:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// SupportsCommand and Error are accepted from both sides. As with the client check, a byte
        /// with bit 7 set is not recognised.
        /// </summary>
        internal static bool IsValidServerCommand(byte command)
        {
            Command cmd = (Command)command;

            return cmd == Command.SupportsCommand
                || cmd == Command.ClientPleaseStartSsl
                || cmd == Command.ClientPleaseStartLz4
                || cmd == Command.MaxVersionSupportedByServer
                || cmd == Command.Error;
        }

        /// <summary>
        /// Example: SetFinishFlag(Command.Ok) returns 0x87; IsDone reports true for it, and
        /// GetCommand maps it back to Ok.
        /// </summary>
        public static byte SetFinishFlag(Command cmd)
        {
            return (byte)(OK_DONE_NEGOTIATION_COMMAND | (byte)cmd);
        }
    }
}
