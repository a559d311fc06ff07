/*
 * Check-in switches, each one bit of a byte so they combine by OR; bits 6 and 7 remain free.
 */
using System;

namespace Codice.CM.Common
{
    [Flags]
    public enum CheckinOptions : byte
    {
        None = 0,
        SkipCheckMergeNeeded = 1 << 0,
        ForceUpdateHead = 1 << 1,
        IgnoreUnchangedContent = 1 << 2,
        PreserveMovedAndRenamedBranches = 1 << 3,
        PullChanges = 1 << 4,
        LogicalChange = 1 << 5,
    }
}
