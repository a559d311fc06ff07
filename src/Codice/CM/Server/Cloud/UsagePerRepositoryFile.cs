/*
 * Stores each organization's usage per repository as one binary file in that organization's cloud
 * config folder. Every read-modify-write runs under a lock keyed by organization id. Mutating
 * methods resolve the path, take the lock, load the whole object with ReadOrganizationUsage,
 * change it through UsagePerRepositoryAppender and rewrite it with WriteOrganizationUsage, then
 * release the lock in a finally block. ReadOrganizationUsage and WriteOrganizationUsage take no
 * lock themselves, so callers must hold it. Operations lasting 100 ms or more log their duration
 * at debug level. Snapshots copy the file to another base path under the same lock and can be read
 * back later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server.Usage;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.Cloud
{
    public static class UsagePerRepositoryFile
    {
        internal const string USAGE_FILE_NAME = "usage.dat";
        /// <summary>
        /// The {0} placeholder takes the organization id, so organization 42 gets
        /// "org_42_usage.dat".
        /// </summary>
        private const string SNAPSHOT_FILE_NAME = "org_{0}_usage.dat";

        /// <summary>
        /// Reading, changing and writing all happen inside one locked section. Without this, two
        /// concurrent updates for the same organization could each read the old file, and one write
        /// would overwrite the other.
        /// </summary>
        public static void RemoveOrganizationRepositoryUsage(uint orgId, RepId repId)
        {
            // The elapsed time computed from TickCount is only used to decide whether to log.
            int startTimeInMs = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            // The lock is per organization, so updates for different organizations do not wait on
            // each other.
            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository usage = ReadOrganizationUsage(filePath);
                UsagePerRepositoryAppender.RemoveRepositoryUsage(repId, usage);
                WriteOrganizationUsage(usage, filePath);
            }
            finally { mLock.Release(orgId); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            // Fast operations return silently, and only those taking at least 100 ms are logged.
            if (totalTimeInMs < 100)
                return;
            mLog.DebugFormat("Delete repository {0} usage from organization {1} usage in {2} ms",
                repId, orgId, totalTimeInMs);
        }

        public static void AddOrganizationRepositoryUsage(
            uint orgId, RepId repId, RepositoryType type, Guid projectId)
        {
            int startTimeInMs = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository usage = ReadOrganizationUsage(filePath);
                UsagePerRepositoryAppender.AddRepositoryUsage(repId, type, usage, projectId);
                WriteOrganizationUsage(usage, filePath);
            }
            finally { mLock.Release(orgId); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return;
            mLog.DebugFormat("Add repository {0} usage from organization {1} usage in {2} ms",
                repId, orgId, totalTimeInMs);
        }

        /// <summary>
        /// The method returns the repository ids that the appender reports as removed. With bDryRun
        /// the removal is applied only to the in-memory copy and the file is left untouched, so the
        /// list is a preview.
        /// </summary>
        public static List<RepId> RemoveOrganizationRepositoryUsageNotInList(
            uint orgId, List<RepId> repIdsToKeep, bool bDryRun)
        {
            int startTimeInMs = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            List<RepId> removedRepIds = null;

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository usage = ReadOrganizationUsage(filePath);
                removedRepIds = UsagePerRepositoryAppender.RemoveRepositoryUsagesNotInList(
                    repIdsToKeep, usage);

                // Skipping the write is what makes a dry run have no lasting effect.
                if (!bDryRun)
                    WriteOrganizationUsage(usage, filePath);
            }
            finally { mLock.Release(orgId); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs >= 100)
            {
                mLog.DebugFormat(
                    "Remove unreferenced repositories {0} usage from organization {1} usage in {2} ms",
                    bDryRun ? "List" : "Delete", orgId, totalTimeInMs);
            }

            return removedRepIds;
        }

        /// <summary>
        /// The delete runs under the lock so it does not interleave with a write in progress. A
        /// missing file makes the call a no-op, and the early return still releases the lock
        /// through finally.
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
        /// This variant applies no overrides. It calculates a before/after result only when
        /// shouldCalculateResult is set.
        /// </summary>
        internal static OrganizationUsageUpdateResult UpdateOrganizationUsage(
            uint orgId,
            bool shouldCalculateResult,
            OrganizationDbSize orgDbSize,
            OrganizationPartialUsagePerRepository partialUsage)
        {
            return DoUpdateOrganizationUsage(
                orgId, shouldCalculateResult, orgDbSize, partialUsage, null);
        }

        /// <summary>
        /// Only the partial usage and the overrides are applied here; no database size is added and
        /// no result is built.
        /// </summary>
        public static void UpdateOrganizationUsageWithOverrides(
            uint orgId,
            OrganizationPartialUsagePerRepository partialUsage,
            Dictionary<RepId, RespositoryUsageOverrides> overridesMap)
        {
            DoUpdateOrganizationUsage(orgId, false, null, partialUsage, overridesMap);
        }

        /// <summary>
        /// The summary is calculated while the lock is held, so it reflects a single consistent
        /// file state. A missing file yields the summary of an empty usage object.
        /// </summary>
        internal static OrganizationUsageSummary GetOrganizationSummary(uint orgId)
        {
            int startTimeInMs = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            OrganizationUsageSummary summary = null;

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository usage = ReadOrganizationUsage(filePath);
                summary = UsagePerRepositoryAppender.CalculateOrganizationSummary(usage);
            }
            finally { mLock.Release(orgId); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return summary;

            mLog.DebugFormat("Get summary for organization {0} in {1} ms",
                orgId, totalTimeInMs);

            return summary;
        }

        /// <summary>
        /// The lock is released once the object is read, so the returned object is a detached copy
        /// that later file updates do not change.
        /// </summary>
        internal static OrganizationUsagePerRepository GetOrganizationUsage(uint orgId)
        {
            int startTimeInMs = Environment.TickCount;
            
            string filePath = GetFilePath(orgId);

            OrganizationUsagePerRepository usage = null;

            mLock.Acquire(orgId);
            try
            {
                usage = ReadOrganizationUsage(filePath);
            }
            finally { mLock.Release(orgId); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return usage;

            mLog.DebugFormat("Get usage per repository for organization {0} in {1} ms",
                orgId, totalTimeInMs);

            return usage;
        }

        /// <summary>
        /// The method scans the entries in order and returns the first one matching repId whose
        /// status is Active. Entries with that id and another status are skipped. For example, if
        /// an inactive entry for repository 5 comes before an active one, the active one is
        /// returned. It returns null when no entry matches.
        /// </summary>
        internal static RepositoryUsage? GetActiveRepositoryUsage(uint orgId, RepId repId)
        {
            OrganizationUsagePerRepository usage = GetOrganizationUsage(orgId);

            foreach (RepositoryUsage repositoryUsage in usage.RepositoryUsages)
            {
                if (!repositoryUsage.RepId.Equals(repId))
                    continue;

                if (repositoryUsage.Status != (byte)RepositoryUsageStatus.Active)
                    continue;

                return repositoryUsage;
            }

            return null;
        }

        /// <summary>
        /// The snapshot is read directly, without taking the organization lock.
        /// </summary>
        internal static OrganizationUsagePerRepository GetOrganizationUsageFromSnapshot(
            string basePath, uint orgId)
        {
            return ReadOrganizationUsage(GetSnapshotFilePath(basePath, orgId));
        }

        /// <summary>
        /// freedSpace is in bytes. The log shows it in KB with integer division, so 1,048,576 bytes
        /// prints as 1024.
        /// </summary>
        internal static void RemoveOrganizationDataUsage(uint orgId, RepId repId, ulong freedSpace)
        {
            int startTimeInMs = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);
            try
            {
                OrganizationUsagePerRepository usage = ReadOrganizationUsage(filePath);
                UsagePerRepositoryAppender.FreeRepositorySize(repId, usage, freedSpace);
                WriteOrganizationUsage(usage, filePath);
            }
            finally { mLock.Release(orgId); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return;

            mLog.DebugFormat("Remove organization {0} data usage for repository {1}: {2} KB in {3} ms",
                orgId, repId, freedSpace/1024, totalTimeInMs);
        }

        /// <summary>
        /// The method only checks whether the file exists and takes no lock, so the answer can be
        /// outdated by the time the caller acts on it.
        /// </summary>
        internal static bool HasOrganizationUsage(uint orgId)
        {
            return File.Exists(Path.Combine(
                CloudConfigFolder.GetCloudConfigFolderForOrganization(orgId), USAGE_FILE_NAME));
        }

        /// <summary>
        /// The method returns false when there is no file. Otherwise the comparison is inclusive,
        /// so a write at exactly utcDate counts as a change.
        /// </summary>
        internal static bool HasChangedSince(uint orgId, DateTime utcDate)
        {
            FileInfo usageFileInfo = new FileInfo(GetFilePath(orgId));
            if (!usageFileInfo.Exists)
                return false;

            return usageFileInfo.LastWriteTimeUtc >= utcDate;
        }

        /// <summary>
        /// Changes are applied in a fixed order: partial usage, then overrides, then database size,
        /// and each step is skipped when its argument is null. Clones are made only when a result
        /// is requested. Otherwise empty placeholders avoid copying the whole object twice.
        /// </summary>
        static OrganizationUsageUpdateResult DoUpdateOrganizationUsage(
            uint orgId,
            bool shouldCalculateResult,
            OrganizationDbSize orgDbSize,
            OrganizationPartialUsagePerRepository partialUsage,
            Dictionary<RepId, RespositoryUsageOverrides> overrides)
        {
            int startTimeInMs = Environment.TickCount;

            string filePath = GetFilePath(orgId);

            // The Unity check runs before the lock is taken, so it does not lengthen the time the
            // lock is held.
            bool isUnity = Organizations.IsUnity(orgId);

            mLock.Acquire(orgId);

            try
            {
                OrganizationUsagePerRepository usage = ReadOrganizationUsage(filePath);
                // This clone must be taken before any appender call changes usage, because the
                // result compares it with the state after the update.
                OrganizationUsagePerRepository beforeUpdateUsage =
                    shouldCalculateResult ? usage.Clone() :
                        new OrganizationUsagePerRepository();

                if (partialUsage != null)
                {
                    UsagePerRepositoryAppender.AppendPartialUsage(partialUsage, usage);
                }

                if (overrides != null)
                {
                    UsagePerRepositoryAppender.ApplyOverrides(overrides, usage);
                }

                if (orgDbSize != null)
                {
                    UsagePerRepositoryAppender.AppendDbSize(orgDbSize, usage);
                }

                OrganizationUsagePerRepository afterUpdateUsage =
                    shouldCalculateResult ? usage.Clone() :
                        new OrganizationUsagePerRepository();

                WriteOrganizationUsage(usage, filePath);

                // When no result was requested, BuildEmpty is returned even though the file was
                // still rewritten.
                return shouldCalculateResult ?
                    OrganizationUsageUpdateResult.Build(
                        beforeUpdateUsage, afterUpdateUsage, isUnity) :
                    OrganizationUsageUpdateResult.BuildEmpty();
            }
            finally
            {
                mLock.Release(orgId);

                // The duration is logged in finally, so slow updates that throw are logged too.
                int totalTimeInMs = Environment.TickCount - startTimeInMs;
                if (totalTimeInMs >= 100)
                {
                    mLog.DebugFormat("Update organization {0} usage per repository in {1} ms",
                        orgId, totalTimeInMs);
                }
            }
        }

        /// <summary>
        /// A missing file produces a new empty object instead of an error, so callers treat the
        /// organization as having no usage yet.
        /// </summary>
        internal static OrganizationUsagePerRepository ReadOrganizationUsage(string file)
        {
            int startTimeInMs = Environment.TickCount;

            if (!File.Exists(file))
            {
                mLog.DebugFormat(
                    "No usage per repository found for organization in file '{0}'",
                    file);
                return new OrganizationUsagePerRepository();
            }

            OrganizationUsagePerRepository organizationUsage;
            byte[] serializedUsage = null;
            try
            {
                int readLength;
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    readLength = (int)stream.Length;
                    // The buffer comes from a shared pool and is returned in finally, even if
                    // reading or deserializing throws.
                    serializedUsage = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(readLength);
                    // readLength is replaced by the count that Read reports. Deserialize gets that
                    // count, so only the bytes actually read are parsed, not the whole pooled
                    // buffer.
                    readLength = stream.Read(serializedUsage, 0, readLength);
                }
                organizationUsage = OrganizationUsagePerRepositorySerializer.Deserialize(
                    serializedUsage, readLength);
            }
            finally { FlexibleBufferPool.Shared.ReturnBuffer(serializedUsage); }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return organizationUsage;

            mLog.DebugFormat("Read organization usage per repository '{0}' in {1} ms",
                file, totalTimeInMs);

            return organizationUsage;
        }

        /// <summary>
        /// FileMode.Create creates the file or truncates an existing one, so the whole object is
        /// rewritten each time. The caller must hold the organization lock.
        /// </summary>
        internal static void WriteOrganizationUsage(OrganizationUsagePerRepository usage, string file)
        {
            int startTimeInMs = Environment.TickCount;

            using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    OrganizationUsagePerRepositorySerializer.Serialize(usage, writer);
                }
            }

            int totalTimeInMs = Environment.TickCount - startTimeInMs;
            if (totalTimeInMs < 100)
                return;

            mLog.DebugFormat("Write organization usage per repository '{0}' in {1} ms",
                file, totalTimeInMs);
        }

        /// <summary>
        /// The method returns true whenever a snapshot file exists when it finishes. An existing
        /// snapshot is kept as it is and is never overwritten. The copy runs under the organization
        /// lock so it does not capture a half-written usage file.
        /// </summary>
        internal static bool TryCreateSnapshot(string destinationBasePath, uint orgId)
        {
            string snapshotFile = null;
            try
            {
                snapshotFile = GetSnapshotFilePath(destinationBasePath, orgId);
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
                    File.Copy(usageFile, snapshotFile, false);

                    mLog.InfoFormat(
                        "Created snapshot for usage per repository file from '{0}' to '{1}'",
                        usageFile, snapshotFile);
                    return true;
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat(
                        "There was an error creating snapshot for usage " +
                        "per repository file from '{0}' to '{1}': {2}",
                        usageFile, snapshotFile, e.Message);
                    mLog.DebugFormat("StackTrace:{0}{1}",
                        Environment.NewLine, e.StackTrace);

                    // Even after a failed copy the result depends on the destination. For example,
                    // if the snapshot appeared between the existence check and the copy, the
                    // non-overwriting copy throws but this still returns true.
                    return File.Exists(snapshotFile);
                }
                finally { mLock.Release(orgId); }
            }
            catch (Exception e)
            {
                mLog.ErrorFormat(
                    "There was an error creating snapshot for usage per repository " +
                    "file for organization '{0}': {1}",
                    orgId, e.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, e.StackTrace);

                return !string.IsNullOrEmpty(snapshotFile) && File.Exists(snapshotFile);
            }
        }

        /// <summary>
        /// The callback gets the current usage while the lock is held. If it returns null, nothing
        /// is written, which lets it cancel the update. Otherwise its return value replaces the
        /// file contents.
        /// </summary>
        internal static void SafeUpdateOrganizationUsage(
            uint orgId,
            Func<OrganizationUsagePerRepository, OrganizationUsagePerRepository> updateFunc)
        {
            string filePath = GetFilePath(orgId);

            mLock.Acquire(orgId);

            try
            {
                OrganizationUsagePerRepository usage = ReadOrganizationUsage(filePath);
                OrganizationUsagePerRepository newUsage = updateFunc.Invoke(usage);
                if (newUsage != null)
                    WriteOrganizationUsage(newUsage, filePath);
            }
            finally
            {
                mLock.Release(orgId);
            }
        }

        public static string GetFilePath(uint orgId)
        {
            return CloudConfigFolder.GetOrganizationFilePath(orgId, USAGE_FILE_NAME);
        }

        static string GetSnapshotFilePath(string basePath, uint orgId)
        {
            return Path.Combine(basePath, string.Format(SNAPSHOT_FILE_NAME, orgId));
        }

        static readonly ILockPerOrganization mLock = LockPerOrganization.Build("usage");

        static readonly ILog mLog = LogManager.GetLogger("Cloud");
    }
}
