/*
 * Kills processes recorded in PID files kept in the "run" folder under the given devops path. Stop
 * goes through every file there, tries to kill the process whose id the file holds, and then
 * deletes the file whatever the outcome. Empty or non-numeric files, processes that no longer
 * exist and failed kills are only logged at debug level, so one bad file does not stop the others.
 */
using System;
using System.Diagnostics;
using System.IO;
using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    internal static class LostRunningClients
    {
        internal static void Stop(string devopsPaths)
        {
            string pidFilesPath = Path.Combine(devopsPaths, "run");

            if (!Directory.Exists(pidFilesPath))
                return;

            string[] runningPlugsPidFiles = Directory.GetFiles(pidFilesPath);

            foreach (string runningPlugPidFile in runningPlugsPidFiles)
            {
                StopLostRunningClient(devopsPaths, runningPlugPidFile);
                // The file is deleted even when the kill failed or the contents were invalid, so
                // that PID is not tried again; an exception from File.Delete is not caught here.
                File.Delete(runningPlugPidFile);
            }
        }

        private static void StopLostRunningClient(string devopsPaths, string pidFile)
        {
            string pidStr = File.ReadAllText(pidFile);

            if (string.IsNullOrEmpty(pidStr))
            {
                mLog.DebugFormat("There is no pid in file '{0}', so it's not valid file contents.", pidFile);
                return;
            }

            if (!int.TryParse(pidStr, out int pid))
            {
                mLog.DebugFormat("Pid '{0}' in '{1}' is not valid.", pidStr, pidFile);
                return;
            }

            Process process = null;

            try
            {
                process = GetProcessById(pid);

                if (process == null)
                {
                    mLog.DebugFormat("There is no process with pid '{0}'.", pid);
                    return;
                }

                // A process that has already exited is not killed, but it is still logged as
                // stopped.
                if (!process.HasExited)
                    process.Kill();

                mLog.DebugFormat("Stopped plug with pid {0} ({1}).", pid, pidFile);
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Plug with pid {0} ({1}) cannot be stopped. Error: {2}",
                    pid,
                    pidFile,
                    ex.Message);
            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Process.GetProcessById throws ArgumentException when no process has that id; this turns
        /// that case into null, which the caller logs.
        /// </summary>
        private static Process GetProcessById(int pid)
        {
            try
            {
                return Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
