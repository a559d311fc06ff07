/*
 * Keeps a "@WORKBENCH_SYNC_CHANGESET" internal attribute in a repository whose value is a target
 * revision string, attached to one changeset object. Set replaces all existing realizations with
 * one on the given changeset; MoveExistingValue carries the existing value and timestamp to
 * another changeset. TryGetCsetId and TryGet read the changeset number back through the first
 * object the attribute is attached to. The write paths create the attribute when it is missing,
 * while the read paths return false if it was never defined or has no realization.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.CloudWorkspace
{
    internal static class WorkbenchSyncChangesetAttribute
    {
        /// <summary>
        /// Removing every realization before creating the new one keeps at most one, which the
        /// readers rely on when they take the first object. The new realization gets timestamp 0.
        /// </summary>
        internal static void Set(
            uint orgId, RepId repId, long changesetId, string targetRev)
        {
            IDataStore dataStore = DataStoreFactory.Get();
            IDataQuery dataQuery = DataQueryFactory.Get();

            // The changeset is looked up by number and its owner also becomes the owner of the
            // attribute when it is created.
            ChangesetInfo changesetInfo = dataQuery.FindChangesetByNumber(
                orgId,
                repId,
                changesetId,
                Constants.IMPLICIT_TRANSACTION);

            long attributeId = dataStore.GetInternalAttributeIdFromGuidOrCreateNew(
                orgId,
                repId,
                "@WORKBENCH_SYNC_CHANGESET",
                InternalAttributes.WorkbenchSyncChangeset.Guid,
                changesetInfo.Owner);

            HashSet<int> sourceObjects = dataQuery.GetSourceObjectIdsForAttribute(
                orgId, repId, attributeId);

            if (sourceObjects.Count > 0)
            {
                // The HashSet holds int ids, so each is widened to long for the removal call.
                dataStore.RemoveAttributeRealizations(
                    orgId,
                    repId,
                    attributeId,
                    sourceObjects.Select(x => (long)x).ToList());
            }

            // Attaches to changesetInfo.Id, the object id, not the changeset number;
            // GetChangesetId later turns that object id back into a number.
            dataStore.CreateAttributeRealization(
                orgId,
                repId,
                attributeId,
                changesetInfo.Id,
                targetRev,
                0,
                Guid.NewGuid(),
                changesetInfo.Owner,
                -1,
                Constants.IMPLICIT_TRANSACTION);
        }

        /// <summary>
        /// Requires an existing realization and throws a plain Exception when none is found. The
        /// value and the original UtcTimeStamp ticks are kept, so only the changeset it hangs on
        /// changes.
        /// </summary>
        internal static void MoveExistingValue(
            uint orgId,
            RepId repId,
            long newChangesetId)
        {
            IDataStore dataStore = DataStoreFactory.Get();
            IDataQuery dataQuery = DataQueryFactory.Get();

            ChangesetInfo changesetInfo = dataQuery.FindChangesetByNumber(
                orgId,
                repId,
                newChangesetId,
                Constants.IMPLICIT_TRANSACTION);

            long attributeId = dataStore.GetInternalAttributeIdFromGuidOrCreateNew(
                orgId,
                repId,
                "@WORKBENCH_SYNC_CHANGESET",
                InternalAttributes.WorkbenchSyncChangeset.Guid,
                changesetInfo.Owner);

            HashSet<int> sourceObjects = dataQuery.GetSourceObjectIdsForAttribute(
                orgId, repId, attributeId);

            if (sourceObjects.Count == 0)
                throw new Exception("The sync changeset attribute was not found.");

            // HashSet order is not defined, so which realization is moved is fixed only while Set
            // keeps a single one.
            AttributeRealizationInfo attrInfo = dataQuery.FindAttributeRealizationForObject(
                orgId,
                repId,
                attributeId,
                sourceObjects.First());

            if (attrInfo == null)
                throw new Exception("The sync changeset attribute was not found.");

            // The old realization is removed before the new one is created, leaving one
            // realization.
            dataStore.RemoveAttributeRealization(orgId, repId, attrInfo.Id);

            dataStore.CreateAttributeRealization(
                orgId,
                repId,
                attributeId,
                changesetInfo.Id,
                attrInfo.Value,
                (ulong)attrInfo.UtcTimeStamp.Ticks,
                Guid.NewGuid(),
                changesetInfo.Owner,
                -1,
                Constants.IMPLICIT_TRANSACTION);
        }

        /// <summary>
        /// Returns the changeset number, not the object id; on false csetId stays -1. Throws
        /// CmException when the attached object is no longer found as a changeset.
        /// </summary>
        internal static bool TryGetCsetId(uint orgId, RepId repId, out long csetId)
        {
            csetId = -1;

            IDataQuery dataQuery = DataQueryFactory.Get();

            if (!TryFindCsetObjectId(dataQuery, orgId, repId, out long attributeId, out long csetObjId))
                return false;

            csetId = GetChangesetId(dataQuery, orgId, repId, csetObjId);
            return true;
        }

        /// <summary>
        /// On false the outputs keep -1, null and DateTime.MinValue; that also happens when the
        /// object has no realization of this attribute.
        /// </summary>
        internal static bool TryGet(
            uint orgId,
            RepId repId,
            out long csetId,
            out string targetRev,
            out DateTime utcTimeStamp)
        {
            csetId = -1;
            targetRev = null;
            utcTimeStamp = DateTime.MinValue;

            IDataQuery dataQuery = DataQueryFactory.Get();

            if (!TryFindCsetObjectId(dataQuery, orgId, repId, out long attributeId, out long csetObjId))
                return false;

            AttributeRealizationInfo attrInfo = dataQuery.FindAttributeRealizationForObject(
                orgId, repId, attributeId, csetObjId);

            if (attrInfo == null)
                return false;

            csetId = GetChangesetId(dataQuery, orgId, repId, csetObjId);
            targetRev = attrInfo.Value;
            utcTimeStamp = attrInfo.UtcTimeStamp;

            return true;
        }

        /// <summary>
        /// attributeId is -1 when the attribute was never defined in this repository, and csetObjId
        /// is -1 whenever false is returned.
        /// </summary>
        static bool TryFindCsetObjectId(
            IDataQuery dataQuery, uint orgId, RepId repId, out long attributeId, out long csetObjId)
        {
            csetObjId = -1;

            attributeId = dataQuery.GetAttributeIdFromGuid(
                orgId,
                repId,
                InternalAttributes.WorkbenchSyncChangeset.Guid);

            if (attributeId == -1)
                return false;

            HashSet<int> sourceObjects = dataQuery.GetSourceObjectIdsForAttribute(
                orgId, repId, attributeId);

            if (sourceObjects.Count == 0)
                return false;

            csetObjId = sourceObjects.First();
            return true;
        }

        /// <summary>
        /// Converts a changeset object id into its changeset number, throwing CHANGESET_DOESNTEXIST
        /// when the object is not found.
        /// </summary>
        static long GetChangesetId(
            IDataQuery dataQuery, uint orgId, RepId repId, long csetObjId)
        {
            ChangesetInfo csetInfo = dataQuery.FindChangesetByObjectId(
                orgId, repId, csetObjId);

            if (csetInfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST", csetObjId);

            return csetInfo.ChangesetId;
        }
    }
}
