/*
 * Adds a timeline comment saying merge rules were bypassed to merge requests that have been
 * merged. GetOpenMergeRequests finds the open requests from the merge source's branch to a
 * destination branch. Its id list fits the input of ForMergedRequests, which comments only on
 * requests whose status is Merged. Both methods log every exception instead of throwing it.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Data;
using Codice.CM.Server.Checkin;


namespace Codice.CM.Server.Merge
{
    internal static class ProcessMergeRulesBypassTimelineComments
    {
        internal static List<long> GetOpenMergeRequests(
            uint orgId,
            MergeSource source,
            long dstBranchId
        )
        {
            try
            {
                // The source is given as a changeset, so its branch is looked up first, because
                // the request query works on branch ids.
                long sourceBranchId = DataQueryFactory.Get().GetBranchIdByChangesetId(orgId, source.repInfo.Id, source.srcCsetId);

                return ProcessMergeRequestsAfterMerge.GetOpenMergeRequestsFor(
                    orgId,
                    source.repInfo.Id,
                    sourceBranchId,
                    dstBranchId);
            } 
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error getting the open merge requests of the merge-to. Error:{0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
                // Failure returns null rather than an empty list, so callers must check for null
                // before iterating.
                return null;
            }
        }

        internal static void ForMergedRequests(
            uint orgId,
            RepId repId,
            List<long> mergeRequestIds,
            Guid trId,
            SEID user
        )
        {
            try
            {
                // The time is read once before the loop, so every comment created in one call has
                // the same timestamp.
                DateTime now = SystemDateTime.GetDateTime();

                foreach (long id in mergeRequestIds)
                {
                    ReviewInfo reviewInfo = DataQueryFactory.Get().GetReviewInfo(orgId, repId, id);

                    // Ids with no review info, or whose request is not Merged, are skipped without
                    // a comment.
                    if (reviewInfo != null && reviewInfo.MergeRequestStatus == MergeRequestStatus.Merged)
                    {
                        long timelineCommentId =
                            SecurityManager.SecurityFactory.GetObjectCreator().CreateCodeReviewComment(
                                orgId,
                                repId,
                                id,
                                -1,
                                TimelineCommentSpec.BuildMergeRequestMergeRulesBypassedComment(),
                                CodeReviewCommentType.Timeline,
                                -1,
                                "-1",
                                -1,
                                now,
                                user,
                                trId);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so later ids get no comment. A null id list also
                // ends up here, because foreach throws on it.
                mLog.ErrorFormat("Error adding the merge rules bypassed timeline comments. Error:{0}{1}{2}",
                        ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("ProcessMergeRulesBypassTimelineComments");
    }
}
