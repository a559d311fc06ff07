using System.Runtime.InteropServices;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// One value of a namespace's values file. A deleted value keeps its place with id 0, which is
    /// never a valid value id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ValueRow
    {
        internal uint Id;
        internal long Size;
        internal ulong Hash;

        internal const uint DeletedId = 0;
    }
}
