/*
 * Upgrades workspace tree revision storage files from row version 1 up to version 4 in three
 * chained steps. Each step's UpgradeContent passes both version numbers and row lengths to
 * UpgradeMemoryMappedStorageFile.UpgradeFile, with itself as the
 * UpgradeMemoryMappedStorageFile.IUpgradeContent. Its Upgrade converts every row after the file
 * header into the next layout, packs the results from dstOffset and reports the bytes written; no
 * row is skipped. Scalar fields carry across unchanged. The steps differ in which fixed-size
 * buffers they copy and in where the hash algorithm value comes from.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Contains all the workspacetree revisions upgrades in order
    /// </summary>
    internal static class UpgradeWorkspaceTreeRevision
    {
        /// <summary>
        /// Write here all the upgrade version classes for each revision version to upgrade revision version
        /// until the current version inside
        /// </summary>
        internal static readonly List<UpgradeFile.IUpgradeVersion> Upgrades = new()
        {
            new FromVersion1To2(),
            new FromVersion2To3(),
            new FromVersion3To4()
        };

        private sealed class FromVersion1To2 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion { get { return 1; } }
            short UpgradeFile.IUpgradeVersion.TargetVersion { get { return 2; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // The literals 1 and 2 must keep matching BaseVersion and TargetVersion, and the
                // lengths must keep matching the strides used in Upgrade.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    1,
                    WorkspaceTreeRevisionRow_Version1.ROW_LENGTH,
                    2,
                    WorkspaceTreeRevisionRow_Version2.ROW_LENGTH,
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
                // The hash algorithm comes from GetHashAlgorithmForUpgrade once per file, not from
                // the v1 rows, and every upgraded row gets that value.
                byte hashAlgorithm = (byte)GetHashAlgorithmForUpgrade.Get();
                sizeWritten = 0;
                long dstPos = dstOffset;

                // Each iteration writes one v2 row, so N source rows give sizeWritten = N ×
                // WorkspaceTreeRevisionRow_Version2.ROW_LENGTH.
                for (long srcPos = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
                     srcPos < srcLength;
                     srcPos += WorkspaceTreeRevisionRow_Version1.ROW_LENGTH)
                {
                    WorkspaceTreeRevisionRow_Version1 wktRevV1 = *(WorkspaceTreeRevisionRow_Version1*)(srcData + srcPos);
                    WorkspaceTreeRevisionRow_Version2* wktRevlV2 = (WorkspaceTreeRevisionRow_Version2*)(dstData + dstPos);
                    *wktRevlV2 = ConvertVersion1ToVersion2(ref wktRevV1, hashAlgorithm);
                    dstPos += WorkspaceTreeRevisionRow_Version2.ROW_LENGTH;
                    sizeWritten += WorkspaceTreeRevisionRow_Version2.ROW_LENGTH;
                }
            }

            /// <summary>
            /// Copies the scalar fields and sets the supplied hash algorithm. Hash is the only
            /// fixed-size buffer copied here, so any other buffer in the v2 row keeps the zeros
            /// from new().
            /// </summary>
            private static unsafe WorkspaceTreeRevisionRow_Version2 ConvertVersion1ToVersion2(
                ref WorkspaceTreeRevisionRow_Version1 entry,
                byte hashAlgorithm)
            {
                WorkspaceTreeRevisionRow_Version2 wktRev = new()
                {
                    Id = entry.Id,
                    ItemId = entry.ItemId,
                    ParentId = entry.ParentId,
                    ChangesetId = entry.ChangesetId,
                    BranchId = entry.BranchId,
                    Size = entry.Size,
                    Timestamp = entry.Timestamp,
                    RepId = entry.RepId,
                    RepModuleId = entry.RepModuleId,
                    OwnerIndex = entry.OwnerIndex,
                    Type = entry.Type,
                    HashAlgorithm = hashAlgorithm
                };

                // entry is a ref parameter, so its fixed buffer must be pinned with fixed to get a
                // pointer; wktRev is a local, so its buffer is addressable directly.
                fixed (byte* pHashV1 = entry.Hash)
                {
                    Span<byte> hashV1 = new(pHashV1, WorkspaceTreeRevisionRow_Version1.HASH_LENGTH);
                    Span<byte> hashV2 = new(wktRev.Hash, WorkspaceTreeRevisionRow_Version2.HASH_LENGTH);
                    // CopyTo throws ArgumentException if the v2 hash length is shorter than the v1
                    // length; if it is longer, the extra v2 bytes stay zero.
                    hashV1.CopyTo(hashV2);
                }

                return wktRev;
            }
        }

        private sealed class FromVersion2To3 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion { get { return 2; } }
            short UpgradeFile.IUpgradeVersion.TargetVersion { get { return 3; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    2,
                    WorkspaceTreeRevisionRow_Version2.ROW_LENGTH,
                    3,
                    WorkspaceTreeRevisionRow_Version3.ROW_LENGTH,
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

                // Uses the same row-for-row walk as FromVersion1To2, with the v2 row length as
                // stride and v3 rows written.
                for (long srcPos = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
                     srcPos < srcLength;
                     srcPos += WorkspaceTreeRevisionRow_Version2.ROW_LENGTH)
                {
                    WorkspaceTreeRevisionRow_Version2 wktRevV2 = *(WorkspaceTreeRevisionRow_Version2*)(srcData + srcPos);
                    WorkspaceTreeRevisionRow_Version3* wktRevlV3 = (WorkspaceTreeRevisionRow_Version3*)(dstData + dstPos);
                    *wktRevlV3 = ConvertVersion2ToVersion3(ref wktRevV2);
                    dstPos += WorkspaceTreeRevisionRow_Version3.ROW_LENGTH;
                    sizeWritten += WorkspaceTreeRevisionRow_Version3.ROW_LENGTH;
                }
            }

            private static unsafe WorkspaceTreeRevisionRow_Version3 ConvertVersion2ToVersion3(
                ref WorkspaceTreeRevisionRow_Version2 entry)
            {
                // HashAlgorithm is copied from the row rather than looked up, since v2 rows
                // already carry it.
                WorkspaceTreeRevisionRow_Version3 wktRev = new()
                {
                    Id = entry.Id,
                    ItemId = entry.ItemId,
                    ParentId = entry.ParentId,
                    ChangesetId = entry.ChangesetId,
                    BranchId = entry.BranchId,
                    Size = entry.Size,
                    Timestamp = entry.Timestamp,
                    RepId = entry.RepId,
                    RepModuleId = entry.RepModuleId,
                    OwnerIndex = entry.OwnerIndex,
                    Type = entry.Type,
                    HashAlgorithm = entry.HashAlgorithm
                };

                fixed (byte* pHashV2 = entry.Hash)
                {
                    // Both spans use the v3 hash length, so that many bytes are read from the v2
                    // hash buffer.
                    Span<byte> hashV2 = new(pHashV2, WorkspaceTreeRevisionRow_Version3.HASH_LENGTH);
                    Span<byte> hashV3 = new(wktRev.Hash, WorkspaceTreeRevisionRow_Version3.HASH_LENGTH);
                    hashV2.CopyTo(hashV3);
                }

                return wktRev;
            }
        }

        private sealed class FromVersion3To4 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion { get { return 3; } }
            short UpgradeFile.IUpgradeVersion.TargetVersion { get { return 4; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // The literals 3 and 4 repeat BaseVersion and TargetVersion; the lengths are the
                // v3 and v4 strides.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    3,
                    WorkspaceTreeRevisionRow_Version3.ROW_LENGTH,
                    4,
                    WorkspaceTreeRevisionRow_Version4.ROW_LENGTH,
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

                // Every v3 row yields one v4 row, so row count and positions are kept.
                for (long srcPos = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
                     srcPos < srcLength;
                     srcPos += WorkspaceTreeRevisionRow_Version3.ROW_LENGTH)
                {
                    WorkspaceTreeRevisionRow_Version3 wktRevV3 = *(WorkspaceTreeRevisionRow_Version3*)(srcData + srcPos);
                    WorkspaceTreeRevisionRow_Version4* wktRevlV4 = (WorkspaceTreeRevisionRow_Version4*)(dstData + dstPos);
                    *wktRevlV4 = ConvertVersion3ToVersion4(ref wktRevV3);
                    dstPos += WorkspaceTreeRevisionRow_Version4.ROW_LENGTH;
                    sizeWritten += WorkspaceTreeRevisionRow_Version4.ROW_LENGTH;
                }
            }

            private static unsafe WorkspaceTreeRevisionRow_Version4 ConvertVersion3ToVersion4(
                ref WorkspaceTreeRevisionRow_Version3 entry)
            {
                // Scalars and HashAlgorithm carry over unchanged; the Guid and Hash buffers are
                // copied after this.
                WorkspaceTreeRevisionRow_Version4 wktRev = new()
                {
                    Id = entry.Id,
                    ItemId = entry.ItemId,
                    ParentId = entry.ParentId,
                    ChangesetId = entry.ChangesetId,
                    BranchId = entry.BranchId,
                    Size = entry.Size,
                    Timestamp = entry.Timestamp,
                    RepId = entry.RepId,
                    RepModuleId = entry.RepModuleId,
                    OwnerIndex = entry.OwnerIndex,
                    Type = entry.Type,
                    HashAlgorithm = entry.HashAlgorithm
                };

                fixed (byte* pGuidV3 = entry.Guid)
                {
                    // The Guid is read with the v3 length into a span of the v4 length. CopyTo
                    // throws if the v4 span is shorter, and bytes past the copied ones stay zero.
                    Span<byte> guidV3 = new(pGuidV3, WorkspaceTreeRevisionRow_Version3.GUID_LENGTH);
                    Span<byte> guidV4 = new(wktRev.Guid, WorkspaceTreeRevisionRow_Version4.GUID_LENGTH);
                    guidV3.CopyTo(guidV4);
                }

                fixed (byte* pHashV3 = entry.Hash)
                {
                    // Both hash spans use WorkspaceTreeRevisionRow_Version4.HASH_LENGTH, so that
                    // many bytes are read from the v3 row.
                    Span<byte> hashV3 = new(pHashV3, WorkspaceTreeRevisionRow_Version4.HASH_LENGTH);
                    Span<byte> hashV4 = new(wktRev.Hash, WorkspaceTreeRevisionRow_Version4.HASH_LENGTH);
                    hashV3.CopyTo(hashV4);
                }
                return wktRev;
            }
        }
    }
}
