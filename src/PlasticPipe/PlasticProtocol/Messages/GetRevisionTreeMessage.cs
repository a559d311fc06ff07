/*
 * Requests the revision tree of one item: a version byte, the repository id and the item id as an
 * Int64. These are read back in the same order, with the version going through
 * DeserializeCheckVersionZero.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetRevisionTreeMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long ItemId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
        }
    }
}
