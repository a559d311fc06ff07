using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The access token allowlist data file: version 1, rows of AccessTokenAllowlistRow.
    /// </summary>
    internal static class AccessTokenAllowlistFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<AccessTokenAllowlistRow>();
    }
}
