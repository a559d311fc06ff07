using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The acl entry data file: version 1, rows of AclEntryRow.
    /// </summary>
    internal static class AclEntryFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<AclEntryRow>();
    }
}
