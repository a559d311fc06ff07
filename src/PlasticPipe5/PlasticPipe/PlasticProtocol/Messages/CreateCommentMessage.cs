/*
 * Creates a review comment in a repository. The message writes the version byte, the repository
 * id, then the comment through ObjectSerialization's single-comment serializer, and reads all
 * three back in that order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class CreateCommentMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public ReviewCommentInfo CommentInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // CommentInfo goes last, so a change in the comment layout cannot shift where RepId is
            // read.
            ObjectSerialization.SerializeSingleReviewCommentInfo(CommentInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CommentInfo = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
    }
}
