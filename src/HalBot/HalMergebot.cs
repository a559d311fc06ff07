/*
 * Runs a merge bot that keeps a persistent queue of branches and works through it one branch at a
 * time. Branch status-attribute and code review events add or remove queue entries under a shared
 * lock, then signal a semaphore that wakes the processing loop. Initialize starts a Slack client
 * on the same queue and can seed the queue by querying the repository. Start runs the loop, which
 * dequeues a branch, refreshes its name, hands it to the branch processor and requeues it if it is
 * not ready. Once every queued branch has been tried without progress, the loop tries release
 * processing instead.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;
using TrunkBot;

using HalBot.Configuration;
using HalBot.Slack;

namespace HalBot
{

    /// <summary>
    /// Event callbacks can run while the Start loop is active, so they change the queue only while
    /// holding mSyncLock.
    /// </summary>
    internal class HalMergebot : INotifyMergebotTriggerActions, IMergebotService
    {
        /// <summary>
        /// The branches queue is built from its file here, while reviews are read and written
        /// through the stored file path on each ReviewsStorage call.
        /// </summary>
        internal HalMergebot(
            IIssueTrackerPlugService issueTracker,
            INotifierPlugService notifier,
            IContinuousIntegrationPlugService ci,
            IRepositoryOperationsForMergebot repoApi,
            IGetUserProfile userProfile,
            IReportMerge reportMerge,
            ITrackMergebotEvents trackEvents,
            HalBotConfiguration halBotConfig,
            string botName,
            string branchesQueueFile,
            string reviewsStorageFile,
            string basePath,
            bool bSkipBranchPolling)
        {
            mIssueTrackerPlugService = issueTracker;
            mNotifierPlugService = notifier;
            mCipPlugService = ci;
            mRepoApi = repoApi;
            mUserProfile = userProfile;
            mReportMerge = reportMerge;
            mTrackEvents = trackEvents;
            mHalBotConfig = halBotConfig;

            mBranchesQueue = new BranchesQueueStorage(branchesQueueFile);
            mReviewsStorageFile = reviewsStorageFile;
            mBotName = botName;
            mBasePath = basePath;
            mbSkipBranchPolling = bSkipBranchPolling;
        }

        Task INotifyMergebotTriggerActions.NotifyNewChangesets(
            string repoName,
            string branchName)
        {
            // Changeset notifications are rejected with NotSupportedException; queueing reacts to
            // attribute and code review events instead.
            throw new NotSupportedException();
        }

        async Task INotifyMergebotTriggerActions.NotifyBranchAttributeChanged(
            string repoName,
            int branchId,
            string branchName,
            string attributeName,
            string attributeValue,
            string branchOwner,
            string branchComment)
        {
            // Events from other repositories, or from branches that fail the prefix check, are
            // dropped before any locking.
            if (!ShouldBeProcessed(repoName, branchName))
                return;

            // Only the configured status attribute matters; names are compared case-insensitively.
            if (!IsRelevantAttribute(attributeName, mHalBotConfig.Plastic.StatusAttrConfig.StatusAttrName))
                return;

            await mSyncLock.WaitAsync();

            try
            {
                // Any value other than the resolved one means the branch should not be merged, so
                // it leaves the queue and no wake signal is sent.
                if (!IsAttributeValueResolved(attributeValue, mHalBotConfig.Plastic.StatusAttrConfig.ResolvedValue))
                {
                    mBranchesQueue.RemoveBranch(repoName, branchId);
                    return;
                }

                EnqueueBranch(
                    mBranchesQueue,
                    repoName,
                    branchId,
                    branchName,
                    branchOwner,
                    branchComment);

                // Each release adds one count to the event semaphore, so the loop's next timed
                // wait returns at once instead of waiting out its timeout.
                mEventSyncSemaphore.Release();
            }
            finally
            {
                mSyncLock.Release();
            }
        }

        /// <summary>
        /// Keeps the review store in step with review events; when the branch attribute filter is
        /// off, reviews also decide what gets queued.
        /// </summary>
        async Task INotifyMergebotTriggerActions.NotifyCodeReviewStatusChanged(
            string repoName,
            int branchId,
            string branchName,
            string branchOwner,
            string branchComment,
            int reviewId,
            string reviewTitle,
            string reviewStatus)
        {
            if (!ShouldBeProcessed(repoName, branchName))
                return;

            Review review = new(
                repoName,
                reviewId,
                branchId,
                reviewStatus,
                reviewTitle);

            if (review.IsDeleted())
            {
                // With the attribute filter off, a branch leaves the queue only when no stored
                // review remains: a branch with two reviews stays queued after one is deleted.
                // With the filter on, the queue is left to attribute events.
                ReviewsStorage.DeleteReview(review, mReviewsStorageFile);

                if (!mHalBotConfig.Plastic.IsBranchAttrFilterEnabled)
                {
                    List<Review> reviews = ReviewsStorage.GetBranchReviews(
                        repoName,
                        branchId,
                        mReviewsStorageFile);

                    if (reviews != null && reviews.Count > 0)
                        return;

                    await mSyncLock.WaitAsync();

                    try
                    {
                        mBranchesQueue.RemoveBranch(repoName, branchId);
                    }
                    finally
                    {
                        mSyncLock.Release();
                    }
                }

                return;
            }

            // Any non-deleted review is stored regardless of its status value.
            ReviewsStorage.WriteReview(review, mReviewsStorageFile);

            // With the attribute filter on, the status attribute drives queueing, so the review is
            // only recorded.
            if (mHalBotConfig.Plastic.IsBranchAttrFilterEnabled)
                return;

            await mSyncLock.WaitAsync();

            try
            {
                EnqueueBranch(
                    mBranchesQueue,
                    repoName,
                    branchId,
                    branchName,
                    branchOwner,
                    branchComment);

                mEventSyncSemaphore.Release();
            }
            finally
            {
                mSyncLock.Release();
            }
        }

        async Task INotifyMergebotTriggerActions.NotifyRepositoryRenamed(
            string oldName,
            string newName)
        {
        }

        async Task IMergebotService.Initialize()
        {
            // The Slack client is started before the polling checks, so it runs even when branch
            // polling is skipped, and it stops with the shared token.
            SlackBotClient slack =
                new(
                    new SlackApi(new HttpClient()),
                    mHalBotConfig.SlackBot,
                    mBranchesQueue,
                    mHalBotConfig.Plastic.PlasticBranchPrefix);
            slack.Start(mCancelTokenSource.Token);

            if (mbSkipBranchPolling)
                return;

            // Every returned review is stored; branches are queued only when the attribute filter
            // is off, and processedBranchIds keeps a branch with several reviews from being queued
            // more than once. These direct EnqueueBranch calls skip the Contains check and the
            // lock.
            if (mHalBotConfig.Plastic.IsApprovedCodeReviewFilterEnabled)
            {
                List<BranchWithReview> branchesWithReviews =
                    await GetBranchesWithReviewsToProcess(
                        mRepoApi,
                        mHalBotConfig.Plastic.Repository,
                        mHalBotConfig.Plastic.PlasticBranchPrefix,
                        mHalBotConfig.Plastic.StatusAttrConfig);

                HashSet<int> processedBranchIds = new();
                List<Branch> branchesWithReviewsToProcess = new();
                foreach (BranchWithReview branchWithReview in branchesWithReviews)
                {
                    ReviewsStorage.WriteReview(
                        branchWithReview.Review,
                        mReviewsStorageFile);

                    if (mHalBotConfig.Plastic.IsBranchAttrFilterEnabled)
                        continue;

                    if (processedBranchIds.Contains(branchWithReview.Branch.Id))
                        continue;

                    processedBranchIds.Add(branchWithReview.Branch.Id);

                    branchesWithReviewsToProcess.Add(branchWithReview.Branch);
                }

                foreach (Branch branch in branchesWithReviewsToProcess)
                {
                    mBranchesQueue.EnqueueBranch(branch);
                }
            }

            // With the attribute filter on, branches whose status attribute already holds the
            // resolved value are queued.
            if (!mHalBotConfig.Plastic.IsBranchAttrFilterEnabled)
                return;

            List<Branch> branchesToProcess =
                await GetBranchesToProcess(
                    mRepoApi,
                    mHalBotConfig.Plastic.Repository,
                    mHalBotConfig.Plastic.PlasticBranchPrefix,
                    mHalBotConfig.Plastic.StatusAttrConfig);

            foreach (Branch branch in branchesToProcess)
            {
                mBranchesQueue.EnqueueBranch(branch);
            }
        }

        /// <summary>
        /// Any exception from the loop, including the OperationCanceledException that a cancelled
        /// wait or delay throws after Stop, is logged as fatal and swallowed, so the returned task
        /// completes normally.
        /// </summary>
        async Task IMergebotService.Start()
        {
            try
            {
                await ProcessBranches();
            }
            catch (Exception ex)
            {
                mLog.FatalFormat(
                    "HalBot [{0}] stopped working. Error: {1}",
                    mBotName,
                    ex.Message);

                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        private async Task ProcessBranches()
        {
            // Counts branches requeued since the last reset because they were not ready or their
            // name could not be read; it is compared with the queue length to detect a full pass
            // with no progress.
            int queuedButNotReadyCount = 0;
            // False on the first pass so the loop starts at once; after the first dequeue attempt
            // each pass first waits up to one second for an event signal.
            bool bWaitForNewBranches = false;

            while (true)
            {
                if (mCancelTokenSource.Token.IsCancellationRequested)
                    return;

                if (bWaitForNewBranches)
                {
                    await mEventSyncSemaphore.WaitAsync(
                        TimeSpan.FromSeconds(1),
                        mCancelTokenSource.Token);
                }

                await mSyncLock.WaitAsync();

                bool bWaitForMoreBranches;
                ProcessBranch.Result processResult;

                try
                {
                    int queuedBranchesCount =
                        mBranchesQueue.GetQueuedBranchesCount();

                    // Example: with three queued branches all requeued as not ready, 3 >= 3 sends
                    // the loop to release processing; an empty queue gives 0 >= 0 and takes the
                    // same path.
                    bWaitForMoreBranches =
                        queuedButNotReadyCount >= queuedBranchesCount;
                }
                finally
                {
                    mSyncLock.Release();
                }

                if (bWaitForMoreBranches)
                {
                    // Resetting lets the next pass retry queued branches; if no release was
                    // processed the loop sleeps ten seconds before checking again.
                    queuedButNotReadyCount = 0;

                    bool bReleaseWasProcessed =
                        await ProcessRelease.TryProcessReleaseForHead(
                            mIssueTrackerPlugService,
                            mNotifierPlugService,
                            mCipPlugService,
                            mRepoApi,
                            mUserProfile,
                            mReportMerge,
                            mBotName,
                            mBranchesQueue,
                            mHalBotConfig,
                            mBasePath,
                            mCancelTokenSource.Token);

                    if (!bReleaseWasProcessed)
                        await Task.Delay(
                            10 * 1000,
                            mCancelTokenSource.Token);

                    continue;
                }

                await mSyncLock.WaitAsync();

                Branch nextBranch;
                string branchFullName;

                try
                {
                    bWaitForNewBranches = true;

                    // The continue below still runs the finally block, so the lock is released on
                    // an empty queue.
                    nextBranch = mBranchesQueue.DequeueBranch();

                    if (nextBranch == null)
                    {
                        queuedButNotReadyCount = 0;

                        continue;
                    }

                    // The lock stays held during this lookup, so event callbacks wait for it. When
                    // cancellation was requested the exception is not caught and propagates up to
                    // Start.
                    try
                    {
                        branchFullName = await mRepoApi.GetBranchName(nextBranch.Repository, nextBranch.Id, mCancelTokenSource.Token);
                    }
                    catch (Exception ex) when (!mCancelTokenSource.IsCancellationRequested)
                    {
                        mLog.InfoFormat(
                            "Could not read the name of branch {0}. It will be queued again. Error: {1}",
                            nextBranch.FullName,
                            ex.Message);

                        EnqueueBranch(
                            mBranchesQueue,
                            nextBranch.Repository,
                            nextBranch.Id,
                            nextBranch.FullName,
                            nextBranch.Owner,
                            nextBranch.Comment);

                        queuedButNotReadyCount++;

                        continue;
                    }
                    // The refreshed name replaces the queued one, so logging and processing use
                    // the branch's current name.
                    nextBranch.FullName = branchFullName;
                }
                finally
                {
                    mSyncLock.Release();
                }

                mLog.InfoFormat(
                    "Processing branch {0} attribute change...",
                    nextBranch.FullName);

                processResult = await ProcessBranch.TryProcessBranch(
                                    mIssueTrackerPlugService,
                                    mNotifierPlugService,
                                    mCipPlugService,
                                    mRepoApi,
                                    mUserProfile,
                                    mReportMerge,
                                    mBotName,
                                    nextBranch,
                                    mBranchesQueue,
                                    mHalBotConfig,
                                    mReviewsStorageFile,
                                    mBasePath,
                                    mCancelTokenSource.Token);

                mTrackEvents.TrackProcessBranchEvent("halbot");

                // Neither Ok nor Failed requeues the branch here.
                if (processResult == ProcessBranch.Result.Ok)
                {
                    // ensure we run a ProcessRelease soon
                    queuedButNotReadyCount = 0;

                    mLog.InfoFormat(
                        "Branch {0} process completed.",
                        nextBranch.FullName);

                    continue;
                }

                if (processResult == ProcessBranch.Result.Failed)
                {
                    // ensure we run a ProcessRelease soon
                    queuedButNotReadyCount = 0;

                    mLog.InfoFormat(
                        "Branch {0} process failed.",
                        nextBranch.FullName);

                    continue;
                }

                // Any other result is treated as not ready: the branch is requeued unless already
                // present, counted, and the loop then waits up to five seconds for an event.
                mLog.InfoFormat(
                    "Branch {0} is not ready. It will be queued again.",
                    nextBranch.FullName);

                await mSyncLock.WaitAsync();

                try
                {
                    EnqueueBranch(
                        mBranchesQueue,
                        nextBranch.Repository,
                        nextBranch.Id,
                        nextBranch.FullName,
                        nextBranch.Owner,
                        nextBranch.Comment);

                    queuedButNotReadyCount++;
                }
                finally
                {
                    mSyncLock.Release();
                }

                await mEventSyncSemaphore.WaitAsync(
                    TimeSpan.FromSeconds(5),
                    mCancelTokenSource.Token);
            }
        }

        /// <summary>
        /// Cancellation is seen at the loop top, in the timed waits and delay, and by the Slack
        /// client; the repository queries made with CancellationToken.None are not interrupted.
        /// </summary>
        void IMergebotService.Stop()
        {
            mCancelTokenSource.Cancel();
        }

        private bool ShouldBeProcessed(
            string eventRepository,
            string eventBranchFullName)
        {
            // The repository must match the configured one, ignoring case; the branch name check
            // is delegated to ProductBranch with the configured prefix.
            if (!eventRepository.Equals(
                    mHalBotConfig.Plastic.Repository,
                    StringComparison.InvariantCultureIgnoreCase))
                return false;

            return ProductBranch.ShouldBeProcessed(
                eventBranchFullName,
                mHalBotConfig.Plastic.PlasticBranchPrefix);
        }

        /// <summary>
        /// Finds branches whose status attribute holds the resolved value; runs with
        /// CancellationToken.None, so Stop cannot interrupt it.
        /// </summary>
        private static async Task<List<Branch>> GetBranchesToProcess(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string branchPrefix,
            HalBotConfiguration.PlasticSCM.StatusAttribute statusAttrConfig)
        {
            mLog.Info("Get branches to process...");

            List<Branch> result = await repoApi.FindResolvedBranches(
                repository,
                branchPrefix,
                statusAttrConfig.StatusAttrName,
                statusAttrConfig.ResolvedValue,
                CancellationToken.None);

            return result;
        }

        /// <summary>
        /// Same query pattern, but passes the configured merged value of the status attribute and
        /// returns each branch paired with a review.
        /// </summary>
        private static async Task<List<BranchWithReview>> GetBranchesWithReviewsToProcess(
            IRepositoryOperationsForMergebot repoApi,
            string repository,
            string branchPrefix,
            HalBotConfiguration.PlasticSCM.StatusAttribute statusAttrConfig)
        {
            mLog.Info("Get branches with reviews to process...");

            List<BranchWithReview> result = await repoApi.FindPendingBranchesWithReviews(
                repository,
                branchPrefix,
                statusAttrConfig.StatusAttrName,
                statusAttrConfig.MergedValue,
                CancellationToken.None);

            return result;
        }

        /// <summary>
        /// A branch already in the queue for the same repository and id is skipped, so repeated
        /// events keep a single entry.
        /// </summary>
        private static void EnqueueBranch(
            BranchesQueueStorage branchesQueue,
            string repository,
            int branchId,
            string branchFullName,
            string branchOwner,
            string branchComment)
        {
            if (branchesQueue.Contains(repository, branchId))
                return;

            branchesQueue.EnqueueBranch(new Branch(
                repository, branchId, branchFullName, branchOwner, branchComment));
        }

        /// <summary>
        /// Culture-invariant, case-insensitive match; a null attributeValue throws
        /// NullReferenceException.
        /// </summary>
        private static bool IsAttributeValueResolved(
            string attributeValue, string expectedResolvedStatusAttrValue)
        {
            return attributeValue.Equals(
                expectedResolvedStatusAttrValue,
                StringComparison.InvariantCultureIgnoreCase);
        }

        private static bool IsRelevantAttribute(
            string attributeName, string plasticStatusAttrName)
        {
            return attributeName.Equals(
                plasticStatusAttrName,
                StringComparison.InvariantCultureIgnoreCase);
        }

        private readonly HalBotConfiguration mHalBotConfig;
        private readonly IIssueTrackerPlugService mIssueTrackerPlugService;
        private readonly INotifierPlugService mNotifierPlugService;
        private readonly IContinuousIntegrationPlugService mCipPlugService;
        private readonly IRepositoryOperationsForMergebot mRepoApi;
        private readonly IGetUserProfile mUserProfile;
        private readonly IReportMerge mReportMerge;
        private readonly ITrackMergebotEvents mTrackEvents;

        private readonly BranchesQueueStorage mBranchesQueue;
        /// <summary>
        /// Guards queue reads and writes shared between the event callbacks and the processing
        /// loop.
        /// </summary>
        private readonly SemaphoreSlim mSyncLock = new(1);
        /// <summary>
        /// Starts at one, so the first timed wait returns immediately; with no maximum set,
        /// releases from several events accumulate.
        /// </summary>
        private readonly SemaphoreSlim mEventSyncSemaphore = new(1);
        /// <summary>
        /// Shared by the Slack client and every wait in the loop; cancelled only by Stop.
        /// </summary>
        private readonly CancellationTokenSource mCancelTokenSource = new();

        private readonly string mReviewsStorageFile;
        private readonly string mBasePath;
        private readonly string mBotName;

        private readonly bool mbSkipBranchPolling;

        private static readonly ILog mLog = LogManager.GetLogger(
            "HalBot-Main");
    }
}
