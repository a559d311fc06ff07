using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;

namespace Codice.CM.Server.Serialization
{
    /// <summary>
    /// Writes and reads child item records in the layout BaseChildItemSerializer.ReadChild skips:
    /// a status byte, the file system protection when there is one (-1 means none), then either
    /// the xlink or the revision id and the name.
    /// </summary>
    public class ChildItemSerializer : BaseChildItemSerializer
    {
        public void WriteChild(PlasticBinaryWriter writer, ChildItem child)
        {
            ChildXlink xlink = child as ChildXlink;

            ChidrenSerializeStatus status = ChidrenSerializeStatus.None;

            if (child.ItemFSProtection == NO_FS_PROTECTION)
                status |= ChidrenSerializeStatus.NoFsProtection;

            if (child.IsDirectory)
                status |= ChidrenSerializeStatus.IsDirectory;

            if (xlink != null)
                status |= ChidrenSerializeStatus.Xlinked;

            writer.WriteByte((byte)status);

            if (HasFSProtection(status))
                writer.WriteInt32(child.ItemFSProtection);

            if (xlink != null)
            {
                ChildItemXlinkSerializer.SerializeXlink(xlink.Xlink, writer);
                return;
            }

            writer.WriteInt64(child.FileRevisionId);
            writer.WriteString(child.Name);
        }

        /// <summary>
        /// The directory revision of the child is not in the record; the caller sets it.
        /// </summary>
        public ChildItem ReadChildAsChildItem(PlasticBinaryReader reader)
        {
            ChidrenSerializeStatus status = (ChidrenSerializeStatus)reader.ReadByte();

            int fsProtection = HasFSProtection(status) ? reader.ReadInt32() : NO_FS_PROTECTION;

            if (IsXlinked(status))
            {
                Codice.CM.Common.Tree.Xlink xlink = ChildItemXlinkSerializer.DeserializeXlink(reader);
                return new ChildXlink(xlink, -1, fsProtection);
            }

            long revId = reader.ReadInt64();
            string name = reader.ReadString();

            ChildItem result = new ChildItem(name, -1, revId, fsProtection);
            result.IsDirectory = IsDirectory(status);
            return result;
        }

        const int NO_FS_PROTECTION = -1;
    }
}
