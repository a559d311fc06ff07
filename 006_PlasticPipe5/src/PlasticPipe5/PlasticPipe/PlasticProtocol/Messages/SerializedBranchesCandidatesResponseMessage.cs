using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SerializedBranchesCandidatesResponseMessage : INetworkMessage   
    {
        public byte Version = 0;

        public SerializedBranchesCandidates BranchesCandidates;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            BranchesCandidates.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            BranchesCandidates = new SerializedBranchesCandidates(null);
            BranchesCandidates.Deserialize(reader);
        }
    }
}
