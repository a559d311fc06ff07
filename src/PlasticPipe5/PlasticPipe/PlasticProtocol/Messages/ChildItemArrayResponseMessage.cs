/*
 * Wraps an array of child items in a versioned response. The array is written and read by the
 * shared item-handler helpers after the version byte.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ChildItemArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public ChildItem[] ChildItems;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ItemHandlerMessagesSerialization.SerializeChildItemArray(ChildItems, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ChildItems = ItemHandlerMessagesSerialization.DeserializeChildItemArray(reader);
        }
    }
}
