/*
 * Requests the revision history of one item in a repository. On the wire come a version byte, the
 * maximum response version from version 2, the repository id and the item id.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetRevisionHistoryMessage : INetworkMessage
    {
        internal byte Version = 2;

        internal byte MaxResponseVersion = 4;

        internal RepId RepId;
        internal long ItemId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 2)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ItemId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersion(reader, 0, 2);

            // Before version 2, the response version equals the message version, so 0 gives 0 and
            // 1 gives 1.
            MaxResponseVersion = Version >= 2 ?
                reader.ReadByte() : Version;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ItemId = reader.ReadInt64();
        }
    }
}
