using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The labels data file: version 1, rows of LabelRow.
    /// </summary>
    internal static class LabelsFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<LabelRow>();
    }
}
