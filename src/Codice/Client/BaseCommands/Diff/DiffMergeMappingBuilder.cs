/*
 * Builds a DiffMergeMapping for a diff between two changesets, backed by a resolver that reads
 * revision data through IItemHandler. Build works out whether the destination changeset is the
 * direct child of the source and scopes the resolver to the destination's branch. The resolver
 * caches every revision it resolves, so later single-id lookups need no server call. It computes
 * the set of items with revisions on that branch at most once, on first use.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.LogWrapper;
using Codice.Client.Common;


namespace Codice.Client.BaseCommands.Diff
{
    internal static class DiffMergeMappingBuilder
    {
        internal static DiffMergeMapping Build(
            RepId repId,
            long src,
            long dst,
            RevisionMerge[] revisionMerges,
            IItemHandler itemHandler)
        {
            // No merges gives an empty mapping whose GetMergeInfo always returns null, and the
            // changeset lookup is skipped.
            if (revisionMerges == null
                || revisionMerges.Length == 0)
                return new DiffMergeMapping();

            ChangesetInfo dstChangesetInfo = itemHandler.GetChangesetInfo(
                repId, dst);

            // True when dst is the direct child of src, for example src 41 and dst 42 whose parent
            // is 41. DiffMergeMapping then skips the branch query for replaced items.
            bool bIsChangesetDiff = dstChangesetInfo.ParentId == src;

            DiffMergeMapping.IRevisionResolver revisionResolver =
                new DiffMappingResolver(
                    repId,
                    dstChangesetInfo.BranchId,
                    itemHandler);

            return new DiffMergeMapping(
                revisionMerges,
                revisionResolver,
                bIsChangesetDiff);
        }

        class DiffMappingResolver : DiffMergeMapping.IRevisionResolver
        {
            internal DiffMappingResolver(
                RepId repId, 
                long branchId, 
                IItemHandler itemHandler)
            {
                mRepId = repId;
                mTargetBranchId = branchId;
                mItemHandler = itemHandler;
            }

            /// <summary>
            /// Fetches every id in one call and caches each non-null result by its Id, replacing
            /// any earlier entry. If the server does not support the call, it logs and returns
            /// null, which leaves the mapping with no merge info. Any other exception propagates.
            /// </summary>
            public List<RevisionInfo> ResolveRevisions(List<long> revIds)
            {
                try
                {
                    List<RevisionInfo> revisionInfos =
                        mItemHandler.GetRevisionsInfo(mRepId, revIds);

                    foreach (RevisionInfo revisionInfo in revisionInfos)
                    {
                        if (revisionInfo == null)
                            continue;

                        mRevisionsCache[revisionInfo.Id] = revisionInfo;
                    }

                    return revisionInfos;
                }
                catch (Exception e)
                {
                    if (NotSupportedMethod.IsNotSupportedMethodError(e))
                    {
                        mLog.Error("The server version is not compatible. Revision merges won't be processed.");
                        return null;
                    }

                    throw;
                }
            }

            /// <summary>
            /// Answers only from the cache filled by ResolveRevisions; an id that was never
            /// resolved gives null.
            /// </summary>
            public RevisionInfo GetResolvedRevision(long revId)
            {
                if (!mRevisionsCache.TryGetValue(revId, out RevisionInfo revInfo))
                    return null;

                return revInfo;
            }

            public bool ContainsRevisionsOnBranch(long itemId)
            {
                InitializeItemsInBranch();

                return mItemsInBranchCache.ContainsKey(itemId);
            }

            void InitializeItemsInBranch()
            {
                // The cache is assigned before querying, so the query runs at most once. An empty
                // result, a result of another type or an exception from the query all leave an
                // empty set that later calls reuse.
                if (mItemsInBranchCache != null)
                    return;

                mItemsInBranchCache = new Dictionary<long, object>();

                Predicate branchPredicate = new Predicate(
                    "=",
                    mTargetBranchId);

                branchPredicate.FieldType = 
                    EnumQueryAttributeType.RevisionBranch;
                branchPredicate.FieldName = "branch";

                Predicate typePredicate = new Predicate(
                    "!=", 0);

                typePredicate.FieldType = 
                    EnumQueryAttributeType.RevisionType;
                typePredicate.FieldName = "type";

                // Selects revisions whose branch equals the target branch and whose type is not 0.
                Condition condition = new Condition();
                condition.Conditions.Add(branchPredicate);
                condition.Operators.Add("AND");
                condition.Conditions.Add(typePredicate);

                Query itemsInChangesetQuery = new Query();
                itemsInChangesetQuery.ObjectType =
                    EnumQueryObjectType.Revision;
                itemsInChangesetQuery.Conditions = condition;

                object info = mItemHandler.ExecuteSimpleQuery(
                    mRepId, itemsInChangesetQuery);

                // A result of any other type is treated as no revisions.
                var revInfos = info as List<RevisionInfo>;

                if (revInfos == null || revInfos.Count == 0)
                    return;

                // Only the item ids matter, so the dictionary serves as a set.
                foreach (RevisionInfo revisionInfo in revInfos)
                    mItemsInBranchCache[revisionInfo.ItemId] = null;
            }

            readonly RepId mRepId;
            readonly long mTargetBranchId;
            readonly IItemHandler mItemHandler;

            Dictionary<long, object> mItemsInBranchCache;
            /// <summary>
            /// Filled by ResolveRevisions and read by GetResolvedRevision.
            /// </summary>
            Dictionary<long, RevisionInfo> mRevisionsCache =
                new Dictionary<long, RevisionInfo>();

            static readonly ILog mLog = LogManager.GetLogger("Diff");
        }
    }
}
