/*
 * Packs a repository id, source and destination changeset ids and a set of diff modifiers into a
 * versioned message. Deserialize reads the fields in the order Serialize writes them.
 */
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DiffMessage : INetworkMessage
    {
        public long RepId;
        public long SrcCsetId;
        public long DstCsetId;
        public DiffModifiers Flags;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(SrcCsetId);
            writer.WriteLong(DstCsetId);
            // Flags travel as a single byte, so only the low 8 bits of the DiffModifiers value
            // survive the round trip; for example, 0x105 would arrive as 0x05.
            writer.WriteByte((byte)Flags);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            SrcCsetId = reader.ReadInt64();
            DstCsetId = reader.ReadInt64();
            Flags = (DiffModifiers)reader.ReadByte();
        }

        public byte Version = 0;
    }
}
