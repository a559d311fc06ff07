/*
 * Holds four Permissions bit sets for one subject: granted, denied, override-granted and
 * override-denied. Grant and Deny keep granted and denied apart by clearing the bit from the
 * opposite set, while the Add methods set bits without that cleanup. The effective set is granted
 * minus denied, so a bit present in both counts as denied. Merge unions all four sets of another
 * Permission, and CombineMerge intersects granted while it unions denied.
 */
using System;

namespace PlasticPipe5.Codice.CM.Common
{
	[Serializable]
	public class Permission : ICloneable
	{
		public void Grant(Permissions permissions)
		{
			AddGranted(permissions);
			// Clearing the denied bit matters because Get subtracts denied; without it, a bit that
			// was once denied would stay refused after being granted.
			RemoveDenied(permissions);
		}

		public void Deny(Permissions permissions)
		{
			AddDenied(permissions);
			RemoveGranted(permissions);
		}

		public void OverrideGrant(Permissions permissions)
		{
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
			// This is an intersection, not a union: only bits granted both here and in permissions
			// survive.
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
			mGranted = mGranted & ~permissions;
		}

		public void RemoveDenied(Permissions permissions)
		{
			mDenied = mDenied & ~permissions;
		}

		public void RemoveOverrideGranted(Permissions permissions)
		{
			mOverrideGranted = mOverrideGranted & ~permissions;
		}

		public void RemoveOverrideDenied(Permissions permissions)
		{
			mOverrideDenied = mOverrideDenied & ~permissions;
		}

		public Permissions Get()
		{
			// Denied wins; e.g. granted A|B with denied B yields A.
			return (mGranted & ~mDenied);
		}

		public bool Check (Permissions permissions)
		{
			// Every requested bit must be effective; a request with no bits set returns true.
			return ((Get() & permissions) == permissions);
		}

		public bool Check(Permissions permissions, out Permissions deniedPermissions) 
		{
			// Reports the requested bits missing from Get(); e.g. asking for A|B when only A is
			// effective gives B.
			deniedPermissions = permissions & ~(Get() & permissions);
			return Check(permissions);
		}

		public Permissions Granted
		{ 
			get { return mGranted; } 
			set { mGranted = value;  }
		}

		public Permissions Denied
		{ 
			get { return mDenied; } 
			set { mDenied = value;  }
		}

		public Permissions OverrideGranted
		{ 
			get { return mOverrideGranted; } 
			set { mOverrideGranted = value;  }
		}

		public Permissions OverrideDenied
		{ 
			get { return mOverrideDenied; } 
			set { mOverrideDenied = value;  }
		}	

		public bool AreGranted(Permissions permissions)
		{
			return ((mGranted & permissions) == permissions);
		}

		public bool AreDenied(Permissions permissions)
		{
			return ((mDenied & permissions) == permissions);
		}

		public bool AreOverrideGranted(Permissions permissions)
		{
			return ((mOverrideGranted & permissions) == permissions);
		}

		public bool AreOverrideDenied(Permissions permissions)
		{
			return ((mOverrideDenied & permissions) == permissions);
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
			// Denied still unions, so a denial from any one source removes the bit, while a
			// granted bit must come from every source.
			AddDenied(perm.Denied);
		}

		public object Clone()
		{
			// Copies all four sets into a new instance, so later Grant or Deny calls on the copy
			// do not change this object's fields.
			Permission result = new Permission();
			result.mGranted = mGranted;
			result.mDenied = mDenied;
			result.mOverrideGranted = mOverrideGranted;
			result.mOverrideDenied = mOverrideDenied;
			return result;
		}

		public void RemoveOverriden(Permission perm)
		{
			// Strips the bits perm overrides from granted and denied, then replaces this object's
			// override sets with perm's instead of merging them.
			RemoveGranted(perm.OverrideGranted);
			RemoveDenied(perm.OverrideDenied);
			mOverrideGranted = perm.OverrideGranted;
			mOverrideDenied = perm.OverrideDenied;
		}

		Permissions mGranted = Permissions.NO_PERMISSIONS;
		Permissions mDenied = Permissions.NO_PERMISSIONS;
		Permissions mOverrideGranted = Permissions.NO_PERMISSIONS;
		Permissions mOverrideDenied = Permissions.NO_PERMISSIONS;
	}
}
