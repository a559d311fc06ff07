using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The subscription data file: version 1, rows of SubscriptionRow.
    /// </summary>
    internal static class SubscriptionFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<SubscriptionRow>();
    }
}
