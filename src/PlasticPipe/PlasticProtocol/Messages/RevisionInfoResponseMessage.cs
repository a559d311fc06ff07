/*
 * Returns one revision's info as a versioned response. After the version, ObjectSerialization
 * writes the single RevisionInfo block, and Deserialize uses its matching reader to rebuild the
 * object in the same position.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class RevisionInfoResponseMessage : INetworkMessage
    {
        public RevisionInfo RevisionInfo;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            ObjectSerialization.SerializeSingleRevisionInfo(RevisionInfo, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RevisionInfo = ObjectSerialization.DeserializeSingleRevisionInfo(reader);
        }

        public byte Version = 0;
    }
}
