/*
 * Returns a SerializedBranchesCandidates object as a response: a version byte, then the object's
 * own Serialize output, read back into a newly built instance.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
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
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // A fresh instance is built with a null argument and then filled by its own
            // Deserialize, so the payload decides the whole content.
            BranchesCandidates = new SerializedBranchesCandidates(null);
            BranchesCandidates.Deserialize(reader);
        }
    }
}
