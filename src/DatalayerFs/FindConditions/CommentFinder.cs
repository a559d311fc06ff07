using System;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Encapsulates given a comment find condition.
    /// </summary>
    internal class CommentFinder
    {
        uint mOrgId;
        RepId mRepId;
        StorageFiles mStorageFiles;
        BlobIndexCache mBlobIndexCache;
        /// <summary>
        /// Fetched on the first lookup with a real object id, then reused for the life of this
        /// finder.
        /// </summary>
        ThreadSafeCache<DataRequest, long> mRepBlobIndexCache;

        internal CommentFinder(uint orgId, RepId repId, StorageFiles storageFiles, BlobIndexCache blobIndexCache)
        {
            mOrgId = orgId;
            mRepId = repId;
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
        }

        internal String GetComment(int objId)
        {
            // An object id of -1 never reaches the cache or disk. It yields an empty comment, so
            // the comment predicate is tested against an empty string.
            if (objId == -1)
            {
                return String.Empty;
            }

            // Fetching the repository cache here, not in the constructor, means a finder that only
            // sees id -1 never loads it.
            if (mRepBlobIndexCache == null)
            {
                mRepBlobIndexCache = mBlobIndexCache.GetRepositoryCache(mOrgId, mRepId);
            }

            DataRequest dataRequest = CommentReader.BuildDataRequest(objId);

            // Use the blob index to:
            // Filter out changeset comments that do not match the search.
            // This will avoid going to the repositry's objects to check if the comment
            // of every changeset does exist.

            long repCommentOffset;
            if (!mRepBlobIndexCache.TryGet(dataRequest, out repCommentOffset))
            {
                // Comment was not found, this could mean any of the 3 following things:
                // 1) The changeset comment does not exist
                // 2) The changeset comment contains binary data (ie. it has been saved in blob storage and we do not want to search its contents)
                // 3) The changeset comment blob exists but this repository does not have an index for it yet
                // In any case we cannot search for its comment contents so we will return an empty comment.
                return String.Empty;
            }

            // Comment was found, try to read it from disk.
            return CommentReader.ReadComment(mOrgId, mRepId, repCommentOffset, mStorageFiles);
        }
    }
}
