/*
 * Uploads a chunk of a package identified by a Guid. The chunk's starting offset comes first, then
 * its bytes with a length prefix.
 */
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    public class SendPackageMessage : INetworkMessage   
    {
        public byte Version = 0;

        public System.Guid Guid;
        public int Offset;
        public byte[] Data;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeGUID(Guid, writer);
            writer.WriteInt(Offset);
            // Data must be non-null. Its length goes before the bytes so the reader knows how many
            // to take; for example, 3 bytes are sent as length 3 followed by those 3 bytes.
            writer.WriteInt(Data.Length);
            writer.WriteBytes(Data, 0, Data.Length);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);

            Guid = SerializedObjectManager.DeserializeGUID(reader);
            Offset = reader.ReadInt32();
            int nLength = reader.ReadInt32();
            Data = reader.ReadBytes(nLength);
        }
    }
}
