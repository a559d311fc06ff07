/*
 * Diff flags in which bit 0 has no member and 0x02 carries the Obsolete attribute, so code that
 * uses it gets a warning.
 */
using System;


namespace Codice.CM.Common.Merge
{
    [Flags]
    public enum DiffModifiers
    {
        None = 0x00,

        [Obsolete("This flag is now ignored since returning merge links for applying is " +
            "always enabled. The result of the diff operation will always be a " +
            "MergeDifferencesInfo.")]
        ReturnForApplying = 0x02,

        /// <summary>
        /// The four active flags take bits 2 to 5 (0x04 to 0x20) and can be combined freely with
        /// OR.
        /// </summary>
        ExtendedMergeInfo = 0x04,
        IncludeChangedDirectories = 0x08,
        UseSecuredTrees = 0x10,
        DontAllowPrune = 0x20
    }
}
