/*
 * A background thread, started by StartNew, repeatedly merges in-memory usage into
 * per-organization usage files. Usage per repository and per user are merged separately, billing
 * messages for the repository pass are published through MeteredBillingPublisher, and the
 * organizations seen are recorded as active for the day. On the first pass of each new UTC day,
 * Run prunes old activity folders and snapshots the previous day's usage files. On the first of a
 * month it also reads a monthly usage baseline and publishes it on a separate task. Writes to the
 * active-organizations file and the snapshot go through one ILock: an in-memory lock, or a lock at
 * a path in the shared folder on multi-instance servers. OrganizationUsageMonitorService holds the
 * running instance. Stop cancels the loop, waits up to five seconds for a baseline publish and
 * then runs one last update pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Server.Usage;
using DatalayerFs;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Cloud
{
    /// <summary>
    /// Holds the process-wide monitor. Set and Get share one lock, so a reader gets either the old
    /// reference or the new one. Get returns null until Set has been called.
    /// </summary>
    public static class OrganizationUsageMonitorService
    {
        public static void Set(OrganizationUsageMonitor orgUsageMonitor)
        {
            lock (mLock)
            {
                mInstance = orgUsageMonitor;
            }
        }

        public static OrganizationUsageMonitor Get()
        {
            lock (mLock)
            {
                return mInstance;
            }
        }

        static readonly object mLock = new object();

        static OrganizationUsageMonitor mInstance;
    }

    public class OrganizationUsageMonitor
    {
        /// <summary>
        /// Private, so instances come only from StartNew, which builds the state that the thread
        /// and the instance share.
        /// </summary>
        private OrganizationUsageMonitor(
            Thread monitorThread,
            ILock activityLock,
            IGetOrganizationUnityOrgId getOrganizationUnityOrgId,
            IGetBillableOrganizations getBillableOrganizations,
            PubSubConfig pubSubConfig,
            ManualResetEventSlim baselineIdle,
            CancellationTokenSource cancellationTokenSource)
        {
            mMonitorThread = monitorThread;
            mBaselineIdle = baselineIdle;
            mActivityLock = activityLock;
            mGetOrganizationUnityOrgId = getOrganizationUnityOrgId;
            mGetBillableOrganizations = getBillableOrganizations;
            mPubSubConfig = pubSubConfig;
            mCancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Everything the thread closure captures, including the returned instance, is built before
        /// monitorThread.Start. The first loop pass therefore never sees half-built state.
        /// </summary>
        internal static OrganizationUsageMonitor StartNew(
            IGetOrganizationName getOrganizationName,
            IGetOrganizationUnityOrgId getOrganizationUnityOrgId,
            IGetBillableOrganizations getBillableOrganizations,
            TimeSpan updateFrequency,
            int retentiondays)
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            ServerConf serverConfig = ServerConf.Get();

            ILock activityLock;

            // A single-instance server only needs a process-local lock. A multi-instance server
            // uses a lock object named by a path under the shared folder.
            if (!serverConfig.IsMultiInstanceServer())
            {
                activityLock = new StandardMemoryLock();
            }
            else
            {
                activityLock = new MultiInstanceLock(ShareFolder.Get().GetServerLockPathForObject(
                    "activity_lock"));
            }

            PubSubConfig pubSubConfig = PubSubConfig.Build(
                serverConfig.GetPubSubTopic(),
                serverConfig.GetMeteredBillingSettings(),
                serverConfig.GetGcpKeyFilePath(),
                serverConfig.GetPubSubBatchSize());

            // Starts signaled, meaning no baseline publish is running. It is reset only while a
            // publish is in flight, so Stop does not wait unless one is.
            ManualResetEventSlim baselineIdle = new ManualResetEventSlim(true);

            // The thread and the instance use the same lock, config, event and token. FlushUsage
            // and ForceMonthlyUsageBaseline, called on other threads, therefore work with the same
            // state as the loop.
            Thread monitorThread = new Thread(() =>
                Run(updateFrequency, retentiondays, activityLock,
                    getOrganizationName, getOrganizationUnityOrgId, getBillableOrganizations,
                    pubSubConfig, baselineIdle, cancellationTokenSource.Token));

            monitorThread.Name = "OrganizationUsageMonitor";
            // As a background thread it does not keep the process alive. Stop is the orderly way
            // to end it.
            monitorThread.IsBackground = true;

            OrganizationUsageMonitor result = new OrganizationUsageMonitor(
                monitorThread, activityLock, getOrganizationUnityOrgId, getBillableOrganizations,
                pubSubConfig, baselineIdle, cancellationTokenSource);

            monitorThread.Start();

            return result;
        }

        /// <summary>
        /// Runs one repository-and-user update pass on the caller's thread, stamped with the
        /// current UTC time.
        /// </summary>
        internal void FlushUsage()
        {
            mLog.DebugFormat("Flush pending volatile organizations usage.");

            UpdateUsage(DateTime.UtcNow, mActivityLock, mGetOrganizationUnityOrgId, mPubSubConfig);
        }

        // Operator-triggered publish of the monthly usage baseline. bDryRun only reports what it would send.
        internal void ForceMonthlyUsageBaseline(bool bDryRun, Action<string> reportProgress)
        {
            // Nothing is published when this is a dry run, when Read returns null, or when the
            // snapshot has no entries.
            PublishMonthlyUsageBaseline.Snapshot snapshot = PublishMonthlyUsageBaseline.Read(
                DateTime.UtcNow, true, bDryRun, mActivityLock, mGetBillableOrganizations, reportProgress);

            if (bDryRun || snapshot == null || snapshot.EntryCount == 0)
                return;

            // Runs on the caller's thread with the monitor's token, so a cancellation from Stop
            // reaches this publish too.
            PublishMonthlyUsageBaseline.Publish(snapshot, mPubSubConfig, mCancellationTokenSource.Token, reportProgress);
        }

        // The organization's own submit number, read without taking the activity lock.
        internal long GetSubmitNumber(uint orgId)
        {
            return SubmitNumberFile.Get(orgId);
        }

        internal long GetSubmitNumberFloor()
        {
            return SubmitNumberFile.GetFloor();
        }

        internal long GetSubmitNumberHighWaterMark()
        {
            return SubmitNumberFile.GetHighWaterMark();
        }

        // Allocates the next submit number for this organization under the activity lock.
        internal long RaiseSubmitNumber(uint orgId)
        {
            return SubmitNumberFile.Raise(orgId, mActivityLock);
        }

        // Raises every organization's submit number to at least atLeast under the activity lock.
        internal long RaiseSubmitNumberForEveryOrganization(long atLeast)
        {
            return SubmitNumberFile.RaiseEveryOrganizationToAtLeast(atLeast, mActivityLock);
        }

        /// <summary>
        /// The order matters. Cancelling and joining first means no loop pass is running. Then any
        /// baseline publish gets its bounded wait. Last, FlushUsage writes whatever was gathered
        /// since the loop's final pass.
        /// </summary>
        internal void Stop()
        {
            if (!mCancellationTokenSource.IsCancellationRequested)
                mCancellationTokenSource.Cancel();

            mMonitorThread.Join();

            // The wait is bounded inside.
            WaitForMonthlyUsageBaseline();

            FlushUsage();
        }

        // Gives a monthly usage baseline publish a bounded chance to end before the monitor shuts down.
        private void WaitForMonthlyUsageBaseline()
        {
            // No publish in flight, so return without logging.
            if (mBaselineIdle.IsSet)
                return;

            mLog.InfoFormat(
                "Waiting up to {0} ms for the monthly usage baseline to finish publishing.",
                MONTHLY_USAGE_BASELINE_SHUTDOWN_TIMEOUT_MS);

            // Wait returns true as soon as the publish task sets the event, or false after 5000
            // ms.
            if (mBaselineIdle.Wait(MONTHLY_USAGE_BASELINE_SHUTDOWN_TIMEOUT_MS))
                return;

            mLog.WarnFormat(
                "The monthly usage baseline is still publishing after {0} ms. Shutting down " +
                "anyway: what it did not send stays in its file for 'monthly-usage-baseline " +
                "--execute' to resume.",
                MONTHLY_USAGE_BASELINE_SHUTDOWN_TIMEOUT_MS);
        }

        /// <summary>
        /// Loop of the monitor thread. It handles a day change, runs an update pass, then sleeps
        /// until the next pass or the next UTC midnight, whichever comes first. It ends when the
        /// token is cancelled.
        /// </summary>
        private static void Run(
            TimeSpan frequency,
            int retentionDays,
            ILock activityLock,
            IGetOrganizationName getOrganizationName,
            IGetOrganizationUnityOrgId getOrganizationUnityOrgId,
            IGetBillableOrganizations getBillableOrganizations,
            PubSubConfig pubSubConfig,
            ManualResetEventSlim baselineIdle,
            CancellationToken cancellationToken)
        {
            LoggerSetup.InitLogForUsageMonitorThread();

            // One day, used below as the length of a day to compute the time left until midnight.
            TimeSpan oldFilesFreq = TimeSpan.FromDays(1);
            DateTime tempDate = DateTime.UtcNow;
            tempDate = tempDate.AddDays(-1);
            // Starting from yesterday makes the first iteration treat today as a new day, so daily
            // maintenance runs right at startup. For example, started at 10:00 UTC on the 5th:
            // currentDay becomes the 5th, folders older than the cutoff are deleted, the 4th is
            // snapshotted, and the baseline is skipped because 5 is not 1.
            DateTime currentDay = tempDate.Date;

            while (!cancellationToken.IsCancellationRequested)
            {
                DateTime utcNow = DateTime.UtcNow;

                // True once per UTC day, and on the first iteration.
                if (currentDay != utcNow.Date)
                {
                    currentDay = utcNow.Date;
                    // Keeps retentionDays days of folders. With 30, a folder dated 31 days ago is
                    // deleted and one dated exactly 30 days ago is kept.
                    DeleteActivityFolderOlderThan(currentDay.AddDays(-retentionDays));

                    // Snapshots the day that just ended.
                    CreateSnapshotForOrganizationUsageFiles(
                        currentDay.AddDays(-1), getOrganizationName, activityLock);

                    // An empty set records no organization. The call only runs the
                    // active-organizations path lookup and append for the new date under the lock.
                    UpdateActiveOrganizations(
                        new HashSet<uint>(), currentDay, activityLock);

                    // Only on the first day of a month. Starting the server on the 1st therefore
                    // also triggers it.
                    if (currentDay.Day == 1)
                    {
                        ReadAndPublishMonthlyUsageBaseline(
                            currentDay, activityLock, getBillableOrganizations,
                            pubSubConfig, baselineIdle, cancellationToken);
                    }
                }

                // Runs on every iteration, whether or not the day changed.
                UpdateUsage(utcNow, activityLock, getOrganizationUnityOrgId, pubSubConfig);
                DateTime utcEnd = DateTime.UtcNow;

                // If the pass crossed midnight, loop at once so the day change is handled without
                // waiting.
                if (utcNow.Date != utcEnd.Date)
                    continue;

                // The pass duration is subtracted from the interval. With a 5-minute frequency and
                // a 40-second pass, the wait is 4 minutes 20 seconds. A pass longer than the
                // interval gives a negative value and the next pass starts immediately.
                TimeSpan remaining = frequency - (utcEnd - utcNow);

                if (remaining < TimeSpan.Zero)
                    continue;

                // This is the time left until the next UTC midnight. At 23:58 with 4:20 remaining,
                // the wait is 2 minutes, so the day change runs just after midnight. Cancellation
                // signals the wait handle and ends the wait early.
                TimeSpan untilMidnight = oldFilesFreq - utcEnd.TimeOfDay;
                cancellationToken.WaitHandle.WaitOne(untilMidnight < remaining ? untilMidnight : remaining);
            }
        }

        /// <summary>
        /// Only subfolders whose names parse as dates are considered. Names that do not parse are
        /// left alone, as are folders dated on or after the cutoff.
        /// </summary>
        private static void DeleteActivityFolderOlderThan(DateTime oldDateToPreserve)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(CloudConfigFolder.GetActivityFolder());

            foreach (DirectoryInfo subDir in dirInfo.GetDirectories())
            {
                if (!DateTime.TryParse(subDir.Name, out DateTime subDirDate))
                    continue;

                if (subDirDate >= oldDateToPreserve)
                    continue;

                TryDeleteDir(subDir.FullName);
            }
        }

        /// <summary>
        /// Failures are logged at debug level and swallowed. A folder that could not be removed is
        /// still older than the next cutoff, so it is tried again the next day.
        /// </summary>
        private static void TryDeleteDir(string activityDirPath)
        {
            try
            {
                Directory.Delete(activityDirPath, true);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Activity dir '{0}' cannot be deleted. Error:{1}",
                    activityDirPath, ex.Message);
            }
        }

        // The publish continues on its own thread; Stop waits for it only for a bounded time.
        private static void ReadAndPublishMonthlyUsageBaseline(
            DateTime utcDate,
            ILock activityLock,
            IGetBillableOrganizations getBillableOrganizations,
            PubSubConfig pubSubConfig,
            ManualResetEventSlim baselineIdle,
            CancellationToken cancellationToken)
        {
            PublishMonthlyUsageBaseline.Snapshot baseline = PublishMonthlyUsageBaseline.Read(
                utcDate, false, false, activityLock, getBillableOrganizations, null);

            if (baseline == null || baseline.EntryCount == 0)
                return;

            // Reset before the task is queued, so a Stop that comes right after already sees a
            // publish in flight.
            baselineIdle.Reset();

            // LongRunning asks the scheduler for a dedicated thread, which is why the thread is
            // named and given its own log setup here.
            Task.Factory.StartNew(() =>
            {
                Thread.CurrentThread.Name = "MonthlyUsageBaseline";
                LoggerSetup.InitLogForMonthlyUsageBaselineThread();

                try
                {
                    PublishMonthlyUsageBaseline.Publish(
                        baseline, pubSubConfig, cancellationToken, null);
                }
                finally
                {
                    // In finally so the event is set even if Publish throws, and Stop never waits
                    // the full timeout for a dead publish.
                    baselineIdle.Set();
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The repository pass comes first. Each pass catches its own exceptions, so a failure in
        /// one does not skip the other.
        /// </summary>
        private static void UpdateUsage(
            DateTime utcNow,
            ILock activityLock,
            IGetOrganizationUnityOrgId getOrganizationUnityOrgId,
            PubSubConfig pubSubConfig)
        {
            UpdateUsagePerRepository(utcNow, activityLock, getOrganizationUnityOrgId, pubSubConfig);
            UpdateUsagePerUser();
        }

        private static void UpdateUsagePerRepository(
            DateTime utcNow,
            ILock activityLock,
            IGetOrganizationUnityOrgId getOrganizationUnityOrgId,
            PubSubConfig pubSubConfig)
        {
            // Fetched once per pass and asked for each organization's database size inside the
            // loop.
            DatalayerFs.Cloud.CalculateJetDirectorySizeUsage calculateJetDirectorySizeUsage =
                Data.Datalayer.Fs().GetCalculateJetDirectorySizeUsage();

            try
            {
                int tickCount = Environment.TickCount;

                List<OrganizationPartialUsagePerRepository> partialOrgUsages =
                    ServerPartialUsage.GetPartialRepositoryUsages();

                // Null means nothing to merge. No billing flush and no active-organization append
                // happen then.
                if (partialOrgUsages == null)
                    return;

                HashSet<uint> activeOrgsIds = new HashSet<uint>();
                MeteredBillingPublisher billingPublisher = new MeteredBillingPublisher(
                    pubSubConfig, new DateTimeOffset(utcNow, TimeSpan.Zero));

                // For each organization: mark it active, look up its Unity org id, merge its
                // usage, and queue billing messages. A non-empty Unity org id both marks a Unity
                // org and turns on result calculation.
                foreach (OrganizationPartialUsagePerRepository orgUsage in partialOrgUsages)
                {
                    activeOrgsIds.Add(orgUsage.OrgId);
                    string unityOrgId = getOrganizationUnityOrgId.GetUnityOrgId(orgUsage.OrgId);
                    bool isUnityOrg = !string.IsNullOrEmpty(unityOrgId);

                    // UpdateOrganizationUsage catches its own errors. A failing organization
                    // yields an empty result and the loop goes on to the next one.
                    OrganizationUsageUpdateResult usageUpdateResult = UpdateOrganizationUsage(
                        isUnityOrg,
                        calculateJetDirectorySizeUsage.CalculateForOrganization(orgUsage.OrgId),
                        orgUsage);

                    billingPublisher.EnqueueUsageUpdateMessages(orgUsage.OrgId, unityOrgId, usageUpdateResult);
                }

                // All organizations' messages are sent in one flush after the loop. An exception
                // inside the loop skips this flush and the active-organization update below.
                billingPublisher.FlushMessages();

                // Organizations are recorded as active under the date of the pass's start time,
                // not the current date.
                UpdateActiveOrganizations(activeOrgsIds, utcNow.Date, activityLock);

                mLog.InfoFormat("Updated usage per repository for {0} organizations in {1} ms.",
                    partialOrgUsages.Count, Environment.TickCount - tickCount);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error updating organizations usage per repository. Error:{0}", ex.Message);
                mLog.DebugFormat("Error updating organizations usage per repository. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Appends under the activity lock, so writers holding the same lock do not interleave with
        /// this append.
        /// </summary>
        private static void UpdateActiveOrganizations(
            HashSet<uint> activeOrgsIds, DateTime utcDate, ILock activityLock)
        {
            activityLock.Acquire();

            try
            {
                ActiveOrganizationsFile.AppendActiveOrganizations(
                    activeOrgsIds, CloudConfigFolder.GetActiveOrganizationsFilePathForDate(utcDate, true));
            }
            finally
            {
                activityLock.Release();
            }
        }

        /// <summary>
        /// Called with yesterday's date and holds the activity lock for the whole snapshot.
        /// </summary>
        private static void CreateSnapshotForOrganizationUsageFiles(
            DateTime utcDate,
            IGetOrganizationName getOrganizationName,
            ILock activityLock)
        {
            activityLock.Acquire();

            try
            {
                CreateOrganizationsUsageSnapshot.Create(utcDate, getOrganizationName);
            }
            finally
            {
                activityLock.Release();
            }
        }

        /// <summary>
        /// shouldCalculateResult is the Unity-org flag from the caller.
        /// </summary>
        private static OrganizationUsageUpdateResult UpdateOrganizationUsage(
            bool shouldCalculateResult,
            OrganizationDbSize orgDbSize,
            OrganizationPartialUsagePerRepository orgUsage)
        {
            try
            {
                return UsagePerRepositoryFile.UpdateOrganizationUsage(
                    orgUsage.OrgId, shouldCalculateResult, orgDbSize, orgUsage);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error updating organization {0} usage per repository. Error:{1}",
                    orgUsage.OrgId, ex.Message);
                mLog.DebugFormat(
                    "Error updating organization {0} usage per repository. Error:{1}{2}{3}",
                    orgUsage.OrgId, ex.Message, Environment.NewLine, ex.StackTrace);

                // The parameterless constructor fills both members, so callers get a non-null
                // project dictionary even on failure.
                return new OrganizationUsageUpdateResult();
            }
        }

        /// <summary>
        /// Unlike the repository pass, this takes no activity lock and publishes no billing
        /// messages.
        /// </summary>
        private static void UpdateUsagePerUser()
        {
            int tickCount = Environment.TickCount;

            try
            {
                List<OrganizationPartialUsagePerUser> partialUserUsages =
                    ServerPartialUsage.GetPartialUserUsages();

                if (partialUserUsages == null)
                    return;

                foreach (OrganizationPartialUsagePerUser orgUsage in partialUserUsages)
                {
                    UpdateOrganizationUsagePerUser(orgUsage);
                }

                mLog.InfoFormat("Updated usage per user for {0} organizations in {1} ms.",
                    partialUserUsages.Count, Environment.TickCount - tickCount);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error updating organizations usage per user. Error:{0}", ex.Message);
                mLog.DebugFormat("Error updating organizations usage per user. Error:{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Catches per organization, so one failing organization does not stop the rest of the user
        /// pass.
        /// </summary>
        private static void UpdateOrganizationUsagePerUser(OrganizationPartialUsagePerUser orgUsage)
        {
            try
            {
                UsagePerUserFile.UpdateOrganizationUsage(orgUsage.OrganizationId, orgUsage);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error updating organization {0} usage per user. Error:{1}",
                    orgUsage.OrganizationId, ex.Message);
                mLog.DebugFormat(
                    "Error updating organization {0} usage per user. Error:{1}{2}{3}",
                    orgUsage.OrganizationId, ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        readonly Thread mMonitorThread;
        /// <summary>
        /// Set while no monthly baseline publish is running; reset by
        /// ReadAndPublishMonthlyUsageBaseline.
        /// </summary>
        readonly ManualResetEventSlim mBaselineIdle;
        readonly ILock mActivityLock;
        readonly CancellationTokenSource mCancellationTokenSource;
        readonly IGetOrganizationUnityOrgId mGetOrganizationUnityOrgId;
        readonly IGetBillableOrganizations mGetBillableOrganizations;
        readonly PubSubConfig mPubSubConfig;

        /// <summary>
        /// Upper bound Stop waits for a baseline publish before shutting down anyway.
        /// </summary>
        const int MONTHLY_USAGE_BASELINE_SHUTDOWN_TIMEOUT_MS = 5000;

        static readonly ILog mLog = LogManager.GetLogger("Usage");
    }

    /// <summary>
    /// Pairs the organization-level usage update with per-project updates keyed by project id.
    /// Cloud organizations always get an empty project dictionary.
    /// </summary>
    internal struct OrganizationUsageUpdateResult
    {
        internal readonly UsageUpdate OrganizationUsageUpdate;
        internal readonly Dictionary<Guid, UsageUpdate> ProjectUsageUpdates;

        /// <summary>
        /// An empty project dictionary contributes false, so only the organization update matters
        /// then.
        /// </summary>
        internal bool HasChanges => OrganizationUsageUpdate.HasChanges ||
                                    ProjectUsageUpdates.Values.Any(v => v.HasChanges);

        /// <summary>
        /// Same content as the parameterless constructor.
        /// </summary>
        internal static OrganizationUsageUpdateResult BuildEmpty()
        {
            return new OrganizationUsageUpdateResult(new UsageUpdate(), new Dictionary<Guid, UsageUpdate>());
        }

        // Test-only: builds a result from already computed updates.
        internal static OrganizationUsageUpdateResult BuildForTesting(
            UsageUpdate orgUsage, Dictionary<Guid, UsageUpdate> projectUsageUpdates)
        {
            return new OrganizationUsageUpdateResult(orgUsage, projectUsageUpdates);
        }

        /// <summary>
        /// Unity orgs get raw database size and non-repository sent bytes at organization level,
        /// plus per-project updates. Cloud orgs get the Calculate results and no project updates.
        /// Any exception is logged and yields an empty result.
        /// </summary>
        internal static OrganizationUsageUpdateResult Build(OrganizationUsagePerRepository before,
            OrganizationUsagePerRepository after,
            bool isUnityOrg)
        {
            try
            {
                return new OrganizationUsageUpdateResult(
                    isUnityOrg ? GetOrganizationUsageUpdateForUnityOrg(before, after)
                        : GetOrganizationUsageUpdateForCloudOrg(before, after),
                    isUnityOrg ? GetProjectUsageUpdatesForUnityOrg(before, after) : new Dictionary<Guid, UsageUpdate>()
                );
            }
            catch (Exception ex)
            {
                mLog.Error("Error building organization usage update: " + ex.Message, ex);
                return BuildEmpty();
            }
        }

        public OrganizationUsageUpdateResult()
        {
            OrganizationUsageUpdate = new UsageUpdate();
            ProjectUsageUpdates = new Dictionary<Guid, UsageUpdate>();
        }

        OrganizationUsageUpdateResult(UsageUpdate organizationUsageUpdate,
            Dictionary<Guid, UsageUpdate> projectUsageUpdates)
        {
            OrganizationUsageUpdate = organizationUsageUpdate;
            ProjectUsageUpdates = projectUsageUpdates;
        }

        /// <summary>
        /// The subtraction is done on ulong and then cast, which in an unchecked context still
        /// yields the signed difference. With a before of 1000 and an after of 800, it wraps to
        /// 2^64 minus 200, and the cast gives -200.
        /// </summary>
        static UsageUpdate GetOrganizationUsageUpdateForUnityOrg(OrganizationUsagePerRepository before,
            OrganizationUsagePerRepository after)
        {
            ulong size = after.RepositoriesDatabaseSize;
            // Only bytes not tied to a repository are reported here. Repository traffic goes into
            // the per-project updates.
            ulong transfer = after.NoRepositoryRelatedSentBytes;

            long deltaSize = (long)(size - before.RepositoriesDatabaseSize);
            long deltaTransfer = (long)(transfer - before.NoRepositoryRelatedSentBytes);

            return new UsageUpdate(size, deltaSize, transfer, deltaTransfer);
        }

        static UsageUpdate GetOrganizationUsageUpdateForCloudOrg(OrganizationUsagePerRepository before,
            OrganizationUsagePerRepository after)
        {
            ulong size = after.CalculateVcsStorageSizeBytes();
            ulong transfer = after.CalculateVcsNetworkOutboundBytes();

            long deltaSize = (long)(size - before.CalculateVcsStorageSizeBytes());
            long deltaTransfer = (long)(transfer - before.CalculateVcsNetworkOutboundBytes());

            return new UsageUpdate(size, deltaSize, transfer, deltaTransfer);
        }

        /// <summary>
        /// Each tracked repository in after is added to its project's update. Its before entry is
        /// chosen by the same repository, project and status. If it is no longer active, the before
        /// entry is its earlier Active one. If it is active again, the before entry is its earlier
        /// Moved one. Otherwise it is treated as new.
        /// </summary>
        static Dictionary<Guid, UsageUpdate> GetProjectUsageUpdatesForUnityOrg(
            OrganizationUsagePerRepository before, OrganizationUsagePerRepository after)
        {
            Dictionary<Guid, UsageUpdate> result = new Dictionary<Guid, UsageUpdate>();

            Dictionary<RepositoryUsageStatusKey, RepositoryUsage> beforeUsageByKeyAndStatus =
                RepositoryUsage.GetRepositoryUsageByKeyAndStatus(before.RepositoryUsages);

            foreach (RepositoryUsage afterRepositoryUsage in after.RepositoryUsages)
            {
                // Untracked repositories add nothing, not even an empty project entry.
                if (!afterRepositoryUsage.HasToTrackUsage)
                    continue;

                RepId repId = afterRepositoryUsage.RepId;
                Guid projectId = afterRepositoryUsage.GetProjectId();

                // The update object is stored in the dictionary before being filled. The Add calls
                // below therefore must change it in place for the totals to show up.
                if (!result.TryGetValue(projectId, out UsageUpdate usageDelta))
                {
                    usageDelta = new UsageUpdate();
                    result.Add(projectId, usageDelta);
                }

                bool isOnline = afterRepositoryUsage.Status == (byte)RepositoryUsageStatus.Active;

                RepositoryUsageStatusKey key = afterRepositoryUsage.GetStatusKey();

                if (beforeUsageByKeyAndStatus.TryGetValue(key, out RepositoryUsage beforeRepositoryUsage))
                {
                    usageDelta.Add(GetUpdateForRepo(beforeRepositoryUsage, afterRepositoryUsage));
                    continue;
                }

                // The repository went offline since the last calculation. Comparing with its
                // Active entry releases its storage.
                if (!isOnline && beforeUsageByKeyAndStatus.TryGetValue(new RepositoryUsageStatusKey(
                        repId, projectId, (byte)RepositoryUsageStatus.Active), out beforeRepositoryUsage))
                {
                    usageDelta.Add(GetUpdateForRepo(beforeRepositoryUsage, afterRepositoryUsage));
                    continue;
                }

                // The repository was Moved before and is Active now, so it is compared with its
                // Moved entry.
                if (isOnline && beforeUsageByKeyAndStatus.TryGetValue(
                        new RepositoryUsageStatusKey(repId, projectId, (byte)RepositoryUsageStatus.Moved),
                        out beforeRepositoryUsage))
                {
                    usageDelta.Add(GetUpdateForRepo(beforeRepositoryUsage, afterRepositoryUsage));
                    continue;
                }

                // Repository created after the last calculation
                usageDelta.Add(new UsageUpdate(
                    isOnline ? afterRepositoryUsage.StorageBytes : 0,
                    isOnline ? (long)afterRepositoryUsage.StorageBytes : 0,
                    afterRepositoryUsage.SentBytes,
                    (long)afterRepositoryUsage.SentBytes));
            }

            return result;
        }

        /// <summary>
        /// Active: new storage and sent bytes with signed deltas; before storage 500 and after 700
        /// gives +200. Moved or Deleted: storage drops to 0; if it was Active before, the storage
        /// delta is minus the old storage and the sent delta is kept, otherwise both deltas are 0.
        /// Any other status: empty update.
        /// </summary>
        static UsageUpdate GetUpdateForRepo(
            RepositoryUsage before, RepositoryUsage after)
        {
            bool wasOnline = before.Status == (byte)RepositoryUsageStatus.Active;

            switch (after.Status)
            {
                case (byte)RepositoryUsageStatus.Active:
                    // Each operand is cast to long before subtracting, unlike the
                    // organization-level deltas.
                    return new UsageUpdate(
                        after.StorageBytes,
                        (long)after.StorageBytes - (long)before.StorageBytes,
                        after.SentBytes,
                        (long)after.SentBytes - (long)before.SentBytes);

                case (byte)RepositoryUsageStatus.Moved:
                case (byte)RepositoryUsageStatus.Deleted:
                    // An Active repository of 500 bytes that is deleted gives size 0 and delta
                    // -500. A repository already offline gives deltas of 0, so its storage is not
                    // released twice.
                    return new UsageUpdate(
                        0,
                        wasOnline ? -(long)before.StorageBytes : 0,
                        after.SentBytes,
                        wasOnline ? (long)after.SentBytes - (long)before.SentBytes : 0);

                default:
                    return new UsageUpdate();
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("OrganizationUsageUpdate");
    }
}
