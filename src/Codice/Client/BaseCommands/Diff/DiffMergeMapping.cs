/*
 * Maps each diff entry to the merge history behind it, returning an ItemDiffMerge or null. The
 * first GetMergeInfo call that passes the null checks groups the revision merges by the item id of
 * their source revision. Their source revisions are resolved through IRevisionResolver in one
 * batch. Each later call picks from that group the merges whose change kinds fit the diff's
 * status. Added entries give a result only when the item was copied; changed entries are marked as
 * modified on the branch when the replace does not account for the revision shown.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Diff
{
    using Merge = Codice.CM.Common.Merge;

    public class DiffMergeMapping
    {
        /// <summary>
        /// Leaves the merges null, so GetMergeInfo returns null for every diff.
        /// </summary>
        public DiffMergeMapping()
        {
        }

        public DiffMergeMapping(
            RevisionMerge[] revisionMerges,
            IRevisionResolver revisionResolver,
            bool bIsChangesetDiff)
        {
            mRevisionMerges = revisionMerges;
            mRevisionResolver = revisionResolver;
            mbIsChangesetDiff = bIsChangesetDiff;
        }

        public Codice.Client.Commands.ItemDiffMerge GetMergeInfo(Merge.Difference diff)
        {
            // Both checks run before the cache step, so a mapping with no merges never calls the
            // resolver.
            if (mRevisionMerges == null)
                return null;

            if (diff.RevInfo == null)
                return null;

            // The cache is built once per instance, so the resolver is queried on the first call
            // that gets this far, not once per diff.
            if (!IsRevisionMergesByItemCacheInitialized())
                InitializeRevisionMergesByItemCache();

            switch (diff.Status)
            {
                case Merge.Difference.DiffNodeStatus.Deleted:
                    return GetItemMergeInfoForDelete(diff);
                case Merge.Difference.DiffNodeStatus.Added:
                    return GetItemMergeInfoForAdded(diff);
                case Merge.Difference.DiffNodeStatus.Changed:
                    return GetItemMergeInfoForChanged(diff);
                // Moved entries, like any status not listed, get no merge info.
                case Merge.Difference.DiffNodeStatus.Moved:
                    return null;
                default:
                    return null;
            }
        }

        Client.Commands.ItemDiffMerge GetItemMergeInfoForDelete(Merge.Difference diff)
        {
            // Keeps only merges whose every change flag is Deleted; see IsOfType.
            List<RevisionMerge> revisionMerges = GetRevisionMergesForItem(
                diff.RevInfo.ItemId, MergeChangeType.Deleted);

            if (revisionMerges == null || revisionMerges.Count == 0)
                return null;

            return new Client.Commands.ItemDiffMerge(revisionMerges);
        }

        /// <summary>
        /// Gives merge info for an added item only when the merges mark it as copied. If the copied
        /// content was then edited, the result is also marked as modified on the branch and gets
        /// the resolved source revision of the first Copied merge.
        /// </summary>
        Client.Commands.ItemDiffMerge GetItemMergeInfoForAdded(Merge.Difference diff)
        {
            List<RevisionMerge> revisionMerges = GetRevisionMergesForItem(
                diff.RevInfo.ItemId,
                MergeChangeType.Copied |
                MergeChangeType.Replaced |
                MergeChangeType.Merged);

            if (revisionMerges == null || revisionMerges.Count == 0)
                return null;

            var result = new Client.Commands.ItemDiffMerge(revisionMerges);

            if (!result.IsCopied)
                return null;

            if (!IsCopiedAlsoChanged(diff, revisionMerges))
                return result;

            result.SetModifiedOnBranch();

            RevisionMerge copiedRevisionMerge = GetFirstRevisionMergeOfType(
                revisionMerges,
                MergeChangeType.Copied);

            // With DiffMappingResolver this is a cache lookup of revisions resolved while the
            // cache was built, so no further server call is made.
            result.SetCopiedRevision(
                ResolveRevisionId(copiedRevisionMerge.SrcRevId));

            return result;
        }

        /// <summary>
        /// Changed items look only at Replaced and Merged merges. A merged result is returned as
        /// is; otherwise IsReplacedAlsoChanged decides whether the item was also edited on the
        /// branch.
        /// </summary>
        Client.Commands.ItemDiffMerge GetItemMergeInfoForChanged(Merge.Difference diff)
        {
            List<RevisionMerge> revisionMerges = GetRevisionMergesForItem(
                diff.RevInfo.ItemId,
                MergeChangeType.Replaced |
                MergeChangeType.Merged);

            if (revisionMerges == null || revisionMerges.Count == 0)
                return null;

            var result = new Client.Commands.ItemDiffMerge(revisionMerges);

            if (result.IsMerged)
                return result;

            if (IsReplacedAlsoChanged(diff, revisionMerges))
                result.SetModifiedOnBranch();

            return result;
        }

        /// <summary>
        /// Tells whether a copied file was edited after the copy; directories never count as
        /// edited. Only the first Copied merge is checked. The file changed if that merge's source
        /// and destination revisions differ, or if its destination is not the revision in the diff.
        /// Example: source 5, destination 5 and diff revision 7 give true.
        /// </summary>
        bool IsCopiedAlsoChanged(
            Merge.Difference diff,
            List<RevisionMerge> revisionMerges)
        {
            if (diff.IsDirectory)
                return false;

            List<RevisionMerge> copyRevisionMerges = GetRevisionMergesOfType(
                revisionMerges,
                MergeChangeType.Copied);

            RevisionMerge copyRevisionMerge = copyRevisionMerges[0];

            if (copyRevisionMerge.SrcRevId != copyRevisionMerge.DstRevId)
                return true;

            return copyRevisionMerge.DstRevId != diff.RevInfo.Id;
        }

        /// <summary>
        /// Reports an edit when any merge has differing source and destination revisions, or when
        /// no merge lands on the diff's revision. Otherwise a changeset diff reports no edit. Any
        /// other diff asks the resolver whether the item has revisions on the destination branch.
        /// </summary>
        bool IsReplacedAlsoChanged(
            Merge.Difference diff,
            List<RevisionMerge> revisionMerges)
        {
            bool bRevisionFound = false;

            foreach (RevisionMerge revisionMerge in revisionMerges)
            {
                if (revisionMerge.SrcRevId != revisionMerge.DstRevId)
                    return true;

                if (revisionMerge.DstRevId == diff.RevInfo.Id)
                    bRevisionFound = true;
            }

            if (!bRevisionFound)
                return true;

            if (mbIsChangesetDiff)
                return false;

            return mRevisionResolver.ContainsRevisionsOnBranch(diff.RevInfo.ItemId);
        }

        /// <summary>
        /// Returns null when the item has no merges at all. When it has only merges of other kinds,
        /// it returns an empty filtered list.
        /// </summary>
        List<RevisionMerge> GetRevisionMergesForItem(
            long itemId,
            MergeChangeType types)
        {
            if (!mItemMerges.TryGetValue(itemId, out List<RevisionMerge> revisionMerges))
                return null;

            return GetRevisionMergesOfType(revisionMerges, types);
        }

        bool IsRevisionMergesByItemCacheInitialized()
        {
            return mItemMerges != null;
        }

        void InitializeRevisionMergesByItemCache()
        {
            // Created before resolving, so the cache counts as initialized even if resolution
            // returns null. It then stays empty, every lookup returns null and resolution is not
            // retried.
            mItemMerges = new Dictionary<long, List<RevisionMerge>>();

            Dictionary<long, RevisionInfo> resolvedRevisions =
                GetResolvedRevisions(mRevisionMerges);

            if (resolvedRevisions == null)
                return;

            // Merges are keyed by the item of their source revision; those whose source revision
            // was not resolved are skipped.
            foreach (RevisionMerge revisionMerge in mRevisionMerges)
            {
                if (!resolvedRevisions.TryGetValue(
                        revisionMerge.SrcRevId, out RevisionInfo revisionInfo))
                    continue;

                if (!mItemMerges.TryGetValue(
                        revisionInfo.ItemId, out List<RevisionMerge> mergesForItem))
                {
                    mergesForItem = new List<RevisionMerge>();
                    mItemMerges.Add(revisionInfo.ItemId, mergesForItem);
                }

                mergesForItem.Add(revisionMerge);
            }
        }

        RevisionInfo ResolveRevisionId(long revId)
        {
            return mRevisionResolver.GetResolvedRevision(revId);
        }

        List<RevisionMerge> GetRevisionMergesOfType(
            List<RevisionMerge> revMerges,
            MergeChangeType possibleTypes)
        {
            var result = new List<RevisionMerge>();
            foreach (RevisionMerge revisionMerge in revMerges)
            {
                if (IsOfType(revisionMerge.Type, possibleTypes))
                    result.Add(revisionMerge);
            }
            return result;
        }

        RevisionMerge GetFirstRevisionMergeOfType(
            List<RevisionMerge> revMerges,
            MergeChangeType possibleTypes)
        {
            foreach (RevisionMerge revisionMerge in revMerges)
            {
                if (IsOfType(revisionMerge.Type, possibleTypes))
                    return revisionMerge;
            }
            return null;
        }

        /// <summary>
        /// True when every flag set in type is also in possibleTypes. Example: Copied checked
        /// against Copied|Replaced|Merged gives true, while a type carrying a flag outside the mask
        /// gives false. A type with no flags set matches any mask.
        /// </summary>
        bool IsOfType(MergeChangeType type, MergeChangeType possibleTypes)
        {
            return (type & possibleTypes) == type;
        }

        /// <summary>
        /// Collects the distinct source revision ids and resolves them in one resolver call, then
        /// maps each returned Id to its info. Null entries are skipped and a null list is passed on
        /// as null. Two infos with the same Id make Add throw.
        /// </summary>
        Dictionary<long, RevisionInfo> GetResolvedRevisions(RevisionMerge[] revisionMerges)
        {
            var alreadyProcessedIds = new Dictionary<long, object>();

            foreach (RevisionMerge revisionMerge in revisionMerges)
            {
                if (alreadyProcessedIds.ContainsKey(revisionMerge.SrcRevId))
                    continue;

                alreadyProcessedIds.Add(revisionMerge.SrcRevId, null);
            }

            var revIds = new List<long>(alreadyProcessedIds.Keys);

            List<RevisionInfo> revisionInfos =
                mRevisionResolver.ResolveRevisions(revIds);

            if (revisionInfos == null)
                return null;

            var result = new Dictionary<long, RevisionInfo>();

            foreach (RevisionInfo revisionInfo in revisionInfos)
            {
                if (revisionInfo == null)
                    continue;

                result.Add(revisionInfo.Id, revisionInfo);
            }

            return result;
        }

        /// <summary>
        /// Supplies revision data to the mapping. ResolveRevisions is called once with every source
        /// revision id, GetResolvedRevision looks up a single id afterwards, and
        /// ContainsRevisionsOnBranch answers per item id.
        /// </summary>
        public interface IRevisionResolver
        {
            List<RevisionInfo> ResolveRevisions(List<long> revIds);

            RevisionInfo GetResolvedRevision(long revId);

            bool ContainsRevisionsOnBranch(long itemId);
        }

        /// <summary>
        /// Null only when built with the parameterless constructor.
        /// </summary>
        RevisionMerge[] mRevisionMerges;
        /// <summary>
        /// Item id to its merges; null until the cache step first runs.
        /// </summary>
        Dictionary<long, List<RevisionMerge>> mItemMerges;
        IRevisionResolver mRevisionResolver;
        bool mbIsChangesetDiff;
    }
}
