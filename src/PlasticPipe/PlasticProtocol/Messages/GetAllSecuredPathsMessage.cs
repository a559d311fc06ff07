/*
 * Encodes a request scoped to a whole repository. After the version byte, the only payload is the
 * RepId, written and read through SerializedObjectManager.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetAllSecuredPathsMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(
                RepId, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            // Reading the version first leaves the reader at the RepId bytes that SerializeRepId
            // wrote.
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(
                reader);
        }
    }
}
