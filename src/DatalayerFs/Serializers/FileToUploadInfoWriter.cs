/*
 * Creates upload rows and changes them in place in a memory-mapped row file. A new upload is
 * appended by Write, usually through GetRevIdOrWriteNew with a size and segment count of -1; the
 * Update methods later fill in the size, segments and hash of the live rows with that id. No bytes
 * are ever removed: Delete sets NewRevisionId to -1 so readers skip the row, and MarkToDelete only
 * sets the timestamp to 0. Every edit finds its rows with a predicate on the decoded id and
 * touches only live rows.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes and edits FileToUploadInfoRow rows: a file uploaded in segments before the revision
    /// that will hold it exists. The size is -1 until the upload is complete.
    /// </summary>
    internal static class FileToUploadInfoWriter
    {
        internal static void Write(
            Guid id,
            int newRevisionId,
            int numSegments,
            long totalSize,
            HashInfo hash,
            long timestamp,
            IMemoryMappedStorageFile file)
        {
            FileToUploadInfoRow row = new FileToUploadInfoRow();

            unsafe
            {
                // row is a local variable, so its fixed Id buffer can be passed as a pointer
                // without a fixed statement.
                WriteGuid.ToRowField(id, row.Id);
            }

            row.NewRevisionId = newRevisionId;
            row.NumSegments = numSegments;
            row.TotalSize = totalSize;
            row.Timestamp = timestamp;
            SetHash(ref row, hash);

            RowFile<FileToUploadInfoRow>.Append(ref row, file);
        }

        /// <summary>
        /// The revision id of the upload, writing the upload first (with a new revision id) when
        /// it does not exist yet.
        /// </summary>
        internal static int GetRevIdOrWriteNew(
            Guid id, long timestamp, Func<int> getNewRevisionId, IMemoryMappedStorageFile file, out bool isNew)
        {
            // Only live rows are looked at, so a deleted upload with the same id does not count
            // and a new row gets written.
            FileToUploadInfoRow existing = FileToUploadInfoReader.ReadFirst(ById(id), file);

            if (!FileToUploadInfoRow.IsEmpty(ref existing))
            {
                isNew = false;
                return existing.NewRevisionId;
            }

            // A new revision id is requested only when a row must be written, so an existing
            // upload uses up no id.
            int revisionId = getNewRevisionId();
            // The segment count and total size start at -1 and the hash starts empty until the
            // upload is complete.
            Write(id, revisionId, -1, -1, HashInfo.Empty, timestamp, file);

            isNew = true;
            return revisionId;
        }

        internal static void UpdateTotalSizeAndHash(
            Guid id, long totalSize, HashInfo hash, long timestamp, IMemoryMappedStorageFile file)
        {
            // Changes every live row with this id; if there is no such row, nothing is written.
            Update(id, file, (ref FileToUploadInfoRow r) =>
            {
                r.TotalSize = totalSize;
                r.Timestamp = timestamp;
                SetHash(ref r, hash);
            });
        }

        internal static void UpdateTotalSizeAndSegmentsCountAndHash(
            Guid id, long totalSize, int numSegments, HashInfo hash, long timestamp, IMemoryMappedStorageFile file)
        {
            Update(id, file, (ref FileToUploadInfoRow r) =>
            {
                r.TotalSize = totalSize;
                r.NumSegments = numSegments;
                r.Timestamp = timestamp;
                SetHash(ref r, hash);
            });
        }

        /// <summary>
        /// The uploads get the oldest possible time, so the next cleanup of old uploads takes
        /// them.
        /// </summary>
        internal static void MarkToDelete(List<Guid> ids, IMemoryMappedStorageFile file)
        {
            // The set turns each row check into a hash lookup and collapses repeated ids.
            HashSet<Guid> targets = new HashSet<Guid>(ids);

            // A timestamp of 0 is the smallest possible value, so these rows look older than any
            // cutoff, but they stay live and readable until removed.
            RowFile<FileToUploadInfoRow>.Update(
                new PredicateCondition<FileToUploadInfoRow>(
                    (ref FileToUploadInfoRow r) => targets.Contains(FileToUploadInfoRow.GetId(ref r))),
                file,
                FileToUploadInfoReader.IsLive,
                (ref FileToUploadInfoRow r) => r.Timestamp = 0);
        }

        internal static void Delete(List<Guid> ids, IMemoryMappedStorageFile file)
        {
            HashSet<Guid> targets = new HashSet<Guid>(ids);

            // Setting NewRevisionId to -1 makes IsLive false, so the row keeps its place but no
            // reader or later update sees it again.
            RowFile<FileToUploadInfoRow>.Update(
                new PredicateCondition<FileToUploadInfoRow>(
                    (ref FileToUploadInfoRow r) => targets.Contains(FileToUploadInfoRow.GetId(ref r))),
                file,
                FileToUploadInfoReader.IsLive,
                (ref FileToUploadInfoRow r) => r.NewRevisionId = -1);
        }

        static void Update(Guid id, IMemoryMappedStorageFile file, RowUpdater<FileToUploadInfoRow> update)
        {
            RowFile<FileToUploadInfoRow>.Update(ById(id), file, FileToUploadInfoReader.IsLive, update);
        }

        static IFindCondition<FileToUploadInfoRow> ById(Guid id)
        {
            // The id is decoded from the row bytes for each row checked and then compared with the
            // Guid.
            return new PredicateCondition<FileToUploadInfoRow>(
                (ref FileToUploadInfoRow r) => FileToUploadInfoRow.GetId(ref r) == id);
        }

        static void SetHash(ref FileToUploadInfoRow row, HashInfo hash)
        {
            // The algorithm is stored in one byte. An empty HashInfo gives a null array, which
            // leaves all 32 hash bytes zero.
            row.HashAlgorithm = (byte)hash.HashAlgorithm;
            FileToUploadInfoRow.SetHash(ref row, hash.IsEmpty ? null : hash.Hash.ToArray());
        }
    }
}
