/*
 * Wraps a ReplicatedBranchChangesets value in a versioned network message. Serialize writes the
 * version byte and then hands the writer to ReplicatedBranchChangesetsSerializer. Deserialize
 * reads them back in that order.
 */
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicatedBranchChangesetsResponseMessage : INetworkMessage   
    {
        public byte Version = 0;

        public ReplicatedBranchChangesets BranchChangesets;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // This serializer takes the writer first and the value second, the reverse of the
            // PendingChangesets serializer call.
            ReplicatedBranchChangesetsSerializer.Serialize(
                writer, BranchChangesets);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            BranchChangesets = ReplicatedBranchChangesetsSerializer.
                Deserialize(reader);
        }
    }
}
