/*
 * Declares the server events passed on to a running mergebot, each as an awaitable call: new
 * changesets on a branch, a branch attribute change, a code review status change and a repository
 * rename. The branch events carry the branch owner and comment along.
 */
using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Trigger events a mergebot running in the server is told about.
    /// </summary>
    public interface INotifyMergebotTriggerActions
    {
        Task NotifyNewChangesets(string repoName, string branchName);

        Task NotifyBranchAttributeChanged(
            string repoName, int branchId, string branchName, string attributeName,
            string attributeValue, string branchOwner, string branchComment);

        Task NotifyCodeReviewStatusChanged(
            string repoName, int branchId, string branchName, string branchOwner,
            string branchComment, int reviewId, string reviewTitle, string reviewStatus);

        Task NotifyRepositoryRenamed(string oldName, string newName);
    }
}
