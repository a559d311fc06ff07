/*
 * Request that adds a reviewer to a code review. It sends a version byte, the repository id, the
 * review id as a 64-bit integer and the reviewer's SEID, and reads them back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class AddReviewerMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ReviewId;
        public SEID Reviewer;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            SerializedSecurityObjectManager.SerializeSEID(Reviewer, writer);
        }

        /// <summary>
        /// Deserialize mirrors Serialize field by field, so a new field must be added at the same
        /// position in both methods.
        /// </summary>
        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
            Reviewer = SerializedSecurityObjectManager.DeserializeSEID(reader);
        }
    }
}
