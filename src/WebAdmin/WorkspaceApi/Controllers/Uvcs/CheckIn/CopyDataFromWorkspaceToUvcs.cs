/*
 * Moves file contents checked in from a cloud workspace into a Uvcs repository, and removes blob
 * data on either side. Copy reserves one Uvcs revision id per item and records old-to-new pairs in
 * one shared mapping. It sends data in packets of at most MAX_FRAGMENT_SIZE bytes: larger files go
 * segment by segment, and smaller ones go in batches. Each packet is read from the workspace blob
 * store, has its object ids rewritten through the mapping, and is stored by the target handler.
 * The delete methods log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.CheckIn
{
    public static class CopyDataFromWorkspaceToUvcs
    {
        /// <summary>
        /// Sets NewId on each item, so callers see the new ids after the call. Example with sizes
        /// 3, 2 and 10 MiB: the 3 MiB file starts a batch. Since 3+2 exceeds 4, that batch is sent
        /// and the 2 MiB file starts another. The 10 MiB file is copied at once in three segments,
        /// and the final flush sends the 2 MiB file.
        /// </summary>
        public static void Copy(
            uint cloudWkOrgId,
            RepId cloudWkRepId,
            List<CloudWorkspaceCheckinItemData> ciDataToUpload,
            string targetServer,
            RepId targetRepId,
            IItemHandler targetItemHandler,
            SEID user)
        {
            // An empty list returns before any ids are requested from the target.
            if (ciDataToUpload.Count == 0) // Nothing to copy
            {
                return;
            }

            var copyStartTime = Environment.TickCount;

            // Ids are matched to items by list position.
            var uvcsRevIds = targetItemHandler.GetNewRepositoryIds(targetRepId, ciDataToUpload.Count).Cast<long>().ToList();

            var idMapping = new Dictionary<long, long>(); // key (old id from cloud wk), val (new id in vcs)
            var batchIds = new List<long>();
            long totalCopiedBytes = 0;

            long currentBatchSize = 0;

            for (int i = 0; i < ciDataToUpload.Count; ++i)
            {
                CloudWorkspaceCheckinItemData ciData = ciDataToUpload[i];

                ciData.NewId = uvcsRevIds[i];

                // The pair is added before the data is copied, because UpdateObjectIds looks up
                // every packet object id here and throws on a missing one. A repeated workspace
                // revision id makes Add throw.
                idMapping.Add(ciData.CloudWorkspaceFileRevisionId, uvcsRevIds[i]);

                totalCopiedBytes += ciData.Size;

                // Only sizes strictly above the limit are split; a file of exactly 4 MiB still
                // fits an empty batch.
                if (ciData.Size > MAX_FRAGMENT_SIZE)
                {
                    // Copy big file
                    CopyBigFile(
                        cloudWkOrgId,
                        cloudWkRepId,
                        ciData.CloudWorkspaceFileRevisionId,
                        targetRepId,
                        (ulong)ciData.Size,
                        idMapping,
                        targetItemHandler,
                        user);
                    continue;
                }

                if (currentBatchSize + ciData.Size <= MAX_FRAGMENT_SIZE)
                {
                    currentBatchSize += ciData.Size;
                    batchIds.Add(ciData.CloudWorkspaceFileRevisionId);
                }
                else
                {
                    // The item does not fit, so the pending batch, which is never empty here, is
                    // sent first and the item starts a new one.
                    CopySmallFiles(
                        cloudWkOrgId,
                        cloudWkRepId,
                        batchIds,
                        targetRepId,
                        idMapping,
                        targetItemHandler,
                        user);

                    currentBatchSize = ciData.Size;
                    batchIds.Clear();
                    batchIds.Add(ciData.CloudWorkspaceFileRevisionId);
                }
            }

            // Sends the last batch, which the loop leaves pending.
            if (batchIds.Count > 0)
            {
                CopySmallFiles(
                    cloudWkOrgId,
                    cloudWkRepId,
                    batchIds,
                    targetRepId,
                    idMapping,
                    targetItemHandler,
                    user);
            }

            mLog.InfoFormat("Copied {0} files ({1} bytes) in {2} ms from Workspace ({3}) to Uvcs ({4}@{5}).",
                ciDataToUpload.Count,
                totalCopiedBytes,
                Environment.TickCount - copyStartTime,
                cloudWkRepId,
                targetRepId,
                targetServer);
        }

        /// <summary>
        /// Pairs ids by position, so vcsRevIds needs at least as many entries as cloudWkRevIds;
        /// both ids are narrowed to int for the mapping record.
        /// </summary>
        public static void RegisterUvcsBlobMappings(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            List<long> cloudWkRevIds,
            List<long> vcsRevIds)
        {
            var workspaceUvcsBlobMappings = new List<WorkspaceUvcsBlobMapping>(cloudWkRevIds.Count);

            for (int i = 0; i < cloudWkRevIds.Count; i++)
            {
                workspaceUvcsBlobMappings.Add(
                    new WorkspaceUvcsBlobMapping((int)cloudWkRevIds[i], (int)vcsRevIds[i]));
            }

            WorkspaceStoreFactory.Get().SaveWorkspaceUvcsBlobMappings(
                orgId, repId, targetServer, targetRepId, workspaceUvcsBlobMappings);
        }

        public static void DeleteCopiedFilesData(
            string targetServer,
            RepId targetRepId,
            List<long> targetRevIds,
            IItemHandler targetItemHandler)
        {
            if (targetRevIds.Count == 0)
            {
                return;
            }

            try
            {
                var start = Environment.TickCount;
                targetItemHandler.RemoveFilesData(targetRepId, targetRevIds.ToArray());
                mLog.InfoFormat(
                    "Removed {0} uvcs files ({1}@{2}) in {3} ms.",
                    targetRevIds.Count,
                    targetRepId,
                    targetServer,
                    Environment.TickCount - start);
            }
            catch (Exception ex)
            {
                // Failures are logged with the stack trace and swallowed, so cleanup errors never
                // reach the caller.
                mLog.ErrorFormat(
                    "Error removing uvcs files ({0} at {1}@{2}):{3}{4}{5}",
                    targetRevIds.Count,
                    targetRepId,
                    targetServer,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        public static void DeleteWorkspaceFilesData(
            uint cloudOrgId,
            RepId cloudWkRepId,
            List<long> cloudWkRevIds)
        {
            // There is no empty-list check here, so the blob store is called even with no ids.
            try
            {
                var start = Environment.TickCount;
                DataStoreFactory.GetBlobStore().RemoveFilesData(
                    cloudOrgId,
                    cloudWkRepId,
                    cloudWkRevIds,
                    true);
                mLog.InfoFormat(
                    "Removed {0} cloud workspace files ({1}@{2}) in {3} ms",
                    cloudWkRevIds.Count,
                    cloudWkRepId,
                    cloudOrgId,
                    Environment.TickCount - start);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error removing cloud workspace files ({0} at {1}@{2}):{3}{4}{5}",
                    cloudWkRevIds.Count,
                    cloudWkRepId,
                    cloudOrgId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// One builder is reused for all segments: after each segment is stored it is reset, and
        /// its buffer is released in finally, even on failure.
        /// </summary>
        static void CopyBigFile(
            uint cloudOrgId,
            RepId cloudWkRepId,
            long cloudRevId,
            RepId targetRepId,
            ulong revSize,
            Dictionary<long, long> newIdsMapping,
            IItemHandler targetItemHandler,
            SEID user)
        {
            var builder = new DataPacketBuilder(null, null);

            try
            {
                // Segment n starts at n times the limit. For a 10 MiB file, starts at 0, 4 and 8
                // MiB pass and 12 MiB stops the loop, giving segments 0, 1 and 2.
                for (ulong segment = 0; MAX_FRAGMENT_SIZE * segment < revSize; ++segment)
                {
                    ReadDataForObjects(
                        cloudOrgId,
                        cloudWkRepId,
                        new List<DataRequest>{
                            BuildDataRequest(cloudRevId, segment)
                        },
                        builder,
                        user);

                    // This runs per segment, since each segment packet carries the file's old
                    // workspace id.
                    UpdateObjectIds(builder.Packet, newIdsMapping);

                    targetItemHandler.SetObjectsDataPacket(targetRepId, builder.Packet);

                    builder.Reset();
                }
            }
            finally
            {
                builder.Packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Every file here fits in one fragment, so each request asks for segment 0, and all of
        /// them land in one packet and one target call.
        /// </summary>
        static void CopySmallFiles(
            uint cloudOrgId,
            RepId cloudWkRepId,
            List<long> revIds,
            RepId targetRepId,
            Dictionary<long, long> newIdsMapping,
            IItemHandler targetItemHandler,
            SEID user)
        {
            var builder = new DataPacketBuilder(null, null);

            try
            {
                var requests = revIds.Select(id => BuildDataRequest(id, 0)).ToList();

                ReadDataForObjects(
                    cloudOrgId,
                    cloudWkRepId,
                    requests,
                    builder,
                    user);

                UpdateObjectIds(builder.Packet, newIdsMapping);

                targetItemHandler.SetObjectsDataPacket(targetRepId, builder.Packet);
            }
            finally
            {
                builder.Packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Works in two passes. The first records each file entry's start offset and mapped new id
        /// while reading. The second overwrites the ids at those offsets through a writer on the
        /// packet buffer, so no bytes change while the packet is being read.
        /// </summary>
        static void UpdateObjectIds(DataPacket packet, Dictionary<long, long> idsMap)
        {
            var dataOffsets = new List<int>();
            var newObjIds = new List<long>();

            PacketFileReader reader = packet.GetReader();
            PacketFileReader.FileData fileData = new PacketFileReader.FileData();

            while (!reader.Eof())
            {
                dataOffsets.Add(reader.GetCurrentOffset());

                reader.ReadFileMetadata(ref fileData);

                newObjIds.Add(idsMap[fileData.objId]);
            }

            // A MemoryStream over an array writes into that array, so the packet's buffer itself
            // is changed.
            var binaryWriter = new PlasticBinaryWriter(new System.IO.MemoryStream(packet.GetBuffer()));

            try
            {
                for (int i = 0; i < dataOffsets.Count; ++i)
                {
                    DataPacketWriter.OverwriteObjectIdFromDataOffset(newObjIds[i], dataOffsets[i], binaryWriter);
                }
            }
            finally
            {
                binaryWriter.Close();
            }
        }

        /// <summary>
        /// EndWrite runs in finally so the packet is closed even when the read throws, before
        /// callers read it back.
        /// </summary>
        static void ReadDataForObjects(
            uint orgId,
            RepId repId,
            List<DataRequest> requests,
            DataPacketBuilder packetBuilder,
            SEID user)
        {
            try
            {
                DataQueryFactory.GetBlobQuery().ReadDataForObjects(
                    orgId,
                    repId,
                    requests,
                    packetBuilder,
                    user);
            }
            finally
            {
                packetBuilder.GetWriter().EndWrite();
            }
        }

        static DataRequest BuildDataRequest(long id, ulong segment)
        {
            return new DataRequest
            {
                objId = id,
                segment = segment,
                type = EnumDataType.enData
            };
        }

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceApi");

        /// <summary>
        /// 4 MiB (4,194,304 bytes) is the largest file copied whole and the cap on a small-file
        /// batch.
        /// </summary>
        private const int MAX_FRAGMENT_SIZE = 4 * 1024 * 1024;
    }
}
