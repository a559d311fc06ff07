/*
 * Runs test suites on the hal server and turns their progress and outcome into incidents.
 * RunTestsAsync starts a run and returns its action id, and RunTests adds a wait through
 * WaitForTestingFinished. RetryFailedTests reruns the failures of an existing action id up to a
 * given number of times, reusing that same action id for every retry. All waiting and failed-test
 * queries go through HalTestRunner.
 */
using Codice.LogWrapper;

using HalPlug.Actions.Commands;
using HalPlug.Plans;

namespace HalPlug.Actions
{
    internal static class TestActions
    {
        internal static bool RunTestsAsync(
            string halClientExe,
            string halServer,
            Incidents incidents,
            string buildNumber,
            string ttsTaskNumber,
            Phase phase,
            string testRunType,
            string branchHeadCset,
            string testRunComments,
            string halProgramPath,
            out string actionId)
        {
            bool bStarted = HalTestRunner.RunTests(
                halClientExe, halServer, incidents, buildNumber, ttsTaskNumber,
                testRunType,
                branchHeadCset, testRunComments,
                halProgramPath,
                out actionId);

            // A started run is recorded as RUNNING and a run that could not start as FAILURE. The
            // caller still has to wait for the final result.
            incidents.AddIncident(
                phase,
                bStarted ? IncidentSeverity.RUNNING : IncidentSeverity.FAILURE);

            return bStarted;
        }

        internal static bool RunTests(
            Incidents incidents,
            string buildNumber,
            string ttsTaskNumber,
            Phase phase,
            string testRunType,
            string branchHeadCset,
            string testRunComments,
            string halProgramPath,
            Config config,
            out bool bMaxFailedThresholdReached,
            out string actionId)
        {
            bMaxFailedThresholdReached = false;
            bool bStarted = RunTestsAsync(
                config.HalClientExe, config.HalServer,
                incidents, buildNumber, ttsTaskNumber,
                phase, testRunType, branchHeadCset, testRunComments,
                halProgramPath,
                out actionId);

            // A run that never started already has its FAILURE incident, so nothing more is added
            // here.
            if (!bStarted)
                return false;

            return WaitForTestingFinished(
                actionId, incidents, phase, config, out bMaxFailedThresholdReached);
        }

        internal static bool WaitForTestingFinished(
            string actionId,
            Incidents incidents,
            Phase phase,
            Config config,
            out bool bMaxFailedThresholdReached)
        {
            HalTestRunner.WaitForTestingFinished(
                actionId, incidents, phase, config, out bMaxFailedThresholdReached);

            // Success is judged by querying for failed tests after the wait, not by the max-failed
            // flag. When tests failed, no incident is added here, which leaves the caller to retry
            // or report.
            if (!HalTestRunner.HasFailedTests(config.HalClientExe, config.HalServer, actionId))
            {
                incidents.AddIncident(phase, IncidentSeverity.SUCCESS);
                return true;
            }

            return false;
        }

        internal static bool RetryFailedTests(
            Incidents incidents,
            string buildNumber,
            string ttsTaskNumber,
            string actionId,
            Phase phase,
            int maxRetries,
            string testRunType,
            string branchHeadCset,
            string testRunComments,
            string halProgramPath,
            Config config)
        {
            string failedTestsData = HalCommands.GetFailures(
                config.HalClientExe, config.HalServer, actionId);
            mLog.WarnFormat("Failed Tests after first attempt: {0}", failedTestsData);

            // Example with maxRetries 2: if the first retry still fails, its failures replace
            // failedTestsData. If the second retry then passes, the WARNING incident carries the
            // failures from the first retry. With maxRetries of 0 or less the loop is skipped and
            // the first run's failures are reported as FAILURE.
            for (int i = 1;i <= maxRetries;i++)
            {
                DoRetryFailedTests(incidents, buildNumber, ttsTaskNumber, actionId,
                    testRunType, branchHeadCset, testRunComments, halProgramPath,
                    phase, config);

                if (!HalTestRunner.HasFailedTests(config.HalClientExe, config.HalServer, actionId))
                {
                    // The tests passed only on a retry, so the last failures seen are kept as a
                    // warning instead of being dropped.
                    incidents.AddIncident(phase, IncidentSeverity.WARNING, failedTestsData);
                    return true;
                }

                failedTestsData = HalCommands.GetFailures(
                    config.HalClientExe, config.HalServer, actionId);
                mLog.WarnFormat("Failed Tests after retry {0} : {1}", i, failedTestsData);
            }

            incidents.AddIncident(phase, IncidentSeverity.FAILURE, failedTestsData);
            return false;
        }

        static void DoRetryFailedTests(
            Incidents incidents,
            string buildNumber,
            string ttsTaskNumber,
            string actionId,
            string testRunType,
            string branchHeadCset,
            string testRunComments,
            string halProgramPath,
            Phase phase,
            Config config)
        {
            bool bRetryRunning = HalTestRunner.RetryFailedTests(
                config.HalClientExe, config.HalServer, incidents, buildNumber, ttsTaskNumber,
                actionId, testRunType, branchHeadCset, testRunComments,
                halProgramPath);

            // If the retry could not start, FAILURE is recorded and no wait happens. The calling
            // loop still checks the action id for failed tests afterwards.
            incidents.AddIncident(
                phase, bRetryRunning ? IncidentSeverity.RUNNING : IncidentSeverity.FAILURE);

            if (!bRetryRunning)
                return;

            bool bMaxFailedThresholdReached;
            // The max-failed flag from this wait is not passed back to the caller.
            HalTestRunner.WaitForTestingFinished(
                actionId, incidents, phase, config, out bMaxFailedThresholdReached);
        }

        static readonly ILog mLog = LogManager.GetLogger("TestActions");
    }
}
