using System;
using System.Collections.Generic;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;

namespace PlasticPipe5.Codice.CM.Interfaces
{
    /// <summary>
    /// Permission contract; each call acts on an object's ACL for one security identity (SEID).
    /// </summary>
    public interface ISecurityHandler
    {
        /// <summary>
        /// Granted and denied sets are passed separately from the override sets, so all four are
        /// set in one call.
        /// </summary>
        void SetPermissions(ObjectInfo obj, SEID seid,
           Permissions granted, Permissions denied,
           Permissions overrideGranted, Permissions overrideDenied);

        void RemovePermissions(ObjectInfo obj, SEID seid);

        /// <summary>
        /// Returns the ACL, the effective entries and whether the caller owns the object through
        /// out parameters.
        /// </summary>
        void CalculateAcl(ObjectInfo obj, out AclInfo aclInfo, out AclEntry[] calculatedPermissions, out Boolean bIsOwner);

        /// <summary>
        /// bCopy chooses whether the inherited entries are kept as explicit entries when the link
        /// is cut.
        /// </summary>
        void RemoveInheritance(ObjectInfo obj, Boolean bCopy);
        /// <summary>
        /// bClearPermissions chooses whether existing entries are dropped when the parent link is
        /// added.
        /// </summary>
        void AddInheritance(ObjectInfo obj, ObjectInfo parentACLOwnerObj, Boolean bClearPermissions);
        void ReplaceInheritance(ObjectInfo obj, ObjectInfo srcObj, ObjectInfo dstObj);

        long SetOwner(ObjectInfo obj, SEID owner);
        SEID GetOwner(ObjectInfo obj);
        /// <summary>
        /// One overload accepts any object and the other an ObjectInfo.
        /// </summary>
        Boolean CheckPermission(Object obj, SEID seid, Permissions permissions);
        Boolean CheckPermission(ObjectInfo obj, SEID seid, Permissions permissions);

        /// <summary>
        /// Member lookups filter by a name pattern.
        /// </summary>
        SecurityMember[] GetSecurityMembers(string pattern);
        SecurityMember[] GetUsers(string pattern);
        SecurityMember[] GetGroups(string pattern);

        SecurityMember GetSecurityMemberFromName(string name);
        SEID[] GetActiveUsers();
        SEID[] GetInactiveUsers();
        int GetMaxUserNumber();

        void ActivateUser(SEID seid);
        bool IsAdministrator(SEID seid);
        void DeactivateUser(SEID seid);
        void ChangeUserPassword(string oldPassword, string newPassword);

        SEID GetSEID(string user, string password);
        string GetNameFromSEID(SEID seid);
        SEID GetSEIDFromName(string name, bool bIsGroup);

        /// <summary>
        /// Secured paths are tied to a repository, a path, a tag and a set of branch ids.
        /// </summary>
        SecuredPathInfo CreateSecuredPath(long repId, string path, string tag, LongArray brIds);
        SecuredPathInfo UpdateSecuredPath(long repId, long secPathId, LongArray brIds);

        IList<SecuredPathInfo> GetSecuredPaths(long repId, string path, string tag, LongArray brIds);
        SecuredPathInfo GetSecuredPath(long repId, long secPathId);
        void DeleteSecuredPath(long repId, long secPathId);
        IList<SecuredPathInfo> GetAllSecuredPaths(long repId);
    }
}
