using System.Runtime.CompilerServices;

using Codice.Accelerator.DatalayerFs.Serializers;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// The namespaces file of an organization: rows of NamespaceRow.
    /// </summary>
    internal static class NamespacesFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<NamespaceRow>();
    }
}
