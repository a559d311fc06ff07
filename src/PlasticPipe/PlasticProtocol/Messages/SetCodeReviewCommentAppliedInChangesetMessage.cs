/*
 * Request marking a code review comment as applied in a changeset. The repository id, comment id
 * and changeset id follow the version byte.
 */
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetCodeReviewCommentAppliedInChangesetMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public long CodeReviewCommentId;
        public long ChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(CodeReviewCommentId);
            writer.WriteInt64(ChangesetId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            // The comment id is read before the changeset id. Both are 64-bit values, so swapping
            // the order would not fail but would silently exchange them.
            CodeReviewCommentId = reader.ReadInt64();
            ChangesetId = reader.ReadInt64();
        }
    }
}
