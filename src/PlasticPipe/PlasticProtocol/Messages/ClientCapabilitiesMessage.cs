/*
 * A six-byte capabilities block exchanged when a connection starts. The bytes always go in the
 * same fixed order (mZeroes, mBasicClientCapabilities, mZipOptions, then three more), whether they
 * come from a raw buffer or a reader or go to a writer. The factory methods build either an
 * all-zero block or one whose basic byte holds a single mark. The query methods look only at that
 * basic byte.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ClientCapabilitiesMessage
    {
        /// <summary>
        /// Reads only indices 0 to 5. A buffer shorter than six bytes throws
        /// IndexOutOfRangeException, and any extra bytes are ignored.
        /// </summary>
        internal static ClientCapabilitiesMessage FromBuffer(byte[] buffer)
        {
            ClientCapabilitiesMessage retVal = new ClientCapabilitiesMessage();
            retVal.mZeroes = buffer[0];
            retVal.mBasicClientCapabilities = buffer[1];
            retVal.mZipOptions = buffer[2];
            retVal.mFuture00 = buffer[3];
            retVal.mFuture01 = buffer[4];
            retVal.mFuture02 = buffer[5];

            return retVal;
        }

        /// <summary>
        /// Consumes exactly six bytes, which matches what Write emits.
        /// </summary>
        public static ClientCapabilitiesMessage FromReader(PlasticBinaryReader reader)
        {
            ClientCapabilitiesMessage retVal = new ClientCapabilitiesMessage();
            retVal.mZeroes = reader.ReadByte();
            retVal.mBasicClientCapabilities = reader.ReadByte();
            retVal.mZipOptions = reader.ReadByte();
            retVal.mFuture00 = reader.ReadByte();
            retVal.mFuture01 = reader.ReadByte();
            retVal.mFuture02 = reader.ReadByte();

            return retVal;
        }

        /// <summary>
        /// Gives the same all-zero state as a plain new instance, because the fields already start
        /// at zero.
        /// </summary>
        public static ClientCapabilitiesMessage CreateDefault()
        {
            ClientCapabilitiesMessage retVal = new ClientCapabilitiesMessage();
            retVal.mZeroes = 0;
            retVal.mBasicClientCapabilities = 0;
            retVal.mZipOptions = 0;
            retVal.mFuture00 = 0;
            retVal.mFuture01 = 0;
            retVal.mFuture02 = 0;

            return retVal;
        }

        /// <summary>
        /// Sets only the START_SSL mark, so StartSsl on the result is true.
        /// </summary>
        public static ClientCapabilitiesMessage CreatStartSsl()
        {
            ClientCapabilitiesMessage retVal = new ClientCapabilitiesMessage();
            retVal.mZeroes = 0;
            retVal.mBasicClientCapabilities = (byte)ClientCapabilitiesMarks.START_SSL;
            retVal.mZipOptions = 0;
            retVal.mFuture00 = 0;
            retVal.mFuture01 = 0;
            retVal.mFuture02 = 0;

            return retVal;
        }

        internal static ClientCapabilitiesMessage CreateSkipNegotiationMessage()
        {
            ClientCapabilitiesMessage retVal = new ClientCapabilitiesMessage();
            retVal.mZeroes = 0;
            retVal.mBasicClientCapabilities = (byte)ClientCapabilitiesMarks.SKIP_NEGOTIATION;
            retVal.mZipOptions = 0;
            retVal.mFuture00 = 0;
            retVal.mFuture01 = 0;
            retVal.mFuture02 = 0;

            return retVal;
        }

        /// <summary>
        /// Uses equality, not a mask: the basic byte must be exactly SKIP_NEGOTIATION, so any other
        /// bit set alongside it makes this false.
        /// </summary>
        internal bool SkipNegotiation()
        {
            return mBasicClientCapabilities == (byte)ClientCapabilitiesMarks.SKIP_NEGOTIATION;
        }

        /// <summary>
        /// Tests the START_SSL bit with a mask, so the result stays true whatever other bits share
        /// the basic byte.
        /// </summary>
        internal bool StartSsl()
        {
            return (((ClientCapabilitiesMarks)mBasicClientCapabilities & ClientCapabilitiesMarks.START_SSL) ==
                ClientCapabilitiesMarks.START_SSL);
        }

        /// <summary>
        /// Keeps only the bits under VERSION_MASK, because the version shares the basic byte with
        /// the marks.
        /// </summary>
        internal byte GetVersion()
        {
            return (byte)(mBasicClientCapabilities & (byte)ClientCapabilitiesMarks.VERSION_MASK);
        }

        /// <summary>
        /// This order must stay in step with FromBuffer and FromReader. Reordering it would make
        /// the peer read, for example, zip options as capabilities.
        /// </summary>
        public void Write(PlasticBinaryWriter writer)
        {
            writer.WriteByte(mZeroes);
            writer.WriteByte(mBasicClientCapabilities);
            writer.WriteByte(mZipOptions);
            writer.WriteByte(mFuture00);
            writer.WriteByte(mFuture01);
            writer.WriteByte(mFuture02);
        }

        byte mZeroes = 0;
        byte mBasicClientCapabilities = 0;
        byte mZipOptions = 0;
        byte mFuture00 = 0;
        byte mFuture01 = 0;
        byte mFuture02 = 0;
    }
}
