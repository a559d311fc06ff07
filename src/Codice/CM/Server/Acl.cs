/*
 * Holds an access list of per-SEID permission entries plus a list of inherited ACL ids, and can
 * deep-copy itself or fold another Acl into itself. Merge and MergePath both run DoMerge, which
 * replaces Entries and Inheritance with new arrays built from the current ones plus the other
 * Acl's. The two differ only in how an entry whose SEID already exists is combined. Merge lets
 * that entry's Permission merge the incoming one, while MergePath applies override masks through
 * ProcessPermissions, once for the granted side and once for the denied side. Matched entries are
 * changed in place, and incoming entries with new SEIDs are added as the same objects, not copies.
 */
using Codice.CM.Common;

namespace Codice.CM.Server
{
    [System.Serializable]
    public class Acl : System.ICloneable
    {
        /// <summary>
        /// Looks only in Entries, never in Inheritance; a null or empty Entries array gives false.
        /// </summary>
        public bool IsSEIDInNonInheritedEntries(SEID seid)
        {
            if (Entries == null || Entries.Length == 0)
                return false;

            foreach (AclEntry entry in Entries)
            {
                if (entry.Seid.Equals(seid))
                    return true;
            }

            return false;
        }

        public void Merge(Acl acl)
        {
            DoMerge(acl, false);
        }

        public void MergePath(Acl acl)
        {
            DoMerge(acl, true);
        }

        #region ICloneable members

        /// <summary>
        /// Deep copy: each entry's SEID and Permission are cloned and inheritance entries are
        /// rebuilt with the same AclId, so merging into the copy leaves this Acl's entries
        /// untouched.
        /// </summary>
        public virtual object Clone()
        {
            Acl newAcl = new Acl();

            newAcl.AclId = AclId;
            newAcl.CreatorObject = (SOT)CreatorObject.Clone();
            CloneEntries(newAcl);
            CloneInheritance(newAcl);
            return newAcl;
        }

        #endregion

        /// <summary>
        /// When this Acl has no entries, result.Entries is left as it is, so a null Entries stays
        /// null in a fresh clone.
        /// </summary>
        protected void CloneEntries(Acl result)
        {
            if (Entries == null)
                return;

            result.Entries = new AclEntry[Entries.Length];
            for (int i = 0; i < Entries.Length; i++)
            {
                result.Entries[i] = new AclEntry();
                result.Entries[i].Seid = (SEID)Entries[i].Seid.Clone();
                result.Entries[i].Perm = (Permission)Entries[i].Perm.Clone();
            }
        }

        protected void CloneInheritance(Acl result)
        {
            if (Inheritance == null)
                return;

            result.Inheritance = new AclInheritanceEntry[Inheritance.Length];
            for (int i = 0; i < Inheritance.Length; i++)
            {
                result.Inheritance[i] = new AclInheritanceEntry();
                result.Inheritance[i].AclId = Inheritance[i].AclId;
            }
        }

        /// <summary>
        /// Entries and Inheritance are merged independently; each helper hands back the current
        /// array unchanged when the incoming one is null.
        /// </summary>
        private void DoMerge(Acl acl, bool bMergePathAcl)
        {
            Entries = MergeEntries(acl.Entries, bMergePathAcl);
            Inheritance = MergeInheritance(acl.Inheritance);
        }

        private AclEntry[] MergeEntries(AclEntry[] aclEntries, bool bMergePathAcl)
        {
            // Nothing to add, so the same array instance is kept rather than a copy.
            if (aclEntries == null)
                return Entries;

            System.Collections.Generic.List<AclEntry> entries;

            if (Entries != null)
            {
                entries = new System.Collections.Generic.List<AclEntry>(Entries);
            }
            else
            {
                entries = new System.Collections.Generic.List<AclEntry>();
            }

            foreach (AclEntry entry in aclEntries)
            {
                MergeEntry(entry, entries, bMergePathAcl);
            }

            return entries.ToArray();
        }

        /// <summary>
        /// The SEID is looked up in this Acl's current Entries, not in the list being built, so a
        /// match is an existing entry object that also sits in that list and is changed in place.
        /// </summary>
        private void MergeEntry(AclEntry dstentry, System.Collections.Generic.List<AclEntry> entries, bool bMergePathAclEntry)
        {
            AclEntry entry = FindEntry(dstentry.Seid);

            if (entry == null)
            {
                // The incoming entry object itself is stored, so the result shares it with the
                // other Acl.
                entries.Add(dstentry);
                return;
            }

            if (bMergePathAclEntry)
                CombineEntriesFilteringOverrides(entry, dstentry);
            else
                entry.Perm.Merge(dstentry.Perm);
        }

        private AclInheritanceEntry[] MergeInheritance(
            AclInheritanceEntry[] aclInheritance)
        {
            if (aclInheritance == null)
                return Inheritance;

            System.Collections.Generic.List<AclInheritanceEntry> inheritance;

            if (Inheritance != null)
            {
                inheritance = new System.Collections.Generic.List<AclInheritanceEntry>(Inheritance);
            }
            else
            {
                inheritance = new System.Collections.Generic.List<AclInheritanceEntry>();
            }

            foreach (AclInheritanceEntry aclInheritanceEntry in aclInheritance)
            {
                // Ids already present in this Acl's Inheritance are skipped, so an inherited AclId
                // already listed is not added again.
                if (FindInheritance(aclInheritanceEntry.AclId) == null)
                    inheritance.Add(aclInheritanceEntry);
            }

            return inheritance.ToArray();
        }

        private AclEntry FindEntry(SEID seid)
        {
            if (Entries == null)
                return null;

            foreach (AclEntry entry in Entries)
            {
                if (entry.Seid.Equals(seid))
                    return entry;
            }

            return null;
        }

        private AclInheritanceEntry FindInheritance(long aclId)
        {
            if (Inheritance == null)
                return null;

            foreach (AclInheritanceEntry inheritanceEntry in Inheritance)
            {
                if (inheritanceEntry.AclId == aclId)
                    return inheritanceEntry;
            }

            return null;
        }

        /// <summary>
        /// Granted bits are combined with their OverrideGranted mask, then denied bits with
        /// OverrideDenied; the two sides do not affect each other.
        /// </summary>
        private static void CombineEntriesFilteringOverrides(
            AclEntry currentEntry,
            AclEntry pathEntry)
        {
            if (pathEntry == null)
                return;

            ProcessGrantedPermissions(
                currentEntry,
                pathEntry.Perm.Granted,
                pathEntry.Perm.OverrideGranted);

            ProcessDeniedPermissions(
                currentEntry,
                pathEntry.Perm.Denied,
                pathEntry.Perm.OverrideDenied);
        }

        private static void ProcessGrantedPermissions(
            AclEntry currentEntry,
            Permissions entryPerm,
            Permissions entryMask)
        {
            ProcessPermissions(
                currentEntry,
                entryPerm,
                entryMask,
                true);
        }

        private static void ProcessDeniedPermissions(
            AclEntry currentEntry,
            Permissions entryPerm,
            Permissions entryMask)
        {
            ProcessPermissions(
                currentEntry,
                entryPerm,
                entryMask,
                false);
        }

        /// <summary>
        /// Per bit: if only one side's mask covers it, that side's value wins; if both or neither
        /// cover it, the result is the union of both values; the new mask is the union of both
        /// masks. Example: current granted {A} with mask {B}, path granted {B} with mask {A}: the
        /// mask becomes {A,B}, A takes the path's value (not granted), B takes the current value
        /// (not granted), so granted ends empty.
        /// </summary>
        private static void ProcessPermissions(
            AclEntry currentEntry,
            Permissions entryPerm,
            Permissions entryMask,
            bool bIsGranted)
        {
            Permissions currentPerm = GetCurrentPerm(currentEntry, bIsGranted);
            Permissions currentMask = GetCurrentMask(currentEntry, bIsGranted);
            Permissions overridenMask = currentMask | entryMask;
            // Bits no mask covers take the union of both values.
            Permissions overridenPerm = (currentPerm | entryPerm) & ~overridenMask;
            // Bits only the path entry overrides take the path's value.
            Permissions maskedMask = entryMask & ~currentMask;
            // Bits only the current entry overrides keep the current value.
            Permissions maskedCurrentMask = currentMask & ~entryMask;
            // Bits both entries override fall back to the union of both values.
            Permissions overridenCurrentMask = currentMask & entryMask;
            Permissions maskedPerm = entryPerm & maskedMask;
            Permissions maskedCurrentPerm = currentPerm & maskedCurrentMask;
            Permissions overridenCurrentPerm = (currentPerm | entryPerm) & overridenCurrentMask;
            Permissions newPermissions = overridenPerm | maskedPerm | maskedCurrentPerm | overridenCurrentPerm;

            SetCurrentPerm(currentEntry, newPermissions, bIsGranted);
            SetCurrentMask(currentEntry, overridenMask, bIsGranted);
        }

        private static Permissions GetCurrentPerm(AclEntry currentEntry, bool bIsGranted)
        {
            if (bIsGranted)
                return currentEntry.Perm.Granted;

            return currentEntry.Perm.Denied;
        }

        private static Permissions GetCurrentMask(AclEntry currentEntry, bool bIsGranted)
        {
            if (bIsGranted)
                return currentEntry.Perm.OverrideGranted;

            return currentEntry.Perm.OverrideDenied;
        }

        private static void SetCurrentPerm(AclEntry entry, Permissions permissions, bool bIsGranted)
        {
            if (bIsGranted)
            {
                entry.Perm.Granted = permissions;
                return;
            }

            entry.Perm.Denied = permissions;
        }

        private static void SetCurrentMask(AclEntry entry, Permissions overridenMask, bool bIsGranted)
        {
            if (bIsGranted)
            {
                entry.Perm.OverrideGranted = overridenMask;
                return;
            }

            entry.Perm.OverrideDenied = overridenMask;
        }

        public SOT CreatorObject;

        public AclEntry[] Entries;

        public AclInheritanceEntry[] Inheritance;

        /// <summary>
        /// Stays -1 until an id is assigned; Clone copies it unchanged.
        /// </summary>
        public long AclId = -1;
    }
}
