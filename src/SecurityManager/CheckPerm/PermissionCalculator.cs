/*
 * Computes the effective permission of a set of SEIDs from an ACL together with the ACLs it
 * inherits from. BuildAclInfo turns an ACL into a tree of AclInfo, fetching parents recursively
 * through the injected retriever or, without one, through the data query layer.
 * Override.GetNotOverridden walks that tree: first the node's own entries, then its parents, all
 * sharing one dictionary of override bits per SEID. Override bits recorded at a nearer level strip
 * the matching bits from entries met further up.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Purge;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Replication;
using Codice.CM.Server;
using Codice.Utils;

namespace SecurityManager.CheckPerm
{
    public class PermissionCalculator
    {
        /// <summary>
        /// Supplies the parent ACLs of an object; when none is given, the calculator asks
        /// DataQueryFactory's ACL query instead.
        /// </summary>
        public interface IParentAclRetriever
        {
            List<Acl> GetParentAcls(
                uint orgId, SOT creatorObject, AclInheritanceEntry[] aclInheritance);
        }

        public PermissionCalculator(IParentAclRetriever retriever)
        {
            mRetriever = retriever;
        }

        public Permission GetPermission(
            uint orgId, Acl acl, HashSet<SEID> seids)
        {
            return GetPermission(
                BuildAclInfo(orgId, acl), seids);
        }

        /// <summary>
        /// Each call starts a new override dictionary, so overrides from one computation never
        /// carry into another.
        /// </summary>
        public static Permission GetPermission(AclInfo info, HashSet<SEID> seids)
        {
            return Override.GetNotOverridden(info, seids, new Dictionary<SEID, Permission>());
        }

        /// <summary>
        /// Each parent ACL is expanded with the same method, so the result mirrors the whole
        /// inheritance chain. With no parents, Inheritance stays null.
        /// </summary>
        public AclInfo BuildAclInfo(uint orgId, Acl acl)
        {
            AclInfo info = new AclInfo();
            info.AclId = acl.AclId;
            info.Entries = acl.Entries;
            info.CreatorObject = new SOTInfo(acl.CreatorObject);

            List<Acl> parentAcls = GetParentAcls(orgId, acl.CreatorObject, acl.Inheritance);

            if (parentAcls == null || parentAcls.Count == 0)
                return info;

            info.Inheritance = new AclInfo[parentAcls.Count];
            for (int i = 0; i < parentAcls.Count; i++)
                info.Inheritance[i] = BuildAclInfo(orgId, parentAcls[i]);

            return info;
        }

        List<Acl> GetParentAcls(uint orgId, SOT creatorObject, AclInheritanceEntry[] inheritance)
        {
            if (mRetriever != null)
                return mRetriever.GetParentAcls(orgId, creatorObject, inheritance);

            return DataQueryFactory.GetAclQuery().GetParentAcls(orgId, creatorObject, inheritance);
        }

        internal class SOTInfo : ObjectInfo
        {
            public SOT sot;

            public SOTInfo(SOT sot)
            {
                this.sot = sot;
            }
        }

        static class Override
        {
            /// <summary>
            /// Own entries are handled before inherited ones, so override bits met here are in the
            /// shared dictionary before any ancestor's entries are read.
            /// </summary>
            internal static Permission GetNotOverridden(
                AclInfo info,
                HashSet<SEID> involvedSeids,
                Dictionary<SEID, Permission> overridePermissionsBySeid)
            {
                Permission result = new Permission();
                AddEntries(info.Entries, involvedSeids, overridePermissionsBySeid, result);

                if (info.Inheritance == null || info.Inheritance.Length == 0)
                    return result;

                result.Merge(GetInheritedPermissions(
                    info.Inheritance, involvedSeids, overridePermissionsBySeid));

                return result;
            }

            /// <summary>
            /// Only entries whose SEID is in the involved set count; a null entries array adds
            /// nothing.
            /// </summary>
            static void AddEntries(
                AclEntry[] entries,
                HashSet<SEID> involvedSeids,
                Dictionary<SEID, Permission> overridePermissionsBySeid,
                Permission result)
            {
                if (entries == null)
                    return;

                foreach (AclEntry entry in entries)
                {
                    if (!involvedSeids.Contains(entry.Seid))
                        continue;

                    result.Merge(UpdateOverridePermissions(
                        entry, overridePermissionsBySeid));
                }
            }

            /// <summary>
            /// For the first override-bearing entry of a SEID, the entry comes back unchanged and
            /// its override bits are copied into a new Permission in the dictionary. A later entry
            /// for that SEID comes back with the recorded bits removed, and its own override bits
            /// are added to the record.
            /// </summary>
            static Permission UpdateOverridePermissions(
                AclEntry entry, Dictionary<SEID, Permission> overridePermissionsBySeid)
            {
                Permission overridePerms;
                if (!overridePermissionsBySeid.TryGetValue(entry.Seid, out overridePerms))
                {
                    if (!ContainsOverriddePermissions(entry.Perm))
                        return entry.Perm;

                    overridePerms = new Permission();
                    overridePerms.OverrideDenied = entry.Perm.OverrideDenied;
                    overridePerms.OverrideGranted = entry.Perm.OverrideGranted;
                    overridePermissionsBySeid[entry.Seid] = overridePerms;
                    return entry.Perm;
                }

                // Works on a clone, so the Permission owned by the ACL entry is never altered.
                Permission permissed = (Permission)entry.Perm.Clone();
                permissed.RemoveOverriden(overridePerms);

                // Tests the original entry, not the stripped clone, so its own override bits are
                // still recorded even when earlier overrides removed them.
                if (!ContainsOverriddePermissions(entry.Perm))
                    return permissed;

                overridePerms.AddOverrideGranted(entry.Perm.OverrideGranted);
                overridePerms.AddOverrideDenied(entry.Perm.OverrideDenied);
                return permissed;
            }

            static bool ContainsOverriddePermissions(Permission permissions)
            {
                return permissions.OverrideDenied != Permissions.NO_PERMISSIONS ||
                    permissions.OverrideGranted != Permissions.NO_PERMISSIONS;
            }

            /// <summary>
            /// One dictionary goes through every parent in order, so overrides found while walking
            /// parent 0 also apply to parents 1 and later. Parent results are joined with
            /// CombineMerge, unlike Merge, which joins a node's own entries with its inherited
            /// result.
            /// </summary>
            static Permission GetInheritedPermissions(
                AclInfo[] inheritance,
                HashSet<SEID> involvedSeids,
                Dictionary<SEID, Permission> overridePermissionsBySeid)
            {
                Permission aclPermission = GetNotOverridden(
                    inheritance[0], involvedSeids, overridePermissionsBySeid);

                if (inheritance.Length == 1)
                    return aclPermission;

                for (int i = 1; i < inheritance.Length; i++)
                {
                    aclPermission.CombineMerge(GetNotOverridden(
                        inheritance[i], involvedSeids, overridePermissionsBySeid));
                }

                return aclPermission;
            }
        }

        /// <summary>
        /// Null selects the data query fallback in GetParentAcls.
        /// </summary>
        IParentAclRetriever mRetriever;
    }
}
