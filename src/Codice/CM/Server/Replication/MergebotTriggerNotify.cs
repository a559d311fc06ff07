/*
 * Reports branch changes that replication has just applied to the destination repository to the
 * mergebot trigger service: code review status changes and branch attribute changes. Each entry
 * point filters the applied items, loads the destination branches (and attributes) with data
 * queries, and then sends one notification per item that resolves. Each notification carries the
 * repository name and the branch owner's name. Owner names come from GetSeidName, using a cache
 * that lives for one call and is shared across its loop. Attribute notifications use the
 * ObjectTranslator to turn the source ids in each realization into destination object ids before
 * querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Data;
using Codice.CM.Server.Serialization.Replication;
using Codice.CM.Server.Devops;
using SecurityManager;

namespace Codice.CM.Server.Replication
{
    /// <summary>
    /// Tells the mergebot trigger service about branch changes applied by replication. Each method
    /// returns before any query when there is nothing to report, when the service is absent, or
    /// when it is not interested in the organization.
    /// </summary>
    internal static class MergebotTriggerNotify
    {
        /// <summary>
        /// Reviews are matched back to branches through TargetId, which is compared with the branch
        /// object id. A review whose branch is not returned by the query gets no notification.
        /// </summary>
        internal static void BranchesReviewsChanged(
            uint orgId,
            RepId repId,
            List<ReviewInfo> appliedReviewInfos,
            Guid trId)
        {
            if (appliedReviewInfos.Count == 0)
                return;

            IMergebotTriggerService mergebotTriggerService =
                ServiceGarage.Get().GetMergebotTriggerService();

            if (mergebotTriggerService == null ||
                !mergebotTriggerService.NeedNotifyCodeReviewChanged(orgId))
                return;

            // Only reviews that target branches are notified. Their TargetId holds the branch
            // object id.
            List<long> changedBranchIds = appliedReviewInfos
                .Where(x => x.TargetType == ObjectType.Branch)
                .Select(y => y.TargetId).ToList();

            if (changedBranchIds.Count == 0)
                return;

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            // Shared across the loop, so each owner SEID is resolved at most once per call.
            Dictionary<SEID, string> resolvedSeidsCache = new Dictionary<SEID, string>();
            // All branch ids go into one batched query. The ids are passed as a new list, so the
            // query never holds the LINQ result itself.
            List<BranchInfo> changedBranches =
                DataQueryFactory.Get().GetBranchInfos(
                    orgId, repId, new List<long>(changedBranchIds), trId);

            if (changedBranches.Count == 0)
                return;

            // Keyed by Id rather than BranchId, because a review's TargetId refers to the branch
            // object id. The indexer keeps the last branch if an id repeats.
            Dictionary<long, BranchInfo> changedBranchesByObjId = new Dictionary<long, BranchInfo>(
                changedBranches.Count);
            foreach (BranchInfo branch in changedBranches)
                changedBranchesByObjId[branch.Id] = branch;

            BranchInfo branchInfo;
            // One notification is sent per review, so two reviews of the same branch produce two
            // notifications.
            foreach (ReviewInfo review in appliedReviewInfos)
            {
                if (changedBranchesByObjId.TryGetValue(review.TargetId, out branchInfo))
                {
                    // The casts narrow the long branch id and review id to int for the service
                    // call.
                    mergebotTriggerService.NotifyCodeReviewStatusChanged(
                        orgId,
                        repInfo.Name,
                        (int)branchInfo.BranchId,
                        branchInfo.Name,
                        GetSeidName(orgId, branchInfo.Owner, resolvedSeidsCache),
                        branchInfo.Comment,
                        (int)review.Id,
                        review.Title,
                        review.StatusId);
                }
            }
        }

        /// <summary>
        /// SourceObject identifies the branch and AttributeId identifies the attribute, and both
        /// are source ids that must be translated. The branch map is built first, so an empty
        /// branch result skips the attribute queries and the repository query entirely.
        /// </summary>
        internal static void BranchesAttributesChanged(
            uint orgId,
            RepId repId,
            List<ReplicatedAttributeRealization> appliedAttReal,
            ObjectTranslator objectTranslator,
            Guid trId)
        {
            if (appliedAttReal.Count == 0)
                return;

            IMergebotTriggerService mergebotTriggerService =
                ServiceGarage.Get().GetMergebotTriggerService();

            if (mergebotTriggerService == null ||
                !mergebotTriggerService.NeedNotifyBranchAttributeChanged(orgId))
                return;

            // Both maps are keyed by the source ids carried in the attribute realizations, so each
            // realization can be matched to its branch and its attribute.
            Dictionary<long, BranchInfo> branchesBySrcId =
                GetBranchesBySrcId(
                    orgId, repId, appliedAttReal, trId, objectTranslator);

            if (branchesBySrcId.Count == 0)
                return;

            Dictionary<long, AttributeInfo> attributesBySrcId =
                GetAttributesBySrcId(
                    orgId, repId, appliedAttReal, trId, objectTranslator);

            if (attributesBySrcId.Count == 0)
                return;

            RepositoryInfo repInfo = RepositoryQueryFactory.Get().GetRepositoryInfo(orgId, repId);

            Dictionary<SEID, string> resolvedSeidsCache = new Dictionary<SEID, string>();

            foreach (ReplicatedAttributeRealization attributeRealization in appliedAttReal)
            {
                BranchInfo branch;
                AttributeInfo attInfo;

                // A realization is notified only when both its branch and its attribute resolve in
                // the destination.
                if (branchesBySrcId.TryGetValue(attributeRealization.SourceObject, out branch) &&
                    attributesBySrcId.TryGetValue(attributeRealization.AttributeId, out attInfo))
                {
                    mergebotTriggerService.NotifyBranchAttributeChanged(
                        orgId,
                        repInfo.Name,
                        (int)branch.BranchId,
                        branch.Name,
                        attInfo.Name,
                        attributeRealization.Value,
                        GetSeidName(orgId, branch.Owner, resolvedSeidsCache),
                        branch.Comment);
                }
            }
        }

        /// <summary>
        /// Translates each realization's SourceObject into a destination object id, loads those
        /// branches in one query, and returns them keyed by the original source id. For example,
        /// SourceObject 40 translated to object id 900 gives result[40] set to the branch whose
        /// BranchId is 900. Source objects unknown to the translator are left out.
        /// </summary>
        static Dictionary<long, BranchInfo> GetBranchesBySrcId(
            uint orgId,
            RepId repId,
            List<ReplicatedAttributeRealization> appliedAttReal,
            Guid trId,
            ObjectTranslator objectTranslator)
        {
            // Maps destination object ids back to source ids. Several realizations on the same
            // object collapse into one entry and one query.
            Dictionary<long, long> branchIdToSrcId = new Dictionary<long, long>(
                appliedAttReal.Count);

            foreach (ReplicatedAttributeRealization attributeRealization in appliedAttReal)
            {
                ReplicatedObjectInfoPusher replicatedBranchObjInfo =
                    objectTranslator.GetSrcObj(attributeRealization.SourceObject);

                if (!PusherObjectOperator.IsNull(ref replicatedBranchObjInfo))
                    branchIdToSrcId[replicatedBranchObjInfo.ObjectId] =
                        attributeRealization.SourceObject;
            }

            List<BranchInfo> changedBranches =
                DataQueryFactory.Get().GetBranchInfos(
                    orgId, repId, new List<long>(branchIdToSrcId.Keys), trId);

            Dictionary<long, BranchInfo> result = 
                new Dictionary<long, BranchInfo>(changedBranches.Count);

            foreach (BranchInfo branch in changedBranches)
            {
                long srcId;
                // Returned branches are matched on BranchId against the translated object ids. A
                // returned branch with no matching id is not added to the result.
                if (branchIdToSrcId.TryGetValue(branch.BranchId, out srcId))
                    result[srcId] = branch;
            }

            return result;
        }

        /// <summary>
        /// Unlike branches, attributes are loaded with one query per distinct attribute source id.
        /// The result is keyed by that source id, which is the AttributeId carried in the
        /// realizations.
        /// </summary>
        static Dictionary<long, AttributeInfo> GetAttributesBySrcId(
            uint orgId,
            RepId repId,
            List<ReplicatedAttributeRealization> appliedAttReal,
            Guid trId,
            ObjectTranslator objectTranslator)
        {
            Dictionary<long, AttributeInfo> results = new Dictionary<long, AttributeInfo>();
            HashSet<long> notExistingObjIds = new HashSet<long>();

            IDataQuery query = DataQueryFactory.Get();

            foreach (ReplicatedAttributeRealization attributeRealization in appliedAttReal)
            {
                // Each distinct attribute is queried at most once. Ids found missing are
                // remembered so they are not queried again.
                if (results.ContainsKey(attributeRealization.AttributeId) ||
                    notExistingObjIds.Contains(attributeRealization.AttributeId))
                    continue;

                ReplicatedObjectInfoPusher replicatedAttInfo =
                    objectTranslator.GetSrcObj(attributeRealization.AttributeId);

                // Translator misses are not recorded in notExistingObjIds. A repeated id is looked
                // up in the translator again, but it never reaches the query.
                if (PusherObjectOperator.IsNull(ref replicatedAttInfo))
                    continue;

                AttributeInfo att =
                    query.GetAttributeInfo(orgId, repId, replicatedAttInfo.ObjectId, trId);

                // A null query result is remembered as missing, so later realizations with the
                // same attribute skip both the translator and the query.
                if (att == null)
                    notExistingObjIds.Add(attributeRealization.AttributeId);
                else
                    results[attributeRealization.AttributeId] = att;
            }

            return results;
        }

        /// <summary>
        /// Turns an owner SEID into a display name. Each result, including a fallback, is cached in
        /// the dictionary the caller shares across its loop.
        /// </summary>
        static string GetSeidName(
            uint orgId, 
            SEID owner, 
            Dictionary<SEID, string> resolvedSeidsCache)
        {
            // A missing owner is reported as an empty name.
            if (owner == null)
                return string.Empty;

            string result;
            if (resolvedSeidsCache.TryGetValue(owner, out result))
                return result;

            // If resolution throws, the failure is logged and the raw SEID data becomes the name.
            // This way one owner that cannot be resolved does not stop the remaining
            // notifications.
            try
            {
                result = SecurityFactory.GetNameFromSeid(orgId).GetNameFromSeid(owner);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Seid {0} cannot be resolved. Error: {1}", 
                    owner.Data, ex.Message);
                result = owner.Data;
            }

            // Add cannot hit a duplicate key here, because a cached owner has already returned
            // through the TryGetValue above.
            resolvedSeidsCache.Add(owner, result);
            return result;
        }

        /// <summary>
        /// Uses the same Replication logger name as LinksPusher, so both classes write to one log
        /// category.
        /// </summary>
        static readonly LogWrapper.ILog mLog = LogWrapper.LogManager.GetLogger("Replication");
    }
}
