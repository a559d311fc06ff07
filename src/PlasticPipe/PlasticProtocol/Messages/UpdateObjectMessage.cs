/*
 * Sends the updated fields of a repository object: a version byte, the repository id and the
 * object's fields through ObjectSerialization. Deserialize reads the version through
 * DeserializeCheckVersionZero.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class UpdateObjectMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal RepObjectInfo RepObjectInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            ObjectSerialization.SerializeRepObjectInfoFields(RepObjectInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);

            // A fresh RepObjectInfo is created first because DeserializeRepObjectInfoFields is
            // handed an instance to fill.
            RepObjectInfo = new RepObjectInfo();
            ObjectSerialization.DeserializeRepObjectInfoFields(RepObjectInfo, reader);
        }
    }
}
