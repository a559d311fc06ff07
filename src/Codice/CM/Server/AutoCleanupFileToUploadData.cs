/*
 * Periodically purges pending upload data that has been waiting longer than a retention window.
 * StartNew launches a background thread running Run. On each pass, Run computes a cutoff of now
 * minus the retention time and hands it to the public Cleanup. Cleanup walks every organization
 * and repository pair whose activity is older than the cutoff and purges that repository's old
 * file-to-upload records. It also removes the data of their new revision ids that never became
 * real revisions, then deletes the old activity files. Stop cancels the shared token and waits for
 * the thread to finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatalayerFs.Serializers;
using PlasticPipe.Server;
using Codice.CM.Server.Cloud;
using Codice.CM.Data;
using Codice.CM.Common;

namespace Codice.CM.Server
{
    public class AutoCleanupFileToUploadData
    {
        /// <summary>
        /// Shared by the static loop and the cleanup helpers, since all the work runs in static
        /// methods.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("AutoCleanupFileToUploadData");

        private readonly Thread mCleanThread;
        private readonly CancellationTokenSource mCancellationTokenSource;

        /// <summary>
        /// Private, so an instance only exists through StartNew, which both builds the thread and
        /// starts it.
        /// </summary>
        private AutoCleanupFileToUploadData(Thread cleanThread, CancellationTokenSource cancellationTokenSource)
        {
            mCleanThread = cleanThread;
            mCancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// It starts a thread to clean up old uploaded data.
        /// </summary>
        /// <param name="cleanupFrequency">Specifies the interval to run old uploaded data cleanup.</param>
        /// <param name="dataRetention">Specifies the time that data will be kept since it's been uploaded and added to a changeset.</param>
        internal static AutoCleanupFileToUploadData StartNew(
            TimeSpan cleanupFrequency,
            TimeSpan dataRetention)
        {
            // The token goes to the thread lambda, and the source stays on the instance, so Stop
            // can cancel the same token the loop checks.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            Thread thread = new(() => Run(cleanupFrequency, dataRetention, cancellationTokenSource.Token));
            thread.Name = "AutoCleanupFileToUploadData";
            // As a background thread it does not keep the process alive if Stop is never called.
            thread.IsBackground = true;

            AutoCleanupFileToUploadData service = new(thread, cancellationTokenSource);

            thread.Start();

            return service;
        }

        /// <summary>
        /// Cancel first, then Join. The loop exits at its next token check, or when the cancelled
        /// delay throws, so Join may wait for a cleanup pass in progress up to its next
        /// per-repository cancellation check.
        /// </summary>
        internal void Stop()
        {
            mCancellationTokenSource.Cancel();
            mCleanThread.Join();
        }

        private static void Run(
            TimeSpan cleanupFrequency,
            TimeSpan dataRetention,
            CancellationToken cancellationToken)
        {
            string basePath = CloudConfigFolder.GetFileToUploadActivityFolder();
            // The interval is measured from the start of one pass to the start of the next, not as
            // a pause between passes.
            int delayMilliseconds = (int)cleanupFrequency.TotalMilliseconds;

            try
            {
                // Any exception escaping a pass, including the cancellation thrown by the delay
                // when Stop is called, ends the loop through the catch below. Nothing restarts it.
                while (!cancellationToken.IsCancellationRequested)
                {
                    int tick = Environment.TickCount;

                    //DateTime is in UTC
                    Cleanup(
                        SystemDateTime.GetDateTime().Subtract(dataRetention),
                        basePath,
                        cancellationToken);

                    int elapsedMilliseconds = Environment.TickCount - tick;
                    // The pass duration is subtracted from the interval. For example, with a 60000
                    // ms frequency and a 45000 ms pass the wait is 15000 ms. A 70000 ms pass gives
                    // a negative value, so the next pass starts immediately.
                    int delayMs = delayMilliseconds - elapsedMilliseconds;

                    if (delayMs > 0)
                    {
                        Task.Delay(delayMs, cancellationToken).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.Error($"Auto cleanup file to upload data failed and it's no longer running. Error: {ex.Message}");
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Each repository is handled inside its own try, so one failure is logged as a warning and
        /// the remaining repositories are still processed.
        /// </summary>
        public static void Cleanup(DateTime oldUtcDateToPreserve, string basePath, CancellationToken cancellationToken)
        {
            HashSet<OrgIdAndRepIdCacheKey> activity =
                FileToUploadActivityStorage.GetActivityOlderThan(oldUtcDateToPreserve, basePath);

            foreach (OrgIdAndRepIdCacheKey key in activity)
            {
                // This name is only used for the warning message. It is resolved outside the try,
                // so an exception here stops the whole pass.
                string organization = Organizations.GetOrganizationNameFromId(Organizations.GetIfConfigured(), key.mOrgId);

                try
                {
                    // Checked once per repository before any work, so a stop takes effect between
                    // repositories and returns without logging.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    Cleanup(key.mOrgId, organization, key.mRepId, oldUtcDateToPreserve);

                    // Activity files are deleted only up to one day before the data cutoff. For
                    // example, with a cutoff at day 10, activity from day 9 onward is kept. This
                    // step runs only if the data cleanup for that repository did not throw.
                    FileToUploadActivityStorage.DeleteActivityFilesOlderThan(
                        key.mOrgId,
                        key.mRepId,
                        oldUtcDateToPreserve.AddDays(-1),
                        basePath);
                }
                catch (Exception ex)
                {
                    mLog.WarnFormat(
                        "Failed to delete uploaded data for rep_{0}@{1}. Error:{2}{3}{4}",
                        key.mRepId,
                        organization,
                        ex.Message,
                        Environment.NewLine,
                        ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// The order matters. The upload records are first marked for deletion. Then the revision
        /// ids are checked again against the revisions that now exist, so ids that became real
        /// revisions are also kept. Only the remaining ids lose their file data and attribute
        /// realizations, and the records themselves are deleted in between. The revIdsToDelete list
        /// passed in is modified in place.
        /// </summary>
        internal static void SafeDeleteFileToUploadEntries(
            uint orgId,
            RepId repId,
            List<Guid> fileToUploadIdsToDelete,
            List<long> revIdsToDelete)
        {
            DataStoreFactory.Get().MarkFilesToUploadInfoAsToDelete(
                orgId, repId, fileToUploadIdsToDelete);

            var existingRevIds = DataQueryFactory.Get().GetExistingRevisions(orgId, repId, revIdsToDelete);
            revIdsToDelete.RemoveAll(x => existingRevIds.Contains(x));

            // If the revision already exists (if the changeset successfully deleted upto the revision step),
            // then it shouldn't be deleted here as it may create db corruption.
            if (revIdsToDelete.Count > 0)
                ObjectDataManager.RemoveFilesData(
                    orgId, repId, revIdsToDelete);

            DataStoreFactory.Get().DeleteFilesToUploadInfo(
                orgId, repId, fileToUploadIdsToDelete);

            // Remove attribute realizations such as labels for the revs that are not new revs
            DataStoreFactory.Get().RemoveAllAttributeRealizationsForObjectIds(orgId, repId, revIdsToDelete);
        }

        /// <summary>
        /// Missing repositories and repositories with no expired records are skipped quietly,
        /// before any logged call is opened.
        /// </summary>
        private static void Cleanup(
            uint orgId, string organization, RepId repId, DateTime utcDate)
        {
            if (!RepositoryQueryFactory.Get().RepositoryExistsByRepId(
                    orgId,
                    repId))
                return;

            List<FileToUploadInfo> filesToDelete =
                DataQueryFactory.Get().GetFilesToUploadInfoOlderThan(
                    orgId, repId, utcDate);

            if (filesToDelete.Count == 0)
                return;

            // Each expired upload record yields one candidate revision id, its NewRevisionId.
            List<long> revIdsToDelete =
                filesToDelete.Select(f => (long)f.NewRevisionId).ToList();

            var existingRevIds =
                DataQueryFactory.Get().GetExistingRevisions(
                    orgId, repId, revIdsToDelete);

            // Ids of revisions that already exist are dropped here, so only data for revisions
            // that were never created is handed on for removal.
            revIdsToDelete.RemoveAll(x => existingRevIds.Contains(x));

            DoCleanupData(
                orgId, repId, filesToDelete, revIdsToDelete);
        }

        /// <summary>
        /// Wraps the deletion in an internal call log entry named after the organization and
        /// repository. The entry is closed in the finally block with the elapsed milliseconds, even
        /// when the deletion throws.
        /// </summary>
        private static void DoCleanupData(
            uint orgId, RepId repId, List<FileToUploadInfo> filesToDelete, List<long> revIdsToDelete)
        {
            int tick = Environment.TickCount;

            PlasticMethodCall call =
                CallLog.StartInternalMethod(
                    $"AutoCleanupFileToUploadData-org:{orgId}-rep:{repId}");

            try
            {
                // Organization 0 skips setting an organization on the call.
                if (orgId != 0)
                    call.SetOrganization(
                        Organizations.GetOrganizationNameFromId(
                            Organizations.GetIfConfigured(), orgId),
                        orgId);

                call.SetRepId(repId);

                // Runs before any deletion, so the read-only mode check applies to this repository
                // before the records are touched.
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, repId, Guid.Empty, null,
                    (_) => { return repId.ToString(); });

                SafeDeleteFileToUploadEntries(
                    orgId, repId,
                    filesToDelete.Select(
                        f => f.Id).ToList(),
                    revIdsToDelete);
            }
            finally
            {
                int tock = Environment.TickCount - tick;

                CallLog.EndMethod(call, 0, 0, 0, 0, 0, tock, 0);
            }
        }
    }
}
