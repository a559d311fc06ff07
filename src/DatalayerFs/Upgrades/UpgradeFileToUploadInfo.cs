/*
 * Upgrades the file-to-upload info storage file through three fixed-size row format steps, version
 * 1 to 2, 2 to 3 and 3 to 4. Each step class reports its base and target versions from the row
 * structs' VERSION constants and hands the file, both versions and both row sizes to
 * UpgradeMemoryMappedStorageFile.UpgradeFile, passing itself as the content upgrader. Its Upgrade
 * method gets raw pointers to the source and destination data, walks source rows from
 * StorageUtils.DATA_ROW_OFFSET, drops empty rows, converts each kept row into the next struct and
 * writes it at an advancing destination position. The number of bytes written goes back through
 * sizeWritten.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Upgrade chain for the file-to-upload info file. UpgradeFile.Upgrade applies the steps in
    /// list order, so each step's base must equal the previous step's target.
    /// </summary>
    static class UpgradeFileToUploadInfo
    {
        /// <summary>
        /// The step classes hold no instance fields, so one shared instance of each serves every
        /// upgrade run.
        /// </summary>
        internal static readonly List<UpgradeFile.IUpgradeVersion> Upgrades = new List<UpgradeFile.IUpgradeVersion>
        {
            new FromVersion1To2(),
            new FromVersion2To3(),
            new FromVersion3To4()
        };

        /// <summary>
        /// The interfaces are implemented explicitly, so these members can only be reached through
        /// UpgradeFile.IUpgradeVersion or UpgradeMemoryMappedStorageFile.IUpgradeContent
        /// references.
        /// </summary>
        sealed class FromVersion1To2 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            /// <summary>
            /// Both versions come from the row struct constants, so the step's numbers stay tied to
            /// the row layouts it actually reads and writes.
            /// </summary>
            short UpgradeFile.IUpgradeVersion.BaseVersion
            {
                get
                {
                    return FileToUploadInfoRow_Version1.VERSION;
                }
            }

            short UpgradeFile.IUpgradeVersion.TargetVersion
            {
                get
                {
                    return FileToUploadInfoRow_Version2.VERSION;
                }
            }

            /// <summary>
            /// The source and target row sizes passed here must match the strides used in Upgrade
            /// below, since the rows are cast straight from the mapped bytes.
            /// </summary>
            unsafe void UpgradeFile.IUpgradeVersion.UpgradeContent(string filePath, string upgradeTmpPath, Codice.CM.Server.IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    FileToUploadInfoRow_Version1.VERSION,
                    FileToUploadInfoRow_Version1.SIZE_OF,
                    FileToUploadInfoRow_Version2.VERSION,
                    FileToUploadInfoRow_Version2.SIZE_OF,
                    this,
                    metadataAlertTopic);
            }

            /// <summary>
            /// The pointer writes below are not bounds-checked, so the caller must provide room
            /// after dstOffset for every kept row at the version 2 row size.
            /// </summary>
            unsafe void UpgradeMemoryMappedStorageFile.IUpgradeContent.Upgrade(
                byte* srcData,
                long srcLength,
                byte* dstData,
                long dstOffset,
                out long sizeWritten)
            {
                // sizeWritten is an out parameter and must be assigned on every path, so a file
                // with no rows past the header reports 0.
                sizeWritten = 0;

                long dstWritePosition = dstOffset;

                // Rows start after the header at StorageUtils.DATA_ROW_OFFSET and advance by the
                // source row size. The starting position in the destination comes from the caller.
                for (long srcReadOffset = StorageUtils.DATA_ROW_OFFSET;
                     srcReadOffset < srcLength;
                     srcReadOffset += FileToUploadInfoRow_Version1.SIZE_OF)
                {
                    // Dereferencing the cast pointer copies one whole row struct out of the mapped
                    // data, which relies on the struct's layout matching SIZE_OF bytes on disk.
                    FileToUploadInfoRow_Version1 entryVersion1 =
                        *((FileToUploadInfoRow_Version1*)(srcData + srcReadOffset));

                    // Empty rows are skipped and not written, so sizeWritten counts only the kept
                    // rows. For example, 5 source rows with 2 empty give 3 ×
                    // FileToUploadInfoRow_Version2.SIZE_OF.
                    if (FileToUploadInfoRow_Version1.IsEmpty(ref entryVersion1))
                        continue;

                    FileToUploadInfoRow_Version2 entryVersion2 =
                        ConvertVersion1ToVersion2(ref entryVersion1);

                    *((FileToUploadInfoRow_Version2*)(dstData + dstWritePosition))
                        = entryVersion2;

                    // Both counters grow by the same amount, so sizeWritten always equals
                    // dstWritePosition minus dstOffset.
                    dstWritePosition += FileToUploadInfoRow_Version2.SIZE_OF;
                    sizeWritten += FileToUploadInfoRow_Version2.SIZE_OF;
                }
            }

            /// <summary>
            /// entry is passed by ref, so the row struct is not copied again; the method only reads
            /// it.
            /// </summary>
            static FileToUploadInfoRow_Version2 ConvertVersion1ToVersion2(
                ref FileToUploadInfoRow_Version1 entry)
            {
                // The version 2 row takes the guid from GetGuid plus the revision, segment count,
                // total size and timestamp.
                return new FileToUploadInfoRow_Version2(
                    FileToUploadInfoRow_Version1.GetGuid(ref entry),
                    entry.NewRevisionId,
                    entry.NumSegments,
                    entry.TotalSize,
                    entry.Timestamp);
            }
        }

        /// <summary>
        /// Converts version 2 rows into version 3 rows, which add a HashAlgorithm byte to the
        /// fields carried over from version 2.
        /// </summary>
        sealed class FromVersion2To3 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion
            {
                get
                {
                    return FileToUploadInfoRow_Version2.VERSION;
                }
            }

            short UpgradeFile.IUpgradeVersion.TargetVersion
            {
                get
                {
                    return FileToUploadInfoRow_Version3.VERSION;
                }
            }

            /// <summary>
            /// Same hand-off as the 1 to 2 step, with the version 2 row size as the source stride
            /// and the version 3 row size as the destination stride.
            /// </summary>
            unsafe void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                Codice.CM.Server.IActiveAlertTopic metadataAlertTopic)
            {
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    FileToUploadInfoRow_Version2.VERSION,
                    FileToUploadInfoRow_Version2.SIZE_OF,
                    FileToUploadInfoRow_Version3.VERSION,
                    FileToUploadInfoRow_Version3.SIZE_OF,
                    this,
                    metadataAlertTopic);
            }

            /// <summary>
            /// Source and destination offsets move by different row sizes. For example, the third
            /// kept row lands at dstOffset + 2 × FileToUploadInfoRow_Version3.SIZE_OF, whatever its
            /// source offset.
            /// </summary>
            unsafe void UpgradeMemoryMappedStorageFile.IUpgradeContent.Upgrade(
                byte* srcData,
                long srcLength,
                byte* dstData,
                long dstOffset,
                out long sizeWritten)
            {
                // Read once before the loop, so every upgraded row gets the same hash algorithm
                // byte.
                byte hashAlgorithm = (byte)GetHashAlgorithmForUpgrade.Get();

                sizeWritten = 0;

                long dstWritePosition = dstOffset;

                for (long srcReadOffset = StorageUtils.DATA_ROW_OFFSET;
                     srcReadOffset < srcLength;
                     srcReadOffset += FileToUploadInfoRow_Version2.SIZE_OF)
                {
                    FileToUploadInfoRow_Version2 entryVersion2 =
                        *((FileToUploadInfoRow_Version2*)(srcData + srcReadOffset));

                    if (FileToUploadInfoRow_Version2.IsEmpty(ref entryVersion2))
                        continue;

                    // hashAlgorithm is passed unchanged for each row, so the conversion itself has
                    // no per-row choice to make.
                    FileToUploadInfoRow_Version3 entryVersion3 =
                        ConvertVersion2ToVersion3(ref entryVersion2, hashAlgorithm);

                    *((FileToUploadInfoRow_Version3*)(dstData + dstWritePosition))
                        = entryVersion3;

                    dstWritePosition += FileToUploadInfoRow_Version3.SIZE_OF;
                    sizeWritten += FileToUploadInfoRow_Version3.SIZE_OF;
                }
            }

            /// <summary>
            /// Builds the version 3 row field by field instead of casting, because the two layouts
            /// differ.
            /// </summary>
            static unsafe FileToUploadInfoRow_Version3 ConvertVersion2ToVersion3(
                ref FileToUploadInfoRow_Version2 entry,
                byte hashAlgorithm)
            {
                // new zeroes every field, so anything not assigned below stays zero, including
                // unused bytes of the fixed buffers.
                FileToUploadInfoRow_Version3 result = new FileToUploadInfoRow_Version3();
                
                result.TotalSize = entry.TotalSize;
                result.Timestamp = entry.Timestamp;
                result.NewRevisionId = entry.NewRevisionId;
                result.NumSegments = entry.NumSegments;
                result.HashAlgorithm = hashAlgorithm;

                // The source is reached through a ref that may point into movable memory, so its
                // fixed buffer must be pinned. result is a local and needs no pinning.
                fixed (byte* fileIdPtr = entry.Id)
                {
                    // A Span made from a raw pointer has no length check of its own, so both Id
                    // buffers must hold at least StorageUtils.FILE_ID_SIZE bytes.
                    var span = new Span<byte>(fileIdPtr, StorageUtils.FILE_ID_SIZE);
                    // result.Id is a fixed buffer in a local struct, so it can be used as a
                    // pointer without a fixed statement.
                    var resultSpan = new Span<byte>(result.Id, StorageUtils.FILE_ID_SIZE);
                    
                    span.CopyTo(resultSpan);
                }

                // Version 2 rows carry a hash of SHA2_20SIZE bytes, and exactly that many bytes
                // are copied.
                fixed (byte * fileIdPtr = entry.Hash)
                {
                    // Only the first SHA2_20SIZE bytes of the version 3 Hash field are written;
                    // any remaining bytes keep the zero from new.
                    var span = new Span<byte>(fileIdPtr, HashAlgorithms.SHA2_20SIZE);
                    var resultSpan = new Span<byte>(result.Hash, HashAlgorithms.SHA2_20SIZE);

                    span.CopyTo(resultSpan);
                }
                
                return result;
            }
        }
        
        /// <summary>
        /// Converts version 3 rows into version 4 rows, keeping every field and moving the hash
        /// into a larger field.
        /// </summary>
        sealed class FromVersion3To4 : UpgradeFile.IUpgradeVersion, UpgradeMemoryMappedStorageFile.IUpgradeContent
        {
            short UpgradeFile.IUpgradeVersion.BaseVersion
            {
                get
                {
                    return FileToUploadInfoRow_Version3.VERSION;
                }
            }
            
            short UpgradeFile.IUpgradeVersion.TargetVersion
            {
                get
                {
                    return FileToUploadInfoRow_Version4.VERSION;
                }
            }
            
            unsafe void UpgradeFile.IUpgradeVersion.UpgradeContent(
                string filePath,
                string upgradeTmpPath,
                Codice.CM.Server.IActiveAlertTopic metadataAlertTopic)
            {
                // Same hand-off as the earlier steps, with the version 3 and version 4 row sizes
                // as the two strides.
                UpgradeMemoryMappedStorageFile.UpgradeFile(
                    filePath,
                    upgradeTmpPath,
                    FileToUploadInfoRow_Version3.VERSION,
                    FileToUploadInfoRow_Version3.SIZE_OF,
                    FileToUploadInfoRow_Version4.VERSION,
                    FileToUploadInfoRow_Version4.SIZE_OF,
                    this,
                    metadataAlertTopic);
            }
            
            /// <summary>
            /// Same row walk as the earlier steps: empty version 3 rows are dropped, and every kept
            /// row is converted and written at the next version 4 slot.
            /// </summary>
            unsafe void UpgradeMemoryMappedStorageFile.IUpgradeContent.Upgrade(
                byte* srcData,
                long srcLength,
                byte* dstData,
                long dstOffset,
                out long sizeWritten)
            {
                sizeWritten = 0;
                
                long dstWritePosition = dstOffset;
                
                for (long srcReadOffset = StorageUtils.DATA_ROW_OFFSET;
                     srcReadOffset < srcLength;
                     srcReadOffset += FileToUploadInfoRow_Version3.SIZE_OF)
                {
                    // Each read copies the full version 3 row, including its fixed Id and Hash
                    // buffers, out of the mapped data.
                    FileToUploadInfoRow_Version3 entryVersion3 =
                        *((FileToUploadInfoRow_Version3*)(srcData + srcReadOffset));
                    
                    if (FileToUploadInfoRow_Version3.IsEmpty(ref entryVersion3))
                        continue;
                    
                    FileToUploadInfoRow_Version4 entryVersion4 =
                        ConvertVersion3ToVersion4(ref entryVersion3);
                    
                    *((FileToUploadInfoRow_Version4*)(dstData + dstWritePosition))
                        = entryVersion4;
                    
                    dstWritePosition += FileToUploadInfoRow_Version4.SIZE_OF;
                    sizeWritten += FileToUploadInfoRow_Version4.SIZE_OF;
                }
            }
            
            /// <summary>
            /// Same fields as version 3, with the Id copied byte for byte over
            /// StorageUtils.FILE_ID_SIZE. Only the hash field grows.
            /// </summary>
            static unsafe FileToUploadInfoRow_Version4 ConvertVersion3ToVersion4(
                ref FileToUploadInfoRow_Version3 entry)
            {
                // new gives a fully zeroed row, so the buffer contents depend only on the copies
                // below.
                FileToUploadInfoRow_Version4 result = new FileToUploadInfoRow_Version4();

                result.TotalSize = entry.TotalSize;
                result.Timestamp = entry.Timestamp;
                result.NewRevisionId = entry.NewRevisionId;
                result.NumSegments = entry.NumSegments;
                // The hash algorithm byte chosen during the version 3 upgrade carries over
                // unchanged.
                result.HashAlgorithm = entry.HashAlgorithm;

                fixed (byte* fileIdPtr = entry.Id)
                {
                    var span = new Span<byte>(fileIdPtr, StorageUtils.FILE_ID_SIZE);
                    var resultSpan = new Span<byte>(result.Id, StorageUtils.FILE_ID_SIZE);
                    
                    span.CopyTo(resultSpan);
                }

                // The source is reached through a ref that may point into movable memory, so its
                // Hash buffer is pinned before a pointer span is made over it.
                fixed (byte * hashPtr = entry.Hash)
                {
                    var span = new Span<byte>(hashPtr, HashAlgorithms.SHA2_20SIZE);
                    // The destination span covers the full SHA2_256SIZE field, while the source
                    // holds SHA2_20SIZE bytes. CopyTo fills the front of the field and throws if
                    // the destination is shorter.
                    var resultSpan = new Span<byte>(result.Hash, HashAlgorithms.SHA2_256SIZE);

                    // Clearing first keeps every byte past the copied prefix at zero.
                    resultSpan.Clear();
                    // Only the version 3 hash bytes are copied. A 20-byte source leaves the rest
                    // of the SHA2_256SIZE field at the zeros written by Clear.
                    span.CopyTo(resultSpan);
                }
                
                return result;
            }
        }
    }
}
