/*
 * Carries a merge request status change, with a merge changeset id added in protocol version 1;
 * the version byte written first decides whether that trailing field is on the wire.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;


namespace PlasticPipe.PlasticProtocol.Messages
{
    public class EditMergeRequestStatusMessage : INetworkMessage
    {
        /// <summary>
        /// Defaults to 1, so newly built messages include MergeChangesetId.
        /// </summary>
        public byte Version = 1;
        public RepId RepId;
        public long ReviewId;
        public MergeRequestStatus Status;
        public long MergeChangesetId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteInt64(ReviewId);
            // Status travels as one byte, so its enum values must fit in 0 to 255.
            writer.WriteByte((byte)Status);
            if (Version >= 1)
            {
                writer.WriteInt64(MergeChangesetId);
            }
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
            Status = (MergeRequestStatus)reader.ReadByte();
            // A version 0 payload ends after the status byte, so the id is set to -1.
            MergeChangesetId = Version >= 1 ? reader.ReadInt64() : -1;
        }
    }
}
