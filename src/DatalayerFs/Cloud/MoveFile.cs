/*
 * Moves a file, overwriting any existing destination, and retries failed attempts with a growing
 * delay for up to maxRetries tries. A failure is rethrown at once if the source file has vanished,
 * and also after the last allowed try. Cancellation is checked before each try and also interrupts
 * the wait.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal static class MoveFile
    {
        internal static async Task WithRetriesAsync(
            string srcPath,
            string dstPath,
            int maxRetries,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            int retry = 1;
            // If maxRetries is zero or less, the loop never runs and the generic exception at the
            // end is thrown.
            while (retry <= maxRetries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    File.Move(srcPath, dstPath, true);
                    return;
                }
                catch (Exception ex)
                {
                    // Once the source is gone, no retry can succeed, so the original exception is
                    // rethrown.
                    if (!File.Exists(srcPath))
                    {
                        mLog.DebugFormat(
                            "File '{0}' cannot be moved to '{1}', because it no longer exist." +
                            "Error: {2}", srcPath, dstPath, ex.Message);
                        throw;
                    }

                    if (retry == maxRetries)
                    {
                        mLog.ErrorFormat(
                            "File '{0}' cannot be moved to '{1}' after {2} retries. Error: {3}",
                            srcPath, dstPath, maxRetries, ex.Message);
                        throw;
                    }

                    // The delay grows quadratically: 50, 200 and 450 ms after tries 1, 2 and 3.
                    int wait = retry * retry * 50;
                    mLog.DebugFormat(
                        "Attempt {0} to move file '{1}' to '{2}' fails. We will retry after {3} ms. " +
                        "Error: {4}", retry, srcPath, dstPath, wait, ex.Message);

                    await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                }

                retry++;
            }

            throw new Exception(string.Format(
                "File '{0}' cannot be moved to '{1}'", srcPath, dstPath));
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
