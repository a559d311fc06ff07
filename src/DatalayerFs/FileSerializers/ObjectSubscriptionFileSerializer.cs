using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The object subscription data file: version 1, rows of ObjectSubscriptionRow.
    /// </summary>
    internal static class ObjectSubscriptionFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ObjectSubscriptionRow>();
    }
}
