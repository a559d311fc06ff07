/*
 * Wraps one merge result in a versioned response, with the payload handled by the shared merge
 * serializer after the version byte.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class MergeResultResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public MergeResult MergeResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.Merge.SerializeMergeResult(
                MergeResult, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            MergeResult = ItemHandlerMessagesSerialization.Merge.DeserializeMergeResult(reader);
        }
    }
}
