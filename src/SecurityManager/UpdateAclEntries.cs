/*
 * Keeps an array of ACL entries keyed by SEID, adding, updating or removing one SEID's permission
 * sets and returning whether anything changed. Adds and removals build a new array, while an
 * update writes into the found entry's Perm and hands back the input array. An add-or-update with
 * all four sets zero becomes a removal. Every lookup goes through FindSeidEntryIndex.
 */
using Codice.CM.Common;

namespace SecurityManager
{
    internal static class UpdateAclEntries
    {
        internal static bool TryAddOrUpdateSeidEntry(
            SEID sid, 
            Permissions granted, 
            Permissions denied, 
            Permissions overrideGranted, 
            Permissions overrideDenied, 
            AclEntry[] entries,
            out AclEntry[] updatedEntries)
        {
            // A SEID with no bits in any of the four sets is removed instead of stored, so this
            // call never adds an all-zero entry.
            if (granted == 0 && denied == 0 && overrideGranted == 0 && overrideDenied == 0)
                return TryRemoveSeidEntry(sid, entries, out updatedEntries);

            updatedEntries = entries;

            // A null array is treated as empty and replaced by a one-element array holding the new
            // entry.
            if (entries == null)
            {
                updatedEntries = new AclEntry[1];
                updatedEntries[0] = BuildAclEntry(sid, granted, denied, overrideGranted, overrideDenied);
                return true;
            }

            int index = FindSeidEntryIndex(sid, entries);
            if (index == -1)
            {
                // Appends at the end: three entries become four, with the new SEID at index 3.
                updatedEntries = new AclEntry[entries.Length + 1];
                entries.CopyTo(updatedEntries, 0);

                updatedEntries[entries.Length] = BuildAclEntry(sid, granted, denied, overrideGranted, overrideDenied);
                return true;
            }

            AclEntry entry = entries[index];

            // Identical values return false with the array unchanged, so false always means no
            // change.
            if (entry.Perm.Granted == granted
                && entry.Perm.Denied == denied
                && entry.Perm.OverrideGranted == overrideGranted
                && entry.Perm.OverrideDenied == overrideDenied)
                return false;

            entry.Perm.Granted = granted;
            entry.Perm.Denied = denied;
            entry.Perm.OverrideGranted = overrideGranted;
            entry.Perm.OverrideDenied = overrideDenied;
            return true;
        }

        internal static bool TryRemoveSeidEntry(SEID sid, AclEntry[] entries, out AclEntry[] updatedEntries)
        {
            updatedEntries = entries;

            if (entries == null)
                return false;

            int index = FindSeidEntryIndex(sid, entries);
            if (index == -1)
                return false;

            // Copies around the removed slot: with three entries and a match at index 1, the
            // result holds entries 0 and 2.
            updatedEntries = new AclEntry[entries.Length - 1];
            for (int i = 0; i < index; i++)
                updatedEntries[i] = entries[i];

            for (int i = index + 1; i < entries.Length; i++)
                updatedEntries[i - 1] = entries[i];

            return true;
        }

        internal static AclEntry BuildAclEntry(
            SEID sid, 
            Permissions granted, 
            Permissions denied, 
            Permissions overrideGranted, 
            Permissions overrideDenied)
        {
            AclEntry entry = new AclEntry();
            entry.Seid = sid;
            entry.Perm = new Permission();
            entry.Perm.Granted = granted;
            entry.Perm.Denied = denied;
            entry.Perm.OverrideGranted = overrideGranted;
            entry.Perm.OverrideDenied = overrideDenied;
            return entry;
        }

        static int FindSeidEntryIndex(SEID sid, AclEntry[] entries)
        {
            if (entries == null)
                return -1;

            for (int i = 0; i < entries.Length; i++)
            {
                // Stops at the first match, so with duplicate SEIDs only the earliest is updated
                // or removed.
                if (!entries[i].Seid.Equals(sid))
                    continue;

                return i;
            }

            return -1;
        }
    }
}
