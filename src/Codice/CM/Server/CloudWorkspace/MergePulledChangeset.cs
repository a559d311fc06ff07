/*
 * Merges a pulled changeset into the current head of a repository's main branch on the server,
 * resolving conflicts automatically toward source or destination, or refusing them. Merge builds
 * one MergeSource and, up to three times, reloads the main head as destination and calls DoMerge;
 * only a CmMergeNeededException or a MERGE_TO_FOUND_CONFLICTS error causes another attempt.
 * DoMerge has SolveConflicts calculate the merge and fill the MergeSource's
 * PreviousSolvedConflicts list, directory conflicts first with recalculations, then file
 * conflicts. It then runs MergeTo in an explicit transaction that is committed or rolled back, and
 * runs after-triggers whose failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace Codice.CM.Server.CloudWorkspace
{
    internal static class MergePulledChangeset
    {
        /// <summary>
        /// Returns the id of the changeset MergeTo creates, or the unchanged head id when no merge
        /// is needed. If main moves under every attempt, three attempts are logged and then
        /// WORKBENCH_CHANGED_WHILE_UPDATING is thrown.
        /// </summary>
        internal static long Merge(
            uint orgId,
            RepId repId,
            long pulledCsetId,
            WorkbenchMergeResolution resolution,
            SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            // Built once and reused across attempts, because SolveConflicts gives it a fresh
            // solved-conflict list each time and only dstCsetId differs per attempt.
            MergeSource mergeSource = BuildMergeSource(
                orgId, repId, pulledCsetId);

            IServerItemHandler itemHandler = GetItemHandler();

            for (int attempt = 1; attempt <= MERGE_RETRY_ATTEMPTS; attempt++)
            {
                // Re-read on every attempt so each retry merges against the tip that moved, not
                // the head that caused the previous failure.
                mergeSource.dstCsetId = GetHeadCsetId(
                    orgId, repId, mergeSource.dstBrId);

                try
                {
                    return DoMerge(
                        orgId, mergeSource, resolution, user,
                        clientMachine, itemHandler, ct);
                }
                catch (CmException e)
                {
                    // Other errors propagate unchanged, including the Fail resolution's
                    // WORKBENCH_UPDATE_FOUND_CONFLICTS and cancellation.
                    if (!NeedsANewMerge(e))
                        throw;
                }

                mLog.InfoFormat(
                    "rep:{0} /main moved while merging cset {1}. Attempt {2} of {3}",
                    repId, pulledCsetId, attempt, MERGE_RETRY_ATTEMPTS);
            }

            throw new CmException(
                "WORKBENCH_CHANGED_WHILE_UPDATING",
                new object[] { mergeSource.repInfo.Name });
        }

        static long DoMerge(
            uint orgId,
            MergeSource mergeSource,
            WorkbenchMergeResolution resolution,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler,
            CancellationToken ct)
        {
            MergeResult solvedMerge = SolveConflicts(
                orgId, mergeSource, resolution, user,
                clientMachine, itemHandler, ct);

            // With no conflict tree, the current head is returned when the status says no merge is
            // needed. Any other status is reported as an error carrying that status.
            if (solvedMerge.ResultConflicts == null)
            {
                if (IsNotNeededMerge(solvedMerge.ResultStatus))
                    return mergeSource.dstCsetId;

                throw new CmException(
                    "WORKBENCH_UPDATE_CANNOT_MERGE",
                    new object[]
                    {
                        mergeSource.repInfo.Name,
                        solvedMerge.ResultStatus
                    });
            }

            // This is the last cancellation check. Once the transaction exists, the merge runs to
            // commit or rollback.
            ct.ThrowIfCancellationRequested();

            long mergeChangesetId;
            // An explicit transaction lets MergeTo and the commit share one id, so a failure in
            // either one rolls back both.
            Guid transactionId = TransactionManager.Get().Explicit.Create();

            try
            {
                // MergeTo applies the resolutions that SolveConflicts stored in
                // mergeSource.PreviousSolvedConflicts.
                mergeChangesetId = itemHandler.MergeTo(
                    orgId,
                    mergeSource,
                    String.Empty,
                    Guid.Empty,
                    transactionId,
                    user,
                    clientMachine).CreatedChangesetId;

                GetRepositoryHandler().RepCommitTransaction(
                    orgId, transactionId, user, clientMachine);
            }
            catch
            {
                // Rollback errors are logged and swallowed, so the rethrown exception is the
                // original one, which Merge inspects to decide whether to retry.
                TryRollbackTransaction(
                    orgId, transactionId, user, clientMachine);
                throw;
            }

            // Runs only after a successful commit. Trigger failures are logged, so the committed
            // changeset id is still returned.
            RunAfterTriggers(orgId, transactionId, user, clientMachine);

            return mergeChangesetId;
        }

        static void TryRollbackTransaction(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                GetRepositoryHandler().RepRollbackTransaction(
                    orgId, trId, user, clientMachine);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error rolling back the transaction {0}:{1}{2}{3}",
                    trId, e.Message, Environment.NewLine, e.StackTrace);
            }
        }

        static void RunAfterTriggers(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                GetTriggerHandler().ExecuteAfterTrigger(
                    orgId, trId, Constants.IMPLICIT_TRANSACTION,
                    user, clientMachine);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "Error running the after triggers of the merge. Error:{0}{1}{2}",
                    e.Message, Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Either status means the source is already merged into the destination, so no changeset
        /// is created.
        /// </summary>
        static bool IsNotNeededMerge(MergeResultStatus mergeResultStatus)
        {
            return mergeResultStatus == MergeResultStatus.MergeNotNeeded
                || mergeResultStatus == MergeResultStatus.MergeNotNeededAlreadyConnected;
        }

        /// <summary>
        /// These are the only conditions Merge treats as "destination changed, recalculate", and
        /// they trigger a new attempt.
        /// </summary>
        static bool NeedsANewMerge(CmException e)
        {
            return e is CmMergeNeededException
                || e.KeyMessage == "MERGE_TO_FOUND_CONFLICTS";
        }

        /// <summary>
        /// Calculates the merge and fills mergeSource.PreviousSolvedConflicts with automatic
        /// resolutions. Fail refuses any conflict instead of choosing sides.
        /// </summary>
        static MergeResult SolveConflicts(
            uint orgId,
            MergeSource mergeSource,
            WorkbenchMergeResolution resolution,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler,
            CancellationToken ct)
        {
            // Each call starts a new solved-conflict list, so resolutions from an attempt against
            // an older head are not reused.
            ct.ThrowIfCancellationRequested();

            MergeConflictArray autoSolvedConflicts = new MergeConflictArray();

            mergeSource.PreviousSolvedConflicts = autoSolvedConflicts;
            // StartingMerge is set only for this first calculation. It is cleared afterwards, so
            // later recalculations and MergeTo run without it.
            mergeSource.mergeOptions |= MergeOptions.StartingMerge;

            MergeResult mergeResult = itemHandler.CalculateMerge(
                orgId, mergeSource,
                Constants.IMPLICIT_TRANSACTION, user, clientMachine);

            mergeSource.mergeOptions &= ~MergeOptions.StartingMerge;

            if (mergeResult.ResultConflicts == null)
                return mergeResult;

            // A tree without conflicts is returned as is, and DoMerge goes on to MergeTo.
            if (!mergeResult.ResultConflicts.HasConflicts())
                return mergeResult;

            // Fail is checked only after conflicts are found, so a conflict-free merge still
            // succeeds under Fail.
            if (resolution == WorkbenchMergeResolution.Fail)
            {
                throw new CmException(
                    "WORKBENCH_UPDATE_FOUND_CONFLICTS",
                    new object[] { mergeSource.repInfo.Name });
            }

            if (mergeResult.ResultConflicts.WritableXlinkConflicts.Count > 0)
                throw new NotSupportedException("Writable xlinks are not supported");

            // Directory conflicts go first because resolving them can recalculate and replace the
            // tree. If the recalculated tree is null, the file pass is skipped.
            mergeResult = SolveDirectoryConflicts(
                orgId, mergeSource, resolution, mergeResult,
                autoSolvedConflicts, user, clientMachine, itemHandler, ct);

            if (mergeResult.ResultConflicts == null)
                return mergeResult;

            // File conflicts come from the final tree left after the directory recalculations.
            SolveFileConflicts(
                mergeResult.ResultConflicts, resolution, autoSolvedConflicts);

            return mergeResult;
        }

        static MergeResult SolveDirectoryConflicts(
            uint orgId,
            MergeSource mergeSource,
            WorkbenchMergeResolution resolution,
            MergeResult mergeResult,
            MergeConflictArray solvedConflicts,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler,
            CancellationToken ct)
        {
            Queue<DirectoryConflict> pendingConflicts = BuildPendingConflicts(
                mergeResult.ResultConflicts);

            // Counts consecutive resolutions whose recalculation failed. It resets whenever
            // progress is made.
            int iterations = 0;

            while (pendingConflicts.Count > 0)
            {
                ct.ThrowIfCancellationRequested();

                DirectoryConflict conflict = pendingConflicts.Dequeue();

                SolveDirectoryConflict(conflict, resolution, solvedConflicts);

                // A resolution that does not alter the merge result stays in solvedConflicts, and
                // the next conflict is handled without recalculating.
                if (!conflict.ResolutionChangesMergeResult())
                {
                    iterations = 0;
                    continue;
                }

                MergeResult newMergeResult;
                // The recalculation sees every resolution made so far through
                // mergeSource.PreviousSolvedConflicts.
                if (TryCalculateMerge(
                    orgId, mergeSource, user, clientMachine, itemHandler,
                    out newMergeResult))
                {
                    mergeResult = newMergeResult;
                    if (mergeResult.ResultConflicts == null)
                        return mergeResult;

                    if (mergeResult.ResultConflicts.WritableXlinkConflicts.Count > 0)
                        throw new NotSupportedException("Writable xlinks are not supported");

                    // The queue is rebuilt from the new tree, so conflicts still queued from the
                    // old tree are dropped.
                    pendingConflicts = BuildPendingConflicts(
                        mergeResult.ResultConflicts);
                    iterations = 0;
                    continue;
                }

                // SolveDirectoryConflict appends exactly one entry, so removing the last entry
                // undoes this failed resolution before the conflict is retried later.
                solvedConflicts.RemoveAt(solvedConflicts.Count - 1);
                pendingConflicts.Enqueue(conflict);
                iterations++;

                // This check stops the loop when every pending conflict has failed in a row.
                // Example: with A, B and C queued and all failing, iterations reaches 1, 2 and
                // then 3 >= 3, which throws. A single pending conflict throws after its first
                // failure.
                if (iterations >= pendingConflicts.Count)
                {
                    throw new CmException(
                        "WORKBENCH_UPDATE_CANNOT_SOLVE_CONFLICTS",
                        new object[] { mergeSource.repInfo.Name });
                }
            }

            return mergeResult;
        }

        /// <summary>
        /// Only CmConflictCannotBeResolvedException is mapped to false. Any other exception from
        /// CalculateMerge propagates.
        /// </summary>
        static bool TryCalculateMerge(
            uint orgId,
            MergeSource mergeSource,
            SEID user,
            string clientMachine,
            IServerItemHandler itemHandler,
            out MergeResult result)
        {
            try
            {
                result = itemHandler.CalculateMerge(
                    orgId, mergeSource,
                    Constants.IMPLICIT_TRANSACTION, user, clientMachine);
            }
            catch (CmConflictCannotBeResolvedException)
            {
                result = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each unsolved directory conflict is cast to DirectoryConflict, so another conflict type
        /// would fail with InvalidCastException.
        /// </summary>
        static Queue<DirectoryConflict> BuildPendingConflicts(
            MergeTreeResult conflicts)
        {
            List<MergeConflict> pendingConflicts =
                conflicts.GetUnsolvedDirectoryConflicts();

            Queue<DirectoryConflict> result =
                new Queue<DirectoryConflict>(pendingConflicts.Count);

            foreach (MergeConflict conflict in pendingConflicts)
                result.Enqueue((DirectoryConflict)conflict);

            return result;
        }

        /// <summary>
        /// Any resolution other than KeepSource keeps the destination. Fail never reaches this
        /// method because SolveConflicts throws first.
        /// </summary>
        static void SolveDirectoryConflict(
            DirectoryConflict conflict,
            WorkbenchMergeResolution resolution,
            MergeConflictArray solvedConflicts)
        {
            KeepSrcDstResolutionConflict cloudConflict =
                (KeepSrcDstResolutionConflict)conflict;

            if (resolution == WorkbenchMergeResolution.KeepSource)
                cloudConflict.KeepSource();
            else
                cloudConflict.KeepDestination();

            solvedConflicts.Add(cloudConflict);
        }

        /// <summary>
        /// Each file conflict is wrapped with its result revision taken from one side. For example,
        /// KeepSource takes Src.RevInfo and anything else takes Dst.RevInfo.
        /// </summary>
        static void SolveFileConflicts(
            MergeTreeResult conflicts,
            WorkbenchMergeResolution resolution,
            MergeConflictArray solvedConflicts)
        {
            foreach (FileConflict fileConflict in conflicts.FileConflicts)
            {
                IntermediateFileConflict solvedConflict =
                    new IntermediateFileConflict(fileConflict);

                solvedConflict.SetResultRevision(resolution ==
                    WorkbenchMergeResolution.KeepSource ?
                        fileConflict.Src.RevInfo :
                        fileConflict.Dst.RevInfo);

                solvedConflicts.Add(solvedConflict);
            }
        }

        /// <summary>
        /// The destination branch is the one identified by InternalGuids.MainBranch. dstCsetId is
        /// left unset here and is filled by Merge's loop before each attempt.
        /// </summary>
        static MergeSource BuildMergeSource(
            uint orgId, RepId repId, long pulledCsetId)
        {
            MergeSource mergeSource = new MergeSource();

            mergeSource.repInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfo(orgId, repId);
            mergeSource.srcCsetId = pulledCsetId;
            mergeSource.dstBrId = DataQueryFactory.Get().GetBranchInfoFromGuid(
                orgId, repId, InternalGuids.MainBranch,
                Constants.IMPLICIT_TRANSACTION).Id;

            mergeSource.mergeOptions = MergeOptions.Recursive
                | MergeOptions.Merge
                | MergeOptions.DontAllowMultipleHeads;

            return mergeSource;
        }

        /// <summary>
        /// The head is the last changeset on the branch, read outside any explicit transaction.
        /// </summary>
        static long GetHeadCsetId(uint orgId, RepId repId, long mainBranchId)
        {
            return DataQueryFactory.Get().GetLastChangesetOnBranch(
                orgId, repId, mainBranchId);
        }

        /// <summary>
        /// Each call looks the service up by name and casts it to the interface.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get()
                .FindExternalService("ItemHandler");
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get()
                .FindExternalService("RepositoryHandler");
        }

        static IServerTriggerHandler GetTriggerHandler()
        {
            return (IServerTriggerHandler)ServiceGarage.Get()
                .FindExternalService("TriggerHandler");
        }

        /// <summary>
        /// The number of merge attempts Merge makes before giving up.
        /// </summary>
        const int MERGE_RETRY_ATTEMPTS = 3;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("GitWorkspace");
    }
}
