/*
 * Upgrades a memory-mapped storage file of fixed-size records to a new version by having an
 * IUpgradeContent copy raw bytes from the mapped source into a mapped temporary file. UpgradeFile
 * creates the temporary file at the target version and opens both files, passing each its record
 * size. PerformUpgrade takes the source for replace and sizes an append region from the source
 * record count and the target record size. It runs the conversion, rejects output larger than that
 * region, and then commits the replace with a ".v" plus base-version backup suffix. Any failure
 * rolls back both the append and the replace.
 */
namespace DatalayerFs.Upgrades
{
    using System;
    using System.IO;

    using Codice.CM.Server;

    using DatalayerFs.Utils;
    using DatalayerFs.Utils.Helpers;

    internal unsafe static class UpgradeMemoryMappedStorageFile
    {
        /// <summary>
        /// Implementations read srcLength bytes from srcData and write upgraded records at dstData
        /// plus dstOffset. They report the byte count in sizeWritten, which PerformUpgrade caps at
        /// its computed maximum.
        /// </summary>
        public interface IUpgradeContent
        {
            void Upgrade(
                byte* srcData,
                long srcLength,
                byte* dstData,
                long dstOffset,
                out long sizeWritten);
        }

        internal static void UpgradeFile(
            string filePath,
            string upgradeTmpPath,
            short baseVersion,
            short baseVersionStructSize,
            short targetVersion,
            short targetVersionStructSize,
            IUpgradeContent upgradeContent,
            IActiveAlertTopic metadataAlertTopic)
        {
            // The temporary file is created before Build opens it at the target version and record
            // size.
            MemoryMappedStorageFile.Create(upgradeTmpPath, targetVersion);

            // Both files are opened with the silent alert topic, so problems while opening them
            // raise no alerts through that channel.
            StandardPerfMemoryMappedFile baseFile = StandardPerfMemoryMappedFile.Build(
                filePath, baseVersion, baseVersionStructSize,
                null, SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            StandardPerfMemoryMappedFile upgradeFile = StandardPerfMemoryMappedFile.Build(
                upgradeTmpPath, targetVersion, targetVersionStructSize,
                null, SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

            PerformUpgrade(
                baseFile, upgradeFile, 
                baseVersion, baseVersionStructSize, targetVersion, targetVersionStructSize,
                upgradeContent);
        }

        /// <summary>
        /// Converts the records under a replace lock on the original. The append is kept only with
        /// the bytes actually written, and the original is replaced by the upgraded file only if
        /// the conversion and the size check both succeed.
        /// </summary>
        static void PerformUpgrade(
            StandardPerfMemoryMappedFile originalFile,
            IMemoryMappedStorageFile upgradeFile,
            short baseVersion,
            short baseVersionStructSize,
            short targetVersion,
            short targetVersionStructSize,
            IUpgradeContent upgradeContent)
        {
            long dummy;
            byte* originalData = originalFile.AcquireForReplace(out dummy);

            try
            {
                // The value returned with the source pointer serves as the source length and as
                // the base for the record count.
                long originalFileOffset = dummy;
                // Ten bytes are subtracted before dividing by the base record size, with integer
                // division. For example, an offset of 210 with 20-byte records gives 10 records,
                // and so does 215.
                long recordsCount = (originalFileOffset - 10) / baseVersionStructSize;
                // The upper bound for the output is one target record per source record. For
                // example, 10 records at 30 bytes each allow 300 bytes.
                long maxSize = recordsCount * targetVersionStructSize;

                long sizeWritten = 0;
                long upgradeFileOffset;
                byte* upgradeData = upgradeFile.AcquireAppendPointer(maxSize, out upgradeFileOffset);
                try
                {
                    upgradeContent.Upgrade(
                        originalData,
                        originalFileOffset,
                        upgradeData,
                        upgradeFileOffset,
                        out sizeWritten);

                    // Output beyond the reserved region is treated as a failed upgrade rather than
                    // kept.
                    if (sizeWritten > maxSize)
                    {
                        string errorMsg = string.Format(
                            "Upgrade from version {0} to version {1} failed."
                            + " The upgrade wrote more bytes than the maximum expected."
                            + " Expected at most {2} bytes ({3} rows * {4} bytes per row)."
                            + "The upgrade wrote {5} bytes instead.",
                            baseVersion, targetVersion, maxSize, recordsCount, targetVersionStructSize, sizeWritten);
                        throw new Exception(errorMsg);
                    }
                }
                catch
                {
                    // Zeroing before the rethrow makes the release below keep none of the partly
                    // written bytes. This also covers the oversize exception thrown just above.
                    sizeWritten = 0;
                    throw;
                }
                finally
                {
                    // The append region is released on every path, with only sizeWritten bytes
                    // kept.
                    upgradeFile.ReleaseAppendPointer(sizeWritten);
                }

                // The upgraded file replaces the original, and the original is kept under the
                // base-version suffix, e.g. ".v2" when upgrading from version 2.
                originalFile.CommitForReplace(upgradeFile.FilePath, ".v" + baseVersion);
            }
            catch
            {
                // Failures in the conversion, the size check or the commit all undo the replace
                // before propagating.
                originalFile.RollbackForReplace();
                throw;
            }
        }
    }
}
