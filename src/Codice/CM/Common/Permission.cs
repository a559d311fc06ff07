/*
 * Holds four permission bitmasks: granted, denied, override-granted and override-denied. The
 * effective set is granted minus denied, and Get and both Check overloads use only those two
 * masks. Grant and Deny move bits between granted and denied, while the Add, Remove and Combine
 * methods change a single mask. Merge unions all four masks from another Permission. CombineMerge
 * intersects granted and unions denied, so the result allows only what both allow.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class Permission : ICloneable
    {
        public void Grant(Permissions permissions)
        {
            // Clearing the same bits from denied makes them effective, since Get lets denied win;
            // Deny does the reverse.
            AddGranted(permissions);
            RemoveDenied(permissions);
        }

        public void Deny(Permissions permissions)
        {
            AddDenied(permissions);
            RemoveGranted(permissions);
        }

        public void OverrideGrant(Permissions permissions)
        {
            // Touches only the override mask, so the effective permissions from Get are unchanged.
            AddOverrideGranted(permissions);
        }

        public void OverrideDeny(Permissions permissions)
        {
            AddOverrideDenied(permissions);
        }

        public void AddGranted(Permissions permissions)
        {
            mGranted |= permissions;
        }

        public void CombineGranted(Permissions permissions)
        {
            // Intersects rather than adds: granted A|B combined with A leaves only A.
            mGranted &= permissions;
        }

        public void AddDenied(Permissions permissions)
        {
            mDenied |= permissions;
        }

        public void AddOverrideGranted(Permissions permissions)
        {
            mOverrideGranted |= permissions;
        }

        public void AddOverrideDenied(Permissions permissions)
        {
            mOverrideDenied |= permissions;
        }

        public void RemoveGranted(Permissions permissions)
        {
            mGranted &= ~permissions;
        }

        public void RemoveDenied(Permissions permissions)
        {
            mDenied &= ~permissions;
        }

        public void RemoveOverrideGranted(Permissions permissions)
        {
            mOverrideGranted &= ~permissions;
        }

        public void RemoveOverrideDenied(Permissions permissions)
        {
            mOverrideDenied &= ~permissions;
        }

        public Permissions Get()
        {
            // Deny wins: a bit set in both masks is not effective.
            Permissions result = mGranted & ~mDenied;
            return result;
        }

        public bool Check(Permissions permissions)
        {
            Permissions granted = Get();
            // All requested bits must be effective; an empty request always returns true.
            return (granted & permissions) == permissions;
        }

        public bool Check(Permissions permissions, out Permissions deniedPermissions)
        {
            // Reports the requested bits that are not effective, e.g. request A|B with effective A
            // yields B and returns false.
            deniedPermissions = permissions & ~(Get() & permissions);
            return Check(permissions);
        }

        public Permissions Granted
        {
            get { return mGranted; }
            set { mGranted = value; }
        }

        public Permissions Denied
        {
            get { return mDenied; }
            set { mDenied = value; }
        }

        public Permissions OverrideGranted
        {
            get { return mOverrideGranted; }
            set { mOverrideGranted = value; }
        }

        public Permissions OverrideDenied
        {
            get { return mOverrideDenied; }
            set { mOverrideDenied = value; }
        }

        public bool AreGranted(Permissions permissions)
        {
            return (mGranted & permissions) == permissions;
        }

        public bool AreDenied(Permissions permissions)
        {
            return (mDenied & permissions) == permissions;
        }

        public bool AreOverrideGranted(Permissions permissions)
        {
            return (mOverrideGranted & permissions) == permissions;
        }

        public bool AreOverrideDenied(Permissions permissions)
        {
            return (mOverrideDenied & permissions) == permissions;
        }

        public void Merge(Permission perm)
        {
            if (perm == null)
                return;

            AddGranted(perm.Granted);
            AddDenied(perm.Denied);
            AddOverrideGranted(perm.OverrideGranted);
            AddOverrideDenied(perm.OverrideDenied);
        }

        public void CombineMerge(Permission perm)
        {
            if (perm == null)
                return;

            CombineGranted(perm.Granted);
            // Only the granted and denied masks of perm take part; its override masks are ignored
            // here.
            AddDenied(perm.Denied);
        }

        public object Clone()
        {
            Permission clon = new Permission();

            // Permissions values are copied field by field, so the clone changes independently of
            // this instance.
            clon.mGranted = mGranted;
            clon.mDenied = mDenied;
            clon.mOverrideGranted = mOverrideGranted;
            clon.mOverrideDenied = mOverrideDenied;

            return clon;
        }

        public void RemoveOverriden(Permission perm)
        {
            // Uses perm's override masks to strip bits from this instance's granted and denied
            // masks; unlike Merge there is no null check, so perm must not be null.
            RemoveGranted(perm.OverrideGranted);
            RemoveDenied(perm.OverrideDenied);
        }

        Permissions mGranted;
        Permissions mDenied;

        Permissions mOverrideGranted;
        Permissions mOverrideDenied;
    }
}
