/*
 * Returns a single review comment after the version byte. It uses the same ObjectSerialization
 * single-comment routines as CreateCommentMessage and EditCommentMessage, so all three share one
 * comment layout.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ReviewCommentInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public ReviewCommentInfo CommentInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleReviewCommentInfo(CommentInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            CommentInfo = ObjectSerialization.DeserializeSingleReviewCommentInfo(reader);
        }
    }
}
