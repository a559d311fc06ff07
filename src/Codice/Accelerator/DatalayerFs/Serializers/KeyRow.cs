using System;
using System.Runtime.InteropServices;

namespace Codice.Accelerator.DatalayerFs.Serializers
{
    /// <summary>
    /// One key of a namespace's keys index file, pointing at the file position of its row in the
    /// values file. A deleted key keeps its place with a negative position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct KeyRow
    {
        internal ulong KeyLow;
        internal ulong KeyHigh;
        internal long ValuePosition;

        internal UInt128 Key
        {
            get { return new UInt128(KeyHigh, KeyLow); }
        }

        internal const long DeletedPosition = -1;
    }
}
