/*
 * Stores 128-bit keys together with per-value sizes, hashes and a data packet, in one organization
 * and namespace for one user. The layout is the method version, the maximum response version byte,
 * the organization, the namespace name, the keys, the sizes, the hashes, the packet and the user's
 * SEID. Deserialize reads the fields in that same order. Serialize releases the packet's buffer
 * when it finishes, even when it throws.
 */
using System;
using System.Collections.Generic;

using Codice.Accelerator.Common;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetKeyValuesWithDataMessage : INetworkMessage
    {
        public byte Version;
        public byte MaxResponseVersion;
        public string Organization;
        public string NamespaceName;
        public List<UInt128> Keys;
        public List<int> Sizes;
        public List<ulong> Hashes;
        public DataPacket Packet;
        public SEID User;

        public void Serialize(PlasticBinaryWriter writer)
        {
            // The try wraps all of the writing, so the packet's buffer is released even if an
            // earlier field fails to write.
            try
            {
                MethodVersion.Serialize(writer, Version);
                writer.WriteByte(MaxResponseVersion);

                writer.WriteString(Organization == null ?
                    string.Empty : Organization);
                writer.WriteString(NamespaceName == null ?
                    string.Empty : NamespaceName);

                SerializeKeysList.Serialize(Keys, writer);

                // Sizes and Hashes must not be null. Each is written as its own count followed by
                // its items: Int32 for sizes and UInt64 for hashes.
                writer.WriteInt32(Sizes.Count);
                for(int i = 0; i < Sizes.Count; ++i)
                {
                    writer.WriteInt32(Sizes[i]);
                }

                writer.WriteInt32(Hashes.Count);
                for(int i = 0; i < Hashes.Count; ++i)
                {
                    writer.WriteUInt64(Hashes[i]);
                }

                // The packet comes before the SEID. Because of this, Deserialize must let the
                // packet read itself before it reads the user.
                SerializeDataPacket.Serialize(Packet, writer);

                SerializedSecurityObjectManager.SerializeSEID(User, writer);
            }
            finally
            {
                if(Packet != null)
                {
                    Packet.ReleaseBuffer();
                }
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            MaxResponseVersion = reader.ReadByte();

            Organization = reader.ReadString();
            NamespaceName = reader.ReadString();

            Keys = SerializeKeysList.Deserialize(reader);

            int sizesCount = reader.ReadInt32();
            Sizes = new List<int>();
            for(int i = 0; i < sizesCount; ++i)
            {
                Sizes.Add(reader.ReadInt32());
            }

            int hashesCount = reader.ReadInt32();
            Hashes = new List<ulong>();
            for(int i = 0; i < hashesCount; ++i)
            {
                Hashes.Add(reader.ReadUInt64());
            }

            // A new packet is created for every read. It consumes its own bytes from the reader,
            // which leaves the stream positioned at the user's SEID.
            Packet = new DataPacket();
            Packet.InitFromReader(reader);

            User = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
