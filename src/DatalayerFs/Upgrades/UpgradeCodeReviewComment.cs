/*
 * Defines the single upgrade step that rewrites review comment storage from row version 2 to row
 * version 3. UpgradeContent hands the file paths, both versions, both row sizes and this object to
 * UpgradeMemoryMappedStorageFile.UpgradeFile, which calls back into Upgrade with raw source and
 * destination pointers. Upgrade walks the source rows at a fixed stride, converts each one, and
 * packs the results contiguously into the destination.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeCodeReviewComment
    {
        /// <summary>
        /// Exposed as a list of IUpgradeVersion so it can be passed to UpgradeFile.IsNeeded and
        /// UpgradeFile.Upgrade, which match steps by BaseVersion.
        /// </summary>
        public static readonly List<UpgradeFile.IUpgradeVersion> Upgrades = new List<UpgradeFile.IUpgradeVersion>
        {
            new FromVersion2To3()
        };

        /// <summary>
        /// Implements both interfaces explicitly, so these members are reachable only through an
        /// interface reference.
        /// </summary>
        sealed class FromVersion2To3 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion
            {
                get
                {
                    return ReviewCommentRow_Version2.VERSION;
                }
            }

            short UpgradeFile.IUpgradeVersion.TargetVersion
            {
                get
                {
                    return ReviewCommentRow_Version3.VERSION;
                }
            }

            unsafe void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                Codice.CM.Server.IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    ReviewCommentRow_Version2.VERSION,
                    ReviewCommentRow_Version2.SIZE_OF,
                    ReviewCommentRow_Version3.VERSION,
                    ReviewCommentRow_Version3.SIZE_OF,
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
                // Grows by one version 3 row size per source row, so for N source rows the caller
                // is told N * ReviewCommentRow_Version3.SIZE_OF bytes were written.
                sizeWritten = 0;

                long dstWritePosition = dstOffset;

                // Reading starts past the header at DATA_ROW_OFFSET and steps by the version 2 row
                // size, so each pointer cast lands on the start of a row.
                for (long srcReadOffset = StorageUtils.DATA_ROW_OFFSET;
                     srcReadOffset < srcLength;
                     srcReadOffset += ReviewCommentRow_Version2.SIZE_OF)
                {
                    ReviewCommentRow_Version2 commentVersion2 =
                        *((ReviewCommentRow_Version2*)(srcData + srcReadOffset));

                    ReviewCommentRow_Version3 commentVersion3 =
                        ConvertVersion2ToVersion3(ref commentVersion2);

                    *((ReviewCommentRow_Version3*)(dstData + dstWritePosition))
                        = commentVersion3;

                    // Destination rows are packed back to back from dstOffset, independent of the
                    // source stride.
                    dstWritePosition += ReviewCommentRow_Version3.SIZE_OF;
                    sizeWritten += ReviewCommentRow_Version3.SIZE_OF;
                }
            }

            /// <summary>
            /// Timestamp is passed twice, so both timestamp slots of the version 3 row start out
            /// holding the same original value; every other field is copied unchanged.
            /// </summary>
            static ReviewCommentRow_Version3 ConvertVersion2ToVersion3(
                ref ReviewCommentRow_Version2 commentVersion2)
            {
                return new ReviewCommentRow_Version3(
                    commentVersion2.Id,
                    ReviewCommentRow_Version2.GetGuidArray(ref commentVersion2),
                    commentVersion2.OwnerId,
                    commentVersion2.Timestamp,
                    commentVersion2.Timestamp,
                    commentVersion2.LocationSpecOffset,
                    commentVersion2.ReviewId,
                    commentVersion2.RevisionId,
                    commentVersion2.ChangesetId,
                    commentVersion2.ParentCommentId,
                    commentVersion2.Type,
                    commentVersion2.AppliedInChangesetId);
            }
        }
    }
}
