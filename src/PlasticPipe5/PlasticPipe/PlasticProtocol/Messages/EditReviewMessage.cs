/*
 * Sends an edited review for a repository with the same layout as CreateReviewMessage: a version
 * byte, the repository id, then the ReviewInfo through ObjectSerialization.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class EditReviewMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public ReviewInfo EditedReview;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // EditedReview must be assigned before Serialize; it is handed to the serializer with
            // no null check here.
            ObjectSerialization.SerializeSingleReviewInfo(EditedReview, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            EditedReview = ObjectSerialization.DeserializeSingleReviewInfo(reader);
        }
    }
}
