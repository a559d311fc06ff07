/*
 * Deletes a changeset's file revision blobs on a best-effort basis. It widens the int ids to long
 * and calls CloudDeleteBlobs.DeleteFiles with read cache removal enabled. Any exception is logged,
 * with the stack trace at debug level, and swallowed, so the caller gets no failure signal.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    internal class CloudDeleteChangesetFileBlobs : IDeleteChangesetFileBlobs
    {
        internal CloudDeleteChangesetFileBlobs(
            string writeCachePath,
            IDeleteRevisionBlobs deleteRevisionBlobs,
            Proxy readCache)
        {
            mWriteCachePath = writeCachePath;
            mDeleteRevisionBlobs = deleteRevisionBlobs;
            mReadCache = readCache;
        }

        void IDeleteChangesetFileBlobs.TryDelete(
            uint orgId,
            RepId repId,
            HashSet<int> fileRevIds,
            string deleteOperationMsg)
        {
            // An empty set returns without touching any cache or cloud storage.
            if (fileRevIds.Count == 0)
                return;

            try
            {
                List<long> revIds = new List<long>(fileRevIds.Count);
                foreach (int fileRevId in fileRevIds)
                    revIds.Add(fileRevId);

                // Passing false for bKeepDataInReadCache means read cache copies are also deleted.
                CloudDeleteBlobs.DeleteFiles(
                    orgId, repId, revIds, mWriteCachePath, mDeleteRevisionBlobs, mReadCache, false);
            }
            catch (Exception ex)
            {
                // deleteOperationMsg only labels the log message; it does not affect the deletion.
                mLog.ErrorFormat(
                    "Blobs couldn't be deleted for {0}. Error:{1}",
                    deleteOperationMsg, ex.Message);
                mLog.DebugFormat("StackTrace: {0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
        private readonly string mWriteCachePath;
        private readonly IDeleteRevisionBlobs mDeleteRevisionBlobs;
        private readonly Proxy mReadCache;
    }
}
