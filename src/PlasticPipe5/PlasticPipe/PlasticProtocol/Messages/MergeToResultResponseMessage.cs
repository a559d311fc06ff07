/*
 * Wraps one merge-to result in a versioned response. Both directions delegate the payload to the
 * shared merge serializer after the version byte.
 */
using System;
using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class MergeToResultResponseMessage : INetworkMessage
    {
        public byte Version = 0;
        public MergeToResult MergeToResult;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            ItemHandlerMessagesSerialization.Merge.SerializeMergeToResult(
                MergeToResult, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            MergeToResult = ItemHandlerMessagesSerialization.Merge.DeserializeMergeToResult(reader);
        }
    }
}
