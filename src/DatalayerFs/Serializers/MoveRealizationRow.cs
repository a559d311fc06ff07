/*
 * In-memory record of an item moved between two revisions. It holds its paths as strings and its
 * guid as a byte array, so unlike the fixed-size rows it is serialized field by field by
 * MoveRealizationReader and MoveRealizationWriter.
 */
namespace DatalayerFs.Serializers
{
    /// <summary>
    /// An item moved between two directory revisions, with its source and destination paths.
    /// </summary>
    internal struct MoveRealizationRow
    {
        internal int Id;
        internal int OwnerId;
        internal int ItemId;
        internal int SrcRevId;
        internal int DstRevId;
        internal string SrcPath;
        internal string DstPath;
        internal long Timestamp;
        internal byte[] Guid;

        internal MoveRealizationRow(
            int id,
            int ownerId,
            int itemId,
            int srcRevId,
            int dstRevId,
            string srcPath,
            string dstPath,
            long timestamp,
            byte[] guid)
        {
            Id = id;
            OwnerId = ownerId;
            ItemId = itemId;
            SrcRevId = srcRevId;
            DstRevId = dstRevId;
            SrcPath = srcPath;
            DstPath = dstPath;
            Timestamp = timestamp;
            Guid = guid;
        }

        /// <summary>
        /// All ids are -1 and both paths are empty. IsEmpty only compares Id, so any row with Id -1
        /// counts as empty.
        /// </summary>
        internal static readonly MoveRealizationRow Empty = new MoveRealizationRow(
            -1, -1, -1, -1, -1, string.Empty, string.Empty, 0, System.Guid.Empty.ToByteArray());

        internal static bool IsEmpty(ref MoveRealizationRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
