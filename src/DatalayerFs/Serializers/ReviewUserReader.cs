using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads ReviewUserRow rows (the reviewers of each review). A deleted row keeps its place with
    /// a ReviewId of -1.
    /// </summary>
    internal static class ReviewUserReader
    {
        internal static List<ReviewUserRow> Read(IFindCondition<ReviewUserRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<ReviewUserRow>.Read(condition, file, IsLive);
        }

        internal static List<ReviewUserRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static bool IsLive(ref ReviewUserRow row)
        {
            return !ReviewUserRow.IsEmpty(ref row);
        }
    }
}
