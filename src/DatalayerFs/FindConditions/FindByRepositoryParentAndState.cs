/*
 * Holds predicates that pick repository rows by type, state, name offset and parent. Each class
 * stores its criteria once in readonly fields, converting enum inputs to the byte codes that
 * RepositoryRow stores. Its explicit Matches implementation compares a row passed by ref against
 * those criteria without changing the row. The set-based variants test membership in a HashSet, so
 * duplicate inputs collapse and an empty set matches no row. Sets handed in directly are stored by
 * reference, not copied.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Matches rows whose state is in one set and whose type is in another. If the type set
    /// contains the byte 0, every type passes the type test, so only the state decides.
    /// </summary>
    internal class FindByRepositoryTypesAndStates : IFindCondition<RepositoryRow>
    {
        private readonly HashSet<byte> mTypes;
        private readonly HashSet<byte> mStates;

        /// <summary>
        /// Casts each enum value to its byte code and collects them into a set, so duplicates
        /// collapse: two equal types give a one-element set.
        /// </summary>
        internal FindByRepositoryTypesAndStates(
            IEnumerable<RepositoryType> types,
            IEnumerable<RepositoryState> states)
            : this(
                types.Select(t => (byte)t).ToHashSet(),
                states.Select(s => (byte)s).ToHashSet())
        {
        }

        /// <summary>
        /// The sets are kept as given, so a caller that changes them later also changes what
        /// matches.
        /// </summary>
        internal FindByRepositoryTypesAndStates(
            HashSet<byte> types,
            HashSet<byte> states)
        {
            mTypes = types;
            mStates = states;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // State is tested first, and the type set is only consulted when the state passes.
            // Example: with types {0} and states {s}, a row in state s matches whatever its type.
            return mStates.Contains(current.State)
                && (mTypes.Contains(current.Type) || mTypes.Contains((byte)0));
        }
    }

    /// <summary>
    /// Exact match: the name offset, the state, the parent id and the parent module id must all be
    /// equal.
    /// </summary>
    internal class FindByRepositoryNameOffsetParentAndState : IFindCondition<RepositoryRow>
    {
        private readonly uint mNameOffset;
        private readonly uint mParentId;
        private readonly uint mParentModuleId;
        private readonly byte mState;

        internal FindByRepositoryNameOffsetParentAndState(
            uint nameOffset,
            uint parentId,
            uint parentModuleId,
            RepositoryState state)
        {
            mNameOffset = nameOffset;
            mParentId = parentId;
            mParentModuleId = parentModuleId;
            // Stored as the byte code so it can be compared directly with the row's State byte.
            mState = (byte)state;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            return current.NameOffset == mNameOffset
                && current.State == mState
                && current.ParentId == mParentId
                && current.ParentDeprecatedModuleId == mParentModuleId;
        }
    }

    /// <summary>
    /// Like the single-state variant, but any state in a set is accepted. Calling the params
    /// overload with no states builds an empty set, and then nothing matches.
    /// </summary>
    internal class FindByRepositoryNameOffsetParentAndStates : IFindCondition<RepositoryRow>
    {
        private readonly uint mNameOffset;
        private readonly uint mParentId;
        private readonly uint mParentModuleId;
        private readonly HashSet<byte> mStates;

        internal FindByRepositoryNameOffsetParentAndStates(
            uint nameOffset,
            uint parentId,
            uint parentModuleId,
            params RepositoryState[] states)
            : this(
                nameOffset,
                parentId,
                parentModuleId,
                states.Select(s => (byte)s).ToHashSet())
        {
        }

        internal FindByRepositoryNameOffsetParentAndStates(
            uint nameOffset,
            uint parentId,
            uint parentModuleId,
            HashSet<byte> states)
        {
            mNameOffset = nameOffset;
            mParentId = parentId;
            mParentModuleId = parentModuleId;
            mStates = states;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            return current.NameOffset == mNameOffset
                && current.ParentId == mParentId
                && current.ParentDeprecatedModuleId == mParentModuleId
                && mStates.Contains(current.State);
        }
    }

    /// <summary>
    /// Matches rows under one parent, given as an id and module id pair, in one state. The name is
    /// not considered.
    /// </summary>
    internal class FindByRepositoryParentIdAndState : IFindCondition<RepositoryRow>
    {
        private readonly uint mParentId;
        private readonly uint mParentModuleId;
        private readonly byte mState;

        internal FindByRepositoryParentIdAndState(
            uint parentId,
            uint parentModuleId,
            RepositoryState state)
        {
            mParentId = parentId;
            mParentModuleId = parentModuleId;
            mState = (byte)state;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            return current.ParentId == mParentId
                && current.ParentDeprecatedModuleId == mParentModuleId
                && current.State == mState;
        }
    }

    /// <summary>
    /// Matches rows in one state whose parent pair is any of a set of RepId values.
    /// </summary>
    internal class FindByRepositoryParentIdsAndState : IFindCondition<RepositoryRow>
    {
        private readonly HashSet<RepId> mParentIds;
        private readonly byte mState;

        internal FindByRepositoryParentIdsAndState(
            HashSet<RepId> parentRepIds,
            RepositoryState state)
        {
            mParentIds = parentRepIds;
            mState = (byte)state;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // The row's ParentId and ParentDeprecatedModuleId are wrapped in a new RepId so the
            // pair can be looked up in the set, which relies on RepId equality.
            return mState == current.State
                && mParentIds.Contains(
                    new RepId(current.ParentId, current.ParentDeprecatedModuleId));
        }
    }

    /// <summary>
    /// Set-based version of the previous condition, for both the parents and the states.
    /// </summary>
    internal class FindByRepositoryParentIdsAndStates : IFindCondition<RepositoryRow>
    {
        private readonly HashSet<RepId> mParentIds;
        private readonly HashSet<byte> mStates;

        internal FindByRepositoryParentIdsAndStates(
            HashSet<RepId> parentRepIds,
            HashSet<byte> states)
        {
            mParentIds = parentRepIds;
            mStates = states;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // Both tests must pass, and the parent lookup is skipped when the state is not in the
            // set.
            return mStates.Contains(current.State)
                && mParentIds.Contains(
                    new RepId(current.ParentId, current.ParentDeprecatedModuleId));
        }
    }
}
