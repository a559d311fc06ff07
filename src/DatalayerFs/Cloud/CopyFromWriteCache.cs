/*
 * Serves read requests for revision segments by copying their files from a repository's
 * write-cache directory into its read-cache directory. Copy walks each request, resolves the
 * source path and copies the file through a temporary file via TryCopyFileFromWriteCache. It then
 * registers each copied segment with the read-cache LRU and adds to a size total. Requests whose
 * file is missing or fails to copy are collected in the result so they can be fetched elsewhere.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;
using static Codice.CM.PlasticCacheServer.Proxy;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal class CopyFromWriteCache
    {
        /// <summary>
        /// Returns a result listing the unserved requests and a size total; a failure to copy one
        /// file does not throw, because TryCopyFileFromWriteCache catches it.
        /// </summary>
        internal static DownloadResult Copy(
            string server,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string writeCacheRepPath,
            string readCacheRepPath,
            ProxyLeastRecentlyUsed readCachelru)
        {
            DownloadResult result = new DownloadResult();

            if (!Directory.Exists(writeCacheRepPath))
            {
                // With no write-cache directory, every request goes unserved, and the caller's own
                // list object is placed into the result rather than a copy of it.
                result.RequestsThatReturnedNoData = requests;
                return result;
            }

            foreach (DataObjIdPlusSegment request in requests)
            {
                long segment = (long)request.Segment;

                string writeCacheRevPath = CacheRevisionPath.GetFullPathToRead(
                    writeCacheRepPath, request.ObjId, segment);

                // The FileInfo is taken from the source file, so its Length later feeds both the
                // LRU entry and the size total.
                FileInfo fileInfo = new FileInfo(writeCacheRevPath);
                if (!fileInfo.Exists)
                {
                    result.RequestsThatReturnedNoData.Add(request);
                    mLog.DebugFormat("Revision {0}:{1} was NOT found on write-cache", request.ObjId, request.Segment);
                    continue;
                }

                string readCacheRevPath = CacheRevisionPath.GetFullPathToWrite(
                    readCacheRepPath, request.ObjId, segment);

                if (!TryCopyFileFromWriteCache(writeCacheRevPath, readCacheRevPath))
                {
                    result.RequestsThatReturnedNoData.Add(request);
                    mLog.DebugFormat("Revision {0}:{1} cannot be copied from write-cache", request.ObjId, request.Segment);
                    continue;
                }

                mLog.DebugFormat("Revision {0}:{1} was found on write-cache!", request.ObjId, request.Segment);

                // Registering with the LRU only after a successful copy keeps the LRU from
                // tracking files that are absent from the read-cache.
                readCachelru.Use(
                    server,
                    repId,
                    request.ObjId,
                    segment,
                    DateTime.UtcNow,
                    fileInfo.Length);

                // Each copied file adds its length minus 25; for example, a 1,025-byte file adds
                // 1,000.
                result.Size += fileInfo.Length - 25;
            }

            return result;
        }

        static bool TryCopyFileFromWriteCache(string writeCacheRevPath, string readCacheRevPath)
        {
            //ok, first test. We are going to copy the chunk
            //one problem is that if the chunk is being copied
            //we don't want to reconstruct the file incompletely
            //so, we'll make a temp dir, copy it there and then move it
            //this way we'll endure a working copy...
            try
            {
                if (!File.Exists(writeCacheRevPath))
                {
                    mLog.DebugFormat("File {0} was not found", writeCacheRevPath);
                    return false;
                }

                // Copying to a temporary path and then moving the file means readers of
                // readCacheRevPath never see a partly written file.
                string tmpFileCopy = CacheTmpFilePath.GetForRevision(readCacheRevPath);

                // File.Copy and File.Move both throw if their destination already exists; that
                // lands in the catch block, which returns false.
                File.Copy(writeCacheRevPath, tmpFileCopy);

                File.Move(tmpFileCopy, readCacheRevPath);

                mLog.DebugFormat("File {0} copied to {1}", writeCacheRevPath, readCacheRevPath);
                return true;
            }
            catch (Exception ex)
            {
                // Rechecking existence tells a source file removed during the copy apart from
                // other I/O errors, which are logged with their message and stack trace.
                if (!File.Exists(writeCacheRevPath))
                {
                    mLog.DebugFormat(
                        "File '{0}' cannot be copied from the write-cache. " +
                        "It was deleted in the meantime. It will be download from the cloud.",
                        writeCacheRevPath);
                    return false;
                }

                mLog.DebugFormat(
                    "File '{0}' cannot be copied from the write-cache. " +
                    "It will be download from the cloud. Error: {1}{2}{3}",
                    writeCacheRevPath, ex.Message,
                    Environment.NewLine, ex.StackTrace);
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
