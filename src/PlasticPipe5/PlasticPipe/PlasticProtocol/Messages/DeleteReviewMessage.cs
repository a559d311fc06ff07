/*
 * Identifies a review to delete by its repository id and a 64-bit review id. Both sit behind a
 * version byte and are read back in write order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteReviewMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long ReviewId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // ReviewId is written after RepId, so reordering these two lines on only one side
            // would misread both values on arrival.
            writer.WriteLong(ReviewId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewId = reader.ReadInt64();
        }
    }
}
