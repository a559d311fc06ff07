/*
 * Answers merge-rule questions against the server: whether an attribute exists, what value an
 * attribute has on one object, whether a branch's code reviews are all in the approved status, and
 * which merge requests go from one branch to another. Every method wraps its query in a try/catch
 * that logs through LogException and returns false or null instead of throwing. A failed lookup
 * therefore reads the same as "rule not met" or "no data". Attribute and review queries go through
 * the handlers injected in the constructor, while merge requests come straight from the data query
 * factory.
 */
using Codice.LogWrapper;
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Data;
using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server.MergeRules;

namespace Codice.CM.Server.Merge
{
    public class MergeRuleOperations : IMergeRuleOperations
    {
        public MergeRuleOperations(
            IServerAttributeHandler attributeHandler,
            IServerItemHandler itemHandler)
        {
            mAttributeHandler = attributeHandler;
            mItemHandler = itemHandler;
        }

        bool IMergeRuleOperations.AttributeExists(
            uint orgId,
            RepId repId,
            string name,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                AttributeInfo attrInfo = mAttributeHandler.GetAttributeInfoByName(
                    orgId, repId, name, trId, user, clientMachine);
                
                // The handler's null result is taken to mean no attribute with that name exists in
                // the repository.
                return attrInfo != null;
            }
            catch (Exception ex)
            {
                LogException(
                    ex,
                    "Unable to find whether attribute '{0}' exists in repo with ID {1}",
                    name, repId);
                return false;
            }
        }

        string IMergeRuleOperations.GetAppliedAttributeValue(
            uint orgId,
            RepId repId,
            long objectId,
            string attributeName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                IList<AttributeRealizationInfo> attrReals =
                    mAttributeHandler.GetAttributeRealizationForObjects(
                        orgId,
                        repId,
                        attributeName,
                        new List<long>() { objectId },
                        trId,
                        user,
                        clientMachine);
                
                // Null means the attribute is not applied to the object. An applied attribute with
                // a null value comes back as an empty string, so callers can tell "applied but
                // empty" from "not applied".
                if (attrReals == null || attrReals.Count == 0 || attrReals[0] == null)
                {
                    return null;
                }

                return attrReals[0].Value ?? string.Empty;
            }
            catch (Exception ex)
            {
                LogException(
                    ex,
                    "Unable to find the applied attribute '{0}' to object with ID {1} in repo with ID {2}",
                    attributeName, objectId, repId);
                return null;
            }
        }

        bool IMergeRuleOperations.HasResolvedCodeReview(
            uint orgId,
            RepId repId,
            long srcBranchId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            try
            {
                // Matches reviews whose target is the source branch. Setting FieldType tells the
                // query which review field "targetid" refers to.
                Predicate predicate = new Predicate(
                    "targetid", "=", srcBranchId);
                predicate.FieldType = EnumQueryAttributeType.ReviewTargetId;
                IList reviews = (IList)mItemHandler.ExecuteSimpleQuery(
                    orgId,
                    repId,
                    new Query()
                    {
                        ObjectName = "review",
                        ObjectType = EnumQueryObjectType.Review,
                        Conditions = predicate,
                    },
                    trId,
                    user,
                    clientMachine);

                // A branch with no reviews at all does not count as having resolved reviews.
                if (reviews == null || reviews.Count == 0)
                {
                    return false;
                }

                // One review in any other status fails the whole check. For example, statuses {1,
                // 1, 0} give false, and {1, 1} gives true.
                foreach (ReviewInfo review in reviews)
                {
                    if (review.StatusId != REVIEW_STATUS_APPROVED_MAGIC_NUMBER)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogException(
                    ex,
                    "Unable to find whether branch with ID {0} has resolved code reviews in repo with ID {1}",
                    srcBranchId, repId);
                return false;
            }
        }

        List<ReviewInfo> IMergeRuleOperations.GetMergeRequests(
            uint orgId,
            RepId repId,
            long srcBranchId,
            long dstBranchId)
        {
            try
            {
                // The query takes a set of branch ids, so the single source branch is wrapped in a
                // one-element set.
                HashSet<long> srcBranchIdSet = new HashSet<long>() { srcBranchId };
                List<ReviewInfo> reviews = DataQueryFactory.Get().
                    GetMergeRequestsByBranchIds(orgId, repId, srcBranchIdSet);
                
                List<ReviewInfo> filteredReviews = new List<ReviewInfo>();

                // The query only filters by source branch, so the destination is matched here. A
                // source branch with requests to two targets keeps only the ones whose destination
                // is dstBranchId.
                foreach (ReviewInfo review in reviews)
                {
                    if (review.MergeDestinationBranchId == dstBranchId)
                    {
                        filteredReviews.Add(review);
                    }
                }

                return filteredReviews;
            }
            catch (Exception ex)
            {
                LogException(
                    ex,
                    "Unable to find merge requests from branch {0} to {1} in repo with ID {2}",
                    srcBranchId, dstBranchId, repId);
                // Null signals a failed query. An empty list means the query worked but found no
                // matching requests.
                return null;
            }    
        }

        /// <summary>
        /// Writes the formatted context and the exception message at error level. The stack trace
        /// is logged separately and only at debug level.
        /// </summary>
        static void LogException(
            Exception e,
            string messageFormat,
            params object[] args)
        {
            mLog.ErrorFormat(
                "{0}: {1}",
                string.Format(messageFormat, args), e.Message);
            mLog.DebugFormat(
                "Stack trace:{0}{1}",
                Environment.NewLine, e.StackTrace);
        }

        readonly IServerAttributeHandler mAttributeHandler;
        readonly IServerItemHandler mItemHandler;

        readonly static ILog mLog = LogManager.GetLogger(
            "MergeConstraintOperations");

        /// <summary>
        /// Review status id that HasResolvedCodeReview accepts; any other status makes it return
        /// false.
        /// </summary>
        const int REVIEW_STATUS_APPROVED_MAGIC_NUMBER = 1;
    }
}
