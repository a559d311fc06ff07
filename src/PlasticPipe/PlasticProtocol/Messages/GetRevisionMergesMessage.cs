/*
 * Asks about merges for one object, given a repository id, an object id, an object type and a
 * merge change type. The two enums follow the ids as single bytes.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetRevisionMergesMessage : INetworkMessage
    {
        public long RepId;
        public long ObjId;
        public ObjectType ObjectType;
        public MergeChangeType MergeChangeType;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(ObjId);
            // Both enums are narrowed to one byte each, with ObjectType before MergeChangeType, so
            // values above 255 would not survive and the read order must match.
            writer.WriteByte((byte)ObjectType);
            writer.WriteByte((byte)MergeChangeType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjId = reader.ReadInt64();
            ObjectType = (ObjectType)reader.ReadByte();
            MergeChangeType = (MergeChangeType)reader.ReadByte();
        }

        public byte Version = 0;
    }
}
