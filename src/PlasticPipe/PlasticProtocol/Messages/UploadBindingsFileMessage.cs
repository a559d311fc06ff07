/*
 * Carries one binding file for a repository as the version byte, the repository id, and then the
 * file's data info through the shared data serializer.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class UploadBindingsFileMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal ObjectDataInfoWithSize File;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            ItemHandlerMessagesSerialization.Data.SerializeSingleBaseObjectDataInfo(File, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // The cast throws InvalidCastException if the deserializer returns any type other than
            // ObjectDataInfoWithSize or one derived from it.
            File = (ObjectDataInfoWithSize)ItemHandlerMessagesSerialization.Data.DeserializeSingleBaseObjectDataInfo(
                reader);
        }
    }
}
