/*
 * Response carrying one code reviewer record after a version byte, encoded by the shared
 * SerializeCodeReviewerInfo helper.
 */
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AddReviewerResponseMessage : INetworkMessage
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

            // A null reviewer round-trips as null. The helper writes a null SEID with Pending
            // status and maps that pair back to null.
            ReviewerInfo = SerializeCodeReviewerInfo.DeserializeSingle(reader);
        }
    }
}
