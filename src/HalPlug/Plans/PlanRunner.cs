/*
 * Maps plan names to the work they run and drives a build plan from start to end on a freshly
 * started hal server. RunBuild restarts the server with secrets passed as environment variables,
 * opens a test-log job, and runs the chosen Plastic plan. Once the plan is reached, a finally
 * block ends the job and stops the server. RunDeploy handles only the server upgrade, and the
 * IsPlan helpers classify names for callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

using HalBot;
using HalBot.Messages;
using HalPlug.Actions;
using HalPlug.Actions.Commands;

namespace HalPlug.Plans
{
    internal static class PlanRunner
    {
        // Prefix for environment variables carrying secrets to HalServer.
        private const string SECRET_ENV_PREFIX = "HAL__";

        /// <summary>
        /// Only these three names start a build in RunBuild. Any other name makes it return before
        /// touching the server.
        /// </summary>
        static readonly Dictionary<string, PlasticPlanId> PlasticPlans =
            new Dictionary<string, PlasticPlanId>()
            {
                { "plastic-task-cycle", PlasticPlanId.TASK_PLAN },
                { "plastic-release-cycle", PlasticPlanId.RELEASE_PLAN },
                { "plastic-release-carnage-cycle", PlasticPlanId.RELEASE_AND_CARNAGE_PLAN }
            };

        static readonly ILog mLog = LogManager.GetLogger("PlanRunner");

        internal static bool IsPlanAvailable(string planName)
        {
            if (string.IsNullOrEmpty(planName))
                return false;

            // Matching against AvailablePlans.AllPlans is exact and case-sensitive.
            foreach(string availablePlan in AvailablePlans.AllPlans)
            {
                if (planName.Equals(availablePlan))
                    return true;
            }

            return false;
        }

        internal static bool IsBuildPlan(string planName)
        {
            // Every name except upgrade-server counts as a build plan, including names missing
            // from the plan table.
            return !planName.Equals("upgrade-server");
        }

        internal static bool IsReleasePlan(string planName)
        {
            // Case is ignored and both words must appear. plastic-release-cycle and
            // plastic-release-carnage-cycle qualify; plastic-task-cycle does not.
            planName = planName.ToLower();
            return planName.Contains("release") && planName.Contains("cycle");
        }

        internal static void RunBuild(
            string planName,
            string objectSpec,
            string comment,
            BuildProperties properties,
            IReadOnlyDictionary<string, string> secrets,
            PlanStatus status,
            Config config)
        {
            PlasticPlanId planId;
            if (!PlasticPlans.TryGetValue(planName, out planId))
                return;

            // Always clean-boot the server: kill any previous instance and
            // start a fresh one.
            HalCommands.Shutdown(config.HalClientExe, config.HalServer);
            // Fixed pauses of 5 and 10 seconds separate the shutdown, the start and the first
            // client call. They are not tied to any readiness check.
            Thread.Sleep(5000);

            StartHalServer(config.HalServerExe, secrets);
            Thread.Sleep(10000);

            Incidents incidents = status.Incidents;

            Guid jobId;
            // TryInitJob records an InitLoggerBuild incident and the method returns here. This is
            // before the try block whose finally ends the job and stops the server.
            if (!TryInitJob(comment, properties, incidents, config, out jobId))
                return;

            bool bPlanCompleted = false;

            try
            {
                switch (planId)
                {
                    case PlasticPlanId.TASK_PLAN:
                        PlasticPlan.RunTaskCycle(
                            objectSpec, comment, properties, incidents, config);
                        break;
                    case PlasticPlanId.RELEASE_PLAN:
                        PlasticPlan.RunRelease(
                            objectSpec, comment, properties, incidents,
                            config, RemoteProgram.StagePlasticReleaseProgram);
                        break;
                    case PlasticPlanId.RELEASE_AND_CARNAGE_PLAN:
                        PlasticPlan.RunRelease(
                            objectSpec, comment, properties, incidents,
                            config, RemoteProgram.StagePlasticReleaseWithCarnageProgram);
                        break;
                }
                // Set only when the plan returns normally. An exception skips it, so the job is
                // ended as failed while the exception still propagates after the finally block.
                bPlanCompleted = true;
            }
            finally
            {
                EndJob(jobId, bPlanCompleted && status.Succeeded(), config);
                // EndJob swallows its own exceptions, which keeps this Stop call reachable.
                HalCommands.Stop(config.HalClientExe, config.HalServer);
            }
        }

        internal static void RunDeploy(
            string planName,
            string objectSpec,
            string comment,
            Incidents incidents,
            Config config)
        {
            if (planName.Equals("upgrade-server"))
            {
                ServerPlan.RunUpgrade(
                    config.HalClientExe, config.HalServer,
                    objectSpec, comment, incidents, config.UseServerNetCore);
                return;
            }
        }

        enum PlasticPlanId
        {
            TASK_PLAN,
            RELEASE_PLAN,
            RELEASE_AND_CARNAGE_PLAN
        }

        static bool TryInitJob(
            string comment,
            BuildProperties properties,
            Incidents incidents,
            Config config,
            out Guid jobId)
        {
            // Task builds are logged under their task number; when TaskNumber is empty the build
            // number is used instead.
            if (!HalCommands.InitTestLogBuild(
                    config.HalClientExe,
                    config.HalServer,
                    properties.BuildType,
                    string.IsNullOrEmpty(properties.TaskNumber) ?
                        properties.BuildNumber : properties.TaskNumber,
                    properties.BranchHead,
                    properties.BranchName,
                    comment,
                    out jobId))
            {
                incidents.AddIncident(Phase.InitLoggerBuild, false);
                return false;
            }
            return true;
        }

        static void EndJob(Guid jobId, bool bIsSuccess, Config config)
        {
            try
            {
                HalCommands.EndJob(
                    config.HalClientExe, config.HalServer, jobId, bIsSuccess);
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown, so the caller's cleanup goes
                // on.
                mLog.ErrorFormat(
                    "An error occurred calling 'end-job' hal command with job id {0} and result {1}: {2}",
                    jobId, bIsSuccess, ex.Message);
            }
        }

        static void StartHalServer(
            string halServerExe,
            IReadOnlyDictionary<string, string> secrets)
        {
            // UseShellExecute must be false for the Environment additions to apply. The working
            // directory is set to the executable's own folder.
            ProcessStartInfo processStartInfo = new ProcessStartInfo(halServerExe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(halServerExe)
            };

            // Forward secrets to HalServer as environment variables (prefix HAL__).
            // No secret ever travels on the command line.
            foreach (KeyValuePair<string, string> kv in secrets)
                processStartInfo.Environment[SECRET_ENV_PREFIX + kv.Key] = kv.Value;

            // Disposing the Process object releases only its handle; the server keeps running. The
            // log records how many secrets were passed, not their values.
            using (Process started = Process.Start(processStartInfo))
            {
                mLog.InfoFormat(
                    "HalServer [{0}] started (pid {1}) with {2} secret(s) as environment variables",
                    halServerExe, started.Id, secrets.Count);
            }
        }
    }
}
