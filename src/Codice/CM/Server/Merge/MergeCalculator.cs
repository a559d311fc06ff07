/*
 * Computes a server-side merge in three stages. It first checks whether the pending merge links
 * already cover the request. It then classifies the candidate and finds common ancestors through
 * CalculateConnections. Finally it runs a weight or recursive MergeResolver to fill the conflict
 * result. The MergeSource is shared mutable state: loading connections can replace dstCsetId with
 * a virtual changeset id, and subtractive classification swaps srcCsetId with the ancestor, so
 * Calculate restores or swaps these back before returning. After resolving, discarded-change
 * warnings on smart-locked files are moved into the modified-on-source conflicts.
 */
using Codice.CM.Common;
using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using System.Collections.Generic;
using System.Linq;

namespace Codice.CM.Server.Merge
{
    internal static class MergeCalculator
    {
        /// <summary>
        /// Convenience overload that passes null for both the tree provider and the tree revision
        /// provider.
        /// </summary>
        internal static CalculateMergeResult Calculate(
            uint orgId,
            MergeSource mergeSource,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            return Calculate(orgId, mergeSource, trId, user, clientMachine, null, null);
        }

        internal static CalculateMergeResult Calculate(
            uint orgId,
            MergeSource mergeSource,
            System.Guid trId,
            SEID user,
            string clientMachine,
            MergeResolver.ITreeProvider treeProvider,
            ITreeRevisionProvider treeRevProvider)
        {
            MergeType mergeType = MergeTypeTranslator.GetMergeType(mergeSource);

            var calcMergeResult = new CalculateMergeResult();

            // A pending link with the same source, merge type and base changeset means the
            // uncommitted merge already covers this request, so no classification is run.
            if (IsMergeSourceInPendingMergeLinks(mergeSource))
            {
                calcMergeResult.Result = BuildAlreadyMergedResult(mergeType);
                return calcMergeResult;
            }

            // Saved because building the connections for pending merges can replace
            // mergeSource.dstCsetId with a virtual local changeset id during classification.
            long originalDstCsetId = mergeSource.dstCsetId;

            CalculateConnections calcConn = GetCalculateConnections(orgId, mergeSource);

            calcMergeResult.Result = ClassifyMerges(mergeType, mergeSource, calcConn, trId);

            // Restored before the error and option checks below, so error messages and
            // ContainsDstChanges see the real destination changeset rather than the virtual one.
            mergeSource.dstCsetId = originalDstCsetId;

            if (calcMergeResult.Result.ResultStatus ==
                MergeResultStatus.AncestorNotFound)
                throw new CmException(
                    "NO_COMMON_ANCESTOR",
                    mergeSource.srcCsetId,
                    mergeSource.dstCsetId,
                    mergeSource.repInfo.Name);

            // If merge was not ready, just exit
            if (calcMergeResult.Result.ResultStatus != MergeResultStatus.AncestorCalculated)
                return calcMergeResult;

            // Even when only the ancestor is requested, the subtractive swap is undone so the
            // caller gets the real source and ancestor.
            if (MergeOptionsChecker.IsOptionSet(mergeSource.mergeOptions,
                 MergeOptions.GetOnlyCommonAncestor))
            {
                if (IsSubstractiveMerge(mergeType))
                    SwapAncestorAndSource(mergeSource, calcMergeResult);
                return calcMergeResult;
            }

            // With EnsureNoDstChanges the merge is refused unless the only common ancestor is the
            // destination changeset itself.
            if (MergeOptionsChecker.IsOptionSet(mergeSource.mergeOptions,
                    MergeOptions.EnsureNoDstChanges) &&
                ContainsDstChanges(calcMergeResult.Result.AncestorCsetIds,
                    mergeSource.dstCsetId))
            {
                throw new CmException(
                    "MERGE_DST_CHANGES_NOT_ALLOWED",
                    mergeSource.srcCsetId,
                    mergeSource.dstCsetId,
                    mergeSource.repInfo.Name);
            }

            MergeResolver mergeResolver = BuildMergeResolver(
                orgId,
                mergeSource,
                calcConn,
                treeProvider,
                treeRevProvider);

            mergeResolver.CalculateMerge(
                orgId,
                mergeSource,
                calcMergeResult,
                trId,
                user,
                clientMachine);

            // warnings from Warning filter, to promote to Modified on source
            if (!MergeOptionsChecker.IsOptionSet(mergeSource.mergeOptions, MergeOptions.UseSecuredTrees)
                && MergeOptionsChecker.IsOptionSet(mergeSource.mergeOptions, MergeOptions.Merge))
            {
                // Only reached for a Merge without UseSecuredTrees. The helper returns null when
                // there are no warnings or no smart locks, hence the null check below.
                var discardedChangedWarnings = GetDiscardedChangedWarningsWithLock(orgId,
                    mergeSource.repInfo.Id,
                    calcMergeResult.Result.ResultConflicts.DiscardedChangedsWarnings,
                    LockManagerFactory.GetLockManager());

                if (discardedChangedWarnings != null && discardedChangedWarnings.Count > 0)
                    PromoteWarningsToModifiedOnSource(discardedChangedWarnings, calcMergeResult.Result.ResultConflicts);
            }

            // Since the swap of mergeInfo.srcCsetId - AncestorCsetId (and we need this for optimizations)
            if (IsSubstractiveMerge(mergeType))
                SwapAncestorAndSource(mergeSource, calcMergeResult);

            return calcMergeResult;
        }

        /// <summary>
        /// Matches on source changeset, merge type and base changeset. A null source, a null link
        /// collection or a null link never match. Example: a pending link {source 12, Merge, base
        /// 8} matches a new Merge request with srcCsetId 12 and ancestorCsetId 8, but not one with
        /// ancestorCsetId 9.
        /// </summary>
        internal static bool IsMergeSourceInPendingMergeLinks(MergeSource mergeSource)
        {
            if (mergeSource == null)
                return false;

            if (mergeSource.pendingMergeLinks == null)
                return false;

            MergeType mergeType = MergeTypeTranslator.GetMergeType(mergeSource);
            foreach (PendingMergeLink link in mergeSource.pendingMergeLinks.Data)
            {
                if (link == null)
                    continue;

                if (link.SourceChangesetId != mergeSource.srcCsetId)
                    continue;

                if (link.MergeType != mergeType)
                    continue;

                if (link.BaseChangesetId != mergeSource.ancestorCsetId)
                    continue;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false only when exactly one ancestor exists and it is the destination itself.
        /// Example: ancestors {42} with dst 42 give false. Ancestors {42} with dst 50, {40, 41}, or
        /// an empty array all give true.
        /// </summary>
        static bool ContainsDstChanges(
            long[] ancestorCsetIds,
            long dstCsetId)
        {
            if (ancestorCsetIds.Length != 1)
                return true;

            return ancestorCsetIds[0] != dstCsetId;
        }

        /// <summary>
        /// The connection provider and the strategy both come from the same MergeSource, and the
        /// provider can later rewrite that source's dstCsetId.
        /// </summary>
        internal static CalculateConnections GetCalculateConnections(
            uint orgId,
            MergeSource mergeSource)
        {
            MergeConnectionsProvider connProvider = new MergeConnectionsProvider(
                orgId, mergeSource, new DataQueryConnectionsProvider());

            return new CalculateConnections(
                GetStrategy(mergeSource.mergeOptions), connProvider);
        }

        /// <summary>
        /// The Weight option selects WeightMergeResolver, which gets only the tree providers.
        /// Otherwise RecursiveMergeResolver also receives the connections and the repository's
        /// hashing algorithm.
        /// </summary>
        static MergeResolver BuildMergeResolver(
            uint orgId,
            MergeSource mergeSource,
            CalculateConnections calcConn,
            MergeResolver.ITreeProvider treeProvider,
            ITreeRevisionProvider treeRevProvider)
        {
            if (GetStrategy(mergeSource.mergeOptions) == MergeStrategy.Weight)
            {
                return new WeightMergeResolver(
                    treeProvider, treeRevProvider);
            }

            return new RecursiveMergeResolver(
                calcConn,
                GetRepositoryHashingAlgorithm.Get(orgId, mergeSource.repInfo.Id),
                treeProvider,
                treeRevProvider);
        }

        /// <summary>
        /// Subtractive merges report AlreadySubtracted; every other type reports
        /// MergeNotNeededAlreadyConnected.
        /// </summary>
        static MergeResult BuildAlreadyMergedResult(MergeType mergeType)
        {
            MergeResult result = new MergeResult();
            result.ResultStatus = IsSubstractiveMerge(mergeType) ?
                MergeResultStatus.AlreadySubtracted : MergeResultStatus.MergeNotNeededAlreadyConnected;
            return result;
        }

        static bool IsSubstractiveMerge(MergeType mergeType)
        {
            return (mergeType == MergeType.CherrypickSubtractive) ||
                   (mergeType == MergeType.IntervalCherrypickSubtractive);
        }

        static MergeStrategy GetStrategy(MergeOptions mergeOptions)
        {
            if (MergeOptionsChecker.IsOptionSet(mergeOptions, MergeOptions.Weight))
                return MergeStrategy.Weight;
            return MergeStrategy.Recursive;
        }

        static MergeResult ClassifyMerges(
            MergeType mergeType,
            MergeSource mergeSource,
            CalculateConnections calcConn,
            System.Guid trId)
        {
            MergeClassifier mergeClassifier = new MergeClassifier(mergeType, calcConn);
            return mergeClassifier.Classify(mergeSource, trId);
        }

        /// <summary>
        /// Exchanges srcCsetId with the first ancestor and leaves AncestorCsetIds as a one-element
        /// array holding the old source. Example: after subtractive classification of cset 10 with
        /// ancestor 9, srcCsetId is 9 and AncestorCsetIds is {10}. This call restores srcCsetId to
        /// 10 and AncestorCsetIds to {9}.
        /// </summary>
        static void SwapAncestorAndSource(
            MergeSource mergeSource,
            CalculateMergeResult result)
        {
            long srcCsetId = mergeSource.srcCsetId;
            mergeSource.srcCsetId = result.Result.AncestorCsetIds[0];
            result.Result.AncestorCsetIds = new long[] { srcCsetId };
        }

        /// <summary>
        /// Keeps only file changes whose item id is held by a smart lock in the repository,
        /// excluding directories, xlinks and changes that only alter file-system protection.
        /// Returns null rather than an empty list when there are no warnings or no locks.
        /// </summary>
        private static List<DiffChanged> GetDiscardedChangedWarningsWithLock(
            uint orgId,
            RepId repId,
            List<DiffChanged> discardedChanges,
            LockItemsManager lockItemsManager)
        {
            if (discardedChanges == null || discardedChanges.Count == 0)
                return null;

            List<SmartLockItem> lockList = lockItemsManager.ListSmartLocks(orgId, repId);
            if (lockList == null || lockList.Count == 0)
                return null;

            List<DiffChanged> result = new List<DiffChanged>();

            HashSet<long> lockedItemIds = lockList.Select(l => l.ItemId).ToHashSet();

            foreach (DiffChanged change in discardedChanges)
            {
                if (change.IsDirectory)
                    continue;

                if (change is DiffXlinkChanged)
                    continue;

                if (change.OnlyChangedItemFsProtection)
                    continue;

                if (!lockedItemIds.Contains((long)change.ItemId))
                    continue;

                result.Add(change);
            }

            return result;
        }

        /// <summary>
        /// Removes every warning whose item id is being promoted from DiscardedChangedsWarnings.
        /// Then adds each promoted change to FilesModifiedOnSource as a FileConflict with a null
        /// second argument.
        /// </summary>
        private static void PromoteWarningsToModifiedOnSource(
            List<DiffChanged> warningsToPromote,
            MergeTreeResult result)
        {
            HashSet<object> targetItemIds = warningsToPromote.Select(l => l.ItemId).ToHashSet();
            result.DiscardedChangedsWarnings.RemoveAll(d => targetItemIds.Contains(d.ItemId));

            foreach(DiffChanged change in warningsToPromote)
                result.FilesModifiedOnSource.Add(new FileConflict(change, null));
        }

        /// <summary>
        /// Supplies MergeConnectionsProvider with stored merge connections and changeset parents,
        /// read through the data query layer.
        /// </summary>
        class DataQueryConnectionsProvider :
            MergeConnectionsProvider.IStoredConnectionsProvider
        {
            public MergeConnectionsData GetMergeConnections(
                uint orgId,
                RepId repId,
                MergeOptions options)
            {
                Codice.CM.Data.IDataQuery dq = DataQueryFactory.Get();
                return dq.GetMergeConnections(orgId, repId, options);
            }

            /// <summary>
            /// Returns -1 when the changeset number is not found in the repository.
            /// </summary>
            public long GetParentCsetId(
                uint orgId,
                RepId repId,
                long csetId,
                System.Guid trId)
            {
                Codice.CM.Data.IDataQuery dq = DataQueryFactory.Get();
                ChangesetInfo cset = dq.FindChangesetByNumber(orgId, repId, csetId, trId);
                if (cset != null)
                    return cset.ParentId;
                return -1;
            }
        }
    }
}
