/*
 * Upgrades a locked storage file from one format version to the next by streaming it into a fresh
 * temporary file and then swapping that file into place. UpgradeFile opens the source at its base
 * version and a newly created temporary file at the target version. It hands a reader and an
 * append writer to an IUpgradeContent implementation, which does the row-by-row conversion. The
 * result is committed only if the conversion succeeds. ReplaceUpgradedFile then renames the
 * original to a versioned backup and moves the upgraded file onto the original path.
 */
namespace DatalayerFs.Upgrades
{
    using System;

    using Codice.CM.Common.Serialization;
    using Codice.CM.Server;
    using Codice.LogWrapper;

    internal static class UpgradeLockedStorageFile
    {
        internal static void UpgradeFile(
            string filePath,
            string upgradeTmpPath,
            short baseVersion,
            short targetVersion,
            IUpgradeContent upgradeContent,
            IActiveAlertTopic metadataAlertTopic)
        {
            LockedStorageFile baseFile = LockedStorageFile.Build(filePath, baseVersion, metadataAlertTopic);

            // The temporary file must exist with the target version before Build can open it.
            LockedStorageFile.Create(upgradeTmpPath, targetVersion);

            LockedStorageFile upgradeFile = LockedStorageFile.Build(
                upgradeTmpPath, targetVersion, metadataAlertTopic);

            long srcLength;
            PlasticBinaryReader srcReader = baseFile.AcquireBinaryReaderForUpgrade(out srcLength);

            try
            {
                PlasticBinaryWriter dstWriter = upgradeFile.AcquireBinaryWriterForAppend();

                try
                {
                    // The content callback must leave every upgraded byte in dstWriter;
                    // CommitForAppend runs only after it returns without throwing.
                    upgradeContent.Upgrade(srcReader, srcLength, dstWriter);
                    upgradeFile.CommitForAppend(dstWriter);
                }
                catch
                {
                    // Any failure in the conversion or the commit discards the pending appends
                    // before the exception propagates.
                    upgradeFile.RollbackForAppend(dstWriter);
                    throw;
                }
            }
            finally
            {
                // The source reader is closed on both the success and the failure path, so the
                // base file is released before the rename below.
                srcReader.Close();
            }

            // Reached only after a successful commit, because any exception above skips this call.
            ReplaceUpgradedFile(filePath, upgradeTmpPath, baseVersion, metadataAlertTopic);
        }

        public interface IUpgradeContent
        {
            void Upgrade(
                PlasticBinaryReader srcReader,
                long srcLength,
                PlasticBinaryWriter dstWriter);
        }

        /// <summary>
        /// Keeps the original as a backup before moving the upgraded file in. If that move fails,
        /// it tries to put the backup back. The caller always sees the original exception.
        /// </summary>
        static void ReplaceUpgradedFile(
            string baseFilePath,
            string upgradedFilePath,
            short baseVersion,
            IActiveAlertTopic metadataAlertTopic)
        {
            // The backup name is the original path plus ".v" and the base version, e.g. "x.dat" at
            // version 1 becomes "x.dat.v1"; with overwrite an older backup of that name is
            // replaced.
            string baseNewFilePath = baseFilePath + ".v" + baseVersion;

            System.IO.File.Move(baseFilePath, baseNewFilePath, overwrite: true);

            try
            {
                System.IO.File.Move(upgradedFilePath, baseFilePath, true);
            }
            catch
            {
                try
                {
                    // Restores the backup so the original path is not left empty after a failed
                    // move of the upgraded file.
                    System.IO.File.Move(baseNewFilePath, baseFilePath, true);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Cannot restore the backup file for '{0}' due to: {1}",
                        baseFilePath,
                        ex.Message);

                    // A failed restore is both logged and raised on the alert topic, since the
                    // file at the original path may now be missing.
                    metadataAlertTopic.Error(
                        "Cannot restore the file '{0}' after upgrade error. Error: {1}",
                        baseFilePath,
                        ex.Message);
                }
                throw;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
