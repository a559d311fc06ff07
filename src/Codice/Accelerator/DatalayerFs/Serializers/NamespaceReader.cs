using System.Collections.Generic;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// Reads NamespaceRow rows from an organization's namespaces file. Namespace ids start at 1,
    /// so a row with id 0 is not live.
    /// </summary>
    internal static class NamespaceReader
    {
        internal static List<NamespaceRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return RowFile<NamespaceRow>.Read(null, file, IsLive);
        }

        internal static bool IsLive(ref NamespaceRow row)
        {
            return row.Id != 0;
        }
    }
}
