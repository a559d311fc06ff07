/*
 * Reads from the backend the objects a branch replication sends, mostly narrowed by branch id or
 * by lists of ids. Most reads take a ReplicatorProgress to report on. GetBranchesFromIds and
 * GetUnconnectedObjects take only an ICancelableProcess, and GetSeidsFromIds takes neither.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Data.Replication
{
    /// <summary>
    /// Reads from the backend the objects of a branch that a replication (push or pull) sends.
    /// </summary>
    public interface IReplicatorQuery
    {
        /// <summary>
        /// itemIdsToLoad narrows the items read for the branch.
        /// </summary>
        List<ItemInfo> GetBranchItems(
            uint orgId, RepId repId, long branchId, ICollection<long> itemIdsToLoad,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        /// <summary>
        /// Reads branches by id rather than by one branch id.
        /// </summary>
        List<BranchInfo> GetBranchesFromIds(
            uint orgId, RepId repId, ICollection<long> branchIds, ICancelableProcess cancelableProcess);

        List<MarkerInfo> GetBranchLabels(
            uint orgId, RepId repId, long brId,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        List<ReviewInfo> GetBranchReviews(
            uint orgId, RepId repId, long branchId,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        /// <summary>
        /// Takes a list of review ids, such as the ids of the reviews GetBranchReviews returns.
        /// </summary>
        List<ReviewCommentInfo> GetReviewComments(
            uint orgId, RepId repId, List<long> reviewsIds,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        List<ReplicatedAttributeRealization> GetAttributeRealizationsFromBranchObjects(
            uint orgId, RepId repId, long branchId,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        List<AttributeInfo> GetAttributes(
            uint orgId, RepId repId, List<long> attributeIdsToLoad,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        List<ChangesetInfo> GetChangesets(
            uint orgId, RepId repId, long branchId,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        /// <summary>
        /// Reads changesets by id rather than by branch.
        /// </summary>
        List<ChangesetInfo> GetPartialChangesets(
            uint orgId, RepId repId, List<long> pendingToReadCsetIds,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        /// <summary>
        /// Unlike the other reads, this one is bounded by a date range and is given a map of
        /// replicated objects keyed by long.
        /// </summary>
        List<ReplicatedMoveRealization> GetMoveRealizations(
            uint orgId, RepId repId, DateTime startingDate, DateTime endDate,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        /// <summary>
        /// Has no cancel or progress argument.
        /// </summary>
        List<SEID> GetSeidsFromIds(uint orgId, RepId repId, List<long> seidIds);

        List<ReplicatedObjectInfoPusher> GetUnconnectedObjects(
            uint orgId, RepId repId, List<long> unconnectedIds, ICancelableProcess cancelableProcess);

        /// <summary>
        /// addedLinkReals is a collection of ids passed in alongside the branch id.
        /// </summary>
        List<ReplicatedLinkRealization> GetLinkRealizations(
            uint orgId, RepId repId, long branchId, ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        /// <summary>
        /// Takes interval ids and interval source ids as two separate lists, plus the same kind of
        /// addedLinkReals collection as GetLinkRealizations.
        /// </summary>
        List<ReplicatedLinkRealization> GetRelatedIntervals(
            uint orgId, RepId repId, List<long> intervalIds, List<long> intervalRealSrcIds,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        List<LinkInfo> GetLinksById(
            uint orgId, RepId repId, List<long> linkIds,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);

        /// <summary>
        /// Reads revision merges for the given link realization ids.
        /// </summary>
        List<ReplicatedRevisionMerge> GetRevisionMerges(
            uint orgId, RepId repId, List<long> relevantLinkRealIds,
            ICancelableProcess cancelableProcess, ReplicatorProgress replicatorProgress);
    }
}
