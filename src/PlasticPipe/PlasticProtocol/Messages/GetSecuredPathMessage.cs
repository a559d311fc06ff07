/*
 * Encodes a request for one secured path: version, RepId and a 64-bit path id, read back in the
 * same order.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetSecuredPathMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public long SecuredPathId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(
                RepId, writer);

            // The id is a fixed eight-byte value, so no count or marker follows the RepId.
            writer.WriteInt64(SecuredPathId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(
                reader);

            SecuredPathId = reader.ReadInt64();
        }
    }
}
