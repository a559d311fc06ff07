/*
 * Writes and reads the single version byte that leads each message's payload. Reading accepts only
 * version 0; any other byte throws an exception carrying the supported range and the rejected
 * value, so a reader stops before it misreads the rest of the payload.
 */
using System;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class MethodVersion
    {
        public static void Serialize (
            PlasticBinaryWriter writer,
            byte version)
        {
            writer.WriteByte(version);
        }

        public static byte Deserialize(PlasticBinaryReader reader)
        {
            byte version = reader.ReadByte();

            // Both bounds are 0, so the accepted range holds exactly one value: a peer that sends
            // 1 gets MethodVersionNotSupportedException(0, 0, 1).
            if (version != 0)
                throw new MethodVersionNotSupportedException(
                    0, 0, version);

            return version;
        }

        public class MethodVersionNotSupportedException : Exception
        {
            public byte MinVersionSupported;
            public byte MaxVersionSupported;
            public byte VersionNotSupported;
           
            public MethodVersionNotSupportedException (
                byte minVersionSupported,
                byte maxVersionSupported,
                byte versionNotSupported)
            {
                MinVersionSupported=minVersionSupported;
                MaxVersionSupported=maxVersionSupported;
                VersionNotSupported=versionNotSupported;
            }
        }

        public class MethodNotFoundException : Exception
        {
            public byte MethodNotFound;

            public MethodNotFoundException (byte method)
            {
                MethodNotFound=method;
            }
        }
    }
}
