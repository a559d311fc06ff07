/*
 * Reads pending upload records from a repository's file-to-upload info file and turns each row
 * into a FileToUploadInfo. The hash is rebuilt from the stored algorithm and the byte length that
 * algorithm implies. There are three lookups: one record by id, a batch by ids returned as a
 * dictionary, and all records older than a UTC date. The first two treat a missing file as having
 * no data. The third takes its file from the Try getter and has no FileNotFoundException handler.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.Utils;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal static class FileToUploadInfoQuery
    {
        /// <summary>
        /// A missing record and a missing file both return the same placeholder: Guid.Empty, -1 for
        /// revision, segments and size, and HashInfo.Empty. Callers can tell it apart by its
        /// Guid.Empty id.
        /// </summary>
        internal static Codice.CM.Data.FileToUploadInfo GetFileToUploadInfo(
            uint orgId,
            RepId repId,
            Guid fileToUploadId,
            StorageFiles storageFiles)
        {
            try
            {
                FileToUploadInfoRow row = FileToUploadInfoReader.ReadFirst(
                    new FindByFileToUploadId(fileToUploadId),
                    storageFiles.GetRepositoryFileToUploadInfoFile(orgId, repId));

                if (FileToUploadInfoRow.IsEmpty(ref row))
                    return new Codice.CM.Data.FileToUploadInfo(
                        Guid.Empty, -1, -1, -1, Codice.CM.Common.HashInfo.Empty);

                // The stored integer is cast to the algorithm enum. The hash length comes from
                // that algorithm, so the row's hash bytes are read with the size it calls for.
                HashAlgorithmType hashAlgorithm = (HashAlgorithmType)row.HashAlgorithm;
                return new Codice.CM.Data.FileToUploadInfo(
                    FileToUploadInfoRow.GetId(ref row),
                    row.NewRevisionId,
                    row.NumSegments,
                    row.TotalSize,
                    new Codice.CM.Common.HashInfo(
                        hashAlgorithm,
                        FileToUploadInfoRow.GetHash(
                            ref row, Codice.Utils.CryptoServices.GetHashLengthInBytes(hashAlgorithm)))
                );
            }
            catch(FileNotFoundException)
            {
                return new Codice.CM.Data.FileToUploadInfo(
                    Guid.Empty, -1, -1, -1, Codice.CM.Common.HashInfo.Empty);
            }
        }

        /// <summary>
        /// The ids go into a HashSet, so duplicates collapse. Results are keyed by the id read from
        /// each row, so a later row with the same id overwrites an earlier one. A missing file
        /// gives an empty dictionary.
        /// </summary>
        internal static Dictionary<Guid, Codice.CM.Data.FileToUploadInfo> GetFilesToUploadInfoIndexedById(
            uint orgId,
            RepId repId,
            List<Guid> fileToUploadIds,
            StorageFiles storageFiles)
        {
            try
            {
                List<FileToUploadInfoRow> rows = FileToUploadInfoReader.ReadAll(
                    new FindByFileToUploadIds(new HashSet<Guid>(fileToUploadIds)),
                    storageFiles.GetRepositoryFileToUploadInfoFile(orgId, repId));

                Dictionary<Guid, Codice.CM.Data.FileToUploadInfo> resultDict =
                    new Dictionary<Guid, Codice.CM.Data.FileToUploadInfo>(rows.Count);

                for (int i = 0; i < rows.Count; i++)
                {
                    FileToUploadInfoRow row = rows[i];

                    HashAlgorithmType hashAlgorithm = (HashAlgorithmType)row.HashAlgorithm;
                    Codice.CM.Data.FileToUploadInfo fileToUploadInfo = new Codice.CM.Data.FileToUploadInfo(
                        FileToUploadInfoRow.GetId(ref row),
                        row.NewRevisionId,
                        row.NumSegments,
                        row.TotalSize,
                        new Codice.CM.Common.HashInfo(
                            hashAlgorithm,
                            FileToUploadInfoRow.GetHash(
                                ref row, Codice.Utils.CryptoServices.GetHashLengthInBytes(hashAlgorithm)))
                    );

                    resultDict[fileToUploadInfo.Id] = fileToUploadInfo;
                }

                return resultDict;
            }
            catch(FileNotFoundException)
            {
                return new Dictionary<Guid, Codice.CM.Data.FileToUploadInfo>(0);
            }
        }

        /// <summary>
        /// Returns every record whose timestamp is older than utcDate, in the order the reader
        /// yields them, converted the same way as in the other two lookups.
        /// </summary>
        internal static List<Codice.CM.Data.FileToUploadInfo> GetFilesToUploadInfoOlderThan(
            uint orgId,
            RepId repId,
            DateTime utcDate,
            StorageFiles storageFiles)
        {
            List<FileToUploadInfoRow> rows = FileToUploadInfoReader.ReadAll(
                new FindByFileToUploadTimestampOlderThan(utcDate),
                storageFiles.TryGetRepositoryFileToUploadInfoFile(orgId, repId));

            List<Codice.CM.Data.FileToUploadInfo> resultList = new List<Codice.CM.Data.FileToUploadInfo>(rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                FileToUploadInfoRow row = rows[i];

                HashAlgorithmType hashAlgorithm = (HashAlgorithmType)row.HashAlgorithm;
                Codice.CM.Data.FileToUploadInfo fileToUploadInfo = new Codice.CM.Data.FileToUploadInfo(
                    FileToUploadInfoRow.GetId(ref row),
                    row.NewRevisionId,
                    row.NumSegments,
                    row.TotalSize,
                    new Codice.CM.Common.HashInfo(
                        hashAlgorithm,
                        FileToUploadInfoRow.GetHash(
                            ref row, Codice.Utils.CryptoServices.GetHashLengthInBytes(hashAlgorithm)))
                );

                resultList.Add(fileToUploadInfo);
            }

            return resultList;
        }
    }
}
