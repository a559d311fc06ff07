/*
 * Runs the server's mergebot instances. At startup it loads each organization's mergebot
 * configurations, has MergebotInstances build and register the ones marked to start, and runs each
 * on a long-running task. At shutdown it stops them and waits for those tasks. Startup runs on a
 * thread pool worker queued by Init, so it can overlap with StopService. mLock together with
 * mbIsFinished keeps startup and shutdown from interleaving: once shutdown sets the flag, the
 * startup loop registers nothing more, and mMergebotTasks holds the tasks to await. All mergebots
 * share one DevOpsThrottle for repository operations, which is disposed in StopService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Devops
{
    internal class MergebotInstanceService : IDevopsMergebotService
    {
        internal static MergebotInstanceService Init(
            string devopsPath,
            MergebotInstances mergebotInstances,
            int repositoryOperationsThrottle)
        {
            MergebotInstanceService result = new MergebotInstanceService(
                devopsPath,
                mergebotInstances,
                repositoryOperationsThrottle);

            // Init returns before any mergebot has started. StartMergebots runs later on a pool
            // thread, including the possible five-minute wait for other instances.
            ThreadPool.QueueUserWorkItem(result.StartMergebots);

            return result;
        }

        internal void LaunchMergebotsShutdown()
        {
            // Stopping while holding mLock stops StartMergebotsForOrganization, which registers
            // under the same lock, from adding instances partway through. The flag turns repeated
            // calls into no-ops.
            lock (mLock)
            {
                if (mbIsFinished)
                    return;

                mbIsFinished = true;

                foreach (uint orgId in mMergebotInstances.GetRegisteredOrganizationIds())
                {
                    // GetRegisteredMergebots returns a new list, so unregistering inside the loop
                    // does not disturb this iteration. StopMergebot is an explicit interface
                    // member, hence the cast on the next line.
                    List<string> activeMergebots = mMergebotInstances.GetRegisteredMergebots(orgId);
                    foreach(string mergebotName in activeMergebots)
                    {
                        ((IDevopsMergebotService)this).StopMergebot(orgId, mergebotName);
                    }
                }
            }
        }

        void IDevopsMergebotService.StopService()
        {
            int startTickCount = Environment.TickCount;
            try
            {
                LaunchMergebotsShutdown();

                Task[] tasks;

                lock (mLock)
                {
                    // The task list is copied under the lock because startup may still be adding
                    // to it. Since LaunchMergebotsShutdown has already set the flag, no more tasks
                    // are added after this copy.
                    tasks = mMergebotTasks.ToArray();
                }

                // WaitAll returns false if the 120-second limit passes. If an awaited task
                // faulted, it throws instead, and that is handled by the catch below.
                bool finishedMergebots = Task.WaitAll(tasks, TimeSpan.FromSeconds(120));
                mLog.InfoFormat("The mergebot tasks could{0} be stopped in {1} s.",
                    finishedMergebots ? string.Empty : " NOT", 120);

                mRepositoryOperationsDevOpsThrottle.DisposeThrottle();
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("Error waiting for mergebots to finish. Error: " + ex.Message);
                mLog.Debug(ex.StackTrace);
            }
            finally
            {
                // Reports the total elapsed milliseconds whether or not the wait succeeded.
                mLog.InfoFormat("All the mergebot tasks ended in {0} ms",
                    Environment.TickCount - startTickCount);
            }
        }

        void IDevopsMergebotService.StartMergebot(
            uint orgId,
            string orgName,
            string name)
        {
            // Configurations are re-read from disk on each call, so an edit saved before starting
            // takes effect.
            string orgDevopsPath = DevopsOrganizationPath.Get(orgId, mDevopsPath);
            MergebotConfig mergebotConfig = FindMergebotConfig.Find(name,
                MergebotConfigStorage.LoadAllMergebots(orgDevopsPath));

            // Unlike the startup loop, a missing configuration here is raised to the caller
            // instead of being logged.
            if (mergebotConfig == null)
                throw new Exception(string.Format("The mergebot {0} cannot be started because its configuration cannot be found.", name));

            // This path does not look at the config's Start flag, and it does not add the returned
            // task to mMergebotTasks.
            StartMergebotInstance(
                orgId,
                orgName,
                mergebotConfig,
                mMergebotInstances,
                orgDevopsPath,
                mRepositoryOperationsDevOpsThrottle);
        }

        void IDevopsMergebotService.StopMergebot(uint orgId, string name)
        {
            // Removes the most recently registered instance with this name. If there is none,
            // stopping is a no-op.
            IMergebotService trunkBotInstance = mMergebotInstances.UnregisterMergebot(orgId, name);

            if (trunkBotInstance == null)
                return;

            trunkBotInstance.Stop();
        }

        void IDevopsMergebotService.EnsureMergebotIsStillRunning(
            uint orgId,
            string name)
        {
        }

        List<string> IDevopsMergebotService.GetRunningMergebots(uint orgId)
        {
            // Reports the names held in the registry, not whether each instance's task is still
            // running.
            return mMergebotInstances.GetRegisteredMergebots(orgId);
        }

        void IDevopsMergebotService.UpdateRepositoryName(uint orgId, string oldName, string newName)
        {
            UpdateRepositoryNameForMergebots.Update(oldName, newName, DevopsOrganizationPath.Get(orgId, mDevopsPath));
        }

        void StartMergebots(object state)
        {
            // Wait for other instances to stop, _but_ only if this is a multi-instance configuration.
            // We wait for up to 5 minutes. After that, we assume that the other instances have not
            // stopped, and we don't start the mergebots.
            const int MAX_WAIT_MINUTES = 5;
            // On a multi-instance server, mergebots start only once the other instances are gone,
            // so the same bots are not run twice. If five minutes pass first, none are started
            // here.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                if (!WaitForSingleRunningInstance.TryWait(
                        TimeSpan.FromMinutes(MAX_WAIT_MINUTES), new GetRunningInstances(), CancellationToken.None))
                {
                    mLog.WarnFormat(
                        "Another instance is still running after {0} minutes. Don't start the mergebots as they could be running in another instance.",
                        MAX_WAIT_MINUTES);
                    return;
                }
            }

            // With no organizations configured, the devops root itself serves as the single
            // organization folder, with id 0 and an empty name.
            if (Organizations.GetIfConfigured() == null) // if Standalone Server only mode
            {
                StartMergebotsForOrganization(
                    0, string.Empty, mDevopsPath, mMergebotInstances, mRepositoryOperationsDevOpsThrottle);
                return; // don't scan for organizations when we are in Standalone Server only mode
            }

            IGetOrganizationName organizationNameResolver = Organizations.Get();
            List<Task> startMergebotsTasks = new List<Task>();

            foreach (string orgDevopsPath in Directory.GetDirectories(mDevopsPath))
            {
                // Each subdirectory of the devops root is treated as an organization folder. Ones
                // that parse to id 0 are skipped.
                uint orgId = DevopsOrganizationPath.ParseOrgIdFromPath(orgDevopsPath);

                if (orgId == 0)
                    continue;

                // An organization whose name cannot be resolved gets no mergebots, but the
                // remaining organizations still start theirs.
                if (!organizationNameResolver.TryGetOrganizationName(orgId, out string orgName))
                {
                    mLog.WarnFormat(
                        "The name for organization {0} cannot be resolved. No mergebots started",
                        orgId);
                    continue;
                }

                StartMergebotsForOrganization(
                    orgId,
                    orgName,
                    orgDevopsPath,
                    mMergebotInstances,
                    mRepositoryOperationsDevOpsThrottle);
            }
        }

        void StartMergebotsForOrganization(
            uint orgId,
            string orgName,
            string orgDevopsPath,
            MergebotInstances mergebotInstances,
            DevOpsThrottle repositoryOperationsDevOpsThrottle)
        {
            List<MergebotConfig> mergebotConfigs = MergebotConfigStorage.LoadAllMergebots(
                orgDevopsPath);

            if (mergebotConfigs.Count == 0)
            {
                // Example: id 7 logs "There are no mergebots to start for organization 7", while
                // id 0 leaves the suffix out.
                string organizationToken = orgId == 0 ? string.Empty : (" for organization " + orgId);
                mLog.Debug("There are no mergebots to start" + organizationToken);
            }

            foreach (MergebotConfig mergebotConfig in mergebotConfigs)
            {
                // Make sure we use lock even to check if we are finished to prevent new registrations
                // while stopping them.
                lock (mLock)
                {
                    // Returning rather than continuing drops this organization's remaining
                    // configurations once shutdown begins. Later organizations hit the same check.
                    if (mbIsFinished)
                        return;

                    // Configurations with Start set to false stay on disk but are not launched at
                    // startup.
                    if (!mergebotConfig.Start)
                        continue;

                    Task mergebotTask = StartMergebotInstance(
                        orgId,
                        orgName,
                        mergebotConfig,
                        mergebotInstances,
                        orgDevopsPath,
                        repositoryOperationsDevOpsThrottle);

                    // A failed build returns an already-faulted task and a skipped build returns a
                    // completed one, so neither is tracked for shutdown.
                    if (mergebotTask.IsCompleted)
                        continue;

                    // Add the task only if it hasn't completed. This is used to wait for
                    // all the mergebots to stop when the service stops.
                    mMergebotTasks.Add(mergebotTask);
                }
            }
        }

        static Task StartMergebotInstance(
            uint orgId,
            string orgName,
            MergebotConfig config,
            MergebotInstances mergebotInstances,
            string orgDevopsPath,
            DevOpsThrottle repositoryOperationsDevOpsThrottle)
        {
            try
            {
                IMergebotService mergebotInstance =
                    mergebotInstances.BuildAndRegisterMergebotInstanceFromConfig(
                        orgId,
                        orgName,
                        config,
                        orgDevopsPath,
                        repositoryOperationsDevOpsThrottle);

                // A null instance means the user API key could not be resolved, which
                // MergebotInstances has already logged. A completed task tells the caller there is
                // nothing to wait for.
                if (mergebotInstance == null)
                    return Task.CompletedTask;

                // Initialize runs synchronously on the calling thread, so its exceptions are
                // caught below. Only Start runs on the new task.
                mergebotInstance.Initialize();

                // Start returns a Task, so StartNew yields a Task of Task. Unwrap gives a task
                // that completes when the mergebot's own task does, not when Start merely hands it
                // back. LongRunning asks the scheduler for a dedicated thread instead of a pool
                // thread.
                Task mergebotTask = Task.Factory.StartNew<Task>(
                    mergebotInstance.Start,
                    TaskCreationOptions.LongRunning).Unwrap();

                mLog.DebugFormat("Mergebot '{0}' started", config.Name);

                return mergebotTask;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("The mergebot '{0}' cannot be started. Error: {1}",
                    config.Name, ex.Message);
                mLog.Debug(ex.StackTrace);

                // Returning a faulted task instead of throwing lets the startup loop move on to
                // the next configuration.
                return Task.FromException(ex);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");

        readonly string mDevopsPath;
        readonly MergebotInstances mMergebotInstances;
        readonly DevOpsThrottle mRepositoryOperationsDevOpsThrottle;

        /// <summary>
        /// Tasks of the mergebots started by the startup loop, awaited by StopService. Guarded by
        /// mLock.
        /// </summary>
        readonly List<Task> mMergebotTasks = new List<Task>();
        readonly object mLock = new object();

        /// <summary>
        /// Set once under mLock and never reset, so after shutdown the startup loop cannot start
        /// mergebots again.
        /// </summary>
        volatile bool mbIsFinished;

        MergebotInstanceService(
            string devopsPath,
            MergebotInstances mergebotInstances,
            int repositoryOperationsThrottle)
        {
            mDevopsPath = devopsPath;
            mMergebotInstances = mergebotInstances;
            // One named throttle, limited by repositoryOperationsThrottle, shared by every
            // mergebot of every organization.
            mRepositoryOperationsDevOpsThrottle = new DevOpsThrottle(
                "RepositoryOperationsForMergebots", repositoryOperationsThrottle);
        }
    }
}
