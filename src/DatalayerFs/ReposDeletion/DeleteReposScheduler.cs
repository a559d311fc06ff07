/*
 * Runs a background thread that periodically and permanently erases repositories already in the
 * Deleted state once their timestamp is older than a grace period, organization by organization,
 * and publishes a hard-delete event for each erased repository when pub/sub is available. Start
 * launches Execute on that thread. Execute first waits the shorter of five minutes and the check
 * frequency, then loops: it runs one sweep, then waits for the rest of the period. Stop sets the
 * volatile stop flag and pulses mLock, which wakes any wait in Execute, and then joins the thread.
 * The sweep also checks the flag between repositories, so Stop can cut a long sweep short.
 */
using System;

using Codice.LogWrapper;

using Codice.CM.Common;
using DatalayerFs.Serializers;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.PubSub;
using Codice.CM.Server.Usage;
using DatalayerFs.Cloud;
using DatalayerFs.FindConditions;
using Codice.CM.Data;

namespace DatalayerFs.ReposDeletion
{
    public class DeleteReposScheduler
    {
        /// <summary>
        /// Sentinel that GetValidGracePeriodDays turns into a zero-day grace period; zero days in
        /// turn makes the constructor pick a 10 ms check frequency instead of 12 hours.
        /// </summary>
        public const int TEST_GRACE_PERIOD_DAYS = -9127;

        /// <summary>
        /// Written by the thread calling Stop and read by the worker thread without a lock, hence
        /// volatile.
        /// </summary>
        volatile bool mbIsStopped;
        System.Threading.Thread mThread;

        readonly bool mbUseOrganizations;
        readonly int mGracePeriodDays;
        readonly int mFrequencyCheckMillis;
        readonly string mReadCachePath;
        readonly string mWriteCachePath;
        readonly StorageFiles mStorageFiles;
        readonly IDeleteRepositoryBlobs mDeleteRepositoryBlobs;

        const string DELETE_REPOS_THREAD_NAME = "DeleteReposScheduler";
        /// <summary>
        /// 12 hours, which is 43,200,000 ms.
        /// </summary>
        const int MILLIS_TO_CHECK_TO_DELETE_REPO = 12 * 60 * 60 * 1000;
        const int DAYS_IN_GRACE_BEFORE_DELETE_REPO = 14;
        /// <summary>
        /// Delay before the first sweep after Start, capped by the check frequency in Execute.
        /// </summary>
        const int MILLIS_AWAIT_AFTER_RESTART = 5 * 60 * 1000;
        readonly static ILog mLog = LogManager.GetLogger("DeleteRepositories");

        /// <summary>
        /// Used only as the monitor for Wait and Pulse between Stop and the worker thread.
        /// </summary>
        object mLock = new object();

        public DeleteReposScheduler(
            bool bUseOrganizations,
            int gracePeriodDays,
            string readCachePath,
            string writeCachePath,
            StorageFiles storageFiles,
            IDeleteRepositoryBlobs deleteRepositoryBlobs)
        {
            mbUseOrganizations = bUseOrganizations;
            // Normalized before mFrequencyCheckMillis is derived from it, so the frequency sees
            // the final value.
            mGracePeriodDays = GetValidGracePeriodDays(gracePeriodDays);
            // Only a zero grace period, which comes only from the test sentinel, gives the 10 ms
            // cycle.
            mFrequencyCheckMillis = mGracePeriodDays == 0 ?
                10 : MILLIS_TO_CHECK_TO_DELETE_REPO;

            mReadCachePath = readCachePath;
            mWriteCachePath = writeCachePath;
            mStorageFiles = storageFiles;
            mDeleteRepositoryBlobs = deleteRepositoryBlobs;
        }

        internal void Start()
        {
            mThread = new System.Threading.Thread(Execute);
            mThread.Name = DELETE_REPOS_THREAD_NAME;
            mThread.IsBackground = true;
            mThread.Start();
            mLog.DebugFormat("Started DeleteReposScheduler thread: " +
                "[{0}] days of grace period, run every [{1}] ms",
                mGracePeriodDays, mFrequencyCheckMillis);
        }

        /// <summary>
        /// Calling it again after the first call returns at once. Calling it without Start skips
        /// the Join because mThread is null.
        /// </summary>
        internal void Stop()
        {
            if (mbIsStopped)
                return;

            mLog.Debug("Stop thread requested");
            // The flag is set before the pulse so the woken thread sees it and returns instead of
            // sweeping again.
            mbIsStopped = true;

            lock (mLock)
            {
                System.Threading.Monitor.Pulse(mLock);
            }

            if (mThread == null)
                return;

            mThread.Join();
        }

        /// <summary>
        /// Examples: the sentinel gives 0; 0 or -3 gives the default 14; 30 stays 30.
        /// </summary>
        int GetValidGracePeriodDays(int gracePeriodDays)
        {
            if (gracePeriodDays == TEST_GRACE_PERIOD_DAYS)
                return 0;

            return gracePeriodDays <= 0 ?
                DAYS_IN_GRACE_BEFORE_DELETE_REPO : gracePeriodDays;
        }

        void Execute()
        {
            try
            {
                lock (mLock)
                {
                    // Checking the flag while holding the lock, before waiting, means a Stop that
                    // pulsed earlier is not missed. Monitor.Wait returns true only when it is
                    // woken by the pulse, so both cases end the thread without sweeping.
                    if (mbIsStopped || System.Threading.Monitor.Wait(mLock, Math.Min(
                        MILLIS_AWAIT_AFTER_RESTART, mFrequencyCheckMillis)))
                    {
                        return;
                    }
                }

                while (true)
                {
                    if (mbIsStopped)
                        return;

                    int beforeDeleteTick = System.Environment.TickCount;

                    DeleteOutOfGracePeriodRepos();

                    // The int subtraction stays correct across a TickCount wrap as long as the
                    // sweep takes less than about 24.8 days.
                    int elapsedMillis = System.Environment.TickCount - beforeDeleteTick;
                    mLog.DebugFormat("Delete repos sweep took {0} ms.", elapsedMillis);

                    if (mbIsStopped)
                        return;

                    // Example: with the 12 hour frequency and a sweep of 600,000 ms, the wait is
                    // 42,600,000 ms; if the sweep took longer than the frequency, the wait is the
                    // 10 ms floor.
                    int awaitFor = Math.Max(mFrequencyCheckMillis - elapsedMillis, 10);

                    lock (mLock)
                    {
                        // Same lock-then-check pattern as the initial wait, so a pulse sent during
                        // the sweep is not lost.
                        if (!mbIsStopped)
                            System.Threading.Monitor.Wait(mLock, awaitFor);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes the loop ends the thread for good; it is only logged,
                // and nothing restarts the loop.
                mLog.ErrorFormat("Delete repos scheduler loop crashed: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Public and self-contained, so it can also run outside the thread. Exceptions are caught
        /// here, so a failure in one organization skips the remaining organizations for this sweep
        /// only.
        /// </summary>
        public void DeleteOutOfGracePeriodRepos()
        {
            try
            {
                // Cutoff = now minus the grace days; with 14 days, a repository deleted exactly 14
                // days ago or earlier qualifies.
                DateTime minimumDeleteDate = SystemDateTime.GetDateTime().AddDays(-1 * mGracePeriodDays);

                System.Collections.Generic.List<uint> orgIds = GetAllOrganizationIds(mbUseOrganizations);

                foreach (uint orgId in orgIds)
                {
                    DeleteAllOrganizationReposOutOfGracePeriod(
                        orgId, mStorageFiles, minimumDeleteDate, mDeleteRepositoryBlobs);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Deleting repos out of grace period failed: {0}", ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }
        }

        System.Collections.Generic.List<uint> GetAllOrganizationIds(bool bUseOrganizations)
        {
            if (bUseOrganizations)
                return Organizations.Get().GetAllOrganizationIds();

            // Without organizations the single data set is treated as organization 0.
            return new System.Collections.Generic.List<uint> { 0 };
        }

        void DeleteAllOrganizationReposOutOfGracePeriod(
            uint orgId,
            StorageFiles storageFiles,
            DateTime minimumDeleteDate,
            IDeleteRepositoryBlobs deleteRepositoryBlobs)
        {
            // Organizations with no repositories file have nothing to erase.
            if (!System.IO.File.Exists(storageFiles.Paths.GetRepositoriesFile(orgId)))
                return;

            System.Collections.Generic.List<RepositoryRow> deletedRepos = 
                RepositoryReader.Read(
                    new FindByRepositoryState(RepositoryState.Deleted),
                    storageFiles.GetRepositoriesFile(orgId));

            // The pre-scan avoids loading the repository list and usage data when no deleted
            // repository has passed the cutoff.
            if (!AreThereReposToErase(deletedRepos, minimumDeleteDate))
                return;

            string genesisOrgId = Organizations.GetGenesisOrgIdForUnityOrg(orgId);
            IPubSubEventPublisher eventPublisher = EventPublishers.GetRepositoryEventPublisher();

            // Events need both a publisher and a genesis org id; without either, the empty list
            // and empty usage below mean no lookups are made.
            bool bIsPubSubEnabled = eventPublisher != null && !string.IsNullOrEmpty(genesisOrgId);

            // Fetched once per organization and searched by FindRepository for each erased
            // repository; if a repository is not in this list, no event is sent for it.
            System.Collections.Generic.List<RepositoryInfo> allActiveRepos = 
                bIsPubSubEnabled ?
                RepositoryQueryFactory.Get().GetAllRepositories(orgId, null)
                : 
                new System.Collections.Generic.List<RepositoryInfo>();

            OrganizationUsagePerRepository orgUsage = bIsPubSubEnabled ? 
                UsagePerRepositoryFile.GetOrganizationUsage(orgId) : 
                new OrganizationUsagePerRepository();

            foreach (RepositoryRow repRow in deletedRepos)
            {
                // Lets Stop interrupt a sweep between repositories; a repository that is already
                // being erased finishes first.
                if (mbIsStopped)
                    return;

                RepId repId = new RepId(repRow.Id, repRow.DeprecatedModuleId);

                if (!CanEraseRepo(repRow, minimumDeleteDate))
                    continue;

                // Read before erasing because the project id and storage bytes for the event come
                // from it.
                RepositoryUsage? repoUsage = 
                    bIsPubSubEnabled ?
                    UsagePerRepositoryFile.GetActiveRepositoryUsage(orgId, repId) : null;

                // A shared folder is passed only on multi-instance servers. The return value
                // decides whether an event may be sent.
                bool bIsWholeReplicationDeleted = EraseRepository.EraseDeletedRepo(
                    orgId, 
                    repId,
                    ServerConf.Get().IsMultiInstanceServer() ? ShareFolder.Get() : null, 
                    mReadCachePath, 
                    mWriteCachePath,
                    storageFiles, 
                    deleteRepositoryBlobs);

                if (!bIsPubSubEnabled)
                    continue;

                if (!bIsWholeReplicationDeleted)
                    continue;

                RepositoryInfo repInfo = FindRepository(allActiveRepos, repId);

                if (repInfo == null)
                    continue;

                // When no usage was found, the event carries Guid.Empty and 0 bytes.
                eventPublisher.Publish(RepositoryEvent.ForDeletion(
                    genesisOrgId, repInfo,
                    repoUsage.HasValue ? repoUsage.Value.GetProjectId() : System.Guid.Empty,
                    RemoveRepositoryAction.HardDelete,
                    repoUsage.HasValue ? repoUsage.Value.StorageBytes : 0));
            }
        }

        /// <summary>
        /// Returns true at the first erasable row, so it stops scanning as soon as one is found.
        /// </summary>
        static bool AreThereReposToErase(
            System.Collections.Generic.List<RepositoryRow> deletedRepos, DateTime minimumDeleteDate)
        {
            if (deletedRepos.Count == 0)
                return false;

            foreach (RepositoryRow deletedRepo in deletedRepos)
            {
                if (CanEraseRepo(deletedRepo, minimumDeleteDate))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// TimeStamp is compared against DateTime ticks, and a timestamp equal to the cutoff counts
        /// as erasable.
        /// </summary>
        static bool CanEraseRepo(RepositoryRow deletedRepo, DateTime minimumDeleteDate)
        {
            return deletedRepo.TimeStamp <= minimumDeleteDate.Ticks;
        }

        /// <summary>
        /// Linear search by RepId; returns null when no entry matches.
        /// </summary>
        static RepositoryInfo FindRepository(
            System.Collections.Generic.List<RepositoryInfo> allRepos, RepId repId)
        {
            foreach (RepositoryInfo repInfo in allRepos)
            {
                if (!repInfo.Id.Equals(repId))
                    continue;

                return repInfo;
            }

            return null;
        }
    }
}
