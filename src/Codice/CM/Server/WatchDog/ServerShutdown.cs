/*
 * Performs a controlled shutdown. It stops accepting connections, asks mergebots to shut down,
 * trims file caches, and waits for running calls to finish while reporting progress on the
 * channel. Finally it closes all client connections, whether the calls finished or the wait timed
 * out. The timeout in milliseconds comes from the shutdown command and defaults to 120000.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Codice.CM.Server.Devops;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.CM.Server.WatchDog
{
    internal static class ServerShutdown
    {
        static readonly ILog mLog = LogManager.GetLogger("ServerShutdown");

        const int CLEAN_CACHES_DELTA_SECS = 30;
        const int DEFAULT_SHUTDOWN_WAIT_MS = 120000;

        internal static void PrepareForShutdown(ProcessChannel channel, string timeoutInMs)
        {
            int startTime = Environment.TickCount;

            mLog.Debug("Shutdown: Controlled shutdown starting");

            // Accepting is paused first so no new client connections arrive during the wait.
            NetworkControl.PauseAccept();

            mLog.Debug("Shutdown: Accept loops paused");

            MergebotInstanceService mbService = ServiceGarage.Get().GetDevopsMergebotService()
                as MergebotInstanceService;

            if (mbService != null)
            {
                mbService.LaunchMergebotsShutdown();
                mLog.Debug("Shutdown: Launch mergebots shutdown");
            }

            // Caches not used in the last 30 seconds are released before the wait starts.
            Codice.CM.Data.Datalayer.Fs().CleanCachesNotUsedSince(
                TimeSpan.FromSeconds(CLEAN_CACHES_DELTA_SECS));

            int activeMethodCalls = GetRunningMethodCalls();
            
            int timeoutMiliseconds = GetTimeoutInMiliseconds(timeoutInMs);

            while (activeMethodCalls > 0)
            {
                mLog.DebugFormat("Shutdown: {0} pending calls", activeMethodCalls);
                // Elapsed time is measured from the start of the method, so the earlier steps use
                // part of the timeout.
                int timeElapsed = Environment.TickCount - startTime;
                if (timeElapsed > timeoutMiliseconds)
                {
                    mLog.DebugFormat(
                        "Waiting for pending calls for too long. " +
                        "Waiting: {0}ms. Max wait: {1}ms",
                        timeElapsed, timeoutMiliseconds);

                    // On timeout a final status line is sent and the loop breaks, so connections
                    // are then closed with calls still running.
                    channel.WriteLine(new ProcessChannel.Line(
                        "shutdown-status",
                        string.Format(
                            "Waiting for finish {0} remaining running calls for {1}ms, too much. Closing connections.",
                            activeMethodCalls, timeElapsed)));

                    break;
                }

                channel.WriteLine(new ProcessChannel.Line(
                    "shutdown-status",
                    string.Format(
                        "Waiting for finishing {0} remaining running calls",
                        activeMethodCalls)));

                // The loop polls every 500 ms and writes one status line per poll.
                Thread.Sleep(500);

                activeMethodCalls = GetRunningMethodCalls();
            }

            mLog.Debug("Shutdown: closing connections from client");

            ConnectionFromClientList.CloseAll();

            mLog.Debug("Shutdown: no more pending calls, stopping the system");
        }

        /// <summary>
        /// A null, empty or non-integer value gives 120000 ms; for example, '5000' gives 5000.
        /// </summary>
        static int GetTimeoutInMiliseconds(string timeoutInMs)
        {
            if (!string.IsNullOrEmpty(timeoutInMs))
            {
                if (int.TryParse(timeoutInMs, out int timeout))
                    return timeout;
            }

            return DEFAULT_SHUTDOWN_WAIT_MS;
        }

        static int GetRunningMethodCalls()
        {
            var runningCalls = CallLog.GetRunningMethodCalls();

            // Do not consider devops calls to avoid sending
            // the 'shutdown' before the 'shutdown-ack' message
            return runningCalls.Count(c => c.Protocol != "devops");
        }
    }
}
