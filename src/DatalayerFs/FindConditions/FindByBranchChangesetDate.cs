/*
 * Builds a branch filter from a condition on changeset dates. It reads the repository's changeset
 * file once, keeping the changesets whose date matches, and the filter matches branches that own
 * at least one of them.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByBranchChangesetDate
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<long, bool> csetDateCondition,
            StorageFiles storageFiles)
        {
            IList<ChangesetRow> csetRows = ChangesetReader.Read(
                new FindByChangesetDateCondition(csetDateCondition),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            return new FindByBranchIds(
                GetBranchIds(csetRows));
        }

        private static HashSet<int> GetBranchIds(
            IList<ChangesetRow> csets)
        {
            // The set stores each branch once, even if it has several matching changesets; with no
            // match it stays empty and no branch passes.
            HashSet<int> branchIds = new HashSet<int>();

            foreach (ChangesetRow cset in csets)
            {
                branchIds.Add(cset.BranchId);
            }

            return branchIds;
        }
    }
}
