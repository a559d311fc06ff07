/*
 * Launches builds with the hal client executable, reads changeset numbers out of build status
 * text, and polls a build until it stops running. BuildBranch or BuildMac return an action id that
 * the caller passes to WaitBuildFinished or WaitBuildFinishedWithTimeout. These poll HalCommands
 * every twelve seconds and log the full status report as info on success or as error otherwise.
 */
using System;
using System.Linq;
using System.Threading;

using Codice.LogWrapper;
using Hal;

namespace HalPlug.Actions.Commands
{
    internal static class HalBuilder
    {
        internal static bool BuildBranch(
            string halClientExe,
            string halServer,
            string buildName, string scmSpec,
            string compilationType, string options,
            out string actionId)
        {
            // Arguments are joined with single spaces in a fixed order: server first, then the
            // build verb, then the rest. An empty options value leaves a trailing space.
            string launchCommand = string.Format(
                "{0} build {1} {2} {3} {4}",
                halServer, buildName, scmSpec, compilationType, options);

            bool bRunning = ProcessExecutor.Execute(
                halClientExe, launchCommand,
                out actionId);

            // The id is taken from the client's printed output, so surrounding whitespace is
            // stripped before later status queries use it. The trim runs even when the launch
            // reported failure.
            actionId = actionId.Trim();
            return bRunning;
        }

        internal static bool BuildMac(
            string halClientExe,
            string halServer,
            string macComponents,
            string buildName, string scmSpec,
            string compilationType, string options,
            out string actionId)
        {
            string launchCommand = string.Format(
                "{0} {1} {2} {3} {4} {5}",
                halServer, macComponents, buildName, scmSpec, compilationType, options);

            bool bRunning = ProcessExecutor.Execute(
                halClientExe, launchCommand,
                out actionId);

            actionId = actionId.Trim();
            return bRunning;
        }

        /// <summary>
        /// Returns the digits between the first "cs:" and the next "@". For
        /// "cs:0123456@plastic:/main" the start is 0 and the end is 10, so the substring of length
        /// 10 - 0 - 3 = 7 is "0123456". The text must parse as a long, but the string itself is
        /// returned, so leading zeros survive. A missing marker or non-numeric text yields an empty
        /// string.
        /// </summary>
        internal static string ParseChangesetBuilt(string buildStatusOutput)
        {
            // E.g: cs:0123456@plastic:/main
            if (string.IsNullOrEmpty(buildStatusOutput))
                return string.Empty;

            int indexOfStart = buildStatusOutput.IndexOf("cs:");
            if (indexOfStart < 0)
                return string.Empty;

            int indexOfEnd = buildStatusOutput.IndexOf("@", indexOfStart);
            if (indexOfEnd < 0)
                return string.Empty;

            string csetBuilt = buildStatusOutput.Substring(
                indexOfStart + "cs:".Length,
                indexOfEnd - indexOfStart - "cs:".Length);

            long outVal = -1;
            if (!long.TryParse(csetBuilt, out outVal))
                return string.Empty;

            return csetBuilt;
        }

        internal static bool WaitBuildFinished(string halClientExe, string halServer, string actionId)
        {
            bool bTimeout = false;
            // A timeout of -1 never passes the positive check in the loop, so only a status change
            // ends this wait.
            return WaitBuildFinishedWithTimeout(halClientExe, halServer, actionId, -1, out bTimeout);
        }

        internal static bool WaitBuildFinishedWithTimeout(
            string halClientExe, string halServer, string actionId,
            int timeoutMillis, out bool bTimeoutReached)
        {
            bTimeoutReached = false;
            Int32 timeInitMillis = Environment.TickCount;

            string statusCommandSummary = string.Empty;
            // Polling goes on only while the summary contains RUNNING_BUILD. Any other summary,
            // including one with none of the known markers, leaves the loop and is judged below.
            do
            {
                // The timeout is checked before each sleep, so the wait can overrun by up to one
                // poll interval. With 30000 ms, checks happen at about 0, 12 and 24 seconds, and
                // the one at about 36 seconds reports the timeout.
                if (timeoutMillis > 0
                    && (Environment.TickCount - timeInitMillis > timeoutMillis))
                {
                    bTimeoutReached = true;
                    return false;
                }

                Thread.Sleep(POLL_STATUS_INTERVAL_MILLIS);

                statusCommandSummary = HalCommands.StatusMachineReadable(
                    halClientExe, halServer, actionId);

                // A build that never started ends the wait at once, with bTimeoutReached left
                // false.
                if (statusCommandSummary.Contains("NOT_STARTED_BUILD"))
                    return false;
            }
            while (statusCommandSummary.Contains("RUNNING_BUILD"));

            string buildResult = HalCommands.Status(
                halClientExe, halServer, actionId);

            if (statusCommandSummary.Contains("FINISHED_BUILD_OK"))
            {
                mLog.Info(buildResult);
                return true;
            }

            mLog.Error(buildResult);
            return false;
        }

        static readonly ILog mLog = LogManager.GetLogger("HalBuilder");

        const int POLL_STATUS_INTERVAL_MILLIS = 12000;
    }
}
