/*
 * Carries a PendingChangesets value across the network. Serialize writes a version byte and then
 * the payload produced by PendingChangesetsSerializer. Deserialize reads both back in the same
 * order.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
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
            // Deserialize must consume fields in exactly the order Serialize wrote them, with the
            // version first.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            PendingChangesets = ReplicationHandlerMessagesSerialization.PendingChangesetsSerializer.Deserialize(
                reader);
        }
    }
}
