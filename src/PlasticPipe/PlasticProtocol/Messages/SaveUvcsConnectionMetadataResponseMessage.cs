/*
 * Response carrying a version byte followed by one Int32 id. Serialize and Deserialize handle the
 * two fields in the same order, which the wire format relies on.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SaveUvcsConnectionMetadataResponseMessage : INetworkMessage
    {
        public byte Version;
        public int Id;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            writer.WriteInt32(Id);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);
            Id = reader.ReadInt32();
        }
    }
}
