/*
 * Adapts a HAL plan launcher to the continuous integration plug interface, and defines the
 * PlanStatus result that CI plugs return. Build parses the configuration string and creates a plug
 * with its own launcher and a throttle semaphore supplied by the caller. If several plugs are
 * given the same semaphore, their operations are limited together. LaunchPlan and GetPlanStatus
 * each acquire the throttle before touching the launcher and release it in finally, so an
 * exception thrown by the launcher still frees the slot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using HalPlug;
using HalPlug.Actions.Commands;

namespace Codice.CM.Server.Devops
{
    public class PlanStatus
    {
        public bool IsFinished;
        public bool Succeeded;
        public string Explanation;
        public string TranslatedBuildId;

        /// <summary>
        /// Shared static instance marking a cancellation: IsFinished is false rather than true, and
        /// Succeeded is false. Its fields are public and mutable, so changing them would affect
        /// every user of it.
        /// </summary>
        public static readonly PlanStatus Cancelled = new PlanStatus()
        {
            IsFinished = false,
            Succeeded = false,
            Explanation = "The operation was canceled"
        };
    }

    class HalPlug : IContinuousIntegrationPlug
    {
        internal static HalPlug Build(string configuration, SemaphoreSlim plugOperationsThrottle)
        {
            global::HalPlug.Config config = global::HalPlug.ParseConfig.Parse(configuration);
            return new HalPlug(config, new global::HalPlug.PlanLauncher(), plugOperationsThrottle);
        }

        async Task<string> IContinuousIntegrationPlug.LaunchPlan(
            string planName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                // The launcher's result is turned into a string; GetPlanStatus later passes this
                // id to TryGetStatus.
                return mPlanLauncher.Launch(planName, objectSpec, comment, properties, mConfig).ToString();
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        async Task<PlanStatus> IContinuousIntegrationPlug.GetPlanStatus(string planName, string executionId)
        {
            await mPlugOperationsThrottle.WaitAsync();

            try
            {
                PlanStatus result = new PlanStatus();
                global::HalPlug.PlanStatus status;

                // An id the launcher does not know is reported as finished and failed, with
                // "unknown id" as explanation, rather than as still pending.
                if (!mPlanLauncher.TryGetStatus(executionId, out status))
                {
                    result.IsFinished = true;
                    result.Succeeded = false;
                    result.Explanation = "unknown id";
                    return result;
                }

                // Task builds are identified by their task number and every other build type by
                // its build number; for example, BuildType "task" with TaskNumber 7 yields 7.
                string buildNumber = status.BuildProperties.BuildType.Equals("task") ?
                    status.BuildProperties.TaskNumber :
                    status.BuildProperties.BuildNumber;

                string buildUrl = string.Empty;

                // Results are logged and a build URL is looked up only once the build has
                // finished; while it is running, Explanation stays empty.
                if (status.IsFinished)
                {
                    HalCommands.LogCompilationResults(
                        mConfig.HalClientExe,
                        mConfig.HalServer,
                        status.BuildProperties.BuildType,
                        buildNumber,
                        status.Incidents);

                    if (!HalCommands.TryGetBuildUrl(
                            mConfig.HalClientExe,
                            mConfig.HalServer,
                            status.BuildProperties.BuildType,
                            buildNumber,
                            status.Succeeded(),
                            out buildUrl))
                    {
                        // When no URL is available, the launcher's own explanation text is used in
                        // its place.
                        buildUrl = status.GetExplanation();
                    }
                }

                result.IsFinished = status.IsFinished;
                result.Succeeded = status.Succeeded();
                result.Explanation = buildUrl;
                return result;
            }
            finally
            {
                mPlugOperationsThrottle.Release();
            }
        }

        //Implementation
        private HalPlug(global::HalPlug.Config config, global::HalPlug.PlanLauncher planLauncher, SemaphoreSlim plugOperationsThrottle)
        {
            mConfig = config;
            mPlanLauncher = planLauncher;
            mPlugOperationsThrottle = plugOperationsThrottle;
        }

        readonly global::HalPlug.Config mConfig;
        readonly global::HalPlug.PlanLauncher mPlanLauncher;
        readonly SemaphoreSlim mPlugOperationsThrottle;
    }
}
