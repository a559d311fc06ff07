/*
 * Requests the last names of several items: a version byte, the repository id and the item ids as
 * one array. Both sides handle the array through LongArray, so its count and values line up.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetLastItemNamesMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long[] ItemIds;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            LongArray.Serialize(ItemIds, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            ItemIds = LongArray.Deserialize(reader);
        }
    }
}
