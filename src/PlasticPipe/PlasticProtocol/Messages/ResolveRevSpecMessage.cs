/*
 * Asks to resolve a revision spec in a repository. On the wire come a version byte, the maximum
 * response version from version 1, the repository id and the spec, written and read through
 * ItemHandlerMessagesSerialization.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class ResolveRevSpecMessage : INetworkMessage
    {
        internal byte Version = 1;
        internal byte MaxResponseVersion = 3;

        internal RepId RepId;
        internal RevSpec Spec;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            if (Version >= 1)
                writer.WriteByte(MaxResponseVersion);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            ItemHandlerMessagesSerialization.SerializeRevSpec(Spec, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZeroOrOne(reader);

            // A version 0 message carries no response-version byte and gets 0.
            MaxResponseVersion = Version >= 1 ?
                reader.ReadByte() : (byte)0;

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            Spec = ItemHandlerMessagesSerialization.DeserializeRevSpec(reader);
        }
    }
}
