/*
 * Copies the stored contents of a list of files from one repository into another, then records
 * source-to-target blob mappings or deletes the copied data on either side. Copy reserves one new
 * target id per file, stores it in each file's CheckinData.NewId, and moves data in packets. Files
 * over MAX_FRAGMENT_SIZE are sent one segment at a time, and smaller ones are grouped into batches
 * whose sizes add up to at most that limit. Each packet read from the source has its object ids
 * rewritten to the target ids before it is written to the target.
 * ReplaceWorkbenchDataByUvcsBlobMappings and DeleteCopiedFilesData read the NewId values that Copy
 * assigns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;

namespace Codice.CM.Server.CloudWorkspace
{
    /// <summary>
    /// This class copies files from a workbench repository to another one.
    /// We are using a very simple approach:
    /// 1. Create the new items data in the target repository.
    /// 2. Map the source objids to the target objids.
    /// 3. For each the source revision data:
    ///     3.1 Read the data from the source repository.
    ///     3.2 Write the new data to the target repository.
    /// 4. Register the blob mappings of the target repository.
    /// 5. Remove the source files data from the source repository.
    /// </summary>
    internal static class CopyDataFromWorkbenchToUvcs
    {
        /// <summary>
        /// Exceptions from reading, writing or cancellation propagate to the caller. Example with
        /// sizes 3 MB, 2 MB, 5 MB and 1 MB: the 3 MB file starts a batch, and 2 MB would make 5 MB,
        /// so the batch [3 MB] is flushed and [2 MB] starts a new one. The 5 MB file is copied on
        /// its own in two segments. The 1 MB file joins the batch, giving [2 MB, 1 MB], which is
        /// flushed after the loop.
        /// </summary>
        internal static void Copy(
            uint orgId,
            Common.RepId repId,
            List<SourceFileData> filesToUpload,
            Common.RepId targetRepId,
            Common.SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            if (filesToUpload.Count == 0)
                return;

            int tickBefore = Environment.TickCount;

            // The returned ids are indexed in step with filesToUpload below, so the i-th file gets
            // the i-th new id.
            List<long> newRevids = GetItemHandler().GetNewRepositoryIds(
                orgId, targetRepId, filesToUpload.Count,
                Constants.IMPLICIT_TRANSACTION, user, clientMachine);

            // Maps source data id to target id, so UpdateObjectIds can rewrite packets. A repeated
            // SourceDataId makes Add throw ArgumentException and ends the copy.
            Dictionary<long, long> newIdsMapping = new Dictionary<long, long>();

            List<long> filesToCopyBulk = new List<long>();
            long totalFilesSize = 0;
            long bulkFilesSize = 0;

            for (int iFile = 0; iFile < filesToUpload.Count; ++iFile)
            {
                ct.ThrowIfCancellationRequested();

                SourceFileData sourceFileData = filesToUpload[iFile];

                // Writing NewId into the caller's object is how later calls learn the target id of
                // each file.
                sourceFileData.CheckinData.NewId = newRevids[iFile];

                newIdsMapping.Add(sourceFileData.SourceDataId, newRevids[iFile]);

                totalFilesSize += sourceFileData.CheckinData.Size;

                // The test is strictly greater, so a file of exactly 4,194,304 bytes still goes
                // through the batch path.
                if (sourceFileData.CheckinData.Size > MAX_FRAGMENT_SIZE)
                {
                    CopyBigFile(orgId, repId, sourceFileData.SourceDataId,
                        targetRepId, (ulong)sourceFileData.CheckinData.Size,
                        newIdsMapping, user, clientMachine, ct);
                    continue;
                }

                // A batch grows while its running total stays within the limit.
                if (bulkFilesSize + sourceFileData.CheckinData.Size <= MAX_FRAGMENT_SIZE)
                {
                    bulkFilesSize += sourceFileData.CheckinData.Size;
                    filesToCopyBulk.Add(sourceFileData.SourceDataId);
                    continue;
                }

                // The batch is never empty here: reaching this line needs bulkFilesSize plus a
                // size no larger than the limit to exceed it, so bulkFilesSize is positive. The
                // current file then starts the next batch.
                CopySmallFiles(orgId, repId, filesToCopyBulk,
                    targetRepId, newIdsMapping, user, clientMachine);
                bulkFilesSize = sourceFileData.CheckinData.Size;
                filesToCopyBulk.Clear();
                filesToCopyBulk.Add(sourceFileData.SourceDataId);
            }

            // Flushes the last batch, which the loop only sends when a later file overflows it.
            if (filesToCopyBulk.Count > 0)
            {
                CopySmallFiles(orgId, repId, filesToCopyBulk,
                    targetRepId, newIdsMapping, user, clientMachine);
            }

            int copyTimeMs = System.Environment.TickCount - tickBefore;
            // Runs faster than LOG_THRESHOLD_MS are not logged.
            if (copyTimeMs < LOG_THRESHOLD_MS)
                return;

            mLog.InfoFormat("Copied {0} files ({1} bytes) in {2} ms " +
                "from workbench rep:{3} to rep:{4}.",
                filesToUpload.Count, totalFilesSize, copyTimeMs, repId, targetRepId);
        }

        /// <summary>
        /// Saves the mappings, and only if that succeeds removes the source copies. Failures in
        /// either step are logged, not thrown, so callers cannot tell whether the data moved.
        /// </summary>
        internal static void ReplaceWorkbenchDataByUvcsBlobMappings(
            uint orgId,
            Common.RepId repId,
            string targetServer,
            Common.RepId targetRepId,
            List<SourceFileData> uploadedFiles)
        {
            if (uploadedFiles.Count == 0)
                return;

            if (!TryRegisterUvcsBlobMappings(
                orgId, repId, targetServer, targetRepId, uploadedFiles))
            {
                // If the mappings are not saved properly, the files data
                // is kept in the workbench.
                return;
            }

            DeleteWorkbenchFilesData(
                orgId, repId, uploadedFiles);
        }

        /// <summary>
        /// Removes the target copies by their NewId. Files with NewId -1 are left out, and if none
        /// remain nothing is called. Any exception is logged and swallowed.
        /// </summary>
        internal static void DeleteCopiedFilesData(
            uint orgId,
            Common.RepId targetRepId,
            List<SourceFileData> uploadedFiles,
            Common.SEID user,
            string clientMachine)
        {
            if (uploadedFiles.Count == 0)
                return;

            try
            {
                int tickBefore = Environment.TickCount;

                List<long> revIds = GetUploadedTargetIds(uploadedFiles);
                if (revIds.Count == 0)
                    return;

                GetItemHandler().RemoveFilesData(
                    orgId,
                    targetRepId,
                    revIds.ToArray(),
                    Constants.IMPLICIT_TRANSACTION,
                    user, clientMachine);

                int removeTimeMs = Environment.TickCount - tickBefore;
                if (removeTimeMs < LOG_THRESHOLD_MS)
                    return;

                mLog.InfoFormat("Removed {0} uvcs files (rep:{1}) in {2} ms.",
                    revIds.Count, targetRepId, removeTimeMs);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error removing uvcs files ({0} at rep:{1}):{2}{3}{4}",
                    uploadedFiles.Count, targetRepId, ex.Message,
                    Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// A NewId of -1 marks a file with no target id. Example: NewIds [7, -1, 9] give [7, 9].
        /// </summary>
        static List<long> GetUploadedTargetIds(List<SourceFileData> uploadedFiles)
        {
            List<long> result = new List<long>(uploadedFiles.Count);
            for (int i = 0; i < uploadedFiles.Count; i++)
            {
                if (uploadedFiles[i].CheckinData.NewId == -1)
                    continue;

                result.Add(uploadedFiles[i].CheckinData.NewId);
            }
            return result;
        }

        /// <summary>
        /// Turns any exception from saving the mappings into a logged false, which keeps the source
        /// data in place.
        /// </summary>
        static bool TryRegisterUvcsBlobMappings(
            uint orgId,
            Common.RepId repId,
            string targetServer,
            Common.RepId targetRepId,
            List<SourceFileData> uploadedFiles)
        {
            try
            {
                RegisterUvcsBlobMappings(orgId, repId, targetServer, targetRepId, uploadedFiles);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error registering the uvcs blob mappings of {0} files (rep:{1}@{2}):{3}{4}{5}",
                    uploadedFiles.Count, repId, orgId, ex.Message,
                    Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Convert.ToInt32 throws OverflowException for ids outside the int range.
        /// TryRegisterUvcsBlobMappings then catches it, and nothing is deleted.
        /// </summary>
        static void RegisterUvcsBlobMappings(
            uint orgId,
            Common.RepId repId,
            string targetServer,
            Common.RepId targetRepId,
            List<SourceFileData> uploadedFiles)
        {
            List<WorkspaceUvcsBlobMapping> mappings = new List<WorkspaceUvcsBlobMapping>(
                uploadedFiles.Count);

            for (int i = 0; i < uploadedFiles.Count; i++)
            {
                mappings.Add(new WorkspaceUvcsBlobMapping(
                    System.Convert.ToInt32(uploadedFiles[i].SourceDataId),
                    System.Convert.ToInt32(uploadedFiles[i].CheckinData.NewId)));
            }

            WorkspaceStoreFactory.Get().SaveWorkspaceUvcsBlobMappings(
                orgId, repId, targetServer, targetRepId, mappings);
        }

        /// <summary>
        /// Removes the source copies by SourceDataId in one call. Errors are logged and swallowed,
        /// so the mappings saved just before remain even if this fails.
        /// </summary>
        static void DeleteWorkbenchFilesData(
            uint orgId,
            Common.RepId repId,
            List<SourceFileData> uploadedFiles)
        {
            try
            {
                int tickBefore = Environment.TickCount;

                List<long> sourceFilesToRemove = new List<long>(uploadedFiles.Count);

                for (int i = 0; i < uploadedFiles.Count; i++)
                {
                    sourceFilesToRemove.Add(uploadedFiles[i].SourceDataId);
                }

                DataStoreFactory.GetBlobStore().RemoveFilesData(orgId, repId, sourceFilesToRemove, true);

                int removeTimeMs = Environment.TickCount - tickBefore;
                if (removeTimeMs < LOG_THRESHOLD_MS)
                    return;

                mLog.InfoFormat("Removed {0} workbench files (rep:{1}@{2}) in {3} ms",
                    sourceFilesToRemove.Count, repId, orgId, removeTimeMs);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error removing workbench files ({0} at rep:{1}@{2}):{3}{4}{5}",
                    uploadedFiles.Count, repId, orgId, ex.Message,
                    Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads and writes one segment per iteration until MAX_FRAGMENT_SIZE × segment reaches
        /// revSize. Example: 10,485,760 bytes gives segments 0, 1 and 2, and stops at 3 because
        /// 12,582,912 is not below the size. Cancellation is checked per segment, and segments
        /// already written are not undone here.
        /// </summary>
        static void CopyBigFile(uint orgId,
            Common.RepId repId,
            long revId, Common.RepId targetRepId, ulong revSize,
            Dictionary<long, long> newIdsMapping,
            Common.SEID user,
            string clientMachine,
            CancellationToken ct)
        {
            DataPacketBuilder packetBuilder = new DataPacketBuilder(null, null);

            try
            {
                ulong segment = 0ul;
                while (MAX_FRAGMENT_SIZE * segment < revSize)
                {
                    ct.ThrowIfCancellationRequested();

                    ReadDataForObjects(orgId, repId,
                        new List<DataRequest>
                        {
                            BuildDataRequest(revId, segment)
                        },
                        packetBuilder, user);

                    // Source ids are replaced before the write, so the target stores the data
                    // under its new id.
                    UpdateObjectIds(packetBuilder.Packet, newIdsMapping);

                    GetItemHandler().SetObjectsDataPacket(
                        orgId, targetRepId,
                        packetBuilder.Packet,
                        Constants.IMPLICIT_TRANSACTION,
                        user, clientMachine);

                    segment++;
                    // Reset empties the packet so the next segment is not sent together with this
                    // one.
                    packetBuilder.Reset();
                }
            }
            finally
            {
                // The buffer is released even when a read, write or cancellation throws.
                packetBuilder.Packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Asks for segment 0 of every file in one read and sends everything as a single packet.
        /// This relies on Copy passing only files no larger than MAX_FRAGMENT_SIZE.
        /// </summary>
        static void CopySmallFiles(uint orgId,
            Common.RepId repId,
            List<long> revIds,
            Common.RepId targetRepId,
            Dictionary<long, long> newIdsMapping,
            Common.SEID user,
            string clientMachine)
        {
            DataPacketBuilder packetBuilder = new DataPacketBuilder(null, null);

            try
            {
                List<DataRequest> dataRequest = new List<DataRequest>(revIds.Count);

                for (int i = 0; i < revIds.Count; i++)
                {
                    dataRequest.Add(BuildDataRequest(revIds[i], 0));
                }

                ReadDataForObjects(orgId, repId, dataRequest, packetBuilder, user);

                UpdateObjectIds(packetBuilder.Packet, newIdsMapping);

                GetItemHandler().SetObjectsDataPacket(
                    orgId, targetRepId,
                    packetBuilder.Packet,
                    Constants.IMPLICIT_TRANSACTION,
                    user, clientMachine);
            }
            finally
            {
                packetBuilder.Packet.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Works in two passes over the same buffer. First it records each file entry's offset and
        /// looks up the new id. Then it patches the ids in place through a writer over
        /// packet.GetBuffer(), so no new packet is built.
        /// </summary>
        static void UpdateObjectIds(
            Common.Serialization.DataPacket packet,
            Dictionary<long, long> idsMap)
        {
            List<int> dataPositions = new List<int>();
            List<long> newIdObjects = new List<long>();

            Common.Serialization.PacketFileReader reader = packet.GetReader();

            Common.Serialization.PacketFileReader.FileData fileData =
                new Common.Serialization.PacketFileReader.FileData();

            while (!reader.Eof())
            {
                dataPositions.Add(reader.GetCurrentOffset());

                reader.ReadFileMetadata(ref fileData);

                // A packet object id missing from idsMap throws KeyNotFoundException, which stops
                // the copy.
                newIdObjects.Add(idsMap[fileData.objId]);
            }

            Common.Serialization.PlasticBinaryWriter plasticWriter =
                new Common.Serialization.PlasticBinaryWriter(
                    new MemoryStream(packet.GetBuffer()));

            try
            {
                for (int i = 0; i < dataPositions.Count; i++)
                {
                    Common.Serialization.DataPacketWriter.OverwriteObjectIdFromDataOffset(
                        newIdObjects[i], dataPositions[i], plasticWriter);
                }
            }
            finally
            {
                // Closing the writer also closes the MemoryStream. The packet keeps its byte
                // array.
                plasticWriter.Close();
            }
        }

        /// <summary>
        /// EndWrite runs whether or not the read throws, so the packet is finished before
        /// UpdateObjectIds reads it or ReleaseBuffer frees it.
        /// </summary>
        static void ReadDataForObjects(
            uint orgId,
            Common.RepId repId,
            List<DataRequest> requests,
            DataPacketBuilder packetBuilder,
            Common.SEID user)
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

        /// <summary>
        /// Asks for the data stream (enData) of one object at one segment index.
        /// </summary>
        static DataRequest BuildDataRequest(long id, ulong segment)
        {
            return new DataRequest
            {
                objId = id,
                segment = segment,
                type = Common.EnumDataType.enData
            };
        }

        /// <summary>
        /// The handler is looked up by service name on every call instead of being cached.
        /// </summary>
        static IServerItemHandler GetItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService(
                "ItemHandler");
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("UvcsWorkspace");

        /// <summary>
        /// 4 × 1024 × 1024 bytes. This is both the batch size bound and the stride between segment
        /// indexes of a big file.
        /// </summary>
        const int MAX_FRAGMENT_SIZE = 4194304; // 4 MB
        /// <summary>
        /// Elapsed times below this many milliseconds are not logged.
        /// </summary>
        const int LOG_THRESHOLD_MS = 100;
    }
}
