/*
 * Stores a day's backup schedule as a locked storage file of entries, each a '\n' marker byte
 * followed by a text line such as "7_30:12:repositories:F". Reading decodes entries into a map
 * from minute of day to backup targets and skips malformed lines. Every modification runs through
 * ApplyTransform: entries stream through a transform into a plain-text temp file, one line per
 * entry, and OverwriteScheduleWithTemp then resets the locked file and re-encodes those lines. New
 * day files come either from WriteCompleteSchedule, which overwrites, or from
 * TryMakeTmpBackupSchedulePersistent, which only creates a file that is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.ReadOnly;
using Codice.LogWrapper;

namespace DatalayerFs.Backup.Scheduler.Storage
{
    public static class ScheduleFile
    {
        /// <summary>
        /// The file counts as empty when the freshly acquired reader already sits at the file
        /// length, meaning no entry bytes follow; the reader is released on every path.
        /// </summary>
        public static bool IsEmpty(LockedStorageFile file)
        {
            PlasticBinaryReader binaryReader = file.AcquireBinaryReader(out long fileLength);

            try
            {
                return binaryReader.Position == fileLength;
            }
            finally
            {
                file.ReleaseReader(binaryReader);
            }
        }

        /// <summary>
        /// Entries that share a minute of day go into one list in file order; on a read failure the
        /// error is logged and rethrown, and the reader is still released.
        /// </summary>
        public static Dictionary<int, List<BackupTarget>> GetSchedule(LockedStorageFile file)
        {
            Dictionary<int, List<BackupTarget>> result =
                new Dictionary<int, List<BackupTarget>>();

            PlasticBinaryReader binaryReader = file.AcquireBinaryReader(out long fileLength);

            try
            {
                while (binaryReader.Position < fileLength)
                {
                    Entry entry = ReadEntry(binaryReader);
                    // Deserialize has already logged the malformed line, so it is only skipped
                    // here.
                    if (entry.IsInvalid())
                        continue;

                    // For example, an entry "7_30" gets key 450.
                    int minutesOfDay = entry.Hour * 60 + entry.Minute;

                    List<BackupTarget> slot;

                    if (!result.TryGetValue(minutesOfDay, out slot))
                    {
                        slot = new List<BackupTarget>();
                        result.Add(minutesOfDay, slot);
                    }

                    slot.Add(new BackupTarget
                    {
                        OrgId = entry.OrgId,
                        RepId = entry.RepId,
                        IsInProgress = entry.IsInProgress,
                    });
                }

                return result;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to read the schedule from file '{0}': {1}",
                    file.FilePath, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                throw;
            }
            finally
            {
                file.ReleaseReader(binaryReader);
            }
        }

        /// <summary>
        /// The whole schedule is written to a temp file first, so the locked file is reset only
        /// once the full text exists; any existing content for that date is replaced, and the temp
        /// file is deleted whether or not this succeeds.
        /// </summary>
        public static string WriteCompleteSchedule(
            Dictionary<int, List<BackupTarget>> schedule,
            DateTime utcDate,
            StorageFiles storageFiles)
        {
            string intermediateFile = GetIntermediateFile();

            try
            {
                WriteBackupScheduleOnTmpFile(schedule, intermediateFile);

                string backupScheduleFile = storageFiles.Paths.GetBackupScheduleFile(utcDate);

                // The parent directory must exist before the locked file for that path is opened.
                EnsureParentDirectoryExist(backupScheduleFile);

                OverwriteScheduleWithTemp(
                    intermediateFile,
                    storageFiles.GetBackupScheduleFile(backupScheduleFile),
                    "WriteCompleteSchedule");

                return backupScheduleFile;
            }
            finally
            {
                SafeDeleteIntermediateFile(intermediateFile);
            }
        }

        /// <summary>
        /// Writes plain text with one serialized entry per target, converting each dictionary key
        /// (minutes since midnight) into hour and minute; lines follow the dictionary's enumeration
        /// order.
        /// </summary>
        public static void WriteBackupScheduleOnTmpFile(
            Dictionary<int, List<BackupTarget>> schedule,
            string tmpFile)
        {
            using (var writer = new StreamWriter(tmpFile))
            {
                foreach (KeyValuePair<int, List<BackupTarget>> item in schedule)
                {
                    foreach (BackupTarget target in item.Value)
                    {
                        Entry entry = Entry.FromBackupTarget(item.Key, target);

                        writer.WriteLine(Entry.Serialize(entry));
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without writing when the date's file already exists, or when the append
        /// writer finds more than 10 bytes already present, which the code treats as another
        /// process creating it; the out path is set in every case.
        /// </summary>
        public static bool TryMakeTmpBackupSchedulePersistent(
            string tmpBackScheduleFile,
            DateTime utcDate,
            StorageFiles storageFiles,
            out string backupScheduleFilePath)
        {
            backupScheduleFilePath = storageFiles.Paths.GetBackupScheduleFile(utcDate);

            if (File.Exists(backupScheduleFilePath))
                return false;

            EnsureParentDirectoryExist(backupScheduleFilePath);

            LockedStorageFile schedule = storageFiles.GetBackupScheduleFile(backupScheduleFilePath);

            PlasticBinaryWriter writer = schedule.AcquireBinaryWriterForAppend();

            try
            {
                if (writer.Position > 10L)
                {
                    //Concurrent create. Another process is writing the file.
                    schedule.RollbackForAppend(writer);
                    return false;
                }

                // The temporary file is only read here; it is not deleted, so it stays with the
                // caller.
                WriteScheduleFromTempFile(tmpBackScheduleFile, writer);

                schedule.CommitForAppend(writer);
                return true;
            }
            catch (Exception)
            {
                // Rolling back before rethrowing keeps a partly appended schedule from being
                // committed.
                schedule.RollbackForAppend(writer);
                throw;
            }
        }

        /// <summary>
        /// Marks as in progress every entry whose org and RepId match any listed target, including
        /// duplicates in several time slots; all other entries pass through unchanged.
        /// </summary>
        public static void StartBackupProgress(
            LockedStorageFile file,
            List<BackupTarget> backupTargets)
        {
            ApplyTransform(
                file,
                "StartBackupProgress",
                (entry) =>
                {
                    bool matchesExistingBackup = backupTargets.Any((target) =>
                        target.OrgId == entry.OrgId && target.RepId.Equals(entry.RepId));

                    if (!matchesExistingBackup)
                        return entry;

                    return Entry.WithChangedProgressStatus(entry, true);
                });
        }

        /// <summary>
        /// Clears the in-progress flag on every entry matching the target, in whatever time slot it
        /// sits.
        /// </summary>
        public static void StopSingleBackupProgress(
            LockedStorageFile file,
            BackupTarget backupTarget)
        {
            ApplyTransform(
                file,
                "StopBackupProgress",
                (entry) =>
                {
                    if (!IsEntryMatchingBackupTarget(entry, backupTarget))
                        return entry;

                    return Entry.WithChangedProgressStatus(entry, false);
                });
        }

        /// <summary>
        /// Clears the in-progress flag on every entry, whatever its target.
        /// </summary>
        public static void StopAllBackupProgress(LockedStorageFile file)
        {
            ApplyTransform(
                file,
                "StopAllBackupProgress",
                (entry) =>
                {
                    return Entry.WithChangedProgressStatus(entry, false);
                });
        }

        /// <summary>
        /// Moves every entry to the same minute of day; for example, 90 becomes hour 1, minute 30.
        /// Values of 1440 or more give an hour that Deserialize rejects, so those entries are
        /// dropped on the next read or rewrite.
        /// </summary>
        public static void SetTimeFrameForAllBackups(
            LockedStorageFile file,
            int timeFrame)
        {
            ApplyTransform(
                file,
                "SetTimeFrameForAllBackups",
                (entry) =>
                {
                    return Entry.WithChangedTimeFrame(entry, timeFrame);
                });
        }

        public static void RemoveBackup(
            LockedStorageFile file,
            BackupTarget backup)
        {
            ApplyTransform(
                file,
                "RemoveBackup",
                (entry) =>
                {
                    // Returning Entry.Invalid tells ApplyTransform to omit the entry, so every
                    // matching entry is removed.
                    return IsEntryMatchingBackupTarget(entry, backup) ? Entry.Invalid : entry;
                });
        }

        /// <summary>
        /// Works in two phases: it reads and transforms into a temp file under the reader, then
        /// releases the reader before the reset writer is acquired to copy the temp file back.
        /// Because invalid entries from the file and invalid results from the transform are both
        /// skipped, each rewrite also drops malformed lines.
        /// </summary>
        static void ApplyTransform(
            LockedStorageFile scheduleFile,
            string operationName,
            Func<Entry, Entry> transform)
        {
            string intermediateFile = GetIntermediateFile();

            PlasticBinaryReader binaryReader = scheduleFile.AcquireBinaryReader(out long fileLength);

            try
            {
                using (var writer = new StreamWriter(intermediateFile))
                {
                    while (binaryReader.Position < fileLength)
                    {
                        Entry entry = ReadEntry(binaryReader);
                        if (entry.IsInvalid())
                            continue;

                        Entry newEntry = transform(entry);
                        if (newEntry.IsInvalid())
                            continue;

                        writer.WriteLine(Entry.Serialize(newEntry));
                    }
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to apply transform '{0}' of file '{1}' into temp file '{2}': {3}",
                    operationName, scheduleFile.FilePath, intermediateFile, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                // The second phase will not run, so the temp file has to be removed here before
                // rethrowing.
                SafeDeleteIntermediateFile(intermediateFile);
                throw;
            }
            finally
            {
                scheduleFile.ReleaseReader(binaryReader);
            }

            try
            {
                OverwriteScheduleWithTemp(intermediateFile, scheduleFile, operationName);
            }
            finally
            {
                SafeDeleteIntermediateFile(intermediateFile);
            }
        }

        /// <summary>
        /// On failure the reset is rolled back instead of committed, then the error is logged and
        /// rethrown for the caller.
        /// </summary>
        static void OverwriteScheduleWithTemp(
            string tempFile,
            LockedStorageFile scheduleFile,
            string operationName)
        {
            PlasticBinaryWriter writer =
                scheduleFile.AcquireBinaryWriterForReset();

            try
            {
                WriteScheduleFromTempFile(tempFile, writer);

                scheduleFile.CommitForReset(writer, true);
            }
            catch (Exception ex)
            {
                scheduleFile.RollbackForReset(writer);

                mLog.ErrorFormat("{0} - Unable to overwrite temp file '{1}' into schedule file '{2}': {3}",
                    operationName, tempFile, scheduleFile.FilePath, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Each text line is re-encoded through WriteEntryLine inside a BackupApm write scope; an
        /// empty temp file produces a schedule with no entries.
        /// </summary>
        static void WriteScheduleFromTempFile(string tempFile, PlasticBinaryWriter writer)
        {
            using (var reader = new StreamReader(tempFile))
            using (BackupApm.StartWriteScheduleScope())
            {
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    WriteEntryLine(writer, line);
                }
            }
        }

        static string GetIntermediateFile()
        {
            // A new GUID name in the system temp directory gives each operation its own
            // intermediate file.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Best effort: failures are logged and never thrown, so cleanup cannot replace the
        /// exception that is already propagating or fail an operation that succeeded.
        /// </summary>
        static void SafeDeleteIntermediateFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to remove intermediate file '{0}': {1}",
                    path, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
            }
        }

        static bool IsEntryMatchingBackupTarget(Entry entry, BackupTarget backupTarget)
        {
            return backupTarget.OrgId == entry.OrgId &&
                   backupTarget.RepId.Equals(entry.RepId);
        }

        static Entry ReadEntry(PlasticBinaryReader reader)
        {
            // Consumes the marker byte that WriteEntryLine writes, without checking its value.
            reader.ReadByte();
            string line = reader.ReadString();

            return Entry.Deserialize(line);
        }

        static void WriteEntryLine(PlasticBinaryWriter writer, string line)
        {
            writer.WriteByte((byte)'\n');
            writer.WriteString(line);
        }

        static void EnsureParentDirectoryExist(string backupFile)
        {
            string backupParentDirectory = Path.GetDirectoryName(backupFile);

            if (Directory.Exists(backupParentDirectory))
                return;

            Directory.CreateDirectory(backupParentDirectory);
        }

        /// <summary>
        /// An immutable schedule line. Invalid is a sentinel that doubles as a parse-failure result
        /// and as a "remove me" result from transforms.
        /// </summary>
        public struct Entry
        {
            /// <summary>
            /// Expects four ':' fields: "hour_minute", org id, RepId or the repositories keyword,
            /// and 'T' or 'F'. For example, "2_5:7:repositories:T" gives 02:05, org 7, the
            /// repositories id, in progress. Any violation logs a warning and returns Invalid
            /// instead of throwing.
            /// </summary>
            public static Entry Deserialize(string line)
            {
                string[] fragments = line.Split(SEPARATOR);

                if (fragments.Length != 4)
                    return BuildInvalidDeserializeResult(line);

                string[] timeFragments = fragments[0].Split(TIME_SEPARATOR);

                if (timeFragments.Length != 2)
                    return BuildInvalidDeserializeResult(line);

                if (!int.TryParse(timeFragments[0], out int hours) ||
                    !int.TryParse(timeFragments[1], out int minutes) ||
                    !uint.TryParse(fragments[1], out uint orgId))
                {
                    return BuildInvalidDeserializeResult(line);
                }

                // This range check ensures no parsed entry can equal the sentinel, whose hour is
                // Int32.MaxValue.
                if (hours < 0 || hours > 23 ||
                    minutes < 0 || minutes > 59)
                {
                    return BuildInvalidDeserializeResult(line);
                }

                if (!TryParseRepId(fragments[2], out RepId repId))
                    return BuildInvalidDeserializeResult(line);

                // The status must be exactly one character, either T or F; anything else is
                // rejected.
                if (fragments[3].Length != 1)
                    return BuildInvalidDeserializeResult(line);

                bool isInProgress = fragments[3][0] == TRUE;
                bool isFinilized = fragments[3][0] == FALSE;

                if (!isInProgress && !isFinilized)
                    return BuildInvalidDeserializeResult(line);

                return new Entry(hours, minutes, orgId, repId, isInProgress);
            }

            public static string Serialize(Entry entry)
            {
                // The repositories id is written as the keyword so that TryParseRepId maps it back
                // to the same id on read.
                string repositoriesHelper = BackupTargetIds.IsRepositoriesId(entry.RepId) ?
                    REPOSITORIES : entry.RepId.ToString();

                // Hour and minute are not zero-padded: 9:05 serializes as "9_5", which
                // int.TryParse reads back correctly.
                return string.Join(
                    SEPARATOR.ToString(),
                    entry.Hour + TIME_SEPARATOR.ToString() + entry.Minute,
                    entry.OrgId.ToString(),
                    repositoriesHelper,
                    entry.IsInProgress ? TRUE : FALSE);
            }

            /// <summary>
            /// timeFrame is minutes since midnight; for example, 450 becomes hour 7, minute 30.
            /// </summary>
            public static Entry FromBackupTarget(int timeFrame, BackupTarget backup)
            {
                int hour = timeFrame / 60;
                int minute = timeFrame % 60;

                return new Entry(hour, minute, backup.OrgId, backup.RepId, backup.IsInProgress);
            }

            public static Entry WithChangedProgressStatus(Entry source, bool isInProgress)
            {
                return new Entry(
                    source.Hour, source.Minute,
                    source.OrgId, source.RepId, isInProgress);
            }

            public static Entry WithChangedTimeFrame(Entry source, int timeFrame)
            {
                int hour = timeFrame / 60;
                int minute = timeFrame % 60;

                return new Entry(
                    hour, minute,
                    source.OrgId, source.RepId, source.IsInProgress);
            }

            /// <summary>
            /// Its field values lie outside what Deserialize accepts, so the sentinel cannot be
            /// confused with a parsed line.
            /// </summary>
            public static readonly Entry Invalid = new Entry(
                Int32.MaxValue, Int32.MinValue,
                UInt32.MaxValue, RepId.Invalid, false);

            static Entry BuildInvalidDeserializeResult(string line)
            {
                mLog.Warn("Invalid schedule line: " + line);

                return Invalid;
            }

            Entry(int hour, int minute, uint orgId, RepId repId, bool isInProgress)
            {
                Hour = hour;
                Minute = minute;
                OrgId = orgId;
                RepId = repId;
                IsInProgress = isInProgress;
            }

            /// <summary>
            /// Compares every field with the sentinel rather than checking a single field.
            /// </summary>
            public bool IsInvalid()
            {
                return Hour == Invalid.Hour && Minute == Invalid.Minute &&
                    OrgId == Invalid.OrgId && IsInProgress == Invalid.IsInProgress &&
                    RepId.Equals(Invalid.RepId);
            }

            static bool TryParseRepId(string fragment, out RepId repId)
            {
                repId = RepId.Invalid;

                // The keyword is compared after trimming; any other text goes to RepIdParser.
                if (fragment.Trim() == REPOSITORIES)
                {
                    repId = BackupTargetIds.RepositoriesId;
                    return true;
                }

                return RepIdParser.TryParse(fragment, out repId);
            }

            public readonly int Hour;
            public readonly int Minute;
            public readonly uint OrgId;
            public readonly RepId RepId;
            public readonly bool IsInProgress;

            /// <summary>
            /// SEPARATOR splits the four fields and TIME_SEPARATOR splits hour from minute, so they
            /// must differ.
            /// </summary>
            const char SEPARATOR = ':';
            const char TIME_SEPARATOR = '_';
            const char TRUE = 'T';
            const char FALSE = 'F';
            const string REPOSITORIES = "repositories";
        }

        static readonly ILog mLog = LogManager.GetLogger("ScheduleFile");
    }
}
