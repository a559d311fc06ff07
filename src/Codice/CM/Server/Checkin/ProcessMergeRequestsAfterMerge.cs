/*
 * After a merge checkin, marks open merge requests from the merged source branches into the
 * destination branch as Merged, then may hide those source branches. IfNeeded drives the steps:
 * GetSourceBranchIds turns pending merge links into source branch ids, UpdateMergeRequestsAsMerged
 * sets each matching open request's status through the review handler and collects the branches
 * that had one, and HideBranchesIfConfigured hides those branches when organization settings call
 * for it. Any exception along the way is logged and swallowed, so this step cannot make the caller
 * fail.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.Settings;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Interfaces;
using Codice.CM.Data;

namespace Codice.CM.Server.Checkin
{
    internal static class ProcessMergeRequestsAfterMerge
    {
        internal static void IfNeeded(
            uint orgId,
            RepId repId,
            long dstBranchId,
            long mergeChangesetId,
            PendingMergeLink[] pendingMergeLinks,
            Guid trId,
            SEID user,
            string clientMachine,
            StoreOrganizationSettings storeOrganizationSettings)
        {
            // Catching everything here means an error in the lookups, the status edits or the
            // hiding is only logged.
            try
            {
                List<long> srcBranchIds = GetSourceBranchIds(
                    orgId,
                    repId,
                    dstBranchId,
                    pendingMergeLinks);

                // No plain merge links, or all of them came from the destination branch itself, so
                // there is nothing to update.
                if (srcBranchIds.Count == 0)
                    return;

                List<long> mergedRequestBranchIds;
                UpdateMergeRequestsAsMerged(
                    orgId,
                    repId,
                    srcBranchIds,
                    dstBranchId,
                    mergeChangesetId,
                    trId,
                    user,
                    clientMachine,
                    out mergedRequestBranchIds);

                // Only branches that had at least one open merge request get hidden; a branch
                // merged without a request stays visible.
                if (mergedRequestBranchIds.Count == 0)
                    return;

                HideBranchesIfConfigured(
                    orgId,
                    repId,
                    mergedRequestBranchIds,
                    trId,
                    user,
                    clientMachine,
                    storeOrganizationSettings);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Merge requests cannot be updated after the merge cs:{0}. Error:{1}{2}{3}",
                    mergeChangesetId, ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        static void UpdateMergeRequestsAsMerged(
            uint orgId,
            RepId repId,
            List<long> srcBranchIds,
            long dstBranchId,
            long mergeChangesetId,
            Guid trId,
            SEID user,
            string clientMachine,
            out List<long> mergedRequestBranchIds)
        {
            mergedRequestBranchIds = new List<long>(srcBranchIds.Count);

            // Looked up once and shared by every status edit in the loops below.
            IServerReviewHandler reviewHandler = (IServerReviewHandler)
                ServiceGarage.Get().FindExternalService("ReviewHandler");

            foreach (long srcBranchId in srcBranchIds)
            {
                List<long> mergeRequestIds = GetOpenMergeRequestsFor(
                    orgId,
                    repId,
                    srcBranchId,
                    dstBranchId);

                if (mergeRequestIds.Count == 0)
                    continue;

                // Each matching request records mergeChangesetId as the changeset that merged it.
                foreach (long mergeRequestId in mergeRequestIds)
                {
                    reviewHandler.EditMergeRequestStatus(
                        orgId,
                        repId,
                        mergeRequestId,
                        MergeRequestStatus.Merged,
                        mergeChangesetId,
                        trId,
                        user,
                        clientMachine);
                }

                // Added only after all its edits succeed; if an edit throws, the exception reaches
                // the catch in IfNeeded and no branch is hidden.
                mergedRequestBranchIds.Add(srcBranchId);
            }
        }

        internal static List<long> GetOpenMergeRequestsFor(
            uint orgId,
            RepId repId,
            long srcBranchId,
            long dstBranchId)
        {
            // The query takes a set of branch ids, so a one-element set is built for this single
            // branch.
            HashSet<long> srcBranchIds = new HashSet<long> { srcBranchId };

            List<ReviewInfo> reviewInfos = DataQueryFactory.Get().GetMergeRequestsByBranchIds(
                orgId,
                repId,
                srcBranchIds);

            List<long> openMergeRequestIds = new List<long>();

            foreach (ReviewInfo reviewInfo in reviewInfos)
            {
                // A source branch can have requests to other branches; with dstBranchId 3, a
                // request from the same branch into branch 7 is skipped.
                if (reviewInfo.MergeDestinationBranchId != dstBranchId)
                    continue;

                // Requests that are no longer Open are left untouched.
                if (reviewInfo.MergeRequestStatus != MergeRequestStatus.Open)
                    continue;

                openMergeRequestIds.Add(reviewInfo.Id);
            }

            return openMergeRequestIds;
        }

        static void HideBranchesIfConfigured(
            uint orgId,
            RepId repId,
            List<long> branchIds,
            Guid trId,
            SEID user,
            string clientMachine,
            StoreOrganizationSettings storeOrganizationSettings)
        {
            OrganizationSettings orgSettings = storeOrganizationSettings.Read(orgId);

            // Whether to hide is decided from the repository and the organization's merge request
            // settings; a false result leaves all branches visible.
            if (!CheckHideBranchAfterMergeSettings.ShouldHideBranchFor(
                    orgId,
                    repId,
                    RepositoryQueryFactory.Get(),
                    orgSettings.MergeRequest))
            {
                return;
            }

            IServerBranchHandler branchHandler = ServiceGarage.Get()
                .FindService<IServerBranchHandler>("BranchHandler");

            // All collected branches are hidden in a single call, under the same transaction id,
            // user and client machine as the status edits.
            branchHandler.HideBranches(orgId, repId, branchIds, trId, user, clientMachine);
        }

        static List<long> GetSourceBranchIds(
            uint orgId,
            RepId repId,
            long dstBranchId,
            PendingMergeLink[] pendingMergeLinks)
        {
            List<long> srcBranchIds = new List<long>();

            // A null array is handled the same way as an empty one.
            if (pendingMergeLinks == null || pendingMergeLinks.Length == 0)
                return srcBranchIds;

            foreach (PendingMergeLink pendingMergeLink in pendingMergeLinks)
            {
                // Links of any type other than Merge do not mark merge requests as merged.
                if (pendingMergeLink.MergeType != MergeType.Merge)
                    continue;

                // One query per link maps its source changeset to the branch it lives on.
                long branchId = DataQueryFactory.Get().GetBranchIdByChangesetId(
                    orgId,
                    repId,
                    pendingMergeLink.SourceChangesetId);

                // A source changeset that lies on the destination branch itself is not a source
                // branch for a merge request.
                if (branchId == dstBranchId)
                    continue;

                srcBranchIds.Add(branchId);
            }

            return srcBranchIds;
        }

        static readonly ILog mLog = LogManager.GetLogger("ProcessMergeRequestsAfterMerge");
    }
}
