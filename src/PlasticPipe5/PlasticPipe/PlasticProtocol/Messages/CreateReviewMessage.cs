/*
 * Creates a review in a repository, laid out as a version byte, a repository id, then the
 * ReviewInfo through ObjectSerialization's single-review serializer. Deserialize consumes the same
 * three items in the same order.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class CreateReviewMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public ReviewInfo ReviewInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            // ReviewInfo must be set before Serialize; it is passed to the serializer with no null
            // check here.
            ObjectSerialization.SerializeSingleReviewInfo(ReviewInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ReviewInfo = ObjectSerialization.DeserializeSingleReviewInfo(reader);
        }
    }
}
