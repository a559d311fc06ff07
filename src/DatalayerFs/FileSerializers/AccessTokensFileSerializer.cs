using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The access tokens data file: version 1, rows of AccessTokenRow.
    /// </summary>
    internal static class AccessTokensFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<AccessTokenRow>();
    }
}
