/*
 * Inspects and edits label rows in a repository's labels data file, where fixed 48-byte rows
 * follow a 10-byte header. ValidateNames collects the byte position of every string in the label
 * names file. It then reports each live row, one whose Id is not -1, whose name offset is not in
 * that set. Delete marks a single row as deleted by writing -1 into its Id. Both acquire a pointer
 * to the mapped file and release it, then close the file, in nested finally blocks, so an early
 * return still frees both.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Serialization;
using static Codice.CM.Server.SilentActiveAlertChannel;
using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetTool
{
    internal static class Label
    {
        /// <summary>
        /// Normalises the path first so that relative input works with the repository check. The
        /// path can be a single repository or a base path that holds several.
        /// </summary>
        internal static void ValidateNames(string basePath)
        {
            basePath = Path.GetFullPath(basePath);

            if (RepositoryBasePath.IsRepositoryPath(basePath))
            {
                ValidateNamesOnRepository(basePath);
                return;
            }

            List<string> repPaths = RepositoryBasePath.GetRepositoryPathsFromBasePath(basePath);

            if (repPaths.Count == 0)
            {
                Console.Write("No repository found on '{0}'", basePath);
                return;
            }

            foreach (string repPath in repPaths)
                ValidateNamesOnRepository(repPath);
        }

        internal static unsafe void Delete(
            string labelsDataFilePath,
            long labelOffset)
        {
            // The offset must fall on a row boundary, 10 + n * 48. For example, 106 passes because
            // 96 % 48 = 0, while 100 fails because 90 % 48 = 42. A negative value such as -38 also
            // passes here and is stopped by the bounds check below.
            if ((labelOffset - 10) % 48 != 0)
            {
                Console.WriteLine($"Invalid label offset {labelOffset}.");
                return;
            }

            IMemoryMappedStorageFile file = BuildLabelsDataFile(labelsDataFilePath);
            try
            {
                long length;
                byte* pData = file.AcquireEditPointer(out length);
                try
                {
                    // The file length is known only after the pointer is acquired, so this check
                    // is made here. It rejects offsets inside the header and rows that would run
                    // past the end.
                    if (labelOffset < 10 || labelOffset + 48 > length)
                    {
                        Console.WriteLine($"Invalid label offset {labelOffset}. It's outside file boundaries.");
                        return;
                    }

                    // The row is changed in place through the mapped pointer, not through a copy.
                    LabelRow* pRow = (LabelRow*)(pData + labelOffset);
                    Console.WriteLine($"Deleted label {pRow->Id} entry at {labelOffset}");
                    // -1 is the deleted marker that ValidateNamesOnRepository skips. The row's
                    // other fields are left as they were.
                    pRow->Id = -1;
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

        static unsafe void ValidateNamesOnRepository(string repBasePath)
        {
            Console.WriteLine("Analyzing repository '{0}'...", repBasePath);

            // Retrieve name labels index
            HashSet<long> nameOffsets = GetNameOffsetsIndex(repBasePath);

            IMemoryMappedStorageFile file = BuildLabelsDataFile(
                GetLabelsDataFilePath(repBasePath));

            try
            {
                long length;
                byte* pData = file.AcquireReadPointer(out length);

                try
                {
                    // Uses the same layout as Delete: the first row starts at 10 and each row is
                    // 48 bytes.
                    for (long offset = 10; offset < length; offset += 48)
                    {
                        // Copies the row into a local so that LabelRow.GetGuid can take it by ref.
                        LabelRow row = *(LabelRow*)(pData + offset);

                        if (row.Id != -1
                            && !nameOffsets.Contains(row.NameOffset))
                        {
                            Console.WriteLine(
                                $"[Label offset:{offset}] " +
                                $"Wrong label. Missing name with offset {row.NameOffset}. " +
                                $"Id:{row.Id}, Changeset:{row.ChangesetId}, " +
                                $"UtcDateTime:{new DateTime(row.Timestamp, DateTimeKind.Utc)}," +
                                $"Guid:{LabelRow.GetGuid(ref row)}");
                        }
                    }
                }
                finally
                {
                    file.ReleaseReadPointer();
                }
            }
            finally
            {
                file.Close();
            }
        }

        /// <summary>
        /// Reads the names file from its start as back-to-back strings, recording the position
        /// where each one begins. A name offset is valid only if it equals one of these positions.
        /// </summary>
        static HashSet<long> GetNameOffsetsIndex(string repBasePath)
        {
            LockedStorageFile namesFile = BuildLabelsNameFile(repBasePath);

            long length;
            PlasticBinaryReader reader = namesFile.AcquireBinaryReader(out length);

            try
            {
                HashSet<long> result = new HashSet<long>();
                while (reader.Position < length)
                {
                    long offset = reader.Position;
                    try
                    {
                        // The string is read only to move the reader to the next entry, and its
                        // value is discarded.
                        reader.ReadString();
                        result.Add(offset);
                    }
                    catch (Exception ex)
                    {
                        // An unreadable entry is printed and its offset is left out of the set, so
                        // any label that points at it is reported as wrong.
                        Console.WriteLine($"Name for offset {offset} cannot be readed. Error:{ex.Message}");
                    }
                }
                return result;
            }
            finally
            {
                namesFile.ReleaseReader(reader);
            }
        }

        static LockedStorageFile BuildLabelsNameFile(string repBasePath)
        {
            return LockedStorageFile.Build(
                Path.Combine(repBasePath, "labels", "names.dat"),
                1,
                SilentActiveAlertTopic.Instance);
        }

        static IMemoryMappedStorageFile BuildLabelsDataFile(string filePath)
        {
            // The 48 passed here matches the row stride used by Delete and
            // ValidateNamesOnRepository.
            return MemoryMappedStorageFile.Build(
                filePath,
                1,
                48,
                JetMode.Standard,
                null,
                null,
                SilentActiveAlertTopic.Instance);
        }

        static string GetLabelsDataFilePath(string repBasePath)
        {
            return Path.Combine(repBasePath, "labels", "labels.dat");
        }
    }
}
