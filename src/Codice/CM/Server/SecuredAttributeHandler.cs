/*
 * Guards an inner attribute handler with repository security checks and then delegates each call
 * to it. Every operation returns early with null, an empty list or no action while no inner
 * handler has been chained, rejects project repositories, and checks repository- or object-level
 * permissions through the security factory. A denied check throws an ACL exception before the
 * inner handler is reached. Realization queries work the other way round: they call the inner
 * handler first and then drop or null out entries whose attribute or source object the user may
 * not read or view. Administrators skip the per-object checks in the add and remove-from-object
 * paths and the realization filtering. Chain must be given the inner handler before any operation
 * does real work.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using SecurityManager;

namespace Codice.CM.Server
{
    /// <summary>
    /// Decorator over another IServerAttributeHandler; it holds no per-call state besides the
    /// chained handler, and each permission cache lives only for one call.
    /// </summary>
    public class SecuredAttributeHandler : IChain, IServerAttributeHandler, ICmService
    {
        //:::: Chain methods ::::
        public void Chain(object dst, string interfaceName)
        {
            // Only the first handler offered under this interface name is kept; later calls leave
            // it unchanged, and a dst that is not an IServerAttributeHandler makes the cast throw.
            if (interfaceName == "IServerAttributeHandler" &&
                mChained == null)
                mChained = (IServerAttributeHandler)dst;
        }

        //:::: ICmServices methods ::::
        public void InitService()
        {
            // Lifecycle calls are forwarded only when the chained handler also implements
            // ICmService; otherwise they do nothing.
            if (mChained is ICmService)
                ((ICmService)mChained).InitService();
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
                ((ICmService)mChained).ShutdownService();
        }

        //:::: IDataBaseHandler methods ::::
        public AttributeInfo CreateAttribute(uint orgId, RepId repId, AttributeInfo attrInfo, SEID author, System.Guid trId, SEID user, string clientMachine)
        {
            // With no chained handler the call returns null without running any check.
            if (mChained == null)
                return null;

            // The project-repository guard runs before any permission check, so such repositories
            // are refused whatever the user's rights.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            CheckRepositoryPermission(orgId, repId, Permissions.mkattr, user, clientMachine);

            // This is a reference comparison: an author that is a separate SEID instance from user
            // also requires chgowner, even if both identify the same user.
            if ((author != null) && (object)author != (object)user)
                CheckRepositoryPermission(orgId, repId, Permissions.chgowner, user, clientMachine);

            return mChained.CreateAttribute(orgId, repId, attrInfo, author, trId, user, clientMachine);
        }

        public void DeleteAttribute(uint orgId, RepId repId, long attributeId, System.Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // The remove permission is checked on the attribute object itself, typed as Attribute.
            CheckAttributePermission(orgId, repId, attributeId, Permissions.rmattr, trId, user, clientMachine);

            mChained.DeleteAttribute(orgId, repId, attributeId, trId, user, clientMachine);
        }

        public void RenameAttribute(uint orgId, RepId repId, long attributeId, string newName, System.Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            CheckAttributePermission(orgId, repId, attributeId, Permissions.rename, trId, user, clientMachine);

            mChained.RenameAttribute(orgId, repId, attributeId, newName, trId, user, clientMachine);
        }

        //:::: IServerAttributeHandler methods ::::
        public void AddAttributesToObjects(
            uint orgId, RepId repId, long attributeId, long[] objectIds, string[] attributeValues, SEID author, System.Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // Administrators skip every permission check below, including the change-owner check
            // for a different author.
            if (SecurityFactory.IsAdministrator(orgId, user))
            {
                mChained.AddAttributesToObjects(orgId, repId, attributeId, objectIds, attributeValues, author, trId, user, clientMachine);
                return;
            }

            // The attribute id is checked for applyattr with an unknown object type, before the
            // target objects are examined.
            CheckRepObjectPermission(orgId, repId, attributeId, Permissions.applyattr, trId, user, clientMachine);

            // Targets are reduced to distinct branch ids, so permissions are checked per branch
            // rather than per object; for example, three revisions on one branch cost a single
            // check.
            List<long> objectPermissionToCheck = GetObjectToCheckAttributeSecurity(orgId, repId, new List<long>(objectIds));
            foreach (long objectId in objectPermissionToCheck)
            {
                CheckRepObjectPermission(orgId, repId, objectId, Permissions.applyattr, trId, user, clientMachine);
            }

            // The change-owner check runs only after all object checks have passed.
            if (author != null && (object)author != (object)user)
                CheckRepositoryPermission(orgId, repId, Permissions.chgowner, user, clientMachine);

            mChained.AddAttributesToObjects(orgId, repId, attributeId, objectIds, attributeValues, author, trId, user, clientMachine);
        }

        public void DeleteAttributeFromObject(uint orgId, RepId repId, long objectId, long attributeId, System.Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (SecurityFactory.IsAdministrator(orgId, user))
            {
                mChained.DeleteAttributeFromObject(orgId, repId, objectId, attributeId, trId, user, clientMachine);
                return;
            }

            // Removing a value needs rmattr on the attribute and, below, on the branch that the
            // target object resolves to.
            CheckRepObjectPermission(orgId, repId, attributeId, Permissions.rmattr, trId, user, clientMachine);

            // The single object is resolved through the same branch mapping, and the first branch
            // id returned is checked.
            long objectIdToCheck = GetObjectToCheckAttributeSecurity(orgId, repId, new List<long>(1) { objectId })[0];
            CheckRepObjectPermission(orgId, repId, objectIdToCheck, Permissions.rmattr, trId, user, clientMachine);

            mChained.DeleteAttributeFromObject(orgId, repId, objectId, attributeId, trId, user, clientMachine);
        }

        public AttributeInfo GetAttributeInfo(uint orgId, RepId repId, long attributeId, System.Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            CheckAttributePermission(
                orgId, repId, attributeId, Permissions.read, trId, user, clientMachine);

            return mChained.GetAttributeInfo(orgId, repId, attributeId, trId, user, clientMachine);
        }

        public IList GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            IList objIds,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // An empty id list returns an empty list without calling the inner handler.
            if (objIds.Count == 0)
                return new List<AttributeRealizationInfo>(0);

            // The inner handler is queried before the administrator test because
            // non-administrators get its result filtered in place rather than refused.
            IList result = mChained.GetAttributeRealizationForObjects(orgId, repId, objIds, trId, user, clientMachine);

            if (SecurityFactory.IsAdministrator(orgId, user))
                return result;

            ICheckPermission checkPermission = SecurityFactory.GetCheckPermission(orgId);

            // Both caches live only for this call, so an attribute or branch shared by many
            // results is checked once.
            Dictionary<long, bool> isBranchVisibleByBrId = new Dictionary<long, bool>();
            Dictionary<long, bool> isAttributeReadableByAttId = new Dictionary<long, bool>();

            // The loop walks backwards so that RemoveAt never shifts entries that have not been
            // visited yet; removing index 3 leaves indices 0 to 2 untouched.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                AttributeRealizationInfo attRealInfo = (AttributeRealizationInfo)result[i];

                // Attribute readability is tested first; an unreadable attribute removes the entry
                // without resolving its source object.
                if (!IsAttributeReadable(orgId, repId, attRealInfo.IdAttribute, isAttributeReadableByAttId,
                    checkPermission, trId, user, clientMachine))
                {
                    result.RemoveAt(i);
                    continue;
                }

                if (!IsAttributeRealizationTargetVisible(orgId, repId, attRealInfo.SourceObject, isBranchVisibleByBrId,
                    checkPermission, trId, user, clientMachine))
                {
                    result.RemoveAt(i);
                    continue;
                }
            }

            return result;
        }

        public AttributeInfo GetAttributeInfoByName(uint orgId, RepId repId, string attributeName, System.Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // The attribute is looked up before the check because its id is needed; an unknown
            // name returns null without any permission check.
            AttributeInfo result = mChained.GetAttributeInfoByName(orgId, repId, attributeName, trId, user, clientMachine);

            if (result == null)
                return result;

            CheckAttributePermission(
                orgId, repId, result.Id, Permissions.read, trId, user, clientMachine);

            return result;
        }

        public IList GetValuesForAttribute(uint orgId, RepId repId, string attributeName, System.Guid trId, SEID user, string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // The attribute is resolved only to get its id for the read check; an unknown name
            // yields an empty list.
            AttributeInfo result = mChained.GetAttributeInfoByName(orgId, repId, attributeName, trId, user, clientMachine);

            if (result == null)
                return new List<string>(0);

            CheckAttributePermission(
                orgId, repId, result.Id, Permissions.read, trId, user, clientMachine);

            // The inner handler receives the name again and performs its own lookup.
            return mChained.GetValuesForAttribute(orgId, repId, attributeName, trId, user, clientMachine);
        }

        //:::: Checks permissions ::::
        static void CheckAttributePermission(
            uint orgId,
            RepId repId,
            long objId,
            Permissions permission,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // Differs from CheckRepObjectPermission only in passing ObjectType.Attribute instead
            // of ObjectType.Unknown.
            DoCheckRepObjectPermission(
                orgId, repId, objId, permission, ObjectType.Attribute, trId, user, clientMachine);
        }

        static void CheckRepObjectPermission(
            uint orgId,
            RepId repId,
            long objId,
            Permissions permission,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            DoCheckRepObjectPermission(
                orgId, repId, objId, permission, ObjectType.Unknown, trId, user, clientMachine);
        }

        /// <summary>
        /// Name-based overload whose result lines up position by position with objIds; entries the
        /// user may not see become null instead of being removed, so indices keep matching.
        /// </summary>
        public IList<AttributeRealizationInfo> GetAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            string attribute,
            IList<long> objIds,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
                return null;

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (objIds.Count == 0)
                return new List<AttributeRealizationInfo>(0);

            if (SecurityFactory.IsAdministrator(orgId, user))
                return mChained.GetAttributeRealizationForObjects(
                    orgId, repId, attribute, objIds, trId, user, clientMachine);

            // The attribute is read straight from the data query layer, bypassing the chain, so
            // that its owner and ACL id can be used in the read check.
            AttributeInfo attInfo = DataQueryFactory.Get().GetAttributeInfo(
                orgId,
                repId,
                attribute);

            ICheckPermission checkPermission = SecurityFactory.GetCheckPermission(orgId);

            if ((attInfo == null) ||
                (!checkPermission.CheckRepObjectPermission(
                    orgId,
                    repId,
                    attInfo.Id,
                    attInfo.Owner,
                    attInfo.FIdAcl,
                    Permissions.read,
                    user,
                    clientMachine)))
            {
                // A missing or unreadable attribute yields one null per requested id, for example
                // three nulls for three ids, keeping the positional contract without querying
                // realizations.
                return Enumerable.Repeat<AttributeRealizationInfo>(null, objIds.Count).ToList();
            }

            IList<AttributeRealizationInfo> result = mChained.GetAttributeRealizationForObjects(
                orgId, repId, attribute, objIds, trId, user, clientMachine);

            Dictionary<long, bool> isBranchVisibleByBrId = new Dictionary<long, bool>();

            // A forward loop is enough here because entries are nulled, not removed.
            for (int i = 0; i < result.Count; i++)
            {
                AttributeRealizationInfo attRealInfo = result[i];

                // Null entries, objects without a realization, are left as they are.
                if (attRealInfo == null)
                    continue;

                if (!IsAttributeRealizationTargetVisible(
                    orgId,
                    repId,
                    attRealInfo.SourceObject,
                    isBranchVisibleByBrId,
                    checkPermission,
                    trId,
                    user,
                    clientMachine))
                {
                    // Hiding an entry replaces it with null so that the list keeps its length.
                    result[i] = null;
                    continue;
                }
            }

            return result;
        }

        static void DoCheckRepObjectPermission(
            uint orgId,
            RepId repId,
            long objId,
            Permissions permission,
            ObjectType type,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // A denied object check throws through ThrowSecurityAclException with the object id
            // and permission name.
            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(
                orgId, repId, objId, permission, type, trId, user, clientMachine))
            {
                SecurityHandler.ThrowSecurityAclException(
                    repId, objId, permission.ToString());
            }
        }

        static void CheckRepositoryPermission(
            uint orgId,
            RepId repId,
            Permissions permission,
            SEID user,
            string clientMachine)
        {
            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(
                orgId, repId, permission, user, clientMachine))
            {
                // A denied repository check throws the exception built for the repository object.
                throw SecurityHandler.NewSecurityAclException(
                    new SOTRepository(repId), permission.ToString());
            }
        }

        /// <summary>
        /// Maps object ids to the branch ids whose permissions govern them. A revision maps to its
        /// branch. A changeset maps to its branch, or is resolved through its parent when BranchId
        /// is -1. An id that is neither is treated as a branch. The HashSet removes duplicates, and
        /// the order of the returned list is not guaranteed.
        /// </summary>
        static List<long> GetObjectToCheckAttributeSecurity(uint orgId, RepId repId, List<long> objectIds)
        {
            // Revision infos are read by index, one per requested id with null for non-revisions,
            // while changesets are matched by id.
            List<RevisionInfo> revisionInfos = DataQueryFactory.Get().GetRevisionInfos(orgId, repId, objectIds);
            List<ChangesetInfo> changesetInfos = DataQueryFactory.Get().GetChangesets(orgId, repId, objectIds);

            HashSet<long> changesetIdsToCheck = null;

            HashSet<long> branchIdsToCheck = new HashSet<long>();
            for (int i = 0; i < objectIds.Count; i++)
            {
                if (revisionInfos[i] != null)
                {
                    branchIdsToCheck.Add(revisionInfos[i].BranchId);
                    continue;
                }

                ChangesetInfo changesetInfo = changesetInfos.FirstOrDefault(c => c.Id == objectIds[i]);

                if (changesetInfo == null)
                {
                    // branches
                    branchIdsToCheck.Add(objectIds[i]);
                    continue;
                }

                if (changesetInfo.BranchId != -1)
                {
                    branchIdsToCheck.Add(changesetInfo.BranchId);
                    continue;
                }

                // This set is created lazily, so the extra branch query below runs only when some
                // changeset had no direct branch id.
                changesetIdsToCheck = changesetIdsToCheck ?? new HashSet<long>();
                changesetIdsToCheck.Add(changesetInfo.ParentId);
            }

            if (changesetIdsToCheck == null)
                return branchIdsToCheck.ToList();

            // All parent changeset ids are resolved to branch ids in one batch query.
            Dictionary<long, long> changesetBrIds = DataQueryFactory.Get().GetBranchIdsByChangesetIds(orgId, repId, changesetIdsToCheck);
            foreach (long brId in changesetBrIds.Values)
            {
                branchIdsToCheck.Add(brId);
            }

            return branchIdsToCheck.ToList();
        }

        static bool IsAttributeReadable(
            uint orgId,
            RepId repId,
            long attId,
            Dictionary<long, bool> isAttributeReadableByAttId,
            ICheckPermission checkPermissions,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // Cached answers are reused, and each new answer is stored for later entries in the
            // same call.
            if (isAttributeReadableByAttId.TryGetValue(attId, out bool isReadable))
                return isReadable;

            isReadable = checkPermissions.CheckRepObjectPermission(orgId, repId, attId, Permissions.read, ObjectType.Attribute, trId, user, clientMachine);
            isAttributeReadableByAttId[attId] = isReadable;
            return isReadable;
        }

        static bool IsAttributeRealizationTargetVisible(
            uint orgId,
            RepId repId,
            RepObjectInfo sourceObject,
            Dictionary<long, bool> isBranchVisibleByBrId,
            ICheckPermission checkPermissions,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // The type of the source object decides which permission governs its visibility.
            ObjectType sourceObjectType = DataQueryFactory.Get().GetObjectType(orgId, repId, sourceObject.Id, trId);

            switch (sourceObjectType)
            {
                case ObjectType.Revision:
                    // A revision is visible when its branch is; a revision that cannot be found
                    // counts as hidden.
                    RevisionInfo revInfo = DataQueryFactory.Get().GetRevisionInfos(orgId, repId, new List<long> { sourceObject.Id }).FirstOrDefault();
                    return revInfo != null && IsBranchVisible(orgId, repId, revInfo.BranchId, isBranchVisibleByBrId, checkPermissions, trId, user, clientMachine);

                case ObjectType.ChangeSet:
                    ChangesetInfo changesetInfo = DataQueryFactory.Get().FindChangesetByObjectId(orgId, repId, sourceObject.Id);
                    if (changesetInfo == null)
                        return false;

                    // A BranchId of -1 means the branch is taken from the parent changeset
                    // instead.
                    long branchId = changesetInfo.BranchId == -1
                        ? DataQueryFactory.Get().GetBranchIdByChangesetId(orgId, repId, changesetInfo.ParentId)
                        : changesetInfo.BranchId;
                    return IsBranchVisible(orgId, repId, branchId, isBranchVisibleByBrId, checkPermissions, trId, user, clientMachine);

                case ObjectType.Branch:
                    return IsBranchVisible(orgId, repId, sourceObject.Id, isBranchVisibleByBrId, checkPermissions, trId, user, clientMachine);

                // Any other type is checked directly for view permission on the object itself,
                // without caching.
                default:
                    return checkPermissions.CheckRepObjectPermission(orgId, repId, sourceObject.Id, Permissions.view, sourceObjectType, trId, user, clientMachine);
            }
        }

        static bool IsBranchVisible(
            uint orgId,
            RepId repId,
            long brId,
            Dictionary<long, bool> isBranchVisibleByBrId,
            ICheckPermission checkPermissions,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            // Results are memoized per branch id for the caller's dictionary, so repeated branches
            // cost one permission query.
            if (isBranchVisibleByBrId.TryGetValue(brId, out bool result))
                return result;

            result =
                checkPermissions.CheckRepObjectPermission(
                    orgId,
                    repId,
                    brId,
                    Permissions.view,
                    ObjectType.Branch,
                    trId,
                    user,
                    clientMachine);

            isBranchVisibleByBrId[brId] = result;
            return result;
        }

        //:::: Members ::::
        IServerAttributeHandler mChained;
    }
}
