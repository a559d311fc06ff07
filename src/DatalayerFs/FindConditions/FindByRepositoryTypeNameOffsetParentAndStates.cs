/*
 * Filters repository rows the same way as the parent-and-state filter, adding type and name offset
 * checks; a row matches only if all five checks hold.
 */
using System.Collections.Generic;
using System.Linq;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    class FindByRepositoryTypeNameOffsetParentAndStates : IFindCondition<RepositoryRow>
    {
        /// <summary>
        /// Casts each RepositoryState to its byte value and collects them into a set, so repeated
        /// states collapse into one; calling with no states gives an empty set that matches no row.
        /// </summary>
        internal FindByRepositoryTypeNameOffsetParentAndStates(
            byte type,
            uint nameOffset,
            uint parentId,
            uint parentModuleId,
            params RepositoryState[] states) : this(
                type,
                nameOffset,
                parentId,
                parentModuleId,
                states.Select(
                    s => (byte)s).ToHashSet())
        {
        }

        internal FindByRepositoryTypeNameOffsetParentAndStates(
            byte type,
            uint nameOffset,
            uint parentId,
            uint parentModuleId,
            HashSet<byte> states)
        {
            mType = type;
            mNameOffset = nameOffset;
            mParentId = parentId;
            mParentModuleId = parentModuleId;
            mStates = states;
        }

        bool IFindCondition<RepositoryRow>.Matches(ref RepositoryRow current)
        {
            // The checks are joined with short-circuit &&, so the set lookup runs only after all
            // four equality tests pass.
            return
                current.Type == mType &&
                current.NameOffset == mNameOffset &&
                current.ParentId == mParentId &&
                current.ParentDeprecatedModuleId == mParentModuleId &&
                mStates.Contains(current.State);
        }

        readonly byte mType;
        readonly uint mNameOffset;
        readonly uint mParentId;
        readonly uint mParentModuleId;
        readonly HashSet<byte> mStates;
    }
}
