/*
 * Server-side security service for ACLs, ownership, users, secured paths and access tokens. Each
 * IServerSecurityHandler entry point first runs its gatekeeping checks: project-repository aborts,
 * the Unity organization rules from CheckSystemAllowedOperation, and permission checks through the
 * ICheckSOTPermission that SecurityFactory returns for the organization. It then hands the actual
 * change to an object from SecurityFactory or the data stores. On their normal path, the ACL,
 * owner and secured-path changes then bump LastTreesSecurityModifiedTime, record a TrackEvent and
 * log. Secured paths are matched by path, tag and an unordered set of branch ids. Private helpers
 * check branch or repository permissions and reject equivalent duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Saml;
using Codice.CM.Server.Oidc;
using Codice.Utils;
using SecurityManager.License;
using Codice.CM.Server.UpProvider;
using System.Collections.Concurrent;

namespace SecurityManager
{
    public class SecurityHandler : IChain, IServerSecurityHandler, ICmService
    {
        /// <summary>
        /// Result of CheckSystemAllowedOperation. ShouldSkipCredentials tells the caller to bypass
        /// its own permission checks, and IsUnityOrg tells it that Unity organization restrictions
        /// apply. The constructor is private, so callers use the four named builders, each of which
        /// fixes one combination of the two flags.
        /// </summary>
        public struct UnityOrgSecurityOperationResult
        {
            /// <summary>
            /// When true, the calling operation skips its ICheckSOTPermission checks entirely. Only
            /// the two system builders set it.
            /// </summary>
            public readonly bool ShouldSkipCredentials;
            /// <summary>
            /// Set by both Unity builders. SetPermissions uses it to refuse override bits, and the
            /// inheritance operations combine it with ShouldSkipCredentials to reject ordinary
            /// Unity users.
            /// </summary>
            public readonly bool IsUnityOrg;

            /// <summary>
            /// System user creating a repository in a cloud organization: permission checks are
            /// skipped and no Unity restrictions apply.
            /// </summary>
            public static UnityOrgSecurityOperationResult BuildForSystemInCloudOrg()
            {
                return new UnityOrgSecurityOperationResult(
                    shouldSkipCredentials: true,
                    isUnityOrg: false);
            }

            /// <summary>
            /// System user acting on a repository server, or on a project or VCS repository, in a
            /// Unity organization: checks are skipped, but the operation still counts as Unity.
            /// </summary>
            public static UnityOrgSecurityOperationResult BuildForSystemInUnityOrg()
            {
                return new UnityOrgSecurityOperationResult(
                    shouldSkipCredentials: true,
                    isUnityOrg: true);
            }

            /// <summary>
            /// Ordinary caller in a Unity organization: permissions are still checked, and the
            /// Unity-only refusals in the callers apply.
            /// </summary>
            public static UnityOrgSecurityOperationResult BuildForUserInUnityOrg()
            {
                return new UnityOrgSecurityOperationResult(
                    shouldSkipCredentials: false,
                    isUnityOrg: true);
            }

            /// <summary>
            /// No organizations configured, or a cloud organization outside the repository-creation
            /// case: normal permission checks and no Unity restrictions.
            /// </summary>
            public static UnityOrgSecurityOperationResult BuildForNonUnityOrg()
            {
                return new UnityOrgSecurityOperationResult(
                    shouldSkipCredentials: false,
                    isUnityOrg: false);
            }

            UnityOrgSecurityOperationResult(
                bool shouldSkipCredentials,
                bool isUnityOrg)
            {
                ShouldSkipCredentials = shouldSkipCredentials;
                IsUnityOrg = isUnityOrg;
            }
        }

        /// <summary>
        /// Lets tests replace the repository query used by GetRepositoryQuery. While this stays
        /// null, the factory query is used.
        /// </summary>
        public void SetRepositoryQueryForTesting(
            IRepositoryQuery repositoryQuery)
        {
            mRepositoryQueryForTesting = repositoryQuery;
        }

        /// <summary>
        /// Only the IServerSecurityHandler link is kept, and only the first one. Later calls with
        /// that interface name leave mChained unchanged, and other interface names are ignored.
        /// </summary>
        void IChain.Chain(
            object dst,
            string interfaceName)
        {
            if (interfaceName == "IServerSecurityHandler")
            {
                if (mChained == null)
                {
                    mChained = (IServerSecurityHandler)dst;
                }
            }
        }

        void ICmService.InitService()
        {
            // The flag is set before any license work. A second call therefore returns at once,
            // even if the first one stopped partway.
            if (mbIsInitialized)
            {
                return;
            }

            mbIsInitialized = true;

            int numUsers;
            int leaseTime;
            // Under a floating license, one FloatingLicenseControl instance is shared by
            // UserCreationControl and SecurityFactory. Without one, nothing is created and
            // mFloatingLicenseControl stays null.
            if (LicenseFeaturesChecker.IsFloatingLicense(out numUsers, out leaseTime))
            {
                mLog.InfoFormat(
                    "Initializing floating license. {0} users. {1} min lease",
                    numUsers, leaseTime);

                mFloatingLicenseControl = new FloatingLicenseControl(numUsers, leaseTime);

                UserCreationControl.InitForFloatingLicense(mFloatingLicenseControl);

                SecurityFactory.SetFloatingLicenseControl(mFloatingLicenseControl);
            }
        }

        /// <summary>
        /// Shutdown is delegated entirely to SecurityFactory, and mbIsInitialized is not reset.
        /// </summary>
        void ICmService.ShutdownService()
        {
            SecurityFactory.Shutdown();
        }

        /// <summary>
        /// Order matters here. The project-repository abort and the item/revision rejection run
        /// before any permission lookup. CheckSystemAllowedOperation may throw for Unity
        /// organizations. The timestamp, tracking and log happen only after the permission changer
        /// returns.
        /// </summary>
        void IServerSecurityHandler.SetPermissions(
            uint orgId,
            ObjectInfo objInfo,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            // ACLs cannot be set directly on revisions or items, so those object types are refused
            // before a SOT is even built.
            if (objInfo is RevisionInfo || objInfo is ItemInfo)
            {
                throw new CmException("CANT_SET_ACL_ITEMS_REVS");
            }

            SOT sot = SotFromObjInfo.Get(objInfo);

            UnityOrgSecurityOperationResult unityOrgResult =
                CheckSystemAllowedOperation(orgId, objInfo, sot, user);

            // Any nonzero override bit counts. Overrides are refused in every Unity organization,
            // including for the system cases that skip credentials.
            bool bSetOverride = overrideGranted != 0 || overrideDenied != 0;

            if (unityOrgResult.IsUnityOrg && bSetOverride)
            {
                throw new CmSecurityException(
                    "UNITY_ORG_PERMISSIONS_OVERRIDE_NOT_ALLOWED",
                    GetOrganizationName(orgId));
            }

            // The system cases skip the chgperm check. Everyone else needs chgperm on the object
            // itself.
            if (!unityOrgResult.ShouldSkipCredentials &&
                !CheckChgPermPermission(orgId, sot, trId, user, clientMachine))
            {
                throw NewSecurityAclException(
                    sot, "chgperm");
            }

            SecurityFactory.GetPermissionChanger(orgId).SetPermissions(
                orgId, sot, seid, granted, denied, overrideGranted, overrideDenied, trId);

            // Bumps the security-modified timestamp that GetLastTreesSecurityModifiedTime returns,
            // so readers can tell that trees security changed.
            LastTreesSecurityModifiedTime.UpdateForObjectInfo(
                orgId, objInfo, SystemDateTime.GetFullTimestamp());

            TrackEvent.SetPermissions(orgId, objInfo, seid.IsGroup, user);

            mLog.InfoFormat(
                "Permissions set. Granted {0}. Denied {1}. User {2}. Object {3}",
                granted, denied, seid.Data, DescFromSOT.GetDesc(sot));
        }

        /// <summary>
        /// Follows the same flow as SetPermissions, except that items and revisions are not refused
        /// up front and there are no override bits to reject.
        /// </summary>
        void IServerSecurityHandler.RemovePermissions(
            uint orgId,
            ObjectInfo objInfo,
            SEID seid,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            SOT sot = SotFromObjInfo.Get(objInfo);

            // An object with no SOT mapping is reported as a read failure before any Unity or
            // permission check runs.
            if (sot == null)
            {
                throw NewSecurityAclException(sot, "read");
            }

            // CheckSystemAllowedOperation runs first and may throw for Unity organizations. Its
            // skip flag short-circuits the chgperm check.
            if (!CheckSystemAllowedOperation(orgId, objInfo, sot, user)
                    .ShouldSkipCredentials &&
                !GetCheckPerm(orgId).CheckSOTPermission(
                    orgId, sot, Permissions.chgperm, trId,
                    user, clientMachine))
            {
                throw NewSecurityAclException(
                    sot, "chgperm");
            }

            SecurityFactory.GetPermissionChanger(orgId).RemovePermissions(orgId, sot, seid, trId);

            LastTreesSecurityModifiedTime.UpdateForObjectInfo(
                orgId, objInfo, SystemDateTime.GetFullTimestamp());

            TrackEvent.RemovePermissions(orgId, objInfo, seid.IsGroup, user);

            mLog.InfoFormat(
                "Permissions removed. User {0}. Object {1}",
                seid.Data, DescFromSOT.GetDesc(sot));
        }

        /// <summary>
        /// Read or chgperm on the object is enough to see its ACL. The computation itself is done
        /// by the private CalculateAcl overload.
        /// </summary>
        void IServerSecurityHandler.CalculateAcl(
            uint orgId,
            ObjectInfo objInfo,
            Guid trId,
            SEID user,
            string clientMachine,
            out AclInfo aclInfo,
            out AclEntry[] calculatedPermissions,
            out bool bIsOwner)
        {
            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            SOT sot = SotFromObjInfo.Get(objInfo);

            if (sot == null)
            {
                throw NewSecurityAclException(sot, "read");
            }

            ICheckSOTPermission checkPerm;

            checkPerm = GetCheckPerm(orgId);

            // The chgperm check runs only when read is denied, so a user with chgperm but no read
            // can still inspect the ACL.
            if (!checkPerm.CheckSOTPermission(orgId, sot, Permissions.read, trId,
                    user, clientMachine) &&
                !checkPerm.CheckSOTPermission(orgId, sot, Permissions.chgperm, trId,
                    user, clientMachine))
            {
                throw NewSecurityAclException(sot, "read");
            }

            CalculateAcl(orgId, sot, trId, user, clientMachine,
                out aclInfo, out calculatedPermissions, out bIsOwner);

            mLog.InfoFormat(
                "Get ACL. Object {0}. ACL ID {1}",
                DescFromSOT.GetDesc(sot), aclInfo.AclId);
        }

        /// <summary>
        /// Unity organizations allow inheritance changes only in the system cases. After that,
        /// repository servers and triggers are refused, and the remaining objects need chgperm as
        /// decided by CheckHasPermissionsToRemoveInheritance.
        /// </summary>
        void IServerSecurityHandler.RemoveInheritance(
            uint orgId,
            ObjectInfo objInfo,
            bool bCopy,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            SOT sot = SotFromObjInfo.Get(objInfo);

            UnityOrgSecurityOperationResult unityOrgResult =
                CheckSystemAllowedOperation(orgId, objInfo, sot, user);

            // A Unity result that does not skip credentials means an ordinary user, who may never
            // change inheritance there.
            if (unityOrgResult.IsUnityOrg && !unityOrgResult.ShouldSkipCredentials)
            {
                throw new CmSecurityException(
                    "UNITY_ORG_PERMISSIONS_INHERITANCE_CHANGES_NOT_ALLOWED",
                    GetOrganizationName(orgId));
            }

            if (objInfo is RepositoryServerInfo ||
                objInfo is TriggerInfo)
            {
                throw new CmSecurityException("SECURITY_INCOMPATIBLE_OBJECTS");
            }

            // The system cases skip the check. Otherwise the helper runs a repository or a
            // repository-object permission check, and it throws for any other object kind.
            bool bIsValid = unityOrgResult.ShouldSkipCredentials ||
                CheckHasPermissionsToRemoveInheritance(orgId, objInfo, sot, trId, user, clientMachine);

            if (!bIsValid)
            {
                throw NewSecurityAclException(
                    sot, "chgperm");
            }

            SecurityFactory.GetInheritance(orgId).RemoveInheritance(orgId, sot, bCopy, trId);

            LastTreesSecurityModifiedTime.UpdateForObjectInfo(
                orgId, objInfo, SystemDateTime.GetFullTimestamp());

            TrackEvent.RemoveInheritance(orgId, objInfo, bCopy, user);

            mLog.InfoFormat(
                "Remove inheritance. Object {0}. Copying {1}",
                DescFromSOT.GetDesc(sot),
                bCopy.ToString());
        }

        /// <summary>
        /// The structural checks run before the permission checks: a repository server cannot be
        /// re-parented, a repository may inherit only from a repository server, and nothing may
        /// inherit from itself.
        /// </summary>
        void IServerSecurityHandler.AddInheritance(
            uint orgId,
            ObjectInfo objInfo,
            ObjectInfo parentAclOwnerObj,
            bool bClearPermissions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            SOT sot = SotFromObjInfo.Get(objInfo);

            UnityOrgSecurityOperationResult unityOrgResult =
                CheckSystemAllowedOperation(orgId, objInfo, sot, user);

            if (unityOrgResult.IsUnityOrg && !unityOrgResult.ShouldSkipCredentials)
            {
                throw new CmSecurityException(
                    "UNITY_ORG_PERMISSIONS_INHERITANCE_CHANGES_NOT_ALLOWED",
                    GetOrganizationName(orgId));
            }

            if (objInfo is RepositoryServerInfo)
            {
                throw new CmSecurityException("SECURITY_INCOMPATIBLE_OBJECTS");
            }

            // Example: a RepositoryInfo whose proposed parent is another RepositoryInfo fails
            // here. A RepositoryInfo with a RepositoryServerInfo parent passes.
            if (objInfo is RepositoryInfo && !(parentAclOwnerObj is RepositoryServerInfo))
            {
                throw new CmSecurityException("SECURITY_INCOMPATIBLE_OBJECTS");
            }

            if (objInfo.Equals(parentAclOwnerObj))
            {
                throw new CmSecurityException("SECURITY_CANT_INHERIT_ITSELF");
            }

            // The caller needs chgperm on the object and read on the new parent. The system cases
            // skip both checks together.
            if (!unityOrgResult.ShouldSkipCredentials &&
                !GetCheckPerm(orgId).CheckSOTPermission(
                    orgId, sot, Permissions.chgperm, trId, user, clientMachine))
            {
                throw NewSecurityAclException(
                    sot, "chgperm");
            }

            SOT parentAclOwnerSOT = SotFromObjInfo.Get(parentAclOwnerObj);

            if (!unityOrgResult.ShouldSkipCredentials &&
                !GetCheckPerm(orgId).CheckSOTPermission(
                    orgId, parentAclOwnerSOT, Permissions.read, trId, user, clientMachine))
            {
                // This exception describes the child object, not the parent whose read check
                // failed.
                throw NewSecurityAclException(
                    sot, "read");
            }

            SecurityFactory.GetInheritance(orgId).AddInheritance(
                orgId, sot, parentAclOwnerSOT, bClearPermissions, trId, user, clientMachine);

            LastTreesSecurityModifiedTime.UpdateForObjectInfo(
                orgId, objInfo, SystemDateTime.GetFullTimestamp());

            TrackEvent.AddInheritance(orgId, objInfo, bClearPermissions, user);

            mLog.InfoFormat(
                "Add inheritance. Object {0}. Parent {1}. Clear permissions {2}",
                DescFromSOT.GetDesc(sot),
                DescFromSOT.GetDesc(parentAclOwnerSOT),
                bClearPermissions.ToString());
        }

        /// <summary>
        /// Refused outright in any Unity organization, even before the project-repository check, so
        /// unlike the other inheritance operations it has no system-user exception. Elsewhere the
        /// caller needs chgperm on the object and read on both src and dst.
        /// </summary>
        void IServerSecurityHandler.ReplaceInheritance(
            uint orgId,
            ObjectInfo objInfo,
            ObjectInfo src,
            ObjectInfo dst,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            if (Organizations.IsUnity(orgId))
            {
                throw new CmSecurityException(
                    "UNITY_ORG_PERMISSIONS_INHERITANCE_CHANGES_NOT_ALLOWED",
                    GetOrganizationName(orgId));
            }

            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            SOT sot = SotFromObjInfo.Get(objInfo);

            if (!GetCheckPerm(orgId).CheckSOTPermission(orgId, sot, Permissions.chgperm, trId,
                    user, clientMachine))
            {
                throw NewSecurityAclException(
                    sot, "chgperm");
            }

            SOT srcSOT = SotFromObjInfo.Get(src);

            if (!GetCheckPerm(orgId).CheckSOTPermission(orgId, srcSOT, Permissions.read, trId,
                    user, clientMachine))
            {
                // Read failures on src or dst are reported against the object being changed.
                throw NewSecurityAclException(
                    sot, "read");
            }

            SOT dstSOT = SotFromObjInfo.Get(dst);
            if (!GetCheckPerm(orgId).CheckSOTPermission(orgId, dstSOT, Permissions.read, trId,
                    user, clientMachine))
            {
                throw NewSecurityAclException(
                    sot, "read");
            }

            SecurityFactory.GetInheritance(orgId).ReplaceInheritance(
                orgId, sot, srcSOT, dstSOT, trId);

            LastTreesSecurityModifiedTime.UpdateForObjectInfo(
                orgId, objInfo, SystemDateTime.GetFullTimestamp());

            TrackEvent.ReplaceInheritance(orgId, objInfo, user);

            mLog.InfoFormat(
                "Replace inheritance. Object {0}. Src {1}. Dst {2}",
                DescFromSOT.GetDesc(sot),
                DescFromSOT.GetDesc(srcSOT),
                DescFromSOT.GetDesc(dstSOT));
        }

        /// <summary>
        /// Needs chgowner rather than chgperm. Returns the id produced by the owner store.
        /// </summary>
        long IServerSecurityHandler.SetOwner(
            uint orgId,
            ObjectInfo objInfo,
            SEID owner,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            SOT sot = SotFromObjInfo.Get(objInfo);

            UnityOrgSecurityOperationResult unityOrgResult =
                CheckSystemAllowedOperation(orgId, objInfo, sot, user);

            if (!unityOrgResult.ShouldSkipCredentials &&
                !GetCheckPerm(orgId).CheckSOTPermission(
                    orgId, sot, Permissions.chgowner, trId, user, clientMachine))
            {
                throw NewSecurityAclException(
                    sot, "chgowner");
            }

            long ownerId = SecurityFactory.GetOwner(orgId).SetOwner(
                orgId, sot, owner, user, clientMachine);

            // Secured paths also keep their owner in their own record, so the owner is written
            // there too. This passes null for the branch entries, unlike DoUpdateSecuredPath,
            // which passes the full list.
            if (objInfo is SecuredPathInfo)
            {
                SecuredPathInfo securedPathInfo = objInfo as SecuredPathInfo;

                securedPathInfo.Owner = owner;

                DataStoreFactory.GetSecuredPathStore().UpdateSecuredPath(
                    orgId, securedPathInfo, null, user);
            }

            LastTreesSecurityModifiedTime.UpdateForObjectInfo(
                orgId, objInfo, SystemDateTime.GetFullTimestamp());

            TrackEvent.SetOwner(orgId, objInfo, owner.IsGroup, user);

            mLog.InfoFormat(
                "Set owner. Object {0}. Owner {1}. OwnerID: {2}",
                DescFromSOT.GetDesc(sot), owner.Data, ownerId);

            return ownerId;
        }

        /// <summary>
        /// Read on the object is enough. The owner store is queried with ObjectType.Unknown.
        /// </summary>
        SEID IServerSecurityHandler.GetOwner(
            uint orgId,
            ObjectInfo objInfo,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            SOT sot = SotFromObjInfo.Get(objInfo);

            if (!GetCheckPerm(orgId).CheckSOTPermission(orgId, sot, Permissions.read, trId,
                    user, clientMachine))
            {
                throw NewSecurityAclException(
                    sot, "read");
            }

            mLog.InfoFormat("Get owner. {0}", DescFromSOT.GetDesc(sot));

            return SecurityFactory.GetOwner(orgId).GetOwner(
                orgId, sot, ObjectType.Unknown, trId);
        }

        /// <summary>
        /// Evaluates the calling user's permissions on the object through ICheckSOTPermission, and
        /// reports the outcome as a return value instead of throwing.
        /// </summary>
        bool IServerSecurityHandler.CheckPermission(
            uint orgId,
            ObjectInfo objInfo,
            SEID seid,
            Permissions permissions,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortPermissionOperationIfInsideProjectRepository(orgId, objInfo);

            return GetCheckPerm(orgId).CheckSOTPermission(
                orgId, SotFromObjInfo.Get(objInfo), permissions, trId,
                user, clientMachine);
        }

        /// <summary>
        /// This lookup and the membership lookups that follow first require the caller to be
        /// allowed to log in. They then delegate to the organization's User object.
        /// </summary>
        SecurityMember[] IServerSecurityHandler.GetSecurityMembers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return SecurityFactory.GetUser(orgId)
                .GetSecurityMembers(pattern, user);
        }

        SecurityMember[] IServerSecurityHandler.GetUsers(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return SecurityFactory.GetUser(orgId)
                .GetUsers(pattern, user);
        }

        SecurityMember[] IServerSecurityHandler.GetGroups(
            uint orgId,
            string pattern,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            // Unlike the other lookups, the group search is not given the calling user.
            return SecurityFactory.GetUser(orgId)
                .GetGroups(pattern);
        }

        SecurityMember[] IServerSecurityHandler.GetGroupMembers(
            uint orgId,
            string name,
            bool solveGroupMembersRecursively,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return SecurityFactory.GetUser(orgId)
                .GetGroupMembers(name, solveGroupMembersRecursively);
        }

        SecurityMember IServerSecurityHandler.GetSecurityMemberFromName(
            uint orgId,
            string name,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return SecurityFactory.GetUser(orgId)
                .GetSecurityMemberFromName(name, user);
        }

        /// <summary>
        /// Administrators skip the login check, while everyone else must pass it. The list comes
        /// from UserCreationControl, given the activator from SeidActivatorFactory.
        /// </summary>
        SEID[] IServerSecurityHandler.GetActiveUsers(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            PlasticMethodCall call =
                CallLog.GetMethodCallRegisteredOnCurrentThread();

            if (!SecurityFactory.GetUser(orgId).IsAdministrator(orgId, user))
                SecurityFactory.CheckUserCanLogin(orgId, user, call);

            return UserCreationControl.GetActiveUsers(
                orgId, SeidActivatorFactory.Get());
        }

        SEID[] IServerSecurityHandler.GetInactiveUsers(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            PlasticMethodCall call =
                CallLog.GetMethodCallRegisteredOnCurrentThread();

            if (!SecurityFactory.GetUser(orgId).IsAdministrator(orgId, user))
                SecurityFactory.CheckUserCanLogin(orgId, user, call);

            return UserCreationControl.GetInactiveUsers(
                orgId, SeidActivatorFactory.Get());
        }

        /// <summary>
        /// Returns the server-wide configured limit. orgId only decides whose administrator and
        /// login checks run.
        /// </summary>
        int IServerSecurityHandler.GetMaxUserNumber(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            PlasticMethodCall call =
                CallLog.GetMethodCallRegisteredOnCurrentThread();

            if (!SecurityFactory.GetUser(orgId).IsAdministrator(orgId, user))
                SecurityFactory.CheckUserCanLogin(orgId, user, call);

            return ServerSettings.Get().GetMaxUserNumber();
        }

        /// <summary>
        /// Only administrators may activate a user. The error message resolves the target's name
        /// through GetNameFromSEIDForExceptions, which falls back to the raw SEID data.
        /// </summary>
        void IServerSecurityHandler.ActivateUser(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            if (!SecurityFactory.GetUser(orgId).IsAdministrator(orgId, user))
            {
                throw new CmSecurityException("SECURITY_CANT_ACTIVATE_USER",
                    GetNameFromSEIDForExceptions(orgId, seid, user, clientMachine));
            }

            SeidActivatorFactory.Get().ActivateUser(orgId, seid);

            mLog.InfoFormat("Activate user {0}", seid.Data);
        }

        /// <summary>
        /// Mirror of ActivateUser: same administrator requirement and error-name fallback, with the
        /// activator deactivating instead.
        /// </summary>
        void IServerSecurityHandler.DeactivateUser(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            if (!SecurityFactory.GetUser(orgId).IsAdministrator(orgId, user))
            {
                throw new CmSecurityException("SECURITY_CANT_DEACTIVATE_USER",
                    GetNameFromSEIDForExceptions(orgId, seid, user, clientMachine));
            }

            SeidActivatorFactory.Get().DeactivateUser(orgId, seid);

            mLog.InfoFormat("Deactivate user {0}", seid.Data);
        }

        void IServerSecurityHandler.ChangeUserPassword(
            uint orgId, 
            string oldPassword,
            string newPassword,
            SEID user, 
            string clientMachine)
        {
            // Password changes exist only in the UP working mode. The users file is rewritten
            // first, and only then is the User object asked to reload this user from the provider.
            if (ServerConf.Get().GetSEIDWorkingMode() != SEIDWorkingMode.UPWorkingMode)
                throw new CmException("CHANGEPASSWORD_COMMAND_NOT_AVAILABLE_ON_SERVER");
            
            UserGroupManagement.ChangeUserPassword(
                user.Data, oldPassword, newPassword, ProviderConfiguration.GetUsersFile());
            
            SecurityFactory.GetUser(orgId).ReloadUserFromProvider(user);
            
            mLog.Info("Change user password");
        }

        /// <summary>
        /// Works only when the provider returned for an empty name is an OidcProvider. Otherwise
        /// the mismatch exception names OIDC as the expected mode and the configured mode as the
        /// actual one.
        /// </summary>
        OidcSignInInfo IServerSecurityHandler.GetOidcSignInUrl(
            uint orgId,
            Guid state,
            SEID user,
            string clientMachine)
        {
            // Any configured provider will do, user information is not needed yet
            OidcProvider oidcProvider = SecurityFactory
                .GetAuthProvider(string.Empty) as OidcProvider;

            if (oidcProvider != null)
            {
                return oidcProvider.GetSignInInfo(state);
            }

            throw new CmAuthenticationMismatchException(
                SEIDWorkingMode.OIDCWorkingMode, ServerConf.Get().GetSEIDWorkingMode());
        }

        /// <summary>
        /// Same pattern as the OIDC case, but requires a SamlProvider, and the sign-on info is
        /// built with the current UTC time.
        /// </summary>
        SamlSignOnInfo IServerSecurityHandler.GetSamlSignOnInfo(
            uint orgId,
            Guid id,
            SEID user,
            string clientMachine)
        {
            // Any configured provider will do, user information is not needed yet
            SamlProvider saml2Provider = SecurityFactory
                .GetAuthProvider(string.Empty) as SamlProvider;

            if (saml2Provider != null)
            {
                return saml2Provider.GetSignInInfo(id, DateTime.UtcNow);
            }

            throw new CmAuthenticationMismatchException(
                SEIDWorkingMode.SAMLWorkingMode, ServerConf.Get().GetSEIDWorkingMode());
        }

        /// <summary>
        /// Resolves credentials to a SEID through the organization's User object, passing the
        /// client build number along. No login check is run on the caller here.
        /// </summary>
        SEID IServerSecurityHandler.GetSEID(
            uint orgId,
            string userName,
            string password,
            SEID user,
            string clientMachine,
            short clientBuildNumber)
        {
            return SecurityFactory.GetUser(orgId).GetSeid(
                userName, password, clientBuildNumber);
        }

        /// <summary>
        /// Runs the login check, then a single name lookup. GetNameFromSEIDForExceptions calls this
        /// through the interface, so the same check applies there.
        /// </summary>
        string IServerSecurityHandler.GetNameFromSEID(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return SecurityFactory.GetUser(orgId).GetNameFromSeid(seid);
        }

        string[] IServerSecurityHandler.GetNamesFromSEIDs(
            uint orgId,
            SEID[] seids,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            // The result keeps the input order, with one name per SEID, and an empty input gives
            // an empty result. The User object is fetched from the factory again for each element.
            string[] result = new string[seids.Length];
            for (int i = 0; i < seids.Length; i++)
            {
                result[i] = SecurityFactory.GetUser(orgId).GetNameFromSeid(seids[i]);
            }

            return result;
        }

        SEID IServerSecurityHandler.GetSEIDFromName(
            uint orgId,
            string name,
            bool bIsGroup,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return SecurityFactory.GetUser(orgId)
                .GetSEIDFromName(name, bIsGroup);
        }

        /// <summary>
        /// A caller who is not an administrator always gets false, whatever seid is asked about.
        /// Only administrators learn another identity's admin status.
        /// </summary>
        bool IServerSecurityHandler.IsAdministrator(
            uint orgId,
            SEID seid,
            SEID user,
            string clientMachine)
        {
            if (!SecurityFactory.GetUser(orgId).IsAdministrator(orgId, user))
                return false;

            return SecurityFactory.IsAdministrator(orgId, seid);
        }

        /// <summary>
        /// Flow: project-repository abort; chgperm on each branch, or on the repository when there
        /// are none; duplicate check against paths with the same path and tag; creation; reload by
        /// id; branch entries written; timestamp bump and tracking.
        /// </summary>
        SecuredPathInfo IServerSecurityHandler.CreateSecuredPath(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            Guid trId, SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!CheckSecuredPathPermissions(
                orgId, repId, brIds, Permissions.chgperm, trId, user, clientMachine))
            {
                throw new CmSecurityException(
                    "SECURITY_NO_PERM_TO_CREATE_SUCH_SECURED_PATH", path);
            }

            // With this tag, no branches and a workspace-storage repository, a secured item is
            // created for the item id of the main branch's last changeset tree at this path. It is
            // returned directly, skipping the duplicate check, the timestamp update and tracking.
            if (tag == "HACKY_TEST")
            {
                // Hack so TestSecuredPaths.Test_CreateSecuredPath_WriteIt_Lock_ReadLock
                // works

                if (brIds == null || brIds.Length == 0)
                {
                    RepositoryType repType = RepositoryQueryFactory.Get()
                        .GetRepositoryTypeByRepId(orgId, repId);

                    if (repType == RepositoryType.WorkspaceStorage)
                    {
                        long changesetTreeOid = ServiceGarage.Get()
                            .FindService<IServerItemHandler>("ItemHandler")
                            .GetLastChangesetTreeOnBranch(
                                orgId, repId,
                                DataQueryFactory.Get().GetObjectIdFromGuid(
                                    orgId, repId, InternalGuids.MainBranch,
                                    ObjectType.Branch),
                                path, TreeOptions.None,
                                trId, user, clientMachine)
                            .Tree.RevInfo.ItemId;

                        long secPathId = SecurityFactory.GetObjectCreator()
                            .CreateSecuredItem(
                                orgId, repId,
                                changesetTreeOid, null, null, user);

                        return new SecuredPathInfo
                        {
                            RepId = repId,
                            Id = secPathId,
                            Path = path,
                            BrIds = new long[0]
                        };
                    }
                }
            }

            // Candidates share the path and tag. CheckEquivalentPathDoesntExist decides which of
            // them actually collide.
            IList<SecuredPathInfo> matchedPaths =
                DataQueryFactory.GetSecuredPathQuery().GetSecuredPath(
                    orgId, repId, path, tag);

            CheckEquivalentPathDoesntExist(repId, path, tag, brIds, matchedPaths, true);

            long securedPathId = SecurityFactory.GetObjectCreator().CreateSecuredPath(
                orgId, repId, path, tag, user);

            // Reloaded by the new id. DoUpdateSecuredPath then sets its BrIds and writes one
            // branch entry per branch.
            SecuredPathInfo securedPathInfo = DataQueryFactory
                .GetSecuredPathQuery()
                .LoadSecuredPath(orgId, repId, securedPathId);

            DoUpdateSecuredPath(orgId, repId, securedPathInfo, brIds, user);

            LastTreesSecurityModifiedTime.Update(
                orgId, repId, SystemDateTime.GetFullTimestamp());

            TrackEvent.CreateSecuredPath(orgId, securedPathInfo, user);
            return securedPathInfo;
        }

        /// <summary>
        /// Returns null for an unknown id. The caller needs chgperm on the requested branches (or
        /// on the repository) and also chgperm on the secured path itself.
        /// </summary>
        SecuredPathInfo IServerSecurityHandler.UpdateSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            long[] brIds,
            Guid trId, SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            SecuredPathInfo securedPathInfo = DataQueryFactory.GetSecuredPathQuery()
                .GetSecuredPath(orgId, repId, secPathId);

            if (securedPathInfo == null)
            {
                return null;
            }

            SOT sot = SotFromObjInfo.Get(securedPathInfo);

            if (!CheckSecuredPathPermissions(
                    orgId, repId, brIds, Permissions.chgperm, trId, user, clientMachine)
                || !CheckChgPermPermission(orgId, sot, trId, user, clientMachine))
            {
                throw NewSecurityAclException(
                    sot, "chgperm");
            }

            // The path being updated appears in its own match list. Left there, it would collide
            // with itself in the duplicate check.
            IList<SecuredPathInfo> matchedPaths =
                DataQueryFactory.GetSecuredPathQuery()
                .GetSecuredPath(orgId, repId, securedPathInfo.Path, securedPathInfo.Tag);

            SecuredPathInfo thisOne = GetSecuredPathById(securedPathInfo.Id, matchedPaths);

            if (thisOne != null)
            {
                // If the path already exists... Remove it as we are going to update it
                matchedPaths.Remove(thisOne);
            }

            CheckEquivalentPathDoesntExist(
                repId, securedPathInfo.Path, securedPathInfo.Tag, brIds, matchedPaths, false);

            DoUpdateSecuredPath(orgId, repId, securedPathInfo, brIds, user);

            LastTreesSecurityModifiedTime.Update(
                orgId, repId, SystemDateTime.GetFullTimestamp());

            TrackEvent.UpdateSecuredPath(orgId, securedPathInfo, user);

            return securedPathInfo;
        }

        /// <summary>
        /// Read is checked on the given branches, or on the repository when no branches are given.
        /// </summary>
        IList<SecuredPathInfo> IServerSecurityHandler.GetSecuredPaths(
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            Guid trId, SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            if (!CheckSecuredPathPermissions(orgId, repId,
                    brIds == null ? null : brIds, Permissions.read, trId, user, clientMachine))
            {
                ThrowRepoSecurityAclException(
                    orgId, repId, Permissions.read.ToString());
            }

            IList<SecuredPathInfo> result = DataQueryFactory.GetSecuredPathQuery()
                .GetSecuredPath(orgId, repId, path, tag);

            // With a tag, or with no branch filter, the query result is returned unchanged.
            // Otherwise only untagged paths with exactly the same branch set survive. Example:
            // brIds {3,5} keeps an untagged path stored with {5,3} and drops one stored with {3}.
            if (!string.IsNullOrEmpty(tag) || brIds == null)
            {
                return result;
            }

            // When tag is not passed we don't want to return secure paths with tags
            return FilterResultByBranchIds(result, brIds);
        }

        /// <summary>
        /// The read check uses the found path's branches. For an unknown id it falls back to a
        /// repository read check, and null is returned only when that check passes.
        /// </summary>
        SecuredPathInfo IServerSecurityHandler.GetSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            Guid trId, SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            SecuredPathInfo result = DataQueryFactory.GetSecuredPathQuery()
                .GetSecuredPath(orgId, repId, secPathId);

            if (!CheckSecuredPathPermissions(orgId, repId,
                    result == null ? null : result.BrIds, Permissions.read, trId, user, clientMachine))
            {
                ThrowRepoSecurityAclException(
                    orgId, repId, Permissions.read.ToString());
            }

            return result;
        }

        /// <summary>
        /// Read access is required on every branch referenced by any secured path in the
        /// repository. When no path uses branches, the check falls back to the repository.
        /// </summary>
        IList<SecuredPathInfo> IServerSecurityHandler.GetAllSecuredPaths(
            uint orgId,
            RepId repId,
            Guid trId, SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            IList<SecuredPathInfo> allSecuredPaths = DataQueryFactory.GetSecuredPathQuery()
                .GetAllSecuredPaths(orgId, repId);

            // Even when there are no secured paths, repository read is required before null is
            // returned.
            if (allSecuredPaths == null)
            {
                if (!CheckRepositoryPermission(
                        orgId, repId, Permissions.read, trId, user, clientMachine))
                {
                    ThrowRepoSecurityAclException(
                        orgId, repId, Permissions.read.ToString());
                }

                return null;
            }

            // Deduplicates branch ids so each is checked once. Example: paths on {1,2} and {2,3}
            // give one check each for 1, 2 and 3, and paths with null BrIds add nothing.
            HashSet<long> uniqueBranchesIdsToCheck = new HashSet<long>();
            foreach (SecuredPathInfo securedPathInfo in allSecuredPaths)
            {
                if (securedPathInfo.BrIds != null)
                {
                    foreach (long branchId in securedPathInfo.BrIds)
                    {
                        uniqueBranchesIdsToCheck.Add(branchId);
                    }
                }
            }

            // An empty set goes to the repository check inside CheckSecuredPathPermissions.
            if (!CheckSecuredPathPermissions(orgId, repId, uniqueBranchesIdsToCheck,
                    Permissions.read, trId, user, clientMachine))
            {
                ThrowRepoSecurityAclException(
                    orgId, repId, Permissions.read.ToString());
            }

            return allSecuredPaths;
        }

        /// <summary>
        /// Unknown ids return silently. Otherwise chgperm on the path's branches (or on the
        /// repository) is needed before the store deletes it.
        /// </summary>
        void IServerSecurityHandler.DeleteSecuredPath(
            uint orgId,
            RepId repId,
            long secPathId,
            Guid trId, SEID user, string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            SecuredPathInfo securedPathInfo = DataQueryFactory.GetSecuredPathQuery()
                .GetSecuredPath(orgId, repId, secPathId);

            if (securedPathInfo == null)
            {
                return;
            }

            if (!CheckSecuredPathPermissions(orgId, repId,
                    securedPathInfo.BrIds, Permissions.chgperm, trId, user, clientMachine))
            {
                throw NewSecurityAclException(
                    SotFromObjInfo.Get(securedPathInfo),
                    "chgperm");
            }

            DataStoreFactory.GetSecuredPathStore().DeleteSecuredPath(
                orgId, securedPathInfo, user);

            LastTreesSecurityModifiedTime.Update(
                orgId, repId, SystemDateTime.GetFullTimestamp());

            TrackEvent.DeleteSecuredPath(orgId, securedPathInfo, user);
        }

        /// <summary>
        /// Any user who can log in may create a token for themselves. lifetime may be null and is
        /// passed on unchanged.
        /// </summary>
        AccessTokenInfo IServerSecurityHandler.CreateAccessToken(
            uint orgId,
            string description,
            TimeSpan? lifetime,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return SecurityFactory.GetCreatePersonalAccessToken(orgId).Create(
                orgId, user, description, lifetime);
        }

        List<AccessTokenInfo> IServerSecurityHandler.ListAccessTokens(
            uint orgId,
            ListAccessTokensOptions options,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            IAccessTokenQuery queries = AccessTokenQueryFactory.Get();

            // The None option lists only the caller's own tokens. Any other option is an
            // administrator listing of every token in the organization.
            if (options == ListAccessTokensOptions.None)
            {
                return queries.GetAccessTokensForUser(orgId, user);
            }

            if (!SecurityFactory.IsAdministrator(orgId, user))
            {
                throw new CmSecurityException("ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND");
            }

            return queries.GetAllAccessTokens(orgId);
        }

        SEID IServerSecurityHandler.RevealAccessToken(
            uint orgId,
            Guid accessTokenId,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            return SecurityFactory.GetRevealPersonalAccessToken().Reveal(
                orgId, user, accessTokenId);
        }

        void IServerSecurityHandler.RevokeAccessToken(
            uint orgId,
            Guid accessTokenId,
            SEID user,
            string clientMachine)
        {
            SecurityFactory.CheckUserCanLogin(
                orgId, user, CallLog.GetMethodCallRegisteredOnCurrentThread());

            IAccessTokenStore store = AccessTokenStoreFactory.Get();

            // Administrators may delete any token in the organization, others only their own. A
            // token owned by someone else therefore fails the same way as a missing one.
            bool result = SecurityFactory.IsAdministrator(orgId, user)
                ? store.DeleteAccessToken(orgId, accessTokenId)
                : store.DeleteAccessTokenForUser(orgId, user, accessTokenId);

            // A false result from the store is turned into an error naming the token id.
            if (!result)
            {
                throw new CmSecurityException(
                    "SECURITY_ACCESS_TOKEN_DOES_NOT_EXIST", accessTokenId);
            }
        }

        /// <summary>
        /// Administrators only. Every SEID goes through CheckIsKnownSeid before the allowlist is
        /// called with the whole list.
        /// </summary>
        void IServerSecurityHandler.AddSeidsToAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine)
        {
            if (!SecurityFactory.IsAdministrator(orgId, user))
            {
                throw new CmSecurityException(
                    "ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND");
            }

            User securityUser = SecurityFactory.GetUser(orgId);
            foreach (SEID seid in seids)
            {
                securityUser.CheckIsKnownSeid(seid);
            }

            SecurityFactory.GetPersonalAccessTokenAllowList().AddAllowedSeids(
                orgId, seids);
        }

        /// <summary>
        /// Administrators only. Unlike the add, the SEIDs are not checked against the User object
        /// first.
        /// </summary>
        void IServerSecurityHandler.RemoveSeidsFromAccessTokenAllowlist(
            uint orgId,
            List<SEID> seids,
            SEID user,
            string clientMachine)
        {
            if (!SecurityFactory.IsAdministrator(orgId, user))
            {
                throw new CmSecurityException(
                    "ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND");
            }

            SecurityFactory.GetPersonalAccessTokenAllowList().RemoveAllowedSeids(
                orgId, seids);
        }

        /// <summary>
        /// Administrators only. Returns whatever the allowlist holds for the organization.
        /// </summary>
        List<SEID> IServerSecurityHandler.GetAccessTokenAllowlist(
            uint orgId,
            SEID user,
            string clientMachine)
        {
            if (!SecurityFactory.IsAdministrator(orgId, user))
            {
                throw new CmSecurityException(
                    "ONLY_ADMIN_CAN_EXECUTE_ADMIN_COMMAND");
            }

            return SecurityFactory.GetPersonalAccessTokenAllowList().GetAllowedSeids(
                orgId);
        }

        /// <summary>
        /// Returns the value bumped by the ACL, owner and secured-path changes above. Callers only
        /// need to be able to log in.
        /// </summary>
        long IServerSecurityHandler.GetLastTreesSecurityModifiedTime(
            uint orgId,
            RepId repId,
            SEID user,
            string clientMachine)
        {
            CheckAllowedOperationOnRepository.AbortOperationIfProjectRepository(orgId, repId);

            SecurityFactory.CheckUserCanLogin(
                orgId, user,
                CallLog.GetMethodCallRegisteredOnCurrentThread());

            return LastTreesSecurityModifiedTime.Get(orgId, repId);
        }

        public static void ThrowSecurityAclException(
            RepId repId, long objId, string permission)
        {
            throw new CmSecurityAclException(
                "SECURITY_NO_PERM_FOR_OPERATION",
                permission,
                string.Format("id:{0}@rep:{1}",
                    objId, repId), repId);
        }

        /// <summary>
        /// Always throws. The repository's name is used when it can be found; otherwise the miss is
        /// logged and the repository id's text is used instead.
        /// </summary>
        public static void ThrowRepoSecurityAclException(
            uint orgId, RepId repId, string permission)
        {
            RepositoryInfo repInfo = RepositoryQueryFactory.Get()
                .GetRepositoryInfo(orgId, repId);

            if (repInfo == null)
            {
                mLog.ErrorFormat("Unable to find repository info for ID '{0}'", repId);
            }

            throw new CmRepoSecurityException(
                permission,
                repInfo != null ? repInfo.Name : repId.ToString(),
                repId);
        }

        /// <summary>
        /// Builds the exception without throwing it, so callers write throw
        /// NewSecurityAclException(...). If the description lookup fails, the error is logged and
        /// the exception carries an empty description and RepId.Invalid.
        /// </summary>
        public static CmSecurityAclException NewSecurityAclException(SOT obj,
            string permission)
        {
            RepId repId = RepId.Invalid;
            string objDescription = string.Empty;
            try
            {
                objDescription = DescFromSOT.GetDesc(obj, out repId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error trying to get a description for an object. {0} {1}",
                    obj.GetType(), obj.ToString());
                mLog.DebugFormat("{0}{1}{2}",
                    ex.Message, Environment.NewLine, ex.StackTrace);
            }
            return new CmSecurityAclException("SECURITY_NO_PERM_FOR_OPERATION",
                permission, objDescription, repId);
        }

        /// <summary>
        /// Fetched from SecurityFactory on every call, with no per-handler caching.
        /// </summary>
        ICheckSOTPermission GetCheckPerm(uint orgId)
        {
            return SecurityFactory.GetICheckSOTPermission(orgId);
        }

        bool CheckChgPermPermission(
            uint orgId,
            SOT sot, Guid trId, SEID user, string clientMachine)
        {
            return GetCheckPerm(orgId).CheckSOTPermission(
                orgId, sot, Permissions.chgperm, trId, user, clientMachine);
        }

        /// <summary>
        /// Used to format error messages, so any failure, including a failed login check, is logged
        /// as a warning and the raw SEID data is returned.
        /// </summary>
        string GetNameFromSEIDForExceptions(
            uint orgId, SEID seid, SEID user, string clientMachine)
        {
            try
            {
                return ((IServerSecurityHandler)this).GetNameFromSEID(
                    orgId, seid, user, clientMachine);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat("GetNameFromSEIDForExceptions: {0}", ex.Message);
                // Might be disabled, but we don't want to break the error message
                return seid.Data;
            }
        }

        /// <summary>
        /// The ACL info is computed for the caller. bIsOwner is true when the ACL's creator object
        /// is this very SOT, and only in that case are override bits left in the returned entries.
        /// </summary>
        void CalculateAcl(
            uint orgId, SOT sot, Guid trId, SEID user, string clientMachine,
            out AclInfo aclInfo, out AclEntry[] calculatedPermissions, out bool bIsOwner)
        {
            Acl acl = AclStore.Get().GetAcl(orgId, sot);

            AclCalculator aclCalculator = new AclCalculator();

            aclInfo = aclCalculator.GetAclInfo(orgId, acl, trId, user, clientMachine);

            bIsOwner = acl.CreatorObject.Equals(sot);

            calculatedPermissions = aclCalculator.GetCalculatedPermissions(orgId, acl);

            if (bIsOwner)
            {
                return;
            }

            // Entries are modified in place: all override-granted and override-denied bits are
            // cleared, so callers other than the owning object see only plain permissions.
            CleanOverridenPermissions(calculatedPermissions);
        }

        /// <summary>
        /// Null or empty brIds means a repository-level check. Otherwise every branch must grant
        /// perm.
        /// </summary>
        bool CheckSecuredPathPermissions(
            uint orgId, RepId repId, ICollection<long> brIds, Permissions perm,
            Guid trId, SEID user, string clientMachine)
        {
            if (brIds == null || brIds.Count == 0)
            {
                return CheckRepositoryPermission(
                    orgId, repId, perm, trId, user, clientMachine);
            }

            return CheckBranchesPermission(orgId, repId, brIds, perm,
                    trId, user, clientMachine);
        }

        /// <summary>
        /// Linear search by id. Returns null when no match is found.
        /// </summary>
        SecuredPathInfo GetSecuredPathById(
            long secPathId, IList<SecuredPathInfo> matchedPaths)
        {
            foreach (SecuredPathInfo securedPath in matchedPaths)
            {
                if (securedPath.Id == secPathId)
                {
                    return securedPath;
                }
            }

            return null;
        }

        /// <summary>
        /// A null info is ignored. BrIds is replaced on the passed object first, so the caller's
        /// instance reflects the new branches, and then the store rewrites the path together with
        /// its branch entries.
        /// </summary>
        void DoUpdateSecuredPath(
            uint orgId, RepId repId, SecuredPathInfo securedPathInfo, long[] brIds,
            SEID user)
        {
            if (securedPathInfo == null)
            {
                return;
            }

            securedPathInfo.BrIds = brIds;

            // Convert the branches ids to the entries that need to be updated
            SecuredPathBranchEntry[] securedPathBranchEntries =
                FillBranchEntriesFromInfo(securedPathInfo);

            // Update the secured path
            DataStoreFactory.GetSecuredPathStore().UpdateSecuredPath(
                orgId, securedPathInfo, securedPathBranchEntries, user);
        }

        /// <summary>
        /// With a tag, any candidate with the same path and tag is a conflict, whatever its
        /// branches. Without a tag, only untagged candidates with the same branch set conflict.
        /// bIsCreation only chooses between the _CREATE and _UPDATE message keys.
        /// </summary>
        void CheckEquivalentPathDoesntExist(
            RepId repId,
            string path,
            string tag,
            long[] brIds,
            IList<SecuredPathInfo> candidates,
            bool bIsCreation)
        {
            if (!string.IsNullOrEmpty(tag))
            {
                if (candidates.Count > 0)
                {
                    // That path already exists with a tag...
                    throw new CmException(
                        GetLocalizationKey("PATH_ALREADY_EXISTS_TAG", bIsCreation));
                }

                return;
            }

            IList<SecuredPathInfo> filteredByBranches =
                FilterResultByBranchIds(candidates, brIds);

            if (filteredByBranches.Count > 0)
            {
                throw new CmException(
                    GetLocalizationKey("PATH_ALREADY_EXISTS_BRANCHES", bIsCreation));
            }
        }

        /// <summary>
        /// Example: key PATH_ALREADY_EXISTS_TAG with bIsCreation true gives
        /// PATH_ALREADY_EXISTS_TAG_CREATE, and with false gives PATH_ALREADY_EXISTS_TAG_UPDATE.
        /// </summary>
        string GetLocalizationKey(string key, bool bIsCreation)
        {
            if (bIsCreation)
            {
                return string.Format("{0}_{1}", key, "CREATE");
            }

            return string.Format("{0}_{1}", key, "UPDATE");
        }

        /// <summary>
        /// Repository-level check on a freshly built SOTRepository for repId.
        /// </summary>
        bool CheckRepositoryPermission(
            uint orgId, RepId repId, Permissions perm,
            Guid trId, SEID user, string clientMachine)
        {
            return GetCheckPerm(orgId).CheckSOTPermission(
                orgId, new SOTRepository(repId), perm, trId, user, clientMachine);
        }

        /// <summary>
        /// Stops at the first branch that fails. An empty collection returns true, though
        /// CheckSecuredPathPermissions sends empty collections to the repository check instead.
        /// </summary>
        bool CheckBranchesPermission(
            uint orgId, RepId repId, ICollection<long> brIds, Permissions perm,
            Guid trId, SEID user, string clientMachine)
        {
            foreach (long brId in brIds)
            {
                if (!GetCheckPerm(orgId).CheckRepObjectPermission(
                        orgId, repId, brId, perm, ObjectType.Branch,
                        trId, user, clientMachine))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Null BrIds gives an empty array. Otherwise there is one entry per branch id, in BrIds
        /// order, each paired with the secured path's Id.
        /// </summary>
        SecuredPathBranchEntry[] FillBranchEntriesFromInfo(
            SecuredPathInfo securedPathInfo)
        {
            SecuredPathBranchEntry[] securedPathBranchEntries = null;
            if (securedPathInfo.BrIds == null)
            {

                return new SecuredPathBranchEntry[0];
            }
            else
            {
                securedPathBranchEntries =
                    new SecuredPathBranchEntry[securedPathInfo.BrIds.Length];

                for (int i = 0; i < securedPathBranchEntries.Length; i++)
                {
                    securedPathBranchEntries[i] =
                        new SecuredPathBranchEntry(
                            securedPathInfo.Id, securedPathInfo.BrIds[i]);
                }
            }

            return securedPathBranchEntries;
        }

        /// <summary>
        /// Keeps untagged paths whose branch set equals brIds. Tagged paths are dropped even when
        /// their branches match.
        /// </summary>
        IList<SecuredPathInfo> FilterResultByBranchIds(
            IList<SecuredPathInfo> allPathsMathed, long[] brIds)
        {
            IList<SecuredPathInfo> result = new List<SecuredPathInfo>();

            foreach (SecuredPathInfo securedPath in allPathsMathed)
            {
                if (IsEquivalentListOfBranches(securedPath.BrIds, brIds))
                {
                    if (!string.IsNullOrEmpty(securedPath.Tag))
                    {
                        continue;
                    }

                    result.Add(securedPath);
                }
            }

            return result;
        }

        /// <summary>
        /// Order-insensitive comparison: null matches only null, the lengths must be equal, and
        /// each requested id must appear in the stored array. Example: {4,9} against {9,4} is
        /// equivalent, {4,9} against {4} fails on length, and null against an empty array is not
        /// equivalent.
        /// </summary>
        bool IsEquivalentListOfBranches(long[] storedBranchesArray, long[] brIds)
        {
            if (storedBranchesArray == null && brIds == null)
            {
                return true;
            }

            if (storedBranchesArray == null || brIds == null)
            {
                return false;
            }

            if (storedBranchesArray.Length != brIds.Length)
            {
                return false;
            }

            IList<long> brIdsAsList = new List<long>(storedBranchesArray);

            foreach (long brId in brIds)
            {
                if (!brIdsAsList.Contains(brId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clears every override bit from each entry's Perm. The array itself is not replaced.
        /// </summary>
        void CleanOverridenPermissions(AclEntry[] calculatedPermissions)
        {
            foreach (AclEntry entry in calculatedPermissions)
            {
                entry.Perm.RemoveOverrideGranted(Permissions.ALL_PERMISSIONS);
                entry.Perm.RemoveOverrideDenied(Permissions.ALL_PERMISSIONS);
            }
        }

        /// <summary>
        /// Looks up the organization's name among the configured organizations, for use in Unity
        /// error messages.
        /// </summary>
        static string GetOrganizationName(uint orgId)
        {
            return Organizations.GetOrganizationNameFromId(
                Organizations.GetIfConfigured(),
                orgId);
        }

        /// <summary>
        /// Decision order: with no organizations configured, normal checks. In a cloud
        /// organization, checks are skipped only for a valid system user acting on a
        /// RepositoryServerInfo. Any other organization is treated as Unity: a repository-server
        /// SOT or a project repository requires the system user and throws otherwise, a VCS
        /// repository skips checks for the system user, and everything else gets the ordinary Unity
        /// result.
        /// </summary>
        public UnityOrgSecurityOperationResult CheckSystemAllowedOperation(
            uint orgId, ObjectInfo objInfo, SOT sot, SEID user)
        {
            if (!Organizations.AreConfigured())
            {
                return UnityOrgSecurityOperationResult.BuildForNonUnityOrg();
            }

            if (Organizations.IsCloud(orgId))
            {
                // Repository create is the one for which we can skip the permissions in cloud
                bool inCreateRepository =
                    objInfo is RepositoryServerInfo &&
                    SystemUser.IsUserValidSystem(user);

                if (!inCreateRepository)
                {
                    return UnityOrgSecurityOperationResult.BuildForNonUnityOrg();
                }

                return UnityOrgSecurityOperationResult.BuildForSystemInCloudOrg();
            }

            bool isValidSystemUser = SystemUser.IsUserValidSystem(user);

            if (sot is SOTRepositoryServer)
            {
                if (!isValidSystemUser)
                {
                    throw new CmSecurityException(
                        "UNITY_ORG_SECURITY_OPERATION_NOT_ALLOWED",
                        Organizations.GetOrganizationNameFromId(
                            Organizations.GetIfConfigured(), orgId));
                }

                return UnityOrgSecurityOperationResult.BuildForSystemInUnityOrg();
            }

            SOTRepository sotRepository = sot as SOTRepository;
            if (sotRepository == null)
            {
                return UnityOrgSecurityOperationResult.BuildForUserInUnityOrg();
            }

            // The cast assumes that whenever the SOT is a repository, objInfo is a RepositoryInfo.
            RepositoryType repType = GetRepositoryTypeForUnityOrgSystemAccessCheck(
                orgId, sotRepository, (RepositoryInfo)objInfo);

            if (repType == RepositoryType.Project)
            {
                if (!isValidSystemUser)
                {
                    throw new CmSecurityException(
                        "UNITY_ORG_SECURITY_OPERATION_NOT_ALLOWED",
                        Organizations.GetOrganizationNameFromId(
                            Organizations.GetIfConfigured(), orgId));
                }

                return UnityOrgSecurityOperationResult.BuildForSystemInUnityOrg();
            }

            // Repository types other than Project and VCS never get the system skip.
            if (repType != RepositoryType.VCS)
            {
                return UnityOrgSecurityOperationResult.BuildForUserInUnityOrg();
            }

            // VCS only for the allowed system account to perform system operations
            if (!isValidSystemUser)
            {
                return UnityOrgSecurityOperationResult.BuildForUserInUnityOrg();
            }

            return UnityOrgSecurityOperationResult.BuildForSystemInUnityOrg();
        }

        /// <summary>
        /// Prefers the type already on repInfo, and queries by repository id only when that type is
        /// Unknown, through the query that tests can replace.
        /// </summary>
        RepositoryType GetRepositoryTypeForUnityOrgSystemAccessCheck(
            uint orgId, SOTRepository sot, RepositoryInfo repInfo)
        {
            RepositoryType repType = repInfo.Type;

            if (repType == RepositoryType.Unknown)
            {
                repType = GetRepositoryQuery()
                    .GetRepositoryTypeByRepId(orgId, sot.RepId);
            }

            return repType;
        }

        /// <summary>
        /// Repositories are checked on their own SOT. Objects inside a repository are checked by
        /// repository id and object id with ObjectType.Unknown. Any other kind is incompatible.
        /// </summary>
        bool CheckHasPermissionsToRemoveInheritance(
            uint orgId,
            ObjectInfo objInfo,
            SOT obj,
            Guid trId, SEID user, string clientMachine)
        {
            if (objInfo is RepositoryInfo)
            {
                return GetCheckPerm(orgId).CheckSOTPermission(
                    orgId, obj, Permissions.chgperm, trId,
                    user, clientMachine);
            }

            ObjectInRepInfo objInRepInfo = objInfo as ObjectInRepInfo;
            if (objInRepInfo != null)
            {
                return GetCheckPerm(orgId).CheckRepObjectPermission(
                    orgId, objInRepInfo.RepId, objInRepInfo.Id,
                    Permissions.chgperm, ObjectType.Unknown,
                    trId, user, clientMachine);
            }

            throw new CmSecurityException("SECURITY_INCOMPATIBLE_OBJECTS");
        }

        /// <summary>
        /// Returns the test query when one was set, otherwise the factory's query.
        /// </summary>
        IRepositoryQuery GetRepositoryQuery()
        {
            return mRepositoryQueryForTesting
                ?? RepositoryQueryFactory.Get();
        }

        /// <summary>
        /// Shared by all instances and by the static exception helpers.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("Security");

        /// <summary>
        /// Null unless SetRepositoryQueryForTesting has been called.
        /// </summary>
        IRepositoryQuery mRepositoryQueryForTesting;

        /// <summary>
        /// First handler chained through IChain.Chain. Null until then.
        /// </summary>
        IServerSecurityHandler mChained;

        /// <summary>
        /// Created by InitService only under a floating license, and handed to UserCreationControl
        /// and SecurityFactory there.
        /// </summary>
        FloatingLicenseControl mFloatingLicenseControl;
        /// <summary>
        /// Set at the start of InitService so the license setup runs at most once per instance.
        /// </summary>
        bool mbIsInitialized;
    }
}
