/*
 * Computes the differences between two changesets of a repository and turns each one into a
 * ClientDiff tied to a mount point. Changed xlinks are expanded recursively into the diffs of the
 * linked repository, so nested links add their entries right after the link entry. It can also
 * produce a "clean" branch diff. It queries the merges whose destination is the branch, diffs each
 * destination changeset against its parent, and drops from the branch diff every entry that
 * matches a change brought in by one of those merges. That cleaning first builds two pieces of
 * shared state, a DifferencesFinder index and a mount-to-branch map, and then reuses them for
 * every merge changeset, while reporting progress through ProgressStatus and raw messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.Client.BaseCommands.Diff;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.Client.Common.Xlinks;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class DiffChangesetCmdImpl : CmdImpl
    {
        /// <summary>
        /// These keys go into the object arrays passed to NotifyRawMessage so a listener can tell
        /// which clean-diff stage a message belongs to; the calculating-merges message puts a false
        /// flag before its key.
        /// </summary>
        private const string CLEAN_CALCULATE_MERGES_KEY = "CALCULATING_MERGES";
        private const string CLEAN_TOTAL_MERGES_KEY = "START_SKIP_CSETS";
        private const string CLEAN_PROCESS_CSET_KEY = "PROCESSING_CSET";
        private const string CLEAN_FINISH = "CLEAN_FINISH";

        /// <summary>
        /// Used only to log failures while expanding an xlink diff; those failures are swallowed,
        /// not rethrown.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("Diff");

        public DiffChangesetCmdImpl(ICmdNotifier notifier) : base(notifier)
        {
        }

        /// <summary>
        /// Uses the default connection as the item handler provider.
        /// </summary>
        public List<ClientDiff> Diff(RepositoryInfo repInfo, long src, long dst, DiffModifiers options)
        {
            return Diff(repInfo, src, dst, options, CmConnection.Get());
        }

        /// <summary>
        /// Extended merge info is only kept when src is either dst's direct parent or the base
        /// changeset of dst's branch; for any other pair the flag is dropped before the server
        /// diff.
        /// </summary>
        public List<ClientDiff> Diff(RepositoryInfo repInfo, long src, long dst, DiffModifiers options, IItemHandlerProvider itemHandlerProvider)
        {
            if (IsExtendedMergeDiff(options))
            {
                if (!IsBranchOrChangesetDiff(repInfo, itemHandlerProvider, src, dst))
                {
                    // XOR clears the flag here only because IsExtendedMergeDiff has just confirmed
                    // it is set; on an unset flag XOR would turn it on.
                    options = FilterExtendedMergeOption(options);
                }
            }

            return DiffWithKeepMountRelativePathOption(
                    MountPointWithPath.BuildNotLoadedRootMountPoint(repInfo),
                    repInfo,
                    itemHandlerProvider,
                    src,
                    dst,
                    options,
                    false);
        }

        /// <summary>
        /// Convenience overload that wraps the repository in an unloaded root mount and uses the
        /// default connection.
        /// </summary>
        public List<ClientDiff> GetBranchWithoutMergeDifferences(
            RepositoryInfo repInfo,
            BranchInfo brInfo,
            List<ClientDiff> diffs,
            ProgressStatus progress)
        {
            return GetBranchWithoutMergeDifferences(
                MountPointWithPath.BuildNotLoadedRootMountPoint(repInfo), brInfo,
                diffs,
                progress,
                CmConnection.Get());
        }

        /// <summary>
        /// Returns a list without the entries of diffs that merges into brInfo already brought in,
        /// returns null when progress is cancelled, and returns the very same diffs instance when
        /// the branch has no qualifying merges.
        /// </summary>
        public List<ClientDiff> GetBranchWithoutMergeDifferences(
            MountPointWithPath mount,
            BranchInfo brInfo,
            List<ClientDiff> diffs,
            ProgressStatus progress,
            IItemHandlerProvider itemHandlerProvider)
        {
            NotifyCalculatingMerges(mount, brInfo, progress);

            IList<ChangesetInfo> mergesToBranchDstChangesets = GetMergesToBranchDstChangesets(
                mount, brInfo, itemHandlerProvider);

            // Null rather than an empty list is how cancellation is signalled, so callers can tell
            // "cancelled" from "nothing left".
            if (IsCancelled(progress))
                return null;

            // A null result means the query found no merge links; an empty list means every merge
            // source was on the branch itself.
            if (mergesToBranchDstChangesets == null || mergesToBranchDstChangesets.Count == 0)
            {
                NotifyCompleteProgress(progress);
                return diffs;
            }

            // Total work is the number of distinct destination changesets, so each loop pass below
            // advances progress by exactly one unit.
            NotifyTotalProgress(mergesToBranchDstChangesets.Count, progress);

            // Maps each mount id to the branch its changes are made on: the root mount to brInfo,
            // and writable xlink mounts to the branch of their linked changeset.
            var brIdByMountPoint = new Dictionary<MountPointId, long>();
            DifferencesFinder diffFinder = new DifferencesFinder();
            FillBranchDifferencesInfo(
                mount, brInfo, diffs, brIdByMountPoint, diffFinder, itemHandlerProvider);

            // Removals happen on this copy so the caller's diffs list keeps all its entries.
            List<ClientDiff> cleanDiffs = new List<ClientDiff>(diffs);

            foreach (var csInfo in mergesToBranchDstChangesets)
            {
                // Cancellation is checked before and after each changeset, and also inside
                // FilterChangesetDifferences, which returns silently when it sees it.
                if (IsCancelled(progress))
                    return null;

                FilterChangesetDifferences(
                    mount, 
                    brIdByMountPoint,
                    diffFinder, 
                    csInfo, 
                    cleanDiffs, 
                    progress);

                if (IsCancelled(progress))
                    return null;

                NotifyProgressChangeset(mount, csInfo, progress);
            }

            NotifyCompleteProgress(progress);

            return cleanDiffs;
        }

        /// <summary>
        /// Paths of diffs in a non-root mount get the mount path prepended, since
        /// bKeepMountRelativePath is false.
        /// </summary>
        public List<ClientDiff> Diff(
            MountPointWithPath mount,
            long src,
            long dst,
            DiffModifiers options)
        {
            return DiffWithKeepMountRelativePathOption(
                mount, src, dst, options, false);
        }

        /// <summary>
        /// With bKeepMountRelativePath true, diff paths stay relative to the mount; with false they
        /// are prefixed by the mount path unless the mount is the root.
        /// </summary>
        public List<ClientDiff> DiffWithKeepMountRelativePathOption(
            MountPointWithPath mount,
            long src,
            long dst,
            DiffModifiers options,
            bool bKeepMountRelativePath)
        {
            return DiffWithKeepMountRelativePathOption(
                mount, CmConnection.Get(), src, dst, options, bKeepMountRelativePath);
        }

        List<ClientDiff> DiffWithKeepMountRelativePathOption(
            MountPointWithPath mount,
            IItemHandlerProvider itemHandlerProvider,
            long src,
            long dst,
            DiffModifiers options,
            bool bKeepMountRelativePath)
        {
            // The repository is resolved from the mount's spec, so an xlink mount is diffed
            // against its own linked repository and server.
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec);

            return DiffWithKeepMountRelativePathOption(
                mount, repInfo, itemHandlerProvider, src, dst, options, bKeepMountRelativePath);
        }

        List<ClientDiff> DiffWithKeepMountRelativePathOption(
            MountPointWithPath mount,
            RepositoryInfo repInfo,
            IItemHandlerProvider itemHandlerProvider,
            long src,
            long dst,
            DiffModifiers options,
            bool bKeepMountRelativePath)
        {
            // The server computes the raw diff; the overloads above only choose the mount,
            // repository and handler.
            DiffResult diffResult = itemHandlerProvider.GetItemHandler(repInfo.Server).Diff(
                repInfo.Id, src, dst, options);

            return GetClientDiffs(
                mount, repInfo, src, dst, diffResult, options,
                bKeepMountRelativePath, itemHandlerProvider);
        }

        /// <summary>
        /// Pairs each raw Difference with merge info taken from a mapping built from the result's
        /// MergeChanges, and recurses into changed xlinks through ExpandXlinkDiff, which calls back
        /// into this method, so links nested at any depth are expanded.
        /// </summary>
        List<ClientDiff> GetClientDiffs(
            MountPointWithPath mount,
            RepositoryInfo repInfo,
            long src,
            long dst,
            DiffResult diffResult,
            DiffModifiers options,
            bool bKeepMountRelativePath,
            IItemHandlerProvider itemHandlerProvider)
        {
            RevisionMerge[] mergeChanges = diffResult.MergeChanges;
            DiffMergeMapping mergeMapping = DiffMergeMappingBuilder.Build(
                repInfo.Id, src, dst, mergeChanges, itemHandlerProvider.GetItemHandler(repInfo.Server));

            List<ClientDiff> result = new List<ClientDiff>();

            foreach (Difference diff in diffResult.Diffs)
            {
                // AppendPath changes the Difference object itself, so later code such as
                // ExpandXlinkDiff sees the prefixed path.
                if (!bKeepMountRelativePath && !mount.IsRoot)
                    diff.AppendPath(mount.MountPath);

                ItemDiffMerge mergeInfo = mergeMapping.GetMergeInfo(diff);
                result.Add(
                    new ClientDiff(mount, diff, mergeInfo));

                // Only xlinks that still exist and whose target changed are expanded; a deleted
                // link or a change of only its protection adds nothing.
                if (diff is DiffXlinkChanged && diff.Status != Difference.DiffNodeStatus.Deleted && diff.IsContentChanged)
                {
                    result.AddRange(
                        ExpandXlinkDiff(
                        mount, diff as DiffXlinkChanged, options,
                        bKeepMountRelativePath, itemHandlerProvider));
                }
            }

            return result;
        }

        /// <summary>
        /// Without a ProgressStatus there is nothing to cancel, so the work always runs to the end.
        /// </summary>
        bool IsCancelled(ProgressStatus progress)
        {
            if (progress == null)
                return false;

            return progress.IsCancelled();
        }

        /// <summary>
        /// As in every Notify method here, a null progress skips the raw message too, so listeners
        /// get messages only when progress is tracked.
        /// </summary>
        void NotifyCompleteProgress(ProgressStatus progress)
        {
            if (progress == null)
                return;

            string text = BaseCommandsLocalization.GetString(BaseCommandsLocalization.Name.CleanDiffNotifyFinish);

            progress.CompleteWork(text);
            NotifyRawMessage(text, new object[] { CLEAN_FINISH, text });
        }

        void NotifyCalculatingMerges(MountPointWithPath mount, BranchInfo brInfo, ProgressStatus progress)
        {
            if (progress == null)
                return;

            string text = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CleanDiffCalcMerges),
                brInfo.Name, mount.RepSpec.Name, ResolveServer.ToDisplayString(mount.RepSpec.Server));

            progress.SetStatusMessage(text);
            // This array alone starts with a false flag before the key; the other messages put the
            // key first.
            NotifyRawMessage(text, new object[]
            {
                    false,
                    CLEAN_CALCULATE_MERGES_KEY,
                    brInfo.Name, mount.RepSpec.Name,
                    ResolveServer.ToDisplayString(mount.RepSpec.Server), text
            });
        }

        void NotifyTotalProgress(int totalCsets, ProgressStatus progress)
        {
            if (progress == null)
                return;

            string text = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CleanDiffNotifyTotal),
                totalCsets);

            progress.SetStatusMessage(text);
            progress.SetTotalWork(totalCsets);
            NotifyRawMessage(text, new object[] { CLEAN_TOTAL_MERGES_KEY, totalCsets, text });
        }

        void NotifyProgressChangeset(
            MountPointWithPath mount, ChangesetInfo csInfo, ProgressStatus progress)
        {
            if (progress == null)
                return;

            string text = string.Format(BaseCommandsLocalization.GetString(
                BaseCommandsLocalization.Name.CleanDiffProcessCset),
                csInfo.ChangesetId, mount.RepSpec.Name, ResolveServer.ToDisplayString(mount.RepSpec.Server));

            // The increment comes before GetProgressInfo so the rate reported below already counts
            // this changeset.
            progress.IncremetWorkDoneWithMessage(text);

            ProgressStatus.ProgressInfo progressInfo = progress.GetProgressInfo();
            // The rate is printed with a percent format, so a value of 0.75 prints as 75% and
            // 0.3333 as 33.33%.
            double ratePerDone = progressInfo.GetRateDonePerunit();

            NotifyRawMessage(
                string.Format("{0} ({1:0.##%})", progressInfo.Message, ratePerDone),
                new object[]
                {
                    CLEAN_PROCESS_CSET_KEY,
                    progressInfo.WorkDone,
                    progressInfo.TotalWork,
                    ratePerDone,
                    csInfo.ChangesetId,
                    mount.RepSpec.Name,
                    ResolveServer.ToDisplayString(mount.RepSpec.Server),
                    text
                });
        }

        /// <summary>
        /// Diffs the linked repository from the base link's changeset to the new link's changeset.
        /// It returns EMPTYLIST when the repository can't be resolved or when any step throws, so a
        /// failing link doesn't abort the outer diff.
        /// </summary>
        List<ClientDiff> ExpandXlinkDiff(
            MountPointWithPath parentMount,
            DiffXlinkChanged xlinkDiff,
            DiffModifiers options,
            bool bKeepMountRelativePath,
            IItemHandlerProvider itemHandlerProvider)
        {
            try
            {
                RepositoryInfo repInfo = XlinkResolver.Get().GetRepositoryInfo(xlinkDiff.Xlink, parentMount.RepSpec);

                if (repInfo == null)
                    return EMPTYLIST;

                // srcXlink comes from the new Xlink and dstXlink from BaseXlink; both replace the
                // originals on the diff object, so later consumers see the converted ClientXlink
                // values.
                ClientXlink srcXlink = XlinkResolver.Get().ConvertXlinkToClientXlink(xlinkDiff.Xlink, parentMount.RepSpec);
                ClientXlink dstXlink = XlinkResolver.Get().ConvertXlinkToClientXlink(xlinkDiff.BaseXlink, parentMount.RepSpec);
                xlinkDiff.Xlink = srcXlink;
                xlinkDiff.BaseXlink = dstXlink;

                // When paths are kept mount-relative, the child mount needs the full cm path;
                // otherwise xlinkDiff.Path already carries the parent mount prefix added in
                // GetClientDiffs.
                string path = bKeepMountRelativePath ?
                    parentMount.GetFullCmPath(xlinkDiff.Path) : xlinkDiff.Path;

                // The mount id comes from the link GUID plus the parent mount id, the same way
                // FillBranchDifferencesInfo builds keys, so branch lookups for nested diffs find
                // their entries.
                MountPointWithPath subtreeMount = new MountPointWithPath(
                        MountPointId.BuildForXlink(xlinkDiff.Xlink.GUID, parentMount.Id),
                        XlinkResolver.Get().GetValidRepositorySpec(xlinkDiff.Xlink, parentMount.RepSpec),
                        path);

                // A root of "/" links the whole repository, so a plain changeset diff is used; any
                // other root links a subtree and needs the server's subtree diff. The base
                // changeset is passed as src.
                if (srcXlink.Root == "/")
                    return DiffWithKeepMountRelativePathOption(
                        subtreeMount, itemHandlerProvider, dstXlink.ChangesetId,
                        srcXlink.ChangesetId, options, bKeepMountRelativePath);

                return SubtreeDiff(
                    subtreeMount, dstXlink.ChangesetId, srcXlink.ChangesetId,
                    srcXlink.Root, options, bKeepMountRelativePath, itemHandlerProvider);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error happened trying to expand xlink diff {0} {1}\n{2}",
                    xlinkDiff.Path,
                    XlinkSpecGenerator.GetSpec(xlinkDiff.Xlink),
                    ex.Message);

                return EMPTYLIST;
            }
        }

        /// <summary>
        /// Like DiffWithKeepMountRelativePathOption, but the server limits the diff to the subtree
        /// under root before the shared ClientDiff conversion.
        /// </summary>
        List<ClientDiff> SubtreeDiff(
            MountPointWithPath mount,
            long src,
            long dst,
            string root,
            DiffModifiers options,
            bool bKeepMountRelativePath,
            IItemHandlerProvider itemHandlerProvider)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(
                mount.RepSpec);

            DiffResult diffResult = GetSubtreeDiffs(src, dst, root, options, repInfo, itemHandlerProvider);

            return GetClientDiffs(
                mount, repInfo, src, dst, diffResult, options,
                bKeepMountRelativePath, itemHandlerProvider);
        }

        /// <summary>
        /// A not-supported-method error is turned into a message about the server; any other error
        /// is rethrown unchanged. Either way it reaches the catch in ExpandXlinkDiff, which logs
        /// it.
        /// </summary>
        static DiffResult GetSubtreeDiffs(
            long src,
            long dst,
            string root,
            DiffModifiers options,
            RepositoryInfo repInfo,
            IItemHandlerProvider itemHandlerProvider)
        {
            try
            {
                return itemHandlerProvider.GetItemHandler(repInfo.Server).SubtreeDiff(
                        repInfo.Id, src, dst, root, options);
            }
            catch (Exception ex)
            {
                if (NotSupportedMethod.IsNotSupportedMethodError(ex))
                    throw new Exception(
                        string.Format(
                            "The current version of the server '{0}' doesn't support " +
                            "the partial readonly xlinks. Please upgrade the server.",
                        ResolveServer.ToDisplayString(repInfo.Server)));

                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Returns the distinct destination changesets of merges into brInfo, skipping merges whose
        /// source is the branch itself. It returns null when the query yields nothing.
        /// </summary>
        IList<ChangesetInfo> GetMergesToBranchDstChangesets(
            MountPointWithPath mount,
            BranchInfo brInfo, IItemHandlerProvider itemHandlerProvider)
        {
            RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(mount.RepSpec);

            // The query condition is "dstbranch = brInfo.Id" over merge objects.
            Predicate dstBranchPredicate = new Predicate(
                "=", brInfo.Id);

            dstBranchPredicate.FieldType = EnumQueryAttributeType.MergeDstBranch;
            dstBranchPredicate.FieldName = "dstbranch";

            Query query = new Query();

            query.ObjectType = EnumQueryObjectType.Merge;
            query.Conditions = dstBranchPredicate;

            IList queryResults = (IList)itemHandlerProvider
                .GetItemHandler(repInfo.Server).ExecuteSimpleQuery(repInfo.Id, query);

            if (queryResults == null || queryResults.Count == 0)
                return null;

            IList<ChangesetInfo> mergesToBranchDstChangesets = new List<ChangesetInfo>();

            // Each query result is cast to MergeLinkRealizationInfo, and its source and
            // destination objects to ChangesetInfo.
            foreach (MergeLinkRealizationInfo mergeLink in queryResults)
            {
                ChangesetInfo srcCsetInfo = (ChangesetInfo)mergeLink.SourceObject;
                ChangesetInfo dstCsetInfo = (ChangesetInfo)mergeLink.DestinationObject;

                // skip src csets that belong to the destination branch
                // why skip these src csets? we want the changes that are new on the 
                // destination branch after the merges
                if (srcCsetInfo.BranchId == brInfo.Id)
                    continue;

                // Several merges can land in one destination changeset, and each must be diffed
                // only once; the linear Contains check costs quadratic time in the number of
                // merges.
                if (mergesToBranchDstChangesets.Contains(dstCsetInfo))
                    continue;

                mergesToBranchDstChangesets.Add(dstCsetInfo);
            }

            return mergesToBranchDstChangesets;
        }

        /// <summary>
        /// Indexes every branch diff in the finder and records which branch each mount's changes
        /// live on. Only writable xlinks that are not deleted or moved get an entry; read-only ones
        /// later resolve to -1.
        /// </summary>
        void FillBranchDifferencesInfo(
            MountPointWithPath mount,
            BranchInfo brInfo,
            List<ClientDiff> diffs,
            Dictionary<MountPointId, long> brIdByMountPoint,
            DifferencesFinder diffFinder,
            IItemHandlerProvider itemHandlerProvider)
        {
            brIdByMountPoint.Add(mount.Id, brInfo.Id);

            foreach (ClientDiff clientDiff in diffs)
            {
                // Indexing comes before the status and xlink filters, so deleted and moved entries
                // can still be matched and removed.
                diffFinder.AddDifference(clientDiff);

                if (clientDiff.Diff.Status == Difference.DiffNodeStatus.Deleted ||
                    clientDiff.Diff.Status == Difference.DiffNodeStatus.Moved)
                    continue;

                DiffXlinkChanged xlinkDiff = clientDiff.Diff as DiffXlinkChanged;
                if (xlinkDiff == null)
                    continue;

                if (!xlinkDiff.Xlink.Writable)
                    continue;

                MountPointId xlinkMountId = MountPointId.BuildForXlink(
                    xlinkDiff.Xlink.GUID, clientDiff.Mount.Id);

                // The first diff for a given xlink mount decides its branch; this also keeps Add
                // from throwing on a duplicate key.
                if (brIdByMountPoint.ContainsKey(xlinkMountId))
                    continue;

                RepositoryInfo repInfo = XlinkResolver.Get().GetRepositoryInfo(
                    xlinkDiff.Xlink, clientDiff.Mount.RepSpec);

                IItemHandler itemHandler = itemHandlerProvider.GetItemHandler(repInfo.Server);

                // The branch of the changeset the link points to is the branch that the link's
                // changes are made on.
                ChangesetInfo xlinkCsInfo = itemHandler.GetChangesetInfo(
                    repInfo.Id, xlinkDiff.Xlink.ChangesetGuid);

                // If that changeset can't be found, the mount gets no entry and GetBranchIdForDiff
                // returns -1 for it.
                if (xlinkCsInfo == null)
                    continue;

                brIdByMountPoint.Add(xlinkMountId, xlinkCsInfo.BranchId);
            }
        }

        /// <summary>
        /// Diffs a merge destination changeset against its first parent. Each entry that has a same
        /// mount, status and item counterpart in the finder and passes IsSameChange is removed from
        /// both the finder and cleanDiffs, so a later changeset can't match it again.
        /// </summary>
        void FilterChangesetDifferences(
            MountPointWithPath mount,
            Dictionary<MountPointId, long> brIdByMountPoint,
            DifferencesFinder diffFinder,
            ChangesetInfo csInfo,
            List<ClientDiff> cleanDiffs,
            ProgressStatus progress)
        {
            // No modifiers are needed because only the raw changes matter for the comparison.
            List<ClientDiff> csDiffs = Diff(
                 mount,
                 csInfo.ParentId,
                 csInfo.ChangesetId,
                 DiffModifiers.None);

            if (csDiffs == null || csDiffs.Count == 0)
                return;

            for (int i = csDiffs.Count - 1; i >= 0; i--)
            {
                if (IsCancelled(progress))
                    return;

                ClientDiff csDiff = csDiffs[i];

                ClientDiff diffInDeps = diffFinder.FindDiffByRepStatusAndItem(
                    csDiff);

                if (diffInDeps == null)
                    continue;

                // The branch id matters only to the Changed comparison, in
                // AreRevisionPreviouslyChangedOnBranch.
                long brId = GetBranchIdForDiff(csDiff, brIdByMountPoint);

                if (!IsSameChange(csDiff.Diff, diffInDeps.Diff, brId))
                    continue;

                diffFinder.RemoveDiff(diffInDeps);
                // diffInDeps is the instance stored from the caller's diffs, so Remove finds the
                // same object in the copied list.
                cleanDiffs.Remove(diffInDeps);
            }
        }

        /// <summary>
        /// Bit test, so other flags combined in options don't affect the result.
        /// </summary>
        bool IsExtendedMergeDiff(DiffModifiers options)
        {
            return (options & DiffModifiers.ExtendedMergeInfo) ==
                DiffModifiers.ExtendedMergeInfo;
        }

        DiffModifiers FilterExtendedMergeOption(DiffModifiers options)
        {
            return options ^ DiffModifiers.ExtendedMergeInfo;
        }

        /// <summary>
        /// True for a changeset diff, where src is dst's parent, or for a branch diff, where src is
        /// the base changeset of dst's branch. For example, with dst 12 whose parent is 11 and
        /// whose branch starts at 5, src 11 or 5 gives true and src 8 gives false.
        /// </summary>
        bool IsBranchOrChangesetDiff(
            RepositoryInfo repInfo, IItemHandlerProvider itemHandlerProvider,
            long srcCsetId, long dstCsetId)
        {
            IItemHandler itemHandler = itemHandlerProvider.GetItemHandler(repInfo.Server);

            ChangesetInfo dstCset = itemHandler.GetChangesetInfo(repInfo.Id, dstCsetId);
            if (dstCset == null)
                return false;

            // This is the single-changeset case; the branch-base lookup below covers changesets
            // from different branches.
            if (dstCset.ParentId == srcCsetId)
                return true;

            // ATTENTION: needed to do changeset diffs between two changesets
            // from different branches
            ChangesetInfo brParentCset = itemHandler.GetParentChangesetForBranch(
                repInfo.Id, dstCset.BranchId);
            if (brParentCset == null)
                return false;

            return brParentCset.ChangesetId == srcCsetId;
        }

        /// <summary>
        /// Returns -1 for mounts that FillBranchDifferencesInfo did not record.
        /// </summary>
        long GetBranchIdForDiff(
            ClientDiff csDiff,
            Dictionary<MountPointId, long> brIdByMountPoint)
        {
            long result;
            if (brIdByMountPoint.TryGetValue(csDiff.Mount.Id, out result))
                return result;

            return -1;
        }

        /// <summary>
        /// brDiff always has the same status as csDiff because the finder is keyed by status. A
        /// deletion of the same item always counts as the same change, and any status other than
        /// the four listed throws NotSupportedException out of the whole clean diff.
        /// </summary>
        bool IsSameChange(
            Difference csDiff,
            Difference brDiff,
            long brId)
        {
            switch(csDiff.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    return IsSameAdd(csDiff, brDiff);
                case Difference.DiffNodeStatus.Changed:
                    return IsSameChanged(csDiff, brDiff, brId);
                case Difference.DiffNodeStatus.Deleted:
                    return true;
                case Difference.DiffNodeStatus.Moved:
                    return IsSameMove(
                        csDiff as DiffMoved,
                        brDiff as DiffMoved);
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// An add matches when it happens under the same parent item and brings the same protection
        /// and content changes.
        /// </summary>
        bool IsSameAdd(
            Difference csDiff,
            Difference brDiff)
        {
            if (!csDiff.ParentItemId.Equals(brDiff.ParentItemId))
                return false;

            if (!IsSameFSProtectionChange(csDiff, brDiff))
                return false;

            if (!IsSameContentChange(csDiff, brDiff))
                return false;

            return true;
        }

        /// <summary>
        /// A change matches like an add, except that the parent isn't compared and the item must
        /// not have already been changed on the branch before the merge.
        /// </summary>
        bool IsSameChanged(
            Difference csDiff,
            Difference brDiff,
            long brId)
        {
            if (!IsSameFSProtectionChange(csDiff, brDiff))
                return false;

            if (!IsSameContentChange(csDiff, brDiff))
                return false;

            if (IsPreviouslyChangedOnBranch(csDiff, brDiff, brId))
                return false;

            return true;
        }

        /// <summary>
        /// Picks the check from what changed. If neither side changed content, the base protections
        /// are compared. If csDiff has no revision info it is treated as an xlink. Otherwise the
        /// revisions' branches are checked.
        /// </summary>
        bool IsPreviouslyChangedOnBranch(
            Difference csDiff,
            Difference brDiff,
            long brId)
        {
            if (!brDiff.IsContentChanged && !csDiff.IsContentChanged)
                return AreFsProtectionPreviouslyChangedOnBranch(csDiff, brDiff);

            if (csDiff.RevInfo == null)
                return AreXlinkPreviouslyChangedOnBranch(
                    csDiff as DiffXlinkChanged, 
                    brDiff as DiffXlinkChanged);

            return AreRevisionPreviouslyChangedOnBranch(csDiff, brDiff, brId);
        }

        /// <summary>
        /// Different base protections mean the branch started from a different state than the merge
        /// did.
        /// </summary>
        bool AreFsProtectionPreviouslyChangedOnBranch(
            Difference csDiff,
            Difference brDiff)
        {
            return csDiff.BaseItemFSProtection != brDiff.BaseItemFSProtection;
        }

        bool AreXlinkPreviouslyChangedOnBranch(
            DiffXlinkChanged csDiff,
            DiffXlinkChanged brDiff)
        {
            // Without a base link on both sides there is nothing to compare, and the change is not
            // treated as previous.
            if (csDiff.BaseXlink == null || brDiff.BaseXlink == null)
                return false;

            return !IsSameXlink(
                csDiff.BaseXlink, brDiff.BaseXlink);
        }

        /// <summary>
        /// True only when both the base and the new revision of the merge diff belong to brId. For
        /// example, with brId 7, a base on branch 7 and a new revision on branch 7 give true, so
        /// the entry stays in the clean diff.
        /// </summary>
        bool AreRevisionPreviouslyChangedOnBranch(
            Difference csDiff,
            Difference brDiff,
            long brId)
        {
            if (csDiff.Base == null)
                return false;

            if (csDiff.Base.BranchId != brId)
                return false;

            return csDiff.RevInfo.BranchId == brId;
        }

        /// <summary>
        /// When neither side changed protection they match; when both did, the new protections must
        /// be equal. A change on only one side never matches.
        /// </summary>
        bool IsSameFSProtectionChange(
            Difference csDiff,
            Difference brDiff)
        {
            if (csDiff.IsItemFSProtectionChanged !=
                brDiff.IsItemFSProtectionChanged)
                return false;

            if (!csDiff.IsItemFSProtectionChanged)
                return true;

            return csDiff.ItemFSProtection ==
                brDiff.ItemFSProtection;
        }

        /// <summary>
        /// Same rule as for protection, applied to content; revision info decides between comparing
        /// links and comparing revisions.
        /// </summary>
        bool IsSameContentChange(
            Difference csDiff,
            Difference brDiff)
        {
            if (csDiff.IsContentChanged !=
                brDiff.IsContentChanged)
                return false;

            if (!csDiff.IsContentChanged)
                return true;

            if (csDiff.RevInfo == null)
                return IsSameXlinkContentChange(
                    csDiff as DiffXlinkChanged,
                    brDiff as DiffXlinkChanged);

            return IsSameRevContentChange(csDiff, brDiff);
        }

        bool IsSameXlinkContentChange(
            DiffXlinkChanged csDiff, DiffXlinkChanged brDiff)
        {
            // The casts give null when either side isn't an xlink diff, and that counts as a
            // mismatch.
            if (csDiff == null || brDiff == null)
                return false;

            if (csDiff.Xlink == null || brDiff.Xlink == null)
                return false;

            return IsSameXlink(csDiff.Xlink, brDiff.Xlink);
        }

        /// <summary>
        /// Compares identity, target changeset and writability first. If both relative flags are
        /// set, the rep specs aren't compared. Otherwise the name is compared only when the
        /// repository isn't relative and the server only when the server isn't. For example,
        /// RelativeRepository true and RelativeServer false skips the name and compares the server.
        /// </summary>
        internal static bool IsSameXlink(Xlink csXlink, Xlink brXlink)
        {
            if (!csXlink.GUID.Equals(brXlink.GUID))
                return false;

            if (!csXlink.ChangesetGuid.Equals(brXlink.ChangesetGuid))
                return false;

            if (csXlink.Writable != brXlink.Writable)
                return false;

            if (csXlink.RelativeServer != brXlink.RelativeServer)
                return false;

            if (csXlink.RelativeRepository != brXlink.RelativeRepository)
                return false;

            // Both flags were already checked to be equal on the two links, so brXlink is fully
            // relative too.
            if (csXlink.RelativeRepository && csXlink.RelativeServer)
                return true;

            // A null rep spec on the first link matches only a null rep spec on the second.
            if (csXlink.RepSpec == null)
                return brXlink.RepSpec == null;

            if (!csXlink.RelativeRepository &&
                !csXlink.RepSpec.Name.Equals(brXlink.RepSpec.Name))
                return false;

            if (!csXlink.RelativeServer &&
                !csXlink.RepSpec.Server.Equals(brXlink.RepSpec.Server))
                return false;

            return true;
        }

        /// <summary>
        /// Same revision id and same content hash; missing revision info on either side is a
        /// mismatch.
        /// </summary>
        bool IsSameRevContentChange(
            Difference csDiff, Difference brDiff)
        {
            if (csDiff.RevInfo == null || brDiff.RevInfo == null)
                return false;

            if (csDiff.RevInfo.Id != brDiff.RevInfo.Id)
                return false;

            return csDiff.RevInfo.Hash.Equals(brDiff.RevInfo.Hash);
        }

        /// <summary>
        /// Compares only parent item ids and the last path segment of each path, so different mount
        /// prefixes in the full paths don't prevent a match.
        /// </summary>
        bool IsSameMove(DiffMoved csDiff, DiffMoved brDiff)
        {
            if (csDiff == null || brDiff == null)
                return false;

            if (!csDiff.DstParentItemId.Equals(brDiff.DstParentItemId))
                return false;

            if (!csDiff.SrcParentItemId.Equals(brDiff.SrcParentItemId))
                return false;

            if (!MergePathOperations.GetName(csDiff.DstPath).Equals(
                MergePathOperations.GetName(brDiff.DstPath)))
                return false;

            return MergePathOperations.GetName(csDiff.SrcPath).Equals(
                MergePathOperations.GetName(brDiff.SrcPath));
        }

        /// <summary>
        /// Three-level index from mount id to status to item id to ClientDiff. Lookups create empty
        /// buckets on demand, so Find and Remove on a new mount or status also add empty
        /// dictionaries.
        /// </summary>
        class DifferencesFinder
        {
            Dictionary<MountPointId,
                Dictionary<Difference.DiffNodeStatus, Dictionary<object, ClientDiff>>>
                mDiffsByMount;

            internal DifferencesFinder()
            {
                mDiffsByMount = new
                    Dictionary<MountPointId,
                    Dictionary<Difference.DiffNodeStatus, Dictionary<object, ClientDiff>>>();
            }

            internal void AddDifference(ClientDiff diff)
            {
                var diffsByItem = GetStatusDifferencesForRep(diff);

                // Within one mount and status the first diff for an item wins; later ones are
                // ignored, so Find and Remove see only that first entry.
                if (diffsByItem.ContainsKey(diff.Diff.ItemId))
                    return;

                diffsByItem.Add(diff.Diff.ItemId, diff);
            }

            internal void RemoveDiff(ClientDiff diff)
            {
                Dictionary<object, ClientDiff> diffsByItem = GetStatusDifferencesForRep(diff);

                // Removal is by item id, so it drops whichever entry holds that id, which is the
                // diffInDeps instance the caller found.
                diffsByItem.Remove(diff.Diff.ItemId);
            }

            internal ClientDiff FindDiffByRepStatusAndItem(ClientDiff diff)
            {
                Dictionary<object, ClientDiff> diffsByItem = GetStatusDifferencesForRep(diff);

                ClientDiff result;
                if (diffsByItem.TryGetValue(diff.Diff.ItemId, out result))
                    return result;

                return null;
            }

            private Dictionary<object, ClientDiff> GetStatusDifferencesForRep(ClientDiff diff)

            {
                Dictionary<Difference.DiffNodeStatus, Dictionary<object, ClientDiff>> result;

                if (!mDiffsByMount.TryGetValue(diff.Mount.Id, out result))
                {
                    result = new
                        Dictionary<Difference.DiffNodeStatus, Dictionary<object, ClientDiff>>();

                    mDiffsByMount.Add(diff.Mount.Id, result);
                }

                Dictionary<object, ClientDiff> statusDiffs;

                if (!result.TryGetValue(diff.Diff.Status, out statusDiffs))
                {
                    statusDiffs = new Dictionary<object, ClientDiff>();

                    result.Add(diff.Diff.Status, statusDiffs);
                }

                return statusDiffs;
            }
        }

        /// <summary>
        /// Shared empty result for failed or unresolvable xlink expansions; GetClientDiffs only
        /// copies its contents with AddRange.
        /// </summary>
        List<ClientDiff> EMPTYLIST = new List<ClientDiff>();
    }
}
