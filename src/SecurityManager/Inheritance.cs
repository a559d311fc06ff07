/*
 * Edits the inheritance lists of ACLs: adds a parent, replaces one parent with another, or removes
 * inheritance altogether. An object may use an ACL it does not own, meaning the ACL's
 * CreatorObject is a different object. Before such an ACL is modified, a new ACL owned by the
 * object is created, so other objects sharing the old one are unaffected. Every operation ends by
 * clearing the object's caches through AclStore.Clear.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager
{
    public class Inheritance
    {
        internal Inheritance()
        {
        }

        /// <summary>
        /// With bClear set, the object's existing inheritance and entries are replaced by the
        /// single new parent instead of being extended.
        /// </summary>
        internal void AddInheritance(
            UInt32 orgId,
            SOT obj,
            SOT parentAclOwner,
            bool bClear,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            Acl acl = AclStore.Get().GetAcl(orgId, obj);

            Acl parentAcl = AclStore.Get().GetAcl(orgId, parentAclOwner);

            AclInfo aclInfo = mAclCalculator.GetAclInfo(
                orgId, acl, trId, user, clientMachine);

            //If the object inherits already from that acl, there's nothing to do
            if (AclIdAlreadyInherited(aclInfo, parentAcl.AclId) &&
                !bClear)
                return;

            AclInfo parentAclInfo = mAclCalculator.GetAclInfo(
                orgId, parentAcl, trId, user, clientMachine);

            // Adding the link would form a cycle, because the parent already inherits, directly or
            // indirectly, from the child's ACL.
            if (AclIdAlreadyInherited(parentAclInfo, acl.AclId))
                throw new CmSecurityException("SECURITY_NEW_PARENT_INHERITS_FROM_CHILD");

            //If the parent object has no acl, we will create it with an inheritance
            //This acl will be empty
            if (!IsCreatorObject(parentAclOwner, parentAcl))
            {
                Acl newAclParent = new Acl();
                newAclParent.CreatorObject = parentAclOwner;
                newAclParent.Inheritance = new AclInheritanceEntry[1];
                newAclParent.Inheritance[0] = new AclInheritanceEntry();
                newAclParent.Inheritance[0].AclId = parentAcl.AclId;

                AclStore.Get().CreateAcl(orgId, parentAclOwner, newAclParent, trId);
                AclStore.Get().UpdateObjectAcl(
                    orgId, parentAclOwner, newAclParent.AclId);

                parentAcl = AclStore.Get().GetAcl(orgId, parentAclOwner);
            }

            //Increase the inheritance table
            if (IsCreatorObject(obj, acl))
            {
                Acl newAcl = acl;

                // For example, inheritance [A, B] plus parent C becomes [A, B, C]. With bClear it
                // becomes [C] and the explicit entries are emptied.
                int iCopyTo
                    = (newAcl.Inheritance != null) ? newAcl.Inheritance.Length : 0;

                if (bClear)
                    iCopyTo = 0;

                int iNewArraySize = iCopyTo + 1;

                AclInheritanceEntry[] newInh = new AclInheritanceEntry[iNewArraySize];

                if (newAcl.Inheritance != null && !bClear)
                    newAcl.Inheritance.CopyTo(newInh, 0);

                newInh[newInh.Length - 1] = new AclInheritanceEntry();
                newInh[newInh.Length - 1].AclId = parentAcl.AclId;

                newAcl.Inheritance = newInh;

                if (bClear)
                    newAcl.Entries = new AclEntry[0];

                AclStore.Get().UpdateAcl(orgId, obj, newAcl, trId);
            }
            else
            {
                //It needs to be created
                Acl newAcl = new Acl();
                newAcl.CreatorObject = obj;

                // A shared ACL is kept as the second parent unless bClear is set, so the object's
                // effective permissions still include it.
                int iNewArraySize = bClear ? 1 : 2;

                newAcl.Inheritance = new AclInheritanceEntry[iNewArraySize];
                newAcl.Inheritance[0] = new AclInheritanceEntry();
                newAcl.Inheritance[0].AclId = parentAcl.AclId;

                if (!bClear)
                {
                    newAcl.Inheritance[1] = new AclInheritanceEntry();
                    newAcl.Inheritance[1].AclId = acl.AclId;
                }

                AclStore.Get().CreateAcl(orgId, obj, newAcl, trId);
            }

            AclStore.Clear(orgId, obj);
        }

        internal void ReplaceInheritance(
            UInt32 orgId, SOT sot, SOT src, SOT dst, Guid trId)
        {
            // Clearing first makes the following read use fresh ACL data.
            AclStore.Clear(orgId, sot);

            Acl acl = AclStore.Get().GetAcl(orgId, sot);

            if (acl.Inheritance == null ||
                acl.Inheritance.Length == 0)
                return;

            // Only an ACL the object owns, with a real id, is edited, so ACLs shared with other
            // objects stay untouched.
            if (!IsCreatorObject(sot, acl) || acl.AclId == -1)
                return;

            Acl srcAcl = AclStore.Get().GetAcl(orgId, src);
            Acl dstAcl = AclStore.Get().GetAcl(orgId, dst);

            bool bReplaced = false;
            // Only the first matching entry is replaced. For example, [5, 9] with source 9 and
            // destination 12 becomes [5, 12].
            for (int i = 0; i < acl.Inheritance.Length; i++)
            {
                if (acl.Inheritance[i].AclId == srcAcl.AclId)
                {
                    acl.Inheritance[i].AclId = dstAcl.AclId;
                    bReplaced = true;
                    break;
                }
            }

            if (!bReplaced)
                return;

            AclStore.Get().UpdateAcl(orgId, sot, acl, trId);

            AclStore.Clear(orgId, sot);
        }

        internal void RemoveInheritance(
            UInt32 orgId,
            SOT sot,
            bool bCopy,
            Guid trId)
        {
            Acl acl = AclStore.Get().GetAcl(orgId, sot);

            if (IsCreatorObject(sot, acl) && acl.AclId != -1)
            {
                Acl newAcl = acl;

                // The permissions are calculated while acl still holds its inheritance, before it
                // is set to null below. This turns the inherited rights into explicit entries.
                if (bCopy)
                    newAcl.Entries = mAclCalculator.GetCalculatedPermissions(orgId, acl);

                newAcl.Inheritance = null;

                AclStore.Get().UpdateAcl(orgId, sot, newAcl, trId);
            }
            else
            {
                Acl newAcl = new Acl();
                newAcl.CreatorObject = sot;
                newAcl.Inheritance = null;

                if (bCopy)
                    newAcl.Entries = mAclCalculator.GetCalculatedPermissions(orgId, acl);

                AclStore.Get().CreateAcl(orgId, sot, newAcl, trId);
            }

            AclStore.Clear(orgId, sot);
        }

        /// <summary>
        /// Ownership is decided by the SOT's Equals against the ACL's CreatorObject.
        /// </summary>
        internal static bool IsCreatorObject(SOT sot, Acl acl)
        {
            return acl.CreatorObject.Equals(sot);
        }

        /// <summary>
        /// Checks the direct parents first, then searches each parent's ancestry recursively. A
        /// null or empty list gives false.
        /// </summary>
        bool AclIdAlreadyInherited(AclInfo aclInfo, Int64 aclId)
        {
            if (aclInfo.Inheritance == null)
                return false;

            if (aclInfo.Inheritance.Length == 0)
                return false;

            foreach (AclInfo inherits in aclInfo.Inheritance)
            {
                if (inherits.AclId == aclId)
                {
                    return true;
                }
            }

            foreach (AclInfo inherits in aclInfo.Inheritance)
            {
                if (AclIdAlreadyInherited(inherits, aclId))
                {
                    return true;
                }
            }

            return false;
        }

        AclCalculator mAclCalculator = new AclCalculator();
    }
}
