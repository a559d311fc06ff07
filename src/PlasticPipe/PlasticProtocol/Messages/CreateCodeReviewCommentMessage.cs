/*
 * Request that creates a code review comment. After a version byte it writes the repository,
 * review id, comment text and type, then the revision id, location spec and changeset id, and
 * reads them back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CreateCodeReviewCommentMessage : INetworkMessage
    {
        public byte Version;
        public RepId RepId;
        public long ReviewId;
        public string Comment;
        public CodeReviewCommentType Type;

        public long RevisionId;
        public string LocationSpec;
        public long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            writer.WriteString(Comment);
            // The comment type is sent as a single byte, so its enum value must fit in 0 to 255 or
            // the cast truncates it.
            writer.WriteByte((byte)Type);
            // The revision, location and changeset fields are written unconditionally, so every
            // message carries them whatever the comment type.
            writer.WriteInt64(RevisionId);
            writer.WriteString(LocationSpec);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
            Comment = reader.ReadString();
            Type = (CodeReviewCommentType)reader.ReadByte();
            RevisionId = reader.ReadInt64();
            LocationSpec = reader.ReadString();
            ChangesetId = reader.ReadInt64();
        }
    }
}
