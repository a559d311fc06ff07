/*
 * Branch deletion flags in a byte; only IncludeChangesets is defined beyond None.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum DeleteBranchOptions : byte
    {
        None = 0,
        IncludeChangesets = 1 << 0,
    }
}
