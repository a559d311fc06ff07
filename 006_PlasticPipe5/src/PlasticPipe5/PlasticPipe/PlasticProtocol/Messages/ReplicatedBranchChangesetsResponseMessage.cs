using PlasticPipe5.Codice.CM.Common.Replication;
using PlasticPipe5.Codice.CM.Common.Serialization;

using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ReplicatedBranchChangesetsResponseMessage : INetworkMessage   
    {
        public byte Version = 0;

        public ReplicatedBranchChangesets BranchChangesets;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ReplicatedBranchChangesetsSerializer.Serialize(
                writer, BranchChangesets);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            BranchChangesets = ReplicatedBranchChangesetsSerializer.
                Deserialize(reader);
        }
    }
}
