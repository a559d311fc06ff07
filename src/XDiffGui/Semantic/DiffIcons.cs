/*
 * Diff icon kinds as combinable flags, plus a left or right position.
 */
using System;

using Codice.CM.SemanticMerge;

namespace XDiffGui.Semantic
{
    /// <summary>
    /// Powers of two let kinds combine, e.g. Moved | Renamed is 24.
    /// </summary>
    [Flags]
    public enum DiffIconType
    {
        None = 0,

        Added = 1,
        Changed = 2,
        Deleted = 4,
        Moved = 8,
        Renamed = 16
    }

    public enum DiffIconPosition
    {
        Left,
        Right
    }
}
