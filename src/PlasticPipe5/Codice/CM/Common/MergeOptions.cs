/*
 * Merge flags grouped by bit range: strategy lowest, merge kind from 0x10, keep-side from 0x1000,
 * verbose and forced highest.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common
{
    [Flags]
    public enum MergeOptions : uint
    {
        Recursive = 0x0001,
        Weight = 0x0002,
        Manual = 0x0004,

        Merge = 0x0010,
        Cherrypick = 0x0020,
        Subtractive = 0x0040,
        Interval = 0x0080,

        KeepSource = 0x1000,
        KeepDestination = 0x2000,

        Verbose = 0x00100000,
        Forced = 0x00200000,
    }
}
