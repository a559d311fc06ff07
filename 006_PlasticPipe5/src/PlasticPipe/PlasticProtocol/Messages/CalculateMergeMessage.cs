/*
 * Wraps one SerializedMergeSource in a versioned message. Serialize writes the version and then
 * lets the merge source write itself, and Deserialize mirrors that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class CalculateMergeMessage : INetworkMessage
    {
        public SerializedMergeSource MergeSource;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            MergeSource.Serialize(writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            // A new instance is built with a null argument and then filled from the stream by its
            // own Deserialize.
            MergeSource = new SerializedMergeSource(null);
            MergeSource.Deserialize(reader);
        }

        public byte Version = 0;
    }
}
