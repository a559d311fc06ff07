/*
 * Encodes an update of a secured path's branch id list: version, RepId, a 64-bit path id, then
 * BrIds as a LongArray block. LongArray.Deserialize reads that block back whole.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class UpdateSecuredPathMessage : INetworkMessage
    {
        public byte Version;
        public Codice.CM.Common.RepId RepId;
        public long SecuredPathId;
        public long[] BrIds;

        public void Serialize(Codice.CM.Common.Serialization.PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(
                writer,
                Version);

            Codice.CM.Common.Serialization.SerializedObjectManager.SerializeRepId(
                RepId, writer);

            writer.WriteInt64(SecuredPathId);

            // Unlike GetSecuredPathsMessage, no -1 marker is written here, so the reader always
            // expects a LongArray block after the id.
            Codice.CM.Common.Serialization.LongArray.Serialize(
                BrIds, writer);
        }

        public void Deserialize(Codice.CM.Common.Serialization.PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = Codice.CM.Common.Serialization.SerializedObjectManager.DeserializeRepId(
                reader);

            SecuredPathId = reader.ReadInt64();

            BrIds = Codice.CM.Common.Serialization.LongArray.Deserialize(reader);
        }
    }
}
