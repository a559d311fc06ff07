/*
 * Finds the branches where an item changed, in two passes over repository files. Revisions whose
 * item id matches give changeset ids, those changesets give their branch ids, and the filter
 * matches rows by branch id.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal static class FindByBranchItem
    {
        internal static IFindCondition<BranchRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> itemCondition,
            StorageFiles storageFiles)
        {
            List<int> csetIds = FindChangesetsWithItemChanged(
                orgId, repId, itemCondition, storageFiles);

            HashSet<int> branchIds = FindBranchesForChangesets(
                orgId, repId, csetIds, storageFiles);

            return new FindByBranchIds(branchIds);
        }

        static List<int> FindChangesetsWithItemChanged(
            uint orgId,
            RepId repId,
            Func<int, bool> itemCondition,
            StorageFiles storageFiles)
        {
            List<RevisionRow> revisionRows = RevisionReader.Read(
                new FindByRevisionItemIdCondition(itemCondition),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            // One changeset id is added per matching revision, so an id repeats when several
            // revisions share a changeset.
            List<int> csetIds = new List<int>(revisionRows.Count);
            foreach (RevisionRow revisionRow in revisionRows)
                csetIds.Add(revisionRow.ChangesetId);

            return csetIds;
        }

        static HashSet<int> FindBranchesForChangesets(
            uint orgId,
            RepId repId,
            List<int> csetIds,
            StorageFiles storageFiles)
        {
            // The second pass reads the changeset file once for the whole id list. The set then
            // stores each branch once, however many of its changesets matched.
            List<ChangesetRow> csetRows = ChangesetReader.Read(
                new FindByChangesetIds(csetIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            HashSet<int> branchIds = new HashSet<int>();
            foreach (ChangesetRow csetRow in csetRows)
                branchIds.Add(csetRow.BranchId);

            return branchIds;
        }
    }
}
