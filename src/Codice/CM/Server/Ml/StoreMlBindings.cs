/*
 * Stores binding blobs as files on disk, one folder per organization and repository, and serves
 * them back. WriteFile saves each blob under a name made from the UTC write time and an attempt
 * index. ListFiles reports names and sizes, and ReadFiles packs the requested files into one
 * DataPacket. CleanFiles prunes a folder by the number of days that have files and then by total
 * size. ListFiles, WriteFile and CleanFiles catch and log their errors, and ReadFiles logs
 * failures per file and goes on to the next.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;
using DatalayerFs.Cloud;

namespace Codice.CM.Server.Ml
{
    public class StoreMlBindings
    {
        private readonly int mMaxDaysToKeep;
        private readonly long mMaxSizeInBytes;
        private readonly string mBaseDirectory;

        private const int MB = 1024 * 1024;
        private const int MAX_LOGGED_NAME_LENGTH = 256;
        /// <summary>
        /// The name holds the UTC time to the millisecond plus the attempt index that WriteFile
        /// uses to tell apart files made in the same millisecond.
        /// </summary>
        private const string FILENAME_FORMAT = "{0:yyyy_MM_dd_HH_mm_ss_fff}.{1}.bindings";
        private const string ML_BINDINGS_DIRECTORY = "mlbindings";
        /// <summary>
        /// Both separators are added explicitly because the platform's invalid-name list does not
        /// contain backslash on every system; a requested name then cannot refer to a subfolder.
        /// </summary>
        private static readonly char[] INVALID_NAME_CHARS =
            Path.GetInvalidFileNameChars()
                .Concat(new[] { '/', '\\' })
                .ToArray();

        private static readonly ILog mLog = LogManager.GetLogger("StoreMlBindings");

        public StoreMlBindings(int maxDaysToKeep, int maxSizeInMb, string baseDirectory)
        {
            mMaxDaysToKeep = maxDaysToKeep;
            // The cast to long comes before the multiplication, so 4096 MB gives 4,294,967,296
            // bytes instead of overflowing int.
            mMaxSizeInBytes = (long)maxSizeInMb * MB;
            mBaseDirectory = baseDirectory;
        }

        /// <summary>
        /// Lists only the top-level files of the repository folder; a missing folder or any error
        /// gives an empty list.
        /// </summary>
        public List<FileWithSize> ListFiles(uint orgId, RepId repId)
        {
            try
            {
                var storagePath = GetRepositoryBindingsStoragePath(orgId, repId);
                if (!Directory.Exists(storagePath))
                {
                    return new List<FileWithSize>(0);
                }
                var storageDirectory = new DirectoryInfo(storagePath);

                return storageDirectory.EnumerateFiles()
                    .Select(file => new FileWithSize(file.Name, (ulong)file.Length))
                    .ToList();
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("There was an error listing bindings files for org '{0}' rep{1}", orgId, repId);
                mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
                return new List<FileWithSize>(0);
            }
        }

        /// <summary>
        /// Each data entry is keyed by the name's index in the names list, so the caller can match
        /// the data to its names; invalid or missing names are skipped and leave gaps. Returns null
        /// when the folder is missing or nothing was read.
        /// </summary>
        public DataPacket ReadFiles(uint orgId, RepId repId, List<string> names)
        {
            var storagePath = GetRepositoryBindingsStoragePath(orgId, repId);
            if (!Directory.Exists(storagePath))
            {
                return null;
            }

            var packetBuilder = new DataPacketBuilder(null, null);
            DataPacketWriter writer = packetBuilder.GetWriter();

            // One pooled buffer of MAX_BINDINGS_FILE_SIZE bytes is reused for every file and
            // handed back in the finally block.
            var buffer = FlexibleBufferPool.Shared.TakeBufferUsingConfiguredWaitTime(
                MAX_BINDINGS_FILE_SIZE);

            try
            {
                for (var i = 0; i < names.Count; i++)
                {
                    // Rejected names are passed through SanitizeForLog before logging, so control
                    // characters and very long input do not reach the log as they are.
                    if (!TryGetBindingsFilePath(storagePath, names[i], out var bindingsFilePath))
                    {
                        mLog.WarnFormat(
                            "Rejected invalid bindings file name for org '{0}' rep{1}: '{2}'",
                            orgId,
                            repId,
                            SanitizeForLog(names[i]));
                        continue;
                    }

                    try
                    {
                        if (!File.Exists(bindingsFilePath))
                        {
                            continue;
                        }
                        using (var fileStream = new FileStream(bindingsFilePath, FileMode.Open, FileAccess.Read))
                        {
                            fileStream.Read(buffer, 0, (int)fileStream.Length);
                            writer.WriteData(i, 0, 0UL, true, buffer, (int)fileStream.Length);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        mLog.ErrorFormat(
                            "There was an error reading bindings file: '{0}'",
                            bindingsFilePath);
                        mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
                        continue;
                    }
                }
            }
            finally
            {
                // The writer is ended before the emptiness check below, whether or not reading
                // threw.
                packetBuilder.GetWriter().EndWrite();
                FlexibleBufferPool.Shared.ReturnBuffer(buffer);
            }

            if (packetBuilder.GetWriter().IsEmpty())
            {
                mLog.DebugFormat("No bindings files read for org '{0}' rep{1}", orgId, repId);
                // The caller gets null and no packet, so the packet's buffer is released here.
                packetBuilder.Packet.ReleaseBuffer();
                return null;
            }
            return packetBuilder.Packet;
        }

        /// <summary>
        /// Takes the timestamp once, then tries indexes 0, 1 and 2 with CreateNew, so an existing
        /// file is never overwritten. Returns true after the first write that succeeds, and false
        /// if all three names exist or any other error occurs.
        /// </summary>
        public bool WriteFile(
            uint orgId,
            RepId repId,
            ObjectDataInfoWithSize file)
        {
            var nowUtc = System.DateTime.UtcNow;
            const int MAX_ATTEMPS = 3; // Three files can be saved per ms
            try
            {
                var storagePath = GetRepositoryBindingsStoragePath(orgId, repId);

                EnsureDirectoryExists.Create(storagePath);

                for (int i = 0; i < MAX_ATTEMPS; i++)
                {
                    var filePath = Path.Combine(
                        storagePath,
                        string.Format(FILENAME_FORMAT, nowUtc, i));
                    try
                    {
                        using (var fileStream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write))
                        {
                            fileStream.Write(file.Data, 0, file.Length);
                            return true;
                        }
                    }
                    catch (IOException)
                    {
                        // An IOException with no file at that path is not a name clash, so it is
                        // rethrown to the outer handler, which logs it and returns false.
                        if (!File.Exists(filePath))
                        {
                            throw;
                        }

                        mLog.ErrorFormat(
                            "Bindings file already existed: '{0}'", filePath);
                        continue;
                    }
                }
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("There was an error saving bindings file for org '{0}' rep{1}", orgId, repId);
                mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }
            return false;
        }

        private const int MAX_BINDINGS_FILE_SIZE = 5 * MB;

        /// <summary>
        /// Runs two passes. First, if the files span more distinct UTC dates than mMaxDaysToKeep,
        /// every file from the oldest surplus dates is deleted: with a limit of 3 and files on 5
        /// dates, the 2 oldest dates go. Dates are counted only when they have files, so the pass
        /// does not measure calendar age.
        /// </summary>
        public void CleanFiles(uint orgId, RepId repId)
        {
            try
            {
                var storagePath = GetRepositoryBindingsStoragePath(orgId, repId);
                if (!Directory.Exists(storagePath))
                {
                    return;
                }

                var storageDirectory = new DirectoryInfo(storagePath);
                var bindingsByDate = storageDirectory.EnumerateFiles()
                    .GroupBy(f => f.LastWriteTimeUtc.Date)
                    .ToDictionary(g => g.Key, g => g.ToList());

                if (bindingsByDate.Keys.Count > mMaxDaysToKeep)
                {
                    var dates = bindingsByDate.Keys.ToList();
                    dates.Sort();
                    dates.Take(dates.Count - mMaxDaysToKeep).ToList().ForEach(
                        delegate(System.DateTime date)
                        {
                            bindingsByDate[date].ForEach(fileInfo => SafeDeleteFileInfo(fileInfo));
                        });
                }

                // The files are enumerated again so that files deleted by the date pass are not
                // counted toward the size.
                var fileInfoList = storageDirectory.EnumerateFiles().ToList();
                long bindingsSize = fileInfoList.Sum(fi => fi.Length);
                if (bindingsSize <= mMaxSizeInBytes)
                {
                    return;
                }

                long bytesToDelete = bindingsSize - mMaxSizeInBytes;
                long selectedBytes = 0;
                // Deletes the oldest files while the running total stays within the excess.
                // Example: a 10 MB limit with 13 MB stored gives a 3 MB excess; oldest files of 2
                // MB and 2 MB delete only the first, because the second would reach 4 MB, so 11 MB
                // remain.
                fileInfoList
                    .OrderBy(fi => fi.LastWriteTimeUtc)
                    .TakeWhile(fi =>
                    {
                        if (selectedBytes + fi.Length > bytesToDelete)
                        {
                            return false;
                        }
                        selectedBytes += fi.Length;
                        return true;
                    })
                    .ToList()
                    .ForEach(fileInfo => SafeDeleteFileInfo(fileInfo));
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("There was an error cleaning up bindings files for org '{0}' rep{1}", orgId, repId);
                mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }
        }

        string GetRepositoryBindingsStoragePath(uint orgId, RepId repId)
        {
            var clientBasePath = GetOrganizationBasePath(orgId);
            var repositoryFolder = string.Concat("rep_", repId);
            return Path.Combine(clientBasePath, repositoryFolder);
        }

        /// <summary>
        /// Organization 0 has no organization folder, so its bindings sit directly under the base
        /// directory.
        /// </summary>
        string GetOrganizationBasePath(uint orgId)
        {
            if (orgId == 0)
            {
                return Path.Combine(mBaseDirectory, ML_BINDINGS_DIRECTORY);
            }
            return Path.Combine(mBaseDirectory, OrganizationFolder.Get(orgId), ML_BINDINGS_DIRECTORY);
        }

        /// <summary>
        /// Accepts only a plain file name whose resolved full path lies directly in the storage
        /// folder; on success the out value is that full path, and on failure it is null.
        /// </summary>
        static bool TryGetBindingsFilePath(string storagePath, string name, out string filePath)
        {
            filePath = null;
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                return false;
            }

            if (name.IndexOfAny(INVALID_NAME_CHARS) != -1)
            {
                return false;
            }

            var fullStoragePath = Path.GetFullPath(storagePath);
            var fullBindingsFilePath = Path.GetFullPath(Path.Combine(fullStoragePath, name));
            if (Path.GetDirectoryName(fullBindingsFilePath) != fullStoragePath)
            {
                return false;
            }

            filePath = fullBindingsFilePath;
            return true;
        }

        /// <summary>
        /// Null becomes an empty string and control characters become '?'. Names longer than 256
        /// characters are cut to 256 with "..." appended, and a name of exactly 256 characters is
        /// returned unchanged.
        /// </summary>
        static string SanitizeForLog(string name)
        {
            if (name == null)
            {
                return string.Empty;
            }

            var sanitized = new StringBuilder(System.Math.Min(name.Length, MAX_LOGGED_NAME_LENGTH));
            for (int i = 0; i < name.Length; i++)
            {
                if (sanitized.Length == MAX_LOGGED_NAME_LENGTH)
                {
                    return sanitized.Append("...").ToString();
                }

                sanitized.Append(char.IsControl(name[i]) ? '?' : name[i]);
            }

            return sanitized.ToString();
        }

        /// <summary>
        /// A failed delete is logged and swallowed, so one file that cannot be removed does not
        /// stop the rest of the cleanup.
        /// </summary>
        static void SafeDeleteFileInfo(FileInfo fileInfo)
        {
            try
            {
                fileInfo.Delete();
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat("There was an error cleaning up bindings file '{0}'", fileInfo.FullName);
                mLog.DebugFormat("StackTrace:{0}{1}", System.Environment.NewLine, ex.StackTrace);
            }
        }
    }
}
