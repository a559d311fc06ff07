/*
 * Request that replies to an existing code review comment. The comment is identified by repository
 * and parent comment id, and the reply text and its type follow the version byte.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateCodeReviewCommentReplyMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ParentCommentId;
        public string Comment;
        public CodeReviewCommentType Type;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ParentCommentId);
            writer.WriteString(Comment);
            // The type goes over the wire as one byte and is cast back to CodeReviewCommentType on
            // read, so both ends must share the enum numbering.
            writer.WriteByte((byte)Type);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ParentCommentId = reader.ReadInt64();
            Comment = reader.ReadString();
            Type = (CodeReviewCommentType)reader.ReadByte();
        }
    }
}
