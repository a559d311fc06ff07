using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// Appends NamespaceRow rows to an organization's namespaces file.
    /// </summary>
    internal static class NamespaceWriter
    {
        internal static void Write(ref NamespaceRow row, IMemoryMappedStorageFile file)
        {
            RowFile<NamespaceRow>.Append(ref row, file);
        }
    }
}
