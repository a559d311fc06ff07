/*
 * Deletes a file with retries and a quadratic backoff. It returns true once the file is gone, and
 * false only when the last allowed try fails while the file still exists. Delete failures are
 * logged and reported through the return value rather than thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;

using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal static class TryDeleteFile
    {
        internal static async Task<bool> WithRetriesAsync(string path, int maxRetries)
        {
            int retry = 0;

            // A file that is already missing returns true without any attempt. The existence check
            // runs again before each retry.
            while (File.Exists(path))
            {
                retry++;

                try
                {
                    File.Delete(path);
                    return true;
                }
                catch (Exception ex)
                {
                    if (!File.Exists(path))
                    {
                        // file can be deleted between the File.Exists and File.Delete
                        mLog.DebugFormat(
                            "File '{0}' cannot be deleted, because it no longer exist. Error: {1}", path, ex.Message);
                        return true;
                    }

                    // Only an exact match ends the retries. A maxRetries of zero or less therefore
                    // keeps retrying for as long as the file exists and deletion fails.
                    if (retry == maxRetries)
                    {
                        mLog.ErrorFormat(
                            "File '{0}' cannot be deleted after {1} retries. Error: {2}", path, maxRetries, ex.Message);
                        return false;
                    }

                    // The delay grows quadratically: 50, 200 and 450 ms after tries 1, 2 and 3.
                    int wait = retry * retry * 50;
                    mLog.DebugFormat(
                        "Attemp {0} to delete file '{1}' fails. We will retry after {2}ms. Error: {3}",
                        retry, path, wait, ex.Message);

                    await Task.Delay(wait).ConfigureAwait(false);
                }
            }

            return true;
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
