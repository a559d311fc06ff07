/*
 * Upgrades one repository's review comments file from file version 1 (52-byte rows) to file
 * version 2 (61-byte rows). Upgrade returns early unless the file is at version 1, then creates a
 * fresh ".upgrade" destination and opens both files as memory-mapped storage files.
 * UpgradeCommentFile acquires the source for replacement, reserves space in the destination,
 * converts every whole row through UpgradeComments, and commits the replacement using the ".v1"
 * suffix. On any failure the source replacement is rolled back, the destination file is deleted,
 * and the exception is rethrown.
 */
using System;
using System.IO;
using Codice.CM.Server;
using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.Common.Purge;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeCodeReviewCommentFromVersion1ToVersion2
    {
        public static void Upgrade(
            UInt32 orgId,
            RepId repId,
            bool bIsMultiInstance,
            StorageFilePaths storageFilePaths,
            ShareFolder shareFolder)
        {
            string srcPath = storageFilePaths.GetRepositoryReviewCommentsFile(orgId, repId);

            // Any other version, including one already upgraded, makes this a no-op, so calling it
            // again after success does nothing.
            if (MemoryMappedStorageFile.GetFileVersion(srcPath) != BASE_FILE_VERSION)
                return;

            string dstPath = srcPath + UPGRADE_SUFFIX;

            // Removes a leftover destination from an earlier failed run so Create starts from an
            // empty file.
            if (File.Exists(dstPath))
                File.Delete(dstPath);

            MemoryMappedStorageFile.Create(dstPath, TARGET_FILE_VERSION);

            try
            {
                StandardPerfMemoryMappedFile srcFile = MemoryMappedStorageFile.BuildStandard(
                    srcPath,
                    BASE_FILE_VERSION,
                    (int)BASE_LENGTH_OF,
                    bIsMultiInstance,
                    shareFolder,
                    null,
                    Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                // The destination is opened with the multi-instance flag off, whatever the source
                // uses.
                StandardPerfMemoryMappedFile dstFile = MemoryMappedStorageFile.BuildStandard(
                    dstPath,
                    TARGET_FILE_VERSION,
                    (int)TARGET_LENGTH_OF,
                    false,
                    shareFolder,
                    null,
                    Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                UpgradeCommentFile(srcFile, dstFile);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Review comments upgrade for rep {0} failed. Error:{1}{2}{3}",
                    repId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                // Deleting the partial destination leaves only the source behind, so the next run
                // starts over cleanly.
                if (File.Exists(dstPath))
                    File.Delete(dstPath);

                throw;
            }
        }

        static unsafe void UpgradeCommentFile(
            StandardPerfMemoryMappedFile srcFile,
            IMemoryMappedStorageFile dstFile)
        {
            long srcSize;
            byte* srcData = srcFile.AcquireForReplace(out srcSize);

            try
            {
                // Integer division counts whole rows only; for example srcSize = DATA_ROW_OFFSET +
                // 3*52 + 10 gives dataSize 3 and dstSize 3*61 = 183, and the trailing 10 bytes are
                // ignored.
                long dataSize = (srcSize - StorageUtils.DATA_ROW_OFFSET) / BASE_LENGTH_OF;
                long dstSize = TARGET_LENGTH_OF * dataSize;

                long dstOffset;
                // Space for all converted rows is reserved up front; dstOffset is where the first
                // converted row must be written.
                byte* dstData = dstFile.AcquireAppendPointer(dstSize, out dstOffset);

                try
                {
                    UpgradeComments(
                        srcData, srcSize,
                        dstData, dstOffset);
                }
                finally
                {
                    // Released in finally with the full reserved size, even when conversion throws
                    // part way.
                    dstFile.ReleaseAppendPointer(dstSize);
                }

                // Commit happens only after the append pointer is released; an exception from any
                // earlier step reaches the catch and rolls back instead.
                srcFile.CommitForReplace(dstFile.FilePath, BASE_SUFFIX);
            }
            catch
            {
                // Rolls back the replacement acquired above and rethrows, so the outer Upgrade can
                // delete the destination file.
                srcFile.RollbackForReplace();
                throw;
            }
        }

        static unsafe void UpgradeComments(
            byte* srcData,
            long srcLength,
            byte* dstData,
            long dstOffset)
        {
            long writePosition = dstOffset;

            // The bound readPosition + SIZE_OF <= srcLength stops before a partial trailing row,
            // so a row is never read past the end of the source.
            for (long readPosition = StorageUtils.DATA_ROW_OFFSET;
                    readPosition + ReviewCommentRow_Version1.SIZE_OF <= srcLength;
                    readPosition += ReviewCommentRow_Version1.SIZE_OF)
            {
                ReviewCommentRow_Version1 commentVersion0 =
                    *((ReviewCommentRow_Version1*)(srcData + readPosition));

                ReviewCommentRow_Version2 commentVersion1 = ConvertVersion0ToVersion1(ref commentVersion0);

                ReviewCommentRow_Version2* commentVersion1Ptr =
                    (ReviewCommentRow_Version2*)(dstData + writePosition);
                *commentVersion1Ptr = commentVersion1;

                writePosition += ReviewCommentRow_Version2.SIZE_OF;
            }
        }

        /// <summary>
        /// Version 1 fields are copied in order, and the four values that version 1 lacks are
        /// filled with -1, -1, 0 and -1.
        /// </summary>
        static ReviewCommentRow_Version2 ConvertVersion0ToVersion1(
            ref ReviewCommentRow_Version1 commentVersion0)
        {
            return new ReviewCommentRow_Version2(
                commentVersion0.Id,
                ReviewCommentRow_Version1.GetGuidArray(ref commentVersion0),
                commentVersion0.OwnerId,
                commentVersion0.Timestamp,
                commentVersion0.LocationSpecOffset,
                commentVersion0.ReviewId,
                commentVersion0.RevisionId,
                -1,
                -1,
                0,
                -1);
        }

        /// <summary>
        /// Row sizes grow from 52 to 61 bytes, so each converted row needs 9 more bytes than it had
        /// in the source.
        /// </summary>
        const int BASE_FILE_VERSION = 1;
        const long BASE_LENGTH_OF = 52;

        const int TARGET_FILE_VERSION = 2;
        const long TARGET_LENGTH_OF = 61;

        /// <summary>
        /// The destination path is the source path plus ".upgrade"; ".v1" is the suffix passed when
        /// committing the replacement.
        /// </summary>
        const string UPGRADE_SUFFIX = ".upgrade";
        const string BASE_SUFFIX = ".v1";

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
