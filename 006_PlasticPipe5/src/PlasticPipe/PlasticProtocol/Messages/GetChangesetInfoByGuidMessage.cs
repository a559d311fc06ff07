/*
 * Identifies a changeset by repository id and GUID. The GUID is written after the version and
 * repository id through the SerializeGUID/DeserializeGUID helper pair rather than the raw writer,
 * so both ends use the same encoding.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetInfoByGuidMessage : INetworkMessage
    {
        public long RepId;
        public System.Guid GUID;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            SerializedObjectManager.SerializeGUID(GUID, writer);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            GUID = SerializedObjectManager.DeserializeGUID(reader);
        }

        public byte Version = 0;
    }
}
