/*
 * Response carrying one review comment record after a version byte, encoded by
 * ObjectSerialization's single-comment methods.
 */
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class ReviewCommentInfoResponseMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.ReviewCommentInfo CommentInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleReviewCommentInfo(CommentInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            // Reading uses the matching single-item decoder, so the two directions stay symmetric.
            CommentInfo = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
    }
}
