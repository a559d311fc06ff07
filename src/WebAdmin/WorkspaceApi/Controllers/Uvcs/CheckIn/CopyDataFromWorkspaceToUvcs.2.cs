/*
 * Copies the file data of checked-in cloud workspace revisions into a target repository, then
 * offers cleanup and bookkeeping helpers for the copied data. Copy reserves one new target
 * revision id per item and records a map from source revision id to new id. Files above
 * MAX_FRAGMENT_SIZE are streamed fragment by fragment; smaller files are packed into batches whose
 * combined size stays within that limit. Every packet read from the blob store is rewritten in
 * place so its object ids become the target ids before it is written to the target. The delete
 * helpers log and swallow their failures, while RegisterUvcsBlobMappings saves source-to-target
 * revision pairs to the workspace store.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        /// Items are visited in list order, so the i-th reserved id always belongs to the i-th
        /// item; GetNewRepositoryIds must return at least ciDataToUpload.Count ids. A repeated
        /// CloudWorkspaceFileRevisionId makes the dictionary Add throw.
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
            if (ciDataToUpload.Count == 0)
                return;

            // TickCount is in milliseconds; the difference logged at the end is the elapsed copy
            // time.
            int tick = Environment.TickCount;

            List<long> newRevisionIds = targetItemHandler.GetNewRepositoryIds(
                targetRepId,
                ciDataToUpload.Count).Cast<long>().ToList();

            Dictionary<long, long> newIdsMapping = new Dictionary<long, long>();
            List<long> smallFilesRevIds = new List<long>();

            long copiedSize = 0;
            long sizeInSmallFiles = 0;

            for (int i = 0; i < ciDataToUpload.Count; i++)
            {
                CloudWorkspaceCheckinItemData ciData = ciDataToUpload[i];

                ciData.NewId = newRevisionIds[i];

                // The mapping has to be filled before any packet holding this revision is copied,
                // because UpdateObjectIds looks up every packet entry here and throws
                // KeyNotFoundException on a missing id.
                newIdsMapping.Add(ciData.CloudWorkspaceFileRevisionId,
                    newRevisionIds[i]);

                copiedSize += ciData.Size;

                // Only sizes strictly above the limit take the fragmented path; a file of exactly
                // 4194304 bytes still goes through the small-file batching.
                if (ciData.Size > MAX_FRAGMENT_SIZE)
                {
                    CopyBigFile(
                        cloudWkOrgId,
                        cloudWkRepId,
                        ciData.CloudWorkspaceFileRevisionId,
                        targetRepId,
                        (ulong)ciData.Size,
                        newIdsMapping,
                        targetItemHandler,
                        user);
                    continue;
                }

                // Batching example with a 4194304-byte limit: sizes 3 MiB then 2 MiB give 3 + 2 >
                // 4, so the 3 MiB batch is flushed and the 2 MiB file starts a new batch.
                if (sizeInSmallFiles + ciData.Size <= MAX_FRAGMENT_SIZE)
                {
                    sizeInSmallFiles += ciData.Size;
                    smallFilesRevIds.Add(ciData.CloudWorkspaceFileRevisionId);
                    continue;
                }

                // The current item is not in the list being flushed here; it starts the next batch
                // below.
                CopySmallFiles(
                    cloudWkOrgId,
                    cloudWkRepId,
                    smallFilesRevIds,
                    targetRepId,
                    newIdsMapping,
                    targetItemHandler,
                    user);

                sizeInSmallFiles = ciData.Size;

                smallFilesRevIds.Clear();
                smallFilesRevIds.Add(ciData.CloudWorkspaceFileRevisionId);
            }

            // Flushes the last partial batch, which the loop never sends on its own.
            if (smallFilesRevIds.Count > 0)
            {
                CopySmallFiles(
                    cloudWkOrgId,
                    cloudWkRepId,
                    smallFilesRevIds,
                    targetRepId,
                    newIdsMapping,
                    targetItemHandler,
                    user);
            }

            mLog.InfoFormat(
                "Copied {0} files ({1} bytes) in {2} ms from Workspace ({3}) to Uvcs ({4}@{5}).",
                ciDataToUpload.Count,
                copiedSize,
                Environment.TickCount - tick,
                cloudWkRepId,
                targetRepId,
                targetServer);
        }

        /// <summary>
        /// An empty id list returns without calling the item handler. Failures are logged and not
        /// rethrown, so the caller carries on after a failed removal.
        /// </summary>
        public static void DeleteCopiedFilesData(
            string targetServer,
            RepId targetRepId,
            List<long> targetRevIds,
            IItemHandler targetItemHandler)
        {
            if (targetRevIds.Count == 0)
                return;

            try
            {
                int tick = Environment.TickCount;

                targetItemHandler.RemoveFilesData(
                    targetRepId,
                    targetRevIds.ToArray());

                mLog.InfoFormat("Removed {0} uvcs files ({1}@{2}) in {3} ms.",
                    targetRevIds.Count,
                    targetRepId,
                    targetServer,
                    Environment.TickCount - tick);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error removing uvcs files ({0} at {1}@{2}):{3}{4}{5}",
                    targetRevIds.Count,
                    targetRepId,
                    targetServer,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Unlike DeleteCopiedFilesData, there is no early return on an empty list; exceptions from
        /// the blob store are logged and swallowed.
        /// </summary>
        public static void DeleteWorkspaceFilesData(
            uint cloudOrgId,
            RepId cloudWkRepId,
            List<long> cloudWkRevIds)
        {
            try
            {
                int tick = Environment.TickCount;

                DataStoreFactory.GetBlobStore().RemoveFilesData(
                    cloudOrgId, cloudWkRepId, cloudWkRevIds, true);

                mLog.InfoFormat(
                    "Removed {0} cloud workspace files ({1}@{2}) in {3} ms",
                    cloudWkRevIds.Count,
                    cloudWkRepId,
                    cloudOrgId,
                    Environment.TickCount - tick);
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
        /// Pairs the two lists by index, so vcsRevIds must have at least as many entries as
        /// cloudWkRevIds.
        /// </summary>
        public static void RegisterUvcsBlobMappings(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            List<long> cloudWkRevIds,
            List<long> vcsRevIds)
        {
            List<WorkspaceUvcsBlobMapping> blobMappings = 
                new List<WorkspaceUvcsBlobMapping>(cloudWkRevIds.Count);

            for (int i = 0; i < cloudWkRevIds.Count; i++)
            {
                blobMappings.Add(new WorkspaceUvcsBlobMapping(
                    (int)cloudWkRevIds[i],
                    (int)vcsRevIds[i]));
            }

            WorkspaceStoreFactory.Get().SaveWorkspaceUvcsBlobMappings(
                orgId, repId, targetServer, targetRepId,
                blobMappings);
        }

        /// <summary>
        /// Reads one segment per pass and writes it before reading the next. Example: a 10 MiB file
        /// reads segments 0, 1 and 2, because 0, 4 and 8 MiB are below 10 MiB and 12 MiB is not.
        /// </summary>
        static void CopyBigFile(
            uint cloudWkOrgId,
            RepId cloudWkRepId,
            long cloudRevId,
            RepId targetRepId,
            ulong revSize,
            Dictionary<long, long> newIdsMapping,
            IItemHandler targetItemHandler,
            SEID user)
        {
            DataPacketBuilder packetBuilder = new DataPacketBuilder(
                null, null);

            try
            {
                ulong fragmentsCount = 0;

                while (fragmentsCount * MAX_FRAGMENT_SIZE < revSize)
                {
                    ReadDataForObjects(
                        cloudWkOrgId, cloudWkRepId,
                        new List<DataRequest>()
                        {
                            BuildDataRequest(cloudRevId, fragmentsCount)
                        }, packetBuilder, user);

                    UpdateObjectIds(packetBuilder.Packet, newIdsMapping);

                    targetItemHandler.SetObjectsDataPacket(
                        targetRepId, packetBuilder.Packet);

                    fragmentsCount++;

                    // Reset lets the next segment reuse the same builder; the buffer is released
                    // only once, in the finally block.
                    packetBuilder.Reset();
                }
            }
            finally
            {
                packetBuilder.Packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Requests segment 0 of every revision in the batch, so all of these files travel in a
        /// single packet.
        /// </summary>
        static void CopySmallFiles(
            uint cloudWkOrgId,
            RepId cloudWkRepId,
            List<long> revIds,
            RepId targetRepId,
            Dictionary<long, long> newIdsMapping,
            IItemHandler targetItemHandler,
            SEID user)
        {
            DataPacketBuilder packetBuilder = new DataPacketBuilder(
                null, null);

            try
            {
                List<DataRequest> requests = revIds.Select(id => BuildDataRequest(id, 0)).ToList();

                ReadDataForObjects(
                    cloudWkOrgId, cloudWkRepId,
                    requests, packetBuilder, user);

                UpdateObjectIds(packetBuilder.Packet, newIdsMapping);

                targetItemHandler.SetObjectsDataPacket(
                    targetRepId, packetBuilder.Packet);
            }
            finally
            {
                packetBuilder.Packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Works in two passes. The first walks the packet to record where each entry starts and
        /// which target id it needs. The second overwrites the ids in the packet's own buffer
        /// through a writer.
        /// </summary>
        static void UpdateObjectIds(
            DataPacket packet,
            Dictionary<long, long> idsMap)
        {
            List<int> offsetsToBeUpdated = new List<int>();
            List<long> newIds = new List<long>();

            PacketFileReader reader = packet.GetReader();

            PacketFileReader.FileData fileData = new PacketFileReader.FileData();
            while (!reader.Eof())
            {
                // The offset is taken before ReadFileMetadata advances the reader, so it marks the
                // start of this entry.
                offsetsToBeUpdated.Add(reader.GetCurrentOffset());

                reader.ReadFileMetadata(ref fileData);

                newIds.Add(idsMap[fileData.objId]);
            }

            PlasticBinaryWriter packetWriter = new PlasticBinaryWriter(
                new MemoryStream(packet.GetBuffer()));

            try
            {
                for (int i = 0; i < offsetsToBeUpdated.Count; i++)
                {
                    DataPacketWriter.OverwriteObjectIdFromDataOffset(
                        newIds[i],
                        offsetsToBeUpdated[i],
                        packetWriter);
                }
            }
            finally
            {
                packetWriter.Close();
            }
        }

        /// <summary>
        /// EndWrite runs in the finally block, so the builder's writer is ended even when the blob
        /// query throws.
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
                    orgId, repId, requests, packetBuilder, user);
            }
            finally
            {
                packetBuilder.GetWriter().EndWrite();
            }
        }

        static DataRequest BuildDataRequest(long id, ulong segment)
        {
            return new DataRequest()
            {
                objId = id,
                segment = segment,
                type = EnumDataType.enData
            };
        }

        /// <summary>
        /// 4 MiB. This is both the fragment size for big files and the byte budget of a small-file
        /// batch.
        /// </summary>
        const int MAX_FRAGMENT_SIZE = 4194304;

        static readonly ILog mLog = LogManager.GetLogger("WorkspaceApi");
    }
}
