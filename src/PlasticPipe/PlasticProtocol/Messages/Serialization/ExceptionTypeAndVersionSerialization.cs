/*
 * Writes an exception type as a single byte and reads it back, rejecting any byte whose upper
 * three bits are set.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class ExceptionTypeAndVersionSerialization
    {
        internal static void SerializeVersionAndType(
            byte version,
            PlasticExceptionType type,
            PlasticBinaryWriter writer)
        {
            writer.WriteByte((byte)type);
        }

        internal static PlasticExceptionType DeserializeType(PlasticBinaryReader reader)
        {
            byte versionAndType = reader.ReadByte();

            // The top three bits must be zero, and the low five bits (mask 31) hold the type. Byte
            // 3 gives type 3, while byte 35 shifts down to 1 and throws.
            byte versionShifted = (byte)(versionAndType >> 5);

            if (versionShifted != 0)
                throw new Exception(string.Format("CmExceptionType [{0}] is not supported",
                    versionShifted));

            return (PlasticExceptionType)(byte)(versionAndType & 31);
        }
    }
}
