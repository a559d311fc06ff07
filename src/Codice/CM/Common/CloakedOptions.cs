using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// How cloaked rules apply; sent as one byte.
    /// </summary>
    [Flags]
    public enum CloakedOptions : byte
    {
        None = 0,
        WkCloakedRulesFromClient = 1,
        CaseInsensitiveMatching = 2
    }
}
