/*
 * Reads, creates and updates the access control lists (ACLs) of secured objects, and clears the
 * caches that depend on them. Secured objects are repository servers, repositories, triggers and
 * repository objects. Each lookup branches on the object's concrete type and asks the query from
 * DataQueryFactory for that type's ACL; a missing ACL raises an ACL_NOT_FOUND CmException. Writes
 * go through the store from DataStoreFactory. After any change, Clear must be called so that the
 * ACL cache and the permission cache drop stale entries. Callers reach the class through the
 * shared instance returned by Get.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using Audit = Codice.Audit;

namespace SecurityManager
{
    public class AclStore
    {
        AclStore() { }

        /// <summary>
        /// Creates the shared instance on the first call and returns that same object on every
        /// later call.
        /// </summary>
        internal static AclStore Get()
        {
            if (mInstance == null)
            {
                mInstance = new AclStore();
            }

            return mInstance;
        }

        internal Acl GetAcl(
            UInt32 orgId,
            SOT obj)
        {
            return GetAcl(orgId, obj, UNKNOWN_ACL_ID);
        }

        /// <summary>
        /// An aclId of UNKNOWN_ACL_ID or -1 means no specific ACL was given, so the ACL is found
        /// from the object alone. Any other value selects the lookup by ACL id.
        /// </summary>
        internal Acl GetAcl(
            UInt32 orgId,
            SOT obj,
            Int64 aclId)
        {
            Acl acl =
                (aclId == UNKNOWN_ACL_ID || aclId == -1)
                    ? DoGetAcl(orgId, obj)
                    : DoGetAcl(orgId, obj, aclId);

            if (acl == null)
            {
                string strSOT = DescFromSOT.GetDesc(obj);

                mLog.ErrorFormat(
                    "Object {0} doesn't have an associated ACL",
                    strSOT);
            }

            return acl;
        }

        /// <summary>
        /// Picks the query from the object's type. A repository server needs only the organization,
        /// a repository needs its RepId, and a trigger or repository object needs its ObjId.
        /// </summary>
        Acl DoGetAcl(
            UInt32 orgId,
            SOT sot)
        {
            Acl acl = null;

            IAclQuery query = DataQueryFactory.GetAclQuery();

            if (sot is SOTRepositoryServer)
            {
                acl = query.GetRepositoryServerAcl(orgId);
            }
            else if (sot is SOTRepository)
            {
                acl = query.GetRepositoryAcl(
                    orgId, ((SOTRepository)sot).RepId);
            }
            else if (sot is SOTTrigger)
            {
                acl = query.GetTriggerAcl(
                    orgId, ((SOTTrigger)sot).ObjId);
            }
            else if (sot is SOTRepObject)
            {
                SOTRepObject obj = (SOTRepObject)sot;

                acl = query.GetRepObjectAcl(orgId, obj.RepId, obj.ObjId);
            }
            else
                CmAssert.AssertTrue(false);

            // -1 tells CheckAclNotNull that no explicit ACL id took part, so none is added to the
            // error text.
            CheckAclNotNull(acl, sot, -1);
            return acl;
        }

        /// <summary>
        /// Only repository objects use aclId here: their ACL is read by that id inside their
        /// repository. The repository server and repository branches ignore it.
        /// </summary>
        Acl DoGetAcl(
            UInt32 orgId,
            SOT sot,
            Int64 aclId)
        {
            Acl acl = null;

            if (sot is SOTRepositoryServer)
            {
                acl = DataQueryFactory.GetAclQuery().
                    GetRepositoryServerAcl(orgId);
            }
            else if (sot is SOTRepository)
            {
                acl = DataQueryFactory.GetAclQuery().
                    GetRepositoryAcl(orgId, ((SOTRepository)sot).RepId);
            }
            else if (sot is SOTRepObject)
            {
                acl = DataQueryFactory.GetAclQuery().
                    GetRepAcl(orgId,
                              ((SOTRepObject)sot).RepId,
                              aclId);
            }
            else
                CmAssert.AssertTrue(false);

            CheckAclNotNull(acl, sot, aclId);
            return acl;
        }

        internal void UpdateAcl(
            UInt32 orgId,
            SOT obj,
            Acl acl,
            Guid trId)
        {
            DataStoreFactory.GetAclStore().UpdateAcl(orgId, acl, trId);
        }

        /// <summary>
        /// The ACL is stored first and the object is then pointed at acl.AclId. The id used is
        /// whatever the acl carries after the store call returns.
        /// </summary>
        internal void CreateAcl(
            UInt32 orgId,
            SOT obj,
            Acl acl,
            Guid trId)
        {
            DataStoreFactory.GetAclStore().CreateAcl(orgId, acl, trId);

            UpdateObjectAcl(orgId, obj, acl.AclId);
        }

        /// <summary>
        /// Rebinds an object to another ACL id. Only repository objects and triggers are handled;
        /// any other type fails the assertion.
        /// </summary>
        internal void UpdateObjectAcl(
            UInt32 orgId,
            SOT obj,
            Int64 aclId)
        {
            if (obj is SOTRepObject)
            {
                SOTRepObject itemSot = obj as SOTRepObject;

                DataStoreFactory.GetAclStore().UpdateRepObjectAcl(
                    orgId, itemSot.RepId, itemSot.ObjId,
                    ObjectType.RepObject, aclId);

                return;
            }

            if (obj is SOTTrigger)
            {
                DataStoreFactory.GetAclStore().UpdateTriggerAcl(
                    orgId, ((SOTTrigger)obj).ObjId, aclId);
                return;
            }

            CmAssert.AssertTrue(false);
        }

        /// <summary>
        /// A repository server or trigger change clears the ACL cache of all repositories and the
        /// whole permission cache of the organization. Any other object clears only its own
        /// repository.
        /// </summary>
        internal static void Clear(UInt32 orgId, SOT obj)
        {
            //Clean repositories cache and permissions cache if repserver or trigger
            if (obj is SOTRepositoryServer ||
                obj is SOTTrigger)
            {
                mLog.Debug("The repositories acl cache was cleared");

                DataStoreFactory.GetAclStore().
                    CleanRepositoriesAclCache(orgId);

                CheckPerm.PermissionCache.Get(orgId).Clear();
                return;
            }

            RepId repId = GetRepIdFromSot(obj);
            // Only repository and repository-object targets reach this point, since
            // GetRepIdFromSot returns Invalid for anything else.
            CmAssert.AssertTrue(!repId.Equals(RepId.Invalid));

            mLog.DebugFormat("The rep_{0} acl cache was cleared", repId);

            DataStoreFactory.GetAclStore().CleanAclCache(orgId, repId);

            CheckPerm.PermissionCache.Get(orgId).ClearRepository(repId);

            // Repository objects stop here. A repository also clears the permission entries of the
            // repositories listed inside it, because the cache keys them separately.
            if (!(obj is SOTRepository))
                return;

            //Cache only contains first level repositories
            //Clear the ones that are located in the repository
            List<RepId> repInside = RepositoryQueryFactory.Get().
                GetRepositoryIdListInsideRepository(orgId, repId, false);

            foreach (RepId repIdInside in repInside)
            {
                CheckPerm.PermissionCache.Get(orgId).
                    ClearRepository(repIdInside);
            }
        }

        /// <summary>
        /// Returns RepId.Invalid for types that do not belong to a single repository, such as the
        /// server, triggers or paths.
        /// </summary>
        static RepId GetRepIdFromSot(SOT obj)
        {
            if (obj is SOTRepository)
                return ((SOTRepository)obj).RepId;

            if (obj is SOTRepObject)
                return ((SOTRepObject)obj).RepId;

            return RepId.Invalid;
        }

        /// <summary>
        /// This method is for testing purposes only !
        /// </summary>
        public void ClearForTesting()
        {
            // Organization 0 is the only permission cache cleared here.
            CheckPerm.PermissionCache.Get(0).Clear();

            DataStoreFactory.GetAclStore().CleanAclCachesForTesting();
        }

        /// <summary>
        /// Each branch updates the owner in the owner store, writes a Security audit entry, and
        /// returns the ACL id the store reports. Any other object type fails the assertion, leaving
        /// -1 as the result.
        /// </summary>
        internal Int64 SetObjectOwner(
            UInt32 orgId,
            SOT obj,
            SEID owner,
            SEID user,
            string machine)
        {
            Int64 aclId = -1;

            if (obj is SOTRepositoryServer)
            {
                aclId = DataStoreFactory.GetOwnerStore().
                    SetRepositoryServerOwner(orgId, owner);

                Audit.Log.Write(Audit.Types.Area.Security,
                                 orgId,
                                 RepId.Invalid,
                                 user,
                                 machine,
                                 "Repository server owner set to '{0}'",
                                 owner.Data);

                return aclId;
            }

            if (obj is SOTRepository)
            {
                SOTRepository rep = (SOTRepository)obj;

                aclId = DataStoreFactory.GetOwnerStore().
                    SetRepositoryOwner(orgId, rep.RepId, owner);

                // The repository info is read only to put the repository name into the audit
                // message.
                RepositoryInfo repInfo =
                    RepositoryQueryFactory.Get().GetRepositoryInfo(
                        orgId, rep.RepId);

                Audit.Log.Write(Audit.Types.Area.Security,
                                orgId,
                                rep.RepId,
                                user,
                                machine,
                                "Repository '{0}' ({1}) owner set to '{2}'",
                                repInfo.Name, rep.RepId, owner.Data);

                return aclId;
            }

            if (obj is SOTRepObject)
            {
                SOTRepObject sotRepObject = obj as SOTRepObject;

                aclId =
                    DataStoreFactory.GetOwnerStore().SetRepObjectOwner(
                        orgId,
                        sotRepObject.RepId, sotRepObject.ObjId,
                        owner);

                Audit.Log.Write(Audit.Types.Area.Security,
                                orgId,
                                sotRepObject.RepId,
                                user,
                                machine,
                                "Object {0}: owner set to '{1}'",
                                sotRepObject.ObjId, owner.Data);

                return aclId;
            }

            CmAssert.AssertTrue(false);
            return aclId;
        }

        /// <summary>
        /// Returns quietly when an ACL was found; otherwise throws ACL_NOT_FOUND. For example,
        /// aclId 42 appends " (42)" to the object description, while -1 leaves the description as
        /// it is.
        /// </summary>
        void CheckAclNotNull(Acl baseAcl, SOT obj, Int64 aclId)
        {
            if (baseAcl != null)
                return;

            string objId = DescFromSOT.GetDesc(obj);

            if (aclId != -1)
                objId = string.Format("{0} ({1})", objId, aclId);

            mLog.DebugFormat(
                "The acl for the object {0} hasn't been found.", objId);

            throw new CmException("ACL_NOT_FOUND", objId);
        }

        static readonly ILog mLog = LogManager.GetLogger("Security");

        static AclStore mInstance;

        //UNKNOWN_ACL_ID is used in order to distinguish a ACL that has been
        //really passed through a parameter (where AclId is a positive number)
        const Int64 UNKNOWN_ACL_ID = -999999;
    }
}
