/*
 * Fetches the reviews and review comments of a repository and records both in the
 * replicated-objects set. It writes the comments into the package before the reviews. For a review
 * whose target is a changeset, the target id is rewritten through the changeset translator, while
 * reviews on other target types keep the id returned by the query. Each written list's size goes
 * into the matching info count.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal class ReviewsCloner
    {
        internal ReviewsCloner(
            IClonerQuery clonerQuery,
            ReplicatedObjects replicatedObjects,
            ChangesetTranslator csetTranslator,
            ICancelableProcess cancelableProcess)
        {
            mClonerQuery = clonerQuery;
            mReplicatedObjects = replicatedObjects;
            mCsetTranslator = csetTranslator;
            mCancelableProcess = cancelableProcess;
        }

        internal void FetchReviews(
            uint orgId,
            RepId repId,
            PackageWriter writer,
            ReplicatedDataInfo info)
        {
            List<ReviewInfo> reviews = GetReviews(orgId, repId);
             // Both lists are fetched before anything is written, and comments are serialized
             // ahead of reviews, so changing these lines changes the package layout.
             List<ReviewCommentInfo> reviewComments = GetReviewComments(orgId, repId);

            writer.SerializeReviewComments(reviewComments);
            info.CreatedReviewComments = reviewComments.Count;

            writer.SerializeReviews(reviews);
            info.CreatedReviews = reviews.Count;
        }

        List<ReviewInfo> GetReviews(uint orgId, RepId repId)
        {
            List<ReviewInfo> reviews = mClonerQuery.GetAllReviews(orgId, repId, mCancelableProcess);

            foreach (ReviewInfo reviewInfo in reviews)
            {
                // Each review is recorded before its target id is translated.
                mReplicatedObjects.Add(ReplicatedObjectBuilder.BuildReplicatedObjectInfo(reviewInfo));
                // Only changeset targets are translated; for example, a review targeting a branch
                // keeps its TargetId as fetched.
                if (reviewInfo.TargetType == ObjectType.ChangeSet)
                    reviewInfo.TargetId = mCsetTranslator.TranslateChangesetIdToObjectId(reviewInfo.TargetId);
            }

            return reviews;
        }

        List<ReviewCommentInfo> GetReviewComments(uint orgId, RepId repId)
        {
            List<ReviewCommentInfo> reviewComments =
                mClonerQuery.GetAllReviewComments(orgId, repId, mCancelableProcess);

            ReplicatedObjectBuilder.StoreReplicatedObjects<ReviewCommentInfo>(reviewComments, mReplicatedObjects);

            return reviewComments;
        }

        IClonerQuery mClonerQuery;
        ReplicatedObjects mReplicatedObjects;
        ChangesetTranslator mCsetTranslator;
        ICancelableProcess mCancelableProcess;
    }
}
