/*
 * Sends raw license bytes as a version header, an Int32 length and then the bytes themselves.
 * Deserialize collects the payload in a loop of chunked reads instead of one call, because a
 * single Read may return fewer bytes than were asked for.
 */
using System;
using System.IO;

using PlasticPipe.Messages.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateLicenseMessage : INetworkMessage
    {
        public byte Version = 0;

        public byte[] LicenseData;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // LicenseData must be non-null. An empty array writes length 0 and no bytes.
            writer.WriteInt(LicenseData.Length);
            writer.WriteBytes(LicenseData, 0, LicenseData.Length);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            int licenseFileLength = reader.ReadInt32();
            if (licenseFileLength < 0)
                throw new InvalidDataException("Invalid license data length: " + licenseFileLength);

            using (MemoryStream data = new MemoryStream())
            {
                // The scratch buffer is capped at 8192 bytes. For a length of 20000 the loop asks
                // for 8192, 8192 and then 3616 bytes. For a length of 0 the buffer is empty, the
                // loop is skipped and LicenseData ends up as an empty array.
                byte[] buffer = new byte[Math.Min(licenseFileLength, 8192)];
                int remaining = licenseFileLength;
                while (remaining > 0)
                {
                    int read = reader.Read(buffer, 0, Math.Min(remaining, buffer.Length));
                    // A read that returns zero while bytes are still expected means the stream
                    // ended early, so the message fails instead of being kept short.
                    if (read <= 0)
                        throw new EndOfStreamException();
                    data.Write(buffer, 0, read);
                    remaining -= read;
                }
                LicenseData = data.ToArray();
            }
        }
    }
}
