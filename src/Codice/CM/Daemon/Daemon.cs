/*
 * Runs the process as a Unix-style daemon by writing the current process id into a lock file,
 * initializing the runner, and then blocking the calling thread on a shared monitor. Blocking
 * lasts until the default assembly load context starts unloading. The unloading handler cleans up
 * the runner, deletes the lock file and pulses the monitor, which releases the blocked thread so
 * the launch call returns. Lock file errors are only logged, so startup and shutdown go on without
 * the file.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using System.Runtime.Loader;
using System.Diagnostics;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.Daemon
{
    public class Daemon
    {
        public static void LaunchUnixDaemon(
            ISystemRunner runner, string lockFile, bool bListenAfterStart)
        {
            WriteLockFile(lockFile);

            // The runner receives the inverse of bListenAfterStart and a callback that does
            // nothing.
            runner.Init(!bListenAfterStart, () => {});

            // The handler is registered only after Init returns, so an unload during Init does not
            // run this cleanup.
            AssemblyLoadContext.Default.Unloading += (context) =>
            {
                runner.CleanUp();
                DeleteLockFile(lockFile);
                mLog.Debug($"daemon: shutdown completed");
                lock (mLock)
                {
                    Monitor.Pulse(mLock);
                }
            };

            // Wait releases mLock while blocked, which lets the unloading handler take the lock
            // and pulse it.
            lock (mLock)
            {
                Monitor.Wait(mLock);
            }
        }

        static void DeleteLockFile(string fileName)
        {
            // A missing file is not an error; the method returns without logging.
            if (!File.Exists(fileName))
                return;

            try
            {
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to remove lock file '{0}': {1}", fileName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static void WriteLockFile(string fileName)
        {
            try
            {
                // Passing false for append truncates any existing file, so the file holds only the
                // current process id as decimal digits with no newline.
                using (StreamWriter writer = new StreamWriter(fileName, false))
                {
                    writer.Write(Process.GetCurrentProcess().Id);
                }
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("Unable to write lock file '{0}': {1}", fileName, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static object mLock = new object();
        static readonly ILog mLog = LogManager.GetLogger("Daemon");
    }
}
