/*
 * Reconciles the changesets of a replication package with the destination repository before they
 * are written. Each changeset is classified as new or already existing. Each parent is classified
 * as absent, inside the package, existing in the destination, or only a reference, and a reference
 * object is created when needed; destination changesets needed for mapping are loaded by one query
 * into the ChangesetTranslator cache. New changesets then get a contiguous block of destination
 * ids, existing ones map to their stored ids, parents are mapped after that, and existing
 * changesets are finally removed from the input list so only new ones remain.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;
using Codice.CM.Data;
using Codice.CM.Data.Replication;

namespace Codice.CM.Server.Replication
{
    internal static class ChangesetsReconciler
    {
        /// <summary>
        /// The call order matters: both classification passes fill dstCsetsObjIds before the single
        /// load, the id-mapping steps read the GUID cache that the load and AssignNewChangesetIds
        /// fill, and parents inside the package can only be mapped once the two preceding steps
        /// have mapped them as changesets. changesets is modified in place: parent ids are
        /// normalized and existing changesets are removed.
        /// </summary>
        internal static void ReconcileChangesets(
            uint orgId,
            RepId repId,
            IList changesets,
            Dictionary<long, ChangesetInfo> changesetToComplete,
            IList<DataObjectBase> newChangesetReferences,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            HeadsPusher headsPusher,
            ReferenceBuilder referenceBuilder)
        {
            List<ChangesetInfo> exitingCsetsInDst = new List<ChangesetInfo>();
            List<ChangesetInfo> newCsetsInDst = new List<ChangesetInfo>();
            List<long> dstCsetsObjIds = new List<long>();

            ProcessChangesets(
                changesets,
                changesetToComplete,
                exitingCsetsInDst,
                newCsetsInDst,
                dstCsetsObjIds,
                objTranslator,
                csetTranslator,
                headsPusher);

            List<ChangesetInfo> csetsWithParentInReplicatedPackage = new List<ChangesetInfo>();
            List<ChangesetInfo> csetsWithParentInDst = new List<ChangesetInfo>();

            ProcessParents(
                changesets,
                newChangesetReferences,
                csetsWithParentInReplicatedPackage,
                csetsWithParentInDst,
                dstCsetsObjIds,
                objTranslator,
                csetTranslator,
                referenceBuilder);

            LoadNeededDstChangesets(orgId, repId, dstCsetsObjIds, csetTranslator);

            AssignNewChangesetIds(orgId, repId, newCsetsInDst, csetTranslator);

            MapExistingChangesetIds(exitingCsetsInDst, csetTranslator);

            MapReplicatedParents(csetsWithParentInReplicatedPackage, csetTranslator);

            MapExistingParents(csetsWithParentInDst, csetTranslator);

            CleanExistingChangesets(exitingCsetsInDst, changesets);
        }

        /// <summary>
        /// Stamps each changeset with the GUID from its source object and caches it. Complete
        /// changesets are reported to headsPusher with the destination reference object id, or -1
        /// when no reference exists. Changesets with no destination object are collected as new;
        /// existing ones are collected with their destination object id, and the complete ones
        /// among them go into changesetToComplete, whose Add throws on a repeated changeset id.
        /// </summary>
        static void ProcessChangesets(
            IList changesets,
            Dictionary<long, ChangesetInfo> changesetToComplete,
            IList<ChangesetInfo> exitingCsetsInDst,
            IList<ChangesetInfo> newCsetsInDst,
            IList<long> dstCsetsObjIds,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            HeadsPusher headsPusher)
        {
            foreach (ChangesetInfo csInfo in changesets)
            {
                ReplicatedObjectInfoPusher replCset = objTranslator.GetSrcObj(csInfo.Id);

                // A changeset unknown to objTranslator aborts the whole reconciliation.
                if (PusherObjectOperator.IsNull(ref replCset))
                    throw BuildMissingChangesetError(csInfo);

                csInfo.GUID = replCset.GUID;

                csetTranslator.CacheSourceChangeset(csInfo);

                var objId = replCset.bExistsReference ? replCset.ObjectId : -1;

                if (csInfo.bIsComplete)
                {
                    headsPusher.AddCompletedChangesetInBranch(csInfo, objId);
                }

                if (!replCset.bExists)
                {
                    newCsetsInDst.Add(csInfo);
                    continue;
                }

                if (csInfo.bIsComplete)
                {
                    changesetToComplete.Add(csInfo.ChangesetId, csInfo);
                }

                dstCsetsObjIds.Add(replCset.ObjectId);
                exitingCsetsInDst.Add(csInfo);
            }
        }

        /// <summary>
        /// Resolves where each changeset's parent lives. -1 means no parent and maps to -1. A value
        /// below -1 is made positive first, e.g. -57 becomes 57, and stored back into the
        /// changeset. A parent inside the package is mapped later by MapReplicatedParents, and a
        /// parent existing in the destination is mapped later through its GUID. A parent known only
        /// as a reference maps to the negated reference object id; otherwise a new reference object
        /// is built and mapped the same negated way.
        /// </summary>
        static void ProcessParents(
            IList changesets,
            IList<DataObjectBase> newChangesetReferences,
            IList<ChangesetInfo> csetsWithParentInSrc,
            IList<ChangesetInfo> csetsWithParentInDst,
            IList<long> dstCsetsObjIds,
            ObjectTranslator objTranslator,
            ChangesetTranslator csetTranslator,
            ReferenceBuilder referenceBuilder)
        {
            foreach (ChangesetInfo csInfo in changesets)
            {
                if (csInfo.ParentId == -1)
                {
                    csetTranslator.CacheDstParentId(csInfo.ParentId, -1);
                    continue;
                }

                if (csInfo.ParentId < -1)
                    csInfo.ParentId = -csInfo.ParentId;

                if (csetTranslator.IsSourceChangesetObjId(csInfo.ParentId))
                {
                    csetsWithParentInSrc.Add(csInfo);
                    continue;
                }

                ReplicatedObjectInfoPusher replParentCSetInfo = objTranslator.GetSrcObj(csInfo.ParentId);

                if (PusherObjectOperator.IsNull(ref replParentCSetInfo))
                    throw BuildMissingChangesetParentError(csInfo, objTranslator);

                if (replParentCSetInfo.bExists)
                {
                    csetTranslator.CacheSourceReference(csInfo.ParentId, replParentCSetInfo.GUID);
                    csetsWithParentInDst.Add(csInfo);
                    dstCsetsObjIds.Add(replParentCSetInfo.ObjectId);
                    continue;
                }

                // Reference parents are cached as negative object ids, which keeps them apart from
                // real destination changeset ids.
                if (replParentCSetInfo.bExistsReference)
                {
                    csetTranslator.CacheDstParentId(csInfo.ParentId, -replParentCSetInfo.ObjectId);
                    continue;
                }

                // The new reference is collected for the caller, and the updated pusher object,
                // flagged as an existing reference with the new object id, is registered in
                // objTranslator under the parent id.
                DataObjectBase csetInfoReference =
                    referenceBuilder.CreateReference(replParentCSetInfo);

                newChangesetReferences.Add(csetInfoReference);
                replParentCSetInfo.ObjectId = csetInfoReference.ObjId;
                replParentCSetInfo.bExistsReference = true;
                objTranslator.Add(csInfo.ParentId, replParentCSetInfo);
                csetTranslator.CacheDstParentId(csInfo.ParentId, -replParentCSetInfo.ObjectId);
            }
        }

        /// <summary>
        /// Skips the query when nothing was collected; otherwise caches each returned destination
        /// changeset's id by GUID, which MapExistingChangesetIds and MapExistingParents then read.
        /// </summary>
        static void LoadNeededDstChangesets(
            uint orgId,
            RepId repId,
            List<long> needDstCsetsObjIds,
            ChangesetTranslator csetTranslator)
        {
            if (needDstCsetsObjIds.Count == 0)
                return;

            List<ChangesetInfo> dstChangesets = DataQueryFactory.Get().GetChangesets(orgId, repId, needDstCsetsObjIds);

            foreach (ChangesetInfo dstCSetInfo in dstChangesets)
            {
                csetTranslator.CacheDstCsetId(dstCSetInfo.GUID, dstCSetInfo.ChangesetId);
            }
        }

        /// <summary>
        /// For each changeset already in the destination, maps its source changeset id to the
        /// destination id found by GUID in the cache that LoadNeededDstChangesets filled.
        /// </summary>
        static void MapExistingChangesetIds(
            IList<ChangesetInfo> exitingCsetsInDst,
            ChangesetTranslator csetTranslator)
        {
            if (exitingCsetsInDst.Count == 0)
                return;

            foreach (ChangesetInfo existingCsetInDst in exitingCsetsInDst)
            {
                long dstCsetId = csetTranslator.GetDestinationChangesetIdFromGuid(existingCsetInDst.GUID);
                csetTranslator.MapSourceCsetIdToDestination(existingCsetInDst.ChangesetId, dstCsetId);
                csetTranslator.CacheDstCsetId(existingCsetInDst.GUID, dstCsetId);
            }
        }

        /// <summary>
        /// Reserves newCsets.Count consecutive destination ids with one call and hands them out in
        /// list order: e.g. three new changesets and a first id of 100 give 100, 101 and 102. Each
        /// id is recorded both by source changeset id and by GUID.
        /// </summary>
        static void AssignNewChangesetIds(
            uint orgId,
            RepId repId,
            IList<ChangesetInfo> newCsets,
            ChangesetTranslator csetTranslator)
        {
            if (newCsets.Count == 0)
                return;

            long dstFirstCSetId = DataQueryFactory.Get().GetNextChangesetIds(
                orgId,
                repId,
                newCsets.Count);

            foreach (ChangesetInfo newCset in newCsets)
            {
                csetTranslator.MapSourceCsetIdToDestination(newCset.ChangesetId, dstFirstCSetId);
                csetTranslator.CacheDstCsetId(newCset.GUID, dstFirstCSetId);
                dstFirstCSetId++;
            }
        }

        /// <summary>
        /// Parents inside the package are mapped through the source-object-id lookup, which only
        /// has an answer after the new and existing changesets have been mapped.
        /// </summary>
        static void MapReplicatedParents(
            IList<ChangesetInfo> csetsWithParentInSrc,
            ChangesetTranslator csetTranslator)
        {
            foreach (ChangesetInfo cSetInfo in csetsWithParentInSrc)
            {
                long dstCsetId = csetTranslator.GetDestinationChangesetIdFromSourceObjectId(
                                                               cSetInfo.ParentId);
                csetTranslator.CacheDstParentId(cSetInfo.ParentId, dstCsetId);
            }
        }

        /// <summary>
        /// Parents existing in the destination go from source object id to the GUID cached in
        /// ProcessParents, then to the destination id loaded by LoadNeededDstChangesets.
        /// </summary>
        static void MapExistingParents(
            IList<ChangesetInfo> csetsWithParentInDst,
            ChangesetTranslator csetTranslator)
        {
            foreach (ChangesetInfo cSetInfo in csetsWithParentInDst)
            {
                Guid objGuid = csetTranslator.GetGuidFromSourceObjectId(cSetInfo.ParentId);
                long codiceObjId = csetTranslator.GetDestinationChangesetIdFromGuid(objGuid);
                csetTranslator.CacheDstParentId(cSetInfo.ParentId, codiceObjId);
            }
        }

        /// <summary>
        /// Removes changesets already in the destination from the caller's list, so only new
        /// changesets are left in it; their mappings stay in the translator.
        /// </summary>
        static void CleanExistingChangesets(
            IList<ChangesetInfo> exitingCsetsInDst,
            IList changesets)
        {
            foreach (ChangesetInfo cSetInfo in exitingCsetsInDst)
            {
                changesets.Remove(cSetInfo);
            }
        }

        /// <summary>
        /// Logs and returns, without throwing, the error for a parent id that objTranslator does
        /// not know; the child changeset's own GUID is read again from objTranslator for the
        /// message.
        /// </summary>
        static CmException BuildMissingChangesetParentError(
            ChangesetInfo csInfo,
            ObjectTranslator objTranslator)
        {
            ReplicatedObjectInfoPusher replCset = objTranslator.GetSrcObj(csInfo.Id);

            mLog.ErrorFormat(
                "The parent changeset {0} doesn't exist. The changeset {1} (guid:{2}) can't be linked",
                csInfo.ParentId, csInfo.ChangesetId, replCset.GUID);

            return new CmException("REPLICATION_CSET_PARENT_CANTBELINKED",
                new object[] { csInfo.ParentId, csInfo.ChangesetId, replCset.GUID.ToString() });
        }

        /// <summary>
        /// Logs and returns the error for a changeset missing from objTranslator; ProcessChangesets
        /// throws it.
        /// </summary>
        static CmException BuildMissingChangesetError(ChangesetInfo csInfo)
        {
            mLog.ErrorFormat(
                "Object for changeset {0} doesn't exist!!!", csInfo.Id.ToString());

            return new CmException("REPLICATION_CSET_CANTBELINKED",
                new object[] { csInfo.Id });
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
