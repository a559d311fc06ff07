/*
 * Reads cached blob segments from disk and copies each one into a data packet. Each id with its
 * segment maps to a file under the namespace folder for the organization. Found files are written
 * into the packet one after another. Missing files become unsolved data requests so the caller can
 * get them some other way. One pooled buffer is reused for every file and is always returned to
 * the pool.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Accelerator.Data;
using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

using DataRequest = Codice.CM.Data.DataRequest;

namespace Codice.Accelerator.DatalayerFs
{
    public class BlobQuery : IBlobQuery
    {
        /// <summary>
        /// ids and segments are parallel lists: ids[i] is read with segments[i], so segments must
        /// hold at least as many entries as ids.
        /// </summary>
        void IBlobQuery.ReadDataForValues(
            UInt32 orgId,
            UInt32 namespaceId,
            List<UInt32> ids,
            List<UInt64> segments,
            DataPacketBuilder packetBuilder)
        {
            // With no ids, nothing is added to the packet and no buffer is taken from the pool.
            if (ids.Count == 0)
                return;

            string namespaceFolder = mGetNamespaceFolder(orgId, namespaceId);
            // A missing namespace folder adds nothing to Unsolved, so in that case the caller gets
            // no requests back for these ids.
            if (!Directory.Exists(namespaceFolder))
                return;

            // A single 5 MiB buffer (5 * 1024 * 1024 bytes) holds each file in turn. Every write
            // copies out len bytes before the next read overwrites the buffer.
            byte[] buffer = mBufferPool.TakeBufferUsingConfiguredWaitTime(5 * 1024 * 1024);
            try
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    // The segment is widened to Int64 to build the path of that revision file.
                    string path = CacheRevisionPath.GetFullPathToRead(namespaceFolder, ids[i], (Int64)segments[i]);
                    int len;
                    if (!TryReadFile(path, buffer, out len))
                    {
                        // The request names the same objId and segment that were asked for, with
                        // type enData.
                        packetBuilder.Unsolved.Add(new DataRequest
                        {
                            objId = ids[i],
                            segment = segments[i],
                            type = EnumDataType.enData
                        });
                        mLog.DebugFormat("Blob not found on disk: objId={0}, segment={1}, path={2}", ids[i], segments[i], path);
                        continue;
                    }
                    packetBuilder.GetWriter().WriteData(
                        buffer, len);
                }
            }
            finally
            {
                // Runs on every exit, including exceptions thrown by WriteData, so the pooled
                // buffer always goes back.
                mBufferPool.ReturnBuffer(buffer);
            }
        }

        /// <summary>
        /// Returns false only when the file or its directory does not exist. Other I/O errors, such
        /// as access denied, propagate to the caller.
        /// </summary>
        private static Boolean TryReadFile(string file, byte[] buffer, out Int32 len)
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(file, FileMode.Open, FileAccess.Read);
                // A single Read call, so len is at most buffer.Length.
                len = stream.Read(buffer, 0, buffer.Length);
                return true;
            }
            catch (FileNotFoundException)
            {
                len = 0;
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                len = 0;
                return false;
            }
            finally
            {
                // The stream is null when the open failed, so only an opened stream is closed.
                if (stream != null)
                    stream.Close();
            }
        }

        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        /// <summary>
        /// getNamespaceFolder maps (orgId, namespaceId) to the folder that holds that namespace's
        /// blob files.
        /// </summary>
        internal BlobQuery(
            Func<UInt32, UInt32, string> getNamespaceFolder,
            FlexibleBufferPool bufferPool)
        {
            mGetNamespaceFolder = getNamespaceFolder;
            mBufferPool = bufferPool;
        }

        private readonly Func<UInt32, UInt32, string> mGetNamespaceFolder;
        private readonly FlexibleBufferPool mBufferPool;
    }
}
