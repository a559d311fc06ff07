using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Response carrying an array of history entries written by the History serialization helpers.
    /// </summary>
    public class HistoryBaseArrayResponseMessage : INetworkMessage
    {
        public byte Version = 0;

        public HistoryBase[] History;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.History.SerializeHistoryBaseArray(
                History, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Read order must mirror Serialize: version byte first, then the history array.
            Version = MethodVersion.Deserialize(reader);

            History = ItemHandlerMessagesSerialization.History.DeserializeHistoryBaseArray(reader);
        }
    }
}
