/*
 * Holds a queue of task branches and a list of code reviews, shared under one lock. The trigger
 * notifications and Initialize fill them, and a semaphore wakes the processing loop. Initialize
 * must run before Start: it creates the status attribute, cleans up a build left by an earlier
 * run, and seeds the reviews and the queue. Start takes one branch at a time, and ProcessBranch
 * checks that it is still ready, merges it, and either checks the merge in directly or builds a
 * shelve through RunPlan before checking it in. The build stage is saved through
 * IStoreBuildInProgress during the build so a restart can clean up. Stop cancels the token that
 * ends the loop and any plan polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;
using Codice.Utils;

using TrunkBot.Configuration;

namespace TrunkBot
{
    /// <summary>
    /// Merges ready task branches into the trunk branch, one at a time. A branch is ready when
    /// its status attribute is set to the resolved value (and/or, with the review filter, when
    /// all its code reviews are reviewed). With a CI plug the branch is first merged into a
    /// shelve, the shelve is built, and only a good build is checked in; without one the merge
    /// is checked in directly. The status attribute, the issue tracker and the notifier tell how
    /// it went.
    /// </summary>
    public class TrunkMergebot : INotifyMergebotTriggerActions, IMergebotService
    {
        /// <summary>
        /// Where the build of a shelve (or of the checked-in changeset) stands, so a restarted
        /// bot knows what it was doing.
        /// </summary>
        public class BuildInProgress
        {
            /// <summary>
            /// ResumeBuildInProgress only cleans up a ShelveBuild. An AfterCheckinBuild record is
            /// simply deleted, because its branch is already merged.
            /// </summary>
            public enum BuildType : byte
            {
                ShelveBuild = 0,
                AfterCheckinBuild = 1
            }

            public readonly string Repository;
            public readonly string BranchName;
            /// <summary>
            /// The positive shelve id for a ShelveBuild, or the checked-in changeset number for an
            /// AfterCheckinBuild.
            /// </summary>
            public readonly int CsetOrShelveId;
            /// <summary>
            /// Null for an AfterCheckinBuild.
            /// </summary>
            public readonly List<MergeToXlinkChangeset> XlinkShelves;
            public readonly BuildType BuildStage;
            /// <summary>
            /// Environment.TickCount when the build started, in milliseconds since system start.
            /// The value wraps around.
            /// </summary>
            public readonly int IniBuildTime;
            /// <summary>
            /// Not readonly: RunPlan sets it after launching the plan and again whenever the CI
            /// reports a translated id, saving the record each time.
            /// </summary>
            public string BuildId;

            public BuildInProgress(
                string repository,
                string branchName,
                int csetOrShelveId,
                List<MergeToXlinkChangeset> xlinkShelves,
                BuildType buildStage,
                int iniBuildTime)
            {
                Repository = repository;
                BranchName = branchName;
                CsetOrShelveId = csetOrShelveId;
                XlinkShelves = xlinkShelves;
                BuildStage = buildStage;
                IniBuildTime = iniBuildTime;
            }
        }

        /// <summary>
        /// Holds one build record at a time. BuildAndCheckin and RunPlan call Save at each step.
        /// ProcessBranch's finally block and ResumeBuildInProgress call Delete, and a Load that
        /// returns null means nothing is pending.
        /// </summary>
        public interface IStoreBuildInProgress
        {
            BuildInProgress Load();
            void Save(BuildInProgress buildInProgress);
            void Delete();
        }

        internal TrunkMergebot(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            IReportMerge reportMerge,
            IStoreBuildInProgress buildInProgressStorage,
            ITrackMergebotEvents trackEvents,
            TrunkBotConfiguration config,
            string botName,
            string orgName)
        {
            mIssueTracker = issueTracker;
            mNotifier = notifier;
            mCi = ci;
            mRepoApi = repoApi;
            mUserProfile = userProfile;
            mReportMerge = reportMerge;
            mBuildInProgressStorage = buildInProgressStorage;
            mTrackEvents = trackEvents;
            mConfig = config;
            mBotName = botName;
            mOrgName = orgName;
        }

        Task INotifyMergebotTriggerActions.NotifyNewChangesets(string repoName, string branchName)
        {
            // New changesets don't queue anything: branches are queued only through the status
            // attribute or code review approval.
            return Task.CompletedTask;
        }

        Task INotifyMergebotTriggerActions.NotifyBranchAttributeChanged(
            string repoName, int branchId, string branchName,
            string attributeName, string attributeValue,
            string branchOwner, string branchComment)
        {
            // Ignores the notification when the attribute filter is off, when it comes from
            // another repository, the trunk or a branch without the prefix, or when it concerns
            // another attribute.
            if (!mConfig.IsBranchAttrFilterEnabled ||
                !IsBotBranch(repoName, branchName) ||
                !IsSame(attributeName, mConfig.Status.Name))
                return Task.CompletedTask;

            lock (mLock)
            {
                // Any value other than resolved, such as testing, failed or merged, takes the
                // branch out of the queue. Setting the attribute back by hand therefore cancels a
                // pending merge.
                if (!IsSame(attributeValue, mConfig.Status.ResolvedValue))
                {
                    mQueue.RemoveAll(b => b.Id == branchId && IsSame(b.Repository, repoName));
                    return Task.CompletedTask;
                }

                // Enqueue's duplicate check keeps a single entry however often a branch is
                // reported resolved.
                Enqueue(new Branch(repoName, branchId, branchName, branchOwner, branchComment));
            }

            return Task.CompletedTask;
        }

        Task INotifyMergebotTriggerActions.NotifyCodeReviewStatusChanged(
            string repoName, int branchId, string branchName,
            string branchOwner, string branchComment,
            int reviewId, string reviewTitle, string reviewStatus)
        {
            // With the review filter off, reviews are not tracked at all.
            if (!mConfig.IsApprovedCodeReviewFilterEnabled || !IsBotBranch(repoName, branchName))
                return Task.CompletedTask;

            Review review = new Review(repoName, reviewId, branchId, reviewStatus, reviewTitle);

            lock (mLock)
            {
                // Replaces any earlier state of this review. A deleted review is only removed, so
                // it stops counting toward approval.
                mReviews.RemoveAll(r => r.ReviewId == reviewId && IsSame(r.Repository, repoName));

                if (!review.IsDeleted())
                    mReviews.Add(review);

                // Queues the branch here only when the review filter is the sole filter. With both
                // filters on, the attribute path queues it and IsBranchReady checks the reviews
                // later.
                if (!mConfig.IsBranchAttrFilterEnabled && AreReviewsApproved(repoName, branchId))
                    Enqueue(new Branch(repoName, branchId, branchName, branchOwner, branchComment));
            }

            return Task.CompletedTask;
        }

        Task INotifyMergebotTriggerActions.NotifyRepositoryRenamed(string oldName, string newName)
        {
            lock (mLock)
            {
                // Only a rename of the configured repository matters.
                if (!IsSame(mConfig.Repository, oldName))
                    return Task.CompletedTask;

                mConfig.Repository = newName;
                // Queued branches are rebuilt with the new name, because later matches and
                // repository calls use Branch.Repository.
                mQueue = mQueue.Select(b => new Branch(
                    newName, b.Id, b.FullName, b.Owner, b.Comment)).ToList();
            }

            return Task.CompletedTask;
        }

        async Task IMergebotService.Initialize()
        {
            await mRepoApi.TryCreateAttribute(
                mConfig.Repository, mConfig.Status.Name,
                "Status of the task branches the trunk bot merges.");

            // Runs before the resolved branches are looked up. A branch interrupted during its
            // shelve build gets its status set back to resolved here, so the lookup at the end of
            // Initialize queues it again.
            await ResumeBuildInProgress();

            if (mConfig.IsApprovedCodeReviewFilterEnabled)
            {
                // Passes the merged value, so that branches the bot has already merged are left
                // out.
                List<BranchWithReview> branchesWithReviews =
                    await mRepoApi.FindPendingBranchesWithReviews(
                        mConfig.Repository, mConfig.BranchPrefix,
                        mConfig.Status.Name, mConfig.Status.MergedValue,
                        mCancelTokenSource.Token);

                lock (mLock)
                {
                    // Reviews are loaded even when the attribute filter decides the queue, because
                    // IsBranchReady still needs them.
                    foreach (BranchWithReview branchWithReview in branchesWithReviews)
                        mReviews.Add(branchWithReview.Review);

                    if (!mConfig.IsBranchAttrFilterEnabled)
                    {
                        foreach (BranchWithReview branchWithReview in branchesWithReviews)
                        {
                            Branch branch = branchWithReview.Branch;
                            if (AreReviewsApproved(branch.Repository, branch.Id))
                                Enqueue(branch);
                        }
                    }
                }
            }

            // With the attribute filter off, the queue comes only from the review approvals above.
            if (!mConfig.IsBranchAttrFilterEnabled)
                return;

            List<Branch> resolvedBranches = await mRepoApi.FindResolvedBranches(
                mConfig.Repository, mConfig.BranchPrefix,
                mConfig.Status.Name, mConfig.Status.ResolvedValue,
                mCancelTokenSource.Token);

            lock (mLock)
            {
                foreach (Branch branch in resolvedBranches)
                    Enqueue(branch);
            }
        }

        async Task IMergebotService.Start()
        {
            CancellationToken ct = mCancelTokenSource.Token;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The 10 second timeout makes the loop try Dequeue even without a signal. The
                    // semaphore count can exceed the queue length, for example after a RemoveAll
                    // in NotifyBranchAttributeChanged, so a null from Dequeue just means waiting
                    // again.
                    await mQueueSignal.WaitAsync(QUEUE_POLL_INTERVAL, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                Branch branch = Dequeue();
                if (branch == null)
                    continue;

                try
                {
                    await ProcessBranch(branch, ct);
                    mTrackEvents.TrackProcessBranchEvent("trunkbot");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    // Other errors are logged and the loop goes on with the next branch. The
                    // failed branch is not queued again here.
                    mLog.ErrorFormat("The trunk bot {0} failed processing the branch {1}: {2}",
                        mBotName, branch.FullName, e.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, e.StackTrace);
                }
            }
        }

        void IMergebotService.Stop()
        {
            // Start exits at its next semaphore wait, or at RunPlan's poll delay if a build is
            // running.
            mCancelTokenSource.Cancel();
        }

        async Task ProcessBranch(Branch branch, CancellationToken ct)
        {
            // Re-reads the name from the branch id, and every later call uses that current name.
            branch.FullName = await mRepoApi.GetBranchName(branch.Repository, branch.Id, ct);

            // Readiness is checked again because the attribute, the reviews or the issue may have
            // changed while the branch waited in the queue.
            if (!await IsBranchReady(branch))
                return;

            if (!await mRepoApi.IsMergeAllowed(
                    branch.Repository, branch.FullName, mConfig.TrunkBranch, ct))
            {
                mLog.InfoFormat("The merge rules don't allow merging {0} yet.", branch.FullName);
                return;
            }

            string taskNumber = GetTaskNumber(branch.FullName);
            string taskTitle = await GetTaskTitle(taskNumber);

            MergeReport mergeReport = BuildReport(
                await mRepoApi.GetBranchRepId(branch.Repository, branch.FullName, ct), branch.Id);

            // Marks the branch as testing before merging. Any other value arriving as a
            // notification removes the branch from the queue, so this mostly just records the
            // state.
            await SetBranchStatus(branch, mConfig.Status.TestingValue);

            bool hasCi = !string.IsNullOrEmpty(mConfig.CI.PlugName);

            // With a CI plug the merge creates a shelve instead of a changeset, and nothing
            // reaches the trunk until the build passes.
            MergeToResponse merge = await mRepoApi.MergeBranchTo(
                branch.Repository, branch.FullName, mConfig.TrunkBranch,
                GetComment(branch, taskTitle),
                hasCi ? MergeToOptions.CreateShelve : MergeToOptions.None,
                EncryptionType.Unencrypted, null);

            if (merge.Status == MergeToResultStatus.MergeNotNeeded)
            {
                await SetAsMerged(branch, taskNumber, mergeReport,
                    string.Format("The branch {0} was already in {1}.",
                        branch.FullName, mConfig.TrunkBranch));
                return;
            }

            if (merge.Status != MergeToResultStatus.OK)
            {
                await SetAsFailed(branch, taskNumber, mergeReport, string.Format(
                    "Can't merge {0} into {1}: {2}. {3}",
                    branch.FullName, mConfig.TrunkBranch, merge.Status, merge.Message));
                return;
            }

            if (!hasCi)
            {
                await SetAsMerged(branch, taskNumber, mergeReport, string.Format(
                    "The branch {0} was merged into {1} in changeset {2}.",
                    branch.FullName, mConfig.TrunkBranch, merge.ChangesetNumber));
                return;
            }

            // Shelves come back with negated ids; the shelve operations take them positive.
            int shelveId = Math.Abs(merge.ChangesetNumber);

            // The finally block runs whether the build passed, failed, threw or was cancelled. It
            // drops the build record and deletes the shelve, including after a successful check-in
            // or a requeue, which builds a new shelve next time.
            try
            {
                await BuildAndCheckin(branch, taskNumber, shelveId, merge.XlinkChangesets,
                    mergeReport, ct);
            }
            finally
            {
                mBuildInProgressStorage.Delete();
                await SafeDeleteShelve(branch.Repository, shelveId);
            }
        }

        async Task BuildAndCheckin(
            Branch branch, string taskNumber, int shelveId,
            List<MergeToXlinkChangeset> xlinkShelves, MergeReport mergeReport,
            CancellationToken ct)
        {
            BuildInProgress build = new BuildInProgress(
                branch.Repository, branch.FullName, shelveId, xlinkShelves,
                BuildInProgress.BuildType.ShelveBuild, Environment.TickCount);
            // Saved before the plan is launched, so a restart during the build finds the shelve to
            // delete.
            mBuildInProgressStorage.Save(build);

            PlanStatus status = await RunPlan(mConfig.CI.Plan,
                string.Format("sh:{0}@{1}", shelveId, branch.Repository),
                string.Format("Building the merge of {0} into {1}",
                    branch.FullName, mConfig.TrunkBranch),
                branch, taskNumber, build, ct);

            AddReportEntry(mergeReport, status.Succeeded ? "buildOk" : "buildFailed",
                string.Format("Plan {0}", mConfig.CI.Plan), status.Explanation);

            if (!status.Succeeded)
            {
                await SetAsFailed(branch, taskNumber, mergeReport, string.Format(
                    "The build of {0} failed. {1}", branch.FullName, status.Explanation));
                return;
            }

            // EnsureNoDstChanges makes the check-in fail when the trunk received changesets after
            // the shelve was created, so untested combinations aren't checked in.
            MergeToResponse checkin = await mRepoApi.MergeShelveTo(
                branch.Repository, shelveId, mConfig.TrunkBranch,
                GetComment(branch, await GetTaskTitle(taskNumber)),
                MergeToOptions.EnsureNoDstChanges,
                EncryptionType.Unencrypted, null);

            if (checkin.Status == MergeToResultStatus.DestinationChanges ||
                checkin.Status == MergeToResultStatus.MultipleHeads)
            {
                // The trunk moved while the shelve was built: merge and build again.
                mLog.InfoFormat("{0} changed while building {1}; queued again.",
                    mConfig.TrunkBranch, branch.FullName);
                // Setting the attribute back to resolved lets IsBranchReady pass on the next
                // attempt, which merges against the new trunk head.
                await SetBranchStatus(branch, mConfig.Status.ResolvedValue);
                lock (mLock)
                {
                    Enqueue(branch);
                }
                return;
            }

            if (checkin.Status != MergeToResultStatus.OK)
            {
                await SetAsFailed(branch, taskNumber, mergeReport, string.Format(
                    "Can't check in the merge of {0} into {1}: {2}. {3}",
                    branch.FullName, mConfig.TrunkBranch, checkin.Status, checkin.Message));
                return;
            }

            await SetAsMerged(branch, taskNumber, mergeReport, string.Format(
                "The branch {0} was merged into {1} in changeset {2}.",
                branch.FullName, mConfig.TrunkBranch, checkin.ChangesetNumber));

            if (string.IsNullOrEmpty(mConfig.CI.PlanAfterCheckin))
                return;

            // The after-check-in record replaces the shelve record in storage. The finally block
            // in ProcessBranch deletes it once this plan ends.
            BuildInProgress afterCheckin = new BuildInProgress(
                branch.Repository, branch.FullName, checkin.ChangesetNumber, null,
                BuildInProgress.BuildType.AfterCheckinBuild, Environment.TickCount);
            mBuildInProgressStorage.Save(afterCheckin);

            PlanStatus afterStatus = await RunPlan(mConfig.CI.PlanAfterCheckin,
                string.Format("cs:{0}@{1}", checkin.ChangesetNumber, branch.Repository),
                string.Format("Building {0} after merging {1}", mConfig.TrunkBranch, branch.FullName),
                branch, taskNumber, afterCheckin, ct);

            // The branch is already merged and stays marked as merged: a failing after-check-in
            // plan only notifies the owner.
            if (!afterStatus.Succeeded)
            {
                await Notify(branch.Owner, string.Format(
                    "The plan {0} failed after merging {1}. {2}",
                    mConfig.CI.PlanAfterCheckin, branch.FullName, afterStatus.Explanation));
            }
        }

        async Task<PlanStatus> RunPlan(
            string planName, string objectSpec, string comment,
            Branch branch, string taskNumber, BuildInProgress build, CancellationToken ct)
        {
            // These properties reach the CI plan with the plan launch. A missing owner or task
            // number is sent as an empty string.
            Dictionary<string, string> properties = new Dictionary<string, string>
            {
                { "branch.name", branch.FullName },
                { "branch.owner", branch.Owner ?? string.Empty },
                { "task.number", taskNumber ?? string.Empty },
                { "repository", branch.Repository },
                { "trunk.branch", mConfig.TrunkBranch }
            };

            string executionId = await mCi.LaunchPlan(
                mConfig.CI.PlugName, planName, objectSpec, comment, properties);

            build.BuildId = executionId;
            mBuildInProgressStorage.Save(build);

            while (true)
            {
                // Waits 5 seconds before each status query. On cancellation Task.Delay throws
                // OperationCanceledException, and Start treats that as a stop.
                await Task.Delay(PLAN_POLL_INTERVAL, ct);

                PlanStatus status = await mCi.GetPlanStatus(
                    mConfig.CI.PlugName, planName, executionId);

                // When the CI hands back a different id for the running build, later polls use
                // that id, and the stored record follows it.
                if (!string.IsNullOrEmpty(status.TranslatedBuildId))
                {
                    executionId = status.TranslatedBuildId;
                    build.BuildId = executionId;
                    mBuildInProgressStorage.Save(build);
                }

                // The loop ends only when the plan reports itself finished or the token is
                // cancelled.
                if (status.IsFinished)
                    return status;
            }
        }

        /// <summary>
        /// A build left by a stopped bot is not resumed: its shelve is deleted and its branch is
        /// queued again, so it is merged and built anew.
        /// </summary>
        async Task ResumeBuildInProgress()
        {
            BuildInProgress build = mBuildInProgressStorage.Load();
            if (build == null)
                return;

            mTrackEvents.TrackResumeBranchEvent("trunkbot");

            // For an AfterCheckinBuild the merge is already checked in, so only the record is
            // dropped.
            if (build.BuildStage == BuildInProgress.BuildType.ShelveBuild)
            {
                await SafeDeleteShelve(build.Repository, build.CsetOrShelveId);

                try
                {
                    Branch branch = await mRepoApi.GetBranch(
                        build.Repository, build.BranchName, mCancelTokenSource.Token);
                    await SetBranchStatus(branch, mConfig.Status.ResolvedValue);
                }
                catch (Exception e)
                {
                    mLog.WarnFormat("Can't queue again the branch {0}: {1}",
                        build.BranchName, e.Message);
                }
            }

            mBuildInProgressStorage.Delete();
        }

        async Task<bool> IsBranchReady(Branch branch)
        {
            if (mConfig.IsBranchAttrFilterEnabled)
            {
                // Reads the attribute from the repository instead of relying on the notification
                // that queued the branch.
                string status = await mRepoApi.GetBranchAttributeValue(
                    branch.Repository, branch.FullName, mConfig.Status.Name);

                if (!IsSame(status, mConfig.Status.ResolvedValue))
                    return false;
            }

            if (mConfig.IsApprovedCodeReviewFilterEnabled)
            {
                lock (mLock)
                {
                    if (!AreReviewsApproved(branch.Repository, branch.Id))
                        return false;
                }
            }

            // The issue check is skipped when no resolved value is configured or the tracker plug
            // is missing or not connected.
            if (string.IsNullOrEmpty(mConfig.Issues.ResolvedValue) || !IsIssueTrackerConnected())
                return true;

            string taskNumber = GetTaskNumber(branch.FullName);
            string issueStatus = await mIssueTracker.GetIssueFieldValue(
                mConfig.Issues.PlugName, mConfig.Issues.ProjectKey, taskNumber,
                mConfig.Issues.StatusField ?? "status");

            if (IsSame(issueStatus, mConfig.Issues.ResolvedValue))
                return true;

            // A branch whose task isn't resolved is dropped with a notice, for example task 123
            // being 'In Progress' instead of 'Done'. It comes back only when it is queued again.
            await Notify(branch.Owner, string.Format(
                "The branch {0} is not merged: its task {1} is '{2}', not '{3}'.",
                branch.FullName, taskNumber, issueStatus, mConfig.Issues.ResolvedValue));
            return false;
        }

        async Task SetAsMerged(Branch branch, string taskNumber, MergeReport report, string message)
        {
            await SetBranchStatus(branch, mConfig.Status.MergedValue);
            // SetIssueStatus skips this when no closed value is configured or there is no task
            // number.
            await SetIssueStatus(taskNumber, mConfig.Issues.ClosedValue);

            lock (mLock)
            {
                // Removes the merged branch's reviews so they no longer count for that branch.
                // SetAsFailed keeps them.
                mReviews.RemoveAll(r => r.BranchId == branch.Id && IsSame(r.Repository, branch.Repository));
            }

            AddReportEntry(report, "merged", message, null);
            Report(report);
            await Notify(branch.Owner, message);
        }

        async Task SetAsFailed(Branch branch, string taskNumber, MergeReport report, string message)
        {
            mLog.Warn(message);
            await SetBranchStatus(branch, mConfig.Status.FailedValue);

            AddReportEntry(report, "failed", message, null);
            Report(report);
            await Notify(branch.Owner, message);
        }

        async Task SetBranchStatus(Branch branch, string value)
        {
            await mRepoApi.ChangeBranchAttributeValue(
                branch.Repository, branch.FullName, mConfig.Status.Name, value);
        }

        /// <summary>
        /// Errors are logged and not thrown, so a tracker failure can't turn a completed merge into
        /// a processing error.
        /// </summary>
        async Task SetIssueStatus(string taskNumber, string status)
        {
            if (string.IsNullOrEmpty(status) || string.IsNullOrEmpty(taskNumber) ||
                !IsIssueTrackerConnected())
                return;

            try
            {
                await mIssueTracker.SetIssueFieldValue(
                    mConfig.Issues.PlugName, mConfig.Issues.ProjectKey, taskNumber,
                    mConfig.Issues.StatusField ?? "status", status);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Can't set the task {0} to '{1}': {2}", taskNumber, status, e.Message);
            }
        }

        /// <summary>
        /// Any failure gives an empty title, and GetComment then writes the shorter comment.
        /// </summary>
        async Task<string> GetTaskTitle(string taskNumber)
        {
            if (string.IsNullOrEmpty(mConfig.Issues.TitleField) ||
                string.IsNullOrEmpty(taskNumber) || !IsIssueTrackerConnected())
                return string.Empty;

            try
            {
                return await mIssueTracker.GetIssueFieldValue(
                    mConfig.Issues.PlugName, mConfig.Issues.ProjectKey, taskNumber,
                    mConfig.Issues.TitleField) ?? string.Empty;
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Can't read the title of the task {0}: {1}", taskNumber, e.Message);
                return string.Empty;
            }
        }

        bool IsIssueTrackerConnected()
        {
            // Checks the plug name first, so the tracker service is never asked about a null plug.
            return !string.IsNullOrEmpty(mConfig.Issues.PlugName) &&
                mIssueTracker.IsIssueTrackerConnected(mConfig.Issues.PlugName);
        }

        /// <summary>
        /// Notifies the fixed recipients and the branch owner: the address the owner's profile
        /// holds under the configured field, or the owner's name. Failures are logged.
        /// </summary>
        async Task Notify(string owner, string message)
        {
            if (string.IsNullOrEmpty(mConfig.Notifications.PlugName))
                return;

            try
            {
                // A copy, so adding the owner never changes the configured list.
                List<string> recipients = new List<string>(mConfig.Notifications.FixedRecipients);

                if (!string.IsNullOrEmpty(owner))
                {
                    string recipient = owner;

                    if (!string.IsNullOrEmpty(mConfig.Notifications.UserProfileField))
                    {
                        JObject profile = mUserProfile.GetUserProfile(owner);
                        // The field is a JSON path into the profile, so a dotted name like "a.b"
                        // reaches a nested property. A missing profile or path keeps the owner's
                        // name.
                        string value = profile?.SelectToken(
                            mConfig.Notifications.UserProfileField)?.ToString();

                        if (!string.IsNullOrEmpty(value))
                            recipient = value;
                    }

                    // Avoids sending twice when the owner's address is also a fixed recipient.
                    if (!recipients.Contains(recipient))
                        recipients.Add(recipient);
                }

                if (recipients.Count == 0)
                    return;

                await mNotifier.NotifyMessage(mConfig.Notifications.PlugName, message, recipients);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Can't notify '{0}': {1}", message, e.Message);
            }
        }

        void Report(MergeReport report)
        {
            try
            {
                // Errors are logged so that a failing report doesn't change how the merge ends.
                mReportMerge.Report(mBotName, report);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Can't save the merge report of {0}: {1}", mBotName, e.Message);
            }
        }

        static MergeReport BuildReport(string repositoryId, int branchId)
        {
            return new MergeReport
            {
                Timestamp = DateTime.UtcNow,
                RepositoryId = repositoryId,
                BranchId = branchId,
                Properties = new List<MergeReport.Entry>()
            };
        }

        static void AddReportEntry(MergeReport report, string type, string text, string value)
        {
            report.Properties.Add(new MergeReport.Entry { Type = type, Text = text, Value = value });
        }

        /// <summary>
        /// Called from ProcessBranch's finally block and from ResumeBuildInProgress, where an
        /// exception would hide the merge result or stop initialization.
        /// </summary>
        async Task SafeDeleteShelve(string repository, int shelveId)
        {
            try
            {
                await mRepoApi.DeleteShelve(repository, shelveId);
            }
            catch (Exception e)
            {
                mLog.WarnFormat("Can't delete the shelve {0}: {1}", shelveId, e.Message);
            }
        }

        /// <summary>
        /// Called under mLock. A branch already queued keeps its place.
        /// </summary>
        void Enqueue(Branch branch)
        {
            if (mQueue.Any(b => b.Id == branch.Id && IsSame(b.Repository, branch.Repository)))
                return;

            mQueue.Add(branch);
            // One release per added branch, so Start wakes once for each new entry.
            mQueueSignal.Release();
        }

        Branch Dequeue()
        {
            // First in, first out: branches are processed in the order they were queued.
            lock (mLock)
            {
                if (mQueue.Count == 0)
                    return null;

                Branch result = mQueue[0];
                mQueue.RemoveAt(0);
                return result;
            }
        }

        /// <summary>
        /// Called under mLock: at least one review, and all of them reviewed.
        /// </summary>
        bool AreReviewsApproved(string repository, int branchId)
        {
            List<Review> reviews = mReviews.Where(r =>
                r.BranchId == branchId && IsSame(r.Repository, repository)).ToList();

            // With two reviews, one approved and one pending, the result is false. A branch with
            // no known reviews is never approved.
            return reviews.Count > 0 && reviews.All(r => r.IsReviewed());
        }

        bool IsBotBranch(string repository, string branchName)
        {
            // The trunk is excluded even when its name starts with the prefix.
            if (!IsSame(repository, mConfig.Repository) || IsSame(branchName, mConfig.TrunkBranch))
                return false;

            // For example, "/main/task123" with prefix "task" qualifies. With an empty prefix
            // every branch except the trunk does.
            return GetTaskNumber(branchName) != null;
        }

        /// <summary>
        /// The branch's own name after the prefix ("/main/task123" with prefix "task" gives
        /// "123"); null for a branch without the prefix.
        /// </summary>
        string GetTaskNumber(string branchFullName)
        {
            // LastIndexOf returns -1 for a name without '/', so the whole string is used.
            string name = branchFullName.Substring(branchFullName.LastIndexOf('/') + 1);

            if (!name.StartsWith(mConfig.BranchPrefix, StringComparison.OrdinalIgnoreCase))
                return null;

            return name.Substring(mConfig.BranchPrefix.Length);
        }

        static string GetComment(Branch branch, string taskTitle)
        {
            if (string.IsNullOrEmpty(taskTitle))
                return string.Format("Merged {0}", branch.FullName);

            // For example, "Merged /main/task123: Fix login" when the task has a title.
            return string.Format("Merged {0}: {1}", branch.FullName, taskTitle);
        }

        static bool IsSame(string a, string b)
        {
            // Case-insensitive, and two null strings compare as equal.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        readonly IIssueTrackerPlugService mIssueTracker;
        readonly INotifierPlugService mNotifier;
        readonly IContinuousIntegrationPlugService mCi;
        readonly IRepositoryOperationsForMergebot mRepoApi;
        readonly IGetUserProfile mUserProfile;
        readonly IReportMerge mReportMerge;
        readonly IStoreBuildInProgress mBuildInProgressStorage;
        readonly ITrackMergebotEvents mTrackEvents;
        readonly TrunkBotConfiguration mConfig;
        readonly string mBotName;
        readonly string mOrgName;

        readonly object mLock = new object();
        /// <summary>
        /// Not readonly, because NotifyRepositoryRenamed replaces the list. It is read and written
        /// only under mLock.
        /// </summary>
        List<Branch> mQueue = new List<Branch>();
        /// <summary>
        /// Kept only in memory: Initialize refills it after each restart.
        /// </summary>
        readonly List<Review> mReviews = new List<Review>();
        /// <summary>
        /// Starts at zero. Enqueue releases it once per added branch, and Start waits on it.
        /// </summary>
        readonly SemaphoreSlim mQueueSignal = new SemaphoreSlim(0);
        readonly CancellationTokenSource mCancelTokenSource = new CancellationTokenSource();

        static readonly TimeSpan QUEUE_POLL_INTERVAL = TimeSpan.FromSeconds(10);
        static readonly TimeSpan PLAN_POLL_INTERVAL = TimeSpan.FromSeconds(5);

        static readonly ILog mLog = LogManager.GetLogger("trunkbot");
    }
}
