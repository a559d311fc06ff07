/*
 * Sends an edited review comment for a repository. The layout is a version byte, the repository
 * id, then the comment via ObjectSerialization's single-comment serializer, the same layout
 * CreateCommentMessage uses.
 */
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class EditCommentMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public ReviewCommentInfo EditedComment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeSingleReviewCommentInfo(EditedComment, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The comment is read in the same order it was written, and the result replaces
            // whatever EditedComment held before.
            EditedComment = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
    }
}
