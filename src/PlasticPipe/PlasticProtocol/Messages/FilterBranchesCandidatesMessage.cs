/*
 * Carries a repository id and a SerializedBranchesCandidates payload. Serialize writes a version
 * byte, the RepId and then the candidates, and Deserialize reads them back in that same order.
 * Deserialize accepts only version 0.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class FilterBranchesCandidatesMessage : INetworkMessage
    {
        public byte Version;

        public RepId RepId;
        public SerializedBranchesCandidates BranchesCandidates;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            BranchesCandidates.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // A new instance is built with a null argument and then filled from the stream, so
            // whatever the field held before is replaced rather than merged.
            BranchesCandidates =
                new SerializedBranchesCandidates(null);
            BranchesCandidates.Deserialize(reader);
        }
    }
}
