/*
 * Requests changeset information by changeset number: a version byte, the repository id and the
 * number as an Int64. These are read back in the same order, with the version going through
 * DeserializeCheckVersionZero.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    internal class GetChangesetInfoByCsetNumberMessage : INetworkMessage
    {
        internal byte Version;
        internal Codice.CM.Common.RepId RepId;
        internal long CsetNumber;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);

            SerializedObjectManager.SerializeRepId(RepId, writer);

            writer.WriteInt64(CsetNumber);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.DeserializeCheckVersionZero(reader);

            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetNumber = reader.ReadInt64();
        }
    }
}
