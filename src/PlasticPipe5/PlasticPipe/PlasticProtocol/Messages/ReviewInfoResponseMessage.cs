/*
 * Returns a single review after the version byte. It is encoded with the same ObjectSerialization
 * single-review routines that CreateReviewMessage and EditReviewMessage use.
 */
using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class ReviewInfoResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public ReviewInfo ReviewInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleReviewInfo(ReviewInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            ReviewInfo = ObjectSerialization.DeserializeSingleReviewInfo(reader);
        }
    }
}
