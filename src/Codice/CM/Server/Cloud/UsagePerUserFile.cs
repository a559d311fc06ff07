/*
 * Stores each organization's per-user usage in a binary file inside the organization's cloud
 * config folder, and can copy that file to a snapshot and read the snapshot back. Each method that
 * touches the live file resolves its path, acquires mLock for the organization, does its work, and
 * releases the lock in a finally block. An update reads the file, merges the partial usage into it
 * and writes it back, all under one hold of the lock. ReadOrganizationUsage turns a missing file
 * into an empty object, so the first update creates the file. Steps that take 100 ms or more are
 * logged at debug level.
 */
using System;
using System.IO;

using Codice.CM.Server.Usage;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.Cloud
{
    /// <summary>
    /// Keeps each organization's per-user activity in one binary file. Reads and writes follow the
    /// same per-organization lock rule as the per-repository file.
    /// </summary>
    internal static class UsagePerUserFile
    {
        /// <summary>
        /// A missing file is a no-op. The existence check and the delete share one hold of the
        /// lock, so an update cannot recreate the file between them.
        /// </summary>
        internal static void DeleteOrganizationUsage(uint orgId)
        {
            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                if (!File.Exists(filePath))
                    return;

                File.Delete(filePath);
            }
            finally { mLock.Release(orgId); }
        }

        /// <summary>
        /// The read, merge and write share one hold of the lock, so a concurrent update cannot read
        /// the file before this one has written it. If any step throws, the lock is still released
        /// and the exception reaches the caller without the timing being logged.
        /// </summary>
        internal static void UpdateOrganizationUsage(
            uint orgId, OrganizationPartialUsagePerUser partialUsage)
        {
            // The start time is taken before the lock is acquired, so the logged duration includes
            // time spent waiting for it.
            int startTimeInMs = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerUser usage = ReadOrganizationUsage(filePath);
                // The partial usage is merged into the stored usage before the whole object is
                // written back.
                AppendPartialUsage(partialUsage, usage);
                WriteOrganizationUsage(usage, filePath);
            }
            finally { mLock.Release(orgId); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return;
            mLog.DebugFormat("Update organization {0} usage per user in {1} ms",
                orgId, totalTimeInMs);
        }

        /// <summary>
        /// The lock is held only while the file is deserialized, so later updates do not change the
        /// object returned here. A missing file gives an empty object, not null.
        /// </summary>
        internal static OrganizationUsagePerUser GetOrganizationUsage(uint orgId)
        {
            int startTimeInMs = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            OrganizationUsagePerUser usage = null;
            mLock.Acquire(orgId);
            try
            {
                usage = ReadOrganizationUsage(filePath);
            }
            finally { mLock.Release(orgId); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return usage;

            mLog.DebugFormat("Get usage per user for organization {0} in {1} ms",
                orgId, totalTimeInMs);

            return usage;
        }

        /// <summary>
        /// Snapshot files are read without the lock, and a missing snapshot also yields an empty
        /// object.
        /// </summary>
        internal static OrganizationUsagePerUser GetOrganizationUsageFromSnapshot(
            string basePath, uint orgId)
        {
            return ReadOrganizationUsage(GetSnapshotFilePath(basePath, orgId));
        }

        /// <summary>
        /// Returns true when the snapshot already exists, when there is no source file, or when the
        /// copy succeeds. It returns false only after an error that leaves no snapshot file.
        /// </summary>
        internal static bool TryCreateSnapshot(string destinationBasePath, uint orgId)
        {
            string snapshotFile = null;
            try
            {
                snapshotFile = GetSnapshotFilePath(destinationBasePath, orgId);
                // This check runs before the lock is taken, so another caller may create the
                // snapshot before the copy below.
                if (File.Exists(snapshotFile))
                {
                    mLog.WarnFormat(
                        "File '{0}' already exists - won't overwrite",
                        snapshotFile);
                    return true;
                }

                string usageFile = GetFilePath(orgId);

                mLock.Acquire(orgId);
                try
                {
                    // Unlike the per-repository snapshot, a missing source file here returns
                    // success without creating a snapshot.
                    if (!File.Exists(usageFile))
                    {
                        // no errors - there simply aren't any logged events for this period
                        return true;
                    }

                    // The copy does not overwrite. If another caller created the snapshot after
                    // the earlier check, this call throws, and the catch block still returns true
                    // because the file now exists.
                    File.Copy(usageFile, snapshotFile, false);

                    mLog.InfoFormat(
                        "Created snapshot for user usage file from '{0}' to '{1}'",
                        usageFile, snapshotFile);
                    return true;
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat(
                        "There was an error creating snapshot for user usage " +
                        "file from '{0}' to '{1}': {2}",
                        usageFile, snapshotFile, e.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, e.StackTrace);

                    // A failed copy still counts as success if the snapshot file exists
                    // afterwards.
                    return File.Exists(snapshotFile);
                }
                finally { mLock.Release(orgId); }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "There was an error creating snapshot for user usage " +
                    "file for organization '{0}': {1}",
                    orgId, e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, e.StackTrace);

                // snapshotFile is still null if building the snapshot path threw.
                return !string.IsNullOrEmpty(snapshotFile) && File.Exists(snapshotFile);
            }
        }

        /// <summary>
        /// The merge is timed on its own, so a slow merge can be told apart from slow file reads
        /// and writes in the log.
        /// </summary>
        static void AppendPartialUsage(
            OrganizationPartialUsagePerUser partialUsage, OrganizationUsagePerUser usage)
        {
            int startTimeInMs = Environment.TickCount;

            UsagePerUserAppender.AppendPartialUsage(partialUsage, usage);

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return;
            mLog.DebugFormat("Append partial usage per user for organization {0} in {1} ms",
                partialUsage.OrganizationId, totalTimeInMs);
        }

        /// <summary>
        /// Callers that read the live file hold the lock. Snapshot reads call this without it.
        /// </summary>
        static OrganizationUsagePerUser ReadOrganizationUsage(string file)
        {
            int startTimeInMs = Environment.TickCount;

            if (!File.Exists(file))
            {
                mLog.DebugFormat(
                    "No usage per user found in file '{0}'",
                    file);
                // A missing file yields an empty usage object instead of an error.
                return new OrganizationUsagePerUser();
            }

            OrganizationUsagePerUser organizationUsage;

            // The whole file is loaded into one array, so memory use grows with the file size.
            byte[] serializedData = File.ReadAllBytes(file);
            // The stream is read-only and exposes its buffer, so the deserializer can use the
            // array directly without copying it.
            using (MemoryStream serializedDataStream =
                   new MemoryStream(serializedData, 0, serializedData.Length, false, true))
            {
                organizationUsage =
                    OrganizationUsagePerUserSerializer.Deserialize(serializedDataStream);
            }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return organizationUsage;

            mLog.DebugFormat("Read organization usage per user '{0}' in {1} ms",
                file, totalTimeInMs);

            return organizationUsage;
        }

        static void WriteOrganizationUsage(OrganizationUsagePerUser usage, string file)
        {
            int startTimeInMs = Environment.TickCount;
            // FileMode.Create truncates any existing file, so the object passed in must hold the
            // full usage. This is why an update merges into the object that was read rather than
            // writing only the partial usage. Disposing the writer flushes it before the stream
            // closes.
            using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    OrganizationUsagePerUserSerializer.Serialize(usage, writer);
                }
            }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return;
            mLog.DebugFormat("Write organization usage per user '{0}' in {1} ms",
                file, totalTimeInMs);
        }

        internal static string GetFilePath(uint orgId)
        {
            // The live file sits in the organization's folder, while snapshots go under a base
            // path that the caller supplies.
            return CloudConfigFolder.GetOrganizationFilePath(orgId, FILE_NAME);
        }

        static string GetSnapshotFilePath(string basePath, uint orgId)
        {
            // For orgId 42 this gives "org_42_userusage.dat" under basePath.
            return Path.Combine(basePath, string.Format(SNAPSHOT_FILE_NAME, orgId));
        }

        const string FILE_NAME = "userusage.dat";
        const string SNAPSHOT_FILE_NAME = "org_{0}_userusage.dat";

        /// <summary>
        /// This lock is built under a different name from the per-repository file's lock.
        /// </summary>
        static readonly ILockPerOrganization mLock = LockPerOrganization.Build("userusage");
        static readonly ILog mLog = LogManager.GetLogger("Cloud");
    }
}
