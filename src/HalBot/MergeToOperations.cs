/*
 * Runs the two merges that take a task's branch into the main branch and turns each merge status
 * into the task's outcome. TryMergeToShelve merges the branch into a shelve of the destination; if
 * nothing needs merging it marks the task integrated, and if the merge fails it marks the task
 * failed, in both cases returning no shelve. TryApplyShelve then merges that shelve into the
 * destination, which can send the branch back to the queue when the destination moved. Failures
 * share FailTask, which logs, adds an error entry to the merge report and marks the task failed.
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
    /// The two server-side merges of a task: first into a shelve of the main branch, which is
    /// built and tested, then that shelve into the main branch. A merge that can't be done marks
    /// the task as failed.
    /// </summary>
    internal static class MergeToOperations
    {
        /// <summary>
        /// Succeed is true only when a merge produced something: CreatedId is then the shelve id or
        /// the new changeset number, and the xlink changesets come from the same response.
        /// </summary>
        internal class Result
        {
            internal bool Succeed;
            internal int CreatedId;
            internal List<MergeToXlinkChangeset> CreatedXlinkChangesets;
        }

        internal static async Task<Result> TryMergeToShelve(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            Branch branch,
            BranchesQueueStorage.LastDequeuedJob taskProcessingJob,
            string destinationBranch,
            MergeReport mergeReport,
            string taskNumber,
            string taskTitle,
            string taskUrl,
            HalBotConfiguration.PlasticSCM.StatusAttribute statusAttrConfig,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            HalBotConfiguration.Notifier slackConfig,
            HalBotConfiguration.Notifier emailConfig,
            HalBotConfiguration.PlasticSCM.Encryption encryptionConfig,
            bool isApprovedCodeReviewFilterEnabled,
            string reviewsStorageFile)
        {
            // Without encryption settings the merge runs unencrypted with a null password.
            MergeToResponse response = await repoApi.MergeBranchTo(
                branch.Repository, branch.FullName, destinationBranch,
                GetComment(branch, taskTitle),
                MergeToOptions.CreateShelve,
                encryptionConfig?.Type ?? Codice.Utils.EncryptionType.Unencrypted,
                encryptionConfig?.Password);

            // A merge with nothing to merge means the branch is already in the destination.
            if (response.Status == MergeToResultStatus.MergeNotNeeded)
            {
                // Reported with the build-successful reason; the result still has Succeed false,
                // so the caller gets no shelve to build.
                await ChangeTaskStatus.SetTaskAsIntegrated(
                    PrettyNotification.IntegratedReason.BuildSuccessful,
                    issueTracker, notifier, repoApi, userProfile, branch,
                    taskProcessingJob, taskNumber, taskTitle, taskUrl,
                    string.Format("The branch {0} was already merged into {1}.",
                        branch.FullName, destinationBranch),
                    statusAttrConfig, jiraConfig, slackConfig, emailConfig,
                    isApprovedCodeReviewFilterEnabled, reviewsStorageFile);

                return new Result { Succeed = false };
            }

            // Any remaining status other than OK fails the task through FailTask.
            if (response.Status != MergeToResultStatus.OK)
            {
                await FailTask(issueTracker, notifier, repoApi, userProfile, branch,
                    taskProcessingJob, destinationBranch, mergeReport, taskNumber, taskTitle,
                    taskUrl, response, statusAttrConfig, jiraConfig, slackConfig, emailConfig);

                return new Result { Succeed = false };
            }

            // Shelves come back with negated ids; the shelve operations take them positive.
            return new Result
            {
                Succeed = true,
                CreatedId = Math.Abs(response.ChangesetNumber),
                CreatedXlinkChangesets = response.XlinkChangesets
            };
        }

        internal static async Task<Result> TryApplyShelve(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            Branch branch,
            BranchesQueueStorage.LastDequeuedJob taskProcessingJob,
            string destinationBranch,
            MergeReport mergeReport,
            string taskNumber,
            string taskTitle,
            string taskUrl,
            int shelveId,
            bool queueAgainOnFail,
            HalBotConfiguration.PlasticSCM.StatusAttribute statusAttrConfig,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            HalBotConfiguration.Notifier slackConfig,
            HalBotConfiguration.Notifier emailConfig,
            HalBotConfiguration.PlasticSCM.Encryption encryptionConfig)
        {
            // The shelve is merged with EnsureNoDstChanges; the statuses that report a changed
            // destination are handled below.
            MergeToResponse response = await repoApi.MergeShelveTo(
                branch.Repository, shelveId, destinationBranch,
                GetComment(branch, taskTitle),
                MergeToOptions.EnsureNoDstChanges,
                encryptionConfig?.Type ?? Codice.Utils.EncryptionType.Unencrypted,
                encryptionConfig?.Password);

            if (response.Status == MergeToResultStatus.OK)
            {
                // Unlike the shelve id, the changeset number of the applied merge is returned as
                // it comes.
                return new Result
                {
                    Succeed = true,
                    CreatedId = response.ChangesetNumber,
                    CreatedXlinkChangesets = response.XlinkChangesets
                };
            }

            // The destination moved while the shelve was tested: the branch goes back to the
            // queue (its status is set to resolved again) instead of failing.
            if (queueAgainOnFail && IsDestinationChanged(response.Status))
            {
                // Only the status attribute is reset to the resolved value; no tracker update,
                // notification or report entry is made in this case.
                mLog.InfoFormat(
                    "{0} changed while testing {1}; the branch is queued again.",
                    destinationBranch, branch.FullName);

                await repoApi.ChangeBranchAttributeValue(
                    branch.Repository, branch.FullName,
                    statusAttrConfig.StatusAttrName, statusAttrConfig.ResolvedValue);

                // Also false, so the caller can't tell this case from a failure by the result
                // alone.
                return new Result { Succeed = false };
            }

            // Without queueAgainOnFail, a changed destination fails the task like any other
            // status.
            await FailTask(issueTracker, notifier, repoApi, userProfile, branch,
                taskProcessingJob, destinationBranch, mergeReport, taskNumber, taskTitle,
                taskUrl, response, statusAttrConfig, jiraConfig, slackConfig, emailConfig);

            return new Result { Succeed = false };
        }

        static async Task FailTask(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            Branch branch,
            BranchesQueueStorage.LastDequeuedJob taskProcessingJob,
            string destinationBranch,
            MergeReport mergeReport,
            string taskNumber,
            string taskTitle,
            string taskUrl,
            MergeToResponse response,
            HalBotConfiguration.PlasticSCM.StatusAttribute statusAttrConfig,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            HalBotConfiguration.Notifier slackConfig,
            HalBotConfiguration.Notifier emailConfig)
        {
            // TrimEnd drops the trailing space left when the response has no message, so the text
            // then ends at the status and its period.
            string message = string.Format(
                "Can't merge branch {0} into {1}: {2}. {3}",
                branch.FullName, destinationBranch, response.Status, response.Message).TrimEnd();

            mLog.Warn(message);

            // The report entry is added before the task status change, so it is there even if that
            // change throws.
            BuildMergeReport.SetUnexpectedExceptionProperty(mergeReport, branch.FullName, message);

            // Every merge failure uses the Exception reason, whatever the status was.
            await ChangeTaskStatus.SetTaskAsFailed(
                PrettyNotification.FailedReason.Exception,
                issueTracker, notifier, repoApi, userProfile, branch,
                taskProcessingJob, taskNumber, taskTitle, taskUrl, message,
                statusAttrConfig, jiraConfig, slackConfig, emailConfig);
        }

        static bool IsDestinationChanged(MergeToResultStatus status)
        {
            // Both a changed destination and a destination with multiple heads count as the
            // destination having moved.
            return status == MergeToResultStatus.DestinationChanges ||
                status == MergeToResultStatus.MultipleHeads;
        }

        static string GetComment(Branch branch, string taskTitle)
        {
            // Without a title the comment names only the branch; with one, "/main/scm123" and "Fix
            // login" give "Merged /main/scm123: Fix login".
            if (string.IsNullOrEmpty(taskTitle))
                return string.Format("Merged {0}", branch.FullName);

            return string.Format("Merged {0}: {1}", branch.FullName, taskTitle);
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-MergeToOperations");
    }
}
