/*
 * Runs one release attempt on the configured main branch. It checks a broken-build branch
 * attribute, gathers the branches merged since the last label and decides whether enough are
 * pending. It then picks and runs a CI plan, and on success labels the changeset and creates the
 * issue-tracker release. TryProcessReleaseForHead resolves the head and hands off to
 * TryProcessReleaseForChangeset, which drives the checks and calls BuildRelease; BuildRelease
 * calls CreateRelease after a green build. Failures set the main branch's broken attribute through
 * SetReleaseAsBroken and notify Slack and email. The shared BranchesQueueStorage provides the
 * release-in-progress marker and the last dequeued job, whose dequeue time gives the reported
 * processing time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using HalBot.Configuration;
using HalBot.Messages;
using HalBot.ReleaseNotes;

namespace HalBot
{
    static class ProcessRelease
    {
        /// <summary>
        /// Builds from the current head changeset of the main branch and always passes forceRelease
        /// as true, so HasToBuildRelease ignores the pending-task threshold on this path.
        /// </summary>
        internal static async Task<bool> TryProcessReleaseForHead(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            IReportMerge reportMerge,
            string botName,
            BranchesQueueStorage branchesQueue,
            HalBotConfiguration config,
            string basePath,
            CancellationToken cancellationToken)
        {
            int headCset = await repoApi.GetBranchHead(
                config.Plastic.Repository, config.Plastic.MainBranch,
                cancellationToken);

            return await TryProcessReleaseForChangeset(
                issueTracker, notifier, ci, repoApi, userProfile, reportMerge,
                botName, headCset, branchesQueue, config,
                basePath, cancellationToken, true);
        }

        /// <summary>
        /// Returns false when cancelled, when the branch is already marked broken, when nothing was
        /// merged since the last label, on a failed build, or on any exception. It returns true
        /// both after a successful release and when HasToBuildRelease declines to build, so true
        /// does not by itself mean a release exists. Any exception thrown inside the try, including
        /// ones rethrown by BuildRelease, is logged and turned into a broken-release mark here.
        /// </summary>
        internal static async Task<bool> TryProcessReleaseForChangeset(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            IReportMerge reportMerge,
            string botName,
            int csetId,
            BranchesQueueStorage branchesQueue,
            HalBotConfiguration config,
            string basePath,
            CancellationToken cancellationToken,
            bool forceRelease)
        {
            string branch = config.Plastic.MainBranch;

            string repository = config.Plastic.Repository;
            string server = config.Plastic.Server;

            try
            {
                // Cancellation is only polled at a few points before the build; once BuildRelease
                // starts, the token is passed down to the CI call instead.
                if (cancellationToken.IsCancellationRequested)
                {
                    mLog.DebugFormat("Operation cancelled (release for cset {0})", csetId);
                    return false;
                }

                mLog.Info("Release: Checking broken-build condition...");

                // While the main branch's broken-build attribute equals the configured broken
                // value, every attempt stops here. It stays that way until SetReleaseAsReady or
                // other code writes a different value.
                if (await IsReleaseBroken(
                    repoApi, branch, repository,
                    config.Plastic.BrokenBuildAttrConfig))
                {
                    return false;
                }

                mLog.Info("Release: Collecting integrated tasks to calculate needed releases...");

                // This set decides whether anything is pending and supplies the branch list for
                // the threshold and the issue-tracker task numbers. The release notes use the
                // separate SinceLastLabelPublished set fetched below.
                IntegratedBranches integratedTasks = await CalculateIntegratedBranches.SinceLastLabelAnyStatus(
                    repoApi, branch, repository, config.Plastic);

                if (integratedTasks.IsEmpty())
                {
                    mLog.InfoFormat("Release: There aren't merged branches in branch {0}. Skipping release building.", branch);
                    return false;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    mLog.DebugFormat("Operation cancelled (release for cset {0})", csetId);
                    return false;
                }

                mLog.Info("Release: Creating plastic release if needed... ");
                // A null or empty build number makes HasToBuildRelease return false, so the method
                // then ends with true without building anything.
                string plasticBuildNumber = await BuildNumber.GetLastBuildNumber(
                    repoApi, repository, branch, config.Plastic.BuildNumberAttrName);

                if (await HasToBuildRelease(notifier, userProfile,
                    plasticBuildNumber,
                    integratedTasks.Plastic.IntegratedBranches,
                    config.CiBuilder.MaxPlasticPendingTasksToRelease,
                    forceRelease,
                    config.SlackNotifier))
                {
                    // The queue is marked as having a release in progress with this build number
                    // before the notes are compiled and the CI build starts.
                    branchesQueue.SetReleaseInProgress(plasticBuildNumber);

                    IntegratedBranches plasticReleaseIntegratedBranches = await CalculateIntegratedBranches.SinceLastLabelPublished(
                        repoApi, branch, repository, config.Plastic);

                    string releaseNotes = await ReleaseNotes.CompileReleaseNotes.GetReleaseNotes(
                        repoApi,
                        repository,
                        plasticReleaseIntegratedBranches.Plastic.IntegratedBranches,
                        plasticBuildNumber,
                        config.Plastic.ReleaseNotes);

                    // GetPlasticReleasePlan is awaited while the arguments are evaluated, so the
                    // diff against the last label runs before BuildRelease begins. The build name
                    // is taken from basePath at that moment too.
                    bool bPlasticBuilt = await BuildRelease(issueTracker, notifier, ci,
                        repoApi, userProfile, reportMerge,
                        botName, server, repository, branch, csetId, releaseNotes,
                        integratedTasks.Plastic.IntegratedBranches,
                        config.Plastic.PlasticBranchPrefix,
                        await GetPlasticReleasePlan(
                            repoApi,
                            repository,
                            branch,
                            csetId,
                            config.Plastic.LabelPrefixes.PlasticLabelPrefix),
                        plasticBuildNumber,
                        BuildName.GetNextPlasticBuildName(basePath),
                        branchesQueue, config.CiBuilder,
                        config.Tracker.Jira,
                        config.Plastic.BrokenBuildAttrConfig,
                        config.SlackNotifier,
                        config.EmailNotifier,
                        cancellationToken);

                    // BuildRelease returns false only when cancelled before it starts or when the
                    // CI build fails. In the failure case it has already marked the branch broken
                    // and sent the detailed notifications, so this is an extra Slack line.
                    if (!bPlasticBuilt)
                    {
                        string releaseKOMessage = "Release: plastic release KO";
                        mLog.Info(releaseKOMessage);
                        await NotifySlack(notifier, userProfile, releaseKOMessage, config.SlackNotifier);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Release: Try process release failed for csetId {0}: {1}", csetId, e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
                // The build number is passed as an empty string because the exception may occur
                // before one is known. If SetReleaseAsBroken itself throws, that exception leaves
                // this method uncaught.
                await SetReleaseAsBroken(PrettyNotification.FailedReason.Exception,
                    notifier, repoApi, userProfile, repository, branch,
                    string.Empty,
                    branchesQueue.GetLastDequeuedJob(),
                    string.Format(
                        "Can't process release for csetId {0} because of an unexpected error {1}.",
                        csetId,
                        e.Message),
                    config.Plastic.BrokenBuildAttrConfig,
                    config.SlackNotifier,
                    config.EmailNotifier);

                return false;
            }

            // Reached after a successful build or when no release was needed.
            return true;
        }

        /// <summary>
        /// Chooses the CI plan name by diffing the last label's changeset against headCset. It
        /// falls back to "plastic-release-cycle" when there is no label with the prefix, the
        /// label's changeset is below 1, or the diff is null or empty. It returns
        /// "plastic-release-carnage-cycle" as soon as one path is a server core change.
        /// </summary>
        static async Task<string> GetPlasticReleasePlan(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string branch,
            int headCset,
            string labelPrefix)
        {
            Label lastLabel = await repoApi.FindLastLabelInBranch(repository, branch, labelPrefix);
            if (lastLabel == null)
                return "plastic-release-cycle";
            if (lastLabel.Changeset < 1)
                return "plastic-release-cycle";

            List<string> involvedPaths = await repoApi.DiffChangesets(
                repository, lastLabel.Changeset, headCset);

            if (involvedPaths == null)
                return "plastic-release-cycle";
            if (involvedPaths.Count == 0)
                return "plastic-release-cycle";

            foreach (string involvedPath in involvedPaths)
            {
                if (IsPlasticServerCoreChange(involvedPath))
                    return "plastic-release-carnage-cycle";
            }

            return "plastic-release-cycle";
        }

        /// <summary>
        /// Case-insensitive prefix test. "/01plastic/src/server/core/a.cs" returns true.
        /// "/01plastic/src/server/WebAdmin-netcoreapp/x" returns false, because the excluded prefix
        /// "/01plastic/src/server/webadmin" has no trailing slash and so also covers its sibling
        /// folders. Paths outside "/01plastic/src/server/" return false.
        /// </summary>
        static bool IsPlasticServerCoreChange(string involvedPath)
        {
            if (!involvedPath.StartsWith("/01plastic/src/server/",
                StringComparison.OrdinalIgnoreCase))
                return false;

            return !involvedPath.StartsWith("/01plastic/src/server/webadmin",
                StringComparison.OrdinalIgnoreCase)
                && !involvedPath.StartsWith("/01plastic/src/server/devops",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The checks run in order: missing build number, then no integrated branches, then the
        /// threshold. The first two return false silently even when forced. Example: with a maximum
        /// of 5 and 3 branches unforced, a skip notice is sent and false returned; with 5 branches,
        /// or with 1 branch when forced, the starting notice is sent and true returned.
        /// </summary>
        static async Task<bool> HasToBuildRelease(
            INotifierPlugService notifier,
            IGetUserProfile userProfile,
            string buildNumber,
            List<string> integratedBranches,
            int maxPendingTasksToRelease,
            bool forceRelease,
            HalBotConfiguration.Notifier slackConfig)
        {
            if (string.IsNullOrEmpty(buildNumber))
                return false;

            if (integratedBranches.Count == 0)
                return false;

            if (!forceRelease && integratedBranches.Count < maxPendingTasksToRelease)
            {
                await NotifySkippedRelease(
                    notifier,
                    userProfile,
                    integratedBranches.Count, maxPendingTasksToRelease,
                    slackConfig);

                return false;
            }

            await NotifyStartingRelease(
                notifier,
                userProfile,
                integratedBranches.Count,
                forceRelease,
                slackConfig);

            return true;
        }

        /// <summary>
        /// Runs the CI plan for the main branch and, only if it succeeds, creates the label and the
        /// tracker release. The merge report starts as null, so a failure before it is built leaves
        /// ReportMerge.Report in the finally block with nothing to send.
        /// </summary>
        static async Task<bool> BuildRelease(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            IReportMerge reportMerge,
            string botName,
            string server,
            string repository,
            string branch,
            int changesetId,
            string releaseNotes,
            List<string> integratedBranches,
            string plasticBranchPrefix,
            string planToBuild,
            string buildNumber,
            string buildName,
            BranchesQueueStorage branchesQueue,
            HalBotConfiguration.ContinuousIntegration ciBuilder,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig,
            HalBotConfiguration.PlasticSCM.BrokenBuildAttribute brokenBuildAttrConfig,
            HalBotConfiguration.Notifier slackConfig,
            HalBotConfiguration.Notifier emailConfig,
            CancellationToken cancellationToken)
        {
            MergeReport mergeReport = null;
            // This check is outside the try, so an early cancellation produces no merge report at
            // all.
            if (cancellationToken.IsCancellationRequested)
                return false;

            try
            {
                string repSpec = await repoApi.GetBranchRepId(repository, branch, cancellationToken);

                int brSpec = await repoApi.GetBranchId(repository, branch);

                // The report is created from the branch's repository id and branch id. Later steps
                // add build-time, result and exception properties to it, and the finally block
                // submits it whatever the outcome.
                mergeReport = BuildMergeReport.Build(repSpec, brSpec);

                BuildMergeReport.AddIssuePropertyForRelease(mergeReport, buildNumber, buildName, null);

                mLog.InfoFormat("Release: Testing plastic release {0}...", buildNumber);

                // Example: branch "/main", repository "repo" and server "srv:8087" give the target
                // "br:/main@repo@srv:8087".
                string buildTarget = string.Format(
                    "br:{0}@{1}@{2}",
                    branch, repository, server);

                string buildComment = string.Format("Building branch {0} for buildNumber {1}",
                    branch, buildNumber);

                BuildProperties buildProperties = new BuildProperties();
                buildProperties.BranchName = branch;
                buildProperties.BuildNumber = buildNumber;
                buildProperties.BuildName = buildName;
                // A release build carries no single task number; the head changeset is passed as
                // its decimal string.
                buildProperties.TaskNumber = string.Empty;
                buildProperties.BranchHead = changesetId.ToString();
                buildProperties.ReleaseNotes = releaseNotes;

                // Environment.TickCount is an int of milliseconds that wraps around. Unchecked
                // subtraction still yields the right elapsed time for any build shorter than about
                // 24.8 days.
                int iniTime = Environment.TickCount;

                BuildPlan.PlanResult buildResult = await BuildPlan.Build(
                    ci,
                    ciBuilder.Name,
                    planToBuild,
                    buildTarget,
                    buildComment,
                    buildProperties,
                    ciBuilder.Secrets,
                    ciBuilder.MaxBuildTimeMinutesForRelease,
                    cancellationToken);

                int buildTimeMs = Environment.TickCount - iniTime;

                BuildMergeReport.AddBuildTimeProperty(mergeReport, buildTimeMs);

                // A failed build records the failure on the report, sets the branch attribute to
                // broken, notifies and returns false. No label or tracker release is created.
                if (!buildResult.Succeeded)
                {
                    BuildMergeReport.AddFailedBuildProperty(
                        mergeReport, planToBuild, buildResult.Explanation);

                    await SetReleaseAsBroken(
                        PrettyNotification.FailedReason.BuildFailedOnCI,
                        notifier, repoApi, userProfile, repository, branch, buildNumber,
                        branchesQueue.GetLastDequeuedJob(),
                        buildResult.Explanation,
                        brokenBuildAttrConfig,
                        slackConfig,
                        emailConfig);
                    return false;
                }

                BuildMergeReport.AddSucceededBuildProperty(mergeReport, planToBuild);

                mLog.InfoFormat("Release: Labeling and creating issue tracker release {0}...", buildNumber);

                // Task numbers come from the integrated branches whose names carry the configured
                // prefix, with duplicates removed. Tracker errors are swallowed in
                // CreateReleaseForIssueTracker, so the label can exist without a tracker release.
                // A label error throws, is rethrown below and marks the release broken in the
                // caller.
                await CreateRelease(
                    issueTracker,
                    repoApi,
                    repository,
                    changesetId,
                    ProductBranch.GetTaskNumbers(
                        integratedBranches, plasticBranchPrefix),
                    buildNumber,
                    buildName,
                    jiraConfig);

                await NotifyCreatedRelease(notifier, userProfile, buildNumber,
                    branchesQueue.GetLastDequeuedJob(),
                    buildResult.Explanation,
                    slackConfig,
                    emailConfig);
                return true;
            }
            catch (Exception ex)
            {
                BuildMergeReport.SetUnexpectedExceptionProperty(mergeReport, branch, ex.Message);
                throw;
            }
            finally
            {
                // Runs after success, after a failed build and after an exception; a null report
                // makes this a no-op.
                ReportMerge.Report(reportMerge, botName, repository, branch, mergeReport);
            }
        }

        static async Task CreateRelease(
            IIssueTrackerPlugService issueTracker,
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            int changesetId,
            List<string> integratedTasks,
            string releaseNumber,
            string buildName,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig)
        {
            // For example, a build name of "build-7" gives "build-7 [HAL: automatic label]". A
            // null build name gives " [HAL: automatic label]", which Trim reduces to "[HAL:
            // automatic label]".
            string labelComment = string.Format("{0} [HAL: automatic label]", buildName ?? string.Empty).Trim();
            // create new label
            await repoApi.CreateLabel(repository, releaseNumber, changesetId, labelComment);

            // create new release in Jira
            await CreateReleaseInIssueTrackers(
                issueTracker, releaseNumber, "Release created by HAL", integratedTasks,
                jiraConfig);
        }

        /// <summary>
        /// Only the Jira configuration is read; its plug name and project key select where the
        /// release is created.
        /// </summary>
        static async Task CreateReleaseInIssueTrackers(
            IIssueTrackerPlugService issueTracker,
            string releaseNumber,
            string comment,
            List<string> integratedTasks,
            HalBotConfiguration.IssueTracker.JiraConfig jiraConfig)
        {
            await CreateReleaseForIssueTracker(issueTracker,
                jiraConfig.PlugName, jiraConfig.ProjectKey,
                releaseNumber, comment, integratedTasks);
        }

        /// <summary>
        /// Errors from the tracker plug are logged to the "RelevantOutput" logger and not rethrown,
        /// so a tracker outage does not fail a release whose label is already created.
        /// </summary>
        static async Task CreateReleaseForIssueTracker(
            IIssueTrackerPlugService issueTracker,
            string plugName,
            string projectKey,
            string releaseNumber,
            string releaseComment,
            List<string> integratedTasks)
        {
            try
            {
                await issueTracker.CreateRelease(plugName, projectKey, releaseNumber, releaseComment,
                    integratedTasks);
            }
            catch (Exception e)
            {
                ILog leakingLog = LogManager.GetLogger("RelevantOutput");

                leakingLog.ErrorFormat(
                    "Error creating new release '{0}' in '{1}'. Error: {2}",
                    releaseNumber, plugName, e.Message);

                leakingLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Writes the given ready value into the broken-build attribute, which ends the stop in
        /// IsReleaseBroken as long as that value differs from the configured broken value. It then
        /// posts the message to Slack.
        /// </summary>
        internal static async Task SetReleaseAsReady(
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            string repository,
            string mainBranch,
            string plasticBrokenBuildStatusAttrName,
            string readyBuildStatusAttrValue,
            string message,
            HalBotConfiguration.Notifier slackConfig)
        {
            await repoApi.ChangeBranchAttributeValue(
                repository, mainBranch, plasticBrokenBuildStatusAttrName, readyBuildStatusAttrValue);

            await NotifySlack(notifier, userProfile, message, slackConfig);
        }

        /// <summary>
        /// The attribute is written first, so later attempts stop at IsReleaseBroken even if a
        /// notification fails. Processing time is now minus the last dequeued job's dequeue time;
        /// only the Slack message includes it.
        /// </summary>
        static async Task SetReleaseAsBroken(
            PrettyNotification.FailedReason failedReason,
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            string repository,
            string mainBranch,
            string buildNumber,
            BranchesQueueStorage.LastDequeuedJob releaseProcessingJob,
            string message,
            HalBotConfiguration.PlasticSCM.BrokenBuildAttribute brokenBuildAttrConfig,
            HalBotConfiguration.Notifier slackConfig,
            HalBotConfiguration.Notifier emailConfig)
        {
            await repoApi.ChangeBranchAttributeValue(
                repository, mainBranch, brokenBuildAttrConfig.BrokenBuildStatusAttrName, brokenBuildAttrConfig.BrokenValue);

            var processingTime = DateTime.Now - releaseProcessingJob.DequeuedTime;

            await NotifySlack(
                notifier,
                userProfile,
                PrettyNotification.Slack.DecorateWithStatus(
                    PrettyNotification.TaskStatus.Failed,
                    PrettyNotification.Slack.ForFailedRelease(failedReason, buildNumber, processingTime, message)),
                slackConfig);

            await NotifyEmail(
                notifier,
                userProfile,
                PrettyNotification.Email.ForFailedRelease(failedReason, buildNumber, message),
                emailConfig);
        }

        /// <summary>
        /// Email is sent before Slack. Only the Slack message carries the processing time, measured
        /// from the last dequeued job.
        /// </summary>
        static async Task NotifyCreatedRelease(
            INotifierPlugService notifier,
            IGetUserProfile userProfile,
            string buildNumber,
            BranchesQueueStorage.LastDequeuedJob releaseProcessingJob,
            string message,
            HalBotConfiguration.Notifier slackConfig,
            HalBotConfiguration.Notifier emailConfig)
        {
            await NotifyEmail(
                notifier,
                userProfile,
                PrettyNotification.Email.ForSuccessfulRelease(buildNumber, message),
                emailConfig);

            var processingTime = DateTime.Now - releaseProcessingJob.DequeuedTime;

            await NotifySlack(
                notifier,
                userProfile,
                PrettyNotification.Slack.DecorateWithStatus(
                    PrettyNotification.TaskStatus.Successful,
                    PrettyNotification.Slack.ForSuccessfulRelease(buildNumber, processingTime, message)),
                slackConfig);
        }

        /// <summary>
        /// Compares the branch attribute with the configured broken value, ignoring case under the
        /// invariant culture; any other value counts as not broken.
        /// </summary>
        static async Task<bool> IsReleaseBroken(
            IRepositoryOperationsForMergebot repoApi,
            string mainBranch,
            string repository,
            HalBotConfiguration.PlasticSCM.BrokenBuildAttribute brokenBuildAttrConfig)
        {
            string brokenStatus = await repoApi.GetBranchAttributeValue(
                repository, mainBranch, brokenBuildAttrConfig.BrokenBuildStatusAttrName);

            return brokenStatus.Equals(brokenBuildAttrConfig.BrokenValue, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// The remaining count is the maximum minus the current count; for example, a maximum of 5
        /// with 3 merged gives 2.
        /// </summary>
        static async Task NotifySkippedRelease(
            INotifierPlugService notifier,
            IGetUserProfile userProfile,
            int tasksCount,
            int maxPendingTasksToRelease,
            HalBotConfiguration.Notifier slackConfig)
        {
            await NotifySlack(
                notifier,
                userProfile,
                string.Format("{0} tasks left for building a {1} release (current merged plastic tasks count: {1})",
                    maxPendingTasksToRelease - tasksCount, tasksCount),
                slackConfig);
        }

        static async Task NotifyStartingRelease(
            INotifierPlugService notifier,
            IGetUserProfile userProfile,
            int tasksCount,
            bool bForcedRelease,
            HalBotConfiguration.Notifier slackConfig)
        {
            // A forced release gets a prefix saying no more plastic tasks are queued.
            string forcedMessage = bForcedRelease ? "No more plastic tasks queued. " : string.Empty;

            await NotifySlack(
                notifier,
                userProfile,
                string.Format("{0}About to build a plastic release with {1} tasks...", forcedMessage, tasksCount),
                slackConfig);
        }

        /// <summary>
        /// Slack and email share Notifier.Message and differ only in the configuration passed; null
        /// is given as its third argument.
        /// </summary>
        static async Task NotifySlack(
            INotifierPlugService notifier,
            IGetUserProfile userProfile,
            string message,
            HalBotConfiguration.Notifier slackConfig)
        {
            await Notifier.Message(notifier, userProfile, null, message, slackConfig);
        }

        static async Task NotifyEmail(
            INotifierPlugService notifier,
            IGetUserProfile userProfile,
            string message,
            HalBotConfiguration.Notifier emailConfig)
        {
            await Notifier.Message(notifier, userProfile, null, message, emailConfig);
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBot-ProcessRelease");
    }
}
