/*
 * Filters repository rows, matching a row only when its parent id and parent module id both equal
 * the stored values and its state byte is in the given set.
 */
using System.Collections.Generic;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByRepositoryParentIdAndStates : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryParentIdAndStates(
            uint parentId,
            uint parentModuleId,
            HashSet<byte> states)
        {
            mParentId = parentId;
            mParentModuleId = parentModuleId;
            mStates = states;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // If the state set is empty, no row can match.
            return
                current.ParentId == mParentId &&
                 current.ParentDeprecatedModuleId == mParentModuleId &&
                 mStates.Contains(current.State);
        }

        readonly uint mParentId;
        readonly uint mParentModuleId;
        readonly HashSet<byte> mStates;
    }
}
