/*
 * Starts a plan on a CI plug and waits for its outcome by polling its status every five seconds.
 * Build turns the build properties into a dictionary, adds any secrets and logs the properties in
 * masked form before launching; Deploy launches with only the build number, an empty object spec
 * and a fixed one-hour limit. Both share LaunchAndWait, which returns a PlanResult when the plan
 * finishes or when the time limit passes, while cancelling the token ends the wait with an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;

using HalBot.Messages;

namespace HalBot
{
    /// <summary>
    /// Launches a plan on the configured CI plug and polls it until it finishes, the time limit
    /// passes or the bot is stopped.
    /// </summary>
    internal static class BuildPlan
    {
        internal class PlanResult
        {
            internal bool Succeeded;
            internal string Explanation;
        }

        internal static async Task<PlanResult> Build(
            IContinuousIntegrationPlugService ci,
            string ciName,
            string planName,
            string objectSpec,
            string comment,
            BuildProperties buildProperties,
            IReadOnlyDictionary<string, string> secrets,
            int maxBuildTimeMinutes,
            CancellationToken cancellationToken)
        {
            // Secrets are added to the same dictionary that is later sent to the plan.
            Dictionary<string, string> properties = ParseBuildProperties.ToDictionary(buildProperties);

            if (secrets != null)
                ParseBuildProperties.AddSecrets(properties, secrets);

            // The log line uses the output of MaskSecrets, while the launch gets the properties as
            // they are.
            mLog.InfoFormat("Launching plan {0} on {1} for {2} with properties: {3}",
                planName, ciName, objectSpec,
                string.Join(", ", ParseBuildProperties.MaskSecrets(properties)));

            return await LaunchAndWait(
                ci, ciName, planName, objectSpec, comment, properties,
                maxBuildTimeMinutes, cancellationToken);
        }

        /// <summary>
        /// Runs a deployment plan of the given build number.
        /// </summary>
        internal static async Task<PlanResult> Deploy(
            IContinuousIntegrationPlugService ci,
            string ciName,
            string planName,
            string buildNumber,
            CancellationToken cancellationToken)
        {
            BuildProperties buildProperties = new BuildProperties();
            buildProperties.BuildNumber = buildNumber;

            return await LaunchAndWait(
                ci, ciName, planName, string.Empty,
                string.Format("Deploying build {0}", buildNumber),
                ParseBuildProperties.ToDictionary(buildProperties),
                DEPLOY_MAX_TIME_MINUTES, cancellationToken);
        }

        static async Task<PlanResult> LaunchAndWait(
            IContinuousIntegrationPlugService ci,
            string ciName,
            string planName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties,
            int maxBuildTimeMinutes,
            CancellationToken cancellationToken)
        {
            string executionId = await ci.LaunchPlan(
                ciName, planName, objectSpec, comment, properties);

            // A limit of zero or less falls back to 120 minutes; the limit is counted from the
            // launch, in UTC.
            DateTime limit = DateTime.UtcNow.AddMinutes(
                maxBuildTimeMinutes > 0 ? maxBuildTimeMinutes : DEFAULT_MAX_TIME_MINUTES);

            while (true)
            {
                // The delay comes before each status check, so the first poll is five seconds
                // after launch; cancelling the token makes Task.Delay throw, which leaves the loop
                // without a result.
                await Task.Delay(POLL_INTERVAL_MS, cancellationToken);

                PlanStatus status = await ci.GetPlanStatus(ciName, planName, executionId);

                // When the CI reports a translated id, later polls use it in place of the id
                // returned by the launch.
                if (!string.IsNullOrEmpty(status.TranslatedBuildId))
                    executionId = status.TranslatedBuildId;

                if (status.IsFinished)
                {
                    return new PlanResult
                    {
                        Succeeded = status.Succeeded,
                        Explanation = status.Explanation
                    };
                }

                // The limit is checked after the status, so a plan that finishes on the last poll
                // still reports its own result.
                if (DateTime.UtcNow > limit)
                {
                    return new PlanResult
                    {
                        Succeeded = false,
                        Explanation = string.Format(
                            "The plan {0} did not finish in {1} minutes.",
                            planName, maxBuildTimeMinutes)
                    };
                }
            }
        }

        const int POLL_INTERVAL_MS = 5000;
        const int DEFAULT_MAX_TIME_MINUTES = 120;
        const int DEPLOY_MAX_TIME_MINUTES = 60;

        static readonly ILog mLog = LogManager.GetLogger("HalBot-BuildPlan");
    }
}
