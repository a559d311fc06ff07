/*
 * Finds comment blobs through the blob index cache and decodes them as UTF-8. ReadComments turns
 * each object id into a blob offset with BuildDataRequest, fetches all the blobs in one BlobReader
 * call, and keeps the results in the order of the ids. ReadComment skips the cache and reads one
 * comment at a known offset directly from its blob data file.
 */
using System.Collections.Generic;
using System.Text;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads the comments of repository objects (changesets, branches, labels...). A comment is
    /// the first data segment of its object in the blob storage, as UTF-8 text; an object with no
    /// such blob has an empty comment.
    /// </summary>
    internal static class CommentReader
    {
        /// <summary>
        /// This request is the cache key for segment 0 of an object's data, and ReadComments looks
        /// up offsets with it.
        /// </summary>
        internal static DataRequest BuildDataRequest(int objId)
        {
            DataRequest request = new DataRequest();
            request.objId = objId;
            request.type = EnumDataType.enData;
            request.segment = 0;
            return request;
        }

        /// <summary>
        /// result[i] is the comment of objIds[i].
        /// </summary>
        internal static List<string> ReadComments(
            uint orgId,
            RepId repId,
            List<int> objIds,
            ThreadSafeCache<DataRequest, long> repBlobIndexCache,
            StorageFiles storageFiles)
        {
            List<long> offsets = new List<long>(objIds.Count);

            foreach (int objId in objIds)
            {
                long offset;
                // An object id of -1 skips the lookup, and an id not found in the cache also gets
                // -1. For example, objIds [5, -1, 9] with only 5 cached give offsets [o5, -1, -1]
                // and comments [text, "", ""].
                if (objId == -1 || !repBlobIndexCache.TryGet(BuildDataRequest(objId), out offset))
                    offset = -1;

                offsets.Add(offset);
            }

            Dictionary<long, BlobRow> blobs = BlobReader.ReadBlobsIndexedByOffset(
                orgId, repId, offsets, storageFiles);

            List<string> result = new List<string>(objIds.Count);

            foreach (long offset in offsets)
            {
                BlobRow blob;
                // An offset for which the reader returned no blob also yields an empty comment, so
                // the result always has one entry per object id.
                result.Add(offset != -1 && blobs.TryGetValue(offset, out blob) ? ToText(ref blob) : string.Empty);
            }

            return result;
        }

        /// <summary>
        /// offset counts across all the blob data files. GetFileNumber picks the file and
        /// GetFileOffset gives the position inside it, both from BlobDataFileSize.
        /// </summary>
        internal static string ReadComment(uint orgId, RepId repId, long offset, StorageFiles storageFiles)
        {
            LockedStorageFile dataFile = storageFiles.GetRepositoryBlobDataFile(
                orgId, repId, BlobReader.GetFileNumber(offset, storageFiles.BlobDataFileSize));

            long fileSize;
            // The reader is released in the finally block even if reading the blob throws.
            PlasticBinaryReader reader = dataFile.AcquireBinaryReader(out fileSize);
            try
            {
                BlobRow blob = new BlobRow();
                BlobReader.ReadBufferedBlob(
                    reader, BlobReader.GetFileOffset(offset, storageFiles.BlobDataFileSize), ref blob);
                return ToText(ref blob);
            }
            finally
            {
                dataFile.ReleaseReader(reader);
            }
        }

        static string ToText(ref BlobRow blob)
        {
            // Decoding stops at Length because the buffer can hold bytes past the end of the blob.
            return Encoding.UTF8.GetString(blob.Data, 0, blob.Length);
        }
    }
}
