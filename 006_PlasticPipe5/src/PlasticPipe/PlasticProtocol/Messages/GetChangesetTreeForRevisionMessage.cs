/*
 * Requests a changeset tree for a single revision, given a repository id, a revision id and tree
 * options. The fields are written after the version and read back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetTreeForRevisionMessage : INetworkMessage
    {
        public long RepId;
        public long RevId;
        public TreeOptions Options;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(RevId);
            // Options is narrowed to one byte, so only TreeOptions values that fit in 8 bits
            // round-trip unchanged.
            writer.WriteByte((byte)Options);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevId = reader.ReadInt64();
            Options = (TreeOptions)reader.ReadByte();
        }

        public byte Version = 0;
    }
}
