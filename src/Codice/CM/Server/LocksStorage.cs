/*
 * Reads and writes the files that persist locks, in two formats. SmartLockFormat is binary: one
 * version byte, a 32-bit record count, then that many records in a fixed field order, whose
 * strings make them variable in length. The current version is 1; version 0 files, which lack the
 * workspace GUID and previous-workspace fields, are still read. LegacyFormat is a text file with a
 * tab-separated GUID, SEID data, path and workspace name on each line. In both formats, saving an
 * empty list deletes the file through CleanStorageFile, and a missing file reads as an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    public static class LocksStorage
    {
        public static class SmartLockFormat
        {
            /// <summary>
            /// Passing null item ids and -1 as holder branch turns off both filters, so every
            /// stored lock is returned.
            /// </summary>
            public static List<SmartLockItem> ReadLocks(string storageFile)
            {
                return FindLocksForHolderBranchId(null, -1, storageFile);
            }

            public static List<SmartLockItem> FindLocksForHolderBranchId(
                HashSet<long> itemIds,
                long holderBrId,
                string storageFile)
            {
                // A missing file means no locks have been stored, so an empty list is returned
                // without logging.
                if (!File.Exists(storageFile))
                    return new List<SmartLockItem>();

                using Stream stream = new FileStream(storageFile, FileMode.Open);

                // An existing but empty file has no version byte to read; it is logged as an error
                // and treated as holding no locks.
                if (stream.Length == 0)
                {
                    mLog.Error($"Unexpected empty content for locks file '{storageFile}'.");
                    return new List<SmartLockItem>();
                }

                PlasticBinaryReader pbReader = new PlasticBinaryReader(stream);

                byte version = pbReader.ReadByte();

                // Files from a newer format are refused here, outside the try, so this message is
                // not rewrapped; versions 0 and 1 continue.
                if (version > VERSION)
                    throw new Exception($"Unexpected version {version} for locks file '{storageFile}'.");

                try
                {
                    return DoReadLocks(
                        itemIds, holderBrId, version, pbReader);
                }
                catch (Exception ex)
                {
                    // Any read failure is rethrown as a plain Exception carrying the file name and
                    // the original message.
                    throw new Exception(
                        $"Unexpected error reading locks file " +
                        $"'{storageFile}'. Error: {ex.Message}");
                }
            }

            public static void SaveLocks(
                string storageFile,
                List<SmartLockItem> locks)
            {
                // An empty list removes the file rather than writing a count-zero header; readers
                // then see the missing file as no locks.
                if (locks.Count == 0)
                {
                    CleanStorageFile(storageFile);
                    return;
                }

                EnsureDirectoryExists.Create(Path.GetDirectoryName(storageFile));

                using Stream stream = new FileStream(storageFile, FileMode.Create, FileAccess.Write);

                // The stream was opened with FileMode.Create, which truncates any old file, so the
                // whole set is rewritten at the current version whatever version the file had
                // before.
                PlasticBinaryWriter pbWriter =
                    new PlasticBinaryWriter(stream);

                pbWriter.WriteByte(VERSION);
                // This count, at offset 1 right after the version byte, is what TryAppendLocks
                // later overwrites in place.
                pbWriter.WriteInt32(locks.Count);
                foreach (SmartLockItem lockToStore in locks)
                {
                    SerializeLock(lockToStore, pbWriter);
                }
            }

            public static void AppendLocks(
                string storageFile,
                List<SmartLockItem> newLocks)
            {
                if (newLocks.Count == 0)
                    return;

                // The fast path patches the count and appends records; it succeeds only when the
                // file is already at the current version.
                if (TryAppendLocks(
                    storageFile, newLocks, out byte originalVersion))
                {
                    return;
                }

                // Only a version 0 file can be upgraded; any other version that failed the fast
                // path, such as one higher than the current, raises here.
                if (originalVersion != 0)
                {
                    throw new Exception(
                        $"Unable to append locks to file " +
                        $"'{storageFile}' with version {originalVersion}.");
                }

                // Upgrade path: ReadLocks decodes the version 0 records, splitting workspace GUIDs
                // out of names, and SaveLocks rewrites old and new records together at version 1.
                List<SmartLockItem> consolidatedLocks = ReadLocks(storageFile);
                consolidatedLocks.AddRange(newLocks);
                SaveLocks(storageFile, consolidatedLocks);

                mLog.InfoFormat(
                    "Upgraded locks file '{0}' from versions {1} to {2}.",
                    storageFile, originalVersion, VERSION);

                return;
            }

            /// <summary>
            /// Opens the file with FileMode.Open, so it must already exist and start with a version
            /// byte. Reader and writer share one stream: after reading the version and count, it
            /// rewinds to offset 1, writes the new total, then seeks to the end and appends only
            /// the new records. For example, a file holding 3 locks that gets 2 new ones ends with
            /// count 5 and two records after the existing three.
            /// </summary>
            private static bool TryAppendLocks(
                string storageFile,
                List<SmartLockItem> newLocks,
                out byte version)
            {
                using Stream stream = new FileStream(
                    storageFile, FileMode.Open, FileAccess.ReadWrite);

                PlasticBinaryReader pbReader = new PlasticBinaryReader(stream);
                version = pbReader.ReadByte();

                // version is still set through the out parameter when this returns false, and
                // AppendLocks uses it to choose between upgrading and throwing.
                if (version != VERSION)
                    return false;

                int lockCount = pbReader.ReadInt32();
                lockCount += newLocks.Count;

                PlasticBinaryWriter pbWriter = new PlasticBinaryWriter(stream);

                // go to lockCount byte position
                pbWriter.Seek(1, SeekOrigin.Begin);

                // override with lockCount
                pbWriter.WriteInt32(lockCount);

                pbWriter.Seek(0, SeekOrigin.End);
                foreach (SmartLockItem lockToStore in newLocks)
                {
                    SerializeLock(lockToStore, pbWriter);
                }

                return true;
            }

            /// <summary>
            /// Every field of a record is read before the filters run because records carry no
            /// length prefix; skipping a read would misalign all the records after it. For version
            /// 0 the fields that format lacks default to empty values.
            /// </summary>
            private static List<SmartLockItem> DoReadLocks(
                HashSet<long> itemIds,
                long holderBrId,
                byte version,
                PlasticBinaryReader reader)
            {
                int count = reader.ReadInt32();
                List<SmartLockItem> result =
                    new List<SmartLockItem>(count);

                for (int idx = 0; idx < count; idx++)
                {
                    Guid itemGuid =
                        SerializedObjectManager.DeserializeGUID(reader);

                    // Ids are stored as 32-bit integers and widened to long on read, matching the
                    // casts in SerializeLock.
                    long itemId = reader.ReadInt32();
                    long destinationBranchId = reader.ReadInt32();
                    long destinationRevisionId = reader.ReadInt32();
                    long holderBranchId = reader.ReadInt32();
                    long holderRevisionId = reader.ReadInt32();
                    string user = reader.ReadString();
                    SmartLockItem.LockStatus status =
                        (SmartLockItem.LockStatus)reader.ReadByte();
                    string itemPath = reader.ReadString();
                    string workspaceName = reader.ReadString();
                    Guid workspaceGuid =
                        version == 0
                            ? Guid.Empty
                            : SerializedObjectManager.DeserializeGUID(reader);
                    long utcTicks = reader.ReadInt64();
                    long beforeLockHolderBranchId = reader.ReadInt32();
                    string beforeLockUser = reader.ReadString();
                    long beforeLockUtcTicks = reader.ReadInt64();
                    string beforeWorkspaceName = version == 0
                        ? string.Empty
                        : reader.ReadString();
                    Guid beforeWorkspaceGuid =
                        version == 0
                            ? Guid.Empty
                            : SerializedObjectManager.DeserializeGUID(reader);

                    // A null set means no item filter; otherwise only listed item ids pass.
                    if (itemIds != null && !itemIds.Contains(itemId))
                        continue;

                    // A holder branch of -1 accepts locks held on any branch.
                    if (holderBrId != -1 && holderBrId != holderBranchId)
                        continue;

                    // Version 0 records may carry the workspace GUID appended to the name after a
                    // colon; when it parses, the name is cut at the colon and the GUID recovered.
                    if (version == 0)
                    {
                        if (TryGetWkIdFromWkName(
                            workspaceName.AsSpan(),
                            out string cleanWkName,
                            out Guid wkGuid))
                        {
                            workspaceName = cleanWkName;
                            workspaceGuid = wkGuid;
                        }
                    }

                    result.Add(new SmartLockItem(
                        itemGuid,
                        itemId,
                        destinationBranchId,
                        destinationRevisionId,
                        holderBranchId,
                        holderRevisionId,
                        user,
                        status,
                        itemPath,
                        workspaceName,
                        workspaceGuid,
                        utcTicks,
                        beforeLockHolderBranchId,
                        beforeLockUser,
                        beforeLockUtcTicks,
                        beforeWorkspaceName,
                        beforeWorkspaceGuid));
                }
                return result;
            }

            /// <summary>
            /// For a repId of "7" this gives plastic.7.smartlocks.
            /// </summary>
            public static string GetSmartLockFileName(string repId)
            {
                return SMARTLOCK_FILE_PREFIX + repId + SMARTLOCK_FILE_EXTENSION;
            }

            /// <summary>
            /// Field order must match what DoReadLocks expects at version 1; adding or reordering a
            /// field needs a VERSION change and a matching branch in the reader. Before-lock values
            /// come from the ForWriting properties.
            /// </summary>
            private static void SerializeLock(
                SmartLockItem lockToStore,
                PlasticBinaryWriter writer)
            {
                SerializedObjectManager.SerializeGUID(lockToStore.ItemGuid, writer);
                writer.WriteInt32((int)lockToStore.ItemId);
                writer.WriteInt32((int)lockToStore.DestinationBranchId);
                writer.WriteInt32((int)lockToStore.DestinationRevisionId);
                writer.WriteInt32((int)lockToStore.HolderBranchId);
                writer.WriteInt32((int)lockToStore.HolderRevisionId);
                writer.WriteString(lockToStore.User);
                writer.WriteByte((byte)lockToStore.Status);
                writer.WriteString(lockToStore.ItemPath);
                writer.WriteString(lockToStore.WorkspaceName);
                SerializedObjectManager.SerializeGUID(lockToStore.WorkspaceGuid, writer);
                writer.WriteInt64(lockToStore.UtcTicks);
                writer.WriteInt32((int)lockToStore.BeforeLockHolderBranchIdForWriting);
                writer.WriteString(lockToStore.BeforeLockUserForWriting);
                writer.WriteInt64(lockToStore.BeforeLockUtcTicksForWriting);
                writer.WriteString(lockToStore.BeforeWorkspaceNameForWriting);
                SerializedObjectManager.SerializeGUID(lockToStore.BeforeWorkspaceGuidForWriting, writer);
            }

            /// <summary>
            /// Splits at the first colon and succeeds only if the rest parses as a GUID. For a name
            /// such as "build:abc" the tail does not parse, so it returns false and the caller
            /// keeps the stored name; a name with no colon also returns false.
            /// </summary>
            private static bool TryGetWkIdFromWkName(
                ReadOnlySpan<char> lockWkName,
                out string cleanWkName,
                out Guid wkGuid)
            {
                int guidSepIndex = lockWkName.IndexOf(SEP_ID);

                if (guidSepIndex != -1 && Guid.TryParse(lockWkName[(guidSepIndex + 1)..], out wkGuid))
                {
                    cleanWkName = lockWkName[..guidSepIndex].ToString();
                    return true;
                }

                cleanWkName = null;
                wkGuid = Guid.Empty;
                return false;
            }

            internal const string LOCKS_STORAGE_DIRECTORY = "smartlocks";

            private const string SMARTLOCK_FILE_PREFIX = "plastic.";
            private const string SMARTLOCK_FILE_EXTENSION = ".smartlocks";
            private const char SEP_ID = ':';
        }

        public static class LegacyFormat
        {
            /// <summary>
            /// Reads line by line; ParseLock returns null for comment and malformed lines, which
            /// are skipped, so one bad line does not stop the rest from loading.
            /// </summary>
            public static List<LegacyLockInfo> ReadLocks(string storageFile)
            {
                List<LegacyLockInfo> result = new List<LegacyLockInfo>();

                if (!File.Exists(storageFile))
                    return result;

                TextReader tR = new StreamReader(storageFile);

                try
                {
                    string line = null;

                    while ((line = tR.ReadLine()) != null)
                    {
                        LegacyLockInfo lockInfo = ParseLock(storageFile, line);

                        if (lockInfo == null)
                            continue;

                        result.Add(lockInfo);
                    }

                    return result;
                }
                finally { tR.Close(); }
            }

            /// <summary>
            /// Overwrites the file with two comment header lines and then one line per lock; an
            /// empty list deletes the file instead.
            /// </summary>
            public static void SaveLocks(string storageFile, List<LegacyLockInfo> locks)
            {
                if (locks.Count == 0)
                {
                    CleanStorageFile(storageFile);
                    return;
                }

                EnsureDirectoryExists.Create(Path.GetDirectoryName(storageFile));

                StreamWriter sw = new StreamWriter(storageFile, false);

                try
                {
                    sw.WriteLine("// list of exclusive checkouts (locks)");
                    sw.WriteLine("// GUID SEID path wkname");

                    foreach (LegacyLockInfo lockInfo in locks)
                    {
                        WriteLock(sw, lockInfo);
                    }
                }
                finally { sw.Close(); }
            }

            /// <summary>
            /// Appends lines without a header and without reading the file; a missing file is
            /// created, so even an empty list leaves an empty file behind.
            /// </summary>
            public static void AddLocks(string storageFile, IList<LegacyLockInfo> locksToAdd)
            {
                EnsureDirectoryExists.Create(Path.GetDirectoryName(storageFile));

                StreamWriter sw = new StreamWriter(storageFile, true);

                try
                {
                    foreach (LegacyLockInfo lockInfo in locksToAdd)
                    {
                        WriteLock(sw, lockInfo);
                    }
                }
                finally { sw.Close(); }
            }

            private static LegacyLockInfo ParseLock(
                string storageFile,
                string line)
            {
                try
                {
                    // Leading whitespace is ignored, so indented comment lines are skipped too.
                    if (line.TrimStart().StartsWith("//"))
                        return null;

                    // Lines with more than four fields are accepted and the extra fields ignored.
                    string[] splitLine = line.Split('\t');

                    if (splitLine.Length < 4)
                    {
                        mLog.ErrorFormat(
                            "Error reading {0}. Line {1} is incorrect",
                            storageFile, line);

                        return null;
                    }

                    // Field 0 is the item GUID and field 2 the path; an unparsable GUID throws, is
                    // caught below, and the line is logged and skipped.
                    LockItem lockItem = new LockItem(new Guid(splitLine[0]), splitLine[2]);

                    // Field 1 is the SEID data and field 3 the workspace name, both kept as raw
                    // strings.
                    return new LegacyLockInfo(lockItem, splitLine[1], splitLine[3]);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error reading {0}. Line {1} is incorrect. {2}",
                        storageFile, line, ex.Message);

                    return null;
                }
            }

            /// <summary>
            /// Writes the same tab-separated field order that ParseLock reads back.
            /// </summary>
            private static void WriteLock(StreamWriter sw, LegacyLockInfo lockInfo)
            {
                sw.WriteLine(
                    "{0}\t{1}\t{2}\t{3}",
                    lockInfo.ItemLock.ItemGuid.ToString(),
                    lockInfo.SEIDData,
                    lockInfo.ItemLock.CmPath,
                    lockInfo.WkName);
            }

            internal const string LOCKS_STORAGE_FILE = "plastic.currentlocks";
        }

        /// <summary>
        /// Delete failures are logged and swallowed, so saving an empty list never throws from here
        /// even if the old file stays on disk.
        /// </summary>
        public static void CleanStorageFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                File.Delete(path);
                mLog.DebugFormat("Removed locks file '{0}'.", path);
            }
            catch (Exception e)
            {
                mLog.ErrorFormat("Unable to remove lock storage file '{0}': {1}",
                    path, e.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Current binary version used by both reader and writers; raising it makes readers with
        /// the older value reject new files through the version check.
        /// </summary>
        private const byte VERSION = 1;

        private static readonly ILog mLog = LogManager.GetLogger("Lock");
    }
}
