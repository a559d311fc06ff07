/*
 * Resolves a permissions request to a secured object and reads or writes that object's ACL through
 * the security handler service. The object can be the repository server, a repository, a label, a
 * branch, an attribute or a secured path. Every handler call runs inside
 * AuthenticatedCall.RunForOrganization with the caller's SEID. Reads turn Permission masks into
 * arrays of flag names, adding what parent ACLs pass down; writes parse such name arrays back into
 * masks. UpdatePermissions and ReplacePermissions both go through the out-parameter SetPermissions
 * overload, and ReplacePermissions then prunes the entries the request left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using SecurityManager;
using WebAdmin.WebApi.Models;
using PlasticPipe.Server;
using static WebAdmin.WebApi.Controllers.Queries.RepositoriesQuery;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using SecurityManager.CheckPerm;
using Codice.Utils;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class PermissionsQuery : IPermissionsQuery
    {
        /// <summary>
        /// Writes one ACL entry for targetSeid on an object the caller has already resolved,
        /// passing the four masks through unchanged. The organization id and machine name are read
        /// outside the authenticated call, and the write uses the implicit transaction.
        /// </summary>
        public void SetPermissions(
            string organization,
            ObjectInfo objectInfo,
            SEID targetSeid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                GetSecurityHandler().SetPermissions(
                    orgId,
                    objectInfo,
                    targetSeid,
                    granted,
                    denied,
                    overrideGranted,
                    overrideDenied,
                    trId,
                    seid,
                    clientMachine);
            });
        }

        /// <summary>
        /// Without targetSeid, returns one model per entry that CalculateAcl reports for the
        /// object. With targetSeid, returns a one-element array holding that SEID's computed
        /// permission, read straight from the stored ACL.
        /// </summary>
        public PermissionsModel[] GetPermissions(
            string organization,
            PermissionsRequest request,
            SEID seid,
            PlasticMethodCall methodCall,
            SEID? targetSeid = null)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            // GetObjectInfo returns null for an unknown repository name and passes on whatever the
            // label, branch and attribute finders return, so both cases end in this
            // ArgumentException.
            ObjectInfo objectInfo = GetObjectInfo(organization, request, seid, methodCall);

            if (objectInfo == null)
            {
                throw new ArgumentException("Object could not be found");
            }

            if (targetSeid == null)
            {
                return AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                {
                    // The AclInfo from CalculateAcl is kept so that BuildPermissionSet can fill
                    // the inherited columns; the third out value is not used here.
                    GetSecurityHandler().CalculateAcl(
                        orgId, objectInfo, trId, seid,
                        clientMachine, out AclInfo listAclInfo, out AclEntry[] aclEntries, out _);

                    return aclEntries
                        .Select(entry => BuildPermissionSet(entry.Perm, entry.Seid.Data, entry.Seid.IsGroup, listAclInfo))
                        .ToArray();
                });
            }

            // This branch skips CalculateAcl and reads the ACL through AclRetriever, so it makes
            // its own read-permission check first and throws a security ACL exception when the
            // caller lacks read.
            var (permission, aclInfo) = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                SOT sot = SotFromObjInfo.Get(objectInfo);

                ICheckSOTPermission checkSot = SecurityFactory.GetICheckSOTPermission(orgId);

                if (!checkSot.CheckSOTPermission(
                        orgId, sot, Permissions.read, trId,
                        seid, clientMachine))
                {
                    throw SecurityHandler.NewSecurityAclException(sot, Permissions.read.ToString());
                }

                Acl acl = AclRetriever.Default.GetAcl(orgId, sot);
                PermissionCalculator permissionCalculator = new PermissionCalculator(null);

                AclInfo aclInfo = permissionCalculator.BuildAclInfo(orgId, acl);

                // The permission is computed for a set holding only targetSeid. The AclInfo is
                // returned with it so that inheritance is matched against the same ACL snapshot.
                return (PermissionCalculator.GetPermission(aclInfo, new HashSet<SEID> { targetSeid }), aclInfo);
            });

            // targetSeid is non-null here, and its Data string is the name that
            // CalculateInheritance compares against entries in parent ACLs.
            return
            [
                BuildPermissionSet(permission, targetSeid.Data, targetSeid.IsGroup, aclInfo)
            ];
        }

        /// <summary>
        /// Adds or overwrites only the entries named in the request and leaves every other entry of
        /// the object as it is. Names that do not resolve to a SEID are skipped without error,
        /// because the outputs are discarded.
        /// </summary>
        public void UpdatePermissions(
            string organization,
            PermissionsRequest request,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            SetPermissions(
                organization,
                request,
                seid,
                methodCall,
                out _,
                out _,
                out _);
        }

        /// <summary>
        /// Works in two passes: it first resolves every request name to a SEID, and only then
        /// writes any entries, so a lookup failure comes before any change. Unresolved names go to
        /// invalidSEIDs. Two request entries that resolve to the same SEID make Dictionary.Add
        /// throw during the first pass.
        /// </summary>
        public void SetPermissions(
            string organization,
            PermissionsRequest request,
            SEID seid,
            PlasticMethodCall methodCall,
            out ObjectInfo objectInfo,
            out Dictionary<SEID, PermissionsModel> permissionsModels,
            out HashSet<string> invalidSEIDs)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            objectInfo = GetObjectInfo(organization, request, seid, methodCall);

            if (objectInfo == null)
            {
                throw new ArgumentException("Object could not be found");
            }

            permissionsModels = new Dictionary<SEID, PermissionsModel>();
            invalidSEIDs = new HashSet<string>();
            foreach (PermissionsModel permission in request.Permissions)
            {
                // A missing IsGroup becomes false, so the name is looked up as a user.
                SEID permissionSeid = AuthenticatedCall.RunForOrganization(organization, seid, methodCall,
                   () => GetSecurityHandler().GetSEIDFromName(orgId, permission.Name, permission.IsGroup.GetValueOrDefault(), seid, clientMachine));

                if (permissionSeid == null)
                {
                    invalidSEIDs.Add(permission.Name);
                    continue;
                }

                permissionsModels.Add(permissionSeid, permission);
            }

            foreach ((SEID permissionSeid, PermissionsModel permission) in permissionsModels)
            {
                // objectInfo is an out parameter, and C# lambdas cannot capture out parameters, so
                // it is copied to a local first.
                ObjectInfo info = objectInfo;
                AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                {
                    // A null or empty name array in any of the four fields is sent as
                    // NO_PERMISSIONS for that mask.
                    GetSecurityHandler().SetPermissions(
                        orgId,
                        info,
                        permissionSeid,
                        GetPermissionValue(permission.Granted),
                        GetPermissionValue(permission.Denied),
                        GetPermissionValue(permission.OverrideGranted),
                        GetPermissionValue(permission.OverrideDenied),
                        trId,
                        seid,
                        clientMachine);
                });
            }
        }

        /// <summary>
        /// Makes the object's direct entries follow the request. It first applies every entry in
        /// the request, then recomputes the ACL and removes entries for SEIDs the request did not
        /// mention. Those entries are removed only when no parent ACL grants or denies anything to
        /// the same name.
        /// </summary>
        public void ReplacePermissions(
            string organization,
            PermissionsRequest request,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            SetPermissions(
                organization,
                request,
                seid,
                methodCall,
                out ObjectInfo objectInfo,
                out Dictionary<SEID, PermissionsModel> permissionsModels,
                out HashSet<string> invalidSEIDs);

            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            AclInfo aclInfo = null;
            // aclInfo is filled inside the lambda through the captured local, and the loop below
            // reads it after the call returns.
            AclEntry[] entries = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                GetSecurityHandler().CalculateAcl(
                    orgId, objectInfo, trId, seid,
                    clientMachine, out aclInfo, out AclEntry[] aclEntries, out _);

                return aclEntries;
            });

            foreach (AclEntry aclEntry in entries)
            {
                // invalidSEIDs holds names, not SEIDs, so it is compared with Seid.Data. For
                // example, if the request listed a name that failed to resolve, an existing entry
                // whose Data equals that name is kept rather than removed.
                if (permissionsModels.ContainsKey(aclEntry.Seid) || invalidSEIDs.Contains(aclEntry.Seid.Data))
                {
                    continue;
                }

                Permissions parentGranted = Permissions.NO_PERMISSIONS;
                Permissions parentDenied = Permissions.NO_PERMISSIONS;
                // When aclInfo is null, both inherited masks stay NO_PERMISSIONS, so the entry
                // falls through to removal.
                if (aclInfo != null)
                {
                    CalculateInheritance(aclEntry.Seid.Data, aclInfo, ref parentGranted, ref parentDenied);
                }

                // An entry that still has any inherited grant or deny is left in place, even
                // though the request did not list it.
                if (parentDenied == Permissions.NO_PERMISSIONS && parentGranted == Permissions.NO_PERMISSIONS)
                {
                    AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
                    {
                        GetSecurityHandler().RemovePermissions(
                            orgId,
                            objectInfo,
                            aclEntry.Seid,
                            trId,
                            seid,
                            clientMachine);
                    });
                }
            }
        }

        /// <summary>
        /// Checks a single named permission for the user on the repository server object. The same
        /// SEID is both the subject checked and the caller. An unparseable name and a missing
        /// permission raise the same security ACL exception.
        /// </summary>
        public void CheckPermissions(string orgName, string permissionName, SEID user, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), orgName);

            Guid trId = Constants.IMPLICIT_TRANSACTION;

            string clientMachine = CmEnvironment.MachineName;

            // Enum.TryParse is case-sensitive here, so the name must match a Permissions member
            // exactly. It also accepts numeric strings and comma-separated member lists.
            bool success = Enum.TryParse(permissionName, out Permissions permissions);

            if (!success)
            {
                throw SecurityHandler.NewSecurityAclException(new SOTRepositoryServer(), permissionName);
            }

            bool hasPermission = AuthenticatedCall.RunForOrganization(orgName, user, methodCall, () =>
            {
                return GetSecurityHandler().CheckPermission(
                    orgId, new RepositoryServerInfo(), user, permissions, trId, user,
                    clientMachine);
            });

            if (!hasPermission)
            {
                throw SecurityHandler.NewSecurityAclException(new SOTRepositoryServer(), permissionName);
            }
        }

        /// <summary>
        /// Picks the target object from the request by a fixed precedence. With no repository name,
        /// the target is the repository server. Otherwise the first field present wins, in this
        /// order: label name, label id, branch name, branch id, attribute name, attribute id, then
        /// path. With none of these, the target is the repository itself. For example, a request
        /// with both BranchName and Path resolves to the branch, and the path is ignored.
        /// </summary>
        private ObjectInfo GetObjectInfo(
            string organization,
            PermissionsRequest request,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            if (string.IsNullOrEmpty(request.RepositoryName))
            {
                return AuthenticatedCall.RunForOrganization(organization, user, methodCall, () =>
                {
                    return GetRepositoryHandler().GetRepositoryServerInfo(orgId, user, clientMachine);
                });
            }

            // Get repository (Assume this method never throws an exception when repo doesn't exist)
            RepositoryInfo repositoryInfo = GetRepositoryInfoByName(organization,
                request.RepositoryName, user, methodCall);

            if (repositoryInfo == null)
            {
                return null;
            }

            if (request.LabelName != null)
            {
                return ObjectFinder.FindLabel(
                    organization, repositoryInfo.Id, request.LabelName, user, methodCall);
            }

            if (request.LabelId.HasValue)
            {
                return ObjectFinder.FindLabelById(
                    organization, repositoryInfo.Id, request.LabelId.Value, user, methodCall);
            }

            if (request.BranchName != null)
            {
                return ObjectFinder.FindBranch(
                    organization, repositoryInfo.Id, request.BranchName, user, methodCall);
            }

            if (request.BranchId.HasValue)
            {
                return ObjectFinder.FindBranch(
                    organization, repositoryInfo.Id, request.BranchId.Value, user, methodCall);
            }

            if (request.AttributeName != null)
            {
                return AttributesControl.GetAttribute(organization, repositoryInfo.Id,
                    request.AttributeName, user, methodCall);
            }

            if (request.AttributeId.HasValue)
            {
                return AttributesControl.GetAttributeById(organization, repositoryInfo.Id,
                    request.AttributeId.Value, user, methodCall);
            }

            if (request.Path != null)
            {
                long[] branchIds = request.BranchIds;
                // A non-empty BranchNames replaces BranchIds entirely. Any name that does not
                // resolve throws "Branch not found" before the secured path is looked up.
                if (request.BranchNames is { Length: > 0 })
                {
                    branchIds = request.BranchNames
                        .Select(branchName =>
                            ObjectFinder.FindBranch(organization, repositoryInfo.Id, branchName, user, methodCall))
                        .Select(info =>
                        {
                            if (info == null)
                            {
                                throw new ArgumentException("Branch not found");
                            }

                            return info.BranchId;
                        })
                        .ToArray();
                }

                SecuredPathInfo securedPath = GetSecuredPath(organization, orgId, repositoryInfo.Id,
                    request.Path, request.Tag, branchIds, trId, user, clientMachine, methodCall);

                // When no secured path matches, one is created. Because GetPermissions resolves
                // objects through this method, a read request for a new path also creates it.
                if (securedPath == null)
                {
                    securedPath = AuthenticatedCall.RunForOrganization(organization, user, methodCall, () =>
                    {
                        return GetSecurityHandler().CreateSecuredPath(
                            orgId,
                            repositoryInfo.Id,
                            request.Path,
                            request.Tag,
                            branchIds,
                            trId,
                            user,
                            clientMachine);
                    });
                }

                return securedPath;
            }

            return repositoryInfo;
        }

        /// <summary>
        /// Returns the only secured path matching path, tag and branches, returns null when nothing
        /// matches, and throws CmException with PATH_SPEC_MULTIPLE_MATCHES when more than one
        /// matches.
        /// </summary>
        private static SecuredPathInfo GetSecuredPath(
            string organization,
            uint orgId,
            RepId repId,
            string path,
            string tag,
            long[] branches,
            Guid trId,
            SEID seid,
            string clientMachine,
            PlasticMethodCall methodCall)
        {
            IList<SecuredPathInfo> list = AuthenticatedCall.RunForOrganization(organization, seid, methodCall, () =>
            {
                return GetSecurityHandler().GetSecuredPaths(
                    orgId, repId, path, tag, branches, trId, seid, clientMachine);
            });

            if (list.Count > 1)
            {
                throw new CmException("PATH_SPEC_MULTIPLE_MATCHES", path);
            }

            if (list.Count == 0)
            {
                return null;
            }

            return list[0];
        }

        /// <summary>
        /// Combines the entry's direct masks with the masks that parent ACLs hold for the same
        /// name, and converts each mask into an array of names.
        /// </summary>
        private static PermissionsModel BuildPermissionSet(Permission permission, string name, bool isGroup, AclInfo aclInfo)
        {
            // Calculate inheritance from the AclInfo
            Permissions inheritanceGranted = Permissions.NO_PERMISSIONS;
            Permissions inheritanceDenied = Permissions.NO_PERMISSIONS;
            CalculateInheritance(name, aclInfo, ref inheritanceGranted, ref inheritanceDenied);

            return new PermissionsModel
            {
                Name = name,
                IsGroup = isGroup,
                Denied = GetPermissionNames(permission.Denied),
                Granted = GetPermissionNames(permission.Granted),
                OverrideDenied = GetPermissionNames(permission.OverrideDenied),
                OverrideGranted = GetPermissionNames(permission.OverrideGranted),
                InheritanceGranted = GetPermissionNames(inheritanceGranted),
                InheritanceDenied = GetPermissionNames(inheritanceDenied)
            };
        }

        /// <summary>
        /// Walks the Inheritance chain depth first, recursing into each inherited ACL's own
        /// parents. It ORs into the ref masks every flag that an entry with a matching name grants
        /// or denies. The entries of parentAclInfo itself are not scanned, only those of its
        /// ancestors. Matching is by Seid.Data alone, so a user entry and a group entry with the
        /// same name both contribute.
        /// </summary>
        private static void CalculateInheritance(string name, AclInfo parentAclInfo, ref Permissions inheritanceGranted, ref Permissions inheritanceDenied)
        {
            AclInfo[] inheritance = parentAclInfo.Inheritance;
            if (inheritance == null || inheritance.Length == 0)
            {
                return;
            }

            foreach (AclInfo inheritedAcl in inheritance)
            {
                foreach (AclEntry aclEntry in inheritedAcl.Entries)
                {
                    if (aclEntry.Seid.Data != name)
                    {
                        continue;
                    }

                    // Each defined enum value is tested on its own, so an entry granting several
                    // flags adds all of them to the mask.
                    foreach (Permissions permissionKey in Enum.GetValues(typeof(Permissions)))
                    {
                        if (aclEntry.Perm.AreGranted(permissionKey))
                        {
                            inheritanceGranted |= permissionKey;
                        }

                        if (aclEntry.Perm.AreDenied(permissionKey))
                        {
                            inheritanceDenied |= permissionKey;
                        }
                    }
                }

                CalculateInheritance(name, inheritedAcl, ref inheritanceGranted, ref inheritanceDenied);
            }
        }

        /// <summary>
        /// ALL_PERMISSIONS becomes the single name "all" and NO_PERMISSIONS becomes its own member
        /// name. Any other mask becomes the names of every member whose bits are all set in it.
        /// NO_PERMISSIONS is filtered out there, because a zero mask would always pass the bit
        /// test.
        /// </summary>
        private static string[] GetPermissionNames(Permissions permissions)
        {
            if (permissions == Permissions.ALL_PERMISSIONS)
            {
                return ["all"];
            }

            if (permissions == Permissions.NO_PERMISSIONS)
            {
                return [Permissions.NO_PERMISSIONS.ToString()];
            }

            return Enum.GetValues<Permissions>()
                .Where(permissionKey => permissionKey != Permissions.NO_PERMISSIONS && (permissionKey & permissions) == permissionKey)
                .Select(permissions => permissions.ToString())
                .ToArray();
        }

        /// <summary>
        /// Inverse of GetPermissionNames. A null or empty array gives NO_PERMISSIONS. "all"
        /// anywhere in the array gives ALL_PERMISSIONS, whatever else is listed. Otherwise names
        /// are matched exactly against enum member names, unknown names are dropped without error,
        /// and the matches are ORed together. For example, ["read", "read", "unknown"] yields just
        /// read.
        /// </summary>
        private static Permissions GetPermissionValue(string[] permissions)
        {
            if (permissions == null || permissions.Length == 0)
            {
                return Permissions.NO_PERMISSIONS;
            }

            if (permissions.Contains("all"))
            {
                return Permissions.ALL_PERMISSIONS;
            }

            // Remove duplicated permissions
            IEnumerable<string> distinctPermissions = permissions.Distinct();

            // For each permission, resolve the enum value using Enum.Parse,
            // and then aggregate the values using a bitwise or operation
            return Enum.GetNames<Permissions>()
                .Where(name => distinctPermissions.Contains(name))
                .Select(Enum.Parse<Permissions>)
                .Aggregate(Permissions.NO_PERMISSIONS, (permissions1, permissions2) => permissions1 | permissions2);
        }

        /// <summary>
        /// Both handlers are looked up by service name on every call rather than cached, and are
        /// cast to the interface this class needs.
        /// </summary>
        private static IServerSecurityHandler GetSecurityHandler() => (IServerSecurityHandler)
            ServiceGarage.Get().FindExternalService("SecurityHandler");

        private static IServerRepositoryHandler GetRepositoryHandler() => (IServerRepositoryHandler)
            ServiceGarage.Get().FindExternalService("RepositoryHandler");
    }
}
