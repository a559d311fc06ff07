/*
 * Declares what merge rules need from the server: whether an attribute exists, the value of an
 * attribute applied to an object, whether a source branch has a resolved code review, and the
 * review entries between two branches.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Server.MergeRules
{
    public interface IMergeRuleOperations
    {
        bool AttributeExists(
            uint orgId,
            RepId repId,
            string name,
            System.Guid trId,
            SEID user,
            string clientMachine);

        string GetAppliedAttributeValue(
            uint orgId,
            RepId repId,
            long objectId,
            string attributeName,
            System.Guid trId,
            SEID user,
            string clientMachine);

        bool HasResolvedCodeReview(
            uint orgId,
            RepId repId,
            long srcBranchId,
            System.Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Unlike the other three members, it takes no transaction id, user or client machine, only
        /// the organization, the repository and the two branch ids.
        /// </summary>
        List<ReviewInfo> GetMergeRequests(
            uint orgId,
            RepId repId,
            long srcBranchId,
            long dstBranchId);
    }
}
