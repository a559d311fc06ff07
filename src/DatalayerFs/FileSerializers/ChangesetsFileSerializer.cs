using System.Runtime.CompilerServices;

using DatalayerFs.Serializers;

namespace DatalayerFs
{
    /// <summary>
    /// The changesets data file: version 1, rows of ChangesetRow.
    /// </summary>
    internal static class ChangesetsFileSerializer
    {
        internal const short kFileSerializerType = 1;
        internal static readonly int kMaxRowSize = Unsafe.SizeOf<ChangesetRow>();
    }
}
