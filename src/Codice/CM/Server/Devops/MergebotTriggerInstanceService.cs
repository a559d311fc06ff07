/*
 * Forwards server events to the mergebot instances of an organization that subscribe to each kind
 * of event: new changesets, branch attribute changes, code review status changes and repository
 * renames. Subscribers are fetched from MergebotInstances by orgId on every call. Each one is
 * awaited before the next is notified, so a slow mergebot delays those after it, and an exception
 * ends the loop for the rest. The NeedNotify methods let callers check for listeners before
 * gathering event data.
 */
using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    internal class MergebotTriggerInstanceService : IMergebotTriggerService
    {
        internal MergebotTriggerInstanceService(
            MergebotInstances mergebotInstances)
        {
            mMergebotInstances = mergebotInstances;
        }

        async Task IMergebotTriggerService.NotifyNewChangesets(
            uint orgId, string repoName, string branchName)
        {
            var mergebotsToNotify = mMergebotInstances.GetSubscribersToNewChangeset(orgId);

            if (mergebotsToNotify.Count == 0)
                return;

            foreach (INotifyMergebotTriggerActions mergebot in mergebotsToNotify)
            {
                await mergebot.NotifyNewChangesets(repoName, branchName);
            }
        }

        async Task IMergebotTriggerService.NotifyBranchAttributeChanged(
            uint orgId,
            string repoName,
            int branchId,
            string branchName,
            string attributeName,
            string attributeValue,
            string branchOwner,
            string branchComment)
        {
            var mergebotsToNotify = mMergebotInstances
                .GetSubscribersToBranchAttributeChanged(orgId);

            if (mergebotsToNotify.Count == 0)
                return;

            foreach (INotifyMergebotTriggerActions mergebot in mergebotsToNotify)
            {
                await mergebot.NotifyBranchAttributeChanged(
                    repoName,
                    branchId,
                    branchName,
                    attributeName,
                    attributeValue,
                    branchOwner,
                    branchComment);
            }
        }

        /// <summary>
        /// The numeric reviewStatusId is passed through TranslateCodeReviewStatus.Translate before
        /// it reaches each subscriber, so mergebots never receive the raw number.
        /// </summary>
        async Task IMergebotTriggerService.NotifyCodeReviewStatusChanged(
            uint orgId,
            string repoName,
            int branchId,
            string branchName,
            string branchOwner,
            string branchComment,
            int reviewId,
            string reviewTitle,
            int reviewStatusId)
        {
            var mergebotsToNotify = mMergebotInstances
                .GetSubscribersToCodeReviewStatusChanged(orgId);

            if (mergebotsToNotify.Count == 0)
                return;

            foreach (INotifyMergebotTriggerActions mergebot in mergebotsToNotify)
            {
                await mergebot.NotifyCodeReviewStatusChanged(
                    repoName,
                    branchId,
                    branchName,
                    branchOwner,
                    branchComment,
                    reviewId,
                    reviewTitle,
                    TranslateCodeReviewStatus.Translate(reviewStatusId));
            }
        }

        async Task IMergebotTriggerService.NotifyRepositoryRenamed(
            uint orgId, string oldName, string newName)
        {
            var mergebotsToNotify = mMergebotInstances
                .GetSubscribersToRepositoryRenamed(orgId);

            if (mergebotsToNotify.Count == 0)
                return;

            foreach (INotifyMergebotTriggerActions mergebot in mergebotsToNotify)
            {
                await mergebot.NotifyRepositoryRenamed(oldName, newName);
            }
        }

        /// <summary>
        /// True when at least one mergebot of the organization subscribes to branch attribute
        /// changes. Subscribers are fetched again on the later notify call, so the answer can
        /// change before NotifyBranchAttributeChanged runs.
        /// </summary>
        bool IMergebotTriggerService.NeedNotifyBranchAttributeChanged(uint orgId)
        {
            return mMergebotInstances.GetSubscribersToBranchAttributeChanged(orgId).Count > 0;
        }

        /// <summary>
        /// The same check for code review status changes, with the same chance that subscribers
        /// change before the notify call.
        /// </summary>
        bool IMergebotTriggerService.NeedNotifyCodeReviewChanged(uint orgId)
        {
            return mMergebotInstances.GetSubscribersToCodeReviewStatusChanged(orgId).Count > 0;
        }

        readonly MergebotInstances mMergebotInstances;
    }
}
