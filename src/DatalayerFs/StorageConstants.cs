using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// Byte lengths of the rows of the memory-mapped data files, for the code that walks them by
    /// offset.
    /// </summary>
    internal static class StorageConstants
    {
        internal const int ID_LENGTH = sizeof(int);
        internal const int IDOFFSET_INDEX_ROW_LENGTH = IdOffsetIndexRow.ROW_LENGTH;
        internal const int REPLICATIONLOG_ROW_LENGTH = ReplicationLogRow.StructSize;
        internal const int REVIEW_ROW_LENGTH = ReviewRow.StructSize;
        internal const int REVIEWCOMMENT_ROW_LENGTH = ReviewCommentRow.StructSize;
        internal const int REVIEWUSER_ROW_LENGTH = ReviewUserRow.StructSize;
        internal const int REVISION_ROW_LENGTH = RevisionRow.StructSize;
        internal const int CHILD_ITEMS_ROW_LENGTH = ChildItemRow.StructSize;
        internal const int CHILD_ITEMS_COUNT_LENGTH = sizeof(int);
    }
}
