/*
 * Starts, reruns and monitors remote test runs through the console client. RunTests and
 * RetryFailedTests build their own command lines, beginning with the server location, and call
 * Hal.ProcessExecutor directly, while status and failure queries go through HalCommands. The
 * action id that RunTests returns is the key that HasFailedTests, RetryFailedTests and
 * WaitForTestingFinished use. WaitForTestingFinished polls until the run reports it has finished
 * or the count of failing tests rises above a configured threshold, and in the latter case it
 * records a FAILURE incident.
 */
using System;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

using HalPlug.Plans;

namespace HalPlug.Actions.Commands
{
    internal static class HalTestRunner
    {
        /// <summary>
        /// Sleep between status polls in WaitForTestingFinished; the wait happens before each poll.
        /// </summary>
        const int POLL_STATUS_INTERVAL_MILLIS = 12000; // 12 seconds

        internal static bool RunTests(
            string halClientExe,
            string halServer,
            Incidents incidents,
            string buildNumber,
            string ttsTaskNumber,
            string testRunType,
            string branchHeadCset,
            string testRunComments,
            string halProgram,
            out string actionId)
        {
            // A task number is joined to the build number with a semicolon into one token, e.g.
            // build 1234 and task 77 give "1234;77".
            string buildNumberToUse = string.IsNullOrEmpty(ttsTaskNumber) ? buildNumber : buildNumber + ";" + ttsTaskNumber;

            string cmd = string.Format(
@"{0} run {1} {2} {3} ""{4}"" ""{5}""",
                halServer,
                buildNumberToUse,
                testRunType,
                branchHeadCset,
                testRunComments,
                halProgram); //hal.EXE is located in the server box!!!!

            bool bStarted = Hal.ProcessExecutor.Execute(
                halClientExe,
                cmd, out actionId);

            // The client's output is the new action id; it is trimmed because it is later embedded
            // in status and failures commands.
            actionId = actionId.Trim();

            return bStarted;
        }

        /// <summary>
        /// Any non-blank failures output counts, including lines containing ".nunit." that
        /// GetFailuresCount leaves out.
        /// </summary>
        internal static bool HasFailedTests(
            string halClientExe,
            string halServer,
            string actionId)
        {
            string failures = HalCommands.GetFailures(
                halClientExe, halServer, actionId).Trim();

            return !string.IsNullOrEmpty(failures);
        }

        internal static bool RetryFailedTests(
            string halClientExe,
            string halServer,
            Incidents incidents,
            string buildNumber,
            string ttsTaskNumber,
            string actionId,
            string testRunType,
            string branchHeadCset,
            string testRunComments,
            string halProgram)
        {
            string buildNumberToUse = string.IsNullOrEmpty(ttsTaskNumber) ? buildNumber : buildNumber + ";" + ttsTaskNumber;

            // Reruns only the failures of the earlier actionId. The new action id the client
            // prints is discarded and only the start result is returned.
            string cmd = string.Format(
@"{0} run-last-failed {1} {2} {3} {4} ""{5}"" ""{6}""",
                halServer,
                actionId,
                buildNumberToUse,
                testRunType,
                branchHeadCset,
                testRunComments,
                halProgram); //hal.EXE is located in the server box!!!!

            string retryActionId;

            return Hal.ProcessExecutor.Execute(
                halClientExe,
                cmd, out retryActionId);
        }

        /// <summary>
        /// Because the loop sleeps before each check, even a finished run waits at least 12
        /// seconds. It keeps going while the counted failures are at or below the threshold; e.g.
        /// with a threshold of 5 it stops after a poll that reports 6. A finished status wins over
        /// the failure count in the same poll.
        /// </summary>
        internal static void WaitForTestingFinished(
            string actionId,
            Incidents incidents,
            Phase phase,
            Config config,
            out bool bMaxFailedThresholdReached)
        {
            string failures = string.Empty;
            bMaxFailedThresholdReached = false;

            do
            {
                Thread.Sleep(POLL_STATUS_INTERVAL_MILLIS);
                string workLeft = HalCommands.StatusMachineReadable(config.HalClientExe, config.HalServer, actionId);

                if (workLeft.Contains("FINISHED_TESTING"))
                {
                    mLog.Info(HalCommands.Status(config.HalClientExe, config.HalServer, actionId));
                    return;
                }

                failures = HalCommands.GetFailures(config.HalClientExe, config.HalServer, actionId);

            } while (GetFailuresCount(failures) <= config.MaxTestsFailuresThreshold);

            bMaxFailedThresholdReached = true;

            incidents.AddIncident(
                phase,
                IncidentSeverity.FAILURE,
                string.Format("Max number of failures reached [threshold set to: {0}]. Aborting testing step. Failed tests:{1}{2}",
                    config.MaxTestsFailuresThreshold,
                    Environment.NewLine,
                    failures));
        }

        /// <summary>
        /// Counts the non-blank lines that do not contain ".nunit." in any letter case; null or
        /// empty input gives 0. E.g. three lines, one blank and one holding ".NUnit.", give 1.
        /// </summary>
        static int GetFailuresCount(string currentFailures)
        {
            int failures = 0;

            if (string.IsNullOrEmpty(currentFailures))
                return failures;

            StringReader sr = new StringReader(currentFailures);

            string line = string.Empty;

            while ((line = sr.ReadLine()) != null)
            {
                string aTest = line;

                if (string.IsNullOrEmpty(aTest.Trim()))
                    continue;

                // Remove nunit related failures, as the failing ones are the ones being executed
                if (aTest.IndexOf(".nunit.", StringComparison.OrdinalIgnoreCase) != -1)
                    continue;

                failures++;
            }

            return failures;
        }

        static readonly ILog mLog = LogManager.GetLogger("HalTestRunner");
    }
}
