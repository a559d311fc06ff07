/*
 * Runs the pre-job checks in a fixed order: connection, then host availability for each named
 * program, then free disk space. It stops at the first check that fails, and with no programs
 * given the host check is skipped.
 */
using HalPlug.Plans;

namespace HalPlug.Checks
{
    /// <summary>
    /// Checks conditions (connection, free disk space, ....) before starting a job.
    /// </summary>
    internal static class ConditionsChecker
    {
        internal static bool CheckConditionsBeforeStart(
            Incidents incidents, Config config, params string[] programsToCheck)
        {
            if (!ConnectionChecker.CheckConnection(incidents, config))
                return false;

            foreach (string program in programsToCheck)
            {
                if (!ConnectionChecker.CheckHostsAvailability(
                        config.HalClientExe, config.HalServer, incidents, program))
                    return false;
            }

            return DiskChecker.CheckFreeSpace(incidents, config);
        }
    }
}
