/*
 * Upgrades a locked storage file by streaming its content through an IUpgradeContent converter
 * into a newly created temporary file, then swapping the files. UpgradeFile opens the source at
 * the base version and creates the temporary file at the target version. It lets the converter
 * read from the source and append to the temporary file, then commits or rolls back that append.
 * ReplaceUpgradedFile then moves the original aside as a versioned backup and moves the upgraded
 * file into its place.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Upgrades
{
    internal static class UpgradeLockedStorageFile
    {
        public interface IUpgradeContent
        {
            void Upgrade(
                PlasticBinaryReader srcReader,
                long srcLength,
                PlasticBinaryWriter dstWriter);
        }

        internal static void UpgradeFile(
            string filePath,
            string upgradeTmpPath,
            short baseVersion,
            short targetVersion,
            IUpgradeContent upgradeContent,
            IActiveAlertTopic metadataAlertTopic)
        {
            LockedStorageFile srcFile = LockedStorageFile.Build(filePath, baseVersion, metadataAlertTopic);

            LockedStorageFile.Create(upgradeTmpPath, targetVersion);
            LockedStorageFile upgradeTmpFile = LockedStorageFile.Build(upgradeTmpPath, targetVersion, metadataAlertTopic);

            long srcLength;
            PlasticBinaryReader srcReader = srcFile.AcquireBinaryReaderForUpgrade(out srcLength);
            try
            {
                PlasticBinaryWriter upgradeTmpFileWriter =
                    upgradeTmpFile.AcquireBinaryWriterForAppend();

                try
                {
                    upgradeContent.Upgrade(
                        srcReader, srcLength,
                        upgradeTmpFileWriter);

                    // The commit happens only after the converter finishes. Any exception rolls
                    // back the append and propagates, and the source reader is closed in every
                    // case.
                    upgradeTmpFile.CommitForAppend(upgradeTmpFileWriter);
                }
                catch
                {
                    upgradeTmpFile.RollbackForAppend(upgradeTmpFileWriter);
                    throw;
                }
            }
            finally
            {
                srcReader.Close();
            }

            // This runs only after the source reader is closed and the append has committed.
            ReplaceUpgradedFile(
                filePath, upgradeTmpPath, baseVersion, metadataAlertTopic);
        }

        static void ReplaceUpgradedFile(
            string baseFilePath,
            string upgradedFilePath,
            short baseVersion,
            IActiveAlertTopic metadataAlertTopic)
        {
            // For example, with base version 1 the original file F is kept as F.v1, overwriting
            // any existing backup of that name.
            string oldFileVersionPath = baseFilePath + ".v" + baseVersion;

            File.Move(baseFilePath, oldFileVersionPath, true);

            try
            {
                File.Move(upgradedFilePath, baseFilePath, true);
            }
            catch
            {
                // If the upgraded file cannot be moved in, the backup is moved back so the
                // original path exists again. A failure here is only logged and alerted, and the
                // exception from the first move is the one rethrown.
                try { File.Move(oldFileVersionPath, baseFilePath, true); }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Cannot restore the backup file for '{0}' due to: {1}",
                        baseFilePath, ex.Message);
                    metadataAlertTopic.Error(
                        "Cannot restore the file '{0}' after upgrade error. Error: {1}",
                        baseFilePath,
                        ex.Message);
                }
                throw;
            }
        }

        static ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
