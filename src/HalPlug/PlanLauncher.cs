/*
 * Starts build or deploy plans on the thread pool and keeps each run's status under a numeric
 * execution id for later polling. Launch checks the plan with PlanRunner and splits the given
 * properties into build properties and secrets. It then registers a PlanStatus under a fresh id,
 * queues RunBuild or RunDeploy, and returns the id at once, or -1 for an unavailable plan. The
 * worker stores any exception in that shared PlanStatus and sets IsFinished at the end.
 * TryGetStatus looks the status up under the same lock AddStatus uses.
 */
using System;
using System.Threading;

using Codice.LogWrapper;

using HalBot.Messages;
using HalPlug.Plans;

using System.Collections.Generic;

namespace HalPlug
{
    internal class PlanLauncher
    {
        internal int Launch(string planName, string objectSpec, string comment,
            Dictionary<string, string> properties, Config config)
        {
            // -1 can't clash with a real id, because the Interlocked counter hands out ids
            // starting at 1.
            if (!PlanRunner.IsPlanAvailable(planName))
                return -1;

            BuildProperties buildProperties = ParseBuildProperties.GetProperties(properties);
            Dictionary<string, string> secrets = ParseBuildProperties.GetSecrets(properties);

            // Release plans get BuildType "release" and every other plan gets "task".
            buildProperties.BuildType = PlanRunner.IsReleasePlan(planName) ? "release" : "task";

            // Interlocked keeps ids unique when several launches run at once; the first call
            // returns 1.
            int executionId = Interlocked.Increment(ref mPlanIdSequence);

            PlanStatus status = new PlanStatus(buildProperties, comment);

            // The status is registered before the work is queued, so a caller polling with the
            // returned id always finds it.
            AddStatus(executionId, status);

            if (PlanRunner.IsBuildPlan(planName))
            {
                LaunchBuildInfo info = LaunchBuildInfo.Build(
                    planName, objectSpec, status, secrets, config);

                // Log lines for this run are tagged with the task number, falling back to the
                // build number when the properties carry no task number.
                status.Incidents.TaskNumber = info.BuildProperties.TaskNumber ?? info.BuildProperties.BuildNumber;

                ThreadPool.QueueUserWorkItem(new WaitCallback(RunBuild), info);

                return executionId;
            }

            // Any available plan that is not a build plan runs as a deploy, which gets neither
            // build properties nor secrets.
            LaunchDeployInfo deployInfo = LaunchDeployInfo.Build(
                planName, objectSpec, status, config);
            
            ThreadPool.QueueUserWorkItem(new WaitCallback(RunDeploy), deployInfo);
            
            return executionId;
        }

        internal bool TryGetStatus(string executionId, out PlanStatus status)
        {
            status = null;

            int iRes;

            if (!int.TryParse(executionId, out iRes))
                return false;

            // Reads take the lock because AddStatus may be writing the Dictionary from a
            // concurrent launch.
            lock (mLock)
            {
                if (!mStatuses.TryGetValue(iRes, out status))
                    return false;
            }

            return true;
        }

        void AddStatus(int executionId, PlanStatus status)
        {
            lock(mLock)
            {
                mStatuses.Add(executionId, status);
            }
        }

        /// <summary>
        /// Runs on a pool thread; exceptions are caught here because an unhandled one on a pool
        /// thread would end the process.
        /// </summary>
        static void RunBuild(object state)
        {
            LaunchBuildInfo info = (LaunchBuildInfo)state;

            try
            {
                PlanRunner.RunBuild(
                    info.PlanName, info.ObjectSpec,
                    info.Comment, info.BuildProperties, info.Secrets,
                    info.Status, info.Config);
            }
            catch(Exception ex)
            {
                string prefix = string.Format("Error running build {0}: {1}",
                    info.PlanName, info.ObjectSpec);

                LogException(prefix, ex);

                info.Status.Exception = ex;
            }
            finally
            {
                // Set in finally so pollers see the run end even after a failure; Exception is
                // stored first, so a finished run already carries its error.
                info.Status.IsFinished = true;
            }
        }

        static void RunDeploy(object state)
        {
            LaunchDeployInfo info = (LaunchDeployInfo)state;

            try
            {
                PlanRunner.RunDeploy(
                    info.PlanName, info.ObjectSpec,
                    info.Comment, info.Status.Incidents, info.Config);
            }
            catch(Exception ex)
            {
                string prefix = string.Format("Error running deploy {0}: {1}",
                    info.PlanName, info.ObjectSpec);

                LogException(prefix, ex);

                info.Status.Exception = ex;
            }
            finally
            {
                info.Status.IsFinished = true;
            }
        }

        /// <summary>
        /// Bundles everything RunBuild needs into the single state object that QueueUserWorkItem
        /// passes along.
        /// </summary>
        class LaunchBuildInfo
        {
            internal Config Config;

            internal string PlanName;
            internal string ObjectSpec;
            internal string Comment;
            internal BuildProperties BuildProperties;
            internal IReadOnlyDictionary<string, string> Secrets;

            internal PlanStatus Status;

            internal static LaunchBuildInfo Build(string planName, string objectSpec,
                PlanStatus status,
                IReadOnlyDictionary<string, string> secrets, Config config)
            {
                return new LaunchBuildInfo()
                {
                    PlanName = planName,
                    ObjectSpec = objectSpec,
                    Comment = status.Comment,
                    BuildProperties = status.BuildProperties,
                    Secrets = secrets,
                    Status = status,
                    Config = config
                };
            }
        }

        class LaunchDeployInfo
        {
            internal Config Config;
            
            internal string PlanName;
            internal string ObjectSpec;
            internal string Comment;

            internal PlanStatus Status;

            internal static LaunchDeployInfo Build(string planName, string objectSpec, PlanStatus status, Config config)
            {
                return new LaunchDeployInfo()
                {
                    PlanName = planName,
                    ObjectSpec = objectSpec,
                    Comment = status.Comment,
                    Status = status,
                    Config = config
                };
            }
        }

        static void LogException(string prefix, Exception exception)
        {
            // Only one level is unwrapped, so the logged message is the inner exception's whenever
            // there is one.
            if (exception.InnerException != null)
                exception = exception.InnerException;

            string message = string.Format("{0}: {1}", prefix, exception.Message);

            Console.WriteLine(message);
            mLog.ErrorFormat(message);
            mLog.Debug(exception.StackTrace);
        }

        int mPlanIdSequence;
        object mLock = new object();
        /// <summary>
        /// Entries are never removed, so every launched run stays queryable for the lifetime of
        /// this launcher.
        /// </summary>
        Dictionary<int, PlanStatus> mStatuses = new Dictionary<int, PlanStatus>();

        static readonly ILog mLog = LogManager.GetLogger("PlanLauncher");
    }
}
