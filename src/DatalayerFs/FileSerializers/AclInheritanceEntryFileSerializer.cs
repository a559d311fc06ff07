using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The acl inheritance entry data file: version 1, rows of AclInheritanceEntryRow.
    /// </summary>
    internal static class AclInheritanceEntryFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<AclInheritanceEntryRow>();
    }
}
