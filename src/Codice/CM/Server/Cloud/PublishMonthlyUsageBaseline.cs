/*
 * Snapshots each organization's storage and egress usage at the start of the month and sends it to
 * pub/sub, with callers running Read first and then Publish with the returned Snapshot. Read
 * resumes from a valid pending binary file if one exists. Otherwise it claims the month under the
 * activity lock and walks the billable organizations, writing one entry per organization and
 * project. The file's entry and organization counts are filled in only after the walk, so a file
 * cut short reads as zero entries and is discarded. Publish deletes the file only when every entry
 * was enqueued and flushed, and a null FilePath makes it do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.Server.Cloud
{
    /// <summary>
    /// The monthly usage baseline is the storage and egress usage of each organization and
    /// project on the first day of the month. The event time is always the beginning of the
    /// month.
    ///
    /// Everything is first written, in binary, to a pending file in the data cache. The file stays
    /// there until every entry is confirmed: if the server dies while publishing, the next run
    /// resumes from the file instead of reading all the usage files again. Organizations without
    /// usage are excluded in both cases, which avoids creating empty entries for the
    /// whole organization base.
    /// </summary>
    internal static class PublishMonthlyUsageBaseline
    {
        /// <summary>
        /// Collects the monthly usage baseline of every organization and writes it to the pending
        /// file. Returns null when there is nothing to read: the month was already claimed,
        /// a pending file is left without forcing, or reading failed.
        /// </summary>
        internal static Snapshot Read(
            DateTime utcNow,
            bool bForce,
            bool bDryRun,
            ILock activityLock,
            IGetBillableOrganizations getBillableOrganizations,
            Action<string> reportProgress)
        {
            // Any exception from resuming, claiming or reading is logged and turned into null, so
            // a failed read reaches the caller as a null Snapshot rather than as an exception.
            try
            {
                // Every run within a month maps to the same key: a run on the 17th at 15:42 UTC
                // gives the 1st at 00:00 UTC of that month. This key names the pending and month
                // files and becomes the event time.
                DateTime firstDayOfMonth = new DateTime(
                    utcNow.Year, utcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);

                // A valid pending file is returned as is only when forcing or dry-running; in
                // every other case TryResume returns null and the flow falls through to claiming
                // the month.
                Snapshot resumedSnapshot = TryResume(
                    firstDayOfMonth, bForce, bDryRun, reportProgress);

                if (resumedSnapshot != null)
                    return resumedSnapshot;

                // Without forcing, an existing month file ends the run here. This is also how an
                // unforced run with a leftover pending file returns null, since the run that wrote
                // that file had already written the month file.
                if (!TryClaimMonth(firstDayOfMonth, bForce, bDryRun, activityLock, reportProgress))
                    return null;

                // Dry runs only count organizations with usage and write no file, so the Snapshot
                // has no FilePath and Publish skips it.
                if (bDryRun)
                    return CountEveryOrganization(
                        firstDayOfMonth, getBillableOrganizations, reportProgress);

                return ReadEveryOrganization(
                    firstDayOfMonth, getBillableOrganizations, reportProgress);
            }
            catch (Exception ex)
            {
                LogError("reading", ex, reportProgress);
                return null;
            }
        }

        /// <summary>
        /// Publishes the pending file values to pub/sub. The pending file is deleted only once
        /// every entry was confirmed.
        /// </summary>
        internal static void Publish(
            Snapshot snapshot,
            PubSubConfig pubSubConfig,
            CancellationToken cancellationToken,
            Action<string> reportProgress)
        {
            // A null or empty path means there is nothing to send. Dry runs, resumed dry runs and
            // reads with zero entries all return such a Snapshot.
            if (string.IsNullOrEmpty(snapshot.FilePath))
                return;

            try
            {
                int iStart = Environment.TickCount;

                // publishedEntries counts entries read and enqueued, which can be fewer than
                // EntryCount when cancellation stops the loop; bEverythingSent also reflects every
                // enqueue and the flush.
                bool bEverythingSent = PublishEveryEntry(
                    snapshot, pubSubConfig, cancellationToken, out int publishedEntries);

                int iElapsedMs = Environment.TickCount - iStart;

                mLog.InfoFormat(
                    "Monthly usage baseline for {0:yyyy-MM}: published {1} entries out of {2} for {3} organizations in {4} ms. Everything sent: {5}",
                    snapshot.EventTime.UtcDateTime, publishedEntries,
                    snapshot.EntryCount, snapshot.OrganizationCount,
                    iElapsedMs, bEverythingSent);

                if (reportProgress != null)
                    reportProgress.Invoke(string.Format(
                        "Sent {0} entries for {1} organizations in {2} ms.",
                        publishedEntries, snapshot.OrganizationCount, iElapsedMs));

                // A failed enqueue, a failed flush or a cancellation keeps the whole file, and the
                // next forced run resends all of its entries, not only the missing ones.
                if (!bEverythingSent)
                {
                    KeepPendingFileForRecovery(snapshot, reportProgress);
                    return;
                }

                // Deleting the file last marks the month as done: later runs then find only the
                // month file.
                TryDeletePendingFile(snapshot.FilePath);
            }
            catch (Exception ex)
            {
                // Exceptions keep the file too, so the values survive a publish that throws
                // partway.
                LogError("publishing", ex, reportProgress);
                KeepPendingFileForRecovery(snapshot, reportProgress);
            }
        }

        /// <summary>
        /// Only logs where the unsent values are and how to resend them; it changes no file.
        /// </summary>
        static void KeepPendingFileForRecovery(Snapshot snapshot, Action<string> reportProgress)
        {
            mLog.ErrorFormat(
                "The monthly usage baseline for {0:yyyy-MM} was not fully sent. The values are kept in '{1}'. Run 'monthly-usage-baseline --execute' to send them: it resumes from that file instead of reading the usage files again.",
                snapshot.EventTime.UtcDateTime, snapshot.FilePath);

            if (reportProgress != null)
                reportProgress.Invoke(string.Format(
                    "  **Not everything was sent.** The values are kept in '{0}'. Run this command again to resume from it.",
                    snapshot.FilePath));
        }

        /// <summary>
        /// Decides whether this month's pending file can be reused. It returns a Snapshot pointing
        /// at the file only when forcing, and dry runs get a count-only Snapshot with no path. A
        /// missing, short, foreign-format or zero-entry file yields null, and the last three are
        /// also discarded, meaning deleted unless this is a dry run. A valid file without forcing
        /// also yields null.
        /// </summary>
        static Snapshot TryResume(
            DateTime firstDayOfMonth,
            bool bForce,
            bool bDryRun,
            Action<string> reportProgress)
        {
            string pendingFile = CloudConfigFolder.GetMonthlyUsageBaselinePendingFilePathForDate(
                firstDayOfMonth, false);

            if (!File.Exists(pendingFile))
                return null;

            int iOrganizationEntries;
            int iOrganizationCount;

            using (FileStream fileStream = new FileStream(
                       pendingFile, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    // Fewer than 12 bytes cannot hold the format marker and both counts, so the
                    // header was never completed.
                    if (fileStream.Length < HEADER_SIZE)
                        return DiscardIncompletePendingFile(
                            pendingFile, bDryRun, reportProgress);

                    // Any other first Int32 means the entries cannot be assumed to follow the
                    // layout WriteEntry produces.
                    if (reader.ReadInt32() != PENDING_FILE_FORMAT)
                        return DiscardUnreadablePendingFile(
                            pendingFile, bDryRun, reportProgress);

                    // Read in the order ReadEveryOrganization patches them at offset 4: entries
                    // first, then organizations.
                    iOrganizationEntries = reader.ReadInt32();
                    iOrganizationCount = reader.ReadInt32();
                }
            }

            // The counts stay zero until the organization walk finishes, so zero means the writing
            // run stopped before completing; negative values are rejected the same way.
            if (iOrganizationEntries <= 0)
                return DiscardIncompletePendingFile(pendingFile, bDryRun, reportProgress);

            // A dry run only reports the leftover file and returns counts with a null path, so
            // neither this file nor the usage files are touched.
            if (bDryRun)
            {
                if (reportProgress != null)
                    reportProgress.Invoke(string.Format(
                        "A previous pass left {0} entries for {1} organizations unsent in '{2}'. Running with --execute resumes from it.",
                        iOrganizationEntries, iOrganizationCount, pendingFile));

                return new Snapshot(firstDayOfMonth, null, iOrganizationCount, 0);
            }

            // Without forcing, the file is left in place; Read then reaches TryClaimMonth, which
            // stops on the month file already written.
            if (!bForce)
                return null;

            mLog.InfoFormat(
                "Resuming the monthly usage baseline for {0:yyyy-MM} from '{1}': {2} entries for {3} organizations",
                firstDayOfMonth, pendingFile,
                iOrganizationEntries, iOrganizationCount);

            if (reportProgress != null)
                reportProgress.Invoke(string.Format(
                    "Resuming from '{0}': {1} entries for {2} organizations.",
                    pendingFile, iOrganizationEntries, iOrganizationCount));

            // The header's entry count becomes the exact number of entries PublishEveryEntry reads
            // back.
            return new Snapshot(
                firstDayOfMonth, pendingFile, iOrganizationCount, iOrganizationEntries);
        }

        static Snapshot DiscardIncompletePendingFile(
            string pendingFile,
            bool bDryRun,
            Action<string> reportProgress)
        {
            return DiscardPendingFile(
                pendingFile, "incomplete", bDryRun, reportProgress);
        }

        static Snapshot DiscardUnreadablePendingFile(
            string pendingFile,
            bool bDryRun,
            Action<string> reportProgress)
        {
            return DiscardPendingFile(
                pendingFile, "in a format this server no longer reads", bDryRun, reportProgress);
        }

        /// <summary>
        /// Always returns null, so the caller falls back to claiming and reading the month afresh.
        /// </summary>
        static Snapshot DiscardPendingFile(
            string pendingFile,
            string reason,
            bool bDryRun,
            Action<string> reportProgress)
        {
            mLog.WarnFormat(
                "The monthly usage baseline file '{0}' is {1}, so the values are read again.",
                pendingFile, reason);

            if (reportProgress != null)
                reportProgress.Invoke(string.Format(
                    "The leftover file '{0}' is {1}, so it is discarded.",
                    pendingFile, reason));

            if (!bDryRun)
                TryDeletePendingFile(pendingFile);

            return null;
        }

        /// <summary>
        /// Returns true when this run may read the month. The existence check and the write of the
        /// month file both happen while activityLock is held, so two runs sharing that lock cannot
        /// both see the month as unclaimed.
        /// </summary>
        static bool TryClaimMonth(
            DateTime firstDayOfMonth,
            bool bForce,
            bool bDryRun,
            ILock activityLock,
            Action<string> reportProgress)
        {
            string monthFile = CloudConfigFolder.GetMonthlyUsageBaselineFilePathForDate(
                firstDayOfMonth, true);

            activityLock.Acquire();

            try
            {
                // Forcing skips this check and rewrites the file, so a forced run goes on unless
                // the write throws.
                if (!bForce && File.Exists(monthFile))
                {
                    mLog.InfoFormat(
                        "Monthly usage baseline for {0:yyyy-MM} was already sent", firstDayOfMonth);

                    if (reportProgress != null)
                        reportProgress.Invoke(string.Format(
                            "The monthly usage baseline for {0:yyyy-MM} was already sent.",
                            firstDayOfMonth));

                    return false;
                }

                // The file holds the claim time in round-trip "o" format. Dry runs never write it,
                // so they do not use up the month.
                if (!bDryRun)
                    File.WriteAllText(monthFile, DateTime.UtcNow.ToString("o"));

                return true;
            }
            finally
            {
                activityLock.Release();
            }
        }

        /// <summary>
        /// FileMode.Create replaces any earlier pending file. The method returns a Snapshot with
        /// the counts, or one with a null path when no entry was written.
        /// </summary>
        static Snapshot ReadEveryOrganization(
            DateTime firstDayOfMonth,
            IGetBillableOrganizations getBillableOrganizations,
            Action<string> reportProgress)
        {
            int iStart = Environment.TickCount;

            List<BillableOrganization> billableOrganizations =
                getBillableOrganizations.GetBillableOrganizations();

            if (reportProgress != null)
                reportProgress.Invoke(string.Format(
                    "Reading the monthly usage baseline of {0} organizations with a Unity organization id. Event time: {1:yyyy-MM-ddTHH:mm:ss.fffZ}.",
                    billableOrganizations.Count, firstDayOfMonth));

            string pendingFile = CloudConfigFolder.GetMonthlyUsageBaselinePendingFilePathForDate(
                firstDayOfMonth, true);

            int examinedOrgs = 0;
            int readOrgs = 0;
            int entryCount = 0;

            using (FileStream fileStream = new FileStream(
                       pendingFile, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(fileStream))
                {
                    // Three Int32 header values make the 12 bytes of HEADER_SIZE; the two zeros
                    // are placeholders patched after the loop.
                    writer.Write(PENDING_FILE_FORMAT);
                    writer.Write(0); // entries, added once the organization walk is done
                    writer.Write(0); // organization count, added once the organization walk is done

                    foreach (BillableOrganization billableOrganization in billableOrganizations)
                    {
                        examinedOrgs++;

                        // Checked before the usage test, so the progress count includes
                        // organizations that are skipped.
                        ReportProgressForBlockIfNecessary(reportProgress, examinedOrgs, readOrgs);

                        // Organizations without usage write nothing and are not counted in
                        // readOrgs.
                        if (!UsagePerRepositoryFile.HasOrganizationUsage(billableOrganization.OrgId))
                            continue;

                        // Remembered so a failed organization can be cut off without touching the
                        // entries of earlier ones.
                        long organizationStart = fileStream.Position;

                        int written = WriteOrganization(billableOrganization, writer);

                        // Zero written means reading that organization failed. Entries it wrote
                        // before failing are cut off, so the publisher, which reads by count,
                        // only sees the counted entries.
                        if (written == 0)
                        {
                            // Flushing makes the stream hold every byte written so far. SetLength
                            // then truncates back to this organization's start and moves the
                            // position there, so the next organization overwrites from that point.
                            writer.Flush();
                            fileStream.SetLength(organizationStart);
                            continue;
                        }

                        // Counts cover only what remains after any truncation, so the header
                        // matches the entries in the file exactly.
                        readOrgs++;
                        entryCount += written;
                    }

                    // Offset 4 skips the format marker, and entryCount then readOrgs land where
                    // TryResume reads them.
                    writer.Seek(4, SeekOrigin.Begin);
                    writer.Write(entryCount);
                    writer.Write(readOrgs);
                }
            }

            int iElapsedMs = Environment.TickCount - iStart;

            mLog.InfoFormat(
                "Monthly usage baseline for {0:yyyy-MM}: read {1} entries for {2} organizations out of {3} examined in {4} ms",
                firstDayOfMonth, entryCount, readOrgs, examinedOrgs, iElapsedMs);

            if (reportProgress != null)
                reportProgress.Invoke(string.Format(
                    "Read {0} entries for {1} organizations out of {2} examined in {3} ms.",
                    entryCount, readOrgs, examinedOrgs, iElapsedMs));

            // With no entries the file would hold only a header, so it is deleted and a path-less
            // Snapshot tells Publish there is nothing to send; the month stays claimed.
            if (entryCount == 0)
            {
                TryDeletePendingFile(pendingFile);
                return new Snapshot(firstDayOfMonth, null, 0, 0);
            }

            return new Snapshot(firstDayOfMonth, pendingFile, readOrgs, entryCount);
        }

        /// <summary>
        /// Applies the same usage test as ReadEveryOrganization but reads no usage and writes no
        /// file.
        /// </summary>
        static Snapshot CountEveryOrganization(
            DateTime firstDayOfMonth,
            IGetBillableOrganizations getBillableOrganizations,
            Action<string> reportProgress)
        {
            List<BillableOrganization> billableOrganizations =
                getBillableOrganizations.GetBillableOrganizations();

            int examinedOrgs = 0;
            int readOrgs = 0;

            foreach (BillableOrganization billableOrganization in billableOrganizations)
            {
                examinedOrgs++;

                if (UsagePerRepositoryFile.HasOrganizationUsage(billableOrganization.OrgId))
                    readOrgs++;
            }

            if (reportProgress != null)
                reportProgress.Invoke(string.Format(
                    "Would send the monthly usage baseline of {0} organizations out of {1} with a Unity organization id. Event time: {2:yyyy-MM-ddTHH:mm:ss.fffZ}.",
                    readOrgs, examinedOrgs, firstDayOfMonth));

            return new Snapshot(firstDayOfMonth, null, readOrgs, 0);
        }

        /// <summary>
        /// Writes one entry for the organization, using Guid.Empty as project id with the
        /// no-project update merged in, then one entry per other project. It returns the number of
        /// entries written, at least 1 on success. Any exception gives 0, which tells the caller to
        /// truncate the partial output.
        /// </summary>
        static int WriteOrganization(
            BillableOrganization billableOrganization,
            BinaryWriter writer)
        {
            try
            {
                Codice.CM.Server.Usage.OrganizationUsagePerRepository orgUsage = UsagePerRepositoryFile.GetOrganizationUsage(
                    billableOrganization.OrgId);

                OrganizationUsageUpdateResult orgUsageUpdate = OrganizationUsageUpdateResult.Build(
                    orgUsage, orgUsage, billableOrganization.Type == Organizations.Type.unity);

                UsageUpdate orgUpdate = MeteredBillingPublisher.MergeOrgWithNoProjectUpdate(
                    orgUsageUpdate.OrganizationUsageUpdate, orgUsageUpdate.ProjectUsageUpdates);

                WriteEntry(
                    writer, billableOrganization.OrgId, billableOrganization.UnityOrgId,
                    Guid.Empty, orgUpdate);

                // The organization entry just written counts as the first.
                int written = 1;

                foreach (KeyValuePair<Guid, UsageUpdate> projectUsageUpdate
                    in orgUsageUpdate.ProjectUsageUpdates)
                {
                    // The organization-plus-no-project update was merged into the organization
                    // entry above: writing it again for the no-project id would publish the
                    // organization usage twice under that id.
                    if (Guid.Empty.Equals(projectUsageUpdate.Key))
                        continue;

                    WriteEntry(
                        writer, billableOrganization.OrgId, billableOrganization.UnityOrgId,
                        projectUsageUpdate.Key, projectUsageUpdate.Value);

                    written++;
                }

                return written;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error reading the monthly usage baseline of organization {0}. Error:{1}{2}{3}",
                    billableOrganization.OrgId, ex.Message, Environment.NewLine,
                    ex.StackTrace);

                // Zero can signal failure because a successful call always writes the organization
                // entry first.
                return 0;
            }
        }

        /// <summary>
        /// Reads EntryCount entries after the header and enqueues each one as a baseline message
        /// stamped with the snapshot's event time. It returns true only if no cancellation happened
        /// and every enqueue and the final flush succeeded. A failed enqueue does not stop the
        /// remaining entries.
        /// </summary>
        static bool PublishEveryEntry(
            Snapshot snapshot,
            PubSubConfig pubSubConfig,
            CancellationToken cancellationToken,
            out int publishedEntries)
        {
            MeteredBillingPublisher publisher = new MeteredBillingPublisher(
                pubSubConfig, snapshot.EventTime);

            publishedEntries = 0;

            bool bPublishedSuccessfully = true;
            uint currentOrgId = 0;
            // A separate flag is needed because 0 is a valid uint id and would otherwise match the
            // initial currentOrgId, skipping the first lookup.
            bool bHasCurrentOrgId = false;
            long orgNumber = 0;

            using (FileStream fileStream = new FileStream(
                       snapshot.FilePath, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(fileStream))
                {
                    // Entries vary in length because of the string, so the header count, not the
                    // file length, decides when reading stops.
                    fileStream.Seek(HEADER_SIZE, SeekOrigin.Begin);

                    while (publishedEntries < snapshot.EntryCount)
                    {
                        // Cancellation returns false before flushing, and Publish then keeps the
                        // file for a later resend.
                        if (cancellationToken.IsCancellationRequested)
                            return false;

                        // Read in the order WriteEntry writes: org id, length-prefixed string, 16
                        // Guid bytes, storage bytes, egress bytes.
                        uint orgId = reader.ReadUInt32();
                        string unityOrgId = reader.ReadString();
                        Guid projectId = new Guid(reader.ReadBytes(GUID_SIZE));
                        ulong storageBytes = reader.ReadUInt64();
                        ulong egressBytes = reader.ReadUInt64();

                        // Counted once read, before the enqueue result is known.
                        publishedEntries++;

                        // The pending values are grouped by organization when they are written:
                        // keeping the organization number avoids looking it up for every entry.
                        if (!bHasCurrentOrgId || orgId != currentOrgId)
                        {
                            currentOrgId = orgId;
                            bHasCurrentOrgId = true;
                            orgNumber = SubmitNumberFile.GetOrZero(orgId);
                        }

                        // Only storage and egress are kept in the file, so the second and fourth
                        // UsageUpdate arguments are passed as zero.
                        bPublishedSuccessfully &= publisher.EnqueueUsageBaselineMessages(
                            unityOrgId,
                            orgNumber,
                            projectId,
                            new UsageUpdate(storageBytes, 0, egressBytes, 0));
                    }
                }
            }

            // The flush result is folded in too, so a failed flush also keeps the pending file.
            bPublishedSuccessfully &= publisher.FlushMessages();
            return bPublishedSuccessfully;
        }

        /// <summary>
        /// Entry layout: uint org id, then the UnityOrgId string with BinaryWriter's length prefix
        /// (a null string throws, which WriteOrganization turns into 0), then the 16 Guid bytes,
        /// then storage and egress, which PublishEveryEntry reads back as UInt64 in this order.
        /// </summary>
        static void WriteEntry(
            BinaryWriter writer,
            uint orgId,
            string unityOrgId,
            Guid projectId,
            UsageUpdate update)
        {
            writer.Write(orgId);
            writer.Write(unityOrgId);
            writer.Write(projectId.ToByteArray());
            writer.Write(update.StorageBytes);
            writer.Write(update.EgressBytes);
        }

        /// <summary>
        /// Failures are only logged; a file left behind is looked at again by TryResume on a later
        /// run.
        /// </summary>
        static void TryDeletePendingFile(string pendingFile)
        {
            try
            {
                if (File.Exists(pendingFile))
                    File.Delete(pendingFile);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Pending monthly usage baseline file '{0}' cannot be deleted. Error:{1}",
                    pendingFile, ex.Message);
            }
        }

        static void ReportProgressForBlockIfNecessary(
            Action<string> reportProgress,
            int examinedOrgs,
            int readOrgs)
        {
            // With a block of 25000, reports come at 25000, 50000 and so on; readOrgs shown does
            // not include the organization just counted as examined.
            if (examinedOrgs % BLOCK_SIZE_TO_REPORT_PROGRESS != 0)
                return;

            if (reportProgress != null)
                reportProgress.Invoke(
                    string.Format("{0} organizations examined, {1} read...",
                        examinedOrgs, readOrgs));
        }

        /// <summary>
        /// phase fills the message, as in "Error reading the monthly usage baseline". The stack
        /// trace goes only to the log, while the progress callback gets just the message.
        /// </summary>
        static void LogError(string phase, Exception ex, Action<string> reportProgress)
        {
            mLog.ErrorFormat(
                "Error {0} the monthly usage baseline. Error:{1}{2}{3}",
                phase, ex.Message, Environment.NewLine, ex.StackTrace);

            if (reportProgress != null)
                reportProgress.Invoke("Error: " + ex.Message);
        }

        /// <summary>
        /// Hands Read's result to Publish: a null FilePath means nothing to publish, and EntryCount
        /// is how many entries Publish reads from the file.
        /// </summary>
        internal class Snapshot
        {
            internal readonly DateTimeOffset EventTime;
            internal readonly string FilePath;
            internal readonly int OrganizationCount;
            internal readonly int EntryCount;

            internal Snapshot(
                DateTime firstDayOfMonth,
                string filePath,
                int organizationCount,
                int entryCount)
            {
                // firstDayOfMonth is always built with DateTimeKind.Utc, which a zero offset
                // accepts.
                EventTime = new DateTimeOffset(firstDayOfMonth, TimeSpan.Zero);
                FilePath = filePath;
                OrganizationCount = organizationCount;
                EntryCount = entryCount;
            }
        }

        /// <summary>
        /// Guid.ToByteArray yields 16 bytes, read back with ReadBytes.
        /// </summary>
        const int GUID_SIZE = 16;
        /// <summary>
        /// Written first in every pending file; TryResume discards files starting with any other
        /// value.
        /// </summary>
        const int PENDING_FILE_FORMAT = -2;
        /// <summary>
        /// Three 4-byte Int32 values: format, entry count, organization count.
        /// </summary>
        const int HEADER_SIZE = 12;
        const int BLOCK_SIZE_TO_REPORT_PROGRESS = 25000;

        static readonly ILog mLog = LogManager.GetLogger("Usage");
    }
}
