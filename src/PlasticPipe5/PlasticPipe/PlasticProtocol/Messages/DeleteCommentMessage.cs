/*
 * Identifies a review comment to delete by repository id and comment id. Both are written after
 * the version byte, with the comment id as a 64-bit value.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteCommentMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long CommentId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(CommentId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // ReadInt64 matches the eight-byte WriteLong used in Serialize.
            CommentId = reader.ReadInt64();
        }
    }
}
