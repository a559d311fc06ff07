/*
 * Takes one queued branch through its merge pipeline and reports whether it was not ready, merged
 * or failed. TryProcessBranch calls TryProcessTask, which checks readiness, shelves a server-side
 * merge into the main branch and picks the next build number. TryProcessTask then builds that
 * shelve on CI unless a branch attribute says to skip, checks the shelve in and marks the task
 * integrated. With the new changeset, TryProcessBranch stamps the build number, may upgrade the
 * server, may re-enable release building and hands the changeset to release processing.
 * Cancellation is checked between stages and becomes Failed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using TrunkBot;

using HalBot.Configuration;
using HalBot.Messages;

namespace HalBot
{
    /// <summary>
    /// Stateless entry point: every collaborator and setting is passed on each call, and the only
    /// static member is the logger.
    /// </summary>
    internal static class ProcessBranch
    {
        /// <summary>
        /// Outcome of one attempt: NotReady means the branch was skipped without a change to its
        /// task status, Ok means its merge was checked in, and Failed covers errors, failed merges
        /// or builds, and cancellation.
        /// </summary>
        internal enum Result
        {
            NotReady,
            Ok,
            Failed,
        }

        /// <summary>
        /// Runs the task pipeline and, when it produced a changeset, does the post-merge work on
        /// it. Any exception escaping these steps is logged and turned into Failed instead of
        /// reaching the caller.
        /// </summary>
        internal static async Task<ProcessBranch.Result> TryProcessBranch(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            IReportMerge reportMerge,
            string botName,
            Branch branch,
            BranchesQueueStorage branchesQueue,
            HalBotConfiguration config,
            string reviewsStorageFile,
            string basePath,
            CancellationToken cancellationToken)
        {
            try
            {
                ProcessBranch.ProcessTaskResult result = await TryProcessTask(
                    issueTracker, notifier, ci, repoApi, userProfile, reportMerge, botName,
                    branch, branchesQueue, config, reviewsStorageFile, basePath, cancellationToken);

                // In the shown paths only an Ok result carries a changeset id other than -1,
                // because csetId is set only after the shelve is checked in. NotReady and Failed
                // therefore return here unchanged, and the rest runs only after a real check-in.
                if (result.CsetId == -1)
                    return result.Result;

                string buildNumber = result.BuildNumber;
                int csetId = result.CsetId;

                // Build number stamping and the server upgrade apply only to branches that
                // ProductBranch accepts from the name and configuration; other branches go
                // straight to the release steps below.
                if (ProductBranch.IsPlasticBranch(branch.FullName, config))
                {
                    mLog.InfoFormat("Setting new changeset build number:{0}", buildNumber);
                    // Writes the build number under BuildNumberAttrName on the new changeset;
                    // BuildNumber.GetLastBuildNumber reads that same attribute name on the main
                    // branch when a later task picks its number.
                    await repoApi.ChangeChangesetAttributeValue(
                        branch.Repository, csetId, config.Plastic.BuildNumberAttrName, buildNumber);

                    // When the upgrade is disabled, the branch owner is told on Slack that it was
                    // skipped.
                    if (config.Plastic.UpgradeServer)
                    {
                        // Checked before the upgrade because it waits two minutes and deploys; the
                        // merge is already checked in, so Failed here does not undo it.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            mLog.DebugFormat("Operation cancelled for branch {0}", branch.FullName);
                            return ProcessBranch.Result.Failed;
                        }

                        mLog.Info("Upgrading the server...");
                        await UpgradeServer(
                            notifier, ci, userProfile, buildNumber,
                            config.CiBuilder.Name, config.SlackNotifier, cancellationToken);
                    }
                    else
                    {
                        string msg = "The server upgrade was skipped!";
                        mLog.Info(msg);
                        await NotifySlack(
                            notifier, userProfile, branch.Owner, msg, config.SlackNotifier);
                    }
                }

                // Last cancellation point before the release work; as above, the checked-in
                // changeset stays in place.
                if (cancellationToken.IsCancellationRequested)
                {
                    mLog.DebugFormat("Operation cancelled for branch {0}", branch.FullName);
                    return ProcessBranch.Result.Failed;
                }

                mLog.Info("Enable release building if needed...");
                // Runs before the force-release check below. It re-enables release building only
                // when the branch's force-release attribute equals the override-broken value.
                await EnableReleaseBuildingIfNeeded(
                    notifier, repoApi, userProfile,
                    branch.Repository, branch.FullName, config.Plastic.MainBranch,
                    config.Plastic.ForceReleaseAttrConfig, config.Plastic.BrokenBuildAttrConfig,
                    config.SlackNotifier);

                // True for either configured force-release value, so a branch can force a release
                // with or without overriding a broken-build state; the flag is handed to release
                // processing.
                bool hasForceReleaseOn = await HasForceReleaseEnabled(
                    repoApi, branch.Repository, branch.FullName, config.Plastic.ForceReleaseAttrConfig);

                // Release processing receives the checked-in changeset id, not the branch.
                await ProcessRelease.TryProcessReleaseForChangeset(
                    issueTracker, notifier, ci, repoApi, userProfile, reportMerge, botName,
                    csetId, branchesQueue, config, basePath, cancellationToken,
                    hasForceReleaseOn);

                return ProcessBranch.Result.Ok;
            }
            catch (Exception ex)
            {
                // The message and stack trace go to the log; the caller only sees Failed.
                mLog.ErrorFormat(
                    "An error ocurred processing branch [{0}] : {1}{2}{3}",
                    branch.FullName, ex.Message, Environment.NewLine, ex.StackTrace);
                mLog.Debug(ex.StackTrace);

                return ProcessBranch.Result.Failed;
            }
        }

        /// <summary>
        /// Runs the merge pipeline for one branch, and the order of steps matters. Readiness and
        /// merge rules are checked before anything is created. The merge is shelved so that CI
        /// builds the exact merge result. The build number is fixed before the build so the CI job
        /// and the later changeset attribute agree. The shelve is checked in only after a passing
        /// or skipped build.
        /// </summary>
        static async Task<ProcessBranch.ProcessTaskResult> TryProcessTask(
            IIssueTrackerPlugService issueTrackerService,
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            IReportMerge reportMerge,
            string botName,
            Branch branch,
            BranchesQueueStorage branchesQueue,
            HalBotConfiguration config,
            string reviewsStorageFile,
            string basePath,
            CancellationToken cancellationToken)
        {
            // Declared outside the try so the catch and finally can see how far the pipeline got:
            // shelveId and xlinkShelves tell DeleteShelves what to remove, mergeReport is what
            // gets reported, and -1 means not created yet.
            string buildNumber = null;
            int csetId = -1;
            int shelveId = -1;
            List<MergeToXlinkChangeset> xlinkShelves = null;
            string taskNumber = null;
            MergeReport mergeReport = null;

            // Checked before anything is read or created, so a cancelled run leaves nothing to
            // clean up.
            if (cancellationToken.IsCancellationRequested)
            {
                mLog.DebugFormat("Operation cancelled for branch {0}", branch.FullName);
                return ProcessBranch.ProcessTaskResult.ResultFailed(buildNumber, csetId);
            }

            // Task number extraction has its own try, so a failure here returns Failed without the
            // main catch marking the task failed and without the finally reporting or deleting
            // anything.
            try
            {
                taskNumber = GetTaskNumber(branch, config);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Try process task {0} failed for branch {1}: {2}",
                    taskNumber, branch.FullName, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                return ProcessBranch.ProcessTaskResult.ResultFailed(buildNumber, csetId);
            }

            // Empty rather than null so the failure notification in the catch has values even when
            // the exception comes before the tracker was queried.
            string taskTitle = string.Empty;
            string taskUrl = string.Empty;

            try
            {
                mLog.InfoFormat("Checking if task for branch {0} is ready.", branch.FullName);

                // Checks run in order: a task number exists, code reviews are approved when that
                // filter is on, then the tracker status. The first failing check supplies the
                // reason logged below.
                ProcessBranch.TaskReadyResult taskCheck = await IsTaskReadyToProcess(
                    issueTrackerService, taskNumber,
                    config.Tracker.Jira,
                    config.Plastic.IsApprovedCodeReviewFilterEnabled,
                    branch.Repository, branch.Id,
                    reviewsStorageFile);

                if (!taskCheck.IsReady)
                {
                    mLog.InfoFormat("Task branch {0} is NOT ready. Reason: {1}",
                        branch.FullName, taskCheck.NotReadyReason);
                    // NotReady leaves the task status alone. The finally block still runs, with
                    // mergeReport still null and no shelves to delete.
                    return ProcessBranch.ProcessTaskResult.ResultNotReady();
                }

                // Merge rules defined on the repository can hold a branch back even when its task
                // is ready in the tracker.
                bool isMergeAllowed = await repoApi.IsMergeAllowed(
                    branch.Repository, branch.FullName, config.Plastic.MainBranch, cancellationToken);

                if (!isMergeAllowed)
                {
                    mLog.WarnFormat(
                        "Branch {0} is not yet ready to be merged because of defined " +
                        "merge rules. Jumping to next branch in the queue...",
                        branch.FullName);
                    return ProcessBranch.ProcessTaskResult.ResultNotReady();
                }

                mLog.InfoFormat("Obtaining task {0} title...", taskNumber);
                taskTitle = await GetTaskTitle(issueTrackerService, config.Tracker.Jira, taskNumber);

                mLog.InfoFormat("Obtaining task {0} url...", taskNumber);
                taskUrl = await GetTaskUrl(issueTrackerService, config.Tracker.Jira, taskNumber);

                mLog.InfoFormat("Building the merge report of task {0} ...", taskNumber);
                // The report starts from the branch's repository id and branch id, and later steps
                // add to it: title and url here, build time and outcome in TryBuildTask, and the
                // exception message in the catch.
                mergeReport = BuildMergeReport.Build(
                    await repoApi.GetBranchRepId(branch.Repository, branch.FullName, cancellationToken), branch.Id);
                BuildMergeReport.AddIssuePropertyForTask(mergeReport, taskTitle, taskUrl);

                if (cancellationToken.IsCancellationRequested)
                {
                    mLog.DebugFormat("Operation cancelled for branch {0}", branch.FullName);
                    return ProcessBranch.ProcessTaskResult.ResultFailed(buildNumber, csetId);
                }

                mLog.InfoFormat(
                    "Trying to shelve server-side-merge from {0} to {1}",
                    branch.FullName, config.Plastic.MainBranch);

                // Shelves the result of merging the branch into the main branch on the server,
                // together with any shelves created in xlinked repositories.
                MergeToOperations.Result resultShelve = await MergeToOperations.TryMergeToShelve(
                    issueTrackerService, notifier, repoApi, userProfile, branch,
                    branchesQueue.GetLastDequeuedJob(), config.Plastic.MainBranch,
                    mergeReport, taskNumber, taskTitle, taskUrl,
                    config.Plastic.StatusAttrConfig, config.Tracker.Jira,
                    config.SlackNotifier, config.EmailNotifier,
                    config.Plastic.EncryptionConfig,
                    config.Plastic.IsApprovedCodeReviewFilterEnabled, reviewsStorageFile);

                // Returns with no build number or changeset, and this method does not change the
                // task status on this path.
                if (!resultShelve.Succeed)
                    return ProcessBranch.ProcessTaskResult.ResultFailed();

                // Stored at once so the finally block deletes these shelves even if a later step
                // throws.
                shelveId = resultShelve.CreatedId;
                xlinkShelves = resultShelve.CreatedXlinkChangesets;

                mLog.InfoFormat("Obtaining build bumber for task {0} ...", taskNumber);
                // The next number is derived from the last one that BuildNumber.GetLastBuildNumber
                // reads from the main branch under BuildNumberAttrName.
                buildNumber = BuildNumber.GetNextBuildNumber(
                    await BuildNumber.GetLastBuildNumber(
                        repoApi, branch.Repository,
                        config.Plastic.MainBranch,
                        config.Plastic.BuildNumberAttrName));

                mLog.InfoFormat("Obtaining build name for task {0} ...", taskNumber);
                // Computed before the build so it can go to the CI plan in the build properties.
                string buildName = BuildName.PeekNextPlasticBuildName(basePath);

                mLog.InfoFormat("Testing branch {0} ...", branch.FullName);
                await NotifySlack(
                    notifier, userProfile, branch.Owner,
                    string.Format(
                        "Started building and testing task: {0} - {1}",
                        taskNumber, taskTitle),
                    config.SlackNotifier);

                if (cancellationToken.IsCancellationRequested)
                {
                    mLog.DebugFormat("Operation cancelled for branch {0}", branch.FullName);
                    return ProcessBranch.ProcessTaskResult.ResultFailed(buildNumber, csetId);
                }

                // A branch attribute can skip the CI plan. bool.TryParse accepts only "true" or
                // "false" in any letter case. Any other value, an empty string or null leaves
                // bHasToSkipBuildPlan false, so the build runs.
                string skipPlanAttrValue = await repoApi.GetBranchAttributeValue(
                    branch.Repository, branch.FullName,
                    config.Plastic.SkipPlanAttrConfig.SkipPlanAttrName);

                bool.TryParse(skipPlanAttrValue, out bool bHasToSkipBuildPlan);

                string buildExplanation = string.Empty;

                if (!bHasToSkipBuildPlan)
                {
                    // When the plan fails, TryBuildTask has already marked the task failed, so
                    // this path only returns.
                    BuildPlan.PlanResult buildResult = await TryBuildTask(
                        issueTrackerService, notifier, ci, repoApi, userProfile, branch,
                        branchesQueue.GetLastDequeuedJob(), mergeReport, taskNumber, taskTitle, taskUrl,
                        buildNumber, buildName, shelveId, config, cancellationToken);

                    if (!buildResult.Succeeded)
                        return ProcessBranch.ProcessTaskResult.ResultFailed();

                    buildExplanation = buildResult.Explanation;
                }

                mLog.InfoFormat(
                    "Checking-in shelved merged {0} from {1} to {2}",
                    shelveId, branch.FullName, config.Plastic.MainBranch);

                // Checks in the shelved merge; QueueAgainOnFail is passed to this step and to no
                // other.
                MergeToOperations.Result resultApplyShelve = await MergeToOperations.TryApplyShelve(
                    issueTrackerService, notifier, repoApi, userProfile, branch,
                    branchesQueue.GetLastDequeuedJob(), config.Plastic.MainBranch,
                    mergeReport, taskNumber, taskTitle, taskUrl, shelveId,
                    config.QueueAgainOnFail, config.Plastic.StatusAttrConfig,
                    config.Tracker.Jira,
                    config.SlackNotifier, config.EmailNotifier, config.Plastic.EncryptionConfig);

                if (!resultApplyShelve.Succeed)
                    return ProcessBranch.ProcessTaskResult.ResultFailed();

                // The new changeset on the main branch; this is the id that TryProcessBranch
                // stamps and releases.
                csetId = resultApplyShelve.CreatedId;

                mLog.InfoFormat("Setting branch {0} as 'integrated'...", branch.FullName);
                // The explanation is either the build plan's own text or, when the plan was
                // skipped, the fixed message from GetBuildExplanation.
                await ChangeTaskStatus.SetTaskAsIntegrated(
                    PrettyNotification.IntegratedReason.BuildSuccessful,
                    issueTrackerService, notifier, repoApi, userProfile, branch,
                    branchesQueue.GetLastDequeuedJob(), taskNumber, taskTitle, taskUrl,
                    GetBuildExplanation(bHasToSkipBuildPlan, taskNumber, buildExplanation),
                    config.Plastic.StatusAttrConfig, config.Tracker.Jira,
                    config.SlackNotifier, config.EmailNotifier,
                    config.Plastic.IsApprovedCodeReviewFilterEnabled, reviewsStorageFile);
            }
            catch (Exception exc)
            {
                mLog.ErrorFormat(
                    "Try process task {0} failed for branch {1}: {2}",
                    taskNumber, branch.FullName, exc.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, exc.StackTrace);

                // Any exception from the steps above marks the task failed with the exception
                // message, however far the pipeline got. If this call throws too, the exception
                // leaves after the finally runs, and TryProcessBranch's catch turns it into
                // Failed.
                await ChangeTaskStatus.SetTaskAsFailed(
                    PrettyNotification.FailedReason.Exception,
                    issueTrackerService, notifier, repoApi, userProfile,
                    branch, branchesQueue.GetLastDequeuedJob(),
                    taskNumber, taskTitle, taskUrl,
                    string.Format(
                        "Can't process branch {0} because of an unexpected error {1}.",
                        branch.FullName, exc.Message),
                    config.Plastic.StatusAttrConfig, config.Tracker.Jira,
                    config.SlackNotifier, config.EmailNotifier);

                // mergeReport is still null when the exception came before the report was built.
                if (mergeReport != null)
                    BuildMergeReport.SetUnexpectedExceptionProperty(
                        mergeReport, branch.FullName, exc.Message);

                return ProcessBranch.ProcessTaskResult.ResultFailed();
            }
            finally
            {
                // Runs on every exit from the main try, including the NotReady, Failed and
                // cancellation returns inside it.
                ReportMerge.Report(
                    reportMerge, botName,
                    branch.Repository, branch.FullName, mergeReport);

                // Runs after a successful check-in as well; SafeDeleteShelve ignores ids still at
                // -1.
                DeleteShelves(
                    repoApi, branch.Repository, shelveId, xlinkShelves);
            }

            // Reached only when the main try finished without returning, so csetId holds the
            // checked-in changeset.
            return ProcessBranch.ProcessTaskResult.ResultOk(buildNumber, csetId);
        }

        /// <summary>
        /// Chooses the text sent with the integrated status. For example, skip true and task "123"
        /// give "Task 123 building was skipped."; otherwise the plan's explanation passes through
        /// unchanged.
        /// </summary>
        static string GetBuildExplanation(
            bool bHasToSkipBuildPlan, string taskNumber, string buildResultExplanation)
        {
            if (bHasToSkipBuildPlan)
                return string.Format("Task {0} building was skipped.", taskNumber);

            return buildResultExplanation;
        }

        /// <summary>
        /// Immutable carrier of TryProcessTask's outcome. Its factories fix how the result pairs
        /// with a build number and a changeset id, where -1 means no changeset.
        /// </summary>
        class ProcessTaskResult
        {
            internal readonly ProcessBranch.Result Result;
            internal readonly string BuildNumber;
            internal readonly int CsetId;

            internal static ProcessBranch.ProcessTaskResult ResultOk(
                string build, int csetId)
            {
                return new ProcessBranch.ProcessTaskResult(
                    ProcessBranch.Result.Ok, build, csetId);
            }

            /// <summary>
            /// Used when neither a build number nor a changeset should reach the caller.
            /// </summary>
            internal static ProcessBranch.ProcessTaskResult ResultFailed()
            {
                return new ProcessBranch.ProcessTaskResult(
                    ProcessBranch.Result.Failed, null, -1);
            }

            /// <summary>
            /// Keeps the build number and changeset id known so far; in every shown call csetId is
            /// still -1 at that point.
            /// </summary>
            internal static ProcessBranch.ProcessTaskResult ResultFailed(
                string build, int csetId)
            {
                return new ProcessBranch.ProcessTaskResult(
                    ProcessBranch.Result.Failed, build, csetId);
            }

            internal static ProcessBranch.ProcessTaskResult ResultNotReady()
            {
                return new ProcessBranch.ProcessTaskResult(
                    ProcessBranch.Result.NotReady, null, -1);
            }

            private ProcessTaskResult(
                ProcessBranch.Result result, string buildNumber, int csetId)
            {
                this.Result = result;
                this.BuildNumber = buildNumber;
                CsetId = csetId;
            }
        }

        /// <summary>
        /// Readiness verdict plus the reason logged when the task is not ready; Ready always
        /// carries an empty reason.
        /// </summary>
        class TaskReadyResult
        {
            internal readonly bool IsReady;
            internal readonly string NotReadyReason;

            internal static ProcessBranch.TaskReadyResult Ready()
            {
                return new ProcessBranch.TaskReadyResult(true, string.Empty);
            }

            internal static ProcessBranch.TaskReadyResult NotReady(string reason)
            {
                return new ProcessBranch.TaskReadyResult(false, reason);
            }

            private TaskReadyResult(bool isReady, string reason)
            {
                IsReady = isReady;
                NotReadyReason = reason;
            }
        }

        /// <summary>
        /// Reads the issue field named by Fields.Title, through the configured plug and project
        /// key.
        /// </summary>
        static async Task<string> GetTaskTitle(
            IIssueTrackerPlugService issueTracker,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            string taskNumber)
        {
            return await issueTracker.GetIssueFieldValue(
                jiraConfig.PlugName,
                jiraConfig.ProjectKey,
                taskNumber,
                jiraConfig.Fields.Title);
        }

        static async Task<string> GetTaskUrl(
            IIssueTrackerPlugService issueTracker,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            string taskNumber)
        {
            return await issueTracker.GetIssueUrl(
                jiraConfig.PlugName, jiraConfig.ProjectKey, taskNumber);
        }

        /// <summary>
        /// Uses ProductBranch with the configured branch prefix; a null result makes
        /// IsTaskReadyToProcess report the branch not ready.
        /// </summary>
        static string GetTaskNumber(
            Branch branch, HalBotConfiguration config)
        {
            return ProductBranch.GetTaskNumber(
                    branch.FullName, config.Plastic.PlasticBranchPrefix);
        }

        /// <summary>
        /// Builds the shelved merge on CI and records its time and outcome in the merge report. The
        /// plan is chosen from the files changed in the shelve, and the shelve spec points the job
        /// at the merge result. On failure the task is marked failed here, so callers only need to
        /// stop.
        /// </summary>
        static async Task<BuildPlan.PlanResult> TryBuildTask(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            Branch branch,
            BranchesQueueStorage.LastDequeuedJob taskProcessingJob,
            MergeReport mergeReport,
            string taskNumber,
            string taskTitle,
            string taskUrl,
            string buildNumber,
            string buildName,
            int shelveId,
            HalBotConfiguration config,
            CancellationToken cancellationToken)
        {
            string planBranch = await GetPlanForTask(repoApi, branch.Repository, shelveId);

            int branchHead = await repoApi.GetBranchHead(
                branch.Repository, branch.FullName, cancellationToken);

            // For example, shelve 42 in repository "repo" on server "host:8087" gives
            // "sh:42@repo@host:8087".
            string shelveSpec = string.Format(
                "sh:{0}@{1}@{2}", shelveId, branch.Repository, config.Plastic.Server);

            string gaugeComment = string.Format(
                "Building branch {0} for buildNumber {1}",
                branch.FullName, buildNumber);

            BuildProperties buildProperties = new BuildProperties();
            buildProperties.BranchName = branch.FullName;
            buildProperties.BuildNumber = buildNumber;
            buildProperties.BuildName = buildName;
            buildProperties.TaskNumber = taskNumber;
            buildProperties.BranchHead = branchHead.ToString();
            buildProperties.ReleaseNotes = string.Empty;

            // Environment.TickCount counts milliseconds, so the difference below is the build time
            // in milliseconds: a start of 1000000 and an end of 1450000 record 450000.
            int iniTime = Environment.TickCount;

            BuildPlan.PlanResult buildResult = await BuildPlan.Build(
                ci, config.CiBuilder.Name, planBranch,
                shelveSpec, gaugeComment,
                buildProperties,
                config.CiBuilder.Secrets,
                config.CiBuilder.MaxBuildTimeMinutesForTask,
                cancellationToken);

            // Recorded before the outcome is checked, so passing and failing builds both carry a
            // build time.
            BuildMergeReport.AddBuildTimeProperty(mergeReport,
                Environment.TickCount - iniTime);

            if (buildResult.Succeeded)
            {
                BuildMergeReport.AddSucceededBuildProperty(mergeReport, planBranch);
                return buildResult;
            }

            BuildMergeReport.AddFailedBuildProperty(mergeReport,
                planBranch, buildResult.Explanation);

            await ChangeTaskStatus.SetTaskAsFailed(
                PrettyNotification.FailedReason.BuildFailedOnCI,
                issueTracker, notifier, repoApi, userProfile, branch,
                taskProcessingJob, taskNumber,
                taskTitle, taskUrl,
                buildResult.Explanation,
                config.Plastic.StatusAttrConfig,
                config.Tracker.Jira,
                config.SlackNotifier, config.EmailNotifier);

            return buildResult;
        }

        /// <summary>
        /// Announces the upgrade with no owner, waits, runs the CI "upgrade-server" deploy for the
        /// build number, and announces the result. A failed deploy only changes the message; it
        /// neither throws nor changes TryProcessBranch's result.
        /// </summary>
        static async Task UpgradeServer(
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IGetUserProfile userProfile,
            string buildNumber,
            string ciBuilderName,
            HalBotConfiguration.Notifier slackConfig,
            CancellationToken cancellationToken)
        {
            await NotifySlack(notifier, userProfile, null,
                string.Format("Plastic server will be upgraded to version {0} in a few minutes. " +
                    "Please stop using it.", buildNumber),
                slackConfig);

            //
            // Give 2 minutes to users to: see the message and stop working with the server
            //
            Thread.Sleep(2 * 60 * 1000);

            BuildPlan.PlanResult result = await BuildPlan.Deploy(
                ci, ciBuilderName, "upgrade-server", buildNumber, cancellationToken);

            // Only the middle phrase depends on the outcome: "was correctly" on success, "could
            // not be" on failure.
            string message = string.Format(
                "zephyr server {0} upgraded to version {1}.",
                result.Succeeded ? "was correctly" : "could not be",
                buildNumber);

            await NotifySlack(notifier, userProfile, null, message, slackConfig);
        }

        /// <summary>
        /// Sets the main branch's broken-build attribute to its ready value only when the merged
        /// branch asked to override a broken build; the message names the branch that asked.
        /// </summary>
        static async Task EnableReleaseBuildingIfNeeded(
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            string repository,
            string branchFullName,
            string mainBranch,
            HalBotConfiguration.PlasticSCM.ForceReleaseAttribute forceRelAttrConfig,
            HalBotConfiguration.PlasticSCM.BrokenBuildAttribute brokenBuildAttrConfig,
            HalBotConfiguration.Notifier slackConfig)
        {
            bool hasToOverrideBrokenBuildStatus = await HasToOverrideBrokenBuildStatus(
                repoApi, repository, branchFullName,
                forceRelAttrConfig.ForceReleaseAttrName,
                forceRelAttrConfig.ForceValueOverrideBroken);

            if (!hasToOverrideBrokenBuildStatus)
                return;

            await ProcessRelease.SetReleaseAsReady(
                notifier, repoApi, userProfile,
                repository, mainBranch,
                brokenBuildAttrConfig.BrokenBuildStatusAttrName,
                brokenBuildAttrConfig.ReadyValue,
                string.Format("Enabled the release building from '{0}'.", branchFullName),
                slackConfig);
        }

        /// <summary>
        /// Turns the plan type that ProductPlan derives from the shelve's diff into a CI plan name.
        /// Only Devops gets its own plan; WebAdmin, Plastic and any other value all use
        /// "plastic-task-cycle".
        /// </summary>
        static async Task<string> GetPlanForTask(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            int shelveId)
        {
            List<string> diffOnShelve = await repoApi.DiffShelve(
                repository, shelveId);

            ProductPlanType plan = ProductPlan.GetPlan(diffOnShelve);

            switch (plan)
            {
                case ProductPlanType.WebAdmin:
                    return "plastic-task-cycle";
                case ProductPlanType.Devops:
                    return "devops-task-cycle";
                case ProductPlanType.Plastic:
                default:
                    return "plastic-task-cycle";
            }
        }

        /// <summary>
        /// Compares the branch attribute with the override-broken value, ignoring case and culture,
        /// so "FORCE" matches a configured "force".
        /// </summary>
        static async Task<bool> HasToOverrideBrokenBuildStatus(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string branchName,
            string plasticForceReleaseAttrName,
            string forceReleaseOverrideBrokenAttrValue)
        {
            string releaseValue = await repoApi.GetBranchAttributeValue(
                repository,
                branchName,
                plasticForceReleaseAttrName);

            return releaseValue.Equals(
                forceReleaseOverrideBrokenAttrValue,
                StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Reads the same attribute as HasToOverrideBrokenBuildStatus, but accepts either
        /// force-release value, not only the override-broken one.
        /// </summary>
        static async Task<bool> HasForceReleaseEnabled(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string branchFullName,
            HalBotConfiguration.PlasticSCM.ForceReleaseAttribute forceRelAttrConfig)
        {
            string releaseValue = await repoApi.GetBranchAttributeValue(
                repository,
                branchFullName,
                forceRelAttrConfig.ForceReleaseAttrName);

            return
                releaseValue.Equals(
                    forceRelAttrConfig.ForceValueOverrideBroken,
                    StringComparison.InvariantCultureIgnoreCase) ||
                releaseValue.Equals(
                    forceRelAttrConfig.ForceValueDoNotOverrideBroken,
                    StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A null or empty review list gives false, so with the filter on a branch needs at least
        /// one review. Every review must also be reviewed, and a single unreviewed one holds the
        /// branch back.
        /// </summary>
        static bool AtLeastOneCodeReviewAndAllAreReviewed(
            string branchRepository, int branchId,
            string reviewsStorageFile)
        {
            List<Review> reviews = ReviewsStorage.GetBranchReviews(
                branchRepository, branchId,
                reviewsStorageFile);

            if (reviews == null || reviews.Count == 0)
                return false;

            //
            // all must be reviewed
            //
            foreach (Review r in reviews)
            {
                if (!r.IsReviewed())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Passes the owner straight to Notifier.Message; UpgradeServer passes null for messages
        /// not tied to a branch owner.
        /// </summary>
        static async Task NotifySlack(
            INotifierPlugService notifier,
            IGetUserProfile userProfile,
            string owner,
            string message,
            HalBotConfiguration.Notifier slackConfig)
        {
            await Notifier.Message(
                notifier, userProfile, owner, message, slackConfig);
        }

        /// <summary>
        /// Ready only when an assigned engineer is set and the status equals the configured
        /// Resolved status exactly, with case counting. An empty engineer or an exception ends in
        /// NotReady("Unknown status"), so tracker errors hold the branch back instead of failing
        /// it.
        /// </summary>
        static async Task<ProcessBranch.TaskReadyResult> IsTaskReadyInJira(
            IIssueTrackerPlugService issueTracker,
            string taskNumber,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig)
        {
            try
            {
                string status = await issueTracker.GetIssueFieldValue(
                    jiraConfig.PlugName,
                    jiraConfig.ProjectKey,
                    taskNumber,
                    jiraConfig.Fields.Status);

                string assignedEngineer = await issueTracker.GetIssueFieldValue(
                    jiraConfig.PlugName,
                    jiraConfig.ProjectKey,
                    taskNumber,
                    jiraConfig.Fields.AssignedEngineer);

                // With no engineer the status is never compared, and control falls through to the
                // "Unknown status" result below.
                if (!string.IsNullOrEmpty(assignedEngineer))
                {
                    if (status == jiraConfig.Statuses.Resolved)
                        return ProcessBranch.TaskReadyResult.Ready();
                    else
                        return ProcessBranch.TaskReadyResult.NotReady("Task is not resolved yet.");
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Cannot retrieve task {0} status from Jira: {1}",
                    taskNumber, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }

            return ProcessBranch.TaskReadyResult.NotReady("Unknown status");
        }

        /// <summary>
        /// The local checks run first, and the tracker is queried only when they pass. For example,
        /// with the review filter on and no stored reviews, the tracker is never called.
        /// </summary>
        static async Task<ProcessBranch.TaskReadyResult> IsTaskReadyToProcess(
            IIssueTrackerPlugService issueTracker,
            string taskNumber,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            bool bIsApprovedCodeReviewFilterEnabled,
            string repository, int branchId,
            string reviewsStorageFile)
        {
            string taskNotReadyReason;

            if (!HasTaskNumber(taskNumber, out taskNotReadyReason))
                return ProcessBranch.TaskReadyResult.NotReady(taskNotReadyReason);

            if (!IsCodeReviewRequirementComplete(
                    bIsApprovedCodeReviewFilterEnabled,
                    repository,
                    branchId,
                    reviewsStorageFile,
                    out taskNotReadyReason))
                return ProcessBranch.TaskReadyResult.NotReady(taskNotReadyReason);

            ProcessBranch.TaskReadyResult taskCheckResult =
                await IsTaskReadyInJira(issueTracker, taskNumber, jiraConfig);

            return taskCheckResult;
        }

        /// <summary>
        /// With the filter off the requirement always counts as met and the reason is empty.
        /// </summary>
        static bool IsCodeReviewRequirementComplete(
            bool bIsApprovedCodeReviewFilterEnabled,
            string branchRepository, int branchId,
            string codeReviewsStorageFile,
            out string taskNotReadyReason)
        {
            if (bIsApprovedCodeReviewFilterEnabled &&
                !AtLeastOneCodeReviewAndAllAreReviewed(
                    branchRepository, branchId, codeReviewsStorageFile))
            {
                taskNotReadyReason = "No code review for task was found, or not all reviews are approved.";
                return false;
            }

            taskNotReadyReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Only null counts as missing; an empty string passes this check.
        /// </summary>
        static bool HasTaskNumber(string taskNumber, out string taskNotReadyReason)
        {
            if (taskNumber == null)
            {
                taskNotReadyReason = "Unable to determine a task number for specified branch.";
                return false;
            }

            taskNotReadyReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Deletes the main shelve, then each xlink shelve, each guarded on its own so one failed
        /// delete does not stop the others.
        /// </summary>
        static void DeleteShelves(
            IRepositoryOperationsForMergebot repoApi,
            string branchRepository,
            int shelveId,
            List<MergeToXlinkChangeset> xlinkShelves)
        {
            SafeDeleteShelve(repoApi, branchRepository, shelveId);

            if (xlinkShelves == null)
                return;

            foreach (MergeToXlinkChangeset xlinkShelve in xlinkShelves)
                SafeDeleteShelve(repoApi, xlinkShelve.RepositoryName, xlinkShelve.ChangesetId);
        }

        /// <summary>
        /// -1 is the not-created marker used by TryProcessTask. Errors are logged and swallowed
        /// because this runs in a finally block, where a throw would replace the method's result or
        /// pending exception.
        /// </summary>
        static void SafeDeleteShelve(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            int shelveId)
        {
            if (shelveId == -1)
                return;

            try
            {
                repoApi.DeleteShelve(repository, shelveId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to delete shelve {0} on repository {1}: {2}",
                    shelveId, repository, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// The only static state in the class; all of its methods log through it.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("HalBot-ProcessBranch");
    }
}
