/*
 * Turns comment strings into single-segment blob data and hands them to BlobWriter, passing the
 * caller's index file and cache through. UpdateComment either writes the new text or deletes the
 * comment. DeleteComment and DeleteComments both end in BlobWriter.DeleteDataForObjectIds. The
 * UTF-8 encoding here is the same one CommentReader decodes.
 */
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes the comments of repository objects to the blob storage (see CommentReader). A later
    /// index entry for the same object replaces the earlier one, so updating a comment is writing
    /// it again.
    /// </summary>
    internal static class CommentWriter
    {
        /// <summary>
        /// comments[i] is the comment of objIds[i]; null or empty comments are not stored.
        /// </summary>
        internal static void WriteComments(
            uint orgId,
            RepId repId,
            List<int> objIds,
            List<string> comments,
            IMemoryMappedStorageFile blobIndexFile,
            ThreadSafeCache<DataRequest, long> blobIndexCache,
            StorageFiles storageFiles)
        {
            // The capacity is an upper bound, since skipped comments make the list shorter. objIds
            // is indexed by the same i, so it needs at least comments.Count entries.
            List<ObjectData> data = new List<ObjectData>(comments.Count);

            for (int i = 0; i < comments.Count; i++)
            {
                // Skipping an entry does not remove an earlier comment of that object. That is why
                // UpdateComment deletes instead of calling this method with an empty text.
                if (string.IsNullOrEmpty(comments[i]))
                    continue;

                ObjectData objectData = new ObjectData();
                objectData.FIdObject = objIds[i];
                // The whole comment goes in segment 0, marked as the last segment and stored
                // uncompressed.
                objectData.Segment = 0;
                objectData.DataType = RevisionDataType.DataInDB;
                objectData.CompressionType = 0;
                objectData.bLast = true;
                objectData.Data = Encoding.UTF8.GetBytes(comments[i]);
                data.Add(objectData);
            }

            // All the non-empty comments are written in a single BlobWriter call.
            BlobWriter.Write(orgId, repId, data, blobIndexFile, blobIndexCache, storageFiles);
        }

        internal static void UpdateComment(
            uint orgId,
            RepId repId,
            int objId,
            string newComment,
            IMemoryMappedStorageFile blobIndexFile,
            ThreadSafeCache<DataRequest, long> blobIndexCache,
            StorageFiles storageFiles)
        {
            // An empty comment means deletion: WriteComments would skip it and leave the old
            // comment readable.
            if (string.IsNullOrEmpty(newComment))
            {
                DeleteComment(objId, blobIndexFile, blobIndexCache);
                return;
            }

            WriteComments(
                orgId, repId, new List<int> { objId }, new List<string> { newComment },
                blobIndexFile, blobIndexCache, storageFiles);
        }

        internal static void DeleteComment(
            int objId, IMemoryMappedStorageFile blobIndexFile, ThreadSafeCache<DataRequest, long> blobIndexCache)
        {
            DeleteComments(new HashSet<int> { objId }, blobIndexFile, blobIndexCache);
        }

        internal static void DeleteComments(
            HashSet<int> objIds, IMemoryMappedStorageFile blobIndexFile, ThreadSafeCache<DataRequest, long> blobIndexCache)
        {
            // With no ids there is nothing to delete, and BlobWriter is not called.
            if (objIds.Count == 0)
                return;

            BlobWriter.DeleteDataForObjectIds(objIds, blobIndexFile, blobIndexCache);
        }
    }
}
