/*
 * Names a branch within a repository by repository id and a 64-bit branch id. Serialize writes the
 * version first and Deserialize reads the three values back in that same sequence.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetFirstChangesetOnBranchMessage : INetworkMessage
    {
        public long RepId;
        public long BranchId;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(BranchId);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
        }

        public byte Version = 0;
    }
}
