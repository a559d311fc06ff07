/*
 * Declares async notifications for one organization: new changesets on a branch, branch attribute
 * changes, code review status changes and repository renames.
 */
using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    public interface IMergebotTriggerService
    {
        Task NotifyNewChangesets(
            uint orgId,
            string repoName,
            string branchName);

        Task NotifyBranchAttributeChanged(
            uint orgId,
            string repoName,
            int branchId,
            string branchName,
            string attributeName,
            string attributeValue,
            string branchOwner,
            string branchComment);

        /// <summary>
        /// Synchronous per-organization query paired by name with NotifyBranchAttributeChanged.
        /// NeedNotifyCodeReviewChanged below does the same for NotifyCodeReviewStatusChanged.
        /// </summary>
        bool NeedNotifyBranchAttributeChanged(uint orgId);

        bool NeedNotifyCodeReviewChanged(uint orgId);

        Task NotifyCodeReviewStatusChanged(
            uint orgId,
            string repoName,
            int branchId,
            string branchName,
            string branchOwner,
            string branchComment,
            int reviewId,
            string reviewTitle,
            int reviewStatusId);

        Task NotifyRepositoryRenamed(
            uint orgId,
            string oldName,
            string newName);
    }
}
