using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Byte-backed flags, so at most eight distinct options fit.
    /// </summary>
    [Flags]
    public enum CheckinOptions : byte
    {
        None = 0,
        SkipCheckMergeNeeded = 1 << 0,
        ForceUpdateHead = 1 << 1,
    }
}
