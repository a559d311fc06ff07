/*
 * Runs the checks for a checkin without committing it. It verifies that the loaded changeset
 * exists and that the changed tree is intact. Unless skipped, it makes sure the branch has not
 * moved past the loaded changeset in a way that needs a merge. It then collects data and
 * consistency conflicts between the changed tree and the server tree and returns them as an array.
 * The elapsed time is logged.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Checkin
{
    internal static class TryCheckinOperation
    {
        /// <summary>
        /// The checks run in this order: changeset, tree integrity, server tree presence, merge
        /// needed, then conflicts. A merge need therefore stops the operation before any conflicts
        /// are collected.
        /// </summary>
        internal static CheckinException[] Run(
            uint orgId,
            RepId repId,
            long brId,
            ChangedNode changedTree,
            TreeNode serverTree,
            long loadedChangesetId,
            PendingMergeLink[] pendingMergeLinks,
            TryCheckinOptions options,
            Guid trId)
        {
            int ticks = Environment.TickCount;

            ExistingCsetChecker.CheckChangesetExists(
                orgId, repId, loadedChangesetId, "CS_NOT_FOUND");

            TreeExceptionManager.CheckTreeIntegrity(orgId, repId, changedTree);

            // A server tree is required only when there are changes to compare against it.
            if (changedTree != null)
            {
                CmAssert.CheckNull(serverTree,
                    "The tree loaded can't be null");
            }

            if (!options.HasFlag(TryCheckinOptions.SkipCheckMergeNeeded))
            {
                CheckMergeNeeded(
                    orgId, repId, brId, loadedChangesetId, pendingMergeLinks, trId);
            }

            CheckinException[] result = TreeExceptionManager
                .CheckSameDataAndConsistentParentException(
                    changedTree, serverTree,
                    loadedChangesetId, options.HasFlag(TryCheckinOptions.CheckChanged));

            mLogCi.InfoFormat("Try checkin : {0}ms", Environment.TickCount - ticks);

            return result;
        }

        /// <summary>
        /// Reads the last changeset on the branch and asks MergeNeededChecker whether the loaded
        /// changeset and the pending merge links cover it. If not, it throws the exception built
        /// from both changeset ids.
        /// </summary>
        static void CheckMergeNeeded(
            uint orgId,
            RepId repId,
            long brId,
            long loadedChangesetId,
            PendingMergeLink[] pendingMergeLinks,
            Guid trId)
        {
            long lastChangeset = DataQueryFactory.Get()
                .GetLastChangesetOnBranch(orgId, repId, brId);

            bool isMergeNeeded = MergeNeededChecker.IsMergeNeeded(
                orgId, repId, lastChangeset,
                loadedChangesetId, brId, pendingMergeLinks,
                MergeNeededChecker.DefaultConnectionsProvider);

            if (!isMergeNeeded)
                return;

            throw MergeNeededExceptionBuilder.BuildMergeNeededException(
                orgId,
                repId,
                loadedChangesetId,
                lastChangeset,
                trId);
        }

        static readonly ILog mLogCi = LogManager.GetLogger("Checkin");
    }
}
