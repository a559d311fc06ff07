/*
 * Internal byte flags with power-of-two values, so CreateShelve | EnsureNoDstChanges is 3.
 */
using System;

namespace Codice.CM.Server.Devops
{
    [Flags]
    internal enum MergeToOptions : byte
    {
        None = 0,
        CreateShelve = 1,
        EnsureNoDstChanges = 2,
        SkipMergeRulesCheckCreatingShelve = 4,
    }
}
