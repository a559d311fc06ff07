/*
 * Two branch filters: one by name and one by last changeset. The name filter resolves the name
 * condition once against the repository's branch names file and keeps the offsets of matching
 * names. Per-row matching therefore compares offsets and never reads names. Build is the only way
 * to create it, because its constructor is private.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.DataQueries;
using Codice.CM.Common.Serialization;

namespace DatalayerFs.FindConditions
{
    internal class FindByBranchName : IFindCondition<BranchRow>
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> branchNameCondition,
            StorageFiles storageFiles)
        {
            HashSet<long> nameOffsets = NameReader.ReadOffsets(
                branchNameCondition,
                storageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            return new FindByBranchName(nameOffsets);
        }

        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mNameOffsets.Contains(current.NameOffset);
        }

        FindByBranchName(HashSet<long> nameOffsets)
        {
            mNameOffsets = nameOffsets;
        }

        HashSet<long> mNameOffsets;
    }

    internal class FindByBranchChangesetIdCondition : IFindCondition<BranchRow>
    {
        internal FindByBranchChangesetIdCondition(Func<int, bool> condition)
        {
            mCondition = condition;
        }

        /// <summary>
        /// The builder uses this class for the last-changeset field; each call passes the row's
        /// ChangesetId to the delegate.
        /// </summary>
        bool IFindCondition<BranchRow>.Matches(ref BranchRow current)
        {
            return mCondition(current.ChangesetId);
        }

        readonly Func<int, bool> mCondition;
    }
}
