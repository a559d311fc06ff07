using System;

using Codice.CM.Common.Serialization;
using Codice.CM.Common;
using Codice.Utils.Buffers;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    public static class ExceptionSerialization
    {
        /// <summary>
        /// The error response code has its high bit set. The low seven bits give the error kind:
        /// 129 &amp; 127 = 1, the CmException kind.
        /// </summary>
        const byte RESPONSE_ERROR = 129;
        const byte RESPONSE_ERROR_PLASTIC_EXCEPTION = 1;

        internal static void SerializeErrorResponse(
            System.Exception e,
            byte protocolVersion,
            PlasticBinaryWriter writer)
        {
            writer.WriteByte(RESPONSE_ERROR);

            if (e is CmException)
            {
                PlasticExceptionSerialization.SerializeCmException(
                    (CmException)e, writer);
                return;
            }

            // Version and method lookup failures go through the protocol serializer, which also
            // receives the peer's protocol version.
            if (e is MethodVersion.MethodVersionNotSupportedException ||
                e is MethodVersion.MethodNotFoundException ||
                e is CmCallContextChangeVersionNotSupportedException ||
                e is CmCallContextMessageVersionNotSupportedException)
            {
                PlasticProtocolExceptionSerialization.Serialize(
                    e,
                    protocolVersion,
                    writer);

                return;
            }

            // Any other exception travels as a GENERIC_EXCEPTION with only its message, so its
            // type and stack trace are lost.
            PlasticExceptionSerialization.SerializeCmException(
                new CmException("GENERIC_EXCEPTION", e.Message),
                writer);
        }

        public static System.Exception DeserializeErrorResponse(
            byte responseCode,
            byte protocolVersion,
            PlasticBinaryReader reader)
        {
            // Drops the high bit, so 129 becomes 1.
            byte actualCode = (byte)(responseCode & 127);

            if (actualCode == RESPONSE_ERROR_PLASTIC_EXCEPTION)
                return PlasticExceptionSerialization.DeserializePlasticException(reader, protocolVersion);

            // Any other code is read as a legacy body and replaced by a fixed error.
            return LegacyGenericException.Deserialize(reader);
        }

        internal static void SerializeException(
            System.Exception e,
            PlasticBinaryWriter writer)
        {
            // Writes the plain kind byte without the error bit. DeserializeException reads it back
            // unmasked.
            writer.WriteByte(RESPONSE_ERROR_PLASTIC_EXCEPTION);

            if (e is CmException)
            {
                PlasticExceptionSerialization.SerializeCmException(
                    (CmException)e, writer);
                return;
            }

            PlasticExceptionSerialization.SerializeCmException(
                new CmException("GENERIC_EXCEPTION", e.Message),
                writer);
        }

        internal static System.Exception DeserializeException(PlasticBinaryReader reader)
        {
            byte actualCode = reader.ReadByte();

            if (actualCode == RESPONSE_ERROR_PLASTIC_EXCEPTION)
                return PlasticExceptionSerialization.DeserializePlasticException(reader, 0);

            return LegacyGenericException.Deserialize(reader);
        }

        static class LegacyGenericException
        {
            internal static CmException Deserialize(PlasticBinaryReader reader)
            {
                MethodVersion.DeserializeCheckVersionZero(reader);
                // The body is skipped rather than parsed so that the stream stays aligned for
                // whatever follows.
                ConsumeResponse(reader);

                return new CmException("UNEXPECTED_UNKNOWN_ERROR_ON_SERVER");
            }

            const int CONSUME_CHUNK_SIZE = 8192;

            /// <summary>
            /// Skips a length-prefixed body in chunks of at most 8192 bytes, so a length of 20000
            /// reads 8192, 8192, then 3616. A zero or negative length skips nothing. A read
            /// returning zero or less stops early and leaves the rest unread.
            /// </summary>
            static void ConsumeResponse(PlasticBinaryReader reader)
            {
                int length = reader.ReadInt32();

                if (length <= 0)
                    return;

                byte[] buf = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                    Math.Min(length, CONSUME_CHUNK_SIZE));

                try
                {
                    int remaining = length;

                    while (remaining > 0)
                    {
                        int read = reader.Read(buf, 0, Math.Min(remaining, buf.Length));

                        if (read <= 0)
                            break;

                        remaining -= read;
                    }
                }
                finally
                {
                    // The pooled buffer is returned even if a read throws.
                    FlexibleBufferPool.Shared.ReturnBuffer(buf);
                }

            }
        }
    }
}
