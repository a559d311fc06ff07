/*
 * Checks a changed tree into a cloud workspace branch while recording which UVCS revision each new
 * workspace revision stands for. Move references and checkin data are filled first. Then
 * Checkin.Try runs, blob mappings are saved (allocating new ids and writing them to each item's
 * NewId), and Checkin.Perform runs last. If any step throws, every mapping id already allocated is
 * deleted. A merge-needed exception turns into a false result, and any other exception is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Data;

using WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    internal static class CheckInOutOfDate
    {
        /// <summary>
        /// Returns true when there is nothing to check in or the checkin completes, and false only
        /// when a merge is needed.
        /// </summary>
        internal static bool TryRun(
            uint orgId,
            RepId cloudWkRepId,
            long wkBrId,
            long wkHeadCsetId,
            WorkspaceTreeChangedNode wkChgTree,
            string uvcsServer,
            RepId uvcsRepId,
            Guid trId,
            SEID user)
        {
            // A null or childless tree counts as success without touching storage.
            if ((wkChgTree == null) || !wkChgTree.HasChildren)
                return true;

            // Checkin data must exist before SaveBlobMappings reads it, and only nodes without
            // data get new data.
            FillMoveReferences.Fill(wkChgTree);
            FillOutOfDateCheckinItemData.Fill(wkChgTree);

            // Collects the mapping ids created so that the catch block can undo them.
            HashSet<int> mappedWkRevIds = new HashSet<int>();

            try
            {
                // Checkin.Try runs before any mapping is saved, so when it throws the set is empty
                // and nothing is deleted.
                Checkin.Try(
                    orgId,
                    cloudWkRepId,
                    wkBrId,
                    wkHeadCsetId,
                    wkChgTree,
                    user);

                // NewId on each uploaded item's checkin data is set here, before Checkin.Perform
                // runs.
                SaveBlobMappings(
                        orgId,
                        cloudWkRepId,
                        uvcsServer,
                        uvcsRepId,
                        wkChgTree,
                        mappedWkRevIds);

                Checkin.Perform(
                    orgId,
                    cloudWkRepId,
                    wkBrId,
                    wkHeadCsetId,
                    wkChgTree,
                    true,
                    trId,
                    user);

                return true;
            }
            catch (Exception e)
            {
                // Mappings are removed for every failure, including the merge-needed case, before
                // the outcome is decided.
                if (mappedWkRevIds.Count > 0)
                {
                    WorkspaceStoreFactory.Get().DeleteWorkspaceUvcsBlobMappings(
                        orgId,
                        cloudWkRepId,
                        mappedWkRevIds.ToList());
                }

                if (e is CmMergeNeededException)
                    return false;

                throw;
            }
        }

        /// <summary>
        /// Allocates one repository object id per item to upload and pairs them by index. For
        /// example, with three items and ids 101, 102 and 103, item k gets NewId = ids[k] and a
        /// mapping from ids[k] to its UVCS revision id. Nothing is allocated when no item
        /// qualifies.
        /// </summary>
        static void SaveBlobMappings(
            uint orgId,
            RepId cloudWkRepId,
            string uvcsServer,
            RepId uvcsRepId,
            WorkspaceTreeChangedNode headChgTree,
            HashSet<int> mappedWkRevIds)
        {
            List<OutOfDateCheckinItemData> itemsToUpload = GetCheckInItemDataToUpload(
                headChgTree,
                mappedWkRevIds);

            if (itemsToUpload.Count == 0)
                return;

            List<int> mappedWkIds = DataQueryFactory.Get().GetNextRepositoryObjectIds(
                    orgId,
                    cloudWkRepId,
                    itemsToUpload.Count)
                .Select(id => (int)id).ToList();

            List<WorkspaceUvcsBlobMapping> blobMappings =
                new List<WorkspaceUvcsBlobMapping>(itemsToUpload.Count);

            for (int i = 0; i < itemsToUpload.Count; i++)
            {
                int mappedId = mappedWkIds[i];
                OutOfDateCheckinItemData itemToUpload = itemsToUpload[i];

                blobMappings.Add(new WorkspaceUvcsBlobMapping(
                    mappedId, (int)itemToUpload.UvcsRevisionId));

                itemToUpload.NewId = mappedId;
            }

            // The finally block records the allocated ids even when the save throws, so the
            // caller's cleanup still deletes whatever may have been stored.
            try
            {
                WorkspaceStoreFactory.Get().SaveWorkspaceUvcsBlobMappings(
                    orgId,
                    cloudWkRepId,
                    uvcsServer,
                    uvcsRepId,
                    blobMappings);
            }
            finally
            {
                foreach (int mappedWkRevId in mappedWkIds)
                {
                    mappedWkRevIds.Add(mappedWkRevId);
                }
            }
        }

        /// <summary>
        /// Breadth-first walk that collects leaf checkin data to upload. Deleted and move-source
        /// nodes are skipped together with their subtrees. Nodes with children are only descended
        /// into, never collected. A node without children is collected when its data is an
        /// OutOfDateCheckinItemData with a positive UvcsRevisionId not already in the set.
        /// </summary>
        static List<OutOfDateCheckinItemData> GetCheckInItemDataToUpload(
            Codice.CM.Common.Tree.ChangedNode headChgTree,
            HashSet<int> mappedWkRevIds)
        {
            List<OutOfDateCheckinItemData> result = new List<OutOfDateCheckinItemData>();

            if (!headChgTree.HasChildren)
                return result;

            Queue<Codice.CM.Common.Tree.ChangedNode> pendingNodes = new();
            pendingNodes.Enqueue(headChgTree);

            while (pendingNodes.Count > 0)
            {
                Codice.CM.Common.Tree.ChangedNode current = pendingNodes.Dequeue();

                foreach (Codice.CM.Common.Tree.ChangedNode child in current.Children)
                {
                    if (child.Deleted || child.MovedSrc)
                        continue;

                    if (child.HasChildren)
                    {
                        pendingNodes.Enqueue(child);
                        continue;
                    }

                    OutOfDateCheckinItemData checkinData = child.CheckinData as OutOfDateCheckinItemData;

                    if (checkinData == null)
                        continue;

                    // UvcsRevisionId defaults to -1, so items never linked to a UVCS revision are
                    // skipped.
                    if (checkinData.UvcsRevisionId <= 0)
                        continue;

                    if (mappedWkRevIds.Contains((int)checkinData.UvcsRevisionId))
                        continue;

                    result.Add(checkinData);
                }
            }

            return result;
        }
    }
}
