/*
 * Row filters for the repository table, each an IFindCondition<RepositoryRow> whose Matches
 * compares raw row fields with values fixed at construction. They pair an exact id and module id,
 * a set of RepId pairs, a GUID or a repository type with one state, a set of states or no state
 * check. Enum states and types are cast to byte up front because rows store them as bytes, so each
 * test is a plain byte compare or hash lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRepositoryIdAndState : IFindCondition<RepositoryRow>
    {
        /// <summary>
        /// Splits the RepId into its Id and DeprecatedModuleId so that matching needs both parts; a
        /// row with the right Id under another module id is rejected.
        /// </summary>
        internal FindByRepositoryIdAndState(
            RepId repId,
            RepositoryState state)
            : this(repId.Id, repId.DeprecatedModuleId, state)
        {
        }

        internal FindByRepositoryIdAndState(
            uint id,
            uint moduleId,
            RepositoryState state)
        {
            mTargetId = id;
            mTargetModuleId = moduleId;
            mState = (byte)state;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            return current.Id == mTargetId && current.DeprecatedModuleId == mTargetModuleId && current.State == mState;
        }

        private readonly uint mTargetId;
        private readonly uint mTargetModuleId;
        private readonly byte mState;
    }

    internal class FindByRepositoryIdAndStates : IFindCondition<RepositoryRow>
    {
        /// <summary>
        /// Converts the params array into a byte set once. Duplicates collapse, and an empty array
        /// yields a set that matches no row.
        /// </summary>
        internal FindByRepositoryIdAndStates(uint id, uint moduleId, params RepositoryState[] states):
            this(id, moduleId, states.Select(t => (byte)t).ToHashSet())
        {
        }
        internal FindByRepositoryIdAndStates(uint id, uint moduleId, HashSet<byte> states)
        {
            mTargetId = id;
            mTargetModuleId = moduleId;
            mStates = states;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            return current.Id == mTargetId
                && current.DeprecatedModuleId == mTargetModuleId
                && mStates.Contains(current.State);
        }

        private readonly uint mTargetId;
        private readonly uint mTargetModuleId;
        private readonly HashSet<byte> mStates;
    }

    internal class FindByRepositoryIdAndAnyState : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryIdAndAnyState(
            uint id,
            uint moduleId)
        {
            mTargetId = id;
            mTargetModuleId = moduleId;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // No state field is read, so the repository is found whatever state its row holds.
            return current.Id == mTargetId && current.DeprecatedModuleId == mTargetModuleId;
        }

        private readonly uint mTargetId;
        private readonly uint mTargetModuleId;
    }

    internal class FindByRepositoryIdsAndState : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryIdsAndState(
            HashSet<RepId> repIds,
            RepositoryState state)
        {
            mRepIds = repIds;
            mState = (byte)state;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // The cheap byte compare runs first, so the RepId is only built and hashed for rows
            // already in the wanted state.
            return mState == current.State &&
                mRepIds.Contains(new RepId(current.Id, current.DeprecatedModuleId));
        }

        private readonly HashSet<RepId> mRepIds;
        private readonly byte mState;
    }

    internal class FindByRepositoryIdsAndStates : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryIdsAndStates(HashSet<RepId> repIds, params RepositoryState[] states):
            this(repIds, states.Select(t => (byte)t).ToHashSet())
        {
        }
        internal FindByRepositoryIdsAndStates(HashSet<RepId> repIds, HashSet<byte> states)
        {
            mRepIds = repIds;
            mStates = states;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // Builds a RepId from the row's two id fields for the set lookup. For example, a row
            // with Id 5 and module 0 matches only if the set holds a RepId equal to RepId(5, 0).
            return mStates.Contains(current.State)
                && mRepIds.Contains(new RepId(current.Id, current.DeprecatedModuleId));
        }

        private readonly HashSet<RepId> mRepIds;
        private readonly HashSet<byte> mStates;
    }

    internal class FindByRepositoryIdsAndAnyState : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryIdsAndAnyState(HashSet<RepId> repIds)
        {
            mRepIds = repIds;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // Only identity counts here: rows in any state match if their (Id, DeprecatedModuleId)
            // pair is in the set.
            return mRepIds.Contains(new RepId(current.Id, current.DeprecatedModuleId));
        }

        private readonly HashSet<RepId> mRepIds;
    }

    internal class FindByRepositoryGuidAndState : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryGuidAndState(
            Guid guid,
            RepositoryState state)
        {
            // Kept in the 16-byte ToByteArray form so that Matches can compare it directly with
            // the row's raw Guid bytes.
            mGuid = guid.ToByteArray();
            mState = (byte)state;
        }

        unsafe bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            if (current.State != mState)
                return false;

            // Pins the row's Guid buffer so a 16-byte span can be laid over it; the state check
            // above skips this work for rows in other states.
            fixed (byte* guidBytes = current.Guid)
            {
                return new ReadOnlySpan<byte>(mGuid).SequenceEqual(new ReadOnlySpan<byte>(guidBytes, 16));
            }
        }

        private readonly byte[] mGuid;
        private readonly byte mState;
    }

    internal class FindByRepositoryTypeAndState : IFindCondition<RepositoryRow>
    {
        internal FindByRepositoryTypeAndState(
            RepositoryType type,
            RepositoryState state)
        {
            mType = type;
            mState = (byte)state;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            if (current.State != mState)
                return false;

            //Any type is valid
            if ((byte)mType == 0)
                return true;

            // For example, with a non-zero type the row must share both that type byte and the
            // state byte, while type 0 tests only the state.
            return current.Type == (byte)mType;
        }

        private readonly RepositoryType mType;
        private readonly byte mState;

    }
}
