/*
 * Defines small messages that each carry a single value: a security id, a GUID or a byte array,
 * each after the usual version byte. The SEID is written through SerializedSecurityObjectManager
 * and the GUID through SerializedObjectManager. The byte array is written as a length followed by
 * its raw bytes, with -1 marking null, and it is read back in bounded chunks.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SEIDMessage : INetworkMessage
    {
        public byte Version;
        public SEID SEID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedSecurityObjectManager.SerializeSEID(SEID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            SEID = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }

    public class GuidMessage : INetworkMessage
    {
        public byte Version;
        public Guid Guid;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeGUID(Guid, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Guid = SerializedObjectManager.DeserializeGUID(reader);
        }
    }

    public class ByteArrayMessage : INetworkMessage
    {
        public byte Version;
        public byte[] ByteArray;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            if (ByteArray == null)
            {
                // -1 is the null marker; a real array, even an empty one, writes its true length
                // of zero or more.
                writer.WriteInt32(-1);
                return;
            }

            writer.WriteInt32(ByteArray.Length);
            writer.WriteBytes(ByteArray, 0, ByteArray.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            int length = reader.ReadInt32();
            // On the null marker ByteArray is left as it is, which is null for a freshly created
            // message.
            if (length == -1)
                return;

            ByteArray = ReadBytes(reader, length);
        }

        /// <summary>
        /// Reads exactly length bytes when the stream has them, and returns a shorter array if Read
        /// reports no more data first.
        /// </summary>
        private static byte[] ReadBytes(PlasticBinaryReader reader, int length)
        {
            // Any negative length other than the -1 null marker reaches here and is rejected.
            if (length < 0)
                throw new InvalidDataException("Invalid byte array length");

            using (MemoryStream result = new MemoryStream())
            {
                // The buffer is capped at 64 KiB, so a large length read from the stream does not
                // cause one large allocation up front. For length 100000 the chunk is 65536 bytes
                // and the loop reads 65536 and then 34464. For length 0 the chunk is empty and the
                // loop is skipped, giving an empty array.
                byte[] chunk = new byte[Math.Min(length, 64 * 1024)];
                int remaining = length;
                while (remaining > 0)
                {
                    // Read may return fewer bytes than asked for, so the loop keeps going until
                    // remaining reaches zero.
                    int read = reader.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                    if (read <= 0)
                        break;
                    result.Write(chunk, 0, read);
                    remaining -= read;
                }
                return result.ToArray();
            }
        }
    }
}
