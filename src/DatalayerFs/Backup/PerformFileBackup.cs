/*
 * Uploads a single file to backup storage, sending only the prefix that its own header declares in
 * use when that is smaller. For files up to MAX_TRIM_LENGTH, GetUsedLength reads a length stored
 * after the version header, and DirectoryBackup records it in an Info alongside the on-disk size.
 * FromPathAsync then checks NeedsTrimming and, when needed, copies the used prefix into a
 * temporary file with TryGetTrimmedTempFile. It uploads whichever file applies and deletes the
 * temporary copy afterwards. Any failure in reading or trimming falls back to the full on-disk
 * file.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common.Serialization;
using DatalayerFs.Serializers;

using Codice.LogWrapper;
using System.IO;
using Codice.Utils.Buffers;

using static DatalayerFs.Backup.DirectoryBackup;

namespace DatalayerFs.Backup
{
    /// <summary>
    /// Performs a file backup.
    /// </summary>
    public static class PerformFileBackup
    {
        /// <summary>
        /// Immutable description of one file to back up. GetUsedLength keeps UsedLength at or below
        /// LengthOnDisk.
        /// </summary>
        public class Info
        {
            public readonly string LocalPath;
            public readonly string RemotePath;
            public readonly long UsedLength;
            public readonly long LengthOnDisk;

            public Info(string localPath, string remotePath, long usedLength, long lengthOnDisk)
            {
                LocalPath = localPath;
                RemotePath = remotePath;
                UsedLength = usedLength;
                LengthOnDisk = lengthOnDisk;
            }
        }

        /// <summary>
        /// Backs up a file based on a local <paramref name="fileInfo"/>.
        /// </summary>
        /// <param name="fileInfo">Local file information.</param>
        /// <param name="backupStorage">Storage to use.</param>
        public static async Task<long> FromPathAsync(
            PerformFileBackup.Info fileInfo,
            IBackupStorage backupStorage,
            IBackupUploadNotifier backupUploadNotifier,
            CancellationToken cancellationToken)
        {
            bool usesTrimmedFile = false;
            string trimmedTempPath = null;
            if (NeedsTrimming(fileInfo))
            {
                // If trimming fails, the full local file is uploaded instead, so a trimming error
                // does not stop this file's backup.
                usesTrimmedFile = TryGetTrimmedTempFile(fileInfo, out trimmedTempPath);
            }

            try
            {
                string pathToBackup = usesTrimmedFile ? trimmedTempPath : fileInfo.LocalPath;

                // FileShare.ReadWrite lets the file be opened while other processes still have it
                // open for writing.
                using (FileStream stream = new FileStream(
                    pathToBackup,
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    await backupStorage.UploadFileAsync(stream, fileInfo.RemotePath, backupUploadNotifier, cancellationToken);
                    // Returns the size of what was actually uploaded: the used length for a
                    // trimmed copy, otherwise the on-disk length.
                    return stream.Length;
                }
            }
            finally
            {
                if (usesTrimmedFile)
                {
                    // Runs after the using block has closed the temp file, so the file can be
                    // deleted.
                    SafeDeleteTrimmedTempFile(trimmedTempPath);
                }
            }
        }

        /// <summary>
        /// Logs instead of throwing, so a failed cleanup cannot replace the upload's result or
        /// exception.
        /// </summary>
        static void SafeDeleteTrimmedTempFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to delete trimmed temp file '{0}': {1}",
                    path, ex.Message);
            }
        }

        /// <summary>
        /// Gets the actual used length of <paramref name="file"/>,
        /// by reading the version header.
        /// </summary>
        public static long GetUsedLength(string file, long lengthOnDisk)
        {
            // Larger files are never trimmed, so their header is not read at all.
            if (lengthOnDisk > MAX_TRIM_LENGTH)
            {
                // This file won't be trimmed
                return lengthOnDisk;
            }

            PlasticBinaryReader reader = new PlasticBinaryReader(
                new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

            try
            {
                FsVersion.Read(reader);
                // The Int64 immediately after what FsVersion.Read consumes is taken as the used
                // length.
                long usedLength = reader.ReadInt64();
                if (usedLength > lengthOnDisk)
                {
                    mLog.WarnFormat(
                        "Inconsistent file length: read {0} from file, found less ({1}) on disk.",
                        usedLength, lengthOnDisk);
                    // A header that claims more than the file holds is ignored in favour of the
                    // disk size.
                    return lengthOnDisk; // better safe than sorry
                }
                return usedLength;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to read the actual length of file '{0}': {1}",
                    file, ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    System.Environment.NewLine, ex.StackTrace);
                // Any read failure falls back to the full size, so the whole file is uploaded.
                return lengthOnDisk;
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Returns whether a file needs to be trimmed, i.e. wether its actual length
        /// is less than the usual length on disk.
        /// </summary>
        public static bool NeedsTrimming(PerformFileBackup.Info fileInfo)
        {
            // For example, a file using 60,000 of its 100,000 bytes on disk needs trimming. A used
            // length equal to the on-disk length does not, and a used length above 128 KiB never
            // does.
            return fileInfo.UsedLength < fileInfo.LengthOnDisk &&
                !(fileInfo.UsedLength > MAX_TRIM_LENGTH);
        }

        /// <summary>
        /// Tries to create a temp copy of the trimmed file described by <paramref name="fileInfo"/>.
        /// </summary>
        public static bool TryGetTrimmedTempFile(
            PerformFileBackup.Info fileInfo,
            out string trimmedTempFile)
        {
            // Guards the int cast and the pooled buffer below, which are both sized by
            // MAX_TRIM_LENGTH.
            if (fileInfo.UsedLength > MAX_TRIM_LENGTH)
            {
                throw new ArgumentException(
                    $"Used length ({fileInfo.UsedLength})) in file '{fileInfo.LocalPath}' exceeds max trim length: {MAX_TRIM_LENGTH}",
                    $"{nameof(fileInfo)}.{nameof(fileInfo.UsedLength)}");
            }

            // A pooled buffer of MAX_TRIM_LENGTH holds any UsedLength that passed the check above.
            // It is returned to the pool in finally.
            byte[] trimmingTempBuffer = FlexibleBufferPool.Shared.TakeBuffer(
                (int)PerformFileBackup.MAX_TRIM_LENGTH, 100);

            PlasticBinaryReader reader = null;
            PlasticBinaryWriter writer = null;

            try
            {
                // A new GUID name gives each trimmed copy its own temp file.
                string tempFile = Path.Combine(
                    Path.GetTempPath(), 
                    System.Guid.NewGuid().ToString());

                reader = new PlasticBinaryReader(
                    new FileStream(fileInfo.LocalPath,
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

                writer = new PlasticBinaryWriter(new FileStream(tempFile,
                    FileMode.OpenOrCreate, FileAccess.Write, FileShare.None));

                int bytesToRead = (int)fileInfo.UsedLength;

                // Only the first UsedLength bytes are copied, which drops the unused tail of the
                // file.
                reader.ReadBytes(trimmingTempBuffer, 0, bytesToRead);
                writer.WriteBytes(trimmingTempBuffer, 0, bytesToRead);
                trimmedTempFile = tempFile;
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Unable to trim '{0}' to {1} bytes (originally {2}): {3}",
                    fileInfo.LocalPath, fileInfo.UsedLength, fileInfo.LengthOnDisk, ex.Message);
                mLog.DebugFormat(
                    "Stack trace:{0}{1}",
                    System.Environment.NewLine, ex.StackTrace);
                trimmedTempFile = null;
                // On failure the out value is null and FromPathAsync uploads the original file.
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (writer != null)
                {
                    writer.CloseFile();
                }
                FlexibleBufferPool.Shared.ReturnBuffer(
                    trimmingTempBuffer);
            }
        }

        /// <summary>
        /// 128 KiB, the cap for both reading the used length and trimming.
        /// </summary>
        const long MAX_TRIM_LENGTH = 128 * 1024;

        static readonly ILog mLog = LogManager.GetLogger("RepositoryBackup");
    }
}
