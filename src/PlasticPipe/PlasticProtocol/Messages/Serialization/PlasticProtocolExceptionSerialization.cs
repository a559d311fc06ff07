/*
 * Writes four protocol exception types to a PlasticBinaryWriter and reads them back from a
 * PlasticBinaryReader. Serialize picks the exception by its runtime type and writes a header of
 * version 0 and a PlasticExceptionType tag through ExceptionTypeAndVersionSerialization. It then
 * hands the exception to a nested per-type serializer that writes its fields. Deserialize takes
 * that tag as an argument rather than reading it, and dispatches to the matching nested
 * serializer, which must read fields in exactly the order they were written. Both sides must use
 * the same protocolVersion, because it changes the width of the MethodNotFoundException payload.
 */
using System;

using Codice.CM.Common.Serialization;

using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

namespace PlasticPipe.PlasticProtocol.Messages.Serialization
{
    internal static class PlasticProtocolExceptionSerialization
    {
        /// <summary>
        /// Exception types other than the four handled here, including a null exception (every "is"
        /// test is false for null), reach the final throw, so callers may only pass these types.
        /// </summary>
        internal static void Serialize(Exception e, byte protocolVersion, PlasticBinaryWriter writer)
        {
            // Each branch writes the header before the payload. A payload's byte layout is defined
            // only by its nested serializer, so the tag written here must match the serializer
            // called next.
            if (e is MethodVersionNotSupportedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    version: 0,
                    PlasticExceptionType.MethodVersionNotSupportedException,
                    writer);

                MethodVersionNotSupportedExceptionSerializer.Serialize(
                    e as MethodVersionNotSupportedException, writer);
                return;
            }

            if (e is MethodNotFoundException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    version: 0,
                    PlasticExceptionType.MethodNotFoundException,
                    writer);

                // Only this type receives protocolVersion, since it alone changes its payload
                // width by version.
                MethodNotFoundExceptionSerializer.Serialize(
                    e as MethodNotFoundException, protocolVersion, writer);
                return;
            }

            if (e is CmCallContextChangeVersionNotSupportedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    version: 0,
                    PlasticExceptionType.CallContextChangeVersionNotSupportedException,
                    writer);

                CmCallContextChangeVersionNotSupportedExceptionSerializer.Serialize(
                    e as CmCallContextChangeVersionNotSupportedException, writer);
                return;
            }

            if (e is CmCallContextMessageVersionNotSupportedException)
            {
                ExceptionTypeAndVersionSerialization.SerializeVersionAndType(
                    version: 0,
                    PlasticExceptionType.CmCallContextMessageVersionNotSupportedException,
                    writer);

                CmCallContextMessageVersionNotSupportedExceptionSerializer.Serialize(
                    e as CmCallContextMessageVersionNotSupportedException, writer);
                return;
            }

            throw new NotSupportedException("Not supported exception type.");
        }

        /// <summary>
        /// An unrecognised tag returns null instead of throwing, so callers must check the result.
        /// The reader must be positioned just after the header, and protocolVersion must equal the
        /// value the writer used.
        /// </summary>
        internal static Exception Deserialize(
            PlasticExceptionType type,
            byte protocolVersion,
            PlasticBinaryReader reader)
        {
            switch (type)
            {
                case PlasticExceptionType.MethodVersionNotSupportedException:
                    return MethodVersionNotSupportedExceptionSerializer.Deserialize(reader);

                case PlasticExceptionType.MethodNotFoundException:
                    return MethodNotFoundExceptionSerializer.Deserialize(protocolVersion, reader);

                case PlasticExceptionType.CallContextChangeVersionNotSupportedException:
                    return CmCallContextChangeVersionNotSupportedExceptionSerializer.Deserialize(
                        reader);

                case PlasticExceptionType.CmCallContextMessageVersionNotSupportedException:
                    return CmCallContextMessageVersionNotSupportedExceptionSerializer.Deserialize(
                        reader);

                default:
                    return null;
            }
        }

        static class MethodVersionNotSupportedExceptionSerializer
        {
            internal static void Serialize(
                MethodVersionNotSupportedException e,
                PlasticBinaryWriter writer)
            {
                // Three single bytes in the order min, max, rejected version; Deserialize reads
                // them in the same order.
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static MethodVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new MethodVersionNotSupportedException(
                    minVersionSupported, maxVersionSupported, versionNotSupported);
            }
        }

        static class MethodNotFoundExceptionSerializer
        {
            internal static void Serialize(
                MethodNotFoundException e,
                byte version,
                PlasticBinaryWriter writer)
            {
                // Any protocol version above 0 sends the method code as a 16-bit value and returns
                // early. Version 0 falls through to the one-byte form below.
                if (version > 0)
                {
                    writer.WriteUInt16(e.MethodNotFound);
                    return;
                }

                // Codes that do not fit in a byte are clamped rather than truncated. For example,
                // method 300 under version 0 is sent as 255, so the receiver sees 255 rather than
                // the real code or 44.
                byte methodCode = e.MethodNotFound <= byte.MaxValue ?
                    (byte)e.MethodNotFound :
                    byte.MaxValue;

                writer.WriteByte(methodCode);
            }

            internal static MethodNotFoundException Deserialize(
                byte version, PlasticBinaryReader reader)
            {
                // This branch must mirror Serialize exactly. Reading a UInt16 where one byte was
                // written would consume an extra byte and shift every later read in the stream.
                if (version > 0)
                    return new MethodNotFoundException(reader.ReadUInt16());

                return new MethodNotFoundException(reader.ReadByte());
            }
        }

        static class CmCallContextChangeVersionNotSupportedExceptionSerializer
        {
            internal static void Serialize(
                CmCallContextChangeVersionNotSupportedException e,
                PlasticBinaryWriter writer)
            {
                // The change type goes first as a single byte, so its enum values must fit in
                // 0-255. It is followed by the same three version bytes, four bytes in all.
                writer.WriteByte((byte)e.Type);
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static CmCallContextChangeVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                // The byte is cast straight back to ChangeInCallContext with no check that it
                // names a defined member.
                ChangeInCallContext type = (ChangeInCallContext)reader.ReadByte();
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new CmCallContextChangeVersionNotSupportedException(
                    type,
                    minVersionSupported,
                    maxVersionSupported,
                    versionNotSupported);
            }
        }

        static class CmCallContextMessageVersionNotSupportedExceptionSerializer
        {
            internal static void Serialize(
                CmCallContextMessageVersionNotSupportedException e,
                PlasticBinaryWriter writer)
            {
                // Same three-byte layout as MethodVersionNotSupportedException. Only the header
                // tag tells the reader which of the two to build.
                writer.WriteByte(e.MinVersionSupported);
                writer.WriteByte(e.MaxVersionSupported);
                writer.WriteByte(e.VersionNotSupported);
            }

            internal static CmCallContextMessageVersionNotSupportedException Deserialize(
                PlasticBinaryReader reader)
            {
                byte minVersionSupported = reader.ReadByte();
                byte maxVersionSupported = reader.ReadByte();
                byte versionNotSupported = reader.ReadByte();

                return new CmCallContextMessageVersionNotSupportedException(
                    minVersionSupported,
                    maxVersionSupported,
                    versionNotSupported);
            }
        }
    }
}
