/*
 * Flags for building a tree; None is zero and the rest combine bitwise.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum TreeOptions
    {
        None = 0,
        Recursive = 1,
        OnlyDirectories = 2,
        DontAllowPrune = 4,
        IgnoreCase = 8
    }
}
