/*
 * Guards marker operations (create, delete, rename, apply to a changeset, read and list) in front
 * of another IServerMarkerHandler that does the real work. Each public operation calls
 * CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository, checks ACL permissions
 * through SecurityFactory, and only then forwards to the chained handler. Chain must run first to
 * set that handler; until then most calls return false, null or nothing. Some operations test for
 * a missing handler before any check and others only after the checks, so they differ in whether a
 * denied caller gets an exception. Listing does not throw: it replaces markers the user may not
 * view with null.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;

using SecurityManager;

namespace Codice.CM.Server
{
    public class SecuredMarkerHandler : IChain, IServerMarkerHandler, ICmService
    {
        /// <summary>
        /// Only the first handler offered under the name "IServerMarkerHandler" is kept. Later
        /// calls and other interface names are ignored, so the target cannot be replaced once set.
        /// </summary>
        public void Chain(object dst, string interfaceName)
        {
            if (interfaceName == "IServerMarkerHandler" && mChained == null)
            {
                mChained = (IServerMarkerHandler)dst;
            }
        }

        public void InitService()
        {
            // Forwards only when the chained handler also implements ICmService; with no handler,
            // or one without that interface, nothing happens.
            if (mChained is ICmService)
            {
                ((ICmService)mChained).InitService();
            }
        }

        public void ShutdownService()
        {
            if (mChained is ICmService)
            {
                ((ICmService)mChained).ShutdownService();
            }
        }

        public bool CheckMarkerExists(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // This method never calls the chained handler; the null test only makes it report
            // false when no handler is chained.
            if (mChained == null)
            {
                return false;
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);
            // The marker is found by name through the data layer. A missing marker gives false,
            // and an existing marker the user may not view also gives false rather than an
            // exception.
            MarkerInfo mkFromDb = DataQueryFactory.Get().FindMarkerByName(orgId, repId, mkInfo.Name);

            if (mkFromDb == null)
            {
                return false;
            }

            return SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(orgId, repId,
                mkFromDb.Id, mkFromDb.Owner, mkFromDb.FIdAcl, Permissions.view, user, clientMachine);
        }

        public MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Here the checks come before the null test, so a denied caller still gets an
            // exception even when no handler is chained. The overload below instead returns null
            // first.
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);
            CheckCreateMarkerPermissions(orgId, repId, mkInfo, trId, user, clientMachine);

            // ReferenceEquals compares instances, so an author object other than the user instance
            // needs chgowner on the repository, even if it holds the same identity.
            if (author != null && !ReferenceEquals(author, user))
            {
                CheckRepositoryPermission(orgId, repId, Permissions.chgowner, user, clientMachine);
            }

            return mChained != null ? mChained.CreateMarker(orgId, repId, mkInfo, author,
                trId, user, clientMachine) : null;
        }

        public MarkerInfo CreateMarker(
            uint orgId,
            RepId repId,
            MarkerInfo mkInfo,
            ulong utcTimeTicks,
            SEID author,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Unlike the other overload, this returns null before any check when nothing is
            // chained.
            if (mChained == null)
            {
                return null;
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);
            CheckCreateMarkerPermissions(orgId, repId, mkInfo, trId, user, clientMachine);

            if (author != null && !ReferenceEquals(author, user))
            {
                CheckRepositoryPermission(orgId, repId, Permissions.chgowner, user, clientMachine);
            }

            return mChained.CreateMarker(orgId, repId, mkInfo, utcTimeTicks, author,
                trId, user, clientMachine);
        }

        public void DeleteMarker(
            uint orgId,
            RepId repId,
            long markerId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);
            // Needs rmlabel on the marker itself; a failed check throws before the chained delete
            // runs.
            CheckMarkerPermission(orgId, repId, markerId, Permissions.rmlabel,
                trId, user, clientMachine);

            if (mChained != null)
            {
                mChained.DeleteMarker(orgId, repId, markerId, trId, user, clientMachine);
            }
        }

        public void RenameMarker(
            uint orgId,
            RepId repId,
            long markerId,
            string newName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);
            // Needs the rename permission on the marker by id; newName is passed on unchecked.
            CheckMarkerPermission(orgId, repId, markerId, Permissions.rename,
                trId, user, clientMachine);

            if (mChained != null)
            {
                mChained.RenameMarker(orgId, repId, markerId, newName, trId, user, clientMachine);
            }
        }

        public void MarkChangeset(
            uint orgId,
            RepId repId,
            long markerId,
            long csetId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return;
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);
            // Requires view and applylabel on the marker and applylabel on the branch holding
            // csetId.
            CheckApplyMarkerPermission(orgId, repId, markerId, csetId, trId, user, clientMachine);
            mChained.MarkChangeset(orgId, repId, markerId, csetId, trId, user, clientMachine);
        }

        public MarkerInfo GetMarkerInfo(
            uint orgId,
            RepId repId,
            long markerId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);
            // A read check failure throws, so a null result means only that no handler is chained.
            CheckMarkerPermission(orgId, repId, markerId, Permissions.read, trId, user, clientMachine);

            return mChained != null ? mChained.GetMarkerInfo(orgId, repId, markerId,
                trId, user, clientMachine) : null;
        }

        /// <summary>
        /// Protected virtual so a subclass can supply the branch another way. By default it
        /// resolves the "ItemHandler" service on every call. A missing changeset throws
        /// CHANGESET_DOESNTEXIST; a changeset whose BranchId is -1 throws INVALID_CSET_TO_LABEL.
        /// Otherwise it returns the branch id used for the applylabel check.
        /// </summary>
        protected virtual long GetChangesetBranchId(
            uint orgId, RepId repId, long csetId,
            Guid trId, SEID user, string clientMachine)
        {
            IServerItemHandler shandler = ServiceGarage.Get().FindService<IServerItemHandler>(
                "ItemHandler");

            ChangesetInfo cinfo = shandler.GetChangesetInfo(orgId, repId, csetId,
                trId, user, clientMachine);

            if (cinfo == null)
                throw new CmException("CHANGESET_DOESNTEXIST", csetId);

            if (cinfo.BranchId == -1)
                throw new CmException("INVALID_CSET_TO_LABEL", csetId);

            return cinfo.BranchId;
        }

        public MarkerInfo GetMarkerInfoByName(
            uint orgId,
            RepId repId,
            string markerName,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (mChained == null)
            {
                return null;
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            // The marker is fetched first so its owner and ACL can be checked without another
            // lookup. A read denial throws, while a missing marker returns null.
            MarkerInfo mkInfo = mChained.GetMarkerInfoByName(orgId, repId, markerName,
                trId, user, clientMachine);

            if (mkInfo == null)
            {
                return null;
            }

            CheckMarkerPermission(orgId, repId, mkInfo.Id, mkInfo.Owner, mkInfo.FIdAcl,
                Permissions.read, user, clientMachine);

            return mkInfo;
        }

        /// <summary>
        /// Checks run in order: mklabel on the repository, then the apply checks. The first failing
        /// one throws, so later ones are skipped.
        /// </summary>
        private void CheckCreateMarkerPermissions(
            uint orgId, RepId repId, MarkerInfo mkInfo,
            Guid trId, SEID user, string clientMachine)
        {
            // Checks mklabel on the repository in the repId argument, where the label is created.
            CheckRepositoryPermission(orgId, repId, Permissions.mklabel,
                user, clientMachine);

            // Uses the Id and Changeset carried by mkInfo, so the marker view and applylabel
            // checks run against whatever id the caller put there.
            CheckApplyMarkerPermission(orgId, repId, mkInfo.Id, mkInfo.Changeset,
                trId, user, clientMachine);
        }

        public MarkerInfo[] GetMarkerList(uint orgId, RepId repId, Guid trId,
            SEID user, string clientMachine)
        {
            if (mChained == null)
            {
                return null;
            }

            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);
            MarkerInfo[] mkList = mChained.GetMarkerList(orgId, repId, trId, user, clientMachine);

            if (mkList != null)
            {
                // Entries lacking view are nulled in place, keeping length and positions. For
                // example, three markers with the middle one hidden come back as [m0, null, m2],
                // so callers must skip null entries.
                for (int i = 0; i < mkList.Length; i++)
                {
                    MarkerInfo item = mkList[i];

                    if (!HasPermissions(orgId, repId, item.Id, item.Owner, item.FIdAcl,
                            Permissions.view, user, clientMachine))
                    {
                        mkList[i] = null;
                    }
                }
            }

            return mkList;
        }

        /// <summary>
        /// The marker checks run before the changeset lookup, so a caller without marker rights
        /// gets an ACL error rather than a changeset error.
        /// </summary>
        private void CheckApplyMarkerPermission(
            uint orgId, RepId repId, long mkId, long csetId,
            Guid trId, SEID user, string clientMachine)
        {
            CheckMarkerPermission(orgId, repId, mkId, Permissions.view,
                trId, user, clientMachine);

            CheckMarkerPermission(orgId, repId, mkId, Permissions.applylabel,
                trId, user, clientMachine);

            long brId = GetChangesetBranchId(orgId, repId, csetId, trId, user, clientMachine);

            CheckBranchPermission(orgId, repId, brId, Permissions.applylabel,
                trId, user, clientMachine);
        }

        /// <summary>
        /// This variant takes an owner and ACL id the caller already holds, so no trId is needed.
        /// On denial it throws via ThrowSecurityAclException with the permission name.
        /// </summary>
        private static void CheckMarkerPermission(
            uint orgId,
            RepId repId,
            long mkId,
            SEID owner,
            long aclId,
            Permissions permission,
            SEID user,
            string clientMachine)
        {
            if (!HasPermissions(orgId, repId, mkId, owner, aclId, permission, user, clientMachine))
            {
                SecurityHandler.ThrowSecurityAclException(repId, mkId, permission.ToString());
            }
        }

        /// <summary>
        /// This variant takes only the marker id and passes trId to the checker as
        /// ObjectType.Marker.
        /// </summary>
        private static void CheckMarkerPermission(
            uint orgId,
            RepId repId,
            long mkId,
            Permissions permission,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepObjectPermission(orgId, repId, mkId, permission, ObjectType.Marker,
                trId, user, clientMachine);
        }

        private static void CheckBranchPermission(
            uint orgId,
            RepId repId,
            long brId,
            Permissions permission,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckRepObjectPermission(orgId, repId, brId, permission, ObjectType.Branch,
                trId, user, clientMachine);
        }

        private static void CheckRepObjectPermission(
            uint orgId,
            RepId repId,
            long id,
            Permissions permission,
            ObjectType type,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Object-level denials go through ThrowSecurityAclException with the object id.
            // Repository-level denials below instead throw the exception built by
            // NewSecurityAclException for an SOTRepository.
            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(orgId,
                    repId, id, permission, type,
                    trId, user, clientMachine))
            {
                SecurityHandler.ThrowSecurityAclException(repId, id, permission.ToString());
            }
        }

        private static void CheckRepositoryPermission(
            uint orgId,
            RepId repId,
            Permissions permission,
            SEID user,
            string clientMachine)
        {
            if (!SecurityFactory.GetCheckPermission(orgId).CheckRepositoryPermission(orgId, repId,
                    permission, user, clientMachine))
            {
                throw SecurityHandler.NewSecurityAclException(
                    new SOTRepository(repId), permission.ToString());
            }
        }

        /// <summary>
        /// Returns a bool instead of throwing, so GetMarkerList can filter entries and
        /// CheckMarkerPermission can decide to throw.
        /// </summary>
        private static bool HasPermissions(
            uint orgId, RepId repId, long objId, SEID objOwner,
            long objAclId, Permissions permission, SEID user, string clientMachine)
        {
            return SecurityFactory.GetCheckPermission(orgId).CheckRepObjectPermission(orgId,
                repId, objId, objOwner, objAclId,
                permission, user, clientMachine);
        }

        /// <summary>
        /// The next handler in the chain; it stays null until Chain receives one, which makes most
        /// operations return false, null or nothing.
        /// </summary>
        private IServerMarkerHandler mChained;
    }
}
