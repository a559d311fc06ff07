/*
 * Writes one security identity's granted, denied and override permissions into the ACL that a
 * secured object owns, or removes that identity's entry from it. SetPermissions reads the object's
 * current ACL from AclStore. If the object does not own that ACL, or its id is -1, it creates a
 * new single-entry ACL for the object that inherits from the id it read. Otherwise it edits the
 * existing entries. Each path that writes to the store then calls AclStore.Clear for the same
 * organization and object.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    internal class PermissionChanger
    {
        /// <summary>
        /// The user is used only to confirm that a SEID is known before SetPermissions changes
        /// anything.
        /// </summary>
        internal PermissionChanger(User user)
        {
            mUser = user;
        }

        internal void SetPermissions(
            uint orgId,
            SOT sot,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            System.Guid trId)
        {
            Acl objAcl = AclStore.Get().GetAcl(orgId, sot);

            // The SEID check runs after the read and before any store write.
            mUser.CheckIsKnownSeid(seid);

            // An inherited ACL, or one with id -1, sends control to CreateAcl with objAcl.AclId as
            // the parent. So the ACL the object inherited becomes the parent of its own new ACL.
            if (!Inheritance.IsCreatorObject(sot, objAcl) ||
                objAcl.AclId == -1)
            {
                CreateAcl(orgId, sot, seid, granted, denied, overrideGranted, overrideDenied, objAcl.AclId, trId);

                return;
            }

            ModifyAcl(orgId, sot, objAcl, seid, granted, denied, overrideGranted, overrideDenied, trId);
        }

        /// <summary>
        /// Unlike SetPermissions, this does no known-SEID check and never creates an ACL. It throws
        /// if the object has no ACL of its own, or if TryRemoveSeidEntry reports that the entry
        /// can't be removed.
        /// </summary>
        internal void RemovePermissions(
            uint orgId,
            SOT sot,
            SEID seid,
            System.Guid trId)
        {
            Acl objAcl = AclStore.Get().GetAcl(orgId, sot);

            if (!Inheritance.IsCreatorObject(sot, objAcl))
                throw new CmException("SECURITY_OBJECT_DOESNT_HAVE_ACL");

            // The out argument replaces the entries of the ACL read above, and that ACL is then
            // written back.
            if (!UpdateAclEntries.TryRemoveSeidEntry(seid, objAcl.Entries, out objAcl.Entries))
                throw new CmException("SECURITY_SEID_IS_INHERITED");

            AclStore.Get().UpdateAcl(orgId, sot, objAcl, trId);

            AclStore.Clear(orgId, sot);
        }

        static void CreateAcl(
            uint orgId,
            SOT sot,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            long parenAclId,
            System.Guid trId)
        {
            Acl objAcl = NewAcl(sot, seid, granted, denied, overrideGranted, overrideDenied, parenAclId);

            AclStore.Get().CreateAcl(orgId, sot, objAcl, trId);

            AclStore.Clear(orgId, sot);
        }

        /// <summary>
        /// If TryAddOrUpdateSeidEntry returns false, the method returns before UpdateAcl and Clear,
        /// so nothing is written.
        /// </summary>
        static void ModifyAcl(
            uint orgId,
            SOT sot,
            Acl objAcl,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            System.Guid trId)
        {
            Acl newAcl = objAcl;

            if (!UpdateAclEntries.TryAddOrUpdateSeidEntry(
                seid, granted, denied, overrideGranted, overrideDenied,
                newAcl.Entries, out newAcl.Entries))
                return;

            AclStore.Get().UpdateAcl(orgId, sot, newAcl, trId);

            AclStore.Clear(orgId, sot);
        }

        /// <summary>
        /// The new ACL has exactly one entry, for the given SEID, and exactly one inheritance link,
        /// to parentAclId.
        /// </summary>
        static Acl NewAcl(
            SOT sot,
            SEID seid,
            Permissions granted,
            Permissions denied,
            Permissions overrideGranted,
            Permissions overrideDenied,
            long parentAclId)
        {
            Acl acl = new Acl();
            acl.CreatorObject = sot;
            acl.Entries = new AclEntry[1];
            acl.Entries[0] = UpdateAclEntries.BuildAclEntry(seid, granted, denied, overrideGranted, overrideDenied);

            acl.Inheritance = new AclInheritanceEntry[1];
            acl.Inheritance[0] = new AclInheritanceEntry();
            acl.Inheritance[0].AclId = parentAclId;

            return acl;
        }

        readonly User mUser;
    }
}
