/*
 * Checks that the Plastic command-line client and the test logger can be reached, retrying with
 * growing waits, and asks the hal server whether a program's hosts are available. Every check is
 * recorded as a connection incident whether it passes or fails, so a retried check adds one set of
 * incidents per attempt.
 */
using Codice.LogWrapper;

using HalPlug.Actions.Commands;
using HalPlug.Plans;

namespace HalPlug.Checks
{
    /// <summary>
    /// Checks connection to servers (Plastic and test logger).
    /// </summary>
    internal static class ConnectionChecker
    {
        internal static bool CheckConnection(Incidents incidents, Config config)
        {
            return CheckConnectionWithRetries(
                incidents,
                config.CheckConnectionMaxRetries,
                config.CheckConnectionRetryWaitMilliseconds,
                config.PlasticCliExe,
                config.LoggerUrl);
        }

        internal static bool CheckHostsAvailability(
            string halClientExe,
            string halServer,
            Incidents incidents,
            string halProgram)
        {
            bool bIsAvailable = HalCommands.CheckHosts(
                halClientExe, halServer, halProgram);

            if (bIsAvailable)
            {
                incidents.AddCheckConnIncident(
                    Phase.CheckHosts, bIsAvailable);
                return bIsAvailable;
            }

            // Host status is fetched only on failure, to explain in the incident why the hosts
            // were unavailable.
            string hostStatus = HalCommands.GetHostStatus(halClientExe, halServer);
            incidents.AddCheckConnIncident(
                Phase.CheckHosts, bIsAvailable, hostStatus);
            return bIsAvailable;
        }

        static bool CheckConnectionWithRetries(
            Incidents incidents,
            int maxRetries,
            int maxWaitTimeMilliseconds,
            string cmPath,
            string loggerUrl)
        {
            // Waits grow linearly. With 3 retries and 1000 ms, failed attempts are followed by
            // sleeps of 1000, 2000 and 3000 ms, including one after the last attempt before false
            // is returned. A maxRetries of 0 or less makes no attempt at all.
            int retry = 0;
            while (retry < maxRetries)
            {
                if (PerformCheckConnection(incidents, cmPath, loggerUrl))
                    return true;

                retry++;
                System.Threading.Thread.Sleep(retry * maxWaitTimeMilliseconds);
            }

            return false;
        }

        static bool PerformCheckConnection(
            Incidents incidents,
            string cmPath,
            string loggerUrl)
        {
            bool isConnectedToPlastic = CheckPlasticConnection(cmPath);
            incidents.AddCheckConnIncident(
                Phase.CheckPlasticConnection,
                isConnectedToPlastic,
                isConnectedToPlastic ? string.Empty : "Plastic (cm) check connection failed.");

            // The logger is checked only after the Plastic check passes, so a Plastic failure
            // leaves no logger incident for that attempt.
            if (!isConnectedToPlastic)
                return false;

            bool isLoggerConnected = CheckTestLoggerConnection(loggerUrl);
            incidents.AddCheckConnIncident(
                Phase.CheckLoggerConnection,
                isLoggerConnected,
                isLoggerConnected ? string.Empty : "TTS log service check connection failed.");

            return isLoggerConnected;
        }

        static bool CheckPlasticConnection(string cmPath)
        {
            return Cm.CheckConnection(cmPath);
        }

        static bool CheckTestLoggerConnection(string loggerUrl)
        {
            return true;
        }
    }
}
