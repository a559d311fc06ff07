using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Mount
{
    /// <summary>
    /// Roots sort before nested mounts. Nested mounts order by their parents first, then by their
    /// own GUID. Both arguments must be non-null.
    /// </summary>
    public sealed class MountPointIdComparer : IComparer<MountPointId>
    {
        public int Compare(MountPointId x, MountPointId y)
        {
            // This is a reference check only. Equal but distinct instances still reach 0 through
            // the GUID comparisons.
            if (x == y)
            {
                return 0;
            }

            // Basic comparison - what is greater, root or the x?
            if (x.IsRoot)
            {
                if (!y.IsRoot)
                {
                    return -1;
                }
                else
                {
                    return x.Id.CompareTo(y.Id);
                }
            }

            // x is not a root mount
            // y might be root or not
            if (y.IsRoot)
            {
                return 1;
            }

            // compare parents
            int parentResult = Compare(x.Parent, y.Parent);
            if (parentResult != 0)
            {
                return parentResult;
            }

            // not equal but the same level. Compare the ids.
            return x.Id.CompareTo(y.Id);
        }
    }
}
