/*
 * Records on the main branch, as a "@WORKBENCH_VERIFIED_CHANGESET" attribute, the GUID of the
 * changeset last promoted there, and reads it back. UpdateAfterPromote ignores other branches and
 * delegates to Set, which overwrites the single value on each promote. TryGetChangesetGuid reads
 * and parses the stored string.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.CloudWorkspace
{
    internal static class WorkbenchVerifiedChangesetAttribute
    {
        /// <summary>
        /// The main branch is found through InternalGuids.MainBranch; promotes to any other branch
        /// return without touching the attribute.
        /// </summary>
        internal static void UpdateAfterPromote(
            uint orgId, RepId repId, long branchId, long changesetId)
        {
            long mainBrId = DataQueryFactory.Get().GetObjectIdFromGuid(
                orgId, repId, InternalGuids.MainBranch, ObjectType.Branch);

            if (branchId != mainBrId)
                return;

            Set(orgId, repId, mainBrId, changesetId);
        }

        /// <summary>
        /// Returns false when the attribute is not defined, the main branch has no value, or the
        /// value is not a valid Guid; csetGuid is then Guid.Empty.
        /// </summary>
        internal static bool TryGetChangesetGuid(uint orgId, RepId repId, out Guid csetGuid)
        {
            csetGuid = Guid.Empty;

            IDataQuery dataQuery = DataQueryFactory.Get();

            long attributeId = dataQuery.GetAttributeIdFromGuid(orgId, repId,
                InternalAttributes.WorkbenchVerifiedChangeset.Guid);

            if (attributeId == -1)
                return false;

            long mainBrId = dataQuery.GetObjectIdFromGuid(orgId, repId, InternalGuids.MainBranch,
                ObjectType.Branch);

            string value = dataQuery.FindAttributeRealizationValueForObject(
                orgId, repId, attributeId, mainBrId);

            return !string.IsNullOrEmpty(value) && Guid.TryParse(value, out csetGuid);
        }

        /// <summary>
        /// CreateOrUpdate keeps one value per main branch, replaced on each promote. The value is
        /// the changeset GUID as a string, not its number, and it is stamped with the current full
        /// timestamp.
        /// </summary>
        static void Set(uint orgId, RepId repId, long mainBrId, long changesetId)
        {
            IDataStore dataStore = DataStoreFactory.Get();
            IDataQuery dataQuery = DataQueryFactory.Get();

            ChangesetInfo changesetInfo = dataQuery.FindChangesetByNumber(
                orgId,
                repId,
                changesetId,
                Constants.IMPLICIT_TRANSACTION);

            long attributeId = dataStore.GetInternalAttributeIdFromGuidOrCreateNew(
                orgId,
                repId,
                "@WORKBENCH_VERIFIED_CHANGESET",
                InternalAttributes.WorkbenchVerifiedChangeset.Guid,
                changesetInfo.Owner);

            dataStore.CreateOrUpdateValueForAttributeRealization(
                orgId,
                repId,
                attributeId,
                mainBrId,
                changesetInfo.GUID.ToString(),
                changesetInfo.Owner,
                SystemDateTime.GetFullTimestamp());
        }
    }
}
