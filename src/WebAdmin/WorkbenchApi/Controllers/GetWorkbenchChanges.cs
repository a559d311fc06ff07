/*
 * Computes the item differences between two changesets of a workbench repository and turns them
 * into a ChangesModel. Each of the three entry points picks the changeset pair in its own way: a
 * branch's parent changeset against the branch's changeset, two given changeset GUIDs, or the
 * stored sync changeset against the main branch's changeset. Each one resolves the organization id
 * first. Then, inside AuthenticatedCall.RunForOrganization, it resolves the pair into a
 * ChangesetsToDiff record and hands it to Diff. Diff asks the item handler for the diff and builds
 * the model with the two changeset GUIDs.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.CloudWorkspace;
using Codice.Utils;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkbenchApi.Controllers.Models;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class GetWorkbenchChanges
    {
        internal static ChangesModel ForBranch(
          string organization, RepId workbenchRepId, Guid branch, bool includeSyncExcludedItems, SEID user, PlasticMethodCall methodCall)
        {
            // The organization id is resolved before the authenticated call so the delegate can
            // capture it, and the other two entry points do the same.
            uint orgId =
              Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall, delegate
            {
                // The source is the changeset the branch was created from, and the destination is
                // the changeset stored in the branch's BranchInfo.
                ChangesetsToDiff csetsToDiff =
                      GetChangesetIdsFromBranch(orgId, workbenchRepId, branch);

                return Diff(orgId, workbenchRepId, csetsToDiff, includeSyncExcludedItems, user);
            });
        }

        internal static ChangesModel ForChangesets(
          string organization, RepId workbenchRepId, Guid srcCsetGuid, Guid dstCsetGuid, bool includeSyncExcludedItems, SEID user, PlasticMethodCall methodCall)
        {
            uint orgId =
              Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall, delegate
            {
                ChangesetsToDiff csetsToDiff =
                  GetChangesetIdsFromGuids(orgId, workbenchRepId, srcCsetGuid, dstCsetGuid);

                return Diff(orgId, workbenchRepId, csetsToDiff, includeSyncExcludedItems, user);
            });
        }

        internal static ChangesModel ForWorkbench(
          string organization, RepId workbenchRepId, bool includeSyncExcludedItems, SEID user, PlasticMethodCall methodCall)
        {
            uint orgId =
              Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall, delegate
            {
                // The diff runs from the workbench's stored sync changeset to the changeset
                // currently recorded for its main branch.
                ChangesetsToDiff csetsToDiff =
                  GetChangesetIdsFromWorkbench(orgId, workbenchRepId);

                return Diff(orgId, workbenchRepId, csetsToDiff, includeSyncExcludedItems, user);
            });
        }

        private static ChangesModel Diff(
            uint orgId,
            RepId workbenchRepId,
            ChangesetsToDiff csetsToDiff,
            bool includeSyncExcludedItems,
            SEID user)
        {
            // When sync-excluded items are wanted, null is passed in place of
            // SyncExcludedItems.Paths. Otherwise those paths go to the handler with the diff
            // request.
            DiffResult result = GetItemHandler().Diff(
                orgId,
                workbenchRepId,
                csetsToDiff.SrcCsetId,
                csetsToDiff.DstCsetId,
                DiffModifiers.None,
                includeSyncExcludedItems ? null : SyncExcludedItems.Paths,
                Guid.Empty,
                user,
                CmEnvironment.MachineName);

            // The handler only needs the numeric ids, so the GUIDs carried in the record are what
            // label source and destination in the model.
            return BuildChangesModel.Build(result.Diffs, csetsToDiff.SrcCsetGuid, csetsToDiff.DstCsetGuid);
        }

        private static ChangesetsToDiff GetChangesetIdsFromGuids(
            uint orgId, RepId workbenchRepId, Guid srcCsetGuid, Guid dstCsetGuid)
        {
            // Both GUIDs are fetched in one query, and the result is read by position: index 0 is
            // the source, index 1 the destination, and a null entry counts as a missing changeset.
            var changesets = DataQueryFactory.Get().GetChangesets(
                orgId, workbenchRepId, new List<Guid> { srcCsetGuid, dstCsetGuid });

            // The source is checked first, so if both changesets are missing only the source GUID
            // is reported in CHANGESET_DOESNTEXIST.
            if (changesets[0] == null)
                throw new CmException("CHANGESET_DOESNTEXIST", new object[] { srcCsetGuid });

            if (changesets[1] == null)
                throw new CmException("CHANGESET_DOESNTEXIST", new object[] { dstCsetGuid });

            return new(
                changesets[0].ChangesetId, changesets[1].ChangesetId, srcCsetGuid, dstCsetGuid);
        }

        private static ChangesetsToDiff GetChangesetIdsFromBranch(
            uint orgId, RepId workbenchRepId, Guid brGuid)
        {
            // A null BranchInfo means the GUID names no branch in this workbench, and the call
            // fails with BR_NOT_FOUND before the parent changeset is looked up.
            BranchInfo branchInfo = DataQueryFactory.Get().GetBranchInfoFromGuid(
                orgId, workbenchRepId, brGuid, Guid.Empty);

            if (branchInfo == null)
                throw new CmException("BR_NOT_FOUND", new object[] { brGuid });

            long parentCsetId = DataQueryFactory.Get().GetParentChangesetForBranch(
                orgId, workbenchRepId, brGuid).ChangesetId;

            return GetChangesetsToDiffFromCsetIds(
                orgId,
                workbenchRepId,
                parentCsetId,
                branchInfo.Changeset);
        }

        private static ChangesetsToDiff GetChangesetIdsFromWorkbench(uint orgId, RepId workbenchRepId)
        {
            BranchInfo branchInfo = DataQueryFactory.Get().GetBranchInfoFromGuid(
                orgId, workbenchRepId, InternalGuids.MainBranch, Guid.Empty);

            // With no stored sync changeset there is no starting point for the diff, so the call
            // fails with WORKSPACE_NOT_PROPERLY_LINKED.
            if (!WorkbenchSyncChangesetAttribute.TryGetCsetId(
                orgId, workbenchRepId, out long lastSyncedCsetId))
            {
                throw new CmException("WORKSPACE_NOT_PROPERLY_LINKED");
            }

            return GetChangesetsToDiffFromCsetIds(
                orgId,
                workbenchRepId,
                lastSyncedCsetId,
                branchInfo.Changeset);
        }

        private static ChangesetsToDiff GetChangesetsToDiffFromCsetIds(
            uint orgId, RepId workbenchRepId, long srcCsetId, long dstCsetId)
        {
            // Only changeset numbers are known here, so their GUIDs come from one query and are
            // matched by ChangesetId rather than by position. If both numbers are equal, both
            // lookups find the same entry.
            var changesetsInfo = DataQueryFactory.Get().FindChangesetsByNumber(
                orgId, workbenchRepId, new List<long> { srcCsetId, dstCsetId });

            return new(
                srcCsetId,
                dstCsetId,
                changesetsInfo.Find(c => c.ChangesetId == srcCsetId).GUID,
                changesetsInfo.Find(c => c.ChangesetId == dstCsetId).GUID);
        }

        /// <summary>
        /// The item handler is looked up by name in the ServiceGarage on every call rather than
        /// cached.
        /// </summary>
        private static IServerItemHandler GetItemHandler()
        {
            return ServiceGarage.Get().FindService<IServerItemHandler>("ItemHandler");
        }

        /// <summary>
        /// Holds the pair both as numeric ids, which the diff call takes, and as GUIDs, which the
        /// response model takes.
        /// </summary>
        private record ChangesetsToDiff(long SrcCsetId, long DstCsetId, Guid SrcCsetGuid, Guid DstCsetGuid);
    }
}
