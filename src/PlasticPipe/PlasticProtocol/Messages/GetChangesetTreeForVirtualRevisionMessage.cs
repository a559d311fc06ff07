/*
 * Pairs a merge source with an item id. The merge source serializes itself after the version, and
 * ItemId follows as a 64-bit value.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetTreeForVirtualRevisionMessage : INetworkMessage
    {
        public SerializedMergeSource MergeSource;
        public long ItemId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            MergeSource.Serialize(writer);
            writer.WriteLong(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            MergeSource = new SerializedMergeSource(null);
            MergeSource.Deserialize(reader);
            // ItemId sits after the merge source's own bytes, so reading it depends on
            // SerializedMergeSource consuming exactly what it wrote.
            ItemId = reader.ReadInt64();
        }

        public byte Version = 0;
    }
}
