/*
 * Requests the tree of a branch's last changeset by repository id, branch id, a CmPath string and
 * tree options. The fields are written after the version in that order and read back identically.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetLastChangesetTreeOnBranchMessage : INetworkMessage
    {
        public long RepId;
        public long BranchId;
        public string CmPath;
        public TreeOptions TreeOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(BranchId);
            writer.WriteString(CmPath);
            // CmPath comes before the options byte, so the reader must consume the string first;
            // TreeOptions is narrowed to 8 bits on the way out.
            writer.WriteByte((byte)TreeOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            BranchId = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
        }

        public byte Version = 0;
    }
}
