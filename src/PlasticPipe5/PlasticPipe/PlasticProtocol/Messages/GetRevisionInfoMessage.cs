/*
 * Request for one revision's details, carrying the version header, repository id and revision id;
 * Deserialize reads them back in the same order Serialize writes them.
 */
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class GetRevisionInfoMessage : INetworkMessage
    {
        public byte Version = 0;
        public long RepId;
        public long RevisionId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);
            // The revision id follows the repository id as a raw 64-bit value.
            writer.WriteLong(RevisionId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            RevisionId = reader.ReadInt64();
        }
    }
}
