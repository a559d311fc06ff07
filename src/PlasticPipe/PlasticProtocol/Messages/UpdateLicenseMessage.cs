/*
 * Carries raw license bytes as the version byte, an Int32 length and the bytes themselves.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateLicenseMessage : INetworkMessage
    {
        public byte Version;
        public byte[] LicenseData;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            // LicenseData must be non-null. An empty array writes only a zero length.
            writer.WriteInt32(LicenseData.Length);
            writer.WriteBytes(LicenseData, 0, LicenseData.Length);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            int count = reader.ReadInt32();

            // A negative length is rejected, and a length of zero gives an empty array.
            if (count < 0)
                throw new InvalidDataException("Invalid license data length: " + count);

            LicenseData = ReadLicenseBytes(reader, count);
        }

        /// <summary>
        /// Reads exactly count bytes, one at a time, into a MemoryStream and returns them as a new
        /// array.
        /// </summary>
        static byte[] ReadLicenseBytes(
            Codice.CM.Common.Serialization.PlasticBinaryReader reader, int count)
        {
            using (MemoryStream result = new MemoryStream())
            {
                for (int i = 0; i < count; i++)
                    result.WriteByte(reader.ReadByte());

                return result.ToArray();
            }
        }
    }
}
