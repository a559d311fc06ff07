/*
 * Lists, for one repository of an organization, each kind of object a clone copies. Every list
 * read takes an ICancelableProcess so that a long read can be stopped.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Data.Replication
{
    /// <summary>
    /// Reads every object of a repository from the backend, for a clone.
    /// </summary>
    public interface IClonerQuery
    {
        /// <summary>
        /// Each GetAll method returns whole lists, so a large repository is held in memory per
        /// call.
        /// </summary>
        List<BranchInfo> GetAllBranches(uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<ChangesetInfo> GetAllChangesets(uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<ItemInfo> GetAllItems(uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<MarkerInfo> GetAllLabels(uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<LinkInfo> GetAllLinks(uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        /// <summary>
        /// Link realizations, revision merges, move realizations and attribute realizations are
        /// read apart from the links, revisions and attributes they refer to.
        /// </summary>
        List<ReplicatedLinkRealization> GetAllLinkRealizations(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<ReplicatedRevisionMerge> GetAllRevisionMerges(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<ReplicatedMoveRealization> GetAllMoveRealizations(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<AttributeInfo> GetAllAttributes(uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<ReplicatedAttributeRealization> GetAllAttributeRealizations(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<ReviewInfo> GetAllReviews(uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        List<ReviewCommentInfo> GetAllReviewComments(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess);

        /// <summary>
        /// Takes only the organization, unlike the list reads, which also need a repository.
        /// </summary>
        ISeidIdResolver GetSeidIdResolver(uint orgId);
    }
}
