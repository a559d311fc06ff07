using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Appends LinkRow rows to a links data file; the name is already in the link names file.
    /// </summary>
    internal static class LinkWriter
    {
        internal static void Write(LinkInfo link, long nameOffset, int ownerId, IMemoryMappedStorageFile file)
        {
            LinkRow row = new LinkRow();
            row.Id = (int)link.Id;
            row.OwnerId = ownerId;
            row.AclId = (int)link.FIdAcl;
            row.Timestamp = link.UtcTimeStamp.Ticks;
            row.NameOffset = nameOffset;

            unsafe
            {
                WriteGuid.ToRowField(link.GUID, row.Guid);
            }

            RowFile<LinkRow>.Append(ref row, file);
        }
    }
}
