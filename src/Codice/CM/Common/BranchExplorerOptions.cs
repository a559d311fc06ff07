using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// What the branch explorer includes; sent as one byte.
    /// </summary>
    [Flags]
    public enum BranchExplorerOptions : byte
    {
        None = 0,
        IncludeHidden = 1
    }
}
