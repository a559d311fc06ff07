using System;

namespace PlasticPipe5.Codice.CM.Common.Merge
{
    /// <summary>
    /// Info flags for diff operation.
    /// </summary>
    [Flags]
    public enum DiffModifiers
    {
        /// <summary>
        /// Value 0x0001 is not used.
        /// </summary>
        None = 0x0000,
        ReturnForApplying = 0x0002,
        ExtendedMergeInfo = 0x0004,
    }
}
