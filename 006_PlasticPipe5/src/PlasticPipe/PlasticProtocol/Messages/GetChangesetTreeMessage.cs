/*
 * Requests a changeset tree by repository id, changeset number, a CmPath string and tree options.
 * These are written after the version in that order and read back in the same order.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public class GetChangesetTreeMessage : INetworkMessage
    {
        public long RepId;
        public long CsetNumber;
        public string CmPath;
        public TreeOptions TreeOptions;

        public void Serialize(PlasticBinaryWriter writer)
        {
            MethodVersion.Serialize(writer, Version);
            SerializedObjectManager.SerializeRepId(RepId, writer);
            writer.WriteLong(CsetNumber);
            writer.WriteString(CmPath);
            // TreeOptions goes out as one byte after the path string, so its value must fit in 8
            // bits to arrive intact.
            writer.WriteByte((byte)TreeOptions);
        }

        public void Deserialize(PlasticBinaryReader reader)
        {
            Version = MethodVersion.Deserialize(reader);
            RepId = SerializedObjectManager.DeserializeRepId(reader);
            CsetNumber = reader.ReadInt64();
            CmPath = reader.ReadString();
            TreeOptions = (TreeOptions)reader.ReadByte();
        }

        public byte Version = 0;
    }
}
