/*
 * Each stage checks whether segments already exist, adds its hits to existingSegments and passes
 * only the misses on. Segment references are first resolved through blobReferenceCache. The stages
 * then run in turn: the UVCS mapping cache, the Git LFS index, the local write and read caches and
 * finally the cloud. Once nothing is left to check, the early returns skip the disk and cloud
 * stages. Every return path passes the resolution map, the set and the original list to
 * AdaptResult before the set is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using DatalayerFs.Caches;

namespace DatalayerFs.Cloud
{
    internal static class ExistingFileData
    {
        // For a certain organization, repository and a collection of file data,
        // returns the already existing segments on cloud/cache.
        internal static HashSet<DataObjIdPlusSegment> Get(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> fileDatas,
            string writeCachePath,
            string readCachePath,
            IExistOnCloud existOnCloud,
            ThreadSafeCache<int, int> blobReferenceCache,
            ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache,
            WorkspaceGitLfsRevisionsCache.RepositoryIndex workspaceGitLfsCache)
        {
            HashSet<DataObjIdPlusSegment> existingSegments = new HashSet<DataObjIdPlusSegment>();

            // The resolver returns a new list along with a map from each original segment to its
            // resolved one. A resolved entry takes the referenced id and keeps the original
            // segment.
            List<DataObjIdPlusSegment> filesToCheck = fileDatas;
            Dictionary<DataObjIdPlusSegment, DataObjIdPlusSegment> originalToResolvedMap;
            (filesToCheck, originalToResolvedMap) = ExistingFileReferences<DataObjIdPlusSegment>
                .ResolveFileReferences(
                    filesToCheck,
                    blobReferenceCache,
                    fileData => (int)fileData.ObjId,
                    (id, fileData) => new DataObjIdPlusSegment(id, fileData.Segment));

            filesToCheck = FilterExistingOnUvcs(
                filesToCheck, workspaceUvcsCache, existingSegments);

            filesToCheck = FilterExistingOnGitLfs(
                filesToCheck, workspaceGitLfsCache, existingSegments);

            if (filesToCheck.Count == 0)
            {
                ExistingFileReferences<DataObjIdPlusSegment>
                    .AdaptResult(originalToResolvedMap, existingSegments, fileDatas);
                return existingSegments;
            }

            filesToCheck = FilterExistingOnCache(
                orgId, repId, filesToCheck, writeCachePath, readCachePath, existingSegments);

            if (filesToCheck.Count == 0)
            {
                ExistingFileReferences<DataObjIdPlusSegment>
                    .AdaptResult(originalToResolvedMap, existingSegments, fileDatas);
                return existingSegments;
            }

            // Only segments that every local stage missed are sent to the cloud query.
            existingSegments.UnionWith(
                existOnCloud.GetExistingSegments(orgId, repId, filesToCheck));

            ExistingFileReferences<DataObjIdPlusSegment>
                .AdaptResult(originalToResolvedMap, existingSegments, fileDatas);
            return existingSegments;
        }

        /// <summary>
        /// A null or empty cache returns the input list unchanged. The match uses only ObjId, so
        /// every segment of a mapped object counts as existing.
        /// </summary>
        private static List<DataObjIdPlusSegment> FilterExistingOnUvcs(
            List<DataObjIdPlusSegment> fileDatas,
            ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache,
            HashSet<DataObjIdPlusSegment> existingSegments)
        {
            if (workspaceUvcsCache == null ||
                workspaceUvcsCache.IsEmpty())
                return fileDatas;

            List<DataObjIdPlusSegment> result =
                new List<DataObjIdPlusSegment>(fileDatas.Count);
            foreach (DataObjIdPlusSegment fileData in fileDatas)
            {
                if (workspaceUvcsCache.Contains((int)fileData.ObjId))
                {
                    existingSegments.Add(fileData);
                    continue;
                }

                result.Add(fileData);
            }

            return result;
        }

        /// <summary>
        /// As with the UVCS stage, the check is per object id, and a null or empty index passes the
        /// list through unchanged.
        /// </summary>
        private static List<DataObjIdPlusSegment> FilterExistingOnGitLfs(
            List<DataObjIdPlusSegment> fileDatas,
            WorkspaceGitLfsRevisionsCache.RepositoryIndex workspaceGitLfsCache,
            HashSet<DataObjIdPlusSegment> existingSegments)
        {
            if (workspaceGitLfsCache == null ||
                workspaceGitLfsCache.IsEmpty())
                return fileDatas;

            List<DataObjIdPlusSegment> result =
                new List<DataObjIdPlusSegment>(fileDatas.Count);
            foreach (DataObjIdPlusSegment fileData in fileDatas)
            {
                if (workspaceGitLfsCache.ContainsRevision((int)fileData.ObjId))
                {
                    existingSegments.Add(fileData);
                    continue;
                }

                result.Add(fileData);
            }

            return result;
        }

        /// <summary>
        /// Each cache root holds a folder per organization and repository. If neither folder
        /// exists, no per-segment lookups are made. The write cache is checked before the read
        /// cache, and a hit in either counts as existing.
        /// </summary>
        private static List<DataObjIdPlusSegment> FilterExistingOnCache(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> fileDatas,
            string writeCachePath,
            string readCachePath,
            HashSet<DataObjIdPlusSegment> existingSegments)
        {
            string orgFolder = OrganizationFolder.Get(orgId);

            string writeCachFolder = CacheRepositoryPath.Get(
                orgFolder,
                repId,
                writeCachePath);

            string readCachFolder = CacheRepositoryPath.Get(
                orgFolder,
                repId,
                readCachePath);

            // Folder existence is checked once here instead of once per segment.
            bool bittrotDiskWriteCacheExists = Directory.Exists(writeCachFolder);
            bool bittrotDiskReadCacheExists = Directory.Exists(readCachFolder);

            if (!bittrotDiskWriteCacheExists && !bittrotDiskReadCacheExists)
                return fileDatas;

            List<DataObjIdPlusSegment> result =
                new List<DataObjIdPlusSegment>(fileDatas.Count);

            foreach (DataObjIdPlusSegment fileData in fileDatas)
            {
                if (bittrotDiskWriteCacheExists &&
                    ExistOnCache.Exists(writeCachFolder, fileData))
                {
                    existingSegments.Add(fileData);
                    continue;
                }

                if (bittrotDiskReadCacheExists &&
                    ExistOnCache.Exists(readCachFolder, fileData))
                {
                    existingSegments.Add(fileData);
                    continue;
                }

                result.Add(fileData);
            }

            return result;
        }
    }
}
