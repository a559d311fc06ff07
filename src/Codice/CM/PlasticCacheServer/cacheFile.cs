/*
 * Stores one revision segment as a file in the proxy cache without exposing a half-written file at
 * its final path. Write asks CacheRevisionPath for the final path, which also creates the
 * two-character revision folder. It then writes the packet data to a uniquely named temporary file
 * beside that path, closes it and moves it over the final path. On any failure the temporary file
 * is removed and the exception is rethrown. Moves and deletes are retried with growing pauses, and
 * a folder that vanished before the open is recreated once.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    internal static class CacheFile
    {
        internal static string Write(
            string repFolder,
            long objId,
            short compression,
            ulong segment,
            bool bLastSegment,
            byte[] data,
            int dataSize)
        {
            string cacheFile = CacheRevisionPath.GetFullPathToWrite(
                repFolder,
                objId,
                (long)segment);

            WriteFile(cacheFile, objId, compression, segment, bLastSegment, data, dataSize);

            return cacheFile;
        }

        internal static bool Exists(string repFolder, long objId, ulong segment)
        {
            // Goes through GetFullPathToWrite, so checking for existence also creates the revision
            // folder if it is missing.
            string cacheFile = CacheRevisionPath.GetFullPathToWrite(
                repFolder,
                objId,
                (long)segment);

            return File.Exists(cacheFile);
        }

        static void WriteFile(
            string cacheFilePath,
            long objId,
            short compression,
            ulong segment,
            bool bLastSegment,
            byte[] data,
            int dataSize)
        {
            // A fresh GUID suffix on every call means the file does not exist yet, so
            // FileMode.OpenOrCreate below starts from an empty file.
            string tmpPath = CacheTmpFilePath.GetForRevision(cacheFilePath);

            try
            {
                // Write to a temporary file first. If the caller is cancelled or crashes
                // mid-write, the existing cached entry on disk stays intact instead of being
                // replaced with a truncated revision file.
                using (FileStream fs = CreateWriteFileStreamWithDeletedDirectoryProtection(
                           tmpPath))
                {
                    PlasticBinaryWriter writer = new PlasticBinaryWriter(fs);

                    try
                    {
                        PacketFileReader.WriteFile(
                            objId, compression, segment, bLastSegment, data, dataSize,
                            writer);
                    }
                    finally
                    {
                        // The writer is closed here, and the move comes after the using block, so
                        // the temporary file is no longer held open when it is renamed.
                        writer.Close();
                    }
                }

                // Only reached after a complete write, so the final path never receives a
                // partially written file.
                MoveWithRetries(tmpPath, cacheFilePath, MAX_RETRIES);
            }
            catch
            {
                // Do not leave a partial temp file behind.
                TryDeleteWithRetries(tmpPath, MAX_RETRIES);
                // TryDeleteWithRetries does not throw when a delete fails, so the original
                // exception is the one that propagates.
                throw;
            }
        }

        /// <summary>
        /// DirectoryNotFoundException is an IOException, so a revision folder removed after
        /// GetFullPathToWrite created it is recreated and the open is tried once more. Other
        /// IOExceptions take the same path: the folder already exists, so the open is simply
        /// retried. If the folder cannot be made to exist, the original exception is rethrown.
        /// </summary>
        static FileStream CreateWriteFileStreamWithDeletedDirectoryProtection(string path)
        {
            try
            {
                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.Write);
            }
            catch (IOException)
            {
                mLog.WarnFormat(
                    "The directory was deleted before the file could be written '{0}'", path);

                if (!CreateDirectoryIfMissing(Path.GetDirectoryName(path)))
                    throw;

                return new FileStream(
                    path,
                    FileMode.OpenOrCreate,
                    FileAccess.Write);
            }
        }

        /// <summary>
        /// Deletes any existing destination first because File.Move fails when the target exists.
        /// With maxRetries 3, failures on attempts 1 and 2 pause 50 ms and 200 ms (attempt squared
        /// times 50), and a third failure is rethrown. A missing source is rethrown at once, since
        /// retrying cannot bring it back.
        /// </summary>
        static void MoveWithRetries(string srcPath, string dstPath, int maxRetries)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    if (File.Exists(dstPath))
                        File.Delete(dstPath);

                    File.Move(srcPath, dstPath);

                    // Successful, break the loop
                    return;
                }
                catch (Exception ex)
                {
                    if (!File.Exists(srcPath))
                    {
                        // The temporary file is no longer there. Another thread wrote it
                        // or the folder was removed.
                        mLog.DebugFormat(
                            "File '{0}' cannot be moved to '{1}', because it no longer exist." +
                            "Error: {2}",
                            srcPath,
                            dstPath,
                            ex.Message);

                        throw;
                    }

                    if (attempt == maxRetries)
                    {
                        mLog.ErrorFormat(
                            "File '{0}' cannot be moved to '{1}' after {2} retries. Error: {3}",
                            srcPath,
                            dstPath,
                            maxRetries,
                            ex.Message);

                        throw;
                    }

                    int pauseMs = attempt * attempt * 50;

                    mLog.DebugFormat(
                        "Attemp {0} to move file '{1}' to '{2}' fails. We will retry after {3}ms. Error: {4}",
                        attempt,
                        srcPath,
                        dstPath,
                        pauseMs,
                        ex.Message);

                    Thread.Sleep(pauseMs);
                }
            }

            // Reached only when maxRetries is below 1, because by its last attempt every loop pass
            // either returns or throws.
            throw new Exception(string.Format(
                "File '{0}' cannot be moved to '{1}'.", srcPath, dstPath));
        }

        /// <summary>
        /// Never throws from a failed delete. It returns on success, when the file is already gone,
        /// or after maxRetries failures, pausing attempt squared times 50 ms between tries (50 ms,
        /// then 200 ms for three retries). A path that does not exist returns immediately without
        /// any attempt.
        /// </summary>
        internal static void TryDeleteWithRetries(string path, int maxRetries)
        {
            int attempt = 0;

            while (File.Exists(path))
            {
                attempt++;

                try
                {
                    File.Delete(path);
                    return;
                }
                catch (Exception ex)
                {
                    if (!File.Exists(path))
                    {
                        // File was already removed by another thread. No need to log as error.
                        mLog.DebugFormat(
                            "File '{0}' cannot be deleted, because it no longer exist. " +
                            "Error: {1}", path, ex.Message);

                        return;
                    }

                    if (attempt == maxRetries)
                    {
                        // File could be in use by another process. We can't delete it now,
                        // but we will try again in the next miss event. We will log it as info.
                        mLog.InfoFormat(
                            "File '{0}' cannot be deleted after {1} retries. Error: {2}",
                            path,
                            maxRetries,
                            ex.Message);

                        return;
                    }

                    int pauseMs = attempt * attempt * 50;
                    mLog.DebugFormat(
                        "Attemp {0} to delete file '{1}' fails. We will retry after {2}ms. " +
                        "Error: {3}",
                        attempt,
                        path,
                        pauseMs,
                        ex.Message);

                    Thread.Sleep(pauseMs);
                }
            }
        }

        /// <summary>
        /// Returns whether the folder exists afterwards, so a failed CreateDirectory still counts
        /// as success when the folder was created elsewhere in the meantime.
        /// </summary>
        static bool CreateDirectoryIfMissing(string path)
        {
            if (Directory.Exists(path))
                return true;

            // The folder may be deleted even after the "exists" check above and another
            // thread / process may create the directory before CreateDirectory runs.
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch
            {
                return Directory.Exists(path);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

        /// <summary>
        /// Shared limit for the move and the cleanup delete of temporary files.
        /// </summary>
        const int MAX_RETRIES = 3;
    }
}
