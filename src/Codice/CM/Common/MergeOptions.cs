using System;


namespace Codice.CM.Common
{
    [Flags]
    [CompatibilityGuidAttribute("22184d7c-a162-46a8-a912-f2fb41872295")]
    public enum MergeOptions : uint
    {
        /// <summary>
        /// No member is zero, so an unset value matches no named flag. Bits 10, 11 and 14 to 20
        /// are free, and GetOnlyCommonAncestor uses bit 8.
        /// </summary>
        Recursive = 1 << 0,
        Weight    = 1 << 1,
        Manual    = 1 << 2,
        ApplyInWorkspace = 1 << 3,
        Merge     = 1 << 4,
        Cherrypick = 1 << 5,
        Subtractive = 1 << 6,
        Interval = 1 << 7,
        KeepSource = 1 << 12,
        KeepDestination = 1 << 13,
        Forced = 1 << 21,
        UseSecuredTrees = 1 << 22,
        StartingMerge = 1 << 23,
        EnsureNoDstChanges = 1 << 25,
        GetOnlyCommonAncestor = 1 << 8,
        CheckoutChanges = 1 << 9,
        CreateShelve = 1 << 24,
        SolveConflictsInServer = 1 << 26,
        SkipMergeRulesCheck = 1 << 27,
        DontAllowMultipleHeads = 1 << 28
    }
}
