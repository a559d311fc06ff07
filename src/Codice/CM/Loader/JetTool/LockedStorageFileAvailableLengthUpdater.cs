/*
 * Rewrites a storage tree so that each file it handles gains an 8-byte Int64 length field right
 * after its leading 2-byte value. It then adds the same 8 bytes to every stored offset that points
 * into a file that grew. Update converts the server-wide repositories files first, reads the
 * repository ids from the converted repositories file, and then processes each repository in turn.
 * For each repository it rewrites the name and data files, adjusts offset fields in the index
 * files and child-item data, and finally adjusts the blob index. The ids can only be read after
 * conversion, because GetRepositoryIds depends on the length field that UpdateFileLength writes.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using static Codice.CM.Server.SilentActiveAlertChannel;
using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    internal static class LockedStorageFileAvailableLengthUpdater
    {
        /// <summary>
        /// Rows start at byte 10 in the converted layout: the 2-byte leading value plus the 8-byte
        /// length field.
        /// </summary>
        internal const long DATA_OFFSET = 2 + 8;

        private const int BUFFER_LENGTH = 4 * 1024 * 1024;

        /// <summary>
        /// A single static buffer is shared by every UpdateFileLength call, so copies must not run
        /// concurrently.
        /// </summary>
        private static byte[] mBuffer = new byte[BUFFER_LENGTH];

        private const long LENGTH_OFFSET = 2;
        private const int LENGTH_FIELD_SIZE = 8;
        private const string STORAGE_INFO_FILE_NAME = "info.dat";

        /// <summary>
        /// Each call receives a pointer to the first byte of one fixed-size row and changes that
        /// row in place.
        /// </summary>
        unsafe delegate void UpdateObjectOffset(byte* pData);

        internal static void Update(string basePath)
        {
            var filePaths = new StorageFilePaths(basePath, string.Empty, string.Empty, string.Empty);

            Console.WriteLine("Updating files for repositories...");
            UpdateRepositoriesFilesLength(filePaths);

            // At this point repositories.dat already holds the length field, and GetRepositoryIds
            // relies on it to know where the records end.
            List<RepId> repIds = GetRepositoryIds(filePaths.GetRepositoriesFile(0u));
            foreach (RepId repId in repIds)
            {
                Console.WriteLine("Updating files for repository '{0}'...", repId);
                UpdateRepositoryFilesLength(repId, filePaths);
            }

            Console.WriteLine("All files have been updated.");
        }

        static void UpdateRepositoriesFilesLength(StorageFilePaths filePaths)
        {
            // repositories.dat
            UpdateFileLength(filePaths.GetRepositoriesFile(0u));

            // repositories.triggers.dat
            UpdateFileLength(filePaths.GetRepositoriesTriggersFile(0u));
            // repositories.seids.dat
            UpdateFileLength(filePaths.GetRepositoriesSeidFile(0u));
            // repositories.info.dat
            UpdateFileLength(filePaths.GetRepositoriesInfoFile(0u));
            // repositories.objectid
            UpdateFileLength(filePaths.GetRepositoriesObjectIdFile());
        }

        static List<RepId> GetRepositoryIds(string repositoriesFilePath)
        {
            List<RepId> repIds = new List<RepId>();
            // Each record holds two uints that form the RepId, followed by a uint, an int, 16
            // bytes and a string. Only the RepId is kept; the rest is read to advance the stream.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(repositoriesFilePath)))
            {
                reader.BaseStream.Position = LENGTH_OFFSET;
                // After conversion this value equals the file size. For example, a file that was
                // 110 bytes becomes 118, so the loop reads up to byte 118.
                long length = reader.ReadInt64();
                while (reader.BaseStream.Position < length)
                {
                    repIds.Add(new RepId(reader.ReadUInt32(), reader.ReadUInt32()));
                    reader.ReadUInt32(); // repservers
                    reader.ReadInt32(); // version
                    reader.ReadBytes(16); // repOpsKey
                    reader.ReadString(); // name
                }
            }
            return repIds;
        }

        static unsafe void UpdateRepositoryFilesLength(
            RepId repId,
            StorageFilePaths filePaths)
        {
            // Info file
            UpdateFileLength(
                filePaths.GetRepositoryInfoFile(0u, repId));

            // Internal info file
            UpdateFileLength(
                filePaths.GetRepositoryInternalInfoFile(0u, repId));

            // Seids file
            UpdateFileLength(
                filePaths.GetRepositorySeidFile(0u, repId));

            // Attribute names file
            UpdateFileLength(
                filePaths.GetRepositoryAttributeNamesFile(0u, repId));

            // Attribute realizations values file
            UpdateFileLength(
                filePaths.GetRepositoryAttributeRealizationValuesFile(0u, repId));

            // Branch names file
            UpdateFileLength(
                filePaths.GetRepositoryBranchNamesFile(0u, repId));

            // Label names file
            UpdateFileLength(
                filePaths.GetRepositoryLabelNamesFile(0u, repId));

            // Move realizations file
            UpdateFileLength(
                filePaths.GetRepositoryMoveRealizationsFile(0u, repId));

            // Link names file
            UpdateFileLength(
                filePaths.GetRepositoryLinkNamesFile(0u, repId));

            // Xlink data file
            UpdateFileLength(
                filePaths.GetRepositoryXlinkDataFile(0u, repId));

            // Item names file
            UpdateFileLength(
                filePaths.GetRepositoryItemNameFile(0u, repId));

            // Replication sources file
            UpdateFileLength(
                filePaths.GetRepositoryReplicationSourcesFile(0u, repId));

            // Secured paths file
            UpdateFileLength(
                filePaths.GetRepositorySecuredPathsFile(0u, repId));

            string securedItemsTagsFile =
                filePaths.GetRepositorySecuredItemTagsFile(0u, repId);

            if (File.Exists(securedItemsTagsFile))
            {
                UpdateFileLength(securedItemsTagsFile);
            }

            // Review titles file
            UpdateFileLength(
                filePaths.GetRepositoryReviewTitlesFile(0u, repId));

            // Review comment specs file
            UpdateFileLength(
                filePaths.GetRepositoryReviewCommentSpecsFile(0u, repId));

            // Object id file
            UpdateFileLength(
                filePaths.GetRepositoryObjectIdFile(0u, repId));

            // Acl id file
            UpdateFileLength(
                filePaths.GetRepositoryAclIdFile(0u, repId));

            // Changeset id file
            UpdateFileLength(
                filePaths.GetRepositoryChangesetIdFile(0u, repId));

            // Shelve id file
            UpdateFileLength(
                filePaths.GetRepositoryShelveIdFile(0u, repId));

            // Blob data files
            uint blobDataNumFiles = filePaths.GetRepositoryBlobDataNumFiles(0u, repId);
            // Data files are numbered from 0 to one less than the count. Each one is converted
            // like any other file, which is why the blob index offsets are shifted later.
            for (uint iDataFile = 0; iDataFile < blobDataNumFiles; iDataFile++)
            {
                UpdateFileLength(
                    filePaths.GetRepositoryBlobDataFile(0u, repId, iDataFile));
            }

            // Update offsets in index files

            // Attributes index file
            UpdateOffset(
                filePaths.GetRepositoryAttributesFile(0u, repId),
                1,
                44,
                UpdateAttributeNameOffset);

            // Attribute realizations index file
            UpdateOffset(
                filePaths.GetRepositoryAttributeRealizationsFile(0u, repId),
                1,
                52,
                UpdateAttributeValueOffset);

            // Branches index file
            UpdateOffset(
                filePaths.GetRepositoryBranchesFile(0u, repId),
                1,
                52,
                UpdateBranchNameOffset);

            // Labels index file
            UpdateOffset(
                filePaths.GetRepositoryLabelsFile(0u, repId),
                1,
                48,
                UpdateLabelNameOffset);

            // Links index file
            UpdateOffset(
                filePaths.GetRepositoryLinksFile(0u, repId),
                1,
                44,
                UpdateLinkNameOffset);

            // Review comments index file
            UpdateOffset(
                filePaths.GetRepositoryReviewCommentsFile(0u, repId),
                3,
                69,
                UpdateReviewCommentLocationOffset);

            // Reviews index file
            UpdateOffset(
                filePaths.GetRepositoryReviewsFile(0u, repId),
                3,
                61,
                UpdateReviewTitleOffset);

            // Child items data file
            UpdateChildItemOffsets(
                filePaths.GetRepositoryChildItemDataFile(0u, repId));

            // Blob index file
            long blobDataFileSize =
                blobDataNumFiles > 1 ? GetBlobDataFileSize(filePaths) : long.MaxValue;

            UpdateBlobDataIndex(
                filePaths.GetRepositoryBlobIndexFile(0u, repId),
                blobDataFileSize);
        }

        /// <summary>
        /// Copies the leading Int16 and writes old length + 8 as the new total length, then copies
        /// the remaining bytes. A 110-byte file becomes 118 bytes, with 118 stored at byte 2 and
        /// the old bytes 2..109 moved to 10..117. The result goes to a .tmp sibling first and
        /// replaces the original only after the copy completes. A missing file is skipped silently.
        /// </summary>
        static void UpdateFileLength(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            string tmpFile = filePath + ".tmp";

            using (BinaryReader reader = new BinaryReader(File.OpenRead(filePath)))
            {
                using (BinaryWriter writer = new BinaryWriter(new FileStream(
                    tmpFile, FileMode.Create, FileAccess.Write, FileShare.None)))
                {
                    // After ReadInt16 the reader is at byte 2, so the copy loop picks up exactly
                    // where the old header ended.
                    writer.Write(reader.ReadInt16());
                    writer.Write(reader.BaseStream.Length + LENGTH_FIELD_SIZE);

                    int readBytes;
                    while ((readBytes = reader.Read(mBuffer, 0, BUFFER_LENGTH)) > 0)
                        writer.Write(mBuffer, 0, readBytes);
                }
            }

            File.Delete(filePath);
            File.Move(tmpFile, filePath);
        }

        /// <summary>
        /// Uses the Int64 at offset 2 of info.dat in the base directory as the size of each blob
        /// data file. If info.dat is missing, it returns long.MaxValue.
        /// </summary>
        static long GetBlobDataFileSize(StorageFilePaths filePaths)
        {
            string infoFilePath = Path.Combine(filePaths.GetBaseDirectory(), STORAGE_INFO_FILE_NAME);

            if (!File.Exists(infoFilePath))
                return long.MaxValue;

            using (BinaryReader reader =
                   new BinaryReader(File.OpenRead(infoFilePath)))
            {
                reader.BaseStream.Position = LENGTH_OFFSET;
                return reader.ReadInt64();
            }
        }

        static unsafe void UpdateBlobDataIndex(string path, long blobDataFileSize)
        {
            IMemoryMappedStorageFile indexFile = MemoryMappedStorageFile.Build(
                path,
                1,
                21,
                JetMode.HighPerformance,
                null,
                null,
                SilentActiveAlertTopic.Instance);

            try
            {
                long length;
                byte* pData = indexFile.AcquireEditPointer(out length);
                try
                {
                    // Steps through fixed 21-byte entries starting at byte 10.
                    for (int offset = (int)DATA_OFFSET; offset < length; offset += 21)
                    {
                        BlobIndex* pIndex = (BlobIndex*)(pData + offset);

                        // A negative offset marks an entry with no data, so it is left unchanged.
                        if (pIndex->Offset < 0)
                            continue;

                        // Each data file gained 8 bytes at its start, so an offset moves by 8 for
                        // every file up to and including the one that holds it. With a file size
                        // of 1000, offset 2500 gives 2500 / 1000 + 1 = 3 files and becomes 2524.
                        // With a single data file, every offset moves by 8.
                        int iDataFile = blobDataFileSize == long.MaxValue ? 1 : (int)(
                            pIndex->Offset / blobDataFileSize) + 1;

                        // Update length
                        pIndex->Offset += iDataFile * LENGTH_FIELD_SIZE;
                    }
                }
                finally
                {
                    indexFile.ReleaseEditPointer();
                }
            }
            finally
            {
                indexFile.Close();
            }
        }

        /// <summary>
        /// Opens the file with the given version and row size, then applies the updater to each row
        /// from byte 10, stepping by structSize.
        /// </summary>
        static unsafe void UpdateOffset(
            string path,
            short fsVersion,
            int structSize,
            UpdateObjectOffset updater)
        {
            IMemoryMappedStorageFile file = MemoryMappedStorageFile.Build(
                path,
                fsVersion,
                structSize,
                JetMode.HighPerformance,
                null,
                null,
                SilentActiveAlertTopic.Instance);

            try
            {
                long length;
                byte* pData = file.AcquireEditPointer(out length);
                try
                {
                    for (int offset = (int)DATA_OFFSET; offset < length; offset += structSize)
                        updater(pData + offset);
                }
                finally
                {
                    file.ReleaseEditPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// A negative name offset means the row has no name and is left as it is. Any other value
        /// is moved 8 bytes further, because the names file grew by that much ahead of its data.
        /// </summary>
        static unsafe void UpdateAttributeNameOffset(byte* pData)
        {
            AttributeRow* pAttribRow = (AttributeRow*)pData;

            if (pAttribRow->NameOffset < 0)
                return;

            pAttribRow->NameOffset += LENGTH_FIELD_SIZE;
        }

        /// <summary>
        /// Applies the same rule to the realization's value offset, which points into the
        /// realization values file.
        /// </summary>
        static unsafe void UpdateAttributeValueOffset(byte* pData)
        {
            AttributeRealizationRow* pRealizationRow = (AttributeRealizationRow*)pData;

            if (pRealizationRow->ValueOffset < 0)
                return;

            pRealizationRow->ValueOffset += LENGTH_FIELD_SIZE;
        }

        static unsafe void UpdateBranchNameOffset(byte* pData)
        {
            BranchRow* pRow = (BranchRow*)pData;

            if (pRow->NameOffset < 0)
                return;

            pRow->NameOffset += LENGTH_FIELD_SIZE;
        }

        /// <summary>
        /// This is the field that Label.ValidateNames later checks against the names file, so it
        /// must move by the same 8 bytes as that file.
        /// </summary>
        static unsafe void UpdateLabelNameOffset(byte* pData)
        {
            LabelRow* pRow = (LabelRow*)pData;

            if (pRow->NameOffset < 0)
                return;

            pRow->NameOffset += LENGTH_FIELD_SIZE;
        }

        static unsafe void UpdateLinkNameOffset(byte* pData)
        {
            LinkRow* pRow = (LinkRow*)pData;

            if (pRow->NameOffset < 0)
                return;

            pRow->NameOffset += LENGTH_FIELD_SIZE;
        }

        static unsafe void UpdateReviewTitleOffset(byte* pData)
        {
            ReviewRow* pRow = (ReviewRow*)pData;

            if (pRow->TitleOffset < 0)
                return;

            pRow->TitleOffset += LENGTH_FIELD_SIZE;
        }

        /// <summary>
        /// Only non-negative location offsets are shifted, following the same rule as the other row
        /// updaters.
        /// </summary>
        static unsafe void UpdateReviewCommentLocationOffset(byte* pData)
        {
            ReviewCommentRow* pRow = (ReviewCommentRow*)pData;

            if (pRow->LocationSpecOffset < 0)
                return;

            pRow->LocationSpecOffset += LENGTH_FIELD_SIZE;
        }

        /// <summary>
        /// Records here have variable length: an int child count followed by that many 11-byte
        /// child entries. For that reason the row size passed is -1 and the file is walked
        /// sequentially from byte 10.
        /// </summary>
        static unsafe void UpdateChildItemOffsets(string path)
        {
            IMemoryMappedStorageFile file = MemoryMappedStorageFile.Build(
                path,
                1,
                -1,
                JetMode.HighPerformance,
                null,
                null,
                SilentActiveAlertTopic.Instance);

            try
            {
                long length;
                byte* pData = file.AcquireEditPointer(out length);
                try
                {
                    long offset = DATA_OFFSET;
                    while (offset < length)
                    {
                        // number of children
                        int numChildren = *(int*)(pData + offset);
                        offset += sizeof(int);

                        for (int iChild = 0; iChild < numChildren; iChild++)
                        {
                            DatalayerFs.Serializers.ChildItemRow* pChildRow =
                                (DatalayerFs.Serializers.ChildItemRow*)(pData + offset);

                            // The offset moves past the entry before any fields are edited. This
                            // is safe because the pointer already fixes the entry's address.
                            offset += 11;

                            // A zero name offset is left unchanged; any other value is moved by 8.
                            if (pChildRow->NameOffset > 0U)
                            {
                                pChildRow->NameOffset += LENGTH_FIELD_SIZE;
                            }

                            // Xlink children whose RevisionId is non-negative also get that field
                            // moved by 8, like the other offsets into converted files.
                            if (pChildRow->ChildType == DatalayerFs.Serializers.ChildType.Xlink
                                && pChildRow->RevisionId >= 0)
                            {
                                pChildRow->RevisionId += LENGTH_FIELD_SIZE;
                            }
                        }
                    }
                }
                finally
                {
                    file.ReleaseEditPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }
    }
}
