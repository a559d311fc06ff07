/*
 * Request updating a reviewer's status on a code review. From version 1 it also carries the
 * highest response version the caller accepts and a status change comment. Version defaults to 2
 * and MaxResponseVersion to 0.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateReviewerMessage : INetworkMessage
    {
        public byte Version = 2;
        public byte MaxResponseVersion;
        public RepId RepId;
        public long ReviewId;
        public SEID Reviewer;
        public CodeReviewStatus Status;
        public string StatusChangeComment;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            // Version 0 streams carry neither MaxResponseVersion nor the comment, and the guard
            // after the status byte drops the comment for them too.
            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            SerializedSecurityObjectManager.SerializeSEID(Reviewer, writer);
            writer.WriteByte((byte)Status);

            // A null comment is sent as an empty string, so the receiver reads an empty string
            // rather than null.
            if (Version >= 1)
                writer.WriteString(StatusChangeComment == null ? string.Empty : StatusChangeComment);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Versions 0 through 2 are passed as bounds, and versions 1 and 2 share the same
            // layout here. For version 0, MaxResponseVersion is set to 0 and StatusChangeComment
            // is not read, keeping its current value.
            Version = MethodVersion.DeserializeCheckVersion(
                reader, MethodVersion.Version0, MethodVersion.Version2);

            MaxResponseVersion = Version >= 1 ? reader.ReadByte() : (byte)0;
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
            Reviewer = SerializedSecurityObjectManager.DeserializeSEID(reader);
            Status = (CodeReviewStatus)reader.ReadByte();

            if (Version >= 1)
                StatusChangeComment = reader.ReadString();
        }
    }
}
