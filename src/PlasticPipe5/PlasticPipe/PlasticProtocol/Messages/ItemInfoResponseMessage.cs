/*
 * Wraps one item info in a versioned response, with the payload handled by the shared single-item
 * serializer.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ItemInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public ItemInfo ItemInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ObjectSerialization.SerializeSingleItemInfo(ItemInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            ItemInfo = ObjectSerialization.DeserializeSingleItemInfo(reader);
        }
    }
}
