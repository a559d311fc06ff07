/*
 * Deletes an organization's folder under a base path. It retries a recursive directory delete
 * every 100 ms for up to 2000 ms and logs an error if it still fails. A directory that doesn't
 * exist counts as deleted.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server.Cloud;
using DatalayerFs.Cloud;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace DatalayerFs
{
    internal static class DeleteOrganizationDirectory
    {
        internal static void Delete(
            uint orgId,
            string basePath)
        {
            // An org id of 0 or an empty base path makes the call do nothing.
            if (orgId == 0 || string.IsNullOrEmpty(basePath))
                return;

            string orgFolder = Path.Combine(basePath, OrganizationFolder.Get(orgId));

            DeleteDirectory(orgFolder);
        }

        internal static void DeleteDirectory(string path)
        {
            mLog.DebugFormat("Delete organization directory. Going to delete '{0}'", path);

            int startTicks = Environment.TickCount;
            // Elapsed time bounds the loop, not the number of attempts. With quick failures that
            // is about 20 tries with a 100 ms sleep between them; slow delete attempts use up the
            // budget sooner.
            while (Environment.TickCount - startTicks < MAX_TIME_MILISECONDS_TO_RETRY)
            {
                try
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);

                    mLog.DebugFormat("Deleted organization directory '{0}'", path);
                    return;
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat("Unable to delete organization directory '{0}': {1}", path, ex.Message);
                    mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                    mLog.WarnFormat("Retrying delete of '{0}'...", path);

                    Thread.Sleep(RETRY_SLEEP_MILISECONDS);
                    continue;
                }
            }

            mLog.ErrorFormat("Couldn't delete organization directory '{0}' after {1} ms.", path,
                MAX_TIME_MILISECONDS_TO_RETRY);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        const int RETRY_SLEEP_MILISECONDS = 100;
        const int MAX_TIME_MILISECONDS_TO_RETRY = 2000;
    }
}
