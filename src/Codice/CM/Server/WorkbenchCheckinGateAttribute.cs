/*
 * Keeps a true/false flag stored as an attribute realization on the repository's main branch. A
 * promote onto main sets the flag to "true", creating the attribute and its realization when
 * absent. A checkin onto main sets an existing realization back to "false", and IsEnabled reads
 * the flag. A checkin before any promote writes nothing, because the attribute or its realization
 * is not there yet.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using InternalAttributes = Codice.CM.Common.InternalAttributes;

namespace Codice.CM.Server
{
    internal static class WorkbenchCheckinGateAttribute
    {
        internal static void UpdateAfterCheckin(
            uint orgId,
            RepId repId,
            long brId,
            Guid trId)
        {
            IDataQuery query = DataQueryFactory.Get();
            long mainBranchId = query.GetObjectIdFromGuid(
                orgId, repId, InternalGuids.MainBranch, ObjectType.Branch);
            // Only checkins to the main branch touch the flag, so other branches return before the
            // attribute is looked up.
            if (brId != mainBranchId)
                return;

            long attId = query.GetAttributeIdFromGuid(orgId, repId, InternalAttributes.WorkbenchCheckinGate.Guid);
            // Unlike UpdateAfterPromote, this path never creates the attribute or its realization;
            // when either is missing there is nothing to clear.
            if (attId == -1)
                return;
            AttributeRealizationInfo att = query.FindAttributeRealizationForObject(orgId, repId, attId, mainBranchId);
            if (att == null)
                return;

            // Overwrites the existing realization's value with "false" and records the checkin's
            // transaction id with it.
            DataStoreFactory.Get().UpdateAttributeRealization(
                orgId,
                repId,
                att.Id,
                FALSE,
                SystemDateTime.GetDateTime(),
                trId);
        }

        internal static void UpdateAfterPromote(
            uint orgId,
            RepId repId,
            long brId,
            SEID owner)
        {
            long mainBranchId = DataQueryFactory.Get().GetObjectIdFromGuid(
                orgId, repId, InternalGuids.MainBranch, ObjectType.Branch);
            if (brId != mainBranchId)
                return;

            IDataStore dataStore = DataStoreFactory.Get();

            // The attribute is created on the first promote, which lets later checkins and
            // IsEnabled find it by GUID.
            long attId = dataStore.GetInternalAttributeIdFromGuidOrCreateNew(
                orgId, repId, "@WORKBENCH_CHECKIN_GATE", InternalAttributes.WorkbenchCheckinGate.Guid, owner);

            dataStore.CreateOrUpdateValueForAttributeRealization(
                orgId, repId, attId, mainBranchId, TRUE, owner, SystemDateTime.GetFullTimestamp());
        }

        internal static bool IsEnabled(uint orgId, RepId repId)
        {
            IDataQuery query = DataQueryFactory.Get();
            long attId = query.GetAttributeIdFromGuid(orgId, repId, InternalAttributes.WorkbenchCheckinGate.Guid);
            if (attId == -1)
                return false;

            long mainBranchId = query.GetObjectIdFromGuid(
                orgId, repId, InternalGuids.MainBranch, ObjectType.Branch);
            AttributeRealizationInfo att = query.FindAttributeRealizationForObject(orgId, repId, attId, mainBranchId);
            // The value must equal "true" exactly; any other stored value, or a missing
            // realization, reads as disabled.
            return att != null && att.Value == TRUE;
        }

        const string FALSE = "false";
        const string TRUE = "true";
    }
}
