/*
 * Names a branch by repository id and 64-bit branch id, after the version. Deserialize reads the
 * three values in the order Serialize writes them, so both methods must change together.
 */
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetNotMergedHeadsOnBranchMessage : INetworkMessage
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
