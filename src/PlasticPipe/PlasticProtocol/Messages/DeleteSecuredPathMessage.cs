/*
 * Encodes a request that names one secured path by repository and id: version, RepId, then the id
 * as a 64-bit integer. Deserialize reads them back in the same order.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class DeleteSecuredPathMessage : INetworkMessage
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

            writer.WriteInt64(SecuredPathId);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // Version is read first because every field after it follows a fixed order with no tag
            // or marker between fields.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(
                reader);

            SecuredPathId = reader.ReadInt64();
        }
    }
}
