/*
 * Two hosted services for the daemon process. GcCleanerWorker runs only on Linux: it registers for
 * SIGUSR1 and polls that signal on a timer, and each time the signal is seen it forces a full
 * garbage collection and logs the resulting heap size. SystemRunnerWorker ties an ISystemRunner to
 * the host lifetime. On start it writes the process id to a PID file and then initializes the
 * runner; on stop it cleans up the runner and then deletes the PID file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Mono.Unix;
using Mono.Unix.Native;

using Codice.CM.Server;
using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;
using Microsoft.Extensions.Hosting;


namespace Codice.CM.Daemon.Worker
{
    public class GcCleanerWorker : IHostedService
    {
        public GcCleanerWorker()
        {
            // On other platforms mSigUsr1 stays null, but the timer that reads it is never created
            // there.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                mSigUsr1 = new(Signum.SIGUSR1);
            }
        }

        // IHostedService
        Task IHostedService.StartAsync(CancellationToken cancellationToken)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // A due time of zero makes the first poll run at once, then every 200 ms.
                mTimer = new Timer(HandleSignal, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
                mLog.Info("GC cleaner started");
            }

            return Task.CompletedTask;
        }

        // IHostedService
        Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            if (mTimer != null)
            {
                mLog.Info("Stopping the GC cleaner...");
                // Disables further callbacks before the timer is disposed.
                mTimer.Change(-1, 0);
                mTimer.Dispose();
                mTimer = null;
            }

            return Task.CompletedTask;
        }

        private void HandleSignal(object? state)
        {
            if (!mSigUsr1.IsSet)
                return;

            // Passing true makes GetTotalMemory collect before measuring; integer division
            // truncates, so 314572800 bytes logs as 300 MB.
            mLog.InfoFormat("daemon: forcing a garbage collection: {0} MB", GC.GetTotalMemory(true) / 1024 / 1024);
            // Resetting after the log lets the next SIGUSR1 trigger another collection; signals
            // arriving before the reset are merged into this one.
            mSigUsr1.Reset();
        }

        private readonly UnixSignal mSigUsr1;
        private Timer mTimer;

        private static readonly ILog mLog = LogManager.GetLogger("GcCleanerWorker");
    }

    public class SystemRunnerWorker : IHostedService
    {
        public SystemRunnerWorker(IHostApplicationLifetime applicationLifetime,
            ISystemRunner runner,
            bool shouldListenAfterStart,
            string pidFile)
        {
            mApplicationLifetime = applicationLifetime;
            mRunner = runner;
            mbShouldListenAfterStart = shouldListenAfterStart;
            mPidFile = pidFile;
        }

        // IHostedService
        Task IHostedService.StartAsync(CancellationToken cancellationToken)
        {
            if (mPidFile != null)
                WritePidFile(mPidFile, Process.GetCurrentProcess().Id);

            // The runner receives the inverse of shouldListenAfterStart, plus a callback it can
            // use to shut down the whole host.
            mRunner.Init(!mbShouldListenAfterStart, () => mApplicationLifetime.StopApplication());
            return Task.CompletedTask;
        }

        // IHostedService
        Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            // The runner is cleaned up before the PID file is removed.
            mRunner.CleanUp();

            if (mPidFile != null)
                SafeDeleteFile(mPidFile);

            return Task.CompletedTask;
        }

        private static void WritePidFile(string fileName, int pid)
        {
            if (String.IsNullOrEmpty(fileName))
                return;

            try
            {
                string dirPath = Path.GetDirectoryName(fileName);
                // A bare file name has an empty directory part, so no directory is created and the
                // file is written relative to the current directory.
                if (!String.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                    Directory.CreateDirectory(dirPath);

                // Passing false overwrites any existing file with only the current id, written as
                // decimal digits without a newline.
                using (StreamWriter writer = new(fileName, false))
                {
                    writer.Write(pid);
                }
            }
            catch (Exception ex)
            {
                // A failed write is only logged, and startup continues.
                mLog.WarnFormat("Unable to write PID file '{0}': {1}",
                    fileName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        private static void SafeDeleteFile(string file)
        {
            if (String.IsNullOrEmpty(file) || !File.Exists(file))
                return;

            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to remov file '{0}': {1}",
                    file, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        private readonly IHostApplicationLifetime mApplicationLifetime;
        private readonly ISystemRunner mRunner;
        private readonly bool mbShouldListenAfterStart;
        private readonly string mPidFile;
        private readonly ProcessChannel mWatchdogChannel;

        private static readonly ILog mLog = LogManager.GetLogger("GcCleanerWorker");
    }
}
