/*
 * Upgrades revision storage files and their id-to-offset index files, each through its own chain
 * of version steps. Every step implements UpgradeFile.IUpgradeVersion. Its UpgradeContent passes
 * both versions and both row lengths to UpgradeMemoryMappedStorageFile.UpgradeFile, together with
 * itself as the UpgradeMemoryMappedStorageFile.IUpgradeContent that rewrites the rows. Revision
 * steps convert every row with no empty check, so row n of the old file stays row n of the new
 * one. Index steps rely on that: they keep each Id and recompute its Offset with the same pair of
 * revision row lengths as the revision step of the same version.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server;
using DatalayerFs.Serializers;

namespace DatalayerFs.Upgrades
{
    //Contains all the revisions upgrades in order

    internal static class UpgradeRevision
    {
        //Write here all the upgrade version classes for each revision version to upgrade revision version
        //until the current version inside
        internal static readonly List<UpgradeFile.IUpgradeVersion> Upgrades = new()
        {
            new FromVersion1To2(),
            new FromVersion2To3()
        };

        //Write here all the upgrade version classes for each indexes version to upgrade index version
        //until the current version inside
        internal static readonly List<UpgradeFile.IUpgradeVersion> IndexUpgrades = new()
        {
            new IndexFromVersion1To2(),
            new IndexFromVersion2To3()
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
                // The literals 1 and 2 repeat BaseVersion and TargetVersion, and the row lengths
                // must match the strides Upgrade uses on each side.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    1,
                    RevisionRow_Version1.ROW_LENGTH,
                    2,
                    RevisionRow_Version2.ROW_LENGTH,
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
                // Read once before the loop, so every upgraded row gets the same value, cast to
                // byte for the v2 field.
                byte hashAlgorithm = (byte)GetHashAlgorithmForUpgrade.Get();
                sizeWritten = 0;
                long dstPos = dstOffset;

                // The loop starts past the file header and steps by the v1 row length. No row is
                // skipped, which keeps row positions aligned with what IndexFromVersion1To2
                // computes.
                for (long srcPos = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
                     srcPos < srcLength;
                     srcPos += RevisionRow_Version1.ROW_LENGTH)
                {
                    // Dereferencing the pointer copies the v1 row into a local value.
                    RevisionRow_Version1 rev = *(RevisionRow_Version1*)(srcData + srcPos);
                    RevisionRow_Version2* revisionV2 = (RevisionRow_Version2*)(dstData + dstPos);
                    *revisionV2 = ConvertVersion1ToVersion2(ref rev, hashAlgorithm);
                    dstPos += RevisionRow_Version2.ROW_LENGTH;
                    sizeWritten += RevisionRow_Version2.ROW_LENGTH;
                }
            }

            /// <summary>
            /// Copies the scalar fields, stamps the given hash algorithm, then copies the Guid and
            /// Hash fixed-size buffers byte for byte.
            /// </summary>
            private static unsafe RevisionRow_Version2 ConvertVersion1ToVersion2(
                ref RevisionRow_Version1 revisionVersion1,
                byte hashAlgorithm)
            {
                RevisionRow_Version2 rev = new()
                {
                    Id = revisionVersion1.Id,
                    ItemId = revisionVersion1.ItemId,
                    ParentId = revisionVersion1.ParentId,
                    ChangesetId = revisionVersion1.ChangesetId,
                    Type = revisionVersion1.Type,
                    Size = revisionVersion1.Size,
                    HashAlgorithm = hashAlgorithm
                };

                // The v1 row arrives by ref, so its fixed buffer needs a fixed statement to yield
                // a pointer. rev is a local, so rev.Guid can be used as a pointer directly.
                fixed (byte* pGuidV1 = revisionVersion1.Guid)
                {
                    Span<byte> guidV1 = new(pGuidV1, RevisionRow_Version1.GUID_LENGTH);
                    Span<byte> guidV2 = new(rev.Guid, RevisionRow_Version2.GUID_LENGTH);
                    // CopyTo throws ArgumentException if the v2 guid length is shorter than the v1
                    // length; if it is longer, the remaining bytes stay zero from new().
                    guidV1.CopyTo(guidV2);
                }

                fixed (byte* pHashV1 = revisionVersion1.Hash)
                {
                    // Both spans use RevisionRow_Version2.HASH_LENGTH, so that many bytes are read
                    // from the v1 hash buffer.
                    Span<byte> hashV1 = new(pHashV1, RevisionRow_Version2.HASH_LENGTH);
                    Span<byte> hashV2 = new(rev.Hash, RevisionRow_Version2.HASH_LENGTH);
                    hashV1.CopyTo(hashV2);
                }

                return rev;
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
                // The literals 2 and 3 repeat BaseVersion and TargetVersion; the lengths are the
                // v2 and v3 strides used in Upgrade.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    2,
                    RevisionRow_Version2.ROW_LENGTH,
                    3,
                    RevisionRow_Version3.ROW_LENGTH,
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

                // As in FromVersion1To2, every row is converted one for one. This keeps positions
                // aligned for IndexFromVersion2To3.
                for (long srcPos = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
                     srcPos < srcLength;
                     srcPos += RevisionRow_Version2.ROW_LENGTH)
                {
                    RevisionRow_Version2 rev = *(RevisionRow_Version2*)(srcData + srcPos);
                    RevisionRow_Version3* revisionV3 = (RevisionRow_Version3*)(dstData + dstPos);
                    *revisionV3 = ConvertVersion2ToVersion3(ref rev);
                    dstPos += RevisionRow_Version3.ROW_LENGTH;
                    sizeWritten += RevisionRow_Version3.ROW_LENGTH;
                }
            }

            private static unsafe RevisionRow_Version3 ConvertVersion2ToVersion3(
                ref RevisionRow_Version2 revisionVersion2)
            {
                // Scalars are copied as they are; HashAlgorithm is cast to short for the v3
                // layout.
                RevisionRow_Version3 rev = new()
                {
                    Id = revisionVersion2.Id,
                    ItemId = revisionVersion2.ItemId,
                    ParentId = revisionVersion2.ParentId,
                    ChangesetId = revisionVersion2.ChangesetId,
                    Type = revisionVersion2.Type,
                    Size = revisionVersion2.Size,
                    HashAlgorithm = (short) revisionVersion2.HashAlgorithm
                };

                fixed (byte* pGuidV2 = revisionVersion2.Guid)
                {
                    Span<byte> guidV2 = new(pGuidV2, RevisionRow_Version2.GUID_LENGTH);
                    // Both guid spans use RevisionRow_Version2.GUID_LENGTH, so only that many
                    // bytes of the v3 buffer are written.
                    Span<byte> guidV3 = new(rev.Guid, RevisionRow_Version2.GUID_LENGTH);
                    guidV2.CopyTo(guidV3);
                }

                fixed (byte* pHashV2 = revisionVersion2.Hash)
                {
                    Span<byte> hashV2 = new(pHashV2, RevisionRow_Version2.HASH_LENGTH);
                    Span<byte> hashV3 = new(rev.Hash, RevisionRow_Version3.HASH_LENGTH);
                    // The whole v3 hash buffer is zeroed, then the v2 hash fills its first
                    // RevisionRow_Version2.HASH_LENGTH bytes; any bytes past that read as zero.
                    hashV3.Clear();
                    hashV2.CopyTo(hashV3);
                }

                return rev;
            }
        }

        private sealed class IndexFromVersion1To2 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion { get { return 1; } }
            short UpgradeFile.IUpgradeVersion.TargetVersion { get { return 2; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // Source and target row lengths are both IdOffsetIndexRow.ROW_LENGTH: the layout
                // is unchanged and only Offset values are rewritten.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    1,
                    IdOffsetIndexRow.ROW_LENGTH,
                    2,
                    IdOffsetIndexRow.ROW_LENGTH,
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

                // Each index row gives exactly one index row, so the index keeps its row count and
                // order.
                for (long srcPos = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
                     srcPos < srcLength;
                     srcPos += IdOffsetIndexRow.ROW_LENGTH)
                {
                    IdOffsetIndexRow row = *(IdOffsetIndexRow*)(srcData + srcPos);
                    IdOffsetIndexRow* rowV2 = (IdOffsetIndexRow*)(dstData + dstPos);
                    *rowV2 = ConvertVersion1ToVersion2(ref row);
                    dstPos += IdOffsetIndexRow.ROW_LENGTH;
                    sizeWritten += IdOffsetIndexRow.ROW_LENGTH;
                }
            }

            private static IdOffsetIndexRow ConvertVersion1ToVersion2(
                ref IdOffsetIndexRow rowVersion1)
            {
                // The Id is kept; only the Offset is remapped from v1 to v2 revision positions.
                return new IdOffsetIndexRow()
                {
                    Id = rowVersion1.Id,
                    Offset = ConvertOffset(rowVersion1.Offset)
                };
            }

            /// <summary>
            /// Turns a byte offset in a v1 revision file into the offset of the same row in the v2
            /// file. With header size H, v1 row length L1 and v2 row length L2, offset H + 5·L1
            /// gives num = 5 and returns H + 5·L2. Integer division truncates toward zero, so an
            /// offset inside a row maps to that row's start.
            /// </summary>
            private static long ConvertOffset(
                long oldOffset)
            {
                long num = (oldOffset - MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE) / RevisionRow_Version1.ROW_LENGTH;
                return num * RevisionRow_Version2.ROW_LENGTH + MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
            }
        }

        private sealed class IndexFromVersion2To3 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion { get { return 2; } }
            short UpgradeFile.IUpgradeVersion.TargetVersion { get { return 3; } }

            void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                IActiveAlertTopic metadataAlertTopic)
            {
                // The layout is the same on both sides, as in IndexFromVersion1To2; only offsets
                // change.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    2,
                    IdOffsetIndexRow.ROW_LENGTH,
                    3,
                    IdOffsetIndexRow.ROW_LENGTH,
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

                // Each index row yields one index row at the same position, with the v2-to-v3
                // offset mapping applied.
                for (long srcPos = MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
                     srcPos < srcLength;
                     srcPos += IdOffsetIndexRow.ROW_LENGTH)
                {
                    IdOffsetIndexRow row = *(IdOffsetIndexRow*)(srcData + srcPos);
                    IdOffsetIndexRow* rowV3 = (IdOffsetIndexRow*)(dstData + dstPos);
                    *rowV3 = ConvertVersion2ToVersion3(ref row);
                    dstPos += IdOffsetIndexRow.ROW_LENGTH;
                    sizeWritten += IdOffsetIndexRow.ROW_LENGTH;
                }
            }

            private static IdOffsetIndexRow ConvertVersion2ToVersion3(
                ref IdOffsetIndexRow rowVersion2)
            {
                return new IdOffsetIndexRow()
                {
                    Id = rowVersion2.Id,
                    Offset = ConvertOffset(rowVersion2.Offset)
                };
            }

            /// <summary>
            /// Same mapping as IndexFromVersion1To2.ConvertOffset, one layout later: H + 5·L2
            /// becomes H + 5·L3, where L2 and L3 are the v2 and v3 revision row lengths.
            /// </summary>
            private static long ConvertOffset(
                long oldOffset)
            {
                long num = (oldOffset - MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE) / RevisionRow_Version2.ROW_LENGTH;
                return num * RevisionRow_Version3.ROW_LENGTH + MemoryMappedStorageUtils.DATALAYER_FILE_HEADER_SIZE;
            }
        }
    }
}
