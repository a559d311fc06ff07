/*
 * Registers the three upgrade steps for the files-to-upload info file, taking it from version 1
 * through versions 2 and 3 to version 4. Each step calls
 * UpgradeMemoryMappedStorageFile.UpgradeFile with its base and target versions and row sizes. It
 * then receives raw source and target pointers in its Upgrade method, walks the fixed-size source
 * rows, skips empty ones, writes converted rows back to back and reports how many bytes it wrote.
 * Row sizes go from 40 to 60, 60 to 61 and 61 to 73 bytes. UpgradeFile.Upgrade applies the steps
 * in list order.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server;

namespace DatalayerFs.Upgrades
{
    internal static class UpgradeFileToUploadInfo
    {
        /// <summary>
        /// The list must stay sorted by base version, because UpgradeFile.Upgrade makes a single
        /// pass and advances the current version after each step it applies.
        /// </summary>
        internal static readonly List<UpgradeFile.IUpgradeVersion> Upgrades
            = new List<UpgradeFile.IUpgradeVersion>
        {
            new FromVersion1To2(),
            new FromVersion2To3(),
            new FromVersion3To4(),
        };

        sealed class FromVersion1To2 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion
            {
                get { return 1; }
            }

            short UpgradeFile.IUpgradeVersion.TargetVersion
            {
                get { return 2; }
            }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // Besides the versions, this passes the source and target row sizes, 40 and 60,
                // which must agree with the strides in Upgrade below.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    1,
                    40,
                    2,
                    60,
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
                // Only rows actually written are counted, so skipped empty rows shrink the result.
                // For example, three source rows with one empty give 2 × 60 = 120 bytes.
                sizeWritten = 0;

                long dstOffsetToUse = dstOffset;

                // Rows start after the first 10 bytes. Only the start offset is compared with the
                // length, so the source past those 10 bytes is expected to hold whole 40-byte
                // rows.
                for (long offsetToUse = 10;
                     offsetToUse < srcLength;
                     offsetToUse += 40)
                {
                    FileToUploadInfoRow_Version1 infoVersion1 =
                        *(FileToUploadInfoRow_Version1*)(srcData + offsetToUse);

                    if (FileToUploadInfoRow_Version1.IsEmpty(ref infoVersion1))
                        continue;

                    // Rows are written at a running offset rather than the source offset, so rows
                    // after a skipped one close the gap.
                    FileToUploadInfoRow_Version2* dstRow =
                        (FileToUploadInfoRow_Version2*)(dstData + dstOffsetToUse);

                    *dstRow = ConvertVersion1ToVersion2(ref infoVersion1);

                    dstOffsetToUse += 60;
                    sizeWritten += 60;
                }
            }

            static FileToUploadInfoRow_Version2 ConvertVersion1ToVersion2(
                ref FileToUploadInfoRow_Version1 entry)
            {
                // Only the guid, revision, segment count, total size and timestamp go into the
                // version 2 row; no other version 1 field is carried over.
                return new FileToUploadInfoRow_Version2(
                    FileToUploadInfoRow_Version1.GetGuid(ref entry),
                    entry.NewRevisionId,
                    entry.NumSegments,
                    entry.TotalSize,
                    entry.Timestamp);
            }
        }

        sealed class FromVersion2To3 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion
            {
                get { return 2; }
            }

            short UpgradeFile.IUpgradeVersion.TargetVersion
            {
                get { return 3; }
            }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // The new row is one byte longer, and the only new value set in the conversion is
                // the byte-sized HashAlgorithm.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    2,
                    60,
                    3,
                    61,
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
                // Read once per file, before the loop, so every converted row gets the same
                // algorithm value.
                byte hashAlgorithm = (byte)GetHashAlgorithmForUpgrade.Get();

                sizeWritten = 0;

                long dstOffsetToUse = dstOffset;

                for (long offsetToUse = 10;
                     offsetToUse < srcLength;
                     offsetToUse += 60)
                {
                    FileToUploadInfoRow_Version2 infoVersion2 =
                        *(FileToUploadInfoRow_Version2*)(srcData + offsetToUse);

                    if (FileToUploadInfoRow_Version2.IsEmpty(ref infoVersion2))
                        continue;

                    FileToUploadInfoRow_Version3* dstRow =
                        (FileToUploadInfoRow_Version3*)(dstData + dstOffsetToUse);

                    *dstRow = ConvertVersion2ToVersion3(ref infoVersion2, hashAlgorithm);

                    dstOffsetToUse += 61;
                    sizeWritten += 61;
                }
            }

            static unsafe FileToUploadInfoRow_Version3 ConvertVersion2ToVersion3(
                ref FileToUploadInfoRow_Version2 entry,
                byte hashAlgorithm)
            {
                // Scalar fields are copied through the initializer. The Id and Hash buffers are
                // copied separately below.
                FileToUploadInfoRow_Version3 result = new FileToUploadInfoRow_Version3()
                {
                    TotalSize = entry.TotalSize,
                    Timestamp = entry.Timestamp,
                    NewRevisionId = entry.NewRevisionId,
                    NumSegments = entry.NumSegments,
                    HashAlgorithm = hashAlgorithm,
                };

                // entry is a ref parameter, so its buffer must be pinned with fixed; result is a
                // local, so its buffer can be addressed directly. The 16 Id bytes are copied, then
                // the 20 Hash bytes.
                fixed (byte* fromId =
                    &entry.Id[0])
                {
                    var fromSpan = new Span<byte>(fromId, 16);
                    var toSpan = new Span<byte>(&result.Id[0], 16);
                    fromSpan.CopyTo(toSpan);
                }

                fixed (byte* fromHash =
                    &entry.Hash[0])
                {
                    var fromSpan = new Span<byte>(fromHash, 20);
                    var toSpan = new Span<byte>(&result.Hash[0], 20);
                    fromSpan.CopyTo(toSpan);
                }

                return result;
            }
        }

        sealed class FromVersion3To4 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion
            {
                get { return 3; }
            }

            short UpgradeFile.IUpgradeVersion.TargetVersion
            {
                get { return 4; }
            }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // The row sizes 61 and 73 must again match the loop stride and the target
                // increment below.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    3,
                    61,
                    4,
                    73,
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

                long dstOffsetToUse = dstOffset;

                for (long offsetToUse = 10;
                     offsetToUse < srcLength;
                     offsetToUse += 61)
                {
                    FileToUploadInfoRow_Version3 infoVersion2 =
                        *(FileToUploadInfoRow_Version3*)(srcData + offsetToUse);

                    if (FileToUploadInfoRow_Version3.IsEmpty(ref infoVersion2))
                        continue;

                    FileToUploadInfoRow_Version4* dstRow =
                        (FileToUploadInfoRow_Version4*)(dstData + dstOffsetToUse);

                    *dstRow = ConvertVersion3ToVersion4(ref infoVersion2);

                    dstOffsetToUse += 73;
                    sizeWritten += 73;
                }
            }

            static unsafe FileToUploadInfoRow_Version4 ConvertVersion3ToVersion4(
                ref FileToUploadInfoRow_Version3 entry)
            {
                // The hash algorithm byte is now carried over from the row instead of being looked
                // up.
                FileToUploadInfoRow_Version4 result = new FileToUploadInfoRow_Version4()
                {
                    TotalSize = entry.TotalSize,
                    Timestamp = entry.Timestamp,
                    NewRevisionId = entry.NewRevisionId,
                    NumSegments = entry.NumSegments,
                    HashAlgorithm = entry.HashAlgorithm,
                };

                fixed (byte* fromId =
                    &entry.Id[0])
                {
                    var fromSpan = new Span<byte>(fromId, 16);
                    var toSpan = new Span<byte>(&result.Id[0], 16);
                    fromSpan.CopyTo(toSpan);
                }

                fixed (byte* fromHash =
                    &entry.Hash[0])
                {
                    var fromSpan = new Span<byte>(fromHash, 20);
                    var toSpan = new Span<byte>(&result.Hash[0], 32);
                    // The target Hash span is 32 bytes while the source hash is 20. The span is
                    // cleared first, so bytes 20 to 31 stay zero after the copy.
                    toSpan.Clear();
                    fromSpan.CopyTo(toSpan);
                }

                return result;
            }
        }
    }
}
