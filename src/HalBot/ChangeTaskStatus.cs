/*
 * Records the end of a task's processing in order: the branch status attribute in the repository,
 * the task status in the issue tracker, and then two notifications to the branch owner, one
 * formatted for Slack and one for email. Success sets the merged value and the tracker's merged
 * status and may clear the branch's stored reviews; failure sets the failed value and moves the
 * task to the open status. An error from the repository call stops the rest, while tracker errors
 * are only logged. The time reported is measured from the last dequeued job.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;
using TrunkBot;

using HalBot.Configuration;

namespace HalBot
{
    /// <summary>
    /// Marks a processed task as merged or as failed: the branch status attribute, the status of
    /// the task in the issue tracker, and the notifications to the branch owner.
    /// </summary>
    internal static class ChangeTaskStatus
    {
        internal static async Task SetTaskAsIntegrated(
            PrettyNotification.IntegratedReason reason,
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            Branch branch,
            BranchesQueueStorage.LastDequeuedJob taskProcessingJob,
            string taskNumber,
            string taskTitle,
            string taskUrl,
            string message,
            HalBotConfiguration.PlasticSCM.StatusAttribute statusAttrConfig,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            HalBotConfiguration.Notifier slackConfig,
            HalBotConfiguration.Notifier emailConfig,
            bool isApprovedCodeReviewFilterEnabled,
            string reviewsStorageFile)
        {
            // The attribute is written first; if this call throws, neither the tracker nor the
            // owner hears of the result.
            await repoApi.ChangeBranchAttributeValue(
                branch.Repository, branch.FullName,
                statusAttrConfig.StatusAttrName, statusAttrConfig.MergedValue);

            // The merged status is null when no statuses are configured, and then the tracker is
            // not touched.
            await SetIssueStatus(
                issueTracker, jiraConfig, taskNumber,
                jiraConfig?.Statuses?.Merged);

            // The reviews of a merged branch are done with.
            if (isApprovedCodeReviewFilterEnabled && !string.IsNullOrEmpty(reviewsStorageFile))
            {
                // Each review stored for this branch id and repository is deleted one by one
                // through the reviews file.
                foreach (Review review in ReviewsStorage.GetBranchReviews(
                    branch.Repository, branch.Id, reviewsStorageFile))
                {
                    ReviewsStorage.DeleteReview(review, reviewsStorageFile);
                }
            }

            // Zero when no job was recorded, otherwise the time since the branch was dequeued.
            TimeSpan processingTime = GetProcessingTime(taskProcessingJob);

            // The Slack text carries a successful status decoration and the processing time; the
            // email text below has no processing time.
            await Notifier.Message(notifier, userProfile, branch.Owner,
                PrettyNotification.Slack.DecorateWithStatus(
                    PrettyNotification.TaskStatus.Successful,
                    PrettyNotification.Slack.ForIntegratedTask(
                        reason, taskNumber, taskTitle, taskUrl, processingTime, message)),
                slackConfig);

            await Notifier.Message(notifier, userProfile, branch.Owner,
                PrettyNotification.Email.ForIntegratedTask(
                    reason, taskNumber, taskTitle, taskUrl, message),
                emailConfig);
        }

        internal static async Task SetTaskAsFailed(
            PrettyNotification.FailedReason reason,
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            Branch branch,
            BranchesQueueStorage.LastDequeuedJob taskProcessingJob,
            string taskNumber,
            string taskTitle,
            string taskUrl,
            string message,
            HalBotConfiguration.PlasticSCM.StatusAttribute statusAttrConfig,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            HalBotConfiguration.Notifier slackConfig,
            HalBotConfiguration.Notifier emailConfig)
        {
            await repoApi.ChangeBranchAttributeValue(
                branch.Repository, branch.FullName,
                statusAttrConfig.StatusAttrName, statusAttrConfig.FailedValue);

            // A failed task goes to the tracker's configured open status, not to a failed one.
            await SetIssueStatus(
                issueTracker, jiraConfig, taskNumber,
                jiraConfig?.Statuses?.Open);

            TimeSpan processingTime = GetProcessingTime(taskProcessingJob);

            await Notifier.Message(notifier, userProfile, branch.Owner,
                PrettyNotification.Slack.DecorateWithStatus(
                    PrettyNotification.TaskStatus.Failed,
                    PrettyNotification.Slack.ForFailedTask(
                        reason, taskNumber, taskTitle, taskUrl, processingTime, message)),
                slackConfig);

            await Notifier.Message(notifier, userProfile, branch.Owner,
                PrettyNotification.Email.ForFailedTask(
                    reason, taskNumber, taskTitle, taskUrl, message),
                emailConfig);
        }

        /// <summary>
        /// Without an issue tracker configured, or with the plug not connected, the tracker is
        /// left alone. A tracker error is logged: the branch status is what the bot relies on.
        /// </summary>
        static async Task SetIssueStatus(
            IIssueTrackerPlugService issueTracker,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            string taskNumber,
            string status)
        {
            // A missing plug name, status or task number skips the update without logging.
            if (jiraConfig == null || string.IsNullOrEmpty(jiraConfig.PlugName) ||
                string.IsNullOrEmpty(status) || string.IsNullOrEmpty(taskNumber))
                return;

            try
            {
                if (!issueTracker.IsIssueTrackerConnected(jiraConfig.PlugName))
                    return;

                // The field defaults to "status" when the configuration names no status field.
                await issueTracker.SetIssueFieldValue(
                    jiraConfig.PlugName, jiraConfig.ProjectKey, taskNumber,
                    jiraConfig.Fields?.Status ?? "status", status);
            }
            catch (Exception e)
            {
                // Only the exception message is logged and nothing is rethrown, so the
                // notifications still run.
                mLog.ErrorFormat("Unable to set the status of task {0} to '{1}': {2}",
                    taskNumber, status, e.Message);
            }
        }

        static TimeSpan GetProcessingTime(BranchesQueueStorage.LastDequeuedJob job)
        {
            if (job == null)
                return TimeSpan.Zero;

            // Both times come from DateTime.Now, so the difference is an elapsed local time; a job
            // dequeued at 10:00 and finished at 10:25 gives 25 minutes.
            return DateTime.Now - job.DequeuedTime;
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-ChangeTaskStatus");
    }
}
