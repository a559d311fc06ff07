/*
 * Asks to remove the data of a set of objects in one repository. It is sent as the version byte,
 * the repository id and the object ids written through LongArray, and read back in that order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class RemoveFilesDataMessage : INetworkMessage
    {
        internal byte Version;
        internal RepId RepId;
        internal long[] ObjIds;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            LongArray.Serialize(ObjIds, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            ObjIds = LongArray.Deserialize(reader);
        }
    }
}
