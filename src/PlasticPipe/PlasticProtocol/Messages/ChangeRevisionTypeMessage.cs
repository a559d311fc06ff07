/*
 * Sends a repository id, an item id and a new revision type after a version byte, with Deserialize
 * reading the version through DeserializeCheckVersionZero. The revision type travels as the Int32
 * value of the enum and is cast back on read.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ChangeRevisionTypeMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long ItemId;
        internal EnumRevisionType RevisionType;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(ItemId);
            writer.WriteInt32((int)RevisionType);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ItemId = reader.ReadInt64();
            RevisionType = (EnumRevisionType)reader.ReadInt32();
        }
    }
}
