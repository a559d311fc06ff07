/*
 * Filters reviews by reviewer name using two lookups done once, at build time. First the name
 * predicate is turned into seid ids through SeidQuery. Then the review users file is scanned with
 * FindByReviewUserReviewerIds, and the ReviewId of each row found is collected. Matches afterwards
 * only checks a review's Id against that set.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewReviewer : IFindCondition<ReviewRow>
    {
        private HashSet<int> mReviewIds;

        private FindByReviewReviewer(
            HashSet<int> reviewIds)
        {
            mReviewIds = reviewIds;
        }

        internal static FindByReviewReviewer Build(
            uint orgId,
            RepId repId,
            Func<string, bool> seidNameCondition,
            StorageFiles storageFiles)
        {
            HashSet<int> userIds = SeidQuery.FindRepositorySeidIdsForName(
                orgId, repId, seidNameCondition, storageFiles);

            HashSet<int> reviewIdsFound =
                GetReviewIdForReviewers(orgId, repId, userIds, storageFiles);

            return new FindByReviewReviewer(reviewIdsFound);
        }

        bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            return mReviewIds.Contains(current.Id);
        }

        /// <summary>
        /// A review listed under several matching reviewers appears once in the result, because the
        /// result is a set.
        /// </summary>
        private static HashSet<int> GetReviewIdForReviewers(
            uint orgId,
            RepId repId,
            HashSet<int> seidIds,
            StorageFiles storageFiles)
        {
            HashSet<int> result = new HashSet<int>();

            List<ReviewUserRow> foundReviewUsers =
                ReviewUserReader.Read(
                    new FindByReviewUserReviewerIds(seidIds),
                    storageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            foreach (ReviewUserRow reviewUserRow in foundReviewUsers)
            {
                result.Add(reviewUserRow.ReviewId);
            }

            return result;
        }
    }
}
