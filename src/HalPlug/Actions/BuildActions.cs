/*
 * Launches builds on a remote build server through a command-line client and records each step in
 * a shared Incidents list. The *Async methods start a build, add one SUCCESS or FAILURE incident
 * for the launch and hand back an action id through an out parameter. The Wait methods pass that
 * id to the wait call and then add a second incident holding the server status and failure text.
 * The blocking methods call launch and then wait in that order, and return false without waiting
 * when the launch fails. Every method reports its final outcome as the bool it returns.
 */
using System;
using System.Threading;

namespace HalPlug.Actions
{
    internal static class BuildActions
    {
        internal static class Plastic
        {
            /// <summary>
            /// Starts the build without waiting for it to finish. The blocking callers in this
            /// class pass actionId on to the wait step only when this method returns true.
            /// </summary>
            internal static bool BuildTrunkBasedStageAsync(
                string halClientExe,
                string halServer,
                HalPlug.Plans.Incidents incidents,
                string buildNumber,
                string buildFriendlyName,
                string scmSpec,
                HalPlug.Plans.Phase phase,
                string buildType,
                out string actionId)
            {
                // A non-empty friendly name is passed as a leading space plus the quoted name, so
                // "Nightly" becomes a space followed by "Nightly" in quotes. A null or empty name
                // passes an empty string.
                var buildResult = HalPlug.Actions.Commands.
                    HalBuilder.BuildBranch(
                        halClientExe,
                        halServer,
                        buildNumber,
                        scmSpec,
                        buildType,
                        string.IsNullOrEmpty(buildFriendlyName) ? String.Empty : String.Format(" \"{0}\"", buildFriendlyName),
                        out actionId);

                // The launch incident records only the spec and the build number; the status and
                // failure text are added by the wait step.
                incidents.AddIncident(
                    phase,
                    buildResult ? HalPlug.Plans.IncidentSeverity.SUCCESS : HalPlug.Plans.IncidentSeverity.FAILURE,
                    string.Format("scmSpec {0} build {1}", scmSpec, buildNumber));

                return buildResult;
            }

            /// <summary>
            /// Passes Timeout.Infinite (-1) as the limit to the timed variant.
            /// </summary>
            internal static bool WaitBuildTrunkBasedStage(
                string halClientExe,
                string halServer,
                string actionId,
                HalPlug.Plans.Incidents incidents,
                HalPlug.Plans.Phase phase)
            {
                return WaitBuildTrunkBasedStageWithTimeout(halClientExe,
                    halServer,
                    actionId,
                    incidents,
                    phase,
                    Timeout.Infinite);
            }

            internal static bool WaitBuildTrunkBasedStageWithTimeout(
                string halClientExe,
                string halServer,
                string actionId,
                HalPlug.Plans.Incidents incidents,
                HalPlug.Plans.Phase phase,
                int timeoutMillis)
            {
                // Set by the wait call so that a timeout can be told apart from a build that
                // finished with a failure.
                bool isTimeout;
                var buildResult = HalPlug.Actions.Commands.
                    HalBuilder.WaitBuildFinishedWithTimeout(
                        halClientExe,
                        halServer,
                        actionId,
                        timeoutMillis,
                        out isTimeout);

                // The message is an optional timeout prefix followed by the trimmed failure text.
                // With timeoutMillis 90000 and a timeout, it starts "Timeout after 90 seconds. ".
                // Integer division turns 1500 ms into 1 second.
                string message = string.Format("{0}{1}",
                    isTimeout ? "Timeout after " + (timeoutMillis / 1000) +
                    " seconds. " : string.Empty,
                    HalPlug.Actions.Commands.HalCommands.GetFailures(
                        halClientExe, halServer, actionId).Trim());

                // Unlike the launch incident, this call passes the bool result itself rather than
                // a severity. The text is the status, then a newline, then the message built
                // above.
                incidents.AddIncident(
                    phase,
                    buildResult,
                    string.Format("{0}{1}{2}",
                        HalPlug.Actions.Commands.HalCommands.Status(
                            halClientExe, halServer, actionId),
                        Environment.NewLine,
                        message));
                return buildResult;
            }

            /// <summary>
            /// Blocking form that launches and then waits with no time limit. Both steps write
            /// incidents under the same phase, so a successful run calls AddIncident twice.
            /// </summary>
            internal static bool BuildTrunkBasedStage(
                string halClientExe,
                string halServer,
                HalPlug.Plans.Incidents incidents,
                string buildNumber,
                string buildFriendlyName,
                string scmSpec,
                HalPlug.Plans.Phase phase,
                string buildType)
            {
                string actionId;
                var buildResult = BuildTrunkBasedStageAsync(
                    halClientExe,
                    halServer,
                    incidents,
                    buildNumber,
                    buildFriendlyName,
                    scmSpec,
                    phase,
                    buildType,
                    out actionId);

                if (!buildResult)
                    return false; // Error while launching the servers: no actionId

                return WaitBuildTrunkBasedStage(
                    halClientExe,
                    halServer,
                    actionId,
                    incidents,
                    phase);
            }

            /// <summary>
            /// Follows the same launch path as BuildTrunkBasedStageAsync, with the compilation type
            /// as the build target, but its incident text names only the spec.
            /// </summary>
            internal static bool BuildNetCoreTrunkBasedDevAsync(
                string halClientExe,
                string halServer,
                HalPlug.Plans.Incidents incidents,
                string buildNumber,
                string specToSwitch,
                string halCompilationType,
                HalPlug.Plans.Phase phase,
                string buildFriendlyName,
                out string actionId)
            {
                var buildResult = HalPlug.Actions.Commands.
                    HalBuilder.BuildBranch(
                        halClientExe,
                        halServer,
                        buildNumber,
                        specToSwitch,
                        halCompilationType,
                        string.IsNullOrEmpty(buildFriendlyName) ? String.Empty : String.Format(" \"{0}\"", buildFriendlyName),
                        out actionId);

                incidents.AddIncident(
                    phase,
                    buildResult ? HalPlug.Plans.IncidentSeverity.SUCCESS : HalPlug.Plans.IncidentSeverity.FAILURE,
                    string.Format("scmSpec {0}", specToSwitch, string.Empty));

                return buildResult;
            }

            /// <summary>
            /// Both the launch incident and the wait incident use Phase.BuildRelease. The wait
            /// passes Timeout.Infinite, whereas BuildMacRelease passes a caller-supplied limit.
            /// </summary>
            internal static bool BuildRelease(
                string halClientExe,
                string halServer,
                HalPlug.Plans.Incidents incidents,
                string buildNumber,
                string releaseNameParam,
                string scmSpec,
                string releasePhaseNantTarget)
            {
                // BuildReleaseAsync overwrites this initial empty value through its out argument.
                string actionId = string.Empty;
                var buildResult = BuildReleaseAsync(
                    halClientExe,
                    halServer,
                    incidents,
                    buildNumber,
                    releaseNameParam,
                    scmSpec,
                    releasePhaseNantTarget,
                    out actionId);
                if (!buildResult)
                {
                    //log the error is already done inside BuildReleaseAsync
                    return false;
                }

                return WaitBuildTrunkBasedStage(
                    halClientExe,
                    halServer,
                    actionId,
                    incidents,
                    HalPlug.Plans.Phase.BuildRelease);
            }

            internal static bool BuildReleaseAsync(
                string halClientExe,
                string halServer,
                HalPlug.Plans.Incidents incidents,
                string buildNumber,
                string releaseNameParam,
                string scmSpec,
                string releasePhaseNantTarget,
                out string actionId)
            {
                // The release name is always quoted, even when empty, so an empty name is passed
                // as a space followed by two quote characters.
                var buildResult = HalPlug.Actions.Commands.
                    HalBuilder.BuildBranch(
                        halClientExe,
                        halServer,
                        buildNumber,
                        scmSpec,
                        releasePhaseNantTarget,
                        String.Format(" \"{0}\"", releaseNameParam),
                        out actionId);

                incidents.AddIncident(
                    HalPlug.Plans.Phase.BuildRelease,
                    buildResult ? HalPlug.Plans.IncidentSeverity.SUCCESS : HalPlug.Plans.IncidentSeverity.FAILURE,
                    string.Format("scmSpec {0} build {1}", scmSpec, buildNumber)
                );

                return buildResult;
            }

            /// <summary>
            /// Mac build path: it launches through BuildMac with the given components, logs the
            /// launch and then waits using the caller's timeoutMillis as the limit.
            /// </summary>
            internal static bool BuildMacRelease(
                string halClientExe,
                string halServer,
                string macComponents,
                string specToSwitch,
                string buildNumber,
                string compilationType,
                HalPlug.Plans.Phase phase,
                HalPlug.Plans.Incidents incidents,
                string releaseNameParam,
                int timeoutMillis)
            {
                string actionId;
                // Here the release name is quoted with a space on both sides, whereas
                // BuildReleaseAsync adds only the leading space. Note that buildNumber is passed
                // before specToSwitch in this call.
                bool buildResult = HalPlug.Actions.Commands.
                    HalBuilder.BuildMac(
                        halClientExe,
                        halServer,
                        macComponents,
                        buildNumber,
                        specToSwitch,
                        compilationType,
                        String.Format(" \"{0}\" ", releaseNameParam),
                        out actionId);

                incidents.AddIncident(
                    phase,
                    buildResult ? HalPlug.Plans.IncidentSeverity.SUCCESS : HalPlug.Plans.IncidentSeverity.FAILURE,
                    string.Format("branch {0} build mac {1}", specToSwitch, buildNumber));

                if (!buildResult)
                    return false; // Error while launching the servers: no actionId

                // The wait incident uses the same phase as the launch incident above.
                return WaitBuildTrunkBasedStageWithTimeout(
                    halClientExe,
                    halServer,
                    actionId,
                    incidents,
                    phase,
                    timeoutMillis);
            }
        }
    }
}
