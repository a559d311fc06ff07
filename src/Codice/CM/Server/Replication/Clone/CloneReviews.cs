/*
 * Collects every review and review comment of one repository for a clone and writes them into the
 * package. Each item is registered in the shared replicated-object set with its id, GUID and the
 * owner's repository seid id, with no ACL. Reviews that target a changeset have their target id
 * rewritten through the changeset translator before they are written. Fetch gathers reviews first
 * and comments second, but serializes comments ahead of reviews, then records each list's count in
 * the info object.
 */
using System.Collections.Generic;

using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace Codice.CM.Server.Replication.Clone
{
    internal static class CloneReviews
    {
        /// <summary>
        /// The counts stored in info are the list sizes, so an empty repository records zero for
        /// both.
        /// </summary>
        internal static void Fetch(
            uint orgId,
            RepId repId,
            IClonerQuery clonerQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatedObjects replicatedObjects,
            PackageWriter writer,
            ReplicatedDataInfo info,
            ChangesetTranslator csetTranslator,
            ICancelableProcess cancelableProcess)
        {
            List<ReviewInfo> reviewInfoList = GetReviews(
                orgId,
                repId,
                clonerQuery,
                cachedSeidQuery,
                replicatedObjects,
                csetTranslator,
                cancelableProcess);

            List<ReviewCommentInfo> reviewCommentInfoList = GetReviewComments(
                orgId,
                repId,
                clonerQuery,
                cachedSeidQuery,
                replicatedObjects,
                cancelableProcess);

            // Comments go into the package before reviews, even though reviews were gathered
            // first.
            writer.SerializeReviewComments(reviewCommentInfoList);
            info.CreatedReviewComments = reviewCommentInfoList.Count;

            writer.SerializeReviews(reviewInfoList);
            info.CreatedReviews = reviewInfoList.Count;
        }

        static List<ReviewInfo> GetReviews(
            uint orgId,
            RepId repId,
            IClonerQuery clonerQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatedObjects replicatedObjects,
            ChangesetTranslator csetTranslator,
            ICancelableProcess cancelableProcess)
        {
            List<ReviewInfo> reviewInfoList = clonerQuery.GetAllReviews(orgId, repId, cancelableProcess);
            foreach (ReviewInfo reviewInfo in reviewInfoList)
            {
                // The owner's seid id comes back from the cached query and is cast to int for the
                // replicated-object entry.
                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(reviewInfo.Id, reviewInfo.GUID,
                        (int)cachedSeidQuery.GetRepositorySeidId(reviewInfo.Owner)));

                // Only changeset targets are translated; any other target type keeps its TargetId
                // unchanged. The change is made on the list items themselves, so the serialized
                // reviews carry the translated ids.
                if (reviewInfo.TargetType == ObjectType.ChangeSet)
                {
                    reviewInfo.TargetId = csetTranslator.TranslateChangesetIdToObjectId(reviewInfo.TargetId);
                }
            }
            return reviewInfoList;
        }

        static List<ReviewCommentInfo> GetReviewComments(
            uint orgId,
            RepId repId,
            IClonerQuery clonerQuery,
            CachedSeidQuery cachedSeidQuery,
            ReplicatedObjects replicatedObjects,
            ICancelableProcess cancelableProcess)
        {
            // Comments have no target to translate, so each one only needs registering.
            List<ReviewCommentInfo> reviewCommentInfoList = clonerQuery.GetAllReviewComments(orgId, repId, cancelableProcess);
            foreach (ReviewCommentInfo reviewCommentInfo in reviewCommentInfoList)
            {
                replicatedObjects.Add(
                    ReplicatedObjectBuilder.BuildReplicatedObjectInfoWithoutAcl(reviewCommentInfo.Id, reviewCommentInfo.GUID,
                        (int)cachedSeidQuery.GetRepositorySeidId(reviewCommentInfo.Owner)));
            }
            return reviewCommentInfoList;
        }
    }
}
