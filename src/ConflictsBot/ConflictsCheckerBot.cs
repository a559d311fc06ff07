/*
 * Watches task branches of one configured repository and test-merges each one into the trunk. The
 * trigger callbacks and Initialize only add (repository, branch) pairs to a list guarded by a
 * lock, and release one semaphore count for each pair they add. Start is the single consumer: it
 * takes the oldest pair and runs CheckBranch on it, one at a time, until Stop cancels the shared
 * token. CheckBranch reads the status attribute again, merges into a shelve and records readiness
 * in FileStorage. When the merge fails, it also sets the failed value and calls Notify. Initialize
 * seeds the list with branches already at the resolved value.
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

namespace ConflictsBot
{
    /// <summary>
    /// Tells the owners of resolved task branches whether their branch still merges cleanly into
    /// the trunk. A branch is checked when it is set to the resolved value and again with each
    /// new changeset; the check is a server-side merge into a shelve that is then deleted. A
    /// branch with conflicts is set to the failed value and its owner is told.
    /// </summary>
    internal class ConflictsCheckerBot : INotifyMergebotTriggerActions, IMergebotService
    {
        internal ConflictsCheckerBot(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            IReportMerge reportMerge,
            ITrackMergebotEvents trackEvents,
            ConflictsBotConfiguration config,
            FileStorage storage,
            string botName,
            string orgName)
        {
            mNotifier = notifier;
            mRepoApi = repoApi;
            mUserProfile = userProfile;
            mTrackEvents = trackEvents;
            mConfig = config;
            mStorage = storage;
            mBotName = botName;
        }

        Task INotifyMergebotTriggerActions.NotifyNewChangesets(string repoName, string branchName)
        {
            // Any new changeset on a matching branch queues a check, whatever the branch's status;
            // CheckBranch then drops the ones that aren't at the resolved value.
            if (IsBotBranch(repoName, branchName))
                Enqueue(new PendingCheck(repoName, branchName));

            return Task.CompletedTask;
        }

        Task INotifyMergebotTriggerActions.NotifyBranchAttributeChanged(
            string repoName, int branchId, string branchName,
            string attributeName, string attributeValue,
            string branchOwner, string branchComment)
        {
            // Only the configured status attribute matters, and only on a prefixed branch of the
            // configured repository; every other attribute change is ignored.
            if (!IsBotBranch(repoName, branchName) ||
                !IsSame(attributeName, mConfig.StatusAttributeName))
                return Task.CompletedTask;

            // Moving to any value other than the resolved one removes the branch's ready line at
            // once, without a merge check.
            if (IsSame(attributeValue, mConfig.ResolvedValue))
                Enqueue(new PendingCheck(repoName, branchName));
            else
                mStorage.SetReady(repoName, branchId, branchName, false);

            return Task.CompletedTask;
        }

        Task INotifyMergebotTriggerActions.NotifyCodeReviewStatusChanged(
            string repoName, int branchId, string branchName,
            string branchOwner, string branchComment,
            int reviewId, string reviewTitle, string reviewStatus)
        {
            return Task.CompletedTask;
        }

        Task INotifyMergebotTriggerActions.NotifyRepositoryRenamed(string oldName, string newName)
        {
            // Only a rename of the configured repository matters. Updating mConfig.Repository
            // keeps IsBotBranch matching events under the new name, and the storage lines are
            // rewritten to the new name.
            if (!IsSame(mConfig.Repository, oldName))
                return Task.CompletedTask;

            mConfig.Repository = newName;
            mStorage.RenameRepository(oldName, newName);
            return Task.CompletedTask;
        }

        async Task IMergebotService.Initialize()
        {
            // Branches that were resolved before startup get checked without waiting for a new
            // trigger; each one goes through Enqueue, so duplicates are dropped.
            List<TrunkBot.Branch> resolved = await mRepoApi.FindResolvedBranches(
                mConfig.Repository, mConfig.BranchPrefix,
                mConfig.StatusAttributeName, mConfig.ResolvedValue,
                mCancelTokenSource.Token);

            foreach (TrunkBot.Branch branch in resolved)
                Enqueue(new PendingCheck(branch.Repository, branch.FullName));
        }

        async Task IMergebotService.Start()
        {
            CancellationToken ct = mCancelTokenSource.Token;

            // One pass of the loop handles at most one queued check, so checks never run in
            // parallel.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Each Enqueue that adds an item releases one count, so each count matches one
                    // queued item. Stop cancels the token, WaitAsync throws, and the loop ends.
                    await mQueueSignal.WaitAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                PendingCheck check;
                lock (mLock)
                {
                    // A wake-up with nothing queued goes back to waiting.
                    if (mQueue.Count == 0)
                        continue;

                    // Oldest first: items leave in the order Enqueue added them.
                    check = mQueue[0];
                    mQueue.RemoveAt(0);
                }

                // A failing check is logged, and the loop goes on with the next item without
                // requeuing the branch. The tracking event is sent only for checks that finished.
                try
                {
                    await CheckBranch(check.Repository, check.BranchName, ct);
                    mTrackEvents.TrackProcessBranchEvent("conflictsbot");
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("The conflicts bot {0} failed checking {1}: {2}",
                        mBotName, check.BranchName, e.Message);
                }
            }
        }

        void IMergebotService.Stop()
        {
            mCancelTokenSource.Cancel();
        }

        async Task CheckBranch(string repository, string branchName, CancellationToken ct)
        {
            // The status is read again at check time because it can change while the item waits; a
            // branch that is no longer resolved is skipped without touching storage.
            string status = await mRepoApi.GetBranchAttributeValue(
                repository, branchName, mConfig.StatusAttributeName);

            if (!IsSame(status, mConfig.ResolvedValue))
                return;

            // Gives the branch id used as the storage key and the owner who gets the notice.
            TrunkBot.Branch branch = await mRepoApi.GetBranch(repository, branchName, ct);

            // The merge goes into a shelve, not into the trunk, so the trunk is left unchanged;
            // merge rules are not checked while the shelve is created.
            MergeToResponse merge = await mRepoApi.MergeBranchTo(
                repository, branchName, mConfig.TrunkBranch,
                string.Format("Checking the merge of {0} into {1}", branchName, mConfig.TrunkBranch),
                MergeToOptions.CreateShelve | MergeToOptions.SkipMergeRulesCheckCreatingShelve,
                EncryptionType.Unencrypted, null);

            if (merge.Status == MergeToResultStatus.OK)
            {
                // Shelves come back with negated ids; the shelve operations take them positive.
                await SafeDeleteShelve(repository, Math.Abs(merge.ChangesetNumber));
                // Readiness is recorded even when the shelve can't be deleted, since
                // SafeDeleteShelve only logs that failure.
                mStorage.SetReady(repository, branch.Id, branchName, true);
                return;
            }

            // Every result other than OK clears the ready mark, MergeNotNeeded included.
            mStorage.SetReady(repository, branch.Id, branchName, false);

            // MergeNotNeeded leaves the status attribute as it is and sends no notice.
            if (merge.Status == MergeToResultStatus.MergeNotNeeded)
                return;

            // Once the branch is at the failed value, later changeset events still queue it, but
            // CheckBranch returns early until the branch is set back to resolved, which queues a
            // new check.
            await mRepoApi.ChangeBranchAttributeValue(
                repository, branchName, mConfig.StatusAttributeName, mConfig.FailedValue);

            // With an empty merge.Message the text ends in ". ", and TrimEnd cuts it to end in
            // ".".
            await Notify(branch.Owner, string.Format(
                "The branch {0} can't be merged into {1}: {2}. {3}",
                branchName, mConfig.TrunkBranch, merge.Status, merge.Message).TrimEnd());
        }

        async Task Notify(string owner, string message)
        {
            // With no notifier plug configured, no notice goes out at all, not even to the fixed
            // recipients.
            if (string.IsNullOrEmpty(mConfig.NotifierPlugName))
                return;

            try
            {
                // A copy, so adding the owner never changes the configured list.
                List<string> recipients = new List<string>(mConfig.FixedRecipients);
                string recipient = owner;

                if (!string.IsNullOrEmpty(owner) && !string.IsNullOrEmpty(mConfig.UserProfileField))
                {
                    JObject profile = mUserProfile.GetUserProfile(owner);
                    // UserProfileField is used as a JSON path into the profile. When the profile
                    // or the token is missing, or the value is empty, the owner name itself is the
                    // recipient.
                    string value = profile?.SelectToken(mConfig.UserProfileField)?.ToString();
                    if (!string.IsNullOrEmpty(value))
                        recipient = value;
                }

                // A recipient who is already in the fixed list is not added twice.
                if (!string.IsNullOrEmpty(recipient) && !recipients.Contains(recipient))
                    recipients.Add(recipient);

                if (recipients.Count > 0)
                    await mNotifier.NotifyMessage(mConfig.NotifierPlugName, message, recipients);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Can't notify '{0}': {1}", message, e.Message);
            }
        }

        async Task SafeDeleteShelve(string repository, int shelveId)
        {
            try
            {
                await mRepoApi.DeleteShelve(repository, shelveId);
            }
            catch (Exception e)
            {
                // Deletion errors become a warning, so CheckBranch goes on to record the branch as
                // ready.
                mLog.WarnFormat("Can't delete the shelve {0}: {1}", shelveId, e.Message);
            }
        }

        void Enqueue(PendingCheck check)
        {
            lock (mLock)
            {
                // Only items still waiting are compared, case-insensitively. A branch already
                // taken by Start can be queued again, so a changeset that arrives during its check
                // gets a fresh check.
                if (mQueue.Any(c => IsSame(c.Repository, check.Repository) &&
                        IsSame(c.BranchName, check.BranchName)))
                    return;

                mQueue.Add(check);
            }

            // Released outside the lock, once for each added item; a dropped duplicate releases
            // nothing.
            mQueueSignal.Release();
        }

        bool IsBotBranch(string repository, string branchName)
        {
            if (!IsSame(repository, mConfig.Repository))
                return false;

            // Compares only the last path segment. For example, "/main/task001" gives "task001",
            // which matches the prefix "task" in any case. A name with no '/' is used whole, since
            // LastIndexOf returns -1 and -1 + 1 is 0.
            string name = branchName.Substring(branchName.LastIndexOf('/') + 1);
            return name.StartsWith(mConfig.BranchPrefix, StringComparison.OrdinalIgnoreCase);
        }

        static bool IsSame(string a, string b)
        {
            // Ordinal and case-insensitive; two nulls count as equal, while null and a string do
            // not.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        class PendingCheck
        {
            internal readonly string Repository;
            internal readonly string BranchName;

            internal PendingCheck(string repository, string branchName)
            {
                Repository = repository;
                BranchName = branchName;
            }
        }

        readonly INotifierPlugService mNotifier;
        readonly IRepositoryOperationsForMergebot mRepoApi;
        readonly IGetUserProfile mUserProfile;
        readonly ITrackMergebotEvents mTrackEvents;
        readonly ConflictsBotConfiguration mConfig;
        readonly FileStorage mStorage;
        readonly string mBotName;

        /// <summary>
        /// Guards mQueue; every read or change of the list happens inside this lock.
        /// </summary>
        readonly object mLock = new object();
        readonly List<PendingCheck> mQueue = new List<PendingCheck>();
        readonly SemaphoreSlim mQueueSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Stop cancels this token, which ends the Start loop.
        /// </summary>
        readonly CancellationTokenSource mCancelTokenSource = new CancellationTokenSource();

        static readonly ILog mLog = LogManager.GetLogger("conflictsbot");
    }
}
