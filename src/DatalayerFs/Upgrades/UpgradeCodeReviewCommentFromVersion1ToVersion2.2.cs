/*
 * Converts a repository's review comments file from format version 1 to version 2 by copying each
 * fixed-size row into a new temporary file, which is then handed to the source for replacement.
 * Upgrade checks the version, prepares the temporary file and maps both files. UpgradeCommentFile
 * locks the source for replacement and reserves space in the target. UpgradeComments walks the
 * rows, and ConvertVersion0ToVersion1 builds each new row. Any failure rolls the source back,
 * deletes the temporary file and rethrows.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeCodeReviewCommentFromVersion1ToVersion2
    {
        public static void Upgrade(
            uint orgId,
            RepId repId,
            bool bIsMultiInstance,
            StorageFilePaths storageFilePaths,
            ShareFolder shareFolder)
        {
            string reviewCommentsFilePath = storageFilePaths.GetRepositoryReviewCommentsFile(orgId, repId);

            // Only a file at exactly version 1 is converted. Any other version returns without
            // touching anything, so calling this again after a successful upgrade does nothing.
            if (MemoryMappedStorageFile.GetFileVersion(reviewCommentsFilePath) != BASE_FILE_VERSION)
                return;

            // A temporary file left by an earlier interrupted run is removed first, so Create
            // starts from an empty file.
            string reviewCommentsUpgradeTmpPath = reviewCommentsFilePath + ".upgrade";
            if (File.Exists(reviewCommentsUpgradeTmpPath))
                File.Delete(reviewCommentsUpgradeTmpPath);

            MemoryMappedStorageFile.Create(
                reviewCommentsUpgradeTmpPath, TARGET_FILE_VERSION);

            try
            {
                // The source is opened with 52-byte rows and the caller's multi-instance flag. The
                // temporary target uses 61-byte rows and is always opened single-instance. Both
                // sizes must match the strides in UpgradeComments.
                StandardPerfMemoryMappedFile reviewCommentsFileV1 =
                    MemoryMappedStorageFile.BuildStandard(reviewCommentsFilePath,
                        BASE_FILE_VERSION,
                        52,
                        bIsMultiInstance,
                        shareFolder,
                        null,
                        SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                StandardPerfMemoryMappedFile reviewCommentsFileUpgradeTmp =
                    MemoryMappedStorageFile.BuildStandard(reviewCommentsUpgradeTmpPath,
                        TARGET_FILE_VERSION,
                        61,
                        false,
                        shareFolder,
                        null,
                        SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                UpgradeCommentFile(
                    reviewCommentsFileV1,
                    reviewCommentsFileUpgradeTmp);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Review comments upgrade for rep {0} failed. Error:{1}{2}{3}",
                        repId,
                        ex.Message,
                        Environment.NewLine,
                        ex.StackTrace);

                // The temporary file is deleted after logging so the next run starts fresh, and
                // the exception is rethrown to the caller.
                if (File.Exists(reviewCommentsUpgradeTmpPath))
                    File.Delete(reviewCommentsUpgradeTmpPath);

                throw;
            }
        }

        static unsafe void UpgradeCommentFile(
            StandardPerfMemoryMappedFile srcFile,
            IMemoryMappedStorageFile dstFile)
        {
            long srcLength;
            byte* srcData = srcFile.AcquireForReplace(out srcLength);
            try
            {
                // The row count ignores the first 10 bytes and any trailing partial row. For
                // example, a 166-byte source gives (166 - 10) / 52 = 3 rows and a target
                // reservation of 3 × 61 = 183 bytes.
                long numCommentsToUpgrade = (srcLength - 10) / 52;

                long dstLength = 61 * numCommentsToUpgrade;

                long dstOffset;
                byte* dstData = dstFile.AcquireAppendPointer(dstLength, out dstOffset);
                try
                {
                    UpgradeComments(
                        srcData, srcLength,
                        dstData, dstOffset);
                }
                finally
                {
                    // The reserved length is released in full even if conversion throws; the outer
                    // catch then rolls the source back.
                    dstFile.ReleaseAppendPointer(dstLength);
                }

                // This is reached only after every row has been written. The ".v1" suffix matches
                // the base version.
                srcFile.CommitForReplace(dstFile.FilePath, ".v1");
            }
            catch
            {
                srcFile.RollbackForReplace();
                throw;
            }
        }

        static unsafe void UpgradeComments(
            byte* srcData, long srcLength,
            byte* dstData, long dstOffset)
        {
            long dstOffsetToUse = dstOffset;

            // Rows start after the first 10 bytes and only whole 52-byte rows are read, so this
            // loop visits exactly the count computed in UpgradeCommentFile.
            for (long offsetToUse = 10;
                 offsetToUse + 52 <= srcLength;
                 offsetToUse += 52)
            {
                // The row is copied out of mapped memory by value before it is converted.
                ReviewCommentRow_Version1 commentVersion1 =
                    *(ReviewCommentRow_Version1*) (srcData + offsetToUse);

                ReviewCommentRow_Version2* dstRow =
                    (ReviewCommentRow_Version2*) (dstData + dstOffsetToUse);

                *dstRow = ConvertVersion0ToVersion1(ref commentVersion1);

                dstOffsetToUse += 61;
            }
        }

        static ReviewCommentRow_Version2 ConvertVersion0ToVersion1(ref ReviewCommentRow_Version1 commentVersion0)
        {
            // Existing fields are carried across unchanged, and the four trailing constructor
            // arguments are filled with -1, -1, 0 and -1 for every row.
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

        const int BASE_FILE_VERSION= 1;
        const int TARGET_FILE_VERSION = 2;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
