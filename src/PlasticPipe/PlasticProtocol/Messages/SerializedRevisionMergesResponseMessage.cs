/*
 * Wraps a RevisionMerge array behind a version byte and leaves its layout to
 * SerializeRevisionMerges, the same helper DiffResultResponseMessage uses for its merge changes.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class SerializedRevisionMergesResponseMessage : INetworkMessage
    {
        internal byte Version;
        internal RevisionMerge[] RevisionMerges;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializeRevisionMerges.Serialize(RevisionMerges, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            // Only version 0 is read here, and the array comes back from the helper as it is.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RevisionMerges = SerializeRevisionMerges.Deserialize(reader);
        }
    }
}
