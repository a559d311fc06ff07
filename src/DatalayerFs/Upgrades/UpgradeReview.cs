/*
 * Converts review storage files from row layout version 2 to version 3. The Upgrades list exposes
 * the one step through UpgradeFile.IUpgradeVersion. Its UpgradeContent passes the paths, both
 * version numbers and both row lengths to UpgradeMemoryMappedStorageFile.UpgradeFile, along with
 * itself as the IUpgradeContent whose Upgrade rewrites the rows. This step drops empty rows, so
 * the output can hold fewer rows than the input.
 */
using System.Collections.Generic;

using Codice.CM.Server;

namespace DatalayerFs.Upgrades

{
    //Contains all the reviews upgrades in order

    internal static class UpgradeReview
    {
        //Write here all the upgrade version classes for each reviews version to upgrade review version
        //until the current version inside
        internal static readonly List<UpgradeFile.IUpgradeVersion> Upgrades = new()
        {
            new FromVersion2To3()
        };

        /// <summary>
        /// Both interfaces are implemented explicitly, so these members are reachable only through
        /// the interface types.
        /// </summary>
        private sealed class FromVersion2To3 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion { get { return 2; } }
            short UpgradeFile.IUpgradeVersion.TargetVersion { get { return 3; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // The literals 2 and 3 repeat BaseVersion and TargetVersion, and the lengths must
                // be the strides Upgrade uses when it reads and writes rows.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    2,
                    ReviewRow_Version2.ROW_LENGTH,
                    3,
                    ReviewRow_Version3.ROW_LENGTH,
                    this,
                    metadataAlertTopic);
            }

            unsafe void UpgradeMemoryMappedStorageFile.IUpgradeContent.Upgrade(
                byte* srcData,
                long srcLength,
                byte* dstData,
                long dstOffset,
                out long sizeWritten)
            {
                sizeWritten = 0;
                long dstPos = dstOffset;

                // Rows start right after the file header and are read with the v2 row length as
                // stride.
                for (long srcPos = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
                     srcPos < srcLength;
                     srcPos += ReviewRow_Version2.ROW_LENGTH)
                {
                    ReviewRow_Version2 reviewVersion2 = *(ReviewRow_Version2*)(srcData + srcPos);
                    // Empty rows are skipped without advancing dstPos, so later rows move up.
                    // Three v2 rows with an empty middle one give two v3 rows and sizeWritten = 2
                    // × ReviewRow_Version3.ROW_LENGTH.
                    if (ReviewRow_Version2.IsEmpty(ref reviewVersion2))
                        continue;

                    ReviewRow_Version3* reviewVersion3 = (ReviewRow_Version3*)(dstData + dstPos);
                    *reviewVersion3 = ConvertVersion2ToVersion3(ref reviewVersion2);
                    dstPos += ReviewRow_Version3.ROW_LENGTH;
                    sizeWritten += ReviewRow_Version3.ROW_LENGTH;
                }
            }

            private static ReviewRow_Version3 ConvertVersion2ToVersion3(
                ref ReviewRow_Version2 reviewVersion2)
            {
                // Each v2 field is carried over, with the Guid passed as an array from
                // GetGuidArray; the last two arguments are fixed at 0 and -1 for every upgraded
                // row.
                return new ReviewRow_Version3(
                    reviewVersion2.Id,
                    ReviewRow_Version2.GetGuidArray(ref reviewVersion2),
                    reviewVersion2.OwnerId,
                    reviewVersion2.Timestamp,
                    reviewVersion2.ModifiedTimestamp,
                    reviewVersion2.TitleOffset,
                    reviewVersion2.TargetId,
                    reviewVersion2.Status,
                    reviewVersion2.TargetType,
                    reviewVersion2.LockedReviewers,
                    reviewVersion2.LockedDevelopers,
                    0,
                    -1
                    );
            }
        }
    }
}
