using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

using FileData = Codice.CM.Common.Serialization.PacketFileReader.FileData;

namespace DatalayerFs
{
    /// <summary>
    /// Filters incoming contents so only entries not already cached get written.
    /// </summary>
    internal static class FileDataFilter
    {
        /// <summary>
        /// Given a list of <see cref="FileData"/>, returns a list of data
        /// skipping all data that already matches a blob index in the cache.
        /// Also filters out any blob that belongs to a UVCS or LFS workspace.
        /// </summary>
        internal static List<FileData> DiscardExistingData(
            uint orgId,
            RepId repId,
            List<FileData> data,
            BlobIndexCache blobIndexCache,
            ThreadSafeCache<int, UvcsBlob> workspaceUvcsCache,
            WorkspaceGitLfsRevisionsCache.RepositoryIndex workspaceLfsCache)
        {
            // An empty input is returned as the same instance, not a new list.
            if (data.Count == 0)
                return data;

            var cache = blobIndexCache.GetRepositoryCache(orgId, repId);

            var newData = new List<FileData>();

            foreach (var fileData in data)
            {
                // The blob index check runs first for every entry, even when workspace caches are
                // given.
                if (cache.Contains(BlobWriter.BuildDataRequest(fileData)))
                    continue; // Skip blobs existing in the blob index cache

                // Workspace caches are optional; a null cache simply skips that check.
                if (workspaceUvcsCache != null &&
                    workspaceUvcsCache.Contains((int)fileData.objId))
                    continue; // Skip blobs existing in the Uvcs WS cache

                if (workspaceLfsCache != null &&
                    workspaceLfsCache.ContainsRevision((int)fileData.objId))
                    continue; // Skip blobs existing in the Lfs WS cache

                newData.Add(fileData);
            }
            return newData;
        }

        /// <summary>
        /// Given a list of <see cref="ObjectData"/>, returns a list of data
        /// skipping all data that already matches a blob index in the cache.
        /// </summary>
        internal static IList<ObjectData> DiscardExistingData(
            uint orgId,
            RepId repId,
            IList<ObjectData> fileData,
            BlobIndexCache blobIndexCache)
        {
            if (fileData.Count == 0)
                return fileData;

            var cache = blobIndexCache.GetRepositoryCache(orgId, repId);

            //avoid a lot of object instantiations
            DataRequest testedBlob = new DataRequest();

            var newData = new List<ObjectData>();

            foreach (var fileData1 in fileData)
            {
                testedBlob.objId = fileData1.FIdObject;
                testedBlob.segment = fileData1.Segment;
                // Data type zero maps to plain data; any other value is treated as external.
                testedBlob.type = fileData1.DataType == 0
                            ? EnumDataType.enData
                            : EnumDataType.enExternal;

                if (cache.Contains(testedBlob))
                    continue;

                newData.Add(fileData1);
            }
            return newData;
        }
    }
}
