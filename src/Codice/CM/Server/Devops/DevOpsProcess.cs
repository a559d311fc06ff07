/*
 * Starts, stops and restarts external plug processes and keeps their files on disk in step. Each
 * process has a pid file under the devops folder and a temporary configuration file passed to it
 * with --config. Start returns an Info that the caller keeps and hands back to Stop, Restart and
 * RetryRestartDiedProcessesAfterGracePeriod, which change it in place (process, restart count and
 * last start time). Restart reuses the previous process's start info, so the new process gets the
 * same executable, arguments and configuration file. Events go to the plug's own log through
 * DevopsLogFile, while failures to delete files go only to the shared log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Devops
{
    public static class DevOpsProcess
    {
        /// <summary>
        /// Mutable state of one launched plug. Process is replaced on each restart and is left null
        /// when a restart fails to start the process.
        /// </summary>
        internal class Info
        {
            internal string Name;
            internal Process Process;
            internal string TmpConfigurationFile;
            internal int NumRecentRestarts;
            internal DateTime LastStartTime;
        }

        internal const int MAX_RETRY_ATTEMPTS = 3;
        internal const int GRACE_PERIOD_MILLIS = 750;

        internal static Info Start(
            string devopsPath,
            string name,
            string commandFilename,
            string commandArguments,
            string configuration)
        {
            Info info = new Info();

            info.Name = name;
            // A GUID file name in the temp folder keeps plugs started at the same time from
            // overwriting each other's configuration.
            info.TmpConfigurationFile = Path.Combine(
                TempPath.GetTempPath(),
                Guid.NewGuid().ToString());
            info.NumRecentRestarts = 0;

            try
            {
                // The configuration is written before the process starts, because the process
                // receives only this file's path.
                File.WriteAllText(
                    info.TmpConfigurationFile,
                    configuration);

                ProcessStartInfo processStartInfo = BuildProccessStartInfo(
                    commandFilename,
                    commandArguments,
                    info.TmpConfigurationFile);

                info.Process = Process.Start(processStartInfo);
                info.LastStartTime = DateTime.Now;

                // The pid file holds the process id as decimal text. Restart rewrites it each
                // time.
                File.WriteAllText(
                    PidFile.GetPath(devopsPath, name),
                    info.Process.Id.ToString());

                DevopsLogFile.LogMessage(
                    devopsPath, name,
                    "{0} is started", name);

                return info;
            }
            catch (Exception ex)
            {
                // Any failure removes the pid and configuration files, logs to the plug's log and
                // rethrows the original exception.
                TryDeletePidFile(devopsPath, name);
                TryDeleteConfigurationFile(name, info.TmpConfigurationFile);

                DevopsLogFile.LogMessage(
                    devopsPath, name,
                    "{0} cannot be started. Error. {1}", name, ex.Message);
                throw;
            }
        }

        internal static void Stop(
            string devopsPath,
            Info info)
        {
            try
            {
                // Kill is skipped for a process that has already exited, but the files are removed
                // either way.
                if (info.Process != null && !info.Process.HasExited)
                {
                    info.Process.Kill();
                    DevopsLogFile.LogMessage(
                       devopsPath, info.Name,
                       "{0} is stopped", info.Name);
                }

                TryDeletePidFile(devopsPath, info.Name);
                TryDeleteConfigurationFile(info.Name, info.TmpConfigurationFile);
            }
            catch (Exception ex)
            {
                DevopsLogFile.LogMessage(
                    devopsPath, info.Name,
                    "{0} cannot be stopped. Error. {1}", info.Name, ex.Message);
                throw;
            }
            finally
            {
                // Close and Dispose run even when Kill, logging or cleanup throws, so the process
                // handle is released before the exception reaches the caller.
                if (info.Process != null)
                {
                    info.Process.Close();
                    info.Process.Dispose();
                }
            }
        }

        /// <summary>
        /// Each round first waits gracePeriodMs, then restarts every process that has exited, and
        /// the loop stops at the first round where none has exited. With maxRetries 3 and 750 ms, a
        /// plug that keeps dying is restarted at most three times over about 2.25 seconds. Entries
        /// whose Process is null, such as those whose restart failed, are skipped.
        /// </summary>
        internal static void RetryRestartDiedProcessesAfterGracePeriod(List<Info> processesAttemptedToStart,
            string devopsPath, int maxRetries, int gracePeriodMs)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                Thread.Sleep(gracePeriodMs);
                List<Info> diedPlugs = processesAttemptedToStart
                    .Where(plug => plug.Process != null && plug.Process.HasExited)
                    .ToList();

                if (diedPlugs.Count == 0)
                    break; // All processes are running. We are done.

                foreach (Info info in diedPlugs)
                {
                    DevopsLogFile.LogMessage(devopsPath, info.Name,
                        "{0} is dead within the first {1} ms. of execution!", info.Name, gracePeriodMs);

                    // Resetting the counter keeps Restart's limit of more than ten recent restarts
                    // from refusing these early restarts.
                    info.NumRecentRestarts = 0;
                    Restart(info, devopsPath);
                }
            }
        }

        internal static bool Restart(
            Info info,
            string devopsPath)
        {
            try
            {
                // StartInfo is read before Close and Dispose so it can be reused for the new
                // process. A null Process throws here, which is caught and reported as false.
                ProcessStartInfo processStartInfo = info.Process.StartInfo;

                info.Process.Close();

                info.Process.Dispose();
                info.Process = null;

                DateTime now = DateTime.Now;
                TimeSpan timeSinceLastStart = now.Subtract(info.LastStartTime);

                // A restart more than 30 seconds after the previous start resets the count.
                // Otherwise counts 0 through 10 pass the check below, so the twelfth restart in a
                // row, each within 30 seconds of the last start, is refused.
                if (timeSinceLastStart.TotalSeconds > 30)
                    info.NumRecentRestarts = 0;

                if (info.NumRecentRestarts > 10)
                {
                    mLog.DebugFormat("'{0}' is restarted too many times. It will not be restarted anymore.",
                        info.Name);
                    // Returning false here leaves Process null, so later grace-period rounds skip
                    // this plug.
                    return false;
                }

                info.Process = Process.Start(processStartInfo);
                info.NumRecentRestarts++;
                info.LastStartTime = DateTime.Now;

                File.WriteAllText(
                    PidFile.GetPath(devopsPath, info.Name),
                    info.Process.Id.ToString());

                DevopsLogFile.LogMessage(
                    devopsPath, info.Name,
                    "{0} is restarted", info.Name);

                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged to both the plug log and the shared log and returned as
                // false; unlike Start and Stop, this method does not rethrow.
                DevopsLogFile.LogMessage(
                    devopsPath, info.Name,
                    "{0} cannot be restarted. Error: {1}", info.Name, ex.Message);

                mLog.ErrorFormat(
                    "'{0}' cannot be restarted. Error: {1}",
                    info.Name, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Uses no shell, opens no window, does not redirect output, and sets the working directory
        /// to the executable's folder. Arguments "-v" with file "/tmp/a" become -v --config
        /// "/tmp/a", and empty arguments give only the --config part.
        /// </summary>
        static ProcessStartInfo BuildProccessStartInfo(
            string commandFilename,
            string commandArguments,
            string tmpConfigurationFile)
        {
            ProcessStartInfo info = new ProcessStartInfo();

            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardError = false;
            info.RedirectStandardInput = false;
            info.RedirectStandardOutput = false;
            info.FileName = commandFilename;
            info.WorkingDirectory = Path.GetDirectoryName(info.FileName);
            info.Arguments = commandArguments;
            if (info.Arguments != string.Empty)
                info.Arguments += " ";
            info.Arguments += "--config \"" + tmpConfigurationFile + "\"";

            return info;
        }

        /// <summary>
        /// Errors are logged at info level and swallowed, so this can run inside Start's catch
        /// without replacing the original exception.
        /// </summary>
        static void TryDeletePidFile(string devopsPath, string name)
        {
            string pidFile = PidFile.GetPath(devopsPath, name);
            try
            {
                if (!File.Exists(pidFile))
                    return;

                File.Delete(pidFile);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "The pid file '{0}' for plug '{1}' cannot be deleted. Error: {2}",
                    pidFile, name, ex.Message);
            }
        }

        /// <summary>
        /// Like TryDeletePidFile, it swallows and logs errors so cleanup never throws.
        /// </summary>
        static void TryDeleteConfigurationFile(string name, string configurationFile)
        {
            try
            {
                if (!File.Exists(configurationFile))
                    return;

                File.Delete(configurationFile);
            }
            catch (Exception ex)
            {
                mLog.InfoFormat(
                    "The temporary config file '{0}' for plug '{1}' cannot be deleted. Error: {2}",
                    configurationFile, name, ex.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
