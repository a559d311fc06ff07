/*
 * Response to a reviewer update, carrying the resulting reviewer record after a version byte.
 */
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateReviewerResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.CodeReviewerInfo ReviewerInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializeCodeReviewerInfo.SerializeSingle(ReviewerInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            // DeserializeSingle returns null when the decoded reviewer is null with Pending
            // status, so ReviewerInfo may be null after reading.
            ReviewerInfo = SerializeCodeReviewerInfo.DeserializeSingle(reader);
        }
    }
}
