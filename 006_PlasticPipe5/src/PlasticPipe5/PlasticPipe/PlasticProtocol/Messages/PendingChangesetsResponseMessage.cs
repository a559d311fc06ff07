using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class PendingChangesetsResponseMessage : INetworkMessage   
    {
        public byte Version = 0;

        public PendingChangesets PendingChangesets;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ReplicationHandlerMessagesSerialization.PendingChangesetsSerializer.Serialize(PendingChangesets, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            PendingChangesets = ReplicationHandlerMessagesSerialization.PendingChangesetsSerializer.Deserialize(
                reader);
        }
    }
}
