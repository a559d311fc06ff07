using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads RepositoryRow rows from an organization's repositories file. A removed row keeps its
    /// place with RepId.Invalid as id.
    /// </summary>
    internal static class RepositoryReader
    {
        internal static List<RepositoryRow> Read(IFindCondition<RepositoryRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<RepositoryRow>.Read(condition, file, IsLive);
        }

        internal static List<RepositoryRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static RepositoryRow ReadFirst(IFindCondition<RepositoryRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<RepositoryRow>.ReadFirst(condition, file, IsLive, RepositoryRow.Empty);
        }

        internal static bool IsLive(ref RepositoryRow row)
        {
            return row.Id != RepId.Invalid.Id;
        }
    }
}
